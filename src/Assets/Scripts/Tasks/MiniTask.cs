/*
 * Base for timed mini tasks. Subclasses set the timer and ShortText, then call Init to register
 * with TaskManager and post ShortText as a message. TaskManager counts taskTime down and calls
 * Remove, which unregisters the task and shows the success panel unless it failed.
 */
using UnityEngine;

namespace Assets.Scripts.Tasks
{
    public class MiniTask
    {
        public int Id;

        public MiniTask()
        {

        }

        public bool IsDone { get; private set; }
        public bool IsFailed { get; private set; }

        public virtual int taskTime { get; private set; }
        public int baseTaskTime { get; private set; }

        public virtual Sprite Sprite
        {
            get
            {
                return null;
            }
        }

        public virtual string ShortText { get; set; }
        public virtual float GetProgress { get; set; }

        public virtual float MoneyReward { get; set; }

        protected void Init()
        {
            if (TaskManager.Instance != null)
                TaskManager.Instance.AddTask(this);

            if (Scenerio.Instance != null)
                Scenerio.Instance.RefreshScenarioInfoWindow();

            // ShortText must already be set by the subclass, since it is the message shown here.
            Message(ShortText);
        }

        public void Message(string message)
        {
            MessagesManager.Instance.AddMessage(true, message, true, null, false);
        }

        public void SetTaskTime(int time)
        {
            // Keeps the starting value in baseTaskTime while taskTime counts down.
            taskTime = baseTaskTime = time;
        }

        public void UpdateTime(int timeValue)
        {
            this.taskTime -= timeValue;
        }

        public virtual void Remove(bool IsFailed)
        {
            this.IsFailed = IsFailed;

            if (TaskManager.Instance != null)
                TaskManager.Instance.RemoveTask(this);

            if (Scenerio.Instance != null)
                Scenerio.Instance.RefreshScenarioInfoWindow();

            if (!IsFailed)
                SuccessPanel.Show(ShortText, MoneyReward, Sprite);
        }

        public void SetIsDone(bool IsDone)
        {
            this.IsDone = IsDone;
        }
    }
}
