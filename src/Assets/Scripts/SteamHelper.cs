/*
 * Static wrapper over Steamworks.NET for the startup restart check, achievements, stats and
 * Workshop mods. Each public call returns early unless SteamManager reports Steam as initialized.
 * LoadMods registers result handlers, collects the ids of subscribed items and runs ProgressLoaded
 * as a coroutine on UnityDispatcher. That coroutine subscribes to and downloads each item in turn;
 * the static loadingMod flag, cleared by the download callback, moves it on to the next item.
 * Afterwards it copies the installed files into StreamingAssets/mods and clears
 * bWaitingForLoadingMods. UploadMods starts creating a new Workshop item and records its id when
 * the result arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class SteamHelper
{
    /// <summary>
    /// Gates the extra Debug.Log calls in AchievementSet and StatIncrement.
    /// </summary>
    public static bool Log
    {
        get
        {
            return false;
        }
    }

    public static bool Initialized
    {
        get
        {
            return SteamManager.Initialized;
        }
    }

    /// <summary>
    /// Returns false when Steam is already initialized; otherwise asks Steam whether the game must
    /// be relaunched through the client. If the Steam API DLL cannot be loaded, the error is logged
    /// and the method returns true, the same answer as a required relaunch.
    /// </summary>
    public static bool RestartSteamIfNeccessary()
    {
        if (SteamHelper.Initialized)
        {
            return false;
        }
        bool result;
        try
        {
            result = SteamAPI.RestartAppIfNecessary(new AppId_t(SteamHelper.STEAM_APP_ID));
        }
        catch (DllNotFoundException ex)
        {
            Debug.LogError("RestartSteamIfNeccessary() - There is a problem loading SteamAPI dll:\n" + ex);
            result = true;
        }
        return result;
    }

    public static void AchievementSet(string name)
    {
        if (!SteamHelper.Initialized)
        {
            return;
        }
        if (SteamHelper.Log)
        {
            Debug.Log("SteamHelper.AchievementSet() - Name: " + name);
        }
        // GetAchievement writes the unlocked state into flag; if that read fails, flag stays false
        // and the set is still attempted. An achievement that is already unlocked returns without
        // a write, and StoreStats runs only after a successful set.
        bool flag = false;
        bool flag2 = SteamUserStats.GetAchievement(name, ref flag);
        if (flag)
        {
            return;
        }
        flag2 = SteamUserStats.SetAchievement(name);
        if (flag2)
        {
            SteamUserStats.StoreStats();
        }
    }

    public static void StatIncrement(string name, int by)
    {
        if (!SteamHelper.Initialized)
        {
            return;
        }
        if (SteamHelper.Log)
        {
            Debug.Log(string.Concat(new object[]
            {
                "SteamHelper.StatIncrement() - Name: ",
                name,
                ", by: ",
                by
            }));
        }
        // Read-modify-write of an int stat: a stored 5 with by = 3 writes 8. If GetStat fails, num
        // stays 0, so the stat is set to by. Stats are stored only when SetStat succeeds.
        int num = 0;
        SteamUserStats.GetStat(name, ref num);
        num += by;
        bool flag = SteamUserStats.SetStat(name, num);
        if (flag)
        {
            SteamUserStats.StoreStats();
        }
    }

    /// <summary>
    /// Cleared by ProgressLoaded once mod copying has finished.
    /// </summary>
    public static bool bWaitingForLoadingMods;

    /// <summary>
    /// Last Workshop item id reported by the subscribe, unsubscribe or create-item handlers; each
    /// new result overwrites it.
    /// </summary>
    private static PublishedFileId_t m_PublishedFileId;
    private static UGCUpdateHandle_t m_UGCUpdateHandle;
    private static UGCQueryHandle_t m_UGCQueryHandle;
    /// <summary>
    /// Handler registrations are held in static fields so they stay alive until their results
    /// arrive. Callback fields fire for any matching broadcast event, while CallResult fields fire
    /// only for the API call handle passed to their Set.
    /// </summary>
    protected static Callback<ItemInstalled_t> m_ItemInstalled = null;
    protected static Callback<DownloadItemResult_t> m_DownloadItemResult = null;
    private static CallResult<CreateItemResult_t> OnCreateItemResultCallResult;
    private static CallResult<SubmitItemUpdateResult_t> OnSubmitItemUpdateResultCallResult;
    private static CallResult<SteamUGCQueryCompleted_t> OnSteamUGCQueryCompletedCallResult;
    private static CallResult<SteamUGCRequestUGCDetailsResult_t> OnSteamUGCRequestUGCDetailsResultCallResult;
    private static CallResult<RemoteStorageSubscribePublishedFileResult_t> OnRemoteStorageSubscribePublishedFileResultCallResult;
    private static CallResult<RemoteStorageUnsubscribePublishedFileResult_t> OnRemoteStorageUnsubscribePublishedFileResultCallResult;
    private static SteamAPICall_t createItem;

    /// <summary>
    /// App id passed to RestartAppIfNecessary.
    /// </summary>
    private static uint STEAM_APP_ID = 0U;

    public static void UploadMods()
    {
        if (!SteamHelper.Initialized)
        {
            return;
        }
        OnRemoteStorageSubscribePublishedFileResultCallResult = CallResult<RemoteStorageSubscribePublishedFileResult_t>.Create((CallResult<RemoteStorageSubscribePublishedFileResult_t>.APIDispatchDelegate)OnRemoteStorageSubscribePublishedFileResult);
        OnRemoteStorageUnsubscribePublishedFileResultCallResult = CallResult<RemoteStorageUnsubscribePublishedFileResult_t>.Create((CallResult<RemoteStorageUnsubscribePublishedFileResult_t>.APIDispatchDelegate)OnRemoteStorageUnsubscribePublishedFileResult);
        OnSubmitItemUpdateResultCallResult = CallResult<SubmitItemUpdateResult_t>.Create((CallResult<SubmitItemUpdateResult_t>.APIDispatchDelegate)OnSubmitItemUpdateResult);
        m_ItemInstalled = Callback<ItemInstalled_t>.Create((Callback<ItemInstalled_t>.DispatchDelegate)OnItemInstalled);

        // CreateItem returns only a call handle. The new item id arrives later in
        // OnCreateItemResult, once Set binds OnCreateItemResultCallResult to that handle.
        createItem = SteamUGC.CreateItem(SteamUtils.GetAppID(), EWorkshopFileType.k_EWorkshopFileTypeFirst);

        Debug.Log("SteamUGC.CreateItem(" + SteamUtils.GetAppID() + ", " + EWorkshopFileType.k_EWorkshopFileTypeFirst + ") : " + createItem);

        OnCreateItemResultCallResult = CallResult<CreateItemResult_t>.Create((CallResult<CreateItemResult_t>.APIDispatchDelegate)OnCreateItemResult);
        OnCreateItemResultCallResult.Set(createItem);
    }

    /// <summary>
    /// Each call registers the subscribe, unsubscribe, install, download, query and details
    /// handlers again, replacing any set up by an earlier LoadMods or UploadMods call.
    /// </summary>
    public static void LoadMods()
    {
        if (!SteamHelper.Initialized)
        {
            return;
        }
        OnRemoteStorageSubscribePublishedFileResultCallResult = CallResult<RemoteStorageSubscribePublishedFileResult_t>.Create((CallResult<RemoteStorageSubscribePublishedFileResult_t>.APIDispatchDelegate)OnRemoteStorageSubscribePublishedFileResult);
        OnRemoteStorageUnsubscribePublishedFileResultCallResult = CallResult<RemoteStorageUnsubscribePublishedFileResult_t>.Create((CallResult<RemoteStorageUnsubscribePublishedFileResult_t>.APIDispatchDelegate)OnRemoteStorageUnsubscribePublishedFileResult);
        m_ItemInstalled = Callback<ItemInstalled_t>.Create((Callback<ItemInstalled_t>.DispatchDelegate)OnItemInstalled);
        m_DownloadItemResult = Callback<DownloadItemResult_t>.Create((Callback<DownloadItemResult_t>.DispatchDelegate)OnDownloadItemResult);
        OnSteamUGCQueryCompletedCallResult = CallResult<SteamUGCQueryCompleted_t>.Create((CallResult<SteamUGCQueryCompleted_t>.APIDispatchDelegate)OnSteamUGCQueryCompleted);
        OnSteamUGCRequestUGCDetailsResultCallResult = CallResult<SteamUGCRequestUGCDetailsResult_t>.Create((CallResult<SteamUGCRequestUGCDetailsResult_t>.APIDispatchDelegate)OnSteamUGCRequestUGCDetailsResult);

        m_UGCQueryHandle = SteamUGC.CreateQueryUserUGCRequest(SteamUser.GetSteamID().GetAccountID(), EUserUGCList.k_EUserUGCList_Published, EUGCMatchingUGCType.k_EUGCMatchingUGCType_Screenshots, EUserUGCListSortOrder.k_EUserUGCListSortOrder_CreationOrderDesc, AppId_t.Invalid, SteamUtils.GetAppID(), 1);

        Debug.Log("SteamUGC.CreateQueryUserUGCRequest(" + SteamUser.GetSteamID().GetAccountID() + ", " + EUserUGCList.k_EUserUGCList_Published + ", " + EUGCMatchingUGCType.k_EUGCMatchingUGCType_Screenshots + ", " + EUserUGCListSortOrder.k_EUserUGCListSortOrder_CreationOrderDesc + ", " + AppId_t.Invalid + ", " + SteamUtils.GetAppID() + ", " + 1 + ") : " + m_UGCQueryHandle);

        // Sizes the id buffer from the subscribed-item count; GetSubscribedItems then fills it and
        // returns how many ids it wrote.
        uint NumSubscribedItems = SteamUGC.GetNumSubscribedItems();
        Debug.Log("Number of subcribe items: " + NumSubscribedItems);

        List<PublishedFileId_t> ItemID = new List<PublishedFileId_t>();
        PublishedFileId_t[] m_PublishedFileID = new PublishedFileId_t[NumSubscribedItems];
        var totalItems = SteamUGC.GetSubscribedItems(m_PublishedFileID, NumSubscribedItems);
        // Keeps only entries with a nonzero id.
        foreach (var itemId in m_PublishedFileID)
        {
            if (itemId.m_PublishedFileId != 0L)
                ItemID.Add(itemId);
        }

        Debug.Log("SteamUGC.GetSubscribedItems(" + ItemID + ", " + ((uint)ItemID.Count) + ") : " + totalItems);

        // ProgressLoaded needs a MonoBehaviour to run on. Without UnityDispatcher.Instance, no mod
        // is loaded and bWaitingForLoadingMods is left as it was.
        if (UnityDispatcher.Instance != null)
        {
            UnityDispatcher.Instance.StartCoroutine(ProgressLoaded(ItemID));
        }
    }

    /// <summary>
    /// Records the subscribed item id. An I/O failure or any result other than OK clears
    /// loadingMod, so ProgressLoaded stops waiting for that item.
    /// </summary>
    static void OnRemoteStorageSubscribePublishedFileResult(RemoteStorageSubscribePublishedFileResult_t pCallback, bool bIOFailure)
    {
        Debug.Log("[" + RemoteStorageSubscribePublishedFileResult_t.k_iCallback + " - RemoteStorageSubscribePublishedFileResult] - " + pCallback.m_eResult + " -- " + pCallback.m_nPublishedFileId);

        m_PublishedFileId = pCallback.m_nPublishedFileId;

        if (bIOFailure == true)
        {
            loadingMod = false;
            return;
        }

        if (pCallback.m_eResult != EResult.k_EResultOK)
        {
            loadingMod = false;
            return;
        }
    }

    static void OnRemoteStorageUnsubscribePublishedFileResult(RemoteStorageUnsubscribePublishedFileResult_t pCallback, bool bIOFailure)
    {
        Debug.Log("[" + RemoteStorageUnsubscribePublishedFileResult_t.k_iCallback + " - RemoteStorageUnsubscribePublishedFileResult] - " + pCallback.m_eResult + " -- " + pCallback.m_nPublishedFileId);

        m_PublishedFileId = pCallback.m_nPublishedFileId;
    }

    /// <summary>
    /// Logs the outcome, including whether the user must accept the Workshop agreement, and keeps
    /// the created item's id.
    /// </summary>
    static void OnCreateItemResult(CreateItemResult_t pCallback, bool bIOFailure)
    {
        Debug.Log("[" + CreateItemResult_t.k_iCallback + " - CreateItemResult] - " + pCallback.m_eResult + " -- " + pCallback.m_nPublishedFileId + " -- " + pCallback.m_bUserNeedsToAcceptWorkshopLegalAgreement);

        m_PublishedFileId = pCallback.m_nPublishedFileId;
    }

    static void OnSubmitItemUpdateResult(SubmitItemUpdateResult_t pCallback, bool bIOFailure)
    {
        Debug.Log("[" + SubmitItemUpdateResult_t.k_iCallback + " - SubmitItemUpdateResult] - " + pCallback.m_eResult + " -- " + pCallback.m_bUserNeedsToAcceptWorkshopLegalAgreement);
    }

    static void OnItemInstalled(ItemInstalled_t pCallback)
    {
        Debug.Log("[" + ItemInstalled_t.k_iCallback + " - ItemInstalled] - " + pCallback.m_unAppID + " -- " + pCallback.m_nPublishedFileId);
    }

    static void OnSteamUGCQueryCompleted(SteamUGCQueryCompleted_t pCallback, bool bIOFailure)
    {
        Debug.Log("[" + SteamUGCQueryCompleted_t.k_iCallback + " - SteamUGCQueryCompleted] - " + pCallback.m_handle + " -- " + pCallback.m_eResult + " -- " + pCallback.m_unNumResultsReturned + " -- " + pCallback.m_unTotalMatchingResults + " -- " + pCallback.m_bCachedData);
    }

    /// <summary>
    /// Logs every field of the item details; nothing is stored.
    /// </summary>
    static void OnSteamUGCRequestUGCDetailsResult(SteamUGCRequestUGCDetailsResult_t pCallback, bool bIOFailure)
    {
        Debug.Log("[" + SteamUGCRequestUGCDetailsResult_t.k_iCallback + " - SteamUGCRequestUGCDetailsResult] - " + pCallback.m_details + " -- " + pCallback.m_bCachedData);

        Debug.Log(pCallback.m_details.m_nPublishedFileId + " -- " +
            pCallback.m_details.m_eResult + " -- " +
            pCallback.m_details.m_eFileType + " -- " +
            pCallback.m_details.m_nCreatorAppID + " -- " +
            pCallback.m_details.m_nConsumerAppID + " -- " +
            pCallback.m_details.m_rgchTitle + " -- " +
            pCallback.m_details.m_rgchDescription + " -- " +
            pCallback.m_details.m_ulSteamIDOwner + " -- " +
            pCallback.m_details.m_rtimeCreated + " -- " +
            pCallback.m_details.m_rtimeUpdated + " -- " +
            pCallback.m_details.m_rtimeAddedToUserList + " -- " +
            pCallback.m_details.m_eVisibility + " -- " +
            pCallback.m_details.m_bBanned + " -- " +
            pCallback.m_details.m_bAcceptedForUse + " -- " +
            pCallback.m_details.m_bTagsTruncated + " -- " +
            pCallback.m_details.m_rgchTags + " -- " +
            pCallback.m_details.m_hFile + " -- " +
            pCallback.m_details.m_hPreviewFile + " -- " +
            pCallback.m_details.m_pchFileName + " -- " +
            pCallback.m_details.m_nFileSize + " -- " +
            pCallback.m_details.m_nPreviewFileSize + " -- " +
            pCallback.m_details.m_rgchURL + " -- " +
            pCallback.m_details.m_unVotesUp + " -- " +
            pCallback.m_details.m_unVotesDown + " -- " +
            pCallback.m_details.m_flScore + " -- " +
            pCallback.m_details.m_unNumChildren);
    }

    /// <summary>
    /// Fires at the end of a download for any item. Clearing loadingMod releases the WaitUntil in
    /// ProgressLoaded, so items are handled one at a time.
    /// </summary>
    static void OnDownloadItemResult(DownloadItemResult_t pCallback)
    {
        Debug.Log("[" + DownloadItemResult_t.k_iCallback + " - DownloadItemResult] - " + pCallback.m_unAppID + " -- " + pCallback.m_nPublishedFileId + " -- " + pCallback.m_eResult);

        loadingMod = false;
    }

    /// <summary>
    /// Shared between ProgressLoaded and the result handlers; it is true while the current item is
    /// being subscribed and downloaded.
    /// </summary>
    static bool loadingMod = false;

    /// <summary>
    /// Coroutine that builds two parallel lists, install success and install folder, with one entry
    /// per item in PublishedFileID order, then copies the files.
    /// </summary>
    static IEnumerator ProgressLoaded(List<PublishedFileId_t> PublishedFileID)
    {
        List<bool> modInstalled = new List<bool>();
        List<string> modFolder = new List<string>();
        foreach (PublishedFileId_t itemId in PublishedFileID)
        {
            loadingMod = true;
            SteamAPICall_t handle = SteamUGC.SubscribeItem(itemId);

            OnRemoteStorageSubscribePublishedFileResultCallResult.Set(handle);

            Debug.Log("SteamUGC.SubscribeItem(" + itemId + ") : " + handle);

            // Requests a high-priority download. If Steam rejects the request, the flag is cleared
            // at once so the wait below does not block.
            bool downloadItem = SteamUGC.DownloadItem(itemId, true);
            if (!downloadItem)
            {
                loadingMod = false;
            }

            // Waits until the subscribe-failure handler or the download callback clears loadingMod
            // before reading the install info.
            yield return new WaitUntil(() => loadingMod == false);
            {
                ulong sizeOnDisk = 0L;
                string mfolder = "";
                uint timeStamp = 0;

                // Folder path buffer of 1024 * 100 = 102400 characters for GetItemInstallInfo.
                uint length = (uint)1024 * 100;

                // Returns whether the item is installed and, if so, fills in its folder, size on
                // disk and timestamp.
                bool punTimeStamp = SteamUGC.GetItemInstallInfo(itemId, out sizeOnDisk, out mfolder, length, out timeStamp);
                modInstalled.Add(punTimeStamp);
                modFolder.Add(mfolder);

                Debug.Log("GetItemInstallInfo(" + "m_PublishedFileId, out SizeOnDisk, out Folder, 1024, out punTimeStamp" + ") : " + punTimeStamp + " -- " + sizeOnDisk + " -- " + mfolder + " -- " + timeStamp);
            }

            yield return new WaitUntil(() => loadingMod == false);
        }

        // Pauses for one real-time second, unaffected by Time.timeScale, before reading the
        // folders.
        yield return new WaitForSecondsRealtime(1f);

        if (modFolder != null && modFolder.Count > 0)
        {
            int i = 0;
            // Index i pairs each install flag with the folder recorded for the same item.
            foreach (var mod in modInstalled)
            {
                Debug.Log("mods is null or empty: " + string.IsNullOrEmpty(modFolder[i]));
                if ((i < modFolder.Count) && (mod) && (!string.IsNullOrEmpty(modFolder[i])))
                {
                    if ((System.IO.Directory.Exists(modFolder[i])))
                    {
                        // Copies only the top-level files of each mod folder into
                        // StreamingAssets/mods under the data path. Files with the same name are
                        // overwritten, so a later mod replaces an earlier mod's file.
                        string[] fileNames = System.IO.Directory.GetFiles(modFolder[i]);
                        string targetPath = Application.dataPath + "/StreamingAssets/mods";

                        foreach (string s in fileNames)
                        {
                            string fileName = System.IO.Path.GetFileName(s);
                            string destFile = System.IO.Path.Combine(targetPath, fileName);
                            System.IO.File.Copy(s, destFile, true);
                        }
                    }
                    else
                    {
                        Debug.Log("Target directory doesn't exist");
                    }
                }
                i++;
            }
        }
        // Set last, after every file copy, so it marks the whole mod pass as finished.
        bWaitingForLoadingMods = false;
    }
}
