/*
 * Shows a won scenario: its conditions except those marked ShowOnlyIfLost, plus its name, icon and
 * elapsed game time. ShowWin creates it from a cached prefab under the canvas, pinned and
 * drag-locked. Show then switches the background image's shader to a blur and runs FadeOut, which
 * blurs and darkens the background before revealing the main window. The buttons either return to
 * the main menu or replace the scenario with a free game.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System;

public class ScenerioWinModal : Modal {

    [Header("HUD Objects")]
    public Transform ListContainer;
    public Text ScenerioName;
    public Text GameTime;
    public Image ScenerioIcon;
    public GameObject modalMainWindow;
    GameObject ItemPrefab;
    Scenerio s;
    Material m;

    private static ScenerioWinModal _prefab;
    Color mainColor = new Color32(255, 255, 255, 255);

    public void Show(Scenerio scenerio)
    {
        s = scenerio;
        ItemPrefab = ListContainer.transform.GetChild(0).gameObject;
        ItemPrefab.SetActive(false);
        base.Show(null, true, true);

        ScenerioIcon.sprite = scenerio.Icon;

        foreach (var item in scenerio.CurrentStep.ScenerioConditions)
        {
            if (item.ShowOnlyIfLost == true)
                continue;

            var obj = Instantiate(ItemPrefab);
            obj.transform.SetParent(ListContainer, false);
            obj.SetActive(true);

            var targetText = obj.transform.Find("TargetText").GetComponent<Text>();
            var stateText = obj.transform.Find("StateText").GetComponent<Text>();
            targetText.text = item.Target;
            stateText.text = item.State;
        }

        ScenerioName.text = scenerio.LocalizedName;

        var time = TimeSpan.FromSeconds(TimeManager.Instance.GameTime);
        GameTime.text = $"{Mathf.CeilToInt(time.Days)}d {Mathf.CeilToInt(time.Hours)}h {Mathf.CeilToInt(time.Minutes)}min";

        AudioManager.Instance.Play("Victory", 1f);

        mainColor = new Color32(255, 255, 255, 255);

        // The blur starts at zero with white, so the first frame looks unchanged. The main window
        // stays hidden until the fade is nearly done.
        m = GetComponent<Image>().material;
        m.shader = Shader.Find("UI/SimpleGrabPassBlur");
        m.SetFloat("_Size", 0);
        m.SetColor("_Color", mainColor);

        modalMainWindow.SetActive(false);

        StartCoroutine(FadeOut());
    }

    IEnumerator FadeOut()
    {
        var blurSize = 0f;
        var blurTarget = 2.5f;
        byte rgb = 255;

        // Each frame adds 0.3 to the blur and takes 3 from each colour channel. The loop runs nine
        // times, ending at a blur of about 2.7 and grey 228. The window appears on the eighth
        // step, the first with a blur of at least 2.2, at about 2.4.
        while (blurSize <= blurTarget)
        {
            blurSize += 0.3f;
            rgb -= 3;

            mainColor = new Color32(rgb, rgb, rgb, 255);

            m.SetColor("_Color", mainColor);
            m.SetFloat("_Size", blurSize);

            if (blurSize >= 2.2f && !modalMainWindow.activeSelf)
            {
                modalMainWindow.SetActive(true);
            }

            yield return new WaitForEndOfFrame();
        }

        yield return new WaitForEndOfFrame();
    }

    public void EndScenerio()
    {
        MainMenuUiLogic.ExitToMenuAction();
        Close();
    }

    public void ContinueFreeGame()
    {
        var parent = s.gameObject.transform.parent;
        // The current scenario is destroyed at once and the free-game scenario is placed under the
        // same parent.
        DestroyImmediate(s.gameObject);
        var scenerio = Instantiate(Resources.Load<Scenerio>("Scenerios/FreeGame/FreeGame"));
        scenerio.transform.SetParent(parent);

        Close();
    }

    public static ScenerioWinModal ShowWin(Scenerio s)
    {
        if (_prefab == null)
            _prefab = Resources.Load<ScenerioWinModal>("HUD/ScenerioWinModal");

        var scenerio = s;

        var obj = Instantiate(_prefab);
        obj.transform.SetParent(GameManager.UIModelView.Canvas.transform, false);

        obj.IsPinned = true;
        obj.DragLock = true;

        obj.transform.SetParent(GameManager.UIModelView.Canvas.transform, false);
        obj.Show(scenerio);

        return obj;
    }
}
