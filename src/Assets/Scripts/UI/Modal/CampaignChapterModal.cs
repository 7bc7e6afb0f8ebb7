/*
 * Shows the campaign chapter briefing. SetDate fills the header, builds one progress marker per
 * chapter step and one row per visible scenario condition, hides the panels, then starts FadeOut.
 * FadeOut waits for the success panel to close, pauses time, and blurs and darkens the background
 * before showing the main window and chaining to StartCampaignModal. That coroutine waits until
 * StartPrintText(true) is called, types out the step description, expands the objectives list and
 * fades in goals and then buttons. SkipText and SkipTextDouble set a shared flag that makes
 * PrintText finish at once, and Close grants the step's funding once and unpauses time.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CampaignChapterModal : Modal
{
	[Header("HUD Objects")]
    public Transform ListContainer;
    public Text CampaignHeader;
    public Text CampaignDescription;
    public Transform ChapterSteps;
    public GameObject modalMainWindow;
    public GameObject ScenerioConditions;
    public GameObject SkipButton;
    public CanvasGroup ButtonsCanvasGroup;
    public CanvasGroup GoalsCanvasGroup;
    public LayoutElement ObjectivesList;
    /// <summary>
    /// Scenario shown by this modal. It is set in SetDate and read by the coroutines, Close and
    /// ContinueFreeGame, so SetDate must run first.
    /// </summary>
    private Scenerio s;
    private Color mainColor = new Color32(255, 255, 255, 255);
    /// <summary>
    /// Material of this object's Image. Its shader is swapped to a grab-pass blur whose _Size and
    /// _Color FadeOut animates.
    /// </summary>
    private Material m;
    private bool printText;
    /// <summary>
    /// Once true, PrintText stops typing and shows the whole text; nothing here sets it back to
    /// false.
    /// </summary>
    private bool skipPrintText;
    /// <summary>
    /// time1 and time2 hold the unscaled times of the first and second tap for SkipTextDouble, with
    /// zero meaning not yet recorded.
    /// </summary>
    private float time1;
    private float time2;

    public void SetDate(Scenerio scenerio)
    {
        this.s = scenerio;

        this.CampaignHeader.text = scenerio.LocalizedCampaignStageHeader();

        this.CampaignDescription.text = string.Empty;

        // The victory sound plays only when the current step opens a new chapter and is not the
        // very first step.
        if (s.firstStepInChapter == s.currentStepNumber && s.currentStepNumber > 0)
        {
            UnitySingleton<AudioManager>.Instance.Play("Victory");
        }

        // The first child is the template for step markers, so it is taken and hidden before the
        // container is cleared and rebuilt.
        GameObject chapter = ChapterSteps.GetChild(0).gameObject;
        chapter.gameObject.SetActive(false);
        // Runs before the loop below reads the chapter bounds.
        s.StepsInChapter();
        MonoBehaviourHelpers.RemoveAllChilds(ChapterSteps);
        // Makes one marker per step in [first, last). Earlier steps get child 0 active and the
        // current step gets child 1; later steps get neither. Example: first 3, last 7, current 5
        // gives markers 3 and 4 with child 0, 5 with child 1, and 6 with neither.
        for (int i = s.firstStepInChapter; i < s.lastStepInChapter; i++)
        {
            GameObject inst = Instantiate(chapter);
            inst.SetActive(true);
            inst.transform.SetParent(ChapterSteps, false);
            if (i <= s.currentStepNumber)
            {
                if (i == s.currentStepNumber)
                {
                    inst.transform.GetChild(1).gameObject.SetActive(true);
                }
                else
                {
                    inst.transform.GetChild(0).gameObject.SetActive(true);
                }
            }
        }

		mainColor = new Color32(255, 255, 255, 255);
		m = GetComponent<Image>().material;
		m.shader = Shader.Find("UI/SimpleGrabPassBlur");
		m.SetFloat("_Size", 0.0f);
		m.SetColor("_Color", mainColor);

        modalMainWindow.SetActive(false);

        GameObject scenerioTypeConditionPrefab = ScenerioConditions.transform.GetChild(0).gameObject;
        scenerioTypeConditionPrefab.gameObject.SetActive(false);
        MonoBehaviourHelpers.RemoveAllChilds(ScenerioConditions.transform);
        // Conditions flagged ShowOnlyIfLost get no row. Each shown one has its Target text set and
        // ForceCondition called.
        foreach (ScenerioCondition c in s.CurrentStep.ScenerioConditions)
        {
            if (c.ShowOnlyIfLost)
            {
                continue;
            }

            GameObject inst = GameObject.Instantiate(scenerioTypeConditionPrefab);
            inst.transform.SetParent(ScenerioConditions.transform, false);
            inst.SetActive(true);
            Text targetText = inst.transform.Find("TargetText").GetComponent<Text>();
            targetText.text = c.Target;
            c.ForceCondition();
        }

        // Goals, buttons and objectives start hidden and collapsed, and StartCampaignModal reveals
        // them in order.
        ButtonsCanvasGroup.alpha = 0;
        GoalsCanvasGroup.alpha = 0;
        ObjectivesList.preferredHeight = 0;
        this.StartCoroutine(this.FadeOut());
    }

    private IEnumerator FadeOut()
    {
        float blurSize = 0f;
        float blurTarget = 2.5f;

        byte rgb = 255;

        // Realtime waits keep running when Time.timeScale is 0. The modal waits two seconds, then
        // waits for SuccessPanel to close, and only then pauses.
        yield return new WaitForSecondsRealtime(2f);
        yield return new WaitUntil(() => SuccessPanel.ModalActive == false);

        TimeManager.Instance.Pause();

        // Each frame adds 0.2 to the blur and takes 2 off the grey level, which takes about 13
        // steps and ends near 2.6 and 229. The main window appears once the blur reaches 2.2.
        while (blurSize <= blurTarget)
        {
            blurSize += 0.2f;
            rgb -= 2;

			mainColor = new Color32(rgb, rgb, rgb, 255);

			m.SetColor("_Color", mainColor);
			m.SetFloat("_Size", blurSize);

			if (blurSize >= 2.2f && modalMainWindow.activeSelf == false)
            {
                modalMainWindow.SetActive(true);

            }

            yield return new WaitForEndOfFrame();
        }

        yield return new WaitForEndOfFrame();
        this.StartCoroutine(this.StartCampaignModal());
    }

    public void StartPrintText(bool printText)
    {
        this.printText = printText;
    }

    private IEnumerator StartCampaignModal()
    {
        // Blocks until some caller passes true to StartPrintText.
        yield return new WaitUntil(() => printText == true);

        string description = I2.Loc.LocalizationManager.GetTermTranslation(s.CurrentStep.TextKey);
        yield return StartCoroutine(this.PrintText(CampaignDescription, description, true));

        yield return new WaitForSecondsRealtime(0.5f);

        // The objectives height is the condition list height plus 5, capped at 250. When the
        // window is taller than 470 and the cap was hit, the excess is taken off: a 520 window
        // with a 300-high list gives 250 - 50 = 200, while a 100-high list gives 105 with no cut.
        float modalHeight = modalMainWindow.GetComponent<RectTransform>().sizeDelta.y;
        bool modalIsToLarge = modalHeight > 470;

        float height = 0;
        RectTransform objects = ScenerioConditions.GetComponent<RectTransform>();
        height = objects.sizeDelta.y + 5;
        height = Mathf.Min(height, 250f);

        if (modalIsToLarge && height >= 250f)
        {
            height -= (modalHeight - 470f);
        }

        yield return StartCoroutine(this.ExpandView(ObjectivesList, height));
        yield return this.StartCoroutine(this.FadeIn(GoalsCanvasGroup, 0, 0.05f));

        yield return new WaitForSecondsRealtime(0.3f);
        yield return this.StartCoroutine(this.FadeIn(ButtonsCanvasGroup, 0, 0.1f));
    }

    private IEnumerator ExpandView(LayoutElement layoutElement, float height)
    {
        // Grows by a tenth of the gap per frame, so about ten frames. The final assignment snaps
        // to the exact target, and a target at or below the current height is set at once.
        float increaseValue = Mathf.Abs(height - layoutElement.preferredHeight)/10;
        while (layoutElement.preferredHeight < height)
        {
            layoutElement.preferredHeight += increaseValue;
            yield return new WaitForEndOfFrame();
            if (layoutElement.preferredHeight >= height)
            {
                break;
            }
        }

        layoutElement.preferredHeight = height;
    }

    /// <summary>
    /// Adds increaseValue to the alpha each step until it reaches 1, waiting time real seconds
    /// between steps or one frame when time is 0; a step of 0.1 takes ten steps.
    /// </summary>
    private IEnumerator FadeIn(CanvasGroup canvasGroup, float time = 0, float increaseValue = 0.05f)
    {
        WaitForEndOfFrame waitFrame = new WaitForEndOfFrame();
        WaitForSecondsRealtime waitTime = new WaitForSecondsRealtime(time);

        while (canvasGroup.alpha < 1)
        {
            canvasGroup.alpha += increaseValue;

            if (time > 0)
            {
                yield return waitTime;
            }
            else
            {
                yield return waitFrame;
            }
        }
    }

    /// <summary>
    /// With splitWord false the text is set in one go. Otherwise it is split on whitespace and
    /// typed two characters per frame, with a space and a frame after each word; runs of whitespace
    /// give empty words that only add a space. When skipPrintText is set, both loops stop and the
    /// full text replaces the partial one; SkipButton is hidden whether or not a skip happened.
    /// </summary>
    private IEnumerator PrintText(Text textObject, string text, bool splitWord = false)
    {
        textObject.text = null;
        if (!textObject.gameObject.activeSelf)
        {
            textObject.gameObject.SetActive(true);
        }

        if (splitWord)
        {
            string[] splitedText = text.Split(null);
            foreach (string word in splitedText)
            {
                if (skipPrintText)
                {
                    break;
                }

                int i = 0;
                foreach (char c in word)
                {
                    if (skipPrintText)
                    {
                        break;
                    }

                    textObject.text += c;
                    i++;

                    if ((i % 2) == 0)
                    {
                        yield return new WaitForEndOfFrame();
                    }
                }

                textObject.text += " ";
                yield return new WaitForEndOfFrame();
            }

            SkipButton.SetActive(false);

            if (skipPrintText)
            {
                textObject.text = text;
            }
        }
        else
        {
            textObject.text = text;
            yield return new WaitForEndOfFrame();
        }
    }

    public void SkipText()
    {
        skipPrintText = true;
    }

    public override void Close()
    {
        // Funding is credited through Wallet.Sell only if no history entry already has the same
        // amount and name, so closing again for the same step does not pay twice.
        if (s.CurrentStep.Funding.Amount > 0)
        {
            bool add = true;
            foreach (Assets.Scripts.Models.TransactionHistory t in Assets.Scripts.Models.Wallet.Instance.GetHistory())
            {
                if (t.Amount == s.CurrentStep.Funding.Amount &&
                    t.Name == s.CurrentStep.Funding.Text)
                {
                    add = false;
                    break;
                }
            }
            if (add)
            {
                Assets.Scripts.Models.Wallet.Instance.Sell(s.CurrentStep.Funding.Text, s.CurrentStep.Funding.Amount);
            }
        }

        s.CampaignStart = true;

        // Undoes the pause taken in FadeOut.
        TimeManager.Instance.Unpause();
        this.s.CampaignModalOpen = false;

        base.Close();
    }

    public void ContinueFreeGame()
    {
        // Unity's Destroy takes effect after the current frame, so Close can still read the
        // scenario's step and flags.
        Destroy(s.gameObject);
        this.Close();
    }

    /// <summary>
    /// Turns raycasting and the whole Canvas on or off together, touching each one only if this
    /// object has that component.
    /// </summary>
    public void EnableGraphicRaycaster(bool bEnabled)
    {
        GraphicRaycaster component = base.GetComponent<GraphicRaycaster>();
        if (component != null)
        {
            component.enabled = bEnabled;
        }

        Canvas canvasComponent = base.GetComponent<Canvas>();
        if (canvasComponent != null)
        {
            canvasComponent.enabled = bEnabled;
        }
    }

    /// <summary>
    /// Double-tap skip: the first call stores time1, the second stores time2, and a third clears
    /// both. Skip fires when the two stored times differ by less than a second, so taps at 10.0 and
    /// 10.6 skip; taps at 10.0 and 11.5 do not, and the next call resets the pair.
    /// </summary>
    public void SkipTextDouble()
    {
        if (time1 < Mathf.Epsilon && time2 < Mathf.Epsilon)
        {
            time1 = Time.unscaledTime;
        }
        else if (time1 > Mathf.Epsilon && time2 < Mathf.Epsilon)
        {
            time2 = Time.unscaledTime;
        }
        else
        {
            time1 = 0;
            time2 = 0;
        }

        if (Mathf.Abs(time1 - time2) < 1 && Mathf.Abs(time1 - time2) > Mathf.Epsilon)
        {
            skipPrintText = true;
        }
    }

    private static CampaignChapterModal _prefab;
    /// <summary>
    /// Loads the prefab from Resources once and caches it, then parents the copy to the UI canvas,
    /// pins it, locks dragging, fills it with SetDate and shows it.
    /// </summary>
    public static CampaignChapterModal Choose(Scenerio s)
    {
        if (_prefab == null)
        {
            _prefab = Resources.Load<CampaignChapterModal>("HUD/CampaignChapterModal");
        }

        CampaignChapterModal dialog = Instantiate<CampaignChapterModal>(_prefab);
        dialog.transform.SetParent(GameManager.UIModelView.Canvas.transform, false);
        dialog.IsPinned = true;
        dialog.DragLock = true;
        dialog.SetDate(s);
        dialog.Show(null, true);
        dialog.transform.SetParent(GameManager.UIModelView.Canvas.transform, false);

        return dialog;
    }
}
