// Written for the port (the original class was missing): buy a given machine second-hand before the deadline.
using I2.Loc;
using UnityEngine;

namespace Assets.Scripts.Contracts
{
	/// <summary>
	/// Same selection as BuyMachineContract, but saved under its own type so loading restores the
	/// second-hand variant with its own texts.
	/// </summary>
	public class BuyUsedMachineContract : Contract
	{
		public Machine Machine { get; set; }

		public override void Init()
		{
			base.Init();
			// Reuses BuyMachineContract.RandomMachine, so new and second-hand contracts draw from
			// the same allowed machines.
			Machine = Machine ?? BuyMachineContract.RandomMachine();
			// True only if no machine was set or could be found.
			WrongContract = Machine == null;
		}

		public override string ToString() =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.BuyUsedMachine"),
				Machine.DisplayName,
				MoneyReward,
				TimeManager.GameToRealTime(Deadline));

		public override string ShortText =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.BuyUsedMachine.Short"),
				Machine.DisplayName,
				MoneyReward,
				TimeManager.GameToRealTime(Deadline));

		public override Sprite Sprite =>
			Machine.Image;

		public override ContractSaveData GetModel()
		{
			ContractSaveData obj = base.GetModel();
			obj.Type = ContractSaveDataType.BuyUsedMachine;
			// LoadModel looks the machine up again by this Name.
			obj.AdditionalInfoS = Machine.Name;
			return obj;
		}
	}
}
