/*
 * A contract to hire staff, with a fixed reward of 1000 set after base.Init so it replaces any
 * base value. Both texts take the deadline as argument 0 and the reward as argument 1, and only
 * the type is saved.
 */
using Assets.Scripts;
using Assets.Scripts.Contracts;
using I2.Loc;
using System;
using UnityEngine;

namespace Assets.Scripts.Contracts
{
	public class HireAStaffContract : Contract
	{
		public bool IsConditionsMet => base.IsConditionsMet;

		public override void Init()
		{
			base.Init();

			MoneyReward = 1000;
		}

		public override string ToString() =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.HireAStaff"),
				TimeManager.GameToRealTime(this.Deadline),
				this.MoneyReward);

		/// <summary>
		/// The icon is loaded from Resources by name on every access.
		/// </summary>
		public override Sprite Sprite =>
			Resources.Load<Sprite>("for_people_filter_iocn");

		public override string ShortText =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.HireAStaff.Short"),
				TimeManager.GameToRealTime(this.Deadline),
				this.MoneyReward);
    public override ContractSaveData GetModel()
    {
      ContractSaveData obj = base.GetModel();
      obj.Type = ContractSaveDataType.HireAStaff;
      return obj;
    }
  }
}
