// Stand-in for Steamworks.NET (rlabrecque), namespace Steamworks. Steam is not running here: every call
// answers as the Steam API does without a client (false, zero counts, invalid handles) and no callback or
// call result is ever delivered.
namespace Steamworks
{
    public struct AppId_t
    {
        public static readonly AppId_t Invalid = new AppId_t(0u);
        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }

        public override string ToString()
        {
            return m_AppId.ToString();
        }
    }

    public struct AccountID_t
    {
        public uint m_AccountID;

        public override string ToString()
        {
            return m_AccountID.ToString();
        }
    }

    public struct CSteamID
    {
        public ulong m_SteamID;

        public AccountID_t GetAccountID()
        {
            return new AccountID_t { m_AccountID = (uint)(m_SteamID & 0xFFFFFFFFul) };
        }

        public override string ToString()
        {
            return m_SteamID.ToString();
        }
    }

    public struct PublishedFileId_t
    {
        public ulong m_PublishedFileId;

        public override string ToString()
        {
            return m_PublishedFileId.ToString();
        }
    }

    public struct SteamAPICall_t
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t { m_SteamAPICall = 0ul };
        public ulong m_SteamAPICall;

        public override string ToString()
        {
            return m_SteamAPICall.ToString();
        }
    }

    public struct UGCUpdateHandle_t
    {
        public ulong m_UGCUpdateHandle;

        public override string ToString()
        {
            return m_UGCUpdateHandle.ToString();
        }
    }

    public struct UGCQueryHandle_t
    {
        public static readonly UGCQueryHandle_t Invalid = new UGCQueryHandle_t { m_UGCQueryHandle = 0xFFFFFFFFFFFFFFFFul };
        public ulong m_UGCQueryHandle;

        public override string ToString()
        {
            return m_UGCQueryHandle.ToString();
        }
    }

    public enum EResult
    {
        k_EResultNone = 0,
        k_EResultOK = 1
    }

    public enum EWorkshopFileType
    {
        k_EWorkshopFileTypeFirst = 0
    }

    public enum EUserUGCList
    {
        k_EUserUGCList_Published = 0
    }

    public enum EUGCMatchingUGCType
    {
        k_EUGCMatchingUGCType_Screenshots = 5
    }

    public enum EUserUGCListSortOrder
    {
        k_EUserUGCListSortOrder_CreationOrderDesc = 0
    }

    public struct RemoteStorageSubscribePublishedFileResult_t
    {
        public const int k_iCallback = 1313;
        public EResult m_eResult;
        public PublishedFileId_t m_nPublishedFileId;
    }

    public struct RemoteStorageUnsubscribePublishedFileResult_t
    {
        public const int k_iCallback = 1315;
        public EResult m_eResult;
        public PublishedFileId_t m_nPublishedFileId;
    }

    public struct SteamUGCQueryCompleted_t
    {
        public const int k_iCallback = 3401;
        public UGCQueryHandle_t m_handle;
        public EResult m_eResult;
        public uint m_unNumResultsReturned;
        public uint m_unTotalMatchingResults;
        public bool m_bCachedData;
    }

    public struct SteamUGCRequestUGCDetailsResult_t
    {
        public const int k_iCallback = 3402;
        public SteamUGCDetails_t m_details;
        public bool m_bCachedData;
    }

    public struct CreateItemResult_t
    {
        public const int k_iCallback = 3403;
        public EResult m_eResult;
        public PublishedFileId_t m_nPublishedFileId;
        public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
    }

    public struct SubmitItemUpdateResult_t
    {
        public const int k_iCallback = 3404;
        public EResult m_eResult;
        public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
    }

    public struct ItemInstalled_t
    {
        public const int k_iCallback = 3405;
        public AppId_t m_unAppID;
        public PublishedFileId_t m_nPublishedFileId;
    }

    public struct DownloadItemResult_t
    {
        public const int k_iCallback = 3406;
        public AppId_t m_unAppID;
        public PublishedFileId_t m_nPublishedFileId;
        public EResult m_eResult;
    }

    public struct SteamUGCDetails_t
    {
        public PublishedFileId_t m_nPublishedFileId;
        public EResult m_eResult;
        public EWorkshopFileType m_eFileType;
        public AppId_t m_nCreatorAppID;
        public AppId_t m_nConsumerAppID;
        public string m_rgchTitle;
        public string m_rgchDescription;
        public ulong m_ulSteamIDOwner;
        public uint m_rtimeCreated;
        public uint m_rtimeUpdated;
        public uint m_rtimeAddedToUserList;
        public int m_eVisibility;
        public bool m_bBanned;
        public bool m_bAcceptedForUse;
        public bool m_bTagsTruncated;
        public string m_rgchTags;
        public ulong m_hFile;
        public ulong m_hPreviewFile;
        public string m_pchFileName;
        public int m_nFileSize;
        public int m_nPreviewFileSize;
        public string m_rgchURL;
        public uint m_unVotesUp;
        public uint m_unVotesDown;
        public float m_flScore;
        public uint m_unNumChildren;
    }

    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        DispatchDelegate func;

        public static Callback<T> Create(DispatchDelegate func)
        {
            return new Callback<T> { func = func };
        }
    }

    public sealed class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        APIDispatchDelegate func;
        SteamAPICall_t call = SteamAPICall_t.Invalid;

        public static CallResult<T> Create(APIDispatchDelegate func)
        {
            return new CallResult<T> { func = func };
        }

        public void Set(SteamAPICall_t hAPICall)
        {
            call = hAPICall;
        }
    }

    public static class SteamAPI
    {
        // With no Steam client and no valid app id, Steam does not ask for a restart.
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID)
        {
            return false;
        }
    }

    public static class SteamApps
    {
        /// <summary>
        /// Steamworks.NET methods like these throw InvalidOperationException when Steamworks is not
        /// initialized, while this and the other Steam methods here only return their fixed values.
        /// </summary>
        public static string GetCurrentGameLanguage()
        {
            return "";
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID()
        {
            return new CSteamID();
        }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID()
        {
            return AppId_t.Invalid;
        }
    }

    public static class SteamUserStats
    {
        public static bool GetAchievement(string pchName, ref bool pbAchieved)
        {
            pbAchieved = false;
            return false;
        }

        public static bool SetAchievement(string pchName)
        {
            return false;
        }

        public static bool GetStat(string pchName, ref int pData)
        {
            pData = 0;
            return false;
        }

        public static bool SetStat(string pchName, int nData)
        {
            return false;
        }

        public static bool StoreStats()
        {
            return false;
        }
    }

    public static class SteamUGC
    {
        public static SteamAPICall_t CreateItem(AppId_t nConsumerAppId, EWorkshopFileType eFileType)
        {
            return SteamAPICall_t.Invalid;
        }

        public static UGCQueryHandle_t CreateQueryUserUGCRequest(AccountID_t unAccountID, EUserUGCList eListType, EUGCMatchingUGCType eMatchingUGCType,
            EUserUGCListSortOrder eSortOrder, AppId_t nCreatorAppID, AppId_t nConsumerAppID, uint unPage)
        {
            return UGCQueryHandle_t.Invalid;
        }

        public static uint GetNumSubscribedItems()
        {
            return 0u;
        }

        public static uint GetSubscribedItems(PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries)
        {
            return 0u;
        }

        public static SteamAPICall_t SubscribeItem(PublishedFileId_t nPublishedFileID)
        {
            return SteamAPICall_t.Invalid;
        }

        public static bool DownloadItem(PublishedFileId_t nPublishedFileID, bool bHighPriority)
        {
            return false;
        }

        public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp)
        {
            punSizeOnDisk = 0ul;
            pchFolder = "";
            punTimeStamp = 0u;
            return false;
        }
    }
}
