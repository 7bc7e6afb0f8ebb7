/*
 * Confirmation prompt for deleting a save file. Choose loads and caches the prefab, shows the
 * modal, hides the MenuWindow, then stores the save and folder path. Yes deletes the file, queues
 * a save-list refresh through UnityDispatcher and closes. No only closes.
 */
using System.Collections;
using UnityEngine;

public class RemoveSaveQuestionModal : Modal {
    private static RemoveSaveQuestionModal _prefab;

    private SaveData _saveData;
    private string _persistentDataPath;

    public static RemoveSaveQuestionModal Choose(SaveData saveData, string persistentDataPath) {
        if (_prefab == null) {
            _prefab = Resources.Load<RemoveSaveQuestionModal>("HUD/RemoveSaveQuestionModal");
        }

        var modal = Instantiate<RemoveSaveQuestionModal>(_prefab);

        modal.Show();

        FindObjectOfType<MenuWindow>().Hide();

        modal._saveData = saveData;
        modal._persistentDataPath = persistentDataPath;

        return modal;
    }

    private IEnumerator HideMenu()
    {
        yield return new WaitForSecondsRealtime(0f);
    }

    public void ButtonYesOnClick() {
        // The path is plain concatenation, so persistentDataPath needs its trailing separator. For
        // example, "saves/" with SaveName "slot1" gives "saves/slot1.save".
        System.IO.File.Delete (_persistentDataPath + _saveData.SaveName + ".save");
        
        UnityDispatcher.Invoke(() => 
                                 {
                                     GameManager.UIModelView.Menu.RefreshSaveGames(true);                                                                                                                                                             
                                 });
        Close();
    }

    public void ButtonNoOnClick() {
        Close();
    }
}
