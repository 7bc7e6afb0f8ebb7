/*
 * A contract to breed a number of animals. Progress is the count of births LogisticManager has
 * recorded since the contract began, divided by Amount. Init takes the pending animal from
 * ContractsManager.animalGamePlay if there is one, or else a random allowed animal. It then clears
 * that field, so a pending animal serves one contract.
 */
using Assets.Scripts;
using Assets.Scripts.AI;
using Assets.Scripts.Contracts;
using I2.Loc;
using System;
using System.Linq;
using UnityEngine;

namespace Assets.Scripts.Contracts
{
	public class GrowAnimalContract : Contract
	{
		public Animal Resource { get; set; }

		public float Amount { get; set; }
		public float AmountAtStart { get; set; }
		/// <summary>
		/// Births since the start over the target, floored at 0 but not capped. With 12 born now,
		/// 10 at start and Amount 4, it gives 0.5.
		/// </summary>
		public float Progress => Mathf.Max(0, LogisticManager.Instance.GetBornCount(this.Resource.Name) - this.AmountAtStart) / this.Amount;

		public bool IsConditionsMet => base.IsConditionsMet;

		public override void Init()
		{
			base.Init();

			if (ContractsManager.Instance.animalGamePlay != null)
			{
				this.Resource = ContractsManager.Instance.animalGamePlay;
			}
			else
			{
				var animals = GameManager.Animals.Where(item => Scenerio.CanHaveAnimal(item.Name)).ToArray();

				// With no allowed animal, WrongContract is set and Init returns before Amount and
				// the start count are set.
				if (animals.Count() == 0)
				{
					WrongContract = true;

					return;
				}

				this.Resource = animals[UnityEngine.Random.Range(0, animals.Length)];
			}

			// Amount is recomputed on every Init, unlike the start count below.
			this.Amount = Balancer.ContractResources(null, this.Level);
			ContractsManager.Instance.animalGamePlay = null;

			// Zero counts as unset, so a saved nonzero start is kept, while a saved 0 is read
			// again from the current births.
			if (this.AmountAtStart == 0)
				this.AmountAtStart = Mathf.Max(0, LogisticManager.Instance.GetBornCount(this.Resource.Name));
		}

		public override string ToString() =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.GrowAnimal"),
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
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.GrowAnimal.Short"),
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
      obj.Type = ContractSaveDataType.GrowAnimal;
      obj.AdditionalInfoS = this.Resource.Name;
      obj.AdditionalInfoF = this.Amount;
      obj.AdditionalInfoF2 = this.AmountAtStart;
      return obj;
    }
  }
}
