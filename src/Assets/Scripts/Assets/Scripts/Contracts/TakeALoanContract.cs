/*
 * A contract to take a loan, with a fixed reward of 3000 set after base.Init. Both texts take the
 * deadline as argument 0 and the reward as argument 1. The save model carries only its type.
 */
using Assets.Scripts;
using Assets.Scripts.Contracts;
using I2.Loc;
using System;
using UnityEngine;

namespace Assets.Scripts.Contracts
{
	public class TakeALoanContract : Contract
	{
		public bool IsConditionsMet => base.IsConditionsMet;

		public override void Init()
		{
			base.Init();

			MoneyReward = 3000;
		}
		public override string ToString() =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.TakeALoan"),
				TimeManager.GameToRealTime(this.Deadline),
				this.MoneyReward);

		public override string ShortText =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.TakeALoan.Short"),
				TimeManager.GameToRealTime(this.Deadline),
				this.MoneyReward);

		public override Sprite Sprite =>
			Resources.Load<Sprite>("moneybig");

    public override ContractSaveData GetModel()
    {
      ContractSaveData obj = base.GetModel();
      obj.Type = ContractSaveDataType.TakeALoan;
      return obj;
    }
  }
}
