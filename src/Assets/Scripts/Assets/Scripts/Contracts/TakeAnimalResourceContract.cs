/*
 * A contract to collect an amount of an animal product. Init picks a random product that the
 * scenario can produce when none is set, then always recomputes Amount from Balancer using only
 * the level. Progress is stored but not changed here. Display name, amount and progress go into
 * the save model, and Finish sets an achievement before the base finish.
 */
using Assets.Scripts;
using Assets.Scripts.Contracts;
using I2.Loc;
using System;
using System.Linq;
using UnityEngine;

namespace Assets.Scripts.Contracts
{
	public class TakeAnimalResourceContract : Contract
	{
		public AnimalResource Resource { get; set; }

		public float Amount { get; set; }
		public float Progress { get; set; }

		public bool IsConditionsMet => base.IsConditionsMet;

		public override void Init()
		{
			base.Init();

			if (this.Resource == null)
			{
				var resources = GameManager.AnimalResources.Where(item => Scenerio.CanProduceAnimalsResource(item.DisplayName)).ToArray();

				// With no producible product, the contract is marked WrongContract and Init stops
				// before the Amount step.
				if (resources.Count() == 0)
				{
					WrongContract = true;

					return;
				}

				this.Resource = resources[UnityEngine.Random.Range(0, resources.Length)];
			}

			this.Amount = Balancer.ContractResources(null, this.Level);
		}

		public override string ToString() =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.TakeAnimalResource"),
				this.Amount,
				this.Resource.LocalizedName,
				this.MoneyReward,
				TimeManager.GameToRealTime(this.Deadline));

		public override void Finish()
		{
			SteamHelper.AchievementSet("achievement1");

			base.Finish();
		}

		public override Sprite Sprite =>
			this.Resource.Sprite;

		public override string ShortText =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.TakeAnimalResource.Short"),
				this.Amount,
				this.Resource.LocalizedName,
				this.MoneyReward,
				TimeManager.GameToRealTime(this.Deadline));

		public override float GetAmount =>
			this.Amount;

		public override float GetProgress =>
			this.Progress;
		public override ContractSaveData GetModel()
    {
      ContractSaveData obj = base.GetModel();
      obj.Type = ContractSaveDataType.TakeAnimalResource;
      obj.AdditionalInfoS = Resource.DisplayName;
      obj.AdditionalInfoF = Amount;
      obj.AdditionalInfoF2 = Progress;
      return obj;
    }
  }
}
