/*
 * A contract to hold an amount of a resource for a year. Init picks a random buyable resource when
 * none is set. It always recomputes Amount from Balancer and sets the deadline to 365 days past
 * the current date. Resource name, amount and progress go into the save model.
 */
using Assets.Scripts;
using Assets.Scripts.Contracts;
using I2.Loc;
using System;
using System.Linq;
using UnityEngine;

namespace Assets.Scripts.Contracts
{
	public class HaveAResourceAmountContract : Contract
	{
		public Resource Resource { get; set; }

		public float Amount { get; set; }
		public float Progress { get; set; }

		public bool IsConditionsMet => base.IsConditionsMet;

		public override void Init()
		{
			base.Init();

			if (this.Resource == null)
			{
				var resources = GameManager.AllResources.Where(item => Scenerio.CanBuyResource(item.DisplayName)).ToArray();

				// With no buyable resource, WrongContract is set and amount and deadline are left
				// unchanged.
				if (resources.Count() == 0)
				{
					WrongContract = true;

					return;
				}

				this.Resource = resources[UnityEngine.Random.Range(0, resources.Length)];
			}

			this.Amount = Balancer.ContractResources(this.Resource, this.Level);
			this.Deadline = TimeManager.RealToGameTime(TimeManager.Instance.Date + TimeSpan.FromDays(365));
		}

		public override string ToString() =>
			string.Format("Have a resource {0} amount {1} for a year with reward ${2} before {3:dd.MM.yyyy}",
				this.Resource.LocalizedName,
				this.Amount,
				this.MoneyReward,
				TimeManager.GameToRealTime(this.Deadline));
    public override ContractSaveData GetModel()
    {
      ContractSaveData obj = base.GetModel();
      obj.Type = ContractSaveDataType.HaveAResource;
      obj.AdditionalInfoS = Resource.DisplayName;
      obj.AdditionalInfoF = Amount;
      obj.AdditionalInfoF2 = Progress;
      return obj;
    }
  }
}
