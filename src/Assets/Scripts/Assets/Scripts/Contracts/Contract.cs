// Written for the port: the base of the contracts that ContractsManager hands out (the original class was missing).
// A contract has a level, a reward and a deadline; Finish pays the reward, Cancel and Reject end it unpaid.
using System;
using System.Linq;
using UnityEngine;

namespace Assets.Scripts.Contracts
{
    /// <summary>
    /// Base contract and save factory: Init rolls level, reward and deadline for a new contract,
    /// GetModel and LoadModel carry it through saves, and Status moves from Active to Success,
    /// Failed or Rejected.
    /// </summary>
    public class Contract
    {
        public int Id { get; set; }
        public int Level { get; set; }
        /// <summary>
        /// Null means no deadline; saves store that as 0.
        /// </summary>
        public float? Deadline { get; set; }
        public float MoneyReward { get; set; }
        public ContractStatus Status { get; set; }
        /// <summary>
        /// True when a contract could find no target: BuildContract and the machine contracts set
        /// it in Init, and base Init clears it first.
        /// </summary>
        public bool WrongContract { get; set; }

        /// <summary>
        /// True only while Status is Success, which Finish sets and LoadModel can restore.
        /// </summary>
        public bool IsConditionsMet => Status == ContractStatus.Success;

        public virtual Sprite Sprite => null;

        public virtual string ShortText => ToString();

        // -1: the contract has no amount to show as progress.
        public virtual float GetAmount => -1f;

        public virtual float GetProgress => 0f;

        /// <summary>
        /// The contracts here call this first in their own Init and then fill in their target;
        /// calling it again rerolls level, reward and deadline.
        /// </summary>
        public virtual void Init()
        {
            WrongContract = false;
            Status = ContractStatus.Active;
            // Level is rolled before the reward because the reward is derived from it.
            Level = Balancer.RanomizeContractLevel;
            MoneyReward = Balancer.ContractReward(Level);
            // Random.Range with ints excludes 90, so the deadline lies 30 to 89 days after the
            // current date, converted by RealToGameTime into the float the deadline is kept in.
            Deadline = TimeManager.RealToGameTime(TimeManager.Instance.Date + TimeSpan.FromDays(UnityEngine.Random.Range(30, 90)));
        }

        public virtual void Finish()
        {
            // Status becomes Success even without a wallet; only the payment is skipped then.
            Status = ContractStatus.Success;
            if (GameManager.Wallet != null)
            {
                GameManager.Wallet.Sell("WALLET.Sell.ContractProfit", MoneyReward);
            }
        }

        public virtual void Cancel()
        {
            Status = ContractStatus.Failed;
        }

        public virtual void Reject()
        {
            Status = ContractStatus.Rejected;
        }

        // Rejects an active contract from the company panel and moves it to the ended ones.
        public void RejectAndRemove()
        {
            // Reject is virtual, so a subclass's own rejection runs before the lists change.
            Reject();
            var manager = ContractsManager.Instance;
            // Remove returns false for a contract that is not in the active list, so only a
            // contract taken out of it is added to the ended list.
            if (manager != null && manager.ContractsActive.Remove(this))
            {
                manager.ContractsEnded.Add(this);
            }
            if (Scenerio.Instance != null)
            {
                Scenerio.Instance.RefreshScenarioInfoWindow();
            }
        }

        public virtual ContractSaveData GetModel()
        {
            // Only the common fields; subclasses set Type and their AdditionalInfo fields on the
            // returned object.
            return new ContractSaveData
            {
                Level = Level,
                Id = Id,
                Deadline = Deadline ?? 0f,
                MoneyReward = MoneyReward,
                Status = Status
            };
        }

        /// <summary>
        /// Builds the contract type named by data.Type with its target looked up from the save,
        /// then restores the common fields; Init is not called, so nothing is rerolled.
        /// </summary>
        public static Contract LoadModel(ContractSaveData data)
        {
            // The saved key: matched to Name for animals, buildings and machines and to
            // DisplayName for the resource contracts; a key with no match leaves the target null.
            var s = data.AdditionalInfoS;
            Contract contract;
            switch (data.Type)
            {
                case ContractSaveDataType.CreateAField:
                    // Width and depth both come from AdditionalInfoF and height from
                    // AdditionalInfoF2, centred at the origin: F = 20 and F2 = 1 give a 20 x 1 x
                    // 20 box.
                    contract = new CreateAFieldContract { Bounds = new Bounds(Vector3.zero, new Vector3(data.AdditionalInfoF, data.AdditionalInfoF2, data.AdditionalInfoF)) };
                    break;
                case ContractSaveDataType.Cut:
                    contract = new CutContract { Resource = GameManager.FoliageResources.FirstOrDefault(r => r.DisplayName == s), Amount = data.AdditionalInfoF, Progress = data.AdditionalInfoF2 };
                    break;
                case ContractSaveDataType.FullfilStaffBuilding:
                    contract = new FulfilStaffBuildingContract();
                    break;
                case ContractSaveDataType.FullfilWarehouse:
                    contract = new FulfilWarehouseContract();
                    break;
                case ContractSaveDataType.GrowAnimal:
                    contract = new GrowAnimalContract { Resource = GameManager.Animals.FirstOrDefault(a => a.Name == s), Amount = data.AdditionalInfoF, AmountAtStart = data.AdditionalInfoF2 };
                    break;
                case ContractSaveDataType.HaveAResource:
                    contract = new HaveAResourceAmountContract { Resource = GameManager.AllResources.FirstOrDefault(r => r.DisplayName == s), Amount = data.AdditionalInfoF, Progress = data.AdditionalInfoF2 };
                    break;
                case ContractSaveDataType.HireAStaff:
                    contract = new HireAStaffContract();
                    break;
                case ContractSaveDataType.SellAnimal:
                    contract = new SellAnimalContract { Resource = GameManager.Animals.FirstOrDefault(a => a.Name == s), Amount = data.AdditionalInfoF, Progress = data.AdditionalInfoF2 };
                    break;
                case ContractSaveDataType.Sowing:
                    contract = new SowingContract { Resource = GameManager.SeedResources.FirstOrDefault(r => r.DisplayName == s), Amount = data.AdditionalInfoF, Progress = data.AdditionalInfoF2 };
                    break;
                case ContractSaveDataType.SurviveForAYear:
                    contract = new SurviveForAYearContract();
                    break;
                case ContractSaveDataType.TakeALoan:
                    contract = new TakeALoanContract();
                    break;
                case ContractSaveDataType.TakeAnimalResource:
                    contract = new TakeAnimalResourceContract { Resource = GameManager.AnimalResources.FirstOrDefault(r => r.DisplayName == s), Amount = data.AdditionalInfoF, Progress = data.AdditionalInfoF2 };
                    break;
                case ContractSaveDataType.TrainAStaff:
                    contract = new TrainAStaffContract();
                    break;
                case ContractSaveDataType.Build:
                    contract = new BuildContract(GameManager.Buildings.FirstOrDefault(b => b.Name == s));
                    break;
                case ContractSaveDataType.BuyMachine:
                    contract = new BuyMachineContract { Machine = GameManager.Machines.FirstOrDefault(m => m.Name == s) };
                    break;
                case ContractSaveDataType.BuyUsedMachine:
                    contract = new BuyUsedMachineContract { Machine = GameManager.Machines.FirstOrDefault(m => m.Name == s) };
                    break;
                default:
                    // An unknown type still loads as a plain Contract with its common fields.
                    contract = new Contract();
                    break;
            }
            contract.Id = data.Id;
            contract.Level = data.Level;
            // Undoes the 0 that GetModel writes for no deadline: a saved 0 or less comes back as
            // null.
            contract.Deadline = data.Deadline > 0f ? data.Deadline : (float?)null;
            contract.MoneyReward = data.MoneyReward;
            // The saved status is kept as it was, so ended contracts load as ended.
            contract.Status = data.Status;
            return contract;
        }
    }
}
