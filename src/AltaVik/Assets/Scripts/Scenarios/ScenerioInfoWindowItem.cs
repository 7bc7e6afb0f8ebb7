/*
 * UI row that shows one scenario condition, contract or timed task, chosen in that order of
 * priority by whichever reference is set. Start fills the label, icon and colour, and then calls
 * SetProgress. For a task, SetProgress also takes over the label and icon, sets _IsTask and runs
 * the first Timer refresh. Update then keeps calling Timer each frame, but only for task rows.
 * OnClick opens the owners' building view on the campaign or contracts page to match the row.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Assets.Scripts.Contracts;

public class ScenerioInfoWindowItem : MonoBehaviour
{
    public Text Text;
    public Image Icon;
    public Image ProgressFill;

    public ScenerioCondition Condition;
    public Contract Contract;
    public Assets.Scripts.Tasks.MiniTask Task;
    public Text TimerText;

    private bool _IsTask;
    private int _TaskTime;
    private int _currentTaskTime;

    private void Start()
    {
        if (Condition != null)
        {
            if (Condition.Target != null)
                Text.text = Condition.Target;
            else
                Text.text = "target is null";

            Icon.sprite = Condition.Image;
            Text.supportRichText = true;
            // Rich-text colour tags show state: white while the condition is unmet, green once it
            // is fulfilled.
            if (Condition.Fullfiled == false)
                Text.text = "<color=white><b>" + Text.text + "</b></color>";
            else
                Text.text = "<color=green><b>" + Text.text + "</b></color>";

        }
        else if (Contract != null)
        {
            Text.text = Contract.ShortText;

            Icon.sprite = Contract.Sprite;
            Text.supportRichText = true;

            if (Contract.IsConditionsMet == false)
                Text.text = "<color=white>" + Text.text + "</color>";
            else
                Text.text = "<color=green>" + Text.text + "</color>";

        }

        // For a task row this bolding runs before SetProgress overwrites the label with the task
        // text.
        Text.text = GameManager.GetTextWithBolds(Text.text);
        SetProgress();

        // This must stay after SetProgress, because _IsTask is only set there, and it decides
        // whether the timer's parent is shown.
        TimerText.gameObject.transform.parent.gameObject.SetActive(_IsTask);
    }

    public void Update()
    {
        if (!_IsTask)
            return;
        Timer();
    }

    public void Timer()
    {
        // The label and fill are rebuilt only when the task time has changed since the last call,
        // so an unchanged second causes no new string each frame.
        if (_currentTaskTime != Task.taskTime)
        {
            var timespan = TimeSpan.FromSeconds(Task.taskTime);
            // The text reads minutes:seconds, so 125 seconds shows as "2:05"; negative seconds are
            // clamped to 0.
            TimerText.text = string.Format("{0:0}:{1:00}", timespan.Minutes, Mathf.Max(0, timespan.Seconds));

            ProgressFill.fillAmount = Task.GetProgress;
        }
        _currentTaskTime = Task.taskTime;
    }

    public void OnClick()
    {
        // The "Normal" trigger resets the button animation before the view opens.
        GetComponent<Animator>().SetTrigger("Normal");
        if (Condition != null)
        {
            GameManager.UIModelView.ShowOwnersBuildingView(OwnersBuildingModal.CampaignView);
        }
        else if (Contract != null)
        {
            GameManager.UIModelView.ShowOwnersBuildingView(OwnersBuildingModal.ContractsView, Contract);
        }
    }

    public void SetProgress()
    {
        if (Condition != null)
        {
            // An amount of -1 marks an entry with no measurable progress. The fill is zeroed and
            // the bar's background image is hidden.
            if (Condition.GetAmount == -1f)
            {
                ProgressFill.fillAmount = 0;
                ProgressFill.gameObject.transform.parent.GetComponent<Image>().enabled = false;
                return;
            }

            if (Condition.Fullfiled)
            {
                ProgressFill.fillAmount = 1;
                return;
            }

            // Both values are truncated to int before dividing, so progress 3.7 of amount 10 gives
            // a fill of 0.3.
            var progress = (int)Condition.GetProgress;
            var amount = (int)Condition.GetAmount;

            ProgressFill.fillAmount = (float)progress / amount;
        }
        else if (Contract != null)
        {
            if (Contract.GetAmount == -1f)
            {
                ProgressFill.fillAmount = 0;
                ProgressFill.gameObject.transform.parent.GetComponent<Image>().enabled = false;
                return;
            }

            var progress = (int)Contract.GetProgress;
            var amount = (int)Contract.GetAmount;

            ProgressFill.fillAmount = (float)progress / amount;
        }
        else if (Task != null)
        {
            _IsTask = true;
            Text.text = Task.ShortText;
            _TaskTime = Task.baseTaskTime;
            // Task rows use a radial fill that starts at the top and runs clockwise, in white over
            // a red background.
            ProgressFill.fillOrigin = (int)Image.Origin360.Top;
            ProgressFill.fillClockwise = true;
            ProgressFill.color = Color.white;

            ProgressFill.transform.parent.GetComponent<Image>().color = Color.red;

            Icon.sprite = Task.Sprite;
            Timer();
        }

    }
}
