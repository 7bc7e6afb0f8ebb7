// Stand-in for SteamManager, the Steamworks.NET sample script (global namespace). Steam is not running
// here, so the API is never initialized.
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    public static bool Initialized
    {
        get { return false; }
    }
}
