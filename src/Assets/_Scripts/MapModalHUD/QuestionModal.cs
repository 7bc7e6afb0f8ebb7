/*
 * Yes/no prompt. Choose shows the modal, then fills the header from a translation term. The body
 * is translated too, unless stringFormat is true, in which case the text is used as given. Both
 * buttons run their optional callback, then the base Close.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

public class QuestionModal : Modal {       
    private static QuestionModal _prefab;

    private System.Action _yes;
    private System.Action _no;

    public Text header;
    public Text text;
    

    public static QuestionModal Choose(string header, string text, System.Action yes, System.Action no, bool stringFormat = false) {
        if (_prefab == null) {            
            _prefab = Resources.Load<QuestionModal>("HUD/QuestionModal");
        }

        var modal = Instantiate<QuestionModal>(_prefab);

        // Show runs before the texts and callbacks are set, and its sweep closes unpinned modals.
        modal.Show();

        modal.header.text = LocalizationManager.GetTermTranslation(header);

        if (stringFormat == false) {
            modal.text.text = LocalizationManager.GetTermTranslation(text);
        } else {
            modal.text.text = text;
        }

        modal._yes = yes;
        modal._no = no;
        
        return modal;        
    }

    private IEnumerator HideMenu()
    {
        yield return new WaitForSecondsRealtime(0f);
    }

    public void ButtonYesOnClick() {
        _yes?.Invoke();
        base.Close();
    }

    public void ButtonNoOnClick() {
        _no?.Invoke();
        base.Close();
    }

    /// <summary>
    /// Any other close, such as the cancel key in Update or a sweep from another modal's Show, goes
    /// through the No path and runs the no callback.
    /// </summary>
    public override void Close()
    {
        ButtonNoOnClick();
    }
}
