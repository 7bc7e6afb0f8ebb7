/*
 * A contract asking for a field of a given size. Init picks a square bounds scaled by the contract
 * level when none is set. The width and height of that bounds feed the localized texts, the
 * hectare figure and the save model.
 */
using Assets.Scripts;
using Assets.Scripts.Contracts;
using I2.Loc;
using System;
using UnityEngine;

namespace Assets.Scripts.Contracts
{
	public class CreateAFieldContract : Contract
	{
		public Bounds Bounds { get; set; }

		public bool IsConditionsMet => base.IsConditionsMet;

		public override void Init()
		{
			base.Init();

			// A z extent under 10 counts as unset. The replacement is a cube whose edge runs from
			// 10 up to Level*10 exclusive, since the int overload of Random.Range excludes its
			// max; Level 3 gives 10 to 29.
			if (Bounds.extents.z < 10)
				Bounds = new Bounds(Vector3.zero, Vector3.one * Mathf.RoundToInt(UnityEngine.Random.Range(10, this.Level * 10)));

			MoneyReward = 1500;
		}

		/// <summary>
		/// x times y over 10000, rounded to three places; a 100 by 50 field gives 0.5.
		/// </summary>
		public float InHa =>
			(float)Math.Round(this.Bounds.size.x * this.Bounds.size.y / 10000, 3);

		public override string ToString() =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.CreateAField"),
				this.Bounds.size.x,
				this.Bounds.size.y,
				this.MoneyReward,
				TimeManager.GameToRealTime(this.Deadline),
				this.InHa.ToString());

		public override Sprite Sprite =>
			Resources.Load<Sprite>("field_icon");

		public override void Finish()
		{
			base.Finish();

			ContractsManager.Instance.GetContractByGameplay(ContractGamePlay.OpenTOTGDetailed);
		}

		public override string ShortText =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.CreateAField.Short"),
				this.Bounds.size.x,
				this.Bounds.size.y,
				0,
				0,
				this.InHa.ToString());
    public override ContractSaveData GetModel()
    {
      ContractSaveData obj = base.GetModel();
      obj.Type = ContractSaveDataType.CreateAField;
      // Only width and height go into the two float slots; depth is not saved.
      obj.AdditionalInfoF = Bounds.size.x;
      obj.AdditionalInfoF2 = Bounds.size.y;
      return obj;
    }
  }
}
