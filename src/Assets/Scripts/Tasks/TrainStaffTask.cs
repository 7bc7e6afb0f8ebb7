/*
 * Mini task asking the player to train one staff member's weakest ability. Init sets a 120 tick
 * timer, outlines the staff member and registers the task; Remove only clears the outline before
 * the base handling.
 */
using I2.Loc;
using System.Linq;
using UnityEngine;

namespace Assets.Scripts.Tasks
{
    public class TrainStaffTask : MiniTask
    {
        public TrainStaffTask(Staff Staff, bool tmpTask = true)
        {
            this.Staff = Staff;

            if (!tmpTask)
                Init();
        }

        public Staff Staff { get; private set; }
        public Ability AbilityToTrain { get; private set; }

        public override Sprite Sprite
        {
            get
            {
                return Staff.Head.Icon;
            }
        }

        public override float GetProgress
        {
            get
            {
                return -1;
            }
        }

        void Init()
        {
            SetTaskTime(120);

            // Takes the ability with the lowest value below 1; for example, values 0.4, 0.9 and 1
            // give the 0.4 one. TaskManager only creates the task when such an ability exists.
            var Abilities = Staff.Abilities.ToList().Where(item => item.Value < 1f).ToList();
            Abilities = Abilities.OrderBy(item => item.Value).ToList();

            AbilityToTrain = Abilities.FirstOrDefault().Key;

            ShortText = string.Format(LocalizationManager.GetTermTranslation("MINITASK.TrainStaffTask"), Staff.FullName, AbilityToTrain.LocalizedName);
            Staff.AddOutline();

            base.Init();
        }

        public override void Remove(bool IsFailed)
        {
            if (Staff != null)
                Staff.RemoveOutline();

            base.Remove(IsFailed);
        }
    }
}
