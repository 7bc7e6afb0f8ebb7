/*
 * A contract to train staff, with a fixed reward of 1000 set after base.Init. Once it finishes, a
 * follow-up gameplay contract is requested from ContractsManager if no TrainAStaffContract remains
 * active.
 */
using Assets.Scripts;
using Assets.Scripts.Contracts;
using Assets.Scripts.Models;
using I2.Loc;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Scripts.Contracts
{
	public class TrainAStaffContract : Contract
	{
		public bool IsConditionsMet => base.IsConditionsMet;

		public override void Init()
		{
			base.Init();

			MoneyReward = 1000;
		}

		public override string ToString() =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.TrainAStaff"),
				TimeManager.GameToRealTime(this.Deadline),
				this.MoneyReward);

		public override string ShortText =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.TrainAStaff.Short"),
				TimeManager.GameToRealTime(this.Deadline),
				this.MoneyReward);

		public override Sprite Sprite =>
			Resources.Load<Sprite>("upgrade_staff");

		public override void Finish()
		{
			base.Finish();

			List<Contract> contractsStaff = ContractsManager.Instance.ContractsActive.Where(c => c is TrainAStaffContract).ToList();

			List<Contract> contractsStaffActive = ContractsManager.Instance.ContractsActive.Where(c => c is TrainAStaffContract).ToList();

			// The sum is zero only when ContractsActive holds no TrainAStaffContract after
			// base.Finish has run.
			if (contractsStaff.Count() + contractsStaffActive.Count() == 0)
				ContractsManager.Instance.GetContractByGameplay(ContractGamePlay.OpenHRSD);
		}
    public override ContractSaveData GetModel()
    {
      ContractSaveData obj = base.GetModel();
      obj.Type = ContractSaveDataType.TrainAStaff;
      return obj;
    }
  }
}
