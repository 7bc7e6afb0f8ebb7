/*
 * Opens the settings modal when the attached button is pressed.
 */
using UnityEngine;

public class SettingsButton : MonoBehaviour {

    public void ShowSettings()
    {
        SettingsModal.ShowModal();
    }
}
