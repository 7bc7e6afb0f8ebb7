/*
 * Keeps the farm's registered buildings, fields, machines, staff and work calls, and answers
 * queries and trade requests against them. Other components register and unregister themselves
 * here. Update and LateUpdate drive fields and staff through their NoMBUpdate methods. LateUpdate
 * also rebuilds per-resource totals of stored stock and of cargo on delivery vehicles, which
 * GetWarehouseAmount and GetDeliveringAmount read. A call runs when registered or after a delay,
 * and a coroutine retries every unexecuted call every five seconds. Buying and selling choose
 * warehouses and create or extend DeliveringResourcesCall objects, while the nested Model saves
 * calls, trade settings and history dictionaries for LoadModel to restore.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Assets.Scripts;
using Assets.Scripts.Buildings;
using Assets.Scripts.Contracts;
using I2.Loc;
using Pathfinding;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = System.Object;

// ReSharper disable RedundantExtendsListEntry
// ReSharper disable InconsistentNaming

public class LogisticManager : MonoBehaviour
{
    #region Properties

    /// <summary>
    /// Singleton reference set in Awake and cleared in OnDestroy. Several methods below read their
    /// own state through it (Instance.Calls) instead of through this.
    /// </summary>
    public static LogisticManager Instance;

    /// <summary>
    /// Raised only by Register(Staff). Unregistering staff does not raise it.
    /// </summary>
    public Action OnStaffChanged;

    /// <summary>
    /// Raised only by Register(Machine). Unregistering a machine does not raise it.
    /// </summary>
    public Action OnMachinesChanged;

    public string FarmName;

    public int CashOnStart;

    public List<Building> Buildings { get; private set; }

    /// <summary>
    /// Filters with Unity's overloaded null comparison, so entries whose objects were destroyed but
    /// never unregistered are left out. The result is a new list on each read.
    /// </summary>
    public List<Building> GetBuildings => Buildings.Where(item => item != null).ToList();

    public List<Field> Fields { get; private set; }

    public List<Machine> Machines { get; private set; }

    public List<Staff> Staff { get; private set; }
    /// <summary>
    /// These are updated every frame and re-pathed like Staff, but adding them does not raise
    /// OnStaffChanged and UnregisterAll does not clear them.
    /// </summary>
    private List<Staff> StaffExternal; //за пределами navmeshagent и tractor

    /// <summary>
    /// History of produced amounts keyed by resource DisplayName. BoughtResources uses the same
    /// key, while AnimalsBorn is keyed by animal Name. Each value accumulates added amounts and
    /// exposes their Sum.
    /// </summary>
    public Dictionary<string, HistoryListSaveData> ProducedResources { get; private set; }

    public Dictionary<string, HistoryListSaveData> BoughtResources { get; private set; }

    public Dictionary<string, HistoryListSaveData> AnimalsBorn { get; private set; }

    /// <summary>
    /// Same list instance as _calls, not a copy, so callers that modify it change the active call
    /// set.
    /// </summary>
    public List<Call> Calls => _calls;

    /// <summary>
    /// External animals whose paths are recalculated in RefreshStaffPaths.
    /// </summary>
    public List<ExternalAnimal> Animals = new List<ExternalAnimal>();

    #endregion Properties

    #region Members

    /// <summary>
    /// Active calls. Executed calls stay here until Unregister(Call) or UnregisterAll removes them,
    /// and InnerUpdate retries the ones not yet executed.
    /// </summary>
    public List<Call> _calls = new List<Call>();
    /// <summary>
    /// Calls waiting inside ExecuteDelayed. They move to _calls when their delay ends, and Model
    /// saves them together with _calls.
    /// </summary>
    private List<Call> _delayedCalls = new List<Call>();

    #endregion Members

    #region Unity

    /// <summary>
    /// Per-resource autotrade settings. SetTradeResource() fills it, GetAutotradeAmount reads it,
    /// and Model saves it by resource name.
    /// </summary>
    public System.Collections.Generic.List<TradeResourcesStruct> TradeResourcesS;
    private int newField;

    /// <summary>
    /// Returns false as soon as any other call lists the id in its UsedObjects. The call passed as
    /// current is skipped, so a call can check objects it already holds. With current null, every
    /// call counts. Example: if calls A and B both list a machine id, asking for A returns false
    /// because of B.
    /// </summary>
    public bool IsObjectFreeForCall(Guid id, Call current)
    {
        foreach (Call call in Calls)
        {
            if (call != current && call.UsedObjects != null && call.UsedObjects.Contains(id))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Creates every collection before anything can register, because the Register and Unregister
    /// methods use these lists without null checks.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        ProducedResources = new Dictionary<string, HistoryListSaveData>();
        BoughtResources = new Dictionary<string, HistoryListSaveData>();
        AnimalsBorn = new Dictionary<string, HistoryListSaveData>();


        Buildings = new List<Building>();
        Fields = new List<Field>();
        Machines = new List<Machine>();
        Staff = new List<Staff>();
        StaffExternal = new List<Staff>();
        TradeResourcesS = new List<TradeResourcesStruct>();
    }


    /// <summary>
    /// Starts the endless retry loop that re-executes pending calls.
    /// </summary>
    private void Start()
    {
        StartCoroutine(InnerUpdate());
    }

    /// <summary>
    /// Per-resource totals keyed by DisplayName. They are rebuilt at the end of each frame in
    /// LateUpdate, so reads during a frame see the previous frame's values.
    /// </summary>
    System.Collections.Generic.Dictionary<string, float> WarehouseAmounts;
    System.Collections.Generic.Dictionary<string, float> DeliveringAmounts;

    public int DifficultyLevel = 1;

    /// <summary>
    /// Each delivery created by Buy or Sell adds 20 seconds, and Update lowers it by real frame
    /// time down to 0. Example: three purchases in one frame receive offsets 0, 20 and 40.
    /// </summary>
    private float deliveryTimeOffset; // Time offset that is added for multiple deliveries

    /// <summary>
    /// Decays the delivery offset and clamps it at zero, then ticks fields, staff and their meshes.
    /// Those objects rely on these calls rather than on their own Unity Update.
    /// </summary>
    private void Update()
    {
        deliveryTimeOffset -= Time.deltaTime;

        if (deliveryTimeOffset < 0)
        {
            deliveryTimeOffset = 0;
        }

        for (var i = 0; i < Fields.Count; i++)
        {
            Fields[i].NoMBUpdate();
        }

        for (var i = 0; i < Staff.Count; i++)
        {
            Staff[i].NoMBUpdate();
            Staff[i].StaffMesh.NoMBUpdate();
        }

        for (int i = 0; i < StaffExternal.Count; i++)
        {
            StaffExternal[i].NoMBUpdate();
            StaffExternal[i].StaffMesh.NoMBUpdate();
        }
    }

    /// <summary>
    /// Runs mesh late updates first, then recomputes the cached stock and delivery totals from
    /// scratch.
    /// </summary>
    private void LateUpdate()
    {
        for (var i = 0; i < Staff.Count; i++)
        {
            Staff[i].StaffMesh.NoMBLateUpdate();
        }

        for (int i = 0; i < StaffExternal.Count; i++)
        {
            StaffExternal[i].StaffMesh.NoMBLateUpdate();
        }


        // The dictionaries are created lazily on first use.
        if (WarehouseAmounts == null) WarehouseAmounts = new Dictionary<string, float>();
        if (DeliveringAmounts == null) DeliveringAmounts = new Dictionary<string, float>();


        // Clearing first means a resource that has disappeared everywhere drops out instead of
        // keeping a stale total.
        WarehouseAmounts.Clear();
        DeliveringAmounts.Clear();
        // Sums every warehouse entry by DisplayName, so entries with different expiry dates merge.
        // Example: 30 and 20 units of the same resource in two warehouses give 50.
        List<WarehouseBuilding> warehouses = GetAllBuildings<WarehouseBuilding>();
        for (int i = 0; i < warehouses.Count; i++)
        {
            WarehouseBuilding warehouse = warehouses[i];
            for (int j = 0; j < warehouse.StoredResources.StoredResourcesList.Count; j++)
            {
                StoredResource sResource = warehouse.StoredResources.StoredResourcesList[j];
                if (!WarehouseAmounts.ContainsKey(sResource.Resource.DisplayName))
                {
                    WarehouseAmounts.Add(sResource.Resource.DisplayName, sResource.Amount);
                }
                else
                {
                    WarehouseAmounts[sResource.Resource.DisplayName] += sResource.Amount;
                }
            }
        }

        // Only AnimalAsResource entries in animal buildings are counted, so penned animals appear
        // as stock while other contents of those buildings do not.
        List<AnimalsBuilding> animalsBuildings = GetAllBuildings<AnimalsBuilding>();
        for (int i = 0; i < animalsBuildings.Count; i++)
        {
            AnimalsBuilding animalsBuilding = animalsBuildings[i];
            for (int j = 0; j < animalsBuilding.StoredResources.StoredResourcesList.Count; j++)
            {
                StoredResource sResource = animalsBuilding.StoredResources.StoredResourcesList[j];
                if (!(sResource.Resource is AnimalAsResource))
                {
                    continue;
                }
                if (!WarehouseAmounts.ContainsKey(sResource.Resource.DisplayName))
                {
                    WarehouseAmounts.Add(sResource.Resource.DisplayName, sResource.Amount);
                }
                else
                {
                    WarehouseAmounts[sResource.Resource.DisplayName] += sResource.Amount;
                }
            }
        }

        // Cargo of delivery calls that have not yet delivered. This covers both buying and selling
        // trips, because GetAllDeliveredResources does not check the direction.
        List<StoredResource> deliveredResources = GetAllDeliveredResources();
        if (deliveredResources != null && deliveredResources.Count > 0)
        {
            for (int i = 0; i < deliveredResources.Count; i++)
            {
                StoredResource sResource = deliveredResources[i];
                if (!DeliveringAmounts.ContainsKey(sResource.Resource.DisplayName))
                {
                    DeliveringAmounts.Add(sResource.Resource.DisplayName, sResource.Amount);
                }
                else
                {
                    DeliveringAmounts[sResource.Resource.DisplayName] += sResource.Amount;
                }
            }
        }
    }

    /// <summary>
    /// Returns 0 before the first LateUpdate and for any name with no stock.
    /// </summary>
    public float GetWarehouseAmount(string res)
    {
        if (WarehouseAmounts == null || !WarehouseAmounts.ContainsKey(res)) return 0;
        return WarehouseAmounts[res];
    }

    public float GetDeliveringAmount(string res)
    {
        if (DeliveringAmounts == null || !DeliveringAmounts.ContainsKey(res)) return 0;
        return DeliveringAmounts[res];
    }

    /// <summary>
    /// Every 5 seconds, executes each registered call not yet executed. ToList snapshots the list,
    /// so Execute can add or remove calls without breaking the iteration. The loop runs for the
    /// lifetime of this component.
    /// </summary>
    private IEnumerator InnerUpdate()
    {
        while (true)
        {
            _calls.Where(item => !item.IsExecuted).ToList().ForEach(item => { item.Execute(); });
            yield return new WaitForSeconds(5);
        }

        // ReSharper disable once IteratorNeverReturns
    }

    /// <summary>
    /// A delay of -1 waits until the end of the current frame, and any other value waits that many
    /// scaled seconds. Afterwards the call moves from the delayed list to the active list and runs
    /// unless it was already executed.
    /// </summary>
    private IEnumerator ExecuteDelayed(Call call, int delay = -1)
    {
        if (delay == -1)
        {
            yield return new WaitForEndOfFrame();
        }
        else
        {
            yield return new WaitForSeconds(delay);
        }
        _delayedCalls.Remove(call);
        _calls.Add(call);
        if (!call.IsExecuted)
        {
            call.Execute();
        }
    }
    #endregion Unity


    #region Public methods

    /// <summary>
    /// Tree buildings are never tracked, and adding the same building twice is ignored.
    /// </summary>
    public void Register(Building building)
    {
        if (building is TreeBuilding)
        {
            return;
        }

        if (Buildings.Contains(building))
        {
            return;
        }

        Buildings.Add(building);
    }

    /// <summary>
    /// Fields are not checked for duplicates, so registering a field twice lists it twice.
    /// </summary>
    public void Register(Field field)
    {
        Fields.Add(field);
    }

    public void Register(Machine machine)
    {
        Machines.Add(machine);
        if (OnMachinesChanged != null) OnMachinesChanged();
    }

    public void Register(Staff staff)
    {
        Staff.Add(staff);
        if (OnStaffChanged != null) OnStaffChanged();
    }

    public void RegisterExternal(Staff staff)
    {
        StaffExternal.Add(staff);
    }

    /// <summary>
    /// Returns null for a null call. A non-zero delay parks the call in _delayedCalls and hands it
    /// to ExecuteDelayed. With zero delay, an unexecuted call is added and executed at once, but a
    /// call that is already executed is neither stored nor run, although it is still returned.
    /// </summary>
    public T Register<T>(T call, int delay = 0) where T : Call
    {
        if (call == null)
        {
            return null;
        }

        // A FeedingCall equal to one already registered is only logged. Registration continues
        // anyway.
        if (call is FeedingCall && Calls.Where(item => item is FeedingCall).Any(item => item as FeedingCall == call as FeedingCall))
        {
            Debug.LogFormat("Call {0} already registered", call);
        }

        if (delay != 0)
        {
            _delayedCalls.Add(call);
            StartCoroutine(ExecuteDelayed(call, delay));
        }
        else if (!call.IsExecuted)
        {
            _calls.Add(call);
            call.Execute();
        }

        return call;
    }

    /// <summary>
    /// Clears machines, fields, buildings, staff and active calls. External staff, delayed calls,
    /// animals, trade settings and histories are kept.
    /// </summary>
    public void UnregisterAll()
    {
        Machines.Clear();
        Fields.Clear();
        Buildings.Clear();
        Staff.Clear();
        _calls.Clear();
    }

    /// <summary>
    /// Removes the call without interrupting it.
    /// </summary>
    public void Unregister(Call call)
    {
        _calls.Remove(call);
    }

    /// <summary>
    /// Removing a field also interrupts every call whose listener object is that field.
    /// </summary>
    public void Unregister(Field field)
    {
        Fields.Remove(field);

        foreach (Call call in Calls)
        {
            if (call != null && call.ListenerObject != null && call.ListenerObject.GetMonoBehaviour() == field)
            {
                call.Interrupt();
            }
        }
    }

    public void Unregister(Staff staff)
    {
        Staff.Remove(staff);
    }

    public void UnregisterExternal(Staff staff)
    {
        StaffExternal.Remove(staff);
    }

    /// <summary>
    /// Removing a building also interrupts each BuildingCall aimed at it.
    /// </summary>
    public void Unregister(Building building)
    {
        Buildings.Remove(building);

        foreach (Call call in Calls)
        {
            BuildingCall buildingCall = call as BuildingCall;
            if (buildingCall != null && buildingCall.Building == building)
            {
                buildingCall.Interrupt();
            }
        }
    }

    public void Unregister(Machine machine)
    {
        Machines.Remove(machine);
    }

    /// <summary>
    /// Only staff that are moving, moving by vehicle, or waiting for a path recalculate. External
    /// staff, animals and buildings are all refreshed unconditionally.
    /// </summary>
    public void RefreshStaffPaths()
    {
        var movingStaff = Staff.Where(s => s.IsPathMoving || s.IsVehiclePathMoving || s.IsWaitingForPath);
        foreach (var staff in movingStaff)
        {
            staff.RecalulateCurrentPath();
        }

        // Unity's null comparison matches destroyed objects, so this drops them before their
        // methods are called.
        StaffExternal.RemoveAll(item => item == null);
        foreach (Staff staff in StaffExternal)
        {
            staff.RecalulateCurrentPath();
        }

        foreach (ExternalAnimal animal in Animals)
        {
            animal.Recalculate();
        }

        foreach (Building building in Buildings)
        {
            building.CheckPath();
        }
    }

    /// <summary>
    /// Returns null for a null resource or when there are no warehouses. Warehouses without room
    /// for amountRes (when checkCapacity is set) or of the wrong storage type are skipped. Distance
    /// is measured on the XZ plane from the first entrance's road point, or from the transform when
    /// there is none. The strict comparison keeps the earlier warehouse on ties.
    /// </summary>
    public WarehouseBuilding GetClosestWarehouseForResource(Resource resource, Vector3 closestPosition, bool checkCapacity = true,
        float amountRes = 0)
    {
        if (resource == null)
        {
            return null;
        }

        List<WarehouseBuilding> warehouses = GetAllBuildings<WarehouseBuilding>();

        if (warehouses == null || warehouses.Count == 0)
        {
            return null;
        }

        WarehouseBuilding closestWarehouse = null;
        float closestDistance = float.MaxValue;

        for (int i = 0; i < warehouses.Count; i++)
        {
            WarehouseBuilding warehouse = warehouses[i];

            if (checkCapacity && !warehouse.HasStorageCapability(amountRes))
            {
                continue;
            }

            if (!warehouse.Type.Contains(resource.StorageType))
            {
                continue;
            }

            Vector3 map = warehouse.Entrances?.Length > 0 && warehouse.Entrances[0].RoadConnector != null
                ? warehouse.Entrances[0].RoadConnector.RoadPoint
                : warehouse.transform.position;

            float distance = Extensions.XZDistance(map, closestPosition);

            if (distance < closestDistance)
            {
                closestDistance = distance;
                closestWarehouse = warehouse;
            }
        }

        return closestWarehouse;
    }

    /// <summary>
    /// Keeps warehouses that hold the resource in an amount strictly greater than
    /// minimalResourceAmount. A warehouse is excluded if its list contains an entry equal (==) to
    /// sResource itself. With the default of 0, any positive amount qualifies.
    /// </summary>
    public List<WarehouseBuilding> GetAllWarehousesWithResource(StoredResource sResource, float minimalResourceAmount = 0)
    {
        List<WarehouseBuilding> all = GetAllBuildings<WarehouseBuilding>();
        if (all.Count == 0) return all;
        return all.Where(item =>
        {
            if (item.StoredResources==null || !item.StoredResources.HasResource(sResource.Resource)) return false;
            if (item.StoredResources.StoredResourcesList.Where(sResItem => sResItem != null && sResItem == sResource).Any()) return false;
            return item.StoredResources.Amount(sResource.Resource) > minimalResourceAmount;
        }).ToList();
    }

    /// <summary>
    /// Picks the closest registered building of type T by XZ distance, or null if there is none.
    /// </summary>
    public T GetClosestBuilding<T>(Vector3 position) where T : Building
    {
        var buildings = Buildings.Where(building=>building is T).Select(building => building as T).ToList();

        return GetClosestObject(buildings, position);
    }

    /// <summary>
    /// The lowercased building name is compared with name exactly as passed, so only a lowercase
    /// name can match.
    /// </summary>
    public Building GetClosestBuilding(string name, Vector3 position)
    {
        List<Building> buildings = Buildings.Where(building => building.Name.ToLower() == name).ToList();

        return GetClosestObject(buildings, position);
    }

    /// <summary>
    /// A null minimum requires an amount above 0, and a given minimum requires at least that
    /// amount. Unlike the other lookups, this ranks by full 3D distance between transforms.
    /// </summary>
    private WarehouseBuilding GetClosestWarehouse(Vector3 position, SeedResource resource, float? minimalResourceAmount = null)
    {
        List<WarehouseBuilding> warehouses = GetAllBuildings<WarehouseBuilding>();

        if (warehouses == null || warehouses.Count == 0)
        {
            return null;
        }

        warehouses = warehouses.Where(item =>
        {
            if (item.StoredResources == null || !item.StoredResources.HasResource(resource)) return false;
            StoredResource res = item.StoredResources.Get(resource);
            return minimalResourceAmount != null ? res.Amount >= minimalResourceAmount.Value : res.Amount > 0;
        }).ToList();

        return warehouses.OrderBy(item => Vector3.Distance(position, item.transform.position)).FirstOrDefault();
    }

    /// <summary>
    /// All or nothing: returns null if any listed type has no machine. A type listed twice gets the
    /// same closest machine twice.
    /// </summary>
    public List<Machine> GetClosestMachines(List<MachineType> machinesTypes, Vector3 position)
    {
        var closestMachines = new List<Machine>();

        for (int i = 0; i < machinesTypes.Count; i++)
        {
            var machines = Machines.Where(machine => machine.Type == machinesTypes[i]).ToList();
            Machine closest = GetClosestObject(machines, position);

            if (closest == null)
            {
                return null;
            }

            closestMachines.Add(closest);
        }

        return closestMachines;
    }

    /// <summary>
    /// Matches each prefab by MachineTag through GetClosestMachine. As above, one unmatched prefab
    /// makes the whole result null.
    /// </summary>
    public List<Machine> GetClosestMachines(List<Machine> machinesPrefabs, Vector3 position)
    {
        var closestMachines = new List<Machine>();

        for (int i = 0; i < machinesPrefabs.Count; i++)
        {
            Machine closest = GetClosestMachine(machinesPrefabs[i], position);

            if (closest == null)
            {
                return null;
            }

            closestMachines.Add(closest);
        }

        return closestMachines;
    }

    public Machine GetClosestMachine(Machine machinePrefab, Vector3 position)
    {
        List<Machine> sameTagMachines =
            Machines.Where(machines => machines.MachineTag == machinePrefab.MachineTag).ToList();

        return GetClosestObject(sameTagMachines, position);
    }

    /// <summary>
    /// Returns the registered buildings that are of type T, in registration order. The result is a
    /// new list, empty when none match.
    /// </summary>
    public List<T> GetAllBuildings<T>() where T: Building
    {
        var buildings = new List<T>();
        for (int i = 0; i < Buildings.Count; i++)
        {
            T t = Buildings[i] as T;

            if (t != null)
            {
                buildings.Add(t);
            }
        }

        return buildings;
    }

    /// <summary>
    /// Cycles to the next building. It first picks the same-Name building with the smallest Counter
    /// above this one's. Failing that, it takes the next building of the same BuildingType after
    /// this one in list order, then wraps to the start. It never returns the building itself, so a
    /// lone building of its type gives null. Example: counters 1, 2, 3 with the same name move 2 to
    /// 3.
    /// </summary>
    public Building GetNextBuilding(Building building)
    {
        int counter = building.Counter;

        Building next = null;

        int indexOf = 0;
        for (int i = 0; i < Buildings.Count; i++)
        {
            if (Buildings[i] == building)
            {
                indexOf = i;
                break;
            }
        }

        for (int i = 0; i < Buildings.Count; i++)
        {
            if (Buildings[i].Name == building.Name && Buildings[i].Counter > counter)
            {
                if (next == null || next.Counter > Buildings[i].Counter)
                {
                    next = Buildings[i];
                }
            }
        }

        if (next != null)
        {
            return next;
        }

        for (int i = indexOf + 1; i < Buildings.Count; i++)
        {
            if (Buildings[i].BuildingType == building.BuildingType)
            {
                return Buildings[i];
            }
        }

        for (int i = 0; i < Buildings.Count && i < indexOf; i++)
        {
            if (Buildings[i].BuildingType == building.BuildingType)
            {
                return Buildings[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the field after this one, wrapping to the first. A single field returns itself. A
    /// field missing from the list is treated as index 0, so the second field is returned.
    /// </summary>
    public Field GetNextField(Field field)
    {
        if (Fields.Count == 0)
        {
            return null;
        }

        int indexOf = 0;
        for (int i = 0; i < Fields.Count; i++)
        {
            if (Fields[i] == field)
            {
                indexOf = i;
                break;
            }
        }

        if (indexOf + 1 < Fields.Count)
        {
            return Fields[indexOf + 1];
        }
        else
        {
            return Fields[0];
        }
    }

    /// <summary>
    /// Returns null for a null or empty list. The distance is on the XZ plane. Because only a
    /// strictly larger distance is skipped, the last of several equally distant objects wins.
    /// </summary>
    public T GetClosestObject<T>(List<T> objects, Vector3 position) where T : MonoBehaviour
    {
        if (objects == null || objects.Count == 0)
        {
            return null;
        }

        T closestObject = objects[0];
        float minDistance = Extensions.XZDistance(closestObject.transform.position, position);

        for (int i = 1; i < objects.Count; i++)
        {
            float iDistance = Extensions.XZDistance(objects[i].transform.position, position);
            if (iDistance > minDistance)
            {
                continue;
            }

            closestObject = objects[i];
            minDistance = iDistance;
        }

        return closestObject;
    }

    /// <summary>
    /// Reads the totals cached in LateUpdate, so it includes penned animals and can lag by one
    /// frame.
    /// </summary>
    public float GetResourceAmount(Resource resource, bool includeDelivering = true)
    {
        float amount = GetWarehouseAmount(resource.DisplayName);

        if (includeDelivering)
        {
            amount += GetDeliveringAmount(resource.DisplayName);
        }

        return amount;
    }

    /// <summary>
    /// Counts each animal building's stock of the resource, minus the amount that must stay
    /// (TakeAboveAmount) unless that limit is infinite, floored at zero per building. Example: 12
    /// stored with 5 to keep gives 7, while 3 stored gives 0.
    /// </summary>
    public float GetResourceAnimalsAmount(Resource resource, bool includeDelivering = true, bool includeTakeAboveCheck = true)
    {
        List<AnimalsBuilding> animalsBuildings = GetAllBuildings<AnimalsBuilding>();

        float amount = 0;

        foreach (AnimalsBuilding animalsBuilding in animalsBuildings)
        {
            float roomFull = animalsBuilding.StoredResources.Amount(resource);
            if (includeTakeAboveCheck && !animalsBuilding.TakeAboveIsInfinity)
            {
                roomFull = Mathf.Max(0, roomFull - animalsBuilding.TakeAboveAmount);
            }
            amount += roomFull;
        }

        return amount;
    }

    /// <summary>
    /// Computed live from warehouses, unlike the cached GetResourceAmount, and it excludes animal
    /// buildings and deliveries.
    /// </summary>
    public float GetResourceAmountInWarehouse(Resource resource)
    {
        List<WarehouseBuilding> warehouses = GetAllBuildings<WarehouseBuilding>();

        float amount = 0;

        foreach (WarehouseBuilding warehouse in warehouses)
        {
            amount += warehouse.StoredResources.Amount(resource);
        }

        return amount;
    }

    /// <summary>
    /// Matches entries by DisplayName and sums all of them, so every expiry batch of the resource
    /// counts.
    /// </summary>
    public float GetResourceAmountInWarehouse(StoredResource sResource)
    {
        List<WarehouseBuilding> warehouses = GetAllBuildings<WarehouseBuilding>();

        float amount = 0;

        foreach (WarehouseBuilding warehouse in warehouses)
        {
            float stored = warehouse.StoredResources.StoredResourcesList
                .Where(sResItem => sResItem != null && sResItem.Resource.DisplayName == sResource.Resource.DisplayName).Sum(sResItem => sResItem.Amount);
            amount += stored;
        }

        return amount;
    }

    /// <summary>
    /// Sums the resource carried by every delivery call that has a vehicle. Calls already delivered
    /// and both buying and selling trips are included, unlike GetAllDeliveredResources.
    /// </summary>
    public float GetResourceAmountInDeliver(Resource resource)
    {
        float amount = 0;

        List<DeliveringResourcesCall> deliveringResourcesCalls =
            Instance.Calls.Where(c => c is DeliveringResourcesCall).Cast<DeliveringResourcesCall>().Where(item => item.Vehicle != null).ToList();
        if (deliveringResourcesCalls != null && deliveringResourcesCalls.Count > 0)
        {
            foreach (DeliveringResourcesCall call in deliveringResourcesCalls)
            {
                if (call.Vehicle.StoredResources == null)
                {
                    continue;
                }
                StoredResource sRes = call.Vehicle.StoredResources.Get(resource);
                if (sRes != null)
                {
                    amount += sRes.Amount;
                }
            }
        }

        return amount;
    }

    /// <summary>
    /// After loading, a broken machine that is not parked and is not listed by any call's
    /// UsedObjects is sent to parking.
    /// </summary>
    public void FixObjectsAfterLoad()
    {
        foreach (Machine machine in Machines)
        {
            if (machine.IsParked || !machine.IsBroken)
            {
                continue;
            }

            bool hasActiveCall = Instance.Calls.Where(item => item.UsedObjects != null && item.UsedObjects.Contains(machine.Id)).Any();

            if (!hasActiveCall)
            {
                machine.PutMachineToParking();
            }
        }
    }

    /// <summary>
    /// Flattens all warehouse entries without merging, so one resource can appear several times.
    /// </summary>
    public List<StoredResource> GetAllResources()
    {
        List<WarehouseBuilding> warehouses = GetAllBuildings<WarehouseBuilding>();

        return warehouses.SelectMany(item => item.StoredResources.StoredResourcesList).ToList();
    }

    /// <summary>
    /// Collects cargo entries from delivery calls that are not yet delivered and have a vehicle
    /// with storage. The vehicles' own entries are added, not copies.
    /// </summary>
    public List<StoredResource> GetAllDeliveredResources()
    {
        List<StoredResource> allResources = new List<StoredResource>();

        for (int i = 0; i < Calls.Count; i++)
        {
            var call = Calls[i] as DeliveringResourcesCall;

            if (call == null)
            {
                continue;
            }

            if (call.IsDelivered || call.Vehicle == null || call.Vehicle.StoredResources == null)
            {
                continue;
            }

            allResources.AddRange(call.Vehicle.StoredResources.StoredResourcesList);
        }

        return allResources;
    }

    /// <summary>
    /// Merges entries that have the same Resource and ExpireDateWithOffset into new StoredResource
    /// objects, so adding up amounts does not touch warehouse stock. Example: 10 and 5 units with
    /// equal expiry in two warehouses give one entry of 15.
    /// </summary>
    public List<StoredResource> GetWarehouseResources(bool group = true)
        {
            var warehouses = GetAllBuildings<WarehouseBuilding>();
            var res = new List<StoredResource>();

            foreach (var w in warehouses)
            {
                foreach (var d in w.StoredResources.StoredResourcesList)
                {
                   
                        if (d == null)
                        {
                            continue;
                        }
                        var exist = false;
                        
                        foreach (var r in res)
                        {
                            if (r == null)
                            {
                                continue;
                            }

                            if (r.Resource == d.Resource && r.ExpireDateWithOffset == d.ExpireDateWithOffset)
                            {
                                r.Amount += d.Amount;
                                exist = true;
                                break;
                            }
                        }

                        if (!exist)
                        {
                            res.Add(new StoredResource(d.Resource, d.Amount, d.ExpireDate));
                        }
                    
                }
            }

            return res;
        }
    /// <summary>
    /// Maps each production building that needs any listed resource to the needed resource of its
    /// first matching production.
    /// </summary>
    public Dictionary<ProductionBuilding, Resource> GetProductionBuildingsByResourcesNeeded(List<Resource> resourcesNeeded)
    {
        var buildings = new Dictionary<ProductionBuilding, Resource>();
        var production = GetAllBuildings<ProductionBuilding>();

        if (production == null || production.Count == 0)
        {
            return buildings;
        }

        var productionBuildings = production.Where(pb => pb.AvailableProductions.Any(ap => resourcesNeeded.Contains(ap.ResourceNeeded)));
        foreach (var productionBuilding in productionBuildings)
        {
            Production2 prod = productionBuilding.AvailableProductions.FirstOrDefault(ap => resourcesNeeded.Contains(ap.ResourceNeeded));
            buildings.Add(productionBuilding, prod.ResourceNeeded);
        }

        return buildings;
    }

    /// <summary>
    /// Maps each warehouse that accepts a storage type of any listed resource to the first such
    /// resource in list order.
    /// </summary>
    public Dictionary<WarehouseBuilding, Resource> GetWarehouseBuildingsByResources(List<Resource> resources)
    {
        var buildings = new Dictionary<WarehouseBuilding, Resource>();
        var warehouses = GetAllBuildings<WarehouseBuilding>();

        if (warehouses == null || warehouses.Count == 0)
        {
            return buildings;
        }

        var warehousesByResourceType = warehouses.Where(w => resources.Any(r => w.Type.Contains(r.StorageType)));
        foreach (var fw in warehousesByResourceType)
        {
            Resource res = resources.FirstOrDefault(r => fw.Type.Contains(r.StorageType));
            buildings.Add(fw, res);
        }

        return buildings;
    }

    /// <summary>
    /// Searches GameManager.Buildings rather than this manager's registered list, returning the
    /// first warehouse whose types include the resource's storage type.
    /// </summary>
    public Building GetWarehouseBuildingsByResources(Resource resources)
    {
        List<WarehouseBuilding> warehouses = GameManager.Buildings.Where(item => item is WarehouseBuilding).Cast<WarehouseBuilding>().ToList();

        if (warehouses == null || warehouses.Count == 0)
        {
            return null;
        }

        WarehouseBuilding warehouse = warehouses.Where(w => w.Type.Contains(resources.StorageType)).FirstOrDefault();

        return warehouse;
    }

    /// <summary>
    /// Returns null, not an empty sequence, when no warehouses are registered. The filter is lazy
    /// and runs when enumerated.
    /// </summary>
    public IEnumerable<WarehouseBuilding> GetAllWarehouseBuildingsByResources(Resource resources)
    {
        List<WarehouseBuilding> warehouses = Buildings.Where(item => item is WarehouseBuilding).Cast<WarehouseBuilding>().ToList();
        if (warehouses == null || warehouses.Count == 0)
        {
            return null;
        }

        var availableWarehouses = warehouses.Where(w => w.Type.Contains(resources.StorageType));
        return availableWarehouses;
    }

    /// <summary>
    /// Adds the AvailableCapacity of every warehouse accepting the resource's storage type,
    /// subtracts the amount of the resource on delivery vehicles, and floors the result at zero.
    /// Example: capacities 100 and 50 with 30 in transit give 120.
    /// </summary>
    public float GetMaxAvailablePlace(Resource resource)
    {
        List<WarehouseBuilding> warehouses = GetAllBuildings<WarehouseBuilding>();

        float amount = 0;

        foreach (WarehouseBuilding warehouse in warehouses)
        {
            if (!warehouse.Type.Contains(resource.StorageType))
            {
                continue;
            }
            amount += warehouse.StoredResources.AvailableCapacity;
        }

        float resInDeliver = GetResourceAmountInDeliver(resource);
        if (resInDeliver > 0)
        {
            amount -= resInDeliver;
        }

        amount = Mathf.Max(0, amount);
        return amount;
    }

    /// <summary>
    /// Returns 0 for a zero amount. The resource is routed to the closest compatible warehouse with
    /// space, measured from a random end of the master road. With no warehouse, the player may get
    /// a message offering the cheapest compatible building. Otherwise the resource joins an open
    /// buying delivery to that warehouse or starts a new one. The requested amount is recorded as
    /// bought and returned.
    /// </summary>
    public float Buy(StoredResource storedResource)
    {
        if (storedResource.Amount == 0)
        {
            return 0;
        }

        // Fallback origin used when no master road exists.
        Vector3 closestPosition = new Vector3(10, 0, 10);

        if (GameManager.MasterRoad != null)
        {
            closestPosition = (UnityEngine.Random.value > 0.5f) ? GameManager.MasterRoad.From : GameManager.MasterRoad.To;
        }

        WarehouseBuilding warehouse = GetClosestWarehouseForResource(storedResource.Resource, closestPosition, checkCapacity: true);

        if (warehouse == null)
        {
            // The message is only added while the message window's object is inactive.
            if (!MessagesManager.Instance.gameObject.activeSelf)
            {
                Building building = GameManager.Buildings.Where(item =>
                        {
                            WarehouseBuilding w = item as WarehouseBuilding;
                            if (w == null)
                            {
                                return false;
                            }

                            return w.Type.Contains(storedResource.Resource.StorageType);
                        })
                        .OrderBy(item => item.GetPrice).FirstOrDefault();
                MessagesManager.Instance.AddMessageWithBuildOption(LocalizationManager.GetTermTranslation("MESSAGE.NoWarehouseProperWarehouse"),
                    building);
            }
            return 0;
        }

        // Rechecked without an amount after the capacity-aware lookup. Failure shows a no-space
        // message and buys nothing.
        if (!warehouse.HasStorageCapability())
        {
            MessagesManager.Instance.AddMessage(true, LocalizationManager.GetTermTranslation("MESSAGE.NoWarehouseSpace"), true);
            return 0;
        }

        // Merging into an open buying call with a vehicle happens only when
        // TrainingFactor.LogisticManagment is set. Otherwise each purchase gets its own delivery,
        // staggered by deliveryTimeOffset.
        DeliveringResourcesCall existingCall =
            Calls.FirstOrDefault(item => item is DeliveringResourcesCall call && call.WarehouseBuilding == warehouse && !call.IsDelivered && call.IsBuing && call.Vehicle != null) as DeliveringResourcesCall;
        if (existingCall != null && TrainingFactor.LogisticManagment)
        {
            existingCall.AddResource(storedResource);
        }
        else
        {
            Register(DeliveringResourcesCall.Create(warehouse, storedResource, null, null, deliveryTimeOffset));
            deliveryTimeOffset += 20f;
        }

        // The history is recorded whether the purchase merged or created a new call.
        if (!BoughtResources.ContainsKey(storedResource.Resource.DisplayName))
        {
            BoughtResources.Add(storedResource.Resource.DisplayName, new HistoryListSaveData(storedResource.Resource.DisplayName));
        }

        BoughtResources[storedResource.Resource.DisplayName].Add(storedResource.Amount);

        return storedResource.Amount;
    }

    /// <summary>
    /// With a resource, updates the amount, infinity and on flags of its existing entries. Without
    /// one, it appends a zeroed entry for every game resource except animal, chemical, other and
    /// seed resources.
    /// </summary>
    public void SetTradeResource(Resource resource = null, int amount = 0, bool isInfinity = false, bool isOnRes = false)
    {
        if (resource != null)
        {
            for (int i = 0; i < TradeResourcesS.Count; i++)
            {
                if (TradeResourcesS[i].resource == resource)
                {
                    // The entry is read out, modified and written back to the same index.
                    var newRes = TradeResourcesS[i];
                    newRes.resourceAmount = amount;
                    newRes.infinityResource = isInfinity;
                    newRes.isOnRes = isOnRes;

                    TradeResourcesS[i] = newRes;
                }
            }
            return;
        }

        List<Resource> resources = GameManager.AllResources;
        foreach (Resource res in resources)
        {
            if(res is AnimalAsResource)
                continue;
            if (res is ChemicalResource)
                continue;
            if (res is OtherResource)
                continue;
            if (res is SeedResource)
                continue;

            TradeResourcesStruct tr= new TradeResourcesStruct();
            tr.resource = res;
            tr.resourceAmount = 0;
            tr.infinityResource = false;
            tr.isOnRes = false;

            TradeResourcesS.Add(tr);
        }
    }

    /// <summary>
    /// First looks for warehouses holding more than the full amount, then falls back to any
    /// warehouse holding some. With none, a message is shown and 0 returned. Warehouses are drained
    /// in list order until the amount is covered, and the total actually taken or scheduled is
    /// returned.
    /// </summary>
    public float Sell(StoredResource storedResource, bool withoutTruck = false)
    {
        Vector3 closestPosition = new Vector3(10, 0, 10);

        if (GameManager.MasterRoad != null)
        {
            closestPosition = (UnityEngine.Random.value > 0.5f) ? GameManager.MasterRoad.From : GameManager.MasterRoad.To;
        }

        List<WarehouseBuilding> warehouses = GetAllWarehousesWithResource(storedResource, minimalResourceAmount: storedResource.Amount);

        if (warehouses == null || warehouses.Count == 0)
        {
            warehouses = GetAllWarehousesWithResource(storedResource, minimalResourceAmount: 0);
        }

        if (warehouses == null || warehouses.Count == 0)
        {
            MessagesManager.Instance.AddMessage(true, LocalizationManager.GetTermTranslation("MESSAGE.NoProperWarehouse"), true);
            return 0;
        }

        float amountLeft = storedResource.Amount;
        float amountSold = 0;

        foreach (WarehouseBuilding warehouse in warehouses)
        {
            if (amountLeft <= 0)
            {
                break;
            }

            // Without a truck, stock is taken from the warehouse immediately and no delivery call
            // is created.
            if (withoutTruck)
            {
                float taken = warehouse.StoredResources.Take(storedResource.Resource, amountLeft);
                amountLeft -= taken;
                amountSold += taken;
                continue;
            }

            DeliveringResourcesCall existingCall =
                Calls.FirstOrDefault(item => item is DeliveringResourcesCall call && call.WarehouseBuilding == warehouse && !call.IsDelivered && !call.IsBuing) as DeliveringResourcesCall;

            // As in Buy, merging into an open selling call requires
            // TrainingFactor.LogisticManagment. The amount is whatever Check reports the warehouse
            // can supply of what is still left.
            if (existingCall != null && TrainingFactor.LogisticManagment)
            {
                float amountToSell = warehouse.StoredResources.Check(storedResource.Resource, amountLeft, unitMatters: false);
                existingCall.AddSellingResource(new StoredResource(storedResource.Resource, storedResource.Amount) { Amount = amountToSell });
                amountLeft -= amountToSell;
                amountSold += amountToSell;
            }
            else
            {
                float amountToSell = warehouse.StoredResources.Check(storedResource.Resource, amountLeft, unitMatters: false);
                var toSell = new StoredResource(storedResource.Resource, storedResource.Amount) { Amount = amountToSell };
                Register(DeliveringResourcesCall.Create(warehouse, null, toSell, null));
                deliveryTimeOffset += 20f;
                amountLeft -= amountToSell;
                amountSold += amountToSell;
            }
        }

        if (withoutTruck)
        {
            // The top bar queue gets the full requested amount as negative, not amountSold.
            TopBar.Instance.DynamicWatchedResource.Enqueue(new StoredResource(storedResource.Resource, -storedResource.Amount));
        }

        return amountSold;
    }

    /// <summary>
    /// Only reports problems through messages: first a missing owner's building, with the cheapest
    /// one offered, then a missing compatible warehouse. Nothing is bought.
    /// </summary>
    public void CheckBuy(StoredResource storedResource)
    {
        bool hasOwnersBuilding = GameManager.UIModelView.IsOwnerBuilding();
        if (!hasOwnersBuilding)
        {
            var ownersBuildings = GameManager.Buildings.Where(item => item is Assets.Scripts.Buildings.OwnersBuilding);
            Building building = ownersBuildings.Any() ? ownersBuildings.OrderBy(item => item.GetPrice).First() : null;
            MessagesManager.Instance.AddMessageWithBuildOption(LocalizationManager.GetTermTranslation("MESSAGE.OwnerBuilding.DontHaveOwnerBuilding"),
                building);
            return;
        }

        Vector3 closestPosition = new Vector3(10, 0, 10);

        if (GameManager.MasterRoad != null)
        {
            closestPosition = (UnityEngine.Random.value > 0.5f) ? GameManager.MasterRoad.From : GameManager.MasterRoad.To;
        }

        WarehouseBuilding warehouse = GetClosestWarehouseForResource(storedResource.Resource, closestPosition);

        if (warehouse == null)
        {
            if (!MessagesManager.Instance.gameObject.activeSelf)
            {
                Building building = GameManager.Buildings.Where(item =>
                        {
                            WarehouseBuilding w = item as WarehouseBuilding;
                            if (w == null)
                            {
                                return false;
                            }

                            return w.Type.Contains(storedResource.Resource.StorageType);
                        })
                        .OrderBy(item => item.GetPrice).FirstOrDefault();
                MessagesManager.Instance.AddMessageWithBuildOption(LocalizationManager.GetTermTranslation("MESSAGE.NoWarehouseProperWarehouse"),
                    building);
            }

            return;
        }
    }

    public void CheckBuyBuildOption(StoredResource storedResource)
    {
        Vector3 closestPosition = new Vector3(10, 0, 10);

        if (GameManager.MasterRoad != null)
        {
            closestPosition = (UnityEngine.Random.value > 0.5f) ? GameManager.MasterRoad.From : GameManager.MasterRoad.To;
        }

        WarehouseBuilding warehouse = GetClosestWarehouseForResource(storedResource.Resource, closestPosition);
    }

    /// <summary>
    /// True when any compatible warehouse has room for one unit. The random road end only changes
    /// which warehouse is closest, not the result.
    /// </summary>
    public bool CheckWarehouseForStoredResource(StoredResource storedResource)
    {
        if (storedResource == null)
        {
            return false;
        }

        Vector3 closestPosition = new Vector3(10, 0, 10);

        if (GameManager.MasterRoad != null)
        {
            closestPosition = (UnityEngine.Random.value > 0.5f) ? GameManager.MasterRoad.From : GameManager.MasterRoad.To;
        }

        WarehouseBuilding warehouse = GetClosestWarehouseForResource(storedResource.Resource, closestPosition, true, 1f);

        if (warehouse == null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Stamps the current game time on the resource object as its produce date and adds the amount
    /// to the history. Nothing is recorded without a TimeManager.
    /// </summary>
    public void Produced(Resource r, float amount)
    {
        if (r == null || TimeManager.Instance == null)
        {
            return;
        }
        r.ProduceDate = TimeManager.Instance.GameTime;

        if (!ProducedResources.ContainsKey(r.DisplayName))
        {
            ProducedResources.Add(r.DisplayName, new HistoryListSaveData(r.DisplayName));
        }

        ProducedResources[r.DisplayName].Add(amount);
    }

    /// <summary>
    /// Unknown resources report 0 rather than throwing.
    /// </summary>
    public float GetProducedAmount(Resource r)
    {
        if (!ProducedResources.ContainsKey(r.DisplayName))
        {
            return 0;
        }

        return ProducedResources[r.DisplayName].Sum;
    }

    public float GetBoughtAmount(Resource r)
    {
        return BoughtResources.ContainsKey(r.DisplayName) ? BoughtResources[r.DisplayName].Sum : 0;
    }

    /// <summary>
    /// With no buildings, returns an empty new list. With a position, it keeps warehouses, or
    /// animal buildings when the resource is an animal, that hold a positive amount, ordered by
    /// earliest expiry or by XZ distance when checkExpire is false. Without a position, any holding
    /// building is returned by expiry, with no positive-amount check.
    /// </summary>
    public List<Building> GetBuildingsWithResources(Resource resource, Vector3? position = null, bool checkExpire = true)
    {
        if (Buildings.Count == 0)
        {
            return Buildings.ToList();
        }

        if (position.HasValue)
        {
            IEnumerable<Building> whereStoredResources = Buildings.Where(w => ((w is WarehouseBuilding) || ((w is AnimalsBuilding) && resource is AnimalAsResource))
                                                                               && w.StoredResources != null && w.StoredResources.HasResource(resource));

            whereStoredResources = whereStoredResources.Where(item => item.StoredResources.Get(resource) != null
                                                                      && item.StoredResources.Get(resource).Amount > 0f);
            if (checkExpire)
            {
                whereStoredResources = whereStoredResources.OrderBy(w => w.StoredResources.Get(resource).ExpireDateWithOffset);
            }
            else
            {
                whereStoredResources = whereStoredResources
                    .OrderBy(w => Extensions.XZDistance(w.transform.position, position.Value));
            }

            return whereStoredResources.ToList();
        }

        return Buildings.Where(w => w.StoredResources != null && w.StoredResources.HasResource(resource))
            .OrderBy(w => w.StoredResources.Get(resource).ExpireDateWithOffset).ToList();
    }

    /// <summary>
    /// If fullAmountRequired and the combined raw stock is short, nothing is reserved and the list
    /// is empty. Otherwise buildings reserve in order until the amount is met. Animal buildings are
    /// skipped when animals cannot be picked, and they keep TakeAboveAmount, so less than requested
    /// can be reserved. Example: need 10, A has 6, B keeps 3 of 8, giving 6 then 4.
    /// </summary>
    public List<ReservedResource> TryToReserveResource(List<Building> buildings, Resource resource, float amount, bool fullAmountRequired = true)
    {
        List<ReservedResource> allReserved = new List<ReservedResource>();

        if (buildings == null || buildings.Count == 0)
        {
            return allReserved;
        }

        if (fullAmountRequired && buildings.Sum(w => w.StoredResources.Amount(resource)) < amount)
        {
            return allReserved;
        }

        float reserved = 0;
        for (int i = 0; i < buildings.Count && reserved < amount; i++)
        {
            float have = buildings[i].StoredResources.Amount(resource);
            float toReserve = Mathf.Min(amount - reserved, have);

            if (buildings[i] is AnimalsBuilding)
            {
                AnimalsBuilding aBuilding = buildings[i] as AnimalsBuilding;

                if (aBuilding.CanPickAnimals == false)
                {
                    continue;
                }

                // The reservation is limited to stock above the amount that must remain.
                if (!aBuilding.TakeAboveIsInfinity && toReserve > have - aBuilding.TakeAboveAmount)
                {
                    toReserve = have - aBuilding.TakeAboveAmount;
                }

                if (toReserve <= 0)
                {
                    continue;
                }
            }

            buildings[i].StoredResources.Reserve(resource, toReserve);

            allReserved.Add(new ReservedResource(buildings[i], buildings[i].StoredResources, resource, toReserve));

            reserved += toReserve;
        }


        return allReserved;
    }

    /// <summary>
    /// Sets SavesManager.MasterRoadCreated after 10 real-time seconds, unaffected by time scale.
    /// </summary>
    public void WaitAfterMasterRoad()
    {
        StartCoroutine(WaitAfterMasterRoadCoroutine());
    }

    private IEnumerator WaitAfterMasterRoadCoroutine()
    {
        yield return new WaitForSecondsRealtime(10);
        SavesManager.MasterRoadCreated = true;
    }

    /// <summary>
    /// An infinite setting reports int.MaxValue. Resources without an entry report 0.
    /// </summary>
    public float GetAutotradeAmount(Resource resource)
    {
        foreach (TradeResourcesStruct tr in TradeResourcesS)
        {
            if (tr.resource == resource)
            {
                return tr.infinityResource ? int.MaxValue : tr.resourceAmount;
            }
        }
        return 0;
    }

    /// <summary>
    /// Counts glass-house fields whose bounds footprint, x times z, is at least Area. Example: a 10
    /// by 20 field (200) counts for Area 150.
    /// </summary>
    public int NewFields(bool IsGlassHaouse, int Area)
    {
        var Condition = Fields.Where(item => item.IsGlassHouse && item.Bounds.size.x * item.Bounds.size.z >= Area);
        return Condition.Count();
    }

    public void OnNewField(bool IsGlassHaouse, int Area)
    {
    }

    /// <summary>
    /// Allowed only in a campaign, and only when a current renovation condition names this building
    /// and requires a stage above its current one.
    /// </summary>
    public bool RenovationAllowed(Building building)
    {
        if (Scenerio.Instance == null || !Scenerio.Instance.IsCampaign)
        {
            return false;
        }

        var conditions = Scenerio.Instance.GetCurrentScenerioConditions();
        foreach (var item in conditions)
        {
            if (item is ScenerioRenovationCondition)
            {
                if ((item as ScenerioRenovationCondition).Building == building.Name &&
                   (item as ScenerioRenovationCondition).RenovationState > building.RenovationStage
                    )
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Maps difficulty 0 to 2 to localization keys. Any other value gives null.
    /// </summary>
    public string GetDifficultyLevel()
    {
        if (DifficultyLevel == 0)
        {
            return "ConfigurationDifficultyEasy";
        }
        if (DifficultyLevel == 1)
        {
            return "ConfigurationDifficultyMedium";
        }
        if (DifficultyLevel == 2)
        {
            return "ConfigurationDifficultyHard";
        }

        return null;
    }

    /// <summary>
    /// Sets the achievement, adds the amount to the animal's birth history, and notifies contracts.
    /// </summary>
    public void OnGrowAnimal(Assets.Scripts.AI.Animal res, float amount)
    {
        SteamHelper.AchievementSet("achievement18");

        if (!AnimalsBorn.ContainsKey(res.Name))
        {
            AnimalsBorn.Add(res.Name, new HistoryListSaveData(res.Name));
        }
        AnimalsBorn[res.Name].Add(amount);

        ContractsManager.Instance.OnGrowAnimal(res);
    }

    /// <summary>
    /// A null or empty name returns the total born across all animals.
    /// </summary>
    public float GetBornCount(string animal)
    {
        if (string.IsNullOrEmpty(animal))
        {
            return AnimalsBorn != null && AnimalsBorn.Any() ? AnimalsBorn.Sum(item => item.Value.Sum) : 0;
        }
        if (AnimalsBorn.ContainsKey(animal))
        {
            return AnimalsBorn[animal].Sum;
        }

        return 0;
    }

    public Model GetModel()
    {
        return new Model(this);
    }

    /// <summary>
    /// Registers saved calls first, then each typed call list, then merges trade settings and
    /// histories. Existing history entries win over loaded ones with the same key.
    /// </summary>
    public void LoadModel(Model model)
    {
        if (model == null) return;

        // Saves written without a Version field deserialize it as 0.
        ModelVersion = model.Version;

        if (model.AllCalls != null)
        {
            foreach (Call.Model modelCall in model.AllCalls)
            {
                Call call = modelCall.GetCall();
                // Staff of a loaded call are marked busy before Register can execute it.
                if (call.StaffList != null)
                {
                    for (int i = 0; i < call.StaffList.Count; i++)
                    {
                        call.StaffList[i].IsBusy = true;
                    }
                }
                Register(call);
            }


        }

        int callCounter = 0;
        foreach (FeedingCall.Model modelFeeding in model.FeedingCalls)
        {
            Register(new FeedingCall(modelFeeding));
            ++callCounter;
        }

        if (model.ApiaryBuildingCalls != null)
        {
            foreach (var item in model.ApiaryBuildingCalls)
            {
                Register(new ApiaryBuildingCall(item));
            }
        }

        if (model.DeliveringMachinesCalls != null)
        {
            foreach (var item in model.DeliveringMachinesCalls)
            {
                Register(new DeliveringMachineCall(item));
            }
        }

        if (model.DeliveringAnimalsCalls != null)
        {
            foreach (var item in model.DeliveringAnimalsCalls)
            {
                Register(new DeliveringAnimalsCall(item));
            }
        }

        if (model.CuringAnimalsCalls != null)
        {
            // The list is reversed in place, so for each animal building only the last saved
            // unfinished curing call is registered.
            model.CuringAnimalsCalls.Reverse();
            List<Guid> tempGuids = new List<Guid>();
            foreach (var item in model.CuringAnimalsCalls)
            {
                if (!item.JobIsDone && !tempGuids.Contains(item.AnimalsBuildingId))
                {
                    Register(new CuringAnimalsCall(item));
                    tempGuids.Add(item.AnimalsBuildingId);
                }
            }
        }

        if (model.TradeCalls != null)
        {
            foreach (var item in model.TradeCalls)
            {
                Register(new TraderCall(item));
            }
        }

        if (model.DeliveringResourcesCalls != null)
        {
            // A saved undelivered delivery is merged into an already registered call for the same
            // warehouse when the directions match through its buying or selling part. Otherwise it
            // is registered as a new call.
            foreach (var item in model.DeliveringResourcesCalls.Where(item => !item.IsDelivered))
            {
                var existingCall = Calls.FirstOrDefault(call =>
                    call is DeliveringResourcesCall deliveringResourcesCall && deliveringResourcesCall.WarehouseBuilding.Id == item.BuildingId
                                                                            && (deliveringResourcesCall.IsBuing == (item.BuyingResource != null) ||
                                                                                !deliveringResourcesCall.IsBuing == (item.SellingResource != null))) as DeliveringResourcesCall;
                if (existingCall != null)
                {
                    if (item.BuyingResource != null)
                    {
                        existingCall.AddResource(item.BuyingResource.GetObject());
                    }

                    if (item.SellingResource != null)
                    {
                        existingCall.AddSellingResource(item.SellingResource.GetObject());
                    }
                }
                else
                {
                    Register(new DeliveringResourcesCall(item));
                }
            }
        }

        if (model.RepairMachineCalls != null)
        {
            foreach (var item in model.RepairMachineCalls)
            {
                Register(new RepairMachineCall(item));
            }
        }

        if (model.TradeResourceSave != null)
        {
            foreach (var item in model.TradeResourceSave)
            {
                foreach (TradeResourcesStruct keyVal in TradeResourcesS)
                {
                    if (keyVal.resource.name == item.Resource)
                    {
                        keyVal.infinityResource = item.ResourceInfinity;
                        keyVal.isOnRes = item.IsOnRes;
                        keyVal.resourceAmount = item.ResourceAmount;
                        continue;
                    }
                }
            }
        }

        if (model.ProducedResources != null)
        {
            foreach (HistoryListSaveData item in model.ProducedResources)
            {
                // Saves older than version 2 drop produced history for foliage resources.
                if (model.Version < 2 && GameManager.FoliageResources.Any(item2 => item2.DisplayName == item.Resource))
                {
                    continue;
                }

                if (!ProducedResources.ContainsKey(item.Resource))
                {
                    ProducedResources.Add(item.Resource, item);
                }
            }
        }

        if (model.BoughtResources != null)
        {
            foreach (HistoryListSaveData item in model.BoughtResources)
            {
                if (!BoughtResources.ContainsKey(item.Resource))
                {
                    BoughtResources.Add(item.Resource, item);
                }
            }
        }

        if (model.AnimalsBorn != null)
        {
            foreach (HistoryListSaveData item in model.AnimalsBorn)
            {
                if (!AnimalsBorn.ContainsKey(item.Resource))
                {
                    AnimalsBorn.Add(item.Resource, item);
                }
            }
        }
    }

    public int ModelVersion;
    #endregion Public methods

    /// <summary>
    /// Clears the singleton so later readers see null instead of a destroyed manager.
    /// </summary>
    private void OnDestroy()
    {
        Instance = null;
    }

    /// <summary>
    /// Serializable save snapshot of the manager. Fields marked OptionalField may be absent in
    /// older saves and then keep their defaults.
    /// </summary>
    [Serializable]
    public class Model
    {
        #region Members

        /// <summary>
        /// Each call's own GetModel result, in reverse of active-then-delayed order. Calls whose
        /// model is null are skipped.
        /// </summary>
        public List<Call.Model> AllCalls;

        public List<CultivatingCall.Model> CultivatingCalls;
        public List<FertilizingCall.Model> FertilizingCalls;
        public List<SowingCall.Model> SowingCalls;
        public List<WateringCall.Model> WateringCalls;
        public List<SprayingCall.Model> SprayingCalls;
        public List<HarvestingCall.Model> HarvestingCalls;
        public List<RakingCall.Model> RakingCalls;
        public List<CultivatingWithMachinesCall.Model> CultivatingWithMachinesCalls;
        public List<FertilizingWithMachinesCall.Model> FertilizingWithMachinesCalls;
        public List<SowingWithMachinesCall.Model> SowingWithMachinesCalls;
        public List<WateringWithMachinesCall.Model> WateringWithMachinesCalls;
        public List<SprayingWithMachinesCall.Model> SprayingWithMachinesCalls;
        public List<HarvestingWithMowerCall.Model> HarvestingWithMowerCalls;
        public List<HarvestingWithChestTrailerAndKistenCall.Model> HarvestingWithChestTrailerAndKistenCalls;
        public List<HarvestingWithCombineHarvesterCall.Model> HarvestingWithCombineHarvesterCalls;
        public List<BalingCall.Model> BalingCalls;
        public List<CollectingBalesCall.Model> CollectingBalesCalls;
        public List<ManualCollectingHayPilesCall.Model> ManualCollectingHayPilesCall;
        public List<FeedingCall.Model> FeedingCalls;

        public List<ApiaryBuildingCall.Model> ApiaryBuildingCalls;
        public List<WanderingCall.Model> WanderingCalls;

        public List<DeliveringMachineCall.Model> DeliveringMachinesCalls;
        public List<DeliveringAnimalsCall.Model> DeliveringAnimalsCalls;
        public List<CuringAnimalsCall.Model> CuringAnimalsCalls;
        public List<TraderCall.Model> TradeCalls;
        public List<RepairMachineCall.Model> RepairMachineCalls;
        /// <summary>
        /// Trade settings stored by the resource object's name, matched by that name on load.
        /// </summary>
        public TradeResourceSaveModal[] TradeResourceSave;

        [OptionalField] public List<DeliveringResourcesCall.Model> DeliveringResourcesCalls;

        [OptionalField] public HistoryListSaveData[] ProducedResources;

        [OptionalField] public HistoryListSaveData[] BoughtResources;

        [OptionalField] public HistoryListSaveData[] AnimalsBorn;

        /// <summary>
        /// Written as 3 by the saving constructor, and LoadModel treats values below 2 as old
        /// saves.
        /// </summary>
        [OptionalField]
        public int Version;
        #endregion Members
        public Model()
        {

        }
        /// <summary>
        /// Builds the snapshot from the active calls followed by the delayed ones, so pending
        /// delayed calls are saved too. Typed lists are filled separately from AllCalls.
        /// </summary>
        public Model(LogisticManager logisticManager)
        {
            List<Call> refCalls = logisticManager._calls.ToList();
            refCalls.AddRange(logisticManager._delayedCalls);
            AllCalls = new List<Call.Model>();
            foreach (Call c in refCalls)
            {
                Call.Model model = c.GetModel();
                if (model != null)
                {
                    AllCalls.Add(model);
                }
            }

            // Reversing means LoadModel registers delayed calls first, then active calls from
            // newest to oldest.
            AllCalls.Reverse();
            FeedingCalls = refCalls.Where(c => c is FeedingCall).Select(c => new FeedingCall.Model(c as FeedingCall)).ToList();
            ApiaryBuildingCalls =
               refCalls.Where(c => c is ApiaryBuildingCall).Select(c => new ApiaryBuildingCall.Model(c as ApiaryBuildingCall)).ToList();

            RepairMachineCalls = refCalls.Where(c => c is RepairMachineCall).Select(c => new RepairMachineCall.Model(c as RepairMachineCall)).ToList();

            DeliveringMachinesCalls =
                refCalls.Where(c => c is DeliveringMachineCall).Select(c => new DeliveringMachineCall.Model(c as DeliveringMachineCall)).ToList();

            DeliveringAnimalsCalls =
                refCalls.Where(c => c is DeliveringAnimalsCall).Select(c => new DeliveringAnimalsCall.Model(c as DeliveringAnimalsCall)).ToList();

            CuringAnimalsCalls =
                refCalls.Where(c => c is CuringAnimalsCall).Select(c => new CuringAnimalsCall.Model(c as CuringAnimalsCall)).ToList();

            TradeCalls =
                refCalls.Where(c => c is TraderCall).Select(c => new TraderCall.Model(c as TraderCall)).ToList();

            DeliveringResourcesCalls =
                refCalls.Where(c => c is DeliveringResourcesCall).Select(c => new DeliveringResourcesCall.Model(c as DeliveringResourcesCall))
                    .ToList();

            // Entries without a resource are skipped.
            TradeResourceSave = logisticManager.TradeResourcesS.Where(item => item.resource != null).Select(r => new TradeResourceSaveModal(r.resource.name, r.resourceAmount, r.infinityResource, r.isOnRes)).ToArray();

            // Only the history values are stored. Their Resource field supplies the dictionary key
            // again on load.
            ProducedResources = logisticManager.ProducedResources.Select(item => item.Value).ToArray();
            BoughtResources = logisticManager.BoughtResources.Select(item => item.Value).ToArray();
            AnimalsBorn = logisticManager.AnimalsBorn.Select(item => item.Value).ToArray();

            Version = 3;
        }
    }
}
