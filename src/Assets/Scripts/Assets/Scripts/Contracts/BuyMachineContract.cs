// Written for the port (the original class was missing): buy a given machine new before the deadline.
using I2.Loc;
using System.Linq;
using UnityEngine;

namespace Assets.Scripts.Contracts
{
	public class BuyMachineContract : Contract
	{
		public Machine Machine { get; set; }

		public override void Init()
		{
			base.Init();
			// A machine set before Init, as LoadModel sets it, is kept; otherwise one is drawn.
			Machine = Machine ?? RandomMachine();
			// Set after base.Init, which resets WrongContract to false; it turns true only when no
			// machine was set or found.
			WrongContract = Machine == null;
		}

		/// <summary>
		/// Picks uniformly among the machines the scenario lets the player buy, or null if there
		/// are none; BuyUsedMachineContract draws from the same pool.
		/// </summary>
		public static Machine RandomMachine()
		{
			var machines = GameManager.Machines.Where(item => Scenerio.CanBuyMachine(item.Name)).ToArray();
			return machines.Length == 0 ? null : machines[UnityEngine.Random.Range(0, machines.Length)];
		}

		public override string ToString() =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.BuyMachine"),
				Machine.DisplayName,
				MoneyReward,
				TimeManager.GameToRealTime(Deadline));

		public override string ShortText =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.BuyMachine.Short"),
				Machine.DisplayName,
				MoneyReward,
				TimeManager.GameToRealTime(Deadline));

		public override Sprite Sprite =>
			Machine.Image;

		public override ContractSaveData GetModel()
		{
			ContractSaveData obj = base.GetModel();
			obj.Type = ContractSaveDataType.BuyMachine;
			// The machine's Name is what LoadModel compares to find it when loading.
			obj.AdditionalInfoS = Machine.Name;
			return obj;
		}
	}
}
