/*
 * Shows a localized yes/no question over a background that blurs and darkens, and runs a
 * caller-supplied action when the player confirms. Choose loads and caches the prefab, parents a
 * new instance under the UI canvas, stores the texts and callbacks through SetData, pins it, and
 * records an optional SaveData in a static field. Start then hides the window and starts FadeOut,
 * which ramps the blur and reveals the window partway through. ButtonYesOnClick reads the static
 * field to pick either the data callback or the plain callback, then closes the modal.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
 
public class MainMenuQuestionModal : Modal
{
    public GameObject modalMainWindow;

    public Text HeaderQuestionModal;
    public Text BodyQuestionModal;

    private Color mainColor = new Color32(255, 255, 255, 255);
    private System.Action<SaveData> OnYesClickData;
    private System.Action OnYesClick;
    private System.Type _resoruceType;

    /// <summary>
    /// The Image component's material. Start swaps its shader and resets it, and FadeOut then
    /// drives its _Size and _Color parameters.
    /// </summary>
    Material m;

    private static MainMenuQuestionModal _prefab;
    /// <summary>
    /// Static, so it is shared by every instance; the most recent Choose call decides what
    /// ButtonYesOnClick passes on.
    /// </summary>
    public static SaveData Data;

    private void Start()
    {
        base.Start();

        mainColor = new Color32(255, 255, 255, 255);

        //Get the material from Image Component  
        m = this.GetComponent<Image>().material;
        //set the shader 
        m.shader = Shader.Find("UI/SimpleGrabPassBlur");
        //Set the paramter using SetFloat method
        m.SetFloat("_Size", 0f);
        m.SetColor("_Color", mainColor);

        // The window stays hidden until FadeOut's blur has grown far enough.
        modalMainWindow.SetActive(false);

        StartCoroutine(FadeOut());
    }

    #region Singleton

    public static MainMenuQuestionModal Choose(string headerString, string bodyString, System.Action actionClick, System.Action<SaveData> actionClickData = null, SaveData data = null)
    {
        if (_prefab == null)
        {
            _prefab = Resources.Load<MainMenuQuestionModal>("HUD/MainMenuQuestionModal");
        }
        
        var newModal = Instantiate(_prefab);
        newModal.transform.SetParent(GameManager.UIModelView.Canvas.transform, false);
        newModal.SetData(headerString, bodyString, actionClick, actionClickData);
        newModal.Show(null, true, false);
        newModal.IsPinned = true;
        newModal.DragLock = true;
        // A call without data sets this back to null, so a stale SaveData from an earlier question
        // cannot route Yes to the data callback.
        Data = data;

        return newModal;
    }

    #endregion

    /// <summary>
    /// Setting the Modal data
    /// </summary>
    public void SetData(string headerString, string bodyString, System.Action actionClick, System.Action<SaveData> actionClickData)
    {
        HeaderQuestionModal.text = I2.Loc.LocalizationManager.GetTermTranslation(headerString);
        BodyQuestionModal.text = I2.Loc.LocalizationManager.GetTermTranslation(bodyString);
        
        OnYesClick = actionClick;
        OnYesClickData = actionClickData;
    }

    /// <summary>
    /// Progressively blur the background (done before the body part is shown)
    /// </summary>
    IEnumerator FadeOut()
    {
        float blurSize = 0;
        float blurTarget = 2.5f;
        byte rgb = 255;

        yield return new WaitForEndOfFrame();

        // The size steps by 0.5 from 0 and the test runs before each step, so the loop runs six
        // times: sizes 0.5 to 3.0, grey 240 down to 165. The window first appears at size 2.0, the
        // first step at or above 1.6.
        while (blurSize <= blurTarget)
        {
            blurSize += 0.5f;

            rgb -= 15;
            mainColor = new Color32(rgb, rgb, rgb, 255);
            m.SetColor("_Color", mainColor);

            m.SetFloat("_Size", blurSize);
            if (blurSize >= 1.6f)
            {
                if (!modalMainWindow.activeSelf)
                {
                    modalMainWindow.SetActive(true);
                }
            }
                
            yield return new WaitForEndOfFrame();
        }

        // The last pass leaves the size at 3.0, so it is set back to the 2.5 target here.
        m.SetFloat("_Size", blurTarget);

        yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// Hide the Modal
    /// </summary>
    IEnumerator HideMenu()
    {
        yield return new WaitForSecondsRealtime(0f);
    }

    /// <summary>
    /// "Yes" button on click
    /// </summary>
    public void ButtonYesOnClick()
    {   
        // With Data set, only the data callback runs; otherwise only the plain action runs.
        if (Data != null)
        {
            OnYesClickData(Data);
        }
        else
        {
            OnYesClick();
        }
        Close();
    }

    /// <summary>
    /// "No" button on click
    /// </summary>
    public void ButtonNoOnClick()
    {
        Close();
    }
}
