/*
 * Shows the result of a lost scenario: its icon and name, each condition of the current step with
 * its target, state and success or loss tick, and the elapsed game time. ShowLost creates it from
 * a cached prefab. Its buttons either return to the main menu or reload the same scenario through
 * MainMenuUiLogic.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class ScenerioLostModal : Modal {

    [Header("HUD Objects")]
    public Transform ListContainer;
    public Text ScenerioName;
    public Text GameTime;
    public Image ScenerioIcon;
    GameObject ItemPrefab;
    Scenerio s;

    private static ScenerioLostModal _prefab;

    public void Show(Scenerio scenerio)
    {
        s = scenerio;
        // The container's first child is the row template. It is hidden so it never appears as a
        // row itself, and each condition row is cloned from it.
        ItemPrefab = ListContainer.transform.GetChild(0).gameObject;
        ItemPrefab.SetActive(false);
        base.Show(null, true, true);

        ScenerioIcon.sprite = scenerio.Icon;

        foreach (var item in scenerio.CurrentStep.ScenerioConditions)
        {
            var obj = Instantiate(ItemPrefab);
            obj.transform.SetParent(ListContainer, false);
            obj.SetActive(true);

            var targetText = obj.transform.Find("TargetText").GetComponent<Text>();
            var stateText = obj.transform.Find("StateText").GetComponent<Text>();
            var tickSuccess = obj.transform.Find("TickSuccess").gameObject;
            var tickLost = obj.transform.Find("TickLost").gameObject;
            targetText.text = item.Target;
            stateText.text = item.State;
            tickSuccess.SetActive(item.Fullfiled);
            tickLost.SetActive(item.IsLost);
        }

        ScenerioName.text = scenerio.LocalizedName;

        var time = TimeSpan.FromSeconds(TimeManager.Instance.GameTime);
        // TimeSpan components are already whole numbers, so 93784 seconds shows as 1d 2h 3min and
        // the leftover seconds are dropped.
        GameTime.text = $"{Mathf.CeilToInt(time.Days)}d {Mathf.CeilToInt(time.Hours)}h {Mathf.CeilToInt(time.Minutes)}min";

        AudioManager.Instance.Play("Victory", 1f);
    }

    public void EndScenerio()
    {
        MainMenuUiLogic.ExitToMenuAction();
        Close();
    }

    public void RepeateGame()
    {
        MainMenuUiLogic.Instance.LoadScenerioGame(this.s);
    }

    public static ScenerioLostModal ShowLost(Scenerio s)
    {
        if (_prefab == null)
            _prefab = Resources.Load<ScenerioLostModal>("HUD/ScenerioLostModal");

        var scenerio = s;

        var obj = Instantiate(_prefab);
        obj.transform.SetParent(GameManager.UIModelView.Modals);
        obj.Show(scenerio);

        return obj;
    }
}
