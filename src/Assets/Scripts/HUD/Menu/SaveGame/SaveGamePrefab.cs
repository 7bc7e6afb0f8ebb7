/*
 * Row of the save and load menu. SetData shows a save's name, time and screenshot. The row's
 * buttons overwrite a save after a confirmation modal, save under a typed name, or delete the
 * save. Rows with a NameInput focus that field while their parent's pivot is past 0.6, and clear
 * it when disabled.
 */
using System.IO;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class SaveGamePrefab : MonoBehaviour {
    public Image Icon;
    public Text Name;
    public Text Date;
    public SaveData Data;
    public InputField NameInput;
   bool focusInput = false;

    public void SetData(SaveData data, Image icon = null)
    {
        Data = data;
        Name.text = data.SaveName;
        var strTime = string.Empty;
        string time = data.SaveTime.ToShortTimeString();
        string date = data.SaveTime.ToShortDateString();
        // Both branches replace the ToShort results: GameManager.IsCelsius selects 24-hour time
        // with a day-first dotted date, otherwise an unpadded hour with a month-first slashed
        // date.
        if (GameManager.IsCelsius) {
            time = data.SaveTime.ToString("HH:mm");
            date = data.SaveTime.ToString("dd.MM.yyyy");
        } else
        {
            time = data.SaveTime.ToString("H:mm");
            date = data.SaveTime.ToString("M/d/yyyy");
        }
        strTime = time + " - " + date;
        Date.text = strTime;
        // When an icon is passed, the screenshot bytes are not decoded at all.
        if (icon != null)
        {
            Icon = icon;
            return;
        }
        // LoadImage resizes the texture to the stored screenshot's dimensions, so the 2x2 size
        // does not limit it.
        var texture = new Texture2D(2,2);
        texture.LoadImage(data.Screen);
        Icon.sprite = Sprite.Create(texture, new Rect(0.0f, 0.0f, texture.width, texture.height), Vector2.zero); 
    }

    private void Update() {
        if (NameInput == null)
            return;

        // After activation the flag is cleared on the next frame, so while the pivot stays above
        // 0.6 the field is re-activated every second frame.
        if (!focusInput) {
            if (transform.parent.gameObject.GetComponent<RectTransform>().pivot.x > 0.6f) {
                NameInput.ActivateInputField();
                focusInput = true;
            }
        }
        else
        {
            focusInput = false;
        }
    }

    private void OnEnable() {
        if (NameInput != null) {
            NameInput.interactable = true;
        }
        focusInput = false;
    }

    private void OnDisable() {
      if (NameInput != null)
        {
            NameInput.interactable = false;
            NameInput.text = string.Empty;
        }
    }

    public void SaveGame()
    {
        System.Action<SaveData> versionReplaceClick = delegate { };
        versionReplaceClick = SavesManager.SaveDataClick;
        MainMenuQuestionModal.Choose("SaveQuestionHeader", "SaveQuestionBody", null, versionReplaceClick, Data);
    }

    public void SaveGameAsNew()
    {
        var loadedSaveData = GameManager.UIModelView.Menu.GetLoadedSaveData();
        // A typed name that matches a loaded save goes to the same overwrite confirmation as
        // SaveGame instead of creating a second save with that name.
        foreach (var saveData in loadedSaveData)
        {
            if(saveData.SaveName == NameInput.text)
            {
                System.Action<SaveData> versionReplaceClick = delegate { };
                versionReplaceClick = SavesManager.SaveDataClick;
                MainMenuQuestionModal.Choose("SaveQuestionHeader", "SaveQuestionBody", null, versionReplaceClick, saveData);
                return;
            }
        }
        SavesManager.Save(NameInput.text);
        GameManager.UIModelView.Menu.Hide();
        // After saving, the field is reset to the localized default name for the next save.
        NameInput.text = LocalizationManager.GetTermTranslation("NewSaveGameName");
    }

    public void RenoveSave()
    {
        SavesManager.RemoveSave(Data);
    }
    
}
