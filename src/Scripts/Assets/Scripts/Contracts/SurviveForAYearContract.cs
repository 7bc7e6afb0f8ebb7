/*
 * A contract with a fixed reward of 1000, set after base.Init. It has a hard-coded English
 * description that shows only the reward, and a save model holding just its type.
 */
using Assets.Scripts;
using Assets.Scripts.Contracts;
using System;
using UnityEngine;

namespace Assets.Scripts.Contracts
{
	public class SurviveForAYearContract : Contract
	{

		public override void Init()
		{
			base.Init();

			MoneyReward = 1000;
		}
		public override string ToString()
		{
			return string.Format("urvive as a Farm Manager for a year to get a reward ${0}", this.MoneyReward);
		}
    public override ContractSaveData GetModel()
    {
      ContractSaveData obj = base.GetModel();
      obj.Type = ContractSaveDataType.SurviveForAYear;
      return obj;
    }
  }
}
