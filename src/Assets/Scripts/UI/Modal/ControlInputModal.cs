/*
 * Opens the control input dialog: it loads the HUD/ControlInputModal prefab once as a
 * SaveGameQuestionModal, shows a copy and hides the in-game menu.
 */
using UnityEngine;

public class ControlInputModal : Modal
{
	private static SaveGameQuestionModal _prefab;
	public static SaveGameQuestionModal Choose()
    {
        if (_prefab == null)
        {
            _prefab = Resources.Load<SaveGameQuestionModal>("HUD/ControlInputModal");
        }

        SaveGameQuestionModal dialog = Instantiate<SaveGameQuestionModal>(_prefab);
        dialog.Show(null, true);
        GameManager.UIModelView.Menu.Hide();
        return dialog;
    }
}
