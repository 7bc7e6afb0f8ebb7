/*
 * Quit confirmation dialog. Choose loads and caches the prefab, shows a copy and hides the in-game
 * menu when one exists. Yes quits the application and No closes the dialog.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ExitQuestionModal : Modal
{
    private System.Action<StoredResource> _onResourceClick;
    private System.Type _resoruceType;
	[Header("HUD Objects")]
    public Text NoResourceMessage;

    private static ExitQuestionModal _prefab;
	public static ExitQuestionModal Choose()
    {
        if (_prefab == null)
        {
            _prefab = Resources.Load<ExitQuestionModal>("HUD/ExitQuestionModal");
        }

        ExitQuestionModal dialog = Instantiate<ExitQuestionModal>(_prefab);
        dialog.Show(null, true);
        MenuWindow menu = GameManager.UIModelView.Menu;
        if (menu != null)
        {
            menu.Hide();
        }
        
        return dialog;
    }

    private IEnumerator HideMenu()
    {
        yield return new WaitForSecondsRealtime(0f);
    }

    /// <summary>
    /// Application.Quit has no effect when running inside the Unity editor.
    /// </summary>
    public void ButtonYesOnClick()
    {
        Application.Quit();
    }

    public void ButtonNoOnClick()
    {
        this.Close();
    }
}
