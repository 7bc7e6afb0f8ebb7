/*
 * A contract to sell a number of a chosen animal. Init picks a random animal allowed in the
 * scenario when none is set. It always recomputes Amount from Balancer, passing only the level.
 * Progress is only stored in this class; the animal name, amount and progress go into the save
 * model.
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
	public class SellAnimalContract : Contract
	{
		public Animal Resource { get; set; }

		public float Amount { get; set; }
		public float Progress { get; set; }

		public bool IsConditionsMet => base.IsConditionsMet;

		public override void Init()
		{
			base.Init();

			if (this.Resource == null)
			{
				var animals = GameManager.Animals.Where(item => Scenerio.CanHaveAnimal(item.Name)).ToArray();

				// With no allowed animal, the contract is marked WrongContract and Init stops
				// before Amount is set.
				if (animals.Count() == 0)
				{
					WrongContract = true;

					return;
				}

				this.Resource = animals[UnityEngine.Random.Range(0, animals.Length)];
			}

			this.Amount = Balancer.ContractResources(null, this.Level);
		}

		public override string ToString() =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.SellAnimal"),
				this.Amount,
				this.Resource.LocalizedName,
				this.MoneyReward,
				TimeManager.GameToRealTime(this.Deadline));
		public override Sprite Sprite =>
			this.Resource.Sprite;

		public override string ShortText =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.SellAnimal.Short"),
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
      obj.Type = ContractSaveDataType.SellAnimal;
      // The animal is saved by Name, while the resource contracts save DisplayName.
      obj.AdditionalInfoS = Resource.Name;
      obj.AdditionalInfoF = Amount;
      obj.AdditionalInfoF2 = Progress;
      return obj;
    }
  }
}
