// Written for the port (the original class was missing): a scenario in the menu's list; starts it through
// MainMenuUiLogic.LoadScenerioGame.
using UnityEngine;
using UnityEngine.UI;

public class LoadScenerioPrefab : MonoBehaviour
{
    public Image Icon;
    public Text Name;
    public Text Description;
    public Scenerio Data;

    public void SetData(Scenerio scenerio, Image icon = null)
    {
        Data = scenerio;
        if (icon != null)
        {
            Icon = icon;
        }
        if (Name != null)
        {
            Name.text = scenerio.LocalizedName;
        }
        if (Description != null)
        {
            Description.text = scenerio.LocalizedDescription;
        }
        if (Icon != null)
        {
            Icon.sprite = scenerio.Icon;
        }
    }

    public void LoadScenerio()
    {
        MainMenuUiLogic.Instance.LoadScenerioGame(Data);
    }
}
