/*
 * Asks whether to save. Choose shows the modal from a cached prefab, hides the menu and keeps the
 * save data in a static field. Yes passes that data to SavesManager.Save and closes; No only
 * closes.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

public class SaveGameQuestionModal : Modal {

    private static SaveGameQuestionModal _prefab;
    static string dataString;

    public static SaveGameQuestionModal Choose(string _dataString)
    {
        if (_prefab == null)
            _prefab = Resources.Load<SaveGameQuestionModal>("HUD/SaveGameQuestionModal");

        var obj = Instantiate(_prefab);
        obj.Show(null, true, true);
        GameManager.UIModelView.Menu.Hide();
        dataString = _dataString;
        return obj;
    }

    IEnumerator HideMenu()
    {
        yield return new WaitForSecondsRealtime(0f);
    }

    public void ButtonYesOnClick()
    {
        SavesManager.Save(dataString);
        Close();
    }

    public void ButtonNoOnClick()
    {
        Close();
    }
}
