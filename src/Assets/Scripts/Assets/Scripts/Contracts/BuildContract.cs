// Written for the port (the original class was missing): build a given building before the deadline.
using I2.Loc;
using System.Linq;
using UnityEngine;

namespace Assets.Scripts.Contracts
{
	/// <summary>
	/// A contract to put up one building, either given by the constructor (as Contract.LoadModel
	/// does) or drawn at random in Init.
	/// </summary>
	public class BuildContract : Contract
	{
		public Building Building { get; set; }

		public BuildContract()
		{
		}

		public BuildContract(Building building)
		{
			Building = building;
		}

		public override void Init()
		{
			base.Init();

			if (Building == null)
			{
				// Only buildings the scenario allows are candidates.
				var buildings = GameManager.Buildings.Where(item => Scenerio.CanBuild(item.Name)).ToArray();

				if (buildings.Length == 0)
				{
					// With no allowed building the contract is marked wrong and Building stays
					// null.
					WrongContract = true;

					return;
				}

				// Range with int bounds excludes the upper one, so with 4 candidates the index is
				// 0 to 3.
				Building = buildings[UnityEngine.Random.Range(0, buildings.Length)];
			}
		}

		public override string ToString() =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.Build"),
				Building.DisplayName,
				MoneyReward,
				TimeManager.GameToRealTime(Deadline));

		public override string ShortText =>
			string.Format(LocalizationManager.GetTermTranslation("CONTRACT.Build.Short"),
				Building.DisplayName,
				MoneyReward,
				TimeManager.GameToRealTime(Deadline));

		public override Sprite Sprite =>
			Building.Icon;

		public override ContractSaveData GetModel()
		{
			ContractSaveData obj = base.GetModel();
			obj.Type = ContractSaveDataType.Build;
			// Building.Name is the key LoadModel compares to find the building again.
			obj.AdditionalInfoS = Building.Name;
			return obj;
		}
	}
}
