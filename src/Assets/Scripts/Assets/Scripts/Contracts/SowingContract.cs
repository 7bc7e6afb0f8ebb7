/*
 * A contract to sow or plant one seed resource. Init resets Progress to 0 and Amount to 1 on every
 * call, then picks a random buyable seed if none is set. The texts use the word plant or sow
 * depending on IsSeedling. Finish asks ContractsManager for a follow-up sowing contract for the
 * seed's foliage product.
 */
using Assets.Scripts;
using Assets.Scripts.Contracts;
using I2.Loc;
using System;
using System.Linq;
using UnityEngine;

namespace Assets.Scripts.Contracts
{
	public class SowingContract : Contract
	{
		public SeedResource Resource { get; set; }

		public float Amount { get; set; }
		public float Progress { get; set; }

		public bool IsConditionsMet => base.IsConditionsMet;

		public override void Init()
		{
			base.Init();
			// These are reset on every Init, whatever values were set before.
			this.Progress = 0;
			this.Amount = 1;

			if (this.Resource == null)
			{
				var resources = GameManager.SeedResources.Where(item => Scenerio.CanBuyResource(item.DisplayName)).ToArray();

				// With no buyable seed, WrongContract is set and Resource stays null.
				if (resources.Count() == 0)
				{
					WrongContract = true;

					return;
				}

				this.Resource = resources[UnityEngine.Random.Range(0, resources.Length)];
			}
		}

		/// <summary>
		/// Argument 0 is fixed at 0, and the verb is lower-cased here but not in ShortText.
		/// </summary>
		public override string ToString() =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.Sowing"),
				0,
				this.Resource.LocalizedName,
				this.MoneyReward,
				TimeManager.GameToRealTime(this.Deadline),
				this.Resource.IsSeedling ? LocalizationManager.GetTermTranslation("Word.Plant").ToLower() : LocalizationManager.GetTermTranslation("Word.Sow").ToLower());

		public override void Finish()
		{
			base.Finish();

			// The as cast yields null when the product is not a FoliageResource, and that null is
			// passed on as it is.
			FoliageResource f = this.Resource.Plant.Product as FoliageResource;
			ContractsManager.Instance.GetContractByGameplay(ContractGamePlay.Sowing, f);
		}

		public override Sprite Sprite =>
			this.Resource.Sprite;

		public override string ShortText =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.Sowing.Short"),
				0,
				this.Resource.LocalizedName,
				this.MoneyReward,
				TimeManager.GameToRealTime(this.Deadline),
				this.Resource.IsSeedling ? LocalizationManager.GetTermTranslation("Word.Plant") : LocalizationManager.GetTermTranslation("Word.Sow"));

		public override float GetAmount =>
			this.Amount;

		public override float GetProgress =>
			this.Progress;
    public override ContractSaveData GetModel()
    {
      ContractSaveData obj = base.GetModel();
      obj.Type = ContractSaveDataType.Sowing;
      obj.AdditionalInfoS = Resource.DisplayName;
      obj.AdditionalInfoF = Amount;
      obj.AdditionalInfoF2 = Progress;
      return obj;
    }
  }
}
