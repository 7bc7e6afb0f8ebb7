/*
 * A contract to gather an amount of a foliage resource. Init fills in resource, amount and
 * deadline only where they are still empty, so values already set are kept. Progress is not
 * changed in this class; it and Amount are written to the save model.
 */
using Assets.Scripts;
using Assets.Scripts.Contracts;
using I2.Loc;
using System;
using System.Linq;
using UnityEngine;

namespace Assets.Scripts.Contracts
{
	public class CutContract : Contract
	{
		public FoliageResource Resource { get; set; }

		public float Amount { get; set; }
		public float Progress { get; set; }

		public bool IsConditionsMet => base.IsConditionsMet;

		public override void Init()
		{
			base.Init();

			if (Resource == null)
			{
				var resources = GameManager.FoliageResources.Where(item => Scenerio.CanBuyResource(item.DisplayName)).ToArray();

				// With no buyable foliage resource, the contract is marked WrongContract and Init
				// stops before amount and deadline.
				if (resources.Count() == 0)
				{
					WrongContract = true;

					return;
				}

				Resource = resources[UnityEngine.Random.Range(0, resources.Length)];
			}

			// An amount below 1 counts as unset, so Balancer derives it from the resource and
			// level.
			if (this.Amount < 1)
			{
				this.Amount = Balancer.ContractResources(this.Resource, this.Level);
			}

			// Finds the seed whose plant yields this resource; with none, the deadline from
			// base.Init is left as it is.
			var seedResource = GameManager.SeedResources.Where(s => (s.Plant.Product as Resource) == this.Resource).FirstOrDefault();

			if (seedResource == null)
			{
				return;
			}

			// The deadline is the seed's growth time plus the game time of a date 30 to 89 days
			// ahead, as the int Random.Range excludes 90.
			this.Deadline = (int)(seedResource.GetGrowthTime() + TimeManager.RealToGameTime(TimeManager.Instance.Date + new TimeSpan(UnityEngine.Random.Range(30, 90), 0, 0, 0)));
		}

		public override string ToString() =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.Cut"),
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
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.Cut.Short"),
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
      obj.Type = ContractSaveDataType.Cut;
      obj.AdditionalInfoS = Resource.DisplayName;
      obj.AdditionalInfoF = Amount;
      obj.AdditionalInfoF2 = Progress;
      return obj;
    }
  }
}
