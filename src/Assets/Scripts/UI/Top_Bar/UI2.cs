using UnityEngine;
using UnityEngine.UI;

public class UI2 : MonoBehaviour
{
    public Button ButtonSettings;
    public Button ButtonBack;
    public GameObject PanelSettings;

    public Animator TopBarAnimator;
    public Animator ActionMenuAnimator;

    private void Start()
    {

    }

    public void ButtonSettingsClick()
    {
        ButtonSettings.gameObject.SetActive(false);
        ButtonBack.gameObject.SetActive(true);

        PanelSettings.SetActive(true);

        TopBarAnimator.SetTrigger("Hide");
        ActionMenuAnimator.SetTrigger("Hide");
    }

    public void ButtonSettingsBackClick()
    {
        ButtonSettings.gameObject.SetActive(true);
        ButtonBack.gameObject.SetActive(false);

        PanelSettings.SetActive(false);

        TopBarAnimator.SetTrigger("Show");
        ActionMenuAnimator.SetTrigger("Show");
    }

    public void ButtonExitClick()
    {
        #if UNITY_EDITOR
            UnityEditor.EditorApplication.isPlaying = false;
        #else
            Application.Quit();
        #endif
    }
}
