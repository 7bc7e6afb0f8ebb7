/*
 * A Unity building component that turns stored input resources into products over game time and
 * arranges staff deliveries in and out through LogisticManager. AvailableProductions merges
 * inspector recipes with mod-added ones and caches the result. Its index i lines up with
 * ProductionListItemsValue (each recipe's share of work) and ProgressProduction (progress toward
 * one batch). Awake creates empty stores and lists, LoadModel keeps a save model, and Start then
 * restores stores, staff and recipe settings from it or fills defaults. Produce advances progress,
 * RequestResources and TransportProducedCoroutine register transport calls and wait on
 * IsTransporting, and GetModel writes the state back for saving.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Machines;
using UnityEngine;
using Object = UnityEngine.Object;
using Vehicle = Assets.Scripts.Machines.Vehicle;

// ReSharper disable Unity.PreferNonAllocApi

[AddComponentMenu("Farm Manager/Production building")]
public class ProductionBuilding :
    Building,
    ISavable
{
    /// <summary>
    /// Save data kept by LoadModel until Start applies it; GetStaffAssigned reads its staff ids
    /// afterwards as well.
    /// </summary>
    private ProductionBuildingSerializableModel _saveModel2;
    /// <summary>
    /// Cache behind AvailableProductions; once it holds any entry, later changes to
    /// AvailableProductions2 or AvailableProductionsFromMod are not picked up.
    /// </summary>
    private Production2[] _AvailableProductions;

    /// <summary>
    /// Inspector recipes; null entries are dropped when AvailableProductions is built, so indexes
    /// shift past any null slot.
    /// </summary>
    public Production2[] AvailableProductions2;
    /// <summary>
    /// Adds up days of production time scaled by workersFactor on every Produce call.
    /// </summary>
    public float Progress;
    /// <summary>
    /// Only this staff member starts resource requests in GestResourcesCoroutine and keeps the
    /// product-shipping loop running.
    /// </summary>
    public Staff Transporter;
    /// <summary>
    /// Holds prefabs until BuildCompleted swaps in spawned instances; the first entry is the
    /// default vehicle for transport calls.
    /// </summary>
    public Vehicle[] VehicleProduction;
    /// <summary>
    /// Entries may be null; RequestResources picks the first one whose MachineTag equals the needed
    /// resource's TransportMachineTag.
    /// </summary>
    public Machine[] MachinesProduction;
    public float Capacity;
    /// <summary>
    /// Output store, kept apart from StoredResources, which holds the inputs.
    /// </summary>
    public StoredResources StoredProducts;

    public List<ProductionListItem> ProductionListItems;
    /// <summary>
    /// Share of work per recipe, indexed like AvailableProductions; it scales both consumption in
    /// Produce and order sizes in RequestResources.
    /// </summary>
    public List<float> ProductionListItemsValue;
    /// <summary>
    /// Fraction toward one batch per recipe; a batch completes once it passes 0.999.
    /// </summary>
    public List<float> ProgressProduction;
    public List<float> ProductsRequestNumber;

    /// <summary>
    /// Set true before a transport call is registered; the coroutines here block with WaitUntil
    /// until it is false again.
    /// </summary>
    public bool IsTransporting;
    /// <summary>
    /// When false, SelfProduce ends at once and no timed production runs.
    /// </summary>
    public bool SelfSufficient;

    public GarageBuilding garageInside;

    /// <summary>
    /// Appended after the inspector recipes, so mod recipes take the indexes after them.
    /// </summary>
    public List<Production2> AvailableProductionsFromMod = new List<Production2>();

    /// <summary>
    /// Built lazily: e.g. two inspector recipes and one mod recipe give indexes 0 and 1 for the
    /// inspector ones and 2 for the mod one. If both sources are empty the cache stays empty and is
    /// rebuilt on each access.
    /// </summary>
    public Production2[] AvailableProductions
    {
        get
        {
            if(_AvailableProductions != null && _AvailableProductions.Count() > 0)
                return _AvailableProductions;

            var res = new List<Production2>();

            if (this.GetAvailableProductionsFromMod == null || this.GetAvailableProductionsFromMod.Count == 0)
            {
                res = AvailableProductions2.Where((item) => { return item != null; }).ToList();
            }
            else
            {
                var list = AvailableProductions2.Where((item) => { return item != null; }).ToList();
                list.AddRange(this.GetAvailableProductionsFromMod);
                res = list;
            }
            _AvailableProductions = res.ToArray();
            return _AvailableProductions;
        }
    }

    /// <summary>
    /// Returns a new filtered list on every access.
    /// </summary>
    public List<Production2> GetAvailableProductionsFromMod
    {
        get
        {
            return this.AvailableProductionsFromMod.Where((item) => { return item != null; }).ToList();
        }
    }

    public TransportingInResourcesCall TransportingInResourcesCall { get; set; }
    public TransportingOutResourcesCall TransportingOutResourcesCall { get; set; }
    /// <summary>
    /// Progress multiplier passed to Produce by SelfProduce.
    /// </summary>
    public int SpeedOfSelfProduction = 1;
    /// <summary>
    /// Day counts: RequestResources multiplies each by ResourceAmountNeeded and the recipe share to
    /// get the delivery target, the reorder threshold and the surplus threshold.
    /// </summary>
    public int RequestBaseDayNumber = 30;
    public int RequestMinDayNumber = 7;
    public int RequestMaxDayNumber = 40;

    private void OnEnable()
    {
        BuildingType = BuildingType.Production;
    }

    void Awake()
    {
        // Set before base.Awake and then passed to the AudioManager registration below.
        AudioMultiplyFactor = 0.5f;

        base.Awake();

        // Both stores start empty with the same Capacity; Start later appends any saved entries to
        // them.
        StoredResources = new StoredResources(Capacity, false);
        StoredProducts = new StoredResources(Capacity, false);
        ProductionListItems = new List<ProductionListItem>();
        ProductionListItemsValue = new List<float>();
        ProgressProduction = new List<float>();

        UnitySingleton<AudioManager>.Instance.RegisterAudioSource(AudioSource, AudioMultiplyFactor);
    }

    void Start()
    {
        base.Start();

        if (_saveModel2 != null)
        {
            if (_saveModel2.StoredResources != null)
            {
                StoredResources storedRes = _saveModel2.StoredResources.GetObject();

                // Saved entries are appended to the stores created in Awake rather than replacing
                // them.
                foreach (StoredResource i in storedRes.StoredResourcesList)
                {
                    StoredResources.StoredResourcesList.Add(i);
                }

                foreach (var reserved in storedRes.ReservedStoredResourcesList)
                {
                    StoredResources.ReservedStoredResourcesList.Add(reserved);
                }
            }

            if (_saveModel2.StoredProducts != null)
            {
                StoredResources storedRes = _saveModel2.StoredProducts.GetObject();

                if (storedRes != null)
                {
                    foreach (StoredResource i in storedRes.StoredResourcesList)
                    {
                        StoredProducts.StoredResourcesList.Add(i);
                    }

                    foreach (var reserved in storedRes.ReservedStoredResourcesList)
                    {
                        StoredProducts.ReservedStoredResourcesList.Add(reserved);
                    }
                }
            }

            if (_saveModel2.AssignedStaff != null)
            {
                // Runs as a coroutine because the saved staff may not yet be listed in
                // LogisticManager.
                StartCoroutine(GetStaffAssigned());
            }

            if (_saveModel2.ProductionListItemsValue != null)
            {
                ProductionListItemsValue = _saveModel2.ProductionListItemsValue.ToList();
            }

            if (_saveModel2.ProgressProduction != null)
            {
                ProgressProduction = _saveModel2.ProgressProduction.ToList();
            }

            if (_saveModel2.ProductionTakeAboveInfinity != null)
            {
                // Settings are restored by index; entries beyond the current recipe count are
                // skipped, e.g. a save with four flags and three recipes ignores the fourth.
                for (int i = 0; i < _saveModel2.ProductionTakeAboveInfinity.Count(); i++)
                {
                    if (i >= AvailableProductions.Count())
                        continue;

                    AvailableProductions[i].TakeAboveIsInfinity = _saveModel2.ProductionTakeAboveInfinity[i];
                }
            }

            if (_saveModel2.ProductionIsOnRes != null)
            {
                for (int i = 0; i < _saveModel2.ProductionIsOnRes.Count(); i++)
                {
                    if (i >= AvailableProductions.Count())
                        continue;

                    AvailableProductions[i].isOnRes = _saveModel2.ProductionIsOnRes[i];
                }
            }

            if (_saveModel2.ProductionTakeAboveAmount != null)
            {
                for (int i = 0; i < _saveModel2.ProductionTakeAboveAmount.Count(); i++)
                {
                    if (i >= AvailableProductions.Count())
                        continue;

                    AvailableProductions[i].TakeAboveAmount = _saveModel2.ProductionTakeAboveAmount[i];
                }
            }
        }
        else if(ProductionListItems != null && ProductionListItems.Count == 0)
        {
            foreach (var production in AvailableProductions)
            {
                var value = 0f;
                ProductionListItemsValue.Add(value);

                ProgressProduction.Add(0);
            }
        }

        // Reached when the share list is still empty, as after a save without shares: every recipe
        // gets an equal share, e.g. four recipes get 0.25 each.
        if (ProductionListItemsValue == null || ProductionListItemsValue.Count == 0)
        {
            foreach (var production in AvailableProductions)
            {
                var value = 1f / AvailableProductions.Length;
                ProductionListItemsValue.Add(value);
                ProgressProduction.Add(0);
            }
        }

        if (ProgressProduction == null || ProgressProduction.Count == 0)
        {
            foreach (var production in AvailableProductions)
            {
                ProgressProduction.Add(0);
            }
        }

        // Road connectors of an inner garage are built on every Start, including after loading.
        garageInside = GetComponentInChildren<GarageBuilding>();
        if (garageInside != null && garageInside.RoadConnectors != null)
        {
            foreach (var roadConnector in garageInside.RoadConnectors)
            {
                roadConnector.Build();
            }
        }
        // SelfProduce returns at once unless SelfSufficient is set.
        StartCoroutine(SelfProduce());

        StartCoroutine(CleanWarehouse());
    }

    IEnumerator CleanWarehouse()
    {
        yield break;
    }

    /// <summary>
    /// Waits one physics step, then for each saved id polls every frame until that Staff appears in
    /// LogisticManager and assigns it; an id that never appears halts the assignments after it.
    /// </summary>
    IEnumerator GetStaffAssigned()
    {
        yield return new WaitForFixedUpdate();

        foreach (var id in _saveModel2.AssignedStaff)
        {
            Staff staff = null;

            yield return new WaitUntil(() =>
            {
                staff = LogisticManager.Instance.Staff.FirstOrDefault((item) => { return item.Id == id; });
                return staff != null;
            });

            AssignStaff(staff);
        }
    }

    // Update is called once per frame
    void Update()
    {
        base.Update();
        // Buildings under construction or used as a placement selector skip the tooltip logic.
        if (IsBeingBuilt || IsSelector)
        {
            return;
        }
        if (TooltipAbove != null)
        {
            // The "employee" tooltip shows only while the building accepts staff but has none.
            if (!AssignedStaff.Any() && MaxAssignedStaffCount > 0)
            {
                TooltipAbove.Add("employee");
            }
            else
            {
                TooltipAbove.Remove("employee");
            }
        }
    }

    /// <summary>
    /// Fills free slots with the first idle staff: e.g. max 3, assigned 1, five idle gives two new
    /// assignments; a full building assigns nobody.
    /// </summary>
    public void AutoAssignStaff()
    {
        var staffList = LogisticManager.Instance.Staff.Where((staff) => { return !staff.IsBusy; }).ToList();

        var count = Mathf.Min(MaxAssignedStaffCount - AssignedStaff.Count, staffList.Count);
        for (int i = 0; i < count; i++)
        {
            AssignStaff(staffList[i]);
        }
    }

    /// <summary>
    /// Spawns each vehicle and machine prefab on the first free parking of the inner garage,
    /// replaces the array slot with the instance and marks it external; with no free parking the
    /// slot keeps the prefab.
    /// </summary>
    protected override void BuildCompleted()
    {
        base.BuildCompleted();
        garageInside = GetComponentInChildren<GarageBuilding>();
        if (garageInside == null)
            return;

        for (var i = 0; i < VehicleProduction.Length; i++)
        {
            var parking = garageInside.Parkings.Where(p => !p.IsTaken).FirstOrDefault();
            if (parking == null)
                continue;

            var machine = parking.SpawnMachine(VehicleProduction[i], parking.transform.position, parking.transform.forward);
            VehicleProduction[i] = machine as Vehicle;
            VehicleProduction[i].ExternalMachine = true;
        }

        for (var i = 0; i < MachinesProduction.Length; i++)
        {
            var parking = garageInside.Parkings.Where(p => !p.IsTaken).FirstOrDefault();
            if (parking == null)
                continue;

            var machine = parking.SpawnMachine(MachinesProduction[i], parking.transform.position, parking.transform.forward);
            MachinesProduction[i] = machine;
            if (MachinesProduction[i] != null)
            {
                MachinesProduction[i].ExternalMachine = true;
            }
        }

        garageInside.RemoveRoadConnectorProjector();
    }

    /// <summary>
    /// Ticks every tenth of a game day; the wait in seconds is passed as time, and Produce turns it
    /// into days with TimeManager.TimeInDays. Ticks with no assigned staff are skipped, and the
    /// null staff keeps the output factor at 1.
    /// </summary>
    public IEnumerator SelfProduce()
    {
        if (!SelfSufficient)
        {
            yield break;
        }

        var waitTime = TimeManager.WaitTimeDay * 0.1f;
        WaitForSeconds waitTimeDay = new WaitForSeconds(waitTime);
        while (true)
        {
            yield return waitTimeDay;

            if (!AssignedStaff.Any())
                continue;

            Produce(null, SpeedOfSelfProduction, waitTime);
        }
    }

    /// <summary>
    /// Production by staff is driven by a ProducingCall registered with LogisticManager for that
    /// staff member.
    /// </summary>
    public void Producing(Staff staff)
    {
        LogisticManager.Instance.Register(new ProducingCall(this, staff));
    }

    /// <summary>
    /// 0.75 plus the average of half of each Factory ability level: e.g. levels 0.5 and 1 give
    /// (0.25 + 0.5) / 2 + 0.75 = 1.125; no staff gives 1.
    /// </summary>
    public float StaffFactor
    {
        get
        {
            if (AssignedStaff.Count == 0)
                return 1;

            var value = 0f;
            foreach (var staff in AssignedStaff)
            {
                value += staff.GetAbilityLevel("Factory") * 0.5f;
            }

            value /= AssignedStaff.Count;

            value += 0.75f;

            return value;
        }
    }

    /// <summary>
    /// Output multiplier for one worker: e.g. Factory level 1 gives 0.75 + 0.5 = 1.25.
    /// </summary>
    public float StaffFactorByStaff(Staff staff)
    {
        var value = 0.75f;

        value += staff.GetAbilityLevel("Factory") * 0.5f;

        return value;
    }

    /// <summary>
    /// True when any recipe could finish a batch: stock plus the input already turned into progress
    /// covers ResourceAmountNeeded within 0.01. E.g. need 10, progress 0.4 counts as 4, stock 6
    /// gives 10, so true.
    /// </summary>
    public bool CheckIfStaffCanProduce()
    {
        for (int i = 0; i < ProgressProduction.Count; i++)
        {
            var Production2To = AvailableProductions[i];
            var resourceAmount = StoredResources.Check(Production2To.ResourceNeeded) + Production2To.ResourceAmountNeeded * ProgressProduction[i];

            if(Production2To.ResourceAmountNeeded - resourceAmount < 0.01)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Per recipe, value = days elapsed × share, and input taken = ResourceAmountNeeded × value ×
    /// workersFactor, where workersFactor = 1 / MaxAssignedStaffCount splits the work between
    /// workers. E.g. need 10, share 0.5, one day, two staff slots: value 0.5, take 2.5, and
    /// progress rises by 0.5 × multiplier × training factor × 0.5.
    /// </summary>
    public void Produce(Staff staff, float multiplyProgress = 1, float time = 0)
    {
        var workersFactor = MaxAssignedStaffCount == 0 ? 1 : (1f / MaxAssignedStaffCount);

        for (int i = 0; i < ProgressProduction.Count; i++)
        {
            var Production2To = AvailableProductions[i];
            var value = TimeManager.TimeInDays(time) * ProductionListItemsValue[i];

            var resourceAmountToTake = Production2To.ResourceAmountNeeded * value * workersFactor;
            var resourceAmount = StoredResources.Take(Production2To.ResourceNeeded, resourceAmountToTake);

            // A partial take counts as the full amount; only getting nothing at all stops progress
            // for that recipe.
            if (resourceAmount < resourceAmountToTake && resourceAmount > 0)
                resourceAmount = resourceAmountToTake;

            if (resourceAmount > 0)
            {
                ProgressProduction[i] += value * multiplyProgress * TrainingFactor.ProductionManagmentFactor * workersFactor;
            }
        }

        Progress += TimeManager.TimeInDays(time) * workersFactor;

        for (int i = 0; i < ProgressProduction.Count; i++)
        {
            // A finished batch resets progress to 0, dropping any overshoot, and adds
            // ResourceProducedAmount × the worker's factor to StoredProducts.
            if(ProgressProduction[i] > 0.999f)
            {
                var num = ProgressProduction[i];

                ProgressProduction[i] = 0;
                List<StoredResource> resources = new List<StoredResource>();
                List<float> remainingValue = new List<float>();

                var production = AvailableProductions[i];
                var factor = 1f;
                if(staff != null)
                {
                    factor = StaffFactorByStaff(staff);
                }
                var amount = production.ResourceProducedAmount * factor;
                if (amount != 0)
                {
                    StoredProducts.Add(production.ResourceProduced, amount);

                    LogisticManager.Instance.Produced(production.ResourceProduced, amount);
                }
            }
        }

        // Both stores are walked over copies so emptied or null entries can be removed during the
        // loop.
        foreach (StoredResource storedResource in StoredResources.StoredResourcesList.ToList())
        {
            if (storedResource == null || storedResource.Amount <= 0)
            {
                StoredResources.StoredResourcesList.Remove(storedResource);
            }
        }

        foreach (StoredResource storedProduct in StoredProducts.StoredResourcesList.ToList())
        {
            if (storedProduct == null || storedProduct.Amount <= 0)
            {
                StoredProducts.StoredResourcesList.Remove(storedProduct);
            }
        }
    }

    /// <summary>
    /// Works through the recipes in order and waits for each registered transport before moving to
    /// the next one.
    /// </summary>
    IEnumerator RequestResources(Staff staff)
    {
        for (int i = 0; i < ProductionListItemsValue.Count; i++)
        {
            var CurrentProuctionNew = AvailableProductions[i];

            if (this.TransportingInResourcesCall == null)
            {
                var currentResourceAmount = StoredResources.Amount(CurrentProuctionNew.ResourceNeeded);

                // Per-recipe thresholds: e.g. need 2 per day at share 0.5 with days 7/30/40 gives
                // min 7, target 30 and max 40.
                var minAmountOfRequest = RequestMinDayNumber * CurrentProuctionNew.ResourceAmountNeeded * ProductionListItemsValue[i];
                var maxAmountOfRequest = RequestMaxDayNumber * CurrentProuctionNew.ResourceAmountNeeded * ProductionListItemsValue[i];

                var resourceAmountToDeliver = RequestBaseDayNumber * CurrentProuctionNew.ResourceAmountNeeded * ProductionListItemsValue[i];
                var resourceAmountToDeliverAllByType = 0f;

                var minAmountToDeliverAllByType = 0f;
                var maxAmountToDeliverAllByType = 0f;

                // Recipes sharing the same input add their demand together, and the larger total
                // replaces this recipe's own figures: e.g. two recipes each wanting 30 of grain
                // raise the target to 60.
                for (int j = 0; j < AvailableProductions.Length; j++)
                {
                    if (AvailableProductions[j].ResourceNeeded == CurrentProuctionNew.ResourceNeeded && ProductionListItemsValue.Count > j)
                    {
                        resourceAmountToDeliverAllByType += RequestBaseDayNumber * AvailableProductions[j].ResourceAmountNeeded * ProductionListItemsValue[j];
                        minAmountToDeliverAllByType += RequestMinDayNumber * AvailableProductions[j].ResourceAmountNeeded * ProductionListItemsValue[j];
                        maxAmountToDeliverAllByType += RequestMaxDayNumber * AvailableProductions[j].ResourceAmountNeeded * ProductionListItemsValue[j];
                    }
                }

                if (resourceAmountToDeliver < resourceAmountToDeliverAllByType)
                {
                    resourceAmountToDeliver = resourceAmountToDeliverAllByType;
                }
                if (minAmountOfRequest < minAmountToDeliverAllByType)
                {
                    minAmountOfRequest = minAmountToDeliverAllByType;
                }

                if (maxAmountOfRequest < maxAmountToDeliverAllByType)
                {
                    maxAmountOfRequest = maxAmountToDeliverAllByType;
                }

                // Orders when stock is below the minimum or below one batch; recipes whose share
                // is under 0.01 are skipped, since their share × 100 truncates to 0.
                if (currentResourceAmount < minAmountOfRequest || currentResourceAmount < CurrentProuctionNew.ResourceAmountNeeded)
                {
                    if((int)(ProductionListItemsValue[i] * 100) == 0)
                    {
                        continue;
                    }
                    // Delivery amount is the target minus what is already stored.
                    resourceAmountToDeliver -= currentResourceAmount;

                    var resourceAmountInWarehouses = LogisticManager.Instance.GetResourceAmount(CurrentProuctionNew.ResourceNeeded);
                    // Unless TakeAboveIsInfinity is set, TakeAboveAmount is held back from the
                    // warehouse total; animal inputs fall back to the count of live animals.
                    if (!AvailableProductions[i].TakeAboveIsInfinity)
                    {
                        resourceAmountInWarehouses -= AvailableProductions[i].TakeAboveAmount;
                    }
                    if (resourceAmountInWarehouses <= 0 && CurrentProuctionNew.ResourceNeeded is AnimalAsResource)
                    {
                        resourceAmountInWarehouses = LogisticManager.Instance.GetResourceAnimalsAmount(CurrentProuctionNew.ResourceNeeded, false, true);
                    }

                    if (resourceAmountInWarehouses <= 0)
                    {
                        continue;
                    }

                    // Delivery is capped at what the warehouses hold, unless they hold less than
                    // one whole unit.
                    if (resourceAmountToDeliver > resourceAmountInWarehouses && Mathf.FloorToInt(resourceAmountInWarehouses) != 0)
                    {
                        resourceAmountToDeliver = resourceAmountInWarehouses;
                    }

                    Vehicle vehicle = null;
                    // Uses a matching machine with the vehicle whose tag the machine names; with
                    // no such pair, the first vehicle goes alone.
                    var machine = MachinesProduction.FirstOrDefault((m) => m != null && m.MachineTag == CurrentProuctionNew.ResourceNeeded.TransportMachineTag);
                    if (machine != null)
                        vehicle = VehicleProduction.FirstOrDefault((v) => v.MachineTag == machine.VehicleTag);

                    IsTransporting = true;

                    if (machine != null && vehicle != null)
                    {
                        LogisticManager.Instance.Register(new TransportingInResourcesCall(CurrentProuctionNew.ResourceNeeded, resourceAmountToDeliver, this, staff, vehicle, machine));
                    }
                    else
                    {
                        LogisticManager.Instance.Register(new TransportingInResourcesCall(CurrentProuctionNew.ResourceNeeded, resourceAmountToDeliver, this, staff, VehicleProduction.FirstOrDefault(), null));
                    }

                    yield return new WaitUntil(() => { return IsTransporting == false; });
                }
                else if (currentResourceAmount > maxAmountOfRequest)//транспортировать ненужное в другие склады
                {
                    if(this.TransportingOutResourcesCall == null)
                    {
                        var numberToTransport = currentResourceAmount - resourceAmountToDeliver;

                        // Animal inputs are instead taken from the store and sold one by one at
                        // BasePrice; the loop rounds a fractional count up, e.g. 2.5 sells three.
                        if (CurrentProuctionNew.ResourceNeeded is AnimalAsResource)
                        {
                            Assets.Scripts.AI.Animal asResourceAnimal =
                                GameManager.Animals.Where((item) => 
                                { return item.AsResource == CurrentProuctionNew.ResourceNeeded; }).FirstOrDefault();

                            if(asResourceAnimal == null)
                            {
                                continue;
                            }

                            StoredResources.Take(CurrentProuctionNew.ResourceNeeded, numberToTransport);

                            var price = Balancer.AnimalSellPrice(asResourceAnimal, (int)asResourceAnimal.AgeStage);
                            for (int k=0;k<numberToTransport;k++)
                            {
                                GameManager.Wallet.Sell("ANIMAL." + asResourceAnimal.Name, asResourceAnimal.BasePrice, 1);
                            }
                            continue;
                        }

                        LogisticManager.Instance.Register(new TransportingOutResourcesCall(CurrentProuctionNew.ResourceNeeded
                            , numberToTransport, this, staff, VehicleProduction.FirstOrDefault()));
                        yield return new WaitUntil(() => { return IsTransporting == false; });
                    }
                }
                else
                {
                    IsTransporting = false;
                }
            }
        }
        
        // After every recipe has been handled, waits one second and then clears the flag.
        yield return new WaitForSeconds(1);
        IsTransporting = false;
    }

    /// <summary>
    /// Only the Transporter starts requests; any staff then waits for the flag to clear and leaves
    /// its current building if that is not this one.
    /// </summary>
    public IEnumerator GestResourcesCoroutine(Staff staff)
    {
        if (staff != null && Transporter == staff)
        {
            IsTransporting = true;
            StartCoroutine(RequestResources(staff));
        }

        yield return new WaitUntil(() => { return IsTransporting == false; });

        if (staff.CurrentBuilding != this)
        {
            yield return staff.ExitCurrentBuildingCoroutine(null, false);
        }
        yield return null;
    }

    /// <summary>
    /// Ships products while this staff is the Transporter with energy left and products remain;
    /// stops once stored products fall below the staff's carry capacity, no entry has a whole unit,
    /// or no warehouse accepts the resource.
    /// </summary>
    public IEnumerator TransportProducedCoroutine(Staff staff)
    {
        bool wasTransporter = false;
        while (Transporter == staff && this.gameObject != null && StoredProducts != null && StoredProducts.HasAny && staff != null && staff.HasEnergy)
        {
            if (StoredProducts.StoredCapacity < staff.StoredResources.Capacity)
            {
                break;
            }

            var storedProduction = StoredProducts.StoredResourcesList.Where((s) => Mathf.FloorToInt(s.Amount) > 0).FirstOrDefault();

            if (storedProduction != null)
            {
                if (TransportingOutResourcesCall.GetWarehouse(storedProduction.Resource, this) == null)
                {
                    break;
                }

                IsTransporting = true;
                // Each call ships the whole amount of the first entry with at least one whole
                // unit.
                LogisticManager.Instance.Register(new TransportingOutResourcesCall(storedProduction.Resource, storedProduction.Amount, this, staff, VehicleProduction.FirstOrDefault()));
                yield return new WaitUntil(() => { return IsTransporting == false; });

                if (TransportingOutResourcesCall.GetWarehouse(storedProduction.Resource, this) == null)
                {
                    break;
                }
                if(StoredProducts.StoredCapacity < staff.StoredResources.Capacity)
                {
                    break;
                }
            }
            else
                break;
        }

        if (staff.CurrentBuilding != this)
        {
            yield return staff.ExitCurrentBuildingCoroutine(null, false);
        }
        yield return null;
    }

    public Vector3 GetPosition()
    {
        return this.gameObject.transform.position;
    }

    /// <summary>
    /// For each assigned staff, any producing or transport call of theirs is interrupted and they
    /// are sent home, before the spawned vehicles and machines are destroyed and the base teardown
    /// runs.
    /// </summary>
    public override void Destroy()
    {
        foreach (Staff staff in AssignedStaff)
        {
            ProducingCall producing = LogisticManager.Instance.Calls.Where((item) => item is ProducingCall).Cast<ProducingCall>().Where((s) => s.GetAssignedStaff() == staff).FirstOrDefault();
            if (producing != null)
            {
                producing.Interrupt();
                staff.BreakCoroutines(true);
                staff.Home.MoveStaffToHouse(staff);
            }

            TransportingInResourcesCall transportingIn = LogisticManager.Instance.Calls.Where((item) => item is TransportingInResourcesCall).Cast<TransportingInResourcesCall>().Where((s) => s.Staff == staff).FirstOrDefault();
            if (transportingIn != null)
            {
                transportingIn.Interrupt();
                staff.ExitMachine();
                staff.BreakCoroutines(true);
                staff.Home.MoveStaffToHouse(staff);
            }

            TransportingOutResourcesCall transportingOut = LogisticManager.Instance.Calls.Where((item) => item is TransportingOutResourcesCall).Cast<TransportingOutResourcesCall>().Where((s) => s.Staff == staff).FirstOrDefault();
            if (transportingOut != null)
            {
                transportingOut.Interrupt();
                staff.ExitMachine();
                staff.BreakCoroutines(true);
                staff.Home.MoveStaffToHouse(staff);
            }
        }

        foreach (var vehicle in VehicleProduction)
        {
            Destroy(vehicle.gameObject);
        }
        foreach (var machine in MachinesProduction)
        {
            if (machine != null)
                Destroy(machine.gameObject);
        }

        base.Destroy();
    }
    /// <summary>
    /// Loads the FactoryModal prefab from Resources and parents it under the UI modal container,
    /// unless a modal is already open.
    /// </summary>
    public override void ShowModal()
    {
        if (ModalActive)
        {
            return;
        }

        ProductionBuildingModal modal = Instantiate(Resources.Load<ProductionBuildingModal>("HUD/FactoryModal"));
        modal.transform.SetParent(GameManager.UIModelView.Modals);
        modal.Show(this);
    }

    /// <summary>
    /// Per-recipe arrays follow AvailableProductions order, matching the index-based restore in
    /// Start; empty arrays are left unset, so Start skips them.
    /// </summary>
    public SerializableModel GetModel()
    {
        ProductionBuildingSerializableModel model =
            new ProductionBuildingSerializableModel(base.GetModel() as BuildingSerializableModel);

        var storedResourcesList = StoredResources.StoredResourcesList.Where((s) => s != null);
        model.StoredResources = new StoredResources.Model(StoredResources);
        model.StoredProducts = new StoredResources.Model(StoredProducts);
        model.AssignedStaff = this.AssignedStaff.Select((item) => { return item.Id; }).ToArray();
        model.ProductionListItemsValue = ProductionListItemsValue.ToArray();
        model.ProgressProduction = ProgressProduction.ToArray();

        var ProductionTakeAboveInfinity = AvailableProductions.Select((item) => { return item.TakeAboveIsInfinity; }).ToArray();
        if (ProductionTakeAboveInfinity != null && ProductionTakeAboveInfinity.Count() > 0)
            model.ProductionTakeAboveInfinity = ProductionTakeAboveInfinity;
        var ProductionTakeAboveAmount = AvailableProductions.Select((item) => { return item.TakeAboveAmount; }).ToArray();
        if (ProductionTakeAboveAmount != null && ProductionTakeAboveAmount.Count() > 0)
            model.ProductionTakeAboveAmount = ProductionTakeAboveAmount;
        var ProductionIsOnRes = AvailableProductions.Select((item) => { return item.isOnRes; }).ToArray();
        if (ProductionIsOnRes != null && ProductionIsOnRes.Count() > 0)
            model.ProductionIsOnRes = ProductionIsOnRes;

        return model;
    }

    /// <summary>
    /// Only keeps the model, which Start applies later, so it has to run before Start; a model of
    /// another type casts to null and Start takes the default path.
    /// </summary>
    public override void LoadModel(SerializableModel model)
    {
        ProductionBuildingSerializableModel productionBuildingModel =
            model as ProductionBuildingSerializableModel;

        _saveModel2 = productionBuildingModel;
        base.LoadModel(productionBuildingModel);
    }
}
