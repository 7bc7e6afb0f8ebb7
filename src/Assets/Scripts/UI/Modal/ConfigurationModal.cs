/*
 * New-game setup dialog. SetDate widens the slider fills, puts a random terrain seed in the seed
 * field, resets the blur material and hides the main window and buttons. FadeOut then blurs and
 * darkens the background, shows the window and chains to StartModal, which fades in the buttons.
 * Accept reads the inputs, passes them to MainMenuUiLogic.LoadNewGame and destroys the dialog.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ConfigurationModal : Modal
{
	[Header("HUD Objects")]
    public GameObject modalMainWindow;
    public CanvasGroup ButtonsCanvasGroup;
    public InputField FarmNameInput;
    public InputField SeedTerrainInput;
    public Slider DifficultySlider;
    public Slider CashSlider;
    private Color mainColor = new Color32(255, 255, 255, 255);
    /// <summary>
    /// Material of this object's Image. SetDate swaps in the grab-pass blur shader that FadeOut
    /// animates.
    /// </summary>
    private Material m;

    public void SetDate()
    {
        this.FixUI();

        int seed = TerrainGenerator.GetRandomSeed();
        this.SeedTerrainInput.text = seed + string.Empty;

        this.mainColor = new Color32(255, 255, 255, 255);
        this.m = GetComponent<Image>().material;
        this.m.shader = Shader.Find("UI/SimpleGrabPassBlur");
        this.m.SetFloat("_Size", 0.0f);
        this.m.SetColor("_Color", this.mainColor);

        this.modalMainWindow.SetActive(false);

        this.ButtonsCanvasGroup.alpha = 0;

        this.StartCoroutine(this.FadeOut());
    }

    private IEnumerator FadeOut()
    {
        float blurSize = 0f;
        float blurTarget = 2.5f;

        byte rgb = 255;

        // Each frame adds 0.3 to the blur and takes 3 off the grey level, which takes about nine
        // frames and ends near 2.7 and 228. The main window is shown from a blur of 2.2. Unlike
        // the campaign modal, there is no initial wait and no time pause.
        while (blurSize <= blurTarget)
        {
            blurSize += 0.3f;
            rgb -= 3;
            this.mainColor = new Color32(rgb, rgb, rgb, 255);
            this.m.SetColor("_Color", this.mainColor);
            this.m.SetFloat("_Size", blurSize);
            if (blurSize >= 2.2f && !this.modalMainWindow.activeSelf)
            {
                this.modalMainWindow.SetActive(true);
            }

            yield return new WaitForEndOfFrame();
        }

        yield return new WaitForEndOfFrame();
        this.StartCoroutine(this.StartModal());
    }

    private IEnumerator StartModal()
    {
        yield return new WaitForEndOfFrame();

        yield return new WaitForSecondsRealtime(0.3f);
        yield return this.StartCoroutine(this.FadeIn(ButtonsCanvasGroup, 0, 0.1f));
    }

    private IEnumerator ExpandView(LayoutElement layoutElement, float height)
    {
        float increaseValue = Mathf.Abs(height - layoutElement.preferredHeight) / 10;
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
    /// Adds increaseValue to the alpha each step until it reaches 1, waiting time real seconds or
    /// one frame between steps.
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

    public override void Close()
    {
        // Destroys the object directly instead of calling the base Close.
        Destroy(this.gameObject);
    }

    public void Accept()
    {
        string farmName = FarmNameInput.text;
        int seed = 343434233;
        int.TryParse(SeedTerrainInput.text, out seed);
        // The cash slider value is an index into three amounts: 0 gives 250000, 1 gives 750000 and
        // 2 gives 2000000. Any other value falls outside the array.
        int difficulty = (int)DifficultySlider.value;
        int[] gameCashes = new int[] { 250000, 750000, 2000000 };
        int initialCash = gameCashes[(int)CashSlider.value];
        // An empty farm name falls back to the placeholder text shown in the field.
        if (string.IsNullOrEmpty(farmName))
        {
            farmName = FarmNameInput.placeholder.GetComponent<Text>().text;
        }
        MainMenuUiLogic.Instance.LoadNewGame(farmName, seed, difficulty, initialCash);
        Close();
    }

    /// <summary>
    /// Pushes each slider's fill rect 5 units past both ends of its area.
    /// </summary>
    public void FixUI()
    {
        //Slider colored color
        this.DifficultySlider.fillRect.offsetMin = new Vector2(-5, 0);
        this.DifficultySlider.fillRect.offsetMax = new Vector2(5, 0);

        this.CashSlider.fillRect.offsetMin = new Vector2(-5, 0);
        this.CashSlider.fillRect.offsetMax = new Vector2(5, 0);
    }

    private static ConfigurationModal _prefab;
    /// <summary>
    /// Loads and caches the prefab, parents the copy under the main menu object, pins it, locks
    /// dragging and runs SetDate. No Show call is made here.
    /// </summary>
    public static ConfigurationModal Choose()
    {
        if (_prefab == null)
        {
            _prefab = Resources.Load<ConfigurationModal>("HUD/ConfigurationModal");
        }

        ConfigurationModal dialog = Instantiate<ConfigurationModal>(_prefab);
        dialog.transform.SetParent(MainMenuUiLogic.Instance.gameObject.transform, false);
        dialog.IsPinned = true;
        dialog.DragLock = true;
        dialog.SetDate();
        dialog.transform.SetParent(MainMenuUiLogic.Instance.gameObject.transform, false);

        return dialog;
    }
}
