/*
 * Shows a task-success popup. Show loads the HUD/SuccessPanel prefab from Resources, places it
 * under the UI canvas and calls Init. Init sets the static ModalActive flag, which stays set until
 * RemoveGameObject clears it and destroys the panel.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class SuccessPanel : MonoBehaviour
{
    public UnityEngine.UI.Text TaskName;

    public UnityEngine.UI.Text TaskReward;

    public UnityEngine.UI.Image SpriteImage;

    public Animator animator;

    public static bool ModalActive = false;

    public void Init(string sTaskName, float sTaskReward, Sprite spriteImage)
    {
        SuccessPanel.ModalActive = true;
        
        // A positive reward plays the "Long" animation and a zero or negative one plays "Short";
        // the reward text is filled in either way.
        if(sTaskReward > 0)
        {
            animator.SetTrigger("Long");
        }
        else
        {
            animator.SetTrigger("Short");
        }

        TaskName.text = sTaskName;

        // Rounds to whole units, with group separators from GameManager.NumberFormatter. With a
        // comma separator, 1234.6 shows as "+ 1,235$".
        string formattedReward = sTaskReward.ToString("#,0", GameManager.NumberFormatter);

        TaskReward.text = "+ " + formattedReward + "$";

        SpriteImage.sprite = spriteImage;
    }

    public void RemoveGameObject()
    {
        SuccessPanel.ModalActive = false;
        Destroy(gameObject);
    }

    public static SuccessPanel Show(string sTaskName, float sTaskReward, Sprite spriteImage)
    {
        SuccessPanel prefab = Resources.Load<SuccessPanel>("HUD/SuccessPanel");

        SuccessPanel successPanel = Instantiate<SuccessPanel>(prefab);

        successPanel.transform.SetParent(GameManager.UIModelView.Canvas.transform, false);

        SuccessPanel taskSuccessPanel = successPanel.GetComponent<SuccessPanel>();

        taskSuccessPanel.Init(sTaskName, sTaskReward, spriteImage);

        return taskSuccessPanel;
    }
}
