/*
 * Manages the farm's contracts: at most one pending offer in ContractAvailable, the accepted ones
 * in ContractsActive and the closed ones in ContractsEnded. Day changes count down
 * NewContractWaitDays, cancel active contracts past their deadline and trigger new random offers.
 * Gameplay offers are delayed through coroutines, and Start schedules the first ones unless
 * LoadModel ran first. Each offer gets an Id, is checked against active contracts for duplicates
 * and, when a MessagesManager exists, is shown and accepted at once. Game event handlers advance
 * or finish matching active contracts and set achievements, and GetSaveModel and LoadModel persist
 * both lists.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Assets.Scripts.Buildings;
using Assets.Scripts.AI;
using Pathfinding;

namespace Assets.Scripts.Contracts
{
    public class ContractsManager : MonoBehaviour
    {
        /// <summary>
        /// Points to the most recently awakened manager; OnDestroy sets it back to null, so it is
        /// null before any Awake and after the object is destroyed.
        /// </summary>
        public static ContractsManager Instance
        {
            get; private set;
        }

        // Contract displayed on the popup
        public Contract ContractAvailable { get; private set; }

        // Contracts displayed on the general tab on the company panel
        public List<Contract> ContractsActive { get; private set; }

        // Contracts displayed on the finished tab on the company panel
        public List<Contract> ContractsEnded { get; private set; }

        /// <summary>
        /// Countdown in game days until the next random offer attempt. Awake starts it at 10. After
        /// each accepted offer it is reset with the int overload of Random.Range, which excludes
        /// the upper bound, so with the defaults it lands between 30 and 89.
        /// </summary>
        public int NewContractWaitDays { get; set; }
        public int NewContractMinWaitDays = 30;
        public int NewContractMaxWaitDays = 90;

        /// <summary>
        /// Incremented just before each offered contract takes its Id, so a fresh manager hands out
        /// 1, 2, 3 and so on.
        /// </summary>
        public int LastId { get; set; }

        bool hasContractGameplay;
        /// <summary>
        /// The animal chosen by the last gameplay grow-animal offer (case 1 of
        /// GetContractGamePlay).
        /// </summary>
        public AI.Animal animalGamePlay;
        public Building buildingGamePlay;
        /// <summary>
        /// Set by LoadModel when save data is present. Start reads it, so the initial gameplay
        /// offers are skipped only if LoadModel runs before Start.
        /// </summary>
        private bool loaded;

        /// <summary>
        /// Creates the lists here so that event handlers and LoadModel can use them before Start.
        /// LoadModel appends to these same lists instead of replacing them.
        /// </summary>
        public void Awake()
        {
            NewContractWaitDays = 10;
            Instance = this;
            ContractsActive = new List<Contract>();
            ContractsEnded = new List<Contract>();
            enabled = true;
        }

        /// <summary>
        /// On a new game this waits for the world to be ready and then asks for the first gameplay
        /// offers. After a load it sets the countdown to 1 instead, so the first day change of at
        /// least one day tries a random offer.
        /// </summary>
        public void Start()
        {
            if (!loaded)
                StartCoroutine(GetContractCoroutine(0));
            else
                NewContractWaitDays = 1;
        }

        /// <summary>
        /// Handles both single-day and multi-day jumps by subtracting the difference. For example,
        /// going from day 100 to day 103 subtracts 3, taking a wait of 10 down to 7.
        /// </summary>
        public void OnDayChange(int oldDays, int newDays)
        {
            if (oldDays == newDays) return;

            var days = newDays - oldDays;

            NewContractWaitDays -= days;
            // Caps how many contracts may be active before new random offers stop: 14 when the
            // training grant factor exceeds 1, otherwise 15.
            int num = TrainingFactor.GrantChanceFactor > 1f ? 14 : 15;
            // When the cap is reached or the offer fails, the countdown stays at or below zero, so
            // every later day change tries again until an offer is accepted and the wait is reset.
            if (NewContractWaitDays <= 0 && ContractsActive.Count < num)
                GetNewRandomAvailableContract();

            Contract item;
            // The query runs again on each pass because the loop body removes from
            // ContractsActive; a foreach over the list would throw on that change. Contracts
            // without a deadline are never cancelled here.
            while ((item = (from contract in ContractsActive
                            where contract.Deadline.HasValue && contract.Deadline < TimeManager.Instance.GameTime
                            select contract).FirstOrDefault()) != null)
            {
                MessagesManager.Instance.AddMessage(false, "Contracts.ExceededDeadline");
                item.Cancel();
                ContractsEnded.Add(item);
                ContractsActive.Remove(item);
            }

            // check for new year
            if (newDays % 365 == 0)
            {
                // Fires only when newDays itself is a multiple of 365, such as 365 or 730. A jump
                // from 364 to 366 skips it.
                OnNewYear();
            }
        }

        /// <summary>
        /// Offers a contract built by the caller. Init runs before the duplicate check, and a null
        /// or duplicate contract is dropped without using an Id. Unlike
        /// GetNewRandomAvailableContract, this path does not look at WrongContract. Without a
        /// MessagesManager the contract stays pending in ContractAvailable instead of being
        /// accepted.
        /// </summary>
        public void ContractEventsSet(Contract contract)
        {
            ContractAvailable = contract;
            if (ContractAvailable != null)
                ContractAvailable.Init();

            if (ContractAvailable == null || IsSameCurrentContract(ContractAvailable))
            {
                ContractAvailable = null;
                return;
            }
            LastId++;
            ContractAvailable.Id = LastId;

            if (ContractAvailable != null && MessagesManager.Instance != null)
            {
                MessagesManager.Instance.AddContractMessage(MessageButton.OK, true, 0, ContractAvailable.ToString());
                TakeAvailableContract();
            }

            NewContractWaitDays = UnityEngine.Random.Range(NewContractMinWaitDays, NewContractMaxWaitDays);

            if (Scenerio.Instance != null)
                Scenerio.Instance.RefreshScenarioInfoWindow();
        }

        /// <summary>
        /// Counts as a duplicate any active contract of the same listed type. For grow, build,
        /// sell, buy-machine, cut, resource-amount and sowing contracts, the key (Resource,
        /// Building or Machine) must also be equal under ==. For the other listed types, any
        /// existing one is enough. Types not listed here are never duplicates. A null candidate, or
        /// an empty active list, gives false. Example: an active GrowAnimalContract for resource A
        /// blocks a new one for A but not one for B.
        /// </summary>
        public bool IsSameCurrentContract(Contract _contractAvailable)
        {
            foreach (var item in ContractsActive)
            {
                if (item == null)
                    continue;
                if (_contractAvailable == null)
                    break;

                if (item is GrowAnimalContract && _contractAvailable is GrowAnimalContract)
                {
                    if ((item as GrowAnimalContract).Resource == (_contractAvailable as GrowAnimalContract).Resource)
                        return true;
                    
                }
                else if (item is BuildContract && _contractAvailable is BuildContract)
                {
                    if ((item as BuildContract).Building == (_contractAvailable as BuildContract).Building)
                        return true;
            
                }
                else if (item is SellAnimalContract && _contractAvailable is SellAnimalContract)
                {
                    if ((item as SellAnimalContract).Resource == (_contractAvailable as SellAnimalContract).Resource)
                        return true;
                  
                }
                else if (item is BuyMachineContract && _contractAvailable is BuyMachineContract)
                {
                    if ((item as BuyMachineContract).Machine == (_contractAvailable as BuyMachineContract).Machine)
                        return true;
                 
                }
                else if (item is CutContract && _contractAvailable is CutContract)
                {
                    if ((item as CutContract).Resource == (_contractAvailable as CutContract).Resource)
                        return true;
                   
                }
                else if (item is HaveAResourceAmountContract && _contractAvailable is HaveAResourceAmountContract)
                {
                    if ((item as HaveAResourceAmountContract).Resource == (_contractAvailable as HaveAResourceAmountContract).Resource)
                        return true;
                   
                }
                else if (item is CreateAFieldContract && _contractAvailable is CreateAFieldContract)
                {
                    return true;
                }
                else if (item is HireAStaffContract && _contractAvailable is HireAStaffContract)
                {
                    return true;
                }
                else if (item is TrainAStaffContract && _contractAvailable is TrainAStaffContract)
                {
                    return true;
                }
                else if (item is FulfilWarehouseContract && _contractAvailable is FulfilWarehouseContract)
                {
                    return true;
                }
                else if (item is FulfilStaffBuildingContract && _contractAvailable is FulfilStaffBuildingContract)
                {
                    return true;
                }
                else if (item is SurviveForAYearContract && _contractAvailable is SurviveForAYearContract)
                {
                    return true;
                }
                else if (item is TakeALoanContract && _contractAvailable is TakeALoanContract)
                {
                    return true;
                }
                else if (item is TakeAnimalResourceContract && _contractAvailable is TakeAnimalResourceContract)
                {
                    return true;
                }
                else if (item is BuyUsedMachineContract && _contractAvailable is BuyUsedMachineContract)
                {
                    return true;
                }
                else if (item is SowingContract && _contractAvailable is SowingContract)
                {
                    if ((item as SowingContract).Resource == (_contractAvailable as SowingContract).Resource)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The cheat and number arguments are passed to GetRandomContract to force a type index. On
        /// any early return the countdown is left as it is, so OnDayChange retries on the next day
        /// change.
        /// </summary>
        public void GetNewRandomAvailableContract(bool cheat = false, int number = 0)
        {
            ContractAvailable = GetRandomContract(cheat, number);
            if (ContractAvailable != null)
                ContractAvailable.Init();

            if (ContractAvailable == null || ContractAvailable.WrongContract)
            {
                Debug.Log("Wrong contract: ");
                return;
            }

            if (IsSameCurrentContract(ContractAvailable))
            {
                ContractAvailable = null;
                return;
            }

            LastId++;
            ContractAvailable.Id = LastId;

            if (ContractAvailable != null && MessagesManager.Instance != null)
            {
                MessagesManager.Instance.AddContractMessage(MessageButton.OK, true, 0, ContractAvailable.ToString());
                TakeAvailableContract();
            }

            NewContractWaitDays = UnityEngine.Random.Range(NewContractMinWaitDays, NewContractMaxWaitDays);

            if (Scenerio.Instance != null)
                Scenerio.Instance.RefreshScenarioInfoWindow();
        }

        /// <summary>
        /// Defers the offer by 5 real-time seconds. StartCoroutine needs this component's
        /// GameObject to be active.
        /// </summary>
        public void GetContractByGameplay(int contractNumber, Resource resource = null)
        {
            StartCoroutine(WaitBeforNewContract(5, contractNumber, resource));
        }
        
        /// <summary>
        /// Builds a scripted offer chosen by contractNumber, and only in free game mode. Cases that
        /// find nothing to offer leave c null, and then nothing happens. The accepted path here
        /// does not reset NewContractWaitDays.
        /// </summary>
        void GetContractGamePlay(int contractNumber, Resource resource)
        {
            hasContractGameplay = false;
            Contract c = null;

            if (!GameManager.IsFreeGameMode) return;

            switch (contractNumber)
            {
                // Offers construction of the cheapest owners-building type, judged by GetPrice,
                // and only while no owners building exists yet.
                case 0:
                    Building building = (from item in LogisticManager.Instance.GetAllBuildings<Buildings.OwnersBuilding>()
                                        select item).FirstOrDefault();
                    if( building == null)
                    {
                      var ownersBuildingTypes = (from item in GameManager.Buildings
                                          where item is Buildings.OwnersBuilding
                                          select item);
                        var newbuilding = ownersBuildingTypes.Any() ? ownersBuildingTypes.OrderBy(item => item.GetPrice).First() : null;
                        c = new BuildContract(newbuilding);
                    }

                    break;
                case 1:
                        var available = LogisticManager.Instance.GetAllBuildings<AnimalsBuilding>().Where(item => Scenerio.CanBuild(item.Name)).ToList();

                        // With the int overload, Range(0, n) returns 0 with chance 1/n, and always
                        // when n is 0 or 1. For example, three animal buildings give a
                        // one-in-three chance of this offer.
                        if (UnityEngine.Random.Range(0, available.Count) == 0)
                        {
                            var randomBuilding = available.LastOrDefault();
                            if (randomBuilding != null)
                            {
                                // With a single possible animal, index 0 is used directly;
                                // otherwise one is chosen at random.
                                var randomAnimals = randomBuilding.PossibleAnimals;
                                if (randomAnimals.Count > 1)
                                {
                                    animalGamePlay = randomAnimals[UnityEngine.Random.Range(0, randomAnimals.Count)];
                                }
                                else
                                {
                                    animalGamePlay = randomAnimals[0];
                                }
                                c = new GrowAnimalContract()
                                {
                                    Resource = animalGamePlay
                                };
                            }

                        }
                    break;
                case 2:
                        var staffBuildings = LogisticManager.Instance.GetAllBuildings<StaffBuilding>();
                        // Uses the same 1/n odds based on the number of staff buildings, and needs
                        // at least one to exist.
                        if (UnityEngine.Random.Range(0, staffBuildings.Count) == 0)
                        {

                            StaffBuilding staffBuilding = staffBuildings.LastOrDefault();
                            if (staffBuilding != null)
                            {
                                c = new HireAStaffContract();
                            }
                        }
                    break;
                case 3:
                        // The Any check keeps the Range upper bound at 1 or more; with 4 staff
                        // members the offer has a one-in-four chance.
                        if (LogisticManager.Instance.Staff.Any() && UnityEngine.Random.Range(0, LogisticManager.Instance.Staff.Count) == 0)
                        {
                            c = new TrainAStaffContract();
                        }
                    break;
                case 4:
                        var staffBuildingTypes = (from item in GameManager.Buildings
                                    where item is StaffBuilding
                                    select item);
                    
                    // Picks the cheapest staff-building type by GetPrice, whether or not one is
                    // already built.
                    Building b = staffBuildingTypes.Any() ? staffBuildingTypes.OrderBy(item => item.GetPrice).First() : null;
                        if (b != null)
                        {
                            c = new BuildContract(b);
                        }
                    break;
                case 5:
                        // A 30 by 30 bounds centred at the origin. OnCreateAField matches only on
                        // the x and z sizes, so any field created with those exact sizes finishes
                        // it.
                        c = new CreateAFieldContract()
                        {
                            Bounds = new Bounds(Vector3.zero, Vector3.one * 30f)
                        };
                    break;
                case 6:
                        c = new SowingContract();
                    break;
                case 7:
                        // The as cast gives a null Resource when the passed resource is not a
                        // FoliageResource.
                        c = new CutContract()
                        {
                            Resource = resource as FoliageResource
                        };
                    break;
            }

            // IsSameCurrentContract returns false for null, so a null c passes through here
            // unchanged.
            if (IsSameCurrentContract(c))
            {
                c = null;

            }

            if (c != null)
            {
                ContractAvailable = c;
                // On this path the Id is assigned before Init, while the other offer paths call
                // Init first.
                LastId++;
                ContractAvailable.Id = LastId;
                this.ContractAvailable.Init();
                if (MessagesManager.Instance != null)
                {
                    MessagesManager.Instance.AddContractMessage(MessageButton.OK, true, 0, ContractAvailable.ToString());
                    TakeAvailableContract();
                }

                if (Scenerio.Instance != null)
                    Scenerio.Instance.RefreshScenarioInfoWindow();

                hasContractGameplay = true;
            }
        }

        /// <summary>
        /// The non-random path skips the 5-second delay but is still limited to free game mode. The
        /// random path uses number as the ContractsType index on every attempt.
        /// </summary>
        public void ContractCheat(int number, bool random)
        {
            if (!random)
            {
                GetContractGamePlay(number, null);
            }
            else
            {
                GetNewRandomAvailableContract(true, number);
            }
        }

        /// <summary>
        /// Moves the pending offer into the active list without any duplicate check; the callers in
        /// this class run IsSameCurrentContract beforehand.
        /// </summary>
        public void TakeAvailableContract()
        {
            if (ContractAvailable == null)
                return;
            ContractsActive.Add(ContractAvailable);
            ContractAvailable = null;
        }

        /// <summary>
        /// Marks the pending offer rejected and files it as ended. The Remove from the active list
        /// has no effect if the contract was never accepted.
        /// </summary>
        public void RejectAvailableContract()
        {
            if (ContractAvailable == null)
                return;
            ContractAvailable.Reject();
            ContractsEnded.Add(ContractAvailable);
            ContractsActive.Remove(ContractAvailable);
            ContractAvailable = null;
        }

        /// <summary>
        /// Picks a random ContractsType index, excluding Length, and builds a contract of that
        /// type. The buy-machine type needs a garage with a free slot, training needs at least one
        /// staff member, and an index without a case gives nothing. After 101 failed tries it
        /// returns null. In cheat mode the same index is tried every time, so a type that cannot be
        /// built returns null after those 101 tries.
        /// </summary>
        Contract GetRandomContract(bool cheat = false, int number = 0)
        {
            var attempts = 0;
            while (true)
            {
                Contract contract = null;
                var random = cheat ? number : UnityEngine.Random.Range(0, (int)ContractsType.Length);

                switch (random)
                {
                    case (int)ContractsType.CONSTRUCT:
                        contract = new BuildContract();
                        break;
                    case (int)ContractsType.BUY_MACHINE:
                        var garages = LogisticManager.Instance.GetAllBuildings<GarageBuilding>();
                        if (garages.Any(item => item.HasFreeSlot()))
                            contract = new BuyMachineContract();
                        break;
                    case (int)ContractsType.FIELD:
                        contract = new CreateAFieldContract();
                        break;
                    case (int)ContractsType.CUT_DOWN_FOLIAGE:
                        contract = new CutContract();
                        break;
                    case (int)ContractsType.GROW:
                        contract = new GrowAnimalContract();
                        break;
                    case (int)ContractsType.HIRE_STAFF:
                        contract = new HireAStaffContract();
                        break;
                    case (int)ContractsType.SELL_ANIMAL:
                        contract = new SellAnimalContract();
                        break;
                    case (int)ContractsType.SEED:
                        contract = new SowingContract();
                        break;
                    case (int)ContractsType.TAKE_A_LOAN:
                        contract = new TakeALoanContract();
                        break;
                    case (int)ContractsType.TAKE_ANIMAL_RESOURCE:
                        contract = new TakeAnimalResourceContract();
                        break;
                    case (int)ContractsType.TRAIN_STAFF:
                        if (LogisticManager.Instance.Staff.Any())
                            contract = new TrainAStaffContract();
                        break;
                }

                attempts++;
                if (contract != null || attempts > 100)
                    return contract;
            }
        }

        /// <summary>
        /// Removes each contract from ContractsActive while looping over the argument, so the
        /// argument must be a separate list and never ContractsActive itself. An empty list returns
        /// early and skips the scenario window refresh.
        /// </summary>
        private void FinishActiveContracts(List<Contract> contracts)
        {
            if (contracts.Count == 0)
                return;

            foreach (var contract in contracts)
            {
                contract.Finish();
                ContractsActive.Remove(contract);
                ContractsEnded.Add(contract);
            }

            if (Scenerio.Instance != null)
                Scenerio.Instance.RefreshScenarioInfoWindow();
        }

        /// <summary>
        /// Copies the matching contracts into a new list before finishing them, because finishing
        /// changes ContractsActive.
        /// </summary>
        private void FinishContractsOfType<T>() where T : Contract
        {
            if (ContractsActive == null || ContractsActive.Count == 0)
                return;

            var contracts = new List<Contract>();
            foreach (var contract in from item in ContractsActive
                                     where item is T
                                     select item)
                     contracts.Add(contract);

            FinishActiveContracts(contracts);
        }

        /// <summary>
        /// Finishes scenario conditions related to healing an animal.
        /// </summary>
        public void CureAnimal()
        {
            // Touches no contracts; only the first heal condition of the current scenario step is
            // fulfilled.
            var scenerio = Scenerio.Instance;
            if (scenerio != null)
            {
                var healCondition = scenerio.CurrentStep.ScenerioConditions.Where(item => item is ScenerioHealAnimalCondition).FirstOrDefault() as ScenerioHealAnimalCondition;
                if (healCondition != null)
                    healCondition.Fullfill();
            }
        }



        #region On Events

        /// <summary>
        /// Counts every field whose state is growth, fruiting, harvesting or cut, but only when the
        /// reported state is one of those. Thirty or more such fields set the achievement.
        /// </summary>
        public void FieldState(FieldState s)
        {
            if (s == Assets.Scripts.FieldState.Growth || s == Assets.Scripts.FieldState.Fruiting || s == Assets.Scripts.FieldState.Harvesting || s == Assets.Scripts.FieldState.Cut)
            {
                var fields = LogisticManager.Instance.Fields;
                var validFields = from item in fields
                                  where item.State == Assets.Scripts.FieldState.Growth || item.State == Assets.Scripts.FieldState.Fruiting || item.State == Assets.Scripts.FieldState.Harvesting || item.State == Assets.Scripts.FieldState.Cut
                                  select item;
                if (validFields.Count() >= 30)
                {
                    SteamHelper.AchievementSet("achievement30");
                }
            }
        }

        /// <summary>
        /// Finishes each field contract whose required hectares the new field meets or exceeds. For
        /// example, a 2.5 ha field finishes a 2 ha contract but not a 3 ha one.
        /// </summary>
        public void NewField(Field f)
        {
            var contracts = from item in ContractsActive
                            where item is CreateAFieldContract
                            select item as CreateAFieldContract;
            var contractsToFinish = new List<Contract>();
            foreach (var contract in contracts)
            {
                var inHa = contract.InHa;
                var fieldSizeInHa = f.FieldSizeInHa;
                if (fieldSizeInHa >= inHa)
                    contractsToFinish.Add(contract);
            }

            FinishActiveContracts(contractsToFinish);
        }

        /// <summary>
        /// Finishes sowing contracts whose Resource equals the sown field's Resource under ==.
        /// </summary>
        public void OnSowingFinished(Field field)
        {
            var contracs = from item in ContractsActive where item is SowingContract select item as SowingContract;
            var contractsToFinish = new List<Contract>();
            foreach (var contract in contracs)
            {
                if ((contract as SowingContract).Resource == field.Resource)
                    contractsToFinish.Add(contract);
            }

            FinishActiveContracts(contractsToFinish);
        }

        #endregion On Events
        #region Coroutines

        /// <summary>
        /// Waits until the date's year is above 1000 and the scene is initialized, then waits 7
        /// more real seconds. Both requests below add their own 5-second delay, so the offers for
        /// contractNumber and case 4 arrive about 12 seconds after those conditions, each checked
        /// for duplicates on its own.
        /// </summary>
        IEnumerator GetContractCoroutine(int contractNumber)
        {
            //Wait until current date non empty
            yield return new WaitUntil(() =>
            {
                return TimeManager.Instance.Date.Year > 1000;
            });

            yield return new WaitUntil(() =>
            {
                return (SavesManager.InitializedScene);
            });
            yield return new WaitForSecondsRealtime(7);
            GetContractByGameplay(contractNumber);
            GetContractByGameplay(4);
        }

        IEnumerator WaitBeforNewContract(float waitTime, int contractNumber, Resource resource)
        {
            yield return new WaitForSecondsRealtime(waitTime);
            GetContractGamePlay(contractNumber, resource);
        }

        #endregion Coroutines

        /// <summary>
        /// On manager destroy, the static loses info. Useful if user loads more than one scene.
        /// </summary>
        public void OnDestroy()
        {
            Instance = null;
        }

        #region ISavableNew

        /// <summary>
        /// Writes ended contracts first and active ones after. LoadModel sorts entries by Status,
        /// so this order does not matter on reload.
        /// </summary>
        public ContractSaveData[] GetSaveModel()
        {
            var contracts = new List<ContractSaveData>();
            foreach (var item in this.ContractsEnded)
            {
                contracts.Add(item.GetModel());
            }

            foreach (var item in this.ContractsActive)
            {
                contracts.Add(item.GetModel());
            }

            return contracts.ToArray();
        }

        /// <summary>
        /// Null data leaves loaded false, so Start still schedules the initial offers. Null entries
        /// are skipped. Status Active or None goes to the active list and any other status to the
        /// ended list, appended after whatever the lists already hold.
        /// </summary>
        public void LoadModel(ContractSaveData[] data)
        {
            if (data == null) return;
            loaded = true;
            foreach(var contract in data)
            {
                if (contract == null)
                    continue;

                if (contract.Status == ContractStatus.Active || contract.Status == ContractStatus.None)
                {
                    ContractsActive.Add(Contract.LoadModel(contract));
                }
                else
                {
                    ContractsEnded.Add(Contract.LoadModel(contract));
                }
            }

            if (Scenerio.Instance != null)
                Scenerio.Instance.RefreshScenarioInfoWindow();
        }

        #endregion ISavableNew

        #region New Achievments

        /// <summary>
        /// The achievements are set on every harvest, before any contract check. Cut contracts
        /// match by the display name of the plant's product and add to their progress. For example,
        /// 40 of 100 collected plus a harvest of 60 reaches 100 and finishes the contract.
        /// </summary>
        public void OnHarvestFoliageResource(SeedResource res, float amount)
        {
            if (res.Plant.IsTree)
                SteamHelper.AchievementSet("achievement19");
            SteamHelper.AchievementSet("achievement20");

            if (ContractsActive == null)
                return;

            var contracts = from item in ContractsActive where item is CutContract select item as CutContract;
            var contractsToFinish = new List<Contract>();
            foreach (var contract in contracts)
            {
                if (contract.Resource.DisplayName != res.Plant.Product.DisplayName)
                    continue;
                contract.Progress += amount;
                if (contract.Progress >= contract.Amount)
                    contractsToFinish.Add(contract);
            }

            FinishActiveContracts(contractsToFinish);
        }

        /// <summary>
        /// Uses an index loop and the as cast to pick out animal-resource contracts, matching by
        /// display name and adding the amount to Progress until it reaches Amount.
        /// </summary>
        public void OnHarvestAnimalResource(Resource res, float amount)
        {
            if (ContractsActive == null)
                return;

            var contractsToFinish = new List<Contract>();
            for (int i = 0; i < ContractsActive.Count; i++)
            {
                var contract = ContractsActive[i] as TakeAnimalResourceContract;
                if (contract == null || contract.Resource.DisplayName != res.DisplayName)
                    continue;
                contract.Progress += amount;
                if (contract.Progress >= contract.Amount)
                    contractsToFinish.Add(contract);

            }

            FinishActiveContracts(contractsToFinish);
        }

        /// <summary>
        /// Matches by building name, so any building with the required name counts. Contracts with
        /// a null Building never finish here.
        /// </summary>
        public void OnBuild(Building building)
        {
            if (ContractsActive == null)
                return;

            var contracts = from item in ContractsActive where item is BuildContract select item as BuildContract;
            var contractsToFinish = new List<Contract>();
            foreach (var contract in contracts)
            {
                if (contract != null && contract.Building != null)
                {
                    if (contract.Building.Name == building.Name)
                        contractsToFinish.Add(contract);
                }
            }

            FinishActiveContracts(contractsToFinish);
        }

        public void OnCreateAField(Bounds bounds)
        {
            if (Scenerio.Instance != null)
            {
                // Scenario field conditions receive the area from x times z; a 30 by 30 field
                // gives 900.
                var conditions = Scenerio.Instance.GetCurrentScenerioConditions();
                for (var i = 0; i < conditions.Length; i++)
                {
                    if (conditions[i] is ScenerioFieldCondition)
                    {
                        (conditions[i] as ScenerioFieldCondition).SetIfFullFiled(bounds.size.x * bounds.size.z);
                    }
                }
            }
            if (ContractsActive == null)
                return;

            var contracts = from item in ContractsActive where item is CreateAFieldContract select item as CreateAFieldContract;
            var contractsToFinish = new List<Contract>();
            foreach (var contract in contracts)
            {
                // Requires exact float equality of both x and z sizes; area alone is not enough,
                // so a 45 by 20 field does not finish a 30 by 30 contract.
                if (contract.Bounds.size.x == bounds.size.x)
                {
                    if (contract.Bounds.size.z == bounds.size.z)
                        contractsToFinish.Add(contract);
                }
            }

            FinishActiveContracts(contractsToFinish);
        }

        /// <summary>
        /// Reads Progress without changing it, so a grow contract finishes only if its Progress has
        /// already reached Amount when this is called.
        /// </summary>
        public void OnGrowAnimal(AI.Animal res)
        {
            if (ContractsActive == null)
                return;
            var contractsToFinish = new List<Contract>();
            for (int i = 0; i < ContractsActive.Count; i++)
            {
                var contract = ContractsActive[i] as GrowAnimalContract;
                if (contract == null || contract.Resource.Name != res.Name)
                    continue;

                if (contract.Progress >= contract.Amount)
                    contractsToFinish.Add(contract);
            }

            FinishActiveContracts(contractsToFinish);
        }

        public void NewAnimal()
        {
            // Sums the assigned animals across all animal buildings; 1000 or more sets the
            // achievement.
            var total = (from item in LogisticManager.Instance.GetAllBuildings<AnimalsBuilding>()
                         let numberOfAnimals = item.AssignedAnimals.Count
                         select numberOfAnimals).Sum();
            if (total >= 1000)
                SteamHelper.AchievementSet("achievement10");
        }

        public void OnSellAnimal(AI.Animal res, float amount)
        {
            if (ContractsActive == null)
                return;

            var contractsToFinish = new List<Contract>();
            for (int i = 0; i < ContractsActive.Count; i++)
            {
                var contract = ContractsActive[i] as SellAnimalContract;
                if (contract == null || contract.Resource.Name != res.Name)
                    continue;

                // The sold amount adds to Progress, and the contract finishes once Progress
                // reaches Amount, matched by animal name.
                contract.Progress += amount;
                if (contract.Progress >= contract.Amount)
                    contractsToFinish.Add(contract);
            }

            FinishActiveContracts(contractsToFinish);
        }

        public void OnTakeALoan()
        {
            FinishContractsOfType<TakeALoanContract>();
        }

        public void OnHireAStaff()
        {
            // The achievement needs at least 100 staff members at the time of hiring.
            if (LogisticManager.Instance.Staff.Count >= 100)
            {
                SteamHelper.AchievementSet("achievement14");
            }
            FinishContractsOfType<HireAStaffContract>();
        }

        public void OnTrainAStaff()
        {
            FinishContractsOfType<TrainAStaffContract>();
        }

        public void OnBuyAMachine(MarketMachine marketMachine)
        {
            // The achievement is set on every purchase, even when no contracts are active.
            SteamHelper.AchievementSet("achievement21");
            if (ContractsActive == null)
                return;

            var contractsToFinish = new List<Contract>();
            var contractsBuy = from item in ContractsActive where item is BuyMachineContract select item as BuyMachineContract;

            foreach (var contract in contractsBuy)
            {
                // A new-machine contract needs durability exactly 1, and a used-machine contract
                // needs less than 1, so one purchase never finishes both kinds. A durability above
                // 1 finishes neither.
                if (contract.Machine == marketMachine.Machine && marketMachine.OverridenDurability == 1f)
                {
                    contractsToFinish.Add(contract);
                }
            }

            var contractsBuyUsed = from item in ContractsActive where item is BuyUsedMachineContract select item as BuyUsedMachineContract;

            foreach (var contract in contractsBuyUsed)
            {
                if (contract.Machine == marketMachine.Machine && marketMachine.OverridenDurability < 1f)
                {
                    contractsToFinish.Add(contract);
                }
            }

            FinishActiveContracts(contractsToFinish);
        }

        public void OnNewYear()
        {
            // Called from OnDayChange when the new day count is a multiple of 365.
            FinishContractsOfType<SurviveForAYearContract>();
        }

        public void OnFulfilStaffBuilding()
        {
            FinishContractsOfType<FulfilStaffBuildingContract>();
        }

        public void OnFulfilWarehouse()
        {
            FinishContractsOfType<FulfilWarehouseContract>();
        }

        public void OnDailyCheckResourcesAmont(List<ResourcesManager.ResourceAmountsHistory> resourcesAmountsHistories)
        {
            if (ContractsActive == null)
                return;
        }

        #endregion New Achievments
    }
}
