/*
 * A contract with a fixed reward of 1000, set after base.Init. Its English text shows the deadline
 * as day.month.year and the reward, and only its type is saved.
 */
using Assets.Scripts;
using Assets.Scripts.Contracts;
using Assets.Scripts.Models;
using System;
using UnityEngine;

namespace Assets.Scripts.Contracts
{
	public class FulfilStaffBuildingContract : Contract
	{

		public override void Init()
		{
			base.Init();

			MoneyReward = 1000;
		}
		public override string ToString()
		{
			return string.Format("Fulfil staff building before {0:dd.MM.yyyy} to get {1}", TimeManager.GameToRealTime(Deadline), MoneyReward);
		}
    public override ContractSaveData GetModel()
    {
      ContractSaveData obj = base.GetModel();
      obj.Type = ContractSaveDataType.FullfilStaffBuilding;
      return obj;
    }
  }
}
