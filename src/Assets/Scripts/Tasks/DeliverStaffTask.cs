/*
 * Mini task asking the player to deliver a package for one of their own staff. Init flags the
 * staff member with a package, outlines them, sets a 160 tick timer and registers the task.
 */
using I2.Loc;
using UnityEngine;

namespace Assets.Scripts.Tasks
{
    public class DeliverStaffTask : MiniTask
    {
        public DeliverStaffTask(Staff Staff, bool tmpTask = true)
        {
            this.Staff = Staff;

            if (!tmpTask)
                Init();
        }

        public Staff Staff { get; private set; }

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
            SetTaskTime(160);
            Staff.SetDeliveryPackage(true);
            ShortText = string.Format(LocalizationManager.GetTermTranslation("MINITASK.DeliverStaffTask"), Staff.FullName);
            Staff.AddOutline();

            base.Init();
        }

        public override void Remove(bool IsFailed)
        {
            if (!IsFailed)
            {
                // Success pays a random 50 to 249, since the int Range excludes 250. The amount is
                // stored in MoneyReward so the success panel shows it, and it is booked through
                // the wallet as a DeliveryPackage sale.
                int rand = UnityEngine.Random.Range(50, 250);
                MoneyReward = rand;
                GameManager.Wallet.Sell("DeliveryPackage", rand);
            }
            else
            {
                Staff.SetDeliveryPackage(false);
            }

            if (Staff != null)
                Staff.RemoveOutline();

            base.Remove(IsFailed);
        }
    }
}
