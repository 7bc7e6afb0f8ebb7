/*
 * Asks whether to load a save. Choose shows the question, hides the main menu and keeps the save
 * in a static field. Yes hands the save to MainMenuUiLogic and exits to the menu; No just closes
 * the question.
 */
using UnityEngine;
using System.Collections;

public partial class LoadGameQuestionModal : Modal
{
	private static LoadGameQuestionModal _prefab;
	/// <summary>
	/// Static, so the latest Choose call decides what Yes loads.
	/// </summary>
	public static SaveData Data;

    public static LoadGameQuestionModal Choose(SaveData _Data)
    {
        if (_prefab == null)
        {
            _prefab = Resources.Load<LoadGameQuestionModal>("HUD/LoadGameQuestionModal");
        }
        var obj = Instantiate(_prefab);
        obj.transform.SetParent(GameManager.UIModelView.Modals, false);
        obj.Show();
    
        GameManager.UIModelView.Menu.Hide();
        
        Data = _Data;
        return obj;
    }
    
    private IEnumerator HideMenu()
    {
        yield return new WaitForSecondsRealtime(0);
    }

	public void ButtonYesOnClick()
	{
		MainMenuUiLogic.LoadingSave = Data;
		MainMenuUiLogic.ExitToMenuAction();
	}

	public void ButtonNoOnClick()
	{
		Close();
	}
}
