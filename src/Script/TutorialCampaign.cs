/*
 * Runs one tutorial panel from creation to destruction. Show builds the panel from a prefab,
 * guarded by the static isActive flag so only one exists at a time, and Init picks the tutorial
 * part. Start then loads that part's steps and intro text, and starts two loops: one re-translates
 * the visible texts every two seconds, and one advances steps whenever nextStep is raised. The
 * Next button, step dots and the start sequence raise that flag. Each step places pointer prefabs
 * on matching PointerTutorial markers and shows the step's text and media. On destruction, the
 * static welcomeTutorial counter chains the welcome sequence into the next part.
 */
using UnityEngine;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using UnityEngine.UI;

public class TutorialCampaign : MonoBehaviour
{
    /// <summary>
    /// Static guard read by Show. It is cleared in OnDestroy, and in OnButtonStart before another
    /// panel is requested.
    /// </summary>
    public static bool isActive = false;

    [Header("Tutorial Content")]
    public TutorialType[] tutorialType;
    public GameObject pointer;

    [Header("Tutorial Info HUD")]
    public Text        tutoriaInfoText;
    public Transform   tutorialInfoMedia;
    public CanvasGroup infoContentCanvasGroup;


    [Header("Tutorial Header HUD")]
    public GameObject  headerPanel;
    public Transform   headerTutorialSteps;
    public GameObject  headerHeader;
    public GameObject  headerDescription;
    public GameObject  headerButton;
    public Text        headerHelper;

    ///////////////////

    public List<GameObject> _pointerInstanceList;
    /// <summary>
    /// Steps of the selected part. Indexes run from tutorialFirstStep (0) to tutorialLastStep.
    /// </summary>
    private TutorialObj[]    tutorialObjects;

    TutorialPartId showTutoriaPartId;

    int            tutorialFirstStep;
    int            tutorialLastStep;
    int            tutorialCurrentStep;
    int            tutorialTotalSteps;
    /// <summary>
    /// Raised to ask TutorialCoroutine to display tutorialCurrentStep. The coroutine lowers it
    /// after each step is shown.
    /// </summary>
    bool           nextStep;
    bool           isWelcomeTutorial;
    bool           skipTutorial;
    Modal          tutorialModal;

    /// <summary>
    /// Localization keys currently on screen. RefreshCoroutine re-translates them.
    /// </summary>
    string         _stringKeyHeader;
    string         _stringKeyInfo;
    /// <summary>
    /// Cleared while PrintText is typing, so the refresh loop does not overwrite partly printed
    /// text.
    /// </summary>
    bool           _refreshLocalizationHeader;
    bool           _refreshLocalicationInfo;

    /// <summary>
    /// Position in the welcome chain, shared by every panel. It is reset by a welcome Init and
    /// advanced in OnDestroy.
    /// </summary>
    public static int welcomeTutorial = 0;
    /// <summary>
    /// Must be true at destruction for the welcome chain to show its next part.
    /// </summary>
    public bool       nextTutorial = false;

    /// <summary>
    /// Index into tutorialType of the part in use. IntroCoroutine reads it for the mainPointer
    /// flag.
    /// </summary>
    private int       tutorialIndex = 0;

    #region Mono functions

    private void Start()
    {
        // Runs after Init, because Show calls Init synchronously right after instantiating, before
        // Unity calls Start.
        IntroTutorial();
        StartCoroutine(RefreshCoroutine());
        StartCoroutine(TutorialCoroutine());

        // OnDestroy checks this list for null because it is created only here.
        _pointerInstanceList = new List<GameObject>();

    }
    #endregion Mono functions


    #region Functions

    /// <summary>
    /// Init...
    /// </summary>
    /// <param name="showTutoriaPartId">Show tutoria part identifier.</param>
    /// <param name="modal">Modal.</param>
    /// <param name="isWelcomeTutorial">If set to <c>true</c> is welcome tutorial.</param>
    public void Init(TutorialPartId showTutoriaPartId, Modal modal, bool isWelcomeTutorial, bool bFast)
    {
        this.showTutoriaPartId = showTutoriaPartId;
        this.isWelcomeTutorial = isWelcomeTutorial;
        this.tutorialModal     = modal;

        if (isWelcomeTutorial)
        {
            welcomeTutorial = 0;
        }

        // Without the renovate button, the general tutorial drops its final step. For example,
        // eight steps become seven.
        if (showTutoriaPartId == TutorialPartId.GeneralTutorial && ActionsMenu.Instance.RenovateButton.activeSelf == false)
        {
            for (int i = 0; i < tutorialType.Count(); i++)
            {
                TutorialType type = tutorialType[i];
                if (type.tutorialPartId != TutorialPartId.GeneralTutorial)
                    continue;

                type.tutorialObjects = type.tutorialObjects.Take(type.tutorialObjects.Count() - 1).ToArray();
            }
        }

        GetComponent<Animator>().SetBool("fast", bFast);
    }


    public void IntroTutorial()
    {
        bool findTutorialType = false;


        for (int i = 0; i < tutorialType.Count(); i++)
        {
            if (tutorialType[i].tutorialPartId != showTutoriaPartId)
                continue;

            tutorialObjects = tutorialType[i].tutorialObjects;
            tutorialIndex   = i;
            findTutorialType = true;
            break;
        }

        // A missing part or null step array closes the panel through OnButtonCancel, which also
        // sets nextTutorial.
        if (findTutorialType == false || tutorialObjects == null)
        {
            Debug.LogError("Tutorial error. Can't get correct tutorial type.");
            OnButtonCancel();
            return;
        }

        foreach (TutorialObj tutObj in tutorialObjects)
        {
            // Stamps each step with the part id, because RefreshTutorialInfo and PointAtObject
            // build keys and match markers from it.
            tutObj.SetTutorialPartId(showTutoriaPartId);
        }

        tutorialFirstStep   = 0;
        tutorialLastStep    = tutorialObjects.Count() - 1;
        tutorialTotalSteps  = tutorialObjects.Count();

        tutorialCurrentStep = tutorialFirstStep;
        SetTutorialStepDots();
        // Passing true clears the info text and hides its box until the first step is shown.
        RefreshTutorialInfo(true);

        EnableContent(false);

        // Example key: "TUTORIAL.GeneralTutorial.Intro". The key is stored so the refresh loop
        // keeps it translated.
        string textKey = "TUTORIAL." + showTutoriaPartId + ".Intro";
        _stringKeyHeader = textKey;
        headerDescription.GetComponent<Text>().text = I2.Loc.LocalizationManager.GetTermTranslation(textKey);

        tutoriaInfoText.text = string.Empty;
    }

    public void SetTutorialStepDots()
    {
        // The first child is the dot template. Deactivating it keeps it out of the destroy loop,
        // which removes only active children.
        GameObject dotTemplate = headerTutorialSteps.GetChild(0).gameObject;
        dotTemplate.gameObject.SetActive(false);

        // Destroy dots
        foreach (Transform dot in headerTutorialSteps)
        {
            if (dot.gameObject.activeSelf)
                Destroy(dot.gameObject);
        }

        // Create new Dots
        for (int i = 0; i < tutorialTotalSteps; i++)
        {
            GameObject dot = Instantiate(dotTemplate);
            dot.SetActive(true);
            dot.transform.SetParent(headerTutorialSteps, false);
            Image dotColor = dot.GetComponent<Image>();

            // The dot for the current step is fully opaque and the others are faint, with alpha 55
            // of 255.
            if (i == (tutorialCurrentStep - tutorialFirstStep))
                dotColor.color = new Color32(255, 255, 255, 255);
            else
                dotColor.color = new Color32(255, 255, 255, 55);
              
        }

    }
    /// <summary>
    /// Shows the text and media of tutorialCurrentStep. With clear set, it only empties the text
    /// and hides the box.
    /// </summary>
    public void RefreshTutorialInfo(bool clear = false)
    {
        int currentStepIndex = tutorialCurrentStep;
        if (clear)
            currentStepIndex = -1;
        

        tutoriaInfoText.text = string.Empty;

        if (currentStepIndex >= 0)
        {
            TutorialObj tutorial = tutorialObjects[currentStepIndex];

            // Text


            string textKey = "TUTORIAL." + tutorial.tutorialPartId.ToString() + "." + tutorial.tutorialStepId;
            // Example key: "TUTORIAL.TaskUI.3". The key is kept so RefreshCoroutine can
            // re-translate it later.
            string text = I2.Loc.LocalizationManager.GetTermTranslation(textKey);
            _stringKeyInfo = textKey;

            if (text != null)
            {
                // StartCoroutine runs PrintText up to its first yield. In non-split mode the text
                // is already assigned when the check below reads it.
                StartCoroutine(PrintText(tutoriaInfoText, text, false, infoContentCanvasGroup));
            }

            // Media Object
            foreach (Transform child in tutorialInfoMedia)
            {
                Destroy(child.gameObject);
            }

            if (tutorial.mediaObject != null)
            {
                GameObject mediaObject = Instantiate(tutorial.mediaObject);
                mediaObject.transform.SetParent(tutorialInfoMedia, false);
            }

            tutorialInfoMedia.gameObject.SetActive((tutorial.mediaObject != null));
        }


        bool isText = tutoriaInfoText.text != string.Empty;
        // Hides the info box, two parents above the text, whenever no text was printed.
        tutoriaInfoText.transform.parent.transform.parent.transform.gameObject.SetActive(isText);
    }

    public void OnButtonNext()
    {
        // No bounds check here. TutorialCoroutine ends the tutorial once the step passes the last
        // one.
        tutorialCurrentStep++;
        nextStep = true;
    }

    public void OnButtonCancel()
    {
        nextTutorial = true;

        Destroy(gameObject);
    }

    /// <summary>
    /// Raises the button start event.
    /// </summary>
    public void OnButtonStart()
    {
        // For the general tutorial, Start skips the walkthrough and opens the bottom-menu tutorial
        // instead. isActive is cleared first so that Show accepts the new panel.
        if (showTutoriaPartId == TutorialPartId.GeneralTutorial)
        {
            // Skip Tutorial.
            TutorialCampaign.isActive = false;
            GameManager.ShowTutorial(TutorialPartId.MenuBottomUI, null, true, true);
            nextTutorial = true;
            Destroy(gameObject);
        }
        else if (showTutoriaPartId == TutorialPartId.FinishTutorial)
        {
            TutorialCampaign.isActive = false;
            // Unity destroys objects at the end of the frame, so nextTutorial is still set before
            // OnDestroy runs.
            Destroy(gameObject);
            nextTutorial = true;
        }
        else
        {
            HeaderButtonsEnable(false, false, true, false, false);
            headerTutorialSteps.gameObject.SetActive(true);

            StartCoroutine(StartTutorialCoroutine());
        }
    }


    /// <summary>
    /// Lets a hidden helper Text compute its best-fit size (at most 18), then scales that size for
    /// the screen width. For example, 14 at 1280 pixels wide becomes round(14 × 1.5) = 21.
    /// </summary>
    IEnumerator SetBestFitSize(Text textBestFit, Text textHelper, string textString)
    {
        textHelper.text = textString;
        textHelper.resizeTextMaxSize = 18;

        yield return new WaitUntil(() => textHelper.cachedTextGenerator.fontSizeUsedForBestFit > 0);

        int newSize     = textHelper.cachedTextGenerator.fontSizeUsedForBestFit;
        float factorSize = 1920f / Screen.width;

        newSize = Mathf.RoundToInt(newSize * factorSize);

        if (I2.Loc.LocalizationManager.CurrentLanguageCode == "zh-CN" || I2.Loc.LocalizationManager.CurrentLanguageCode == "ko")
        {
            // For Simplified Chinese and Korean, the size is never below 16.
            newSize = Mathf.Max(16, newSize);
        }

        textBestFit.fontSize = newSize;
    }

    // -------------
    // COROUTINES
    // -------------

    #region Coroutines

    /// <summary>
    /// Starts the tutorial coroutine.
    /// </summary>
    /// <returns>The tutorial coroutine.</returns>
    IEnumerator StartTutorialCoroutine()
    {
        Text headerScription = headerDescription.GetComponent<Text>();
        string textKey = "TUTORIAL." + showTutoriaPartId + ".Info";
        string text = I2.Loc.LocalizationManager.GetTermTranslation(textKey);
        _stringKeyHeader = textKey;

        // Begin print

        yield return StartCoroutine(SetBestFitSize(headerScription, headerHelper, text));
        yield return StartCoroutine(PrintText(headerScription, text, true));

        // Triggers TutorialCoroutine to show step 0 once the header has been typed out.
        nextStep = true;

        yield return new WaitForEndOfFrame(); ;
    }

    // Point step
    // -------------------------------------------------------------
    /// <summary>
    /// Points at object. mainPointer only use for animate pointer from first tutorial step.
    /// </summary>
    /// <param name="mainPointer">If set to <c>true</c> main pointer.</param>
    public void PointAtObject(bool mainPointer = false)
    {
        Canvas canvas = GameManager.UIModelView.Canvas;

        if (canvas == null)
        {
            Debug.Log("no canvas found");
            return;
        }

        // Finds markers whose part and step id match the current step. mainPointer instead selects
        // the part's markers with step id -1.
        IEnumerable<PointerTutorial> array = canvas.GetComponentsInChildren<PointerTutorial>()
            .Where(p => p.tutorialPartId == tutorialObjects[tutorialCurrentStep].tutorialPartId &&
                  p.tutorialStepId == tutorialObjects[tutorialCurrentStep].tutorialStepId);

        if (mainPointer)
        {
            array = canvas.GetComponentsInChildren<PointerTutorial>()
                .Where(p => p.tutorialPartId == tutorialObjects[tutorialCurrentStep].tutorialPartId &&
                    p.tutorialStepId == -1);
        }

        if (array == null)
        {
            Debug.Log("Can't find object with id: " + tutorialObjects[tutorialCurrentStep].tutorialStepId);
            return;
        }


        // Removes the previous step's pointers before placing new ones.
        foreach (GameObject pointerInstance in _pointerInstanceList)
        {
            Destroy(pointerInstance);
        }

        _pointerInstanceList.Clear();

        foreach (PointerTutorial p in array)
        {
            GameObject pointerInstance = Instantiate(pointer);

            // Passing false keeps the pointer's local layout relative to the marker. One pointer
            // is created per matching marker.
            pointerInstance.transform.SetParent(p.transform, false);
            _pointerInstanceList.Add(pointerInstance);

            // The click fires from the new pointer, so each marker's own button or toggle, or a
            // nearby one, is activated.
            if (tutorialObjects[tutorialCurrentStep].clickOnButton)
            {
                pointerInstance.GetComponent<PointerHandler>().ClickOnButton();
            }
            if (tutorialObjects[tutorialCurrentStep].clickOnToggle)
            {
                pointerInstance.GetComponent<PointerHandler>().ClickOnToggle();
            }
        }
    }

    // Effect Printer
    // -------------------------------------------------------------

    /// <summary>
    /// Print text into Text objec.
    /// </summary>
    /// <param name="text">Text String.</param>
    /// <param name="textObject">Text object.</param>
    /// <param name="splitWord">If set to <c>true</c> split word.</param>
    IEnumerator PrintText(Text textObject, string text, bool splitWord = false, CanvasGroup canvasGroup = null)
    {
        // Disable refresh localization for avoid bug
        _refreshLocalicationInfo   = false;
        _refreshLocalizationHeader = false;

        textObject.text = null;

        if (!textObject.gameObject.activeSelf)
            textObject.gameObject.SetActive(true);

        if (canvasGroup != null)
        {
            canvasGroup.alpha = 0;
        }

        if (splitWord)
        {
            // Split word
            string[] splitedText = text.Split();

            foreach (string word in splitedText)
            {
                int wordsCount = 0;
                foreach (char letter in word)
                {
                    textObject.text += letter;
                    wordsCount++;

                    // Reveals three characters per frame, then pauses two frames between words.
                    // skipTutorial cuts the animation short.
                    if (wordsCount % 3 == 0)
                    {
                        yield return new WaitForEndOfFrame();
                    }

                    if (skipTutorial)
                        break;
                }
                textObject.text += " ";
                if (skipTutorial)
                    break;

                yield return new WaitForEndOfFrame(); ;
                yield return new WaitForEndOfFrame(); ;
            }

            // Always ends with the exact source string, whether typing was skipped or not.
            textObject.text = text;
        }
        else
        {
            textObject.text = text;

            yield return new WaitForEndOfFrame(); ;
        }



        // Canvas fade
        if (canvasGroup != null)
        {
            // Waits three frames, then fades in by 0.1 per frame, which takes about ten frames.
            canvasGroup.alpha = 0;

            for (int i = 0; i < 3; i++)
            {
                yield return new WaitForEndOfFrame(); ;
            }

            while (canvasGroup.alpha < 1)
            {
                canvasGroup.alpha += 0.1f;
                yield return new WaitForEndOfFrame(); ;
            }
        }



        // Enable localization refresh
        _refreshLocalicationInfo   = true;
        _refreshLocalizationHeader = true;
    }

    /// <summary>
    /// Enables the content animator. For display an animation
    /// </summary>
    public void EnableContentAnimator()
    {
        StopCoroutine(IntroCoroutine());
        StartCoroutine(IntroCoroutine());
    }

    public void EnableContent(bool enable = true)
    {
        int count = 0;
        // Toggles every header child except the first and any child named "helper".
        foreach (Transform child in headerPanel.transform)
        {
            if (count > 0 && child.gameObject.name != "helper")
                child.gameObject.SetActive(enable);

            count++;
        }
    }

    /// <summary>
    /// Refreshes the localization coroutine.
    /// </summary>
    /// <returns>The coroutine.</returns>
    IEnumerator RefreshCoroutine()
    {
        while (true)
        {
            if (!string.IsNullOrEmpty(_stringKeyHeader) && _refreshLocalizationHeader)
            {
                Text descriptionText     = headerDescription.GetComponent<Text>();
                string descriptionTextString = I2.Loc.LocalizationManager.GetTermTranslation(_stringKeyHeader);

                // The header is refit on every refresh, in case a language change alters its
                // length.
                yield return StartCoroutine(SetBestFitSize(descriptionText, headerHelper, descriptionTextString));

                descriptionText.text = descriptionTextString;
            }

            if (!string.IsNullOrEmpty(_stringKeyInfo) && _refreshLocalicationInfo)
            {
                tutoriaInfoText.text = I2.Loc.LocalizationManager.GetTermTranslation(_stringKeyInfo);
            }

            // Uses real time, so the loop keeps running while the game's time scale is zero.
            yield return new WaitForSecondsRealtime(2f);
        }
    }

    /// <summary>
    /// Tutorials the coroutine.
    /// </summary>
    /// <returns>The coroutine.</returns>
    IEnumerator TutorialCoroutine()
    {
        while (true)
        {
            yield return new WaitUntil(() => nextStep);

            // Stepping past the last step, via Next or a dot, ends the tutorial.
            if (tutorialCurrentStep > tutorialLastStep)
                break;

            PointAtObject();

            SetTutorialStepDots();
            RefreshTutorialInfo();
            nextStep = false;
        }

        yield return new WaitForEndOfFrame();

        // Marks a completed run, so OnDestroy continues the welcome chain.
        nextTutorial = true;
        Destroy(this.gameObject);

    }

    /// <summary>
    /// Intros the coroutine.
    /// </summary>
    /// <returns>The coroutine.</returns>
    IEnumerator IntroCoroutine()
    {
        Text descriptionText = headerDescription.GetComponent<Text>();
        // Retypes whatever the header already shows, normally the intro text set in IntroTutorial.
        string descriptionString = descriptionText.text;

        yield return StartCoroutine(SetBestFitSize(descriptionText, headerHelper, descriptionString));

        yield return StartCoroutine(PrintText(descriptionText, descriptionString, true));

        yield return new WaitForSecondsRealtime(0.2f);

        headerButton.SetActive(true);

        if (showTutoriaPartId == TutorialPartId.FinishTutorial)
        {
            HeaderButtonsEnable(false, false, false, true, false);
        }
        else
        {
            // Button 4 appears only for a general tutorial opened outside the welcome chain.
            bool isNormalTutorial = !isWelcomeTutorial && welcomeTutorial == 0 && showTutoriaPartId == TutorialPartId.GeneralTutorial;
            HeaderButtonsEnable(true, true, false, false, isNormalTutorial);
        }

        if (tutorialType[tutorialIndex].mainPointer)
        {
            PointAtObject(true);
        }

        yield return new WaitForEndOfFrame();
    }
    #endregion Coroutines

    /// <summary>
    /// Expects headerButton to have at least five children, addressed by index.
    /// </summary>
    public void HeaderButtonsEnable(bool btn0, bool btn1, bool btn2, bool btn3, bool btn4)
    {
        headerButton.transform.GetChild(0).gameObject.SetActive(btn0);
        headerButton.transform.GetChild(1).gameObject.SetActive(btn1);
        headerButton.transform.GetChild(2).gameObject.SetActive(btn2);
        headerButton.transform.GetChild(3).gameObject.SetActive(btn3);
        headerButton.transform.GetChild(4).gameObject.SetActive(btn4);
    }


    #endregion Functions

    public void OnDestroy()
    {
        if (_pointerInstanceList != null)
        {
            foreach (GameObject pointerInstance in _pointerInstanceList)
            {
                Destroy(pointerInstance);
            }

        }

        if (tutorialModal != null)
        {
            tutorialModal.ButtonTutorialDefault();
        }

        // Cleared before WelcomeTutorial so the next panel passes the guard in Show.
        isActive = false;

		// Example: a welcome run ends with the counter at 0, which becomes 1 and opens MenuTopUI.
		// That panel is not flagged as welcome, but the counter above zero keeps the chain going.
		if (isWelcomeTutorial || welcomeTutorial > 0)
        {
            welcomeTutorial++;
            if (nextTutorial)
                WelcomeTutorial();
        }

        GameManager.UIModelView.Canvas.pixelPerfect = true;
        
    }

    /// <summary>
    /// Returns null, creating nothing, while another panel is active.
    /// </summary>
    public static TutorialCampaign Show(TutorialPartId showTutorialPartId, Modal modal, bool isWelcomeTutorial, bool bFast)
    {
        if (isActive)
        {
            return null;
        }

        TutorialCampaign prefab  = Resources.Load<TutorialCampaign>("HUD/TutorialPanel");
        TutorialCampaign newComp = Instantiate(prefab);
		isActive                    = true;

        newComp.transform.SetParent(GameManager.UIModelView.Canvas.transform, false);
        newComp.Init(showTutorialPartId, modal, isWelcomeTutorial, bFast);

        return newComp;
    }


    public static void WelcomeTutorial()
    {
        // Welcome Tutorial
        TutorialPartId tutorialPartId = TutorialPartId.MenuBottomUI;

        // Counter to part: 0 gives MenuBottomUI, 1 MenuTopUI, 2 MinimapUI, 3 TaskUI and 4
        // FinishTutorial. Above 4, the chain resets and opens nothing.
        if (welcomeTutorial == 1)
            tutorialPartId = TutorialPartId.MenuTopUI;
        else if (welcomeTutorial == 2)
            tutorialPartId = TutorialPartId.MinimapUI;
        else if (welcomeTutorial == 3)
            tutorialPartId = TutorialPartId.TaskUI;
        else if (welcomeTutorial == 4)
            tutorialPartId = TutorialPartId.FinishTutorial;
        else if (welcomeTutorial > 4)
        {
            welcomeTutorial = 0;
            return;
        }

        GameManager.ShowTutorial(tutorialPartId, null, false, true);
    }
    float time1 = 0;
    float time2 = 0;
    /// <summary>
    /// Two presses less than one second apart set skipTutorial. For example, presses at 10.0 and
    /// 10.4 give a 0.4 gap. A third press clears both times.
    /// </summary>
    public void SkipText()
    {
        if (time1 < Mathf.Epsilon && time2 < Mathf.Epsilon)
        {
            time1 = Time.unscaledTime;
        } else if (time1 > Mathf.Epsilon && time2 < Mathf.Epsilon)
        {
            time2 = Time.unscaledTime;
        } else
        {
            time1 = 0;
            time2 = 0;
        }
        if (Mathf.Abs(time1 - time2) < 1f && Mathf.Abs(time1 - time2) > Mathf.Epsilon)
            skipTutorial = true;
    }

    public void DontShowTutorialAgain(Toggle toggle)
    {
        // A checked toggle passes 0. An unchecked or null toggle passes 1.
        GameManager.UIModelView.Menu.TutorialEnabled(toggle != null && toggle.isOn ? 0 : 1);
    }

    public void OnDotClick(Transform dot)
    {
        // Counts only active siblings, so the inactive template is skipped and the position equals
        // the step index.
        int counter = 0;
        int foundedPositon = 0;
        foreach (Transform child in dot.parent)
        {
            if (child.gameObject.activeSelf)
            {
                
                if (child.gameObject == dot.gameObject)
                {
                    foundedPositon = counter;
                }

                counter++;
            }
        }

        tutorialCurrentStep = foundedPositon;
        nextStep = true;

    }
}
