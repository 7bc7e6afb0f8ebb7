/*
 * Runs one delivery-truck trip for a warehouse building. The trip either brings a bought resource
 * in, takes a sold resource out of stock, or collects a field's harvest and sells it. Execute
 * restores any saved Model state, then starts ExecuteCoroutine on the field or the building. That
 * coroutine takes a pooled vehicle, spawns an external delivery staff member at a road start
 * position, waits the offset and hands control to Coroutine or SellFromFieldCoroutine. Both routes
 * finish by driving to a road end position, destroying the staff, returning the vehicle to the
 * pool and unregistering from LogisticManager.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Machines;
using UnityEngine;

public class DeliveringResourcesCall : WarehouseBuildingCall
{
    public Staff Staff;
    public Vehicle Vehicle;
    public Field _field { get; private set; }
    StoredResource _buyingResource, _sellingResource;
    /// <summary>
    /// Delay in seconds between placing the hidden vehicle and activating it together with the
    /// staff.
    /// </summary>
    float _offset;
    /// <summary>
    /// Set through SetSellFromFieldDone and polled once a second by SellFromFieldCoroutine to end
    /// its wait.
    /// </summary>
    bool _sellFromFieldDone;

    public bool WaitingForResources
    {
        get { return _waitingForResources; }
        private set { _waitingForResources = value; }
    }
    bool _waitingForResources;
    public bool IsDelivered { get; private set; }

    /// <summary>
    /// Snapshot used to resume a trip after loading. A VehiclePos of Vector3.zero is read as
    /// "vehicle not yet placed" by both Execute and ExecuteCoroutine.
    /// </summary>
    [System.Serializable]
    public class Model : BuildingCall.Model
    {
        public StoredResource.Model BuyingResource;
        public StoredResource.Model SellingResource;
        public System.Guid FieldId;
        public bool SellFromFieldDone;
        public bool WaitingForResource;
        public bool IsDelivered;
        public Vector3 VehiclePos;
        public Vector3 VehicleForward;

        public Model(DeliveringResourcesCall call) : base(call)
        {
            if (call._buyingResource != null)
            {
                BuyingResource = new StoredResource.Model(call._buyingResource);
            }
            if (call._sellingResource != null)
            {
                SellingResource = new StoredResource.Model(call._sellingResource);
            }
            if (call._field != null)
                FieldId = call._field.Id;

            if (call._vehicle != null)
            {
                VehiclePos = call._vehicle.transform.position;
                VehicleForward = call._vehicle.transform.forward;
            }

            SellFromFieldDone = call._sellFromFieldDone;
            WaitingForResource = call._waitingForResources;
            IsDelivered = call.IsDelivered;
        }

        /// <summary>
        /// Leaves every field at its default; a zero FieldId finds no field on restore unless a
        /// field has that id.
        /// </summary>
        public Model()
        {
        }
    }

    /// <summary>
    /// Protected, so callers go through Create, which rejects calls with nothing to do;
    /// ListenerObject is the field, or null on warehouse trips.
    /// </summary>
    protected DeliveringResourcesCall(WarehouseBuilding building, StoredResource buyingResource, StoredResource sellingResource, Field field = null, float offset = 0) : base(building)
    {
        _buyingResource = buyingResource;
        _sellingResource = sellingResource;
        _field = field;
        _offset = offset;

        ListenerObject = field;
    }

    /// <summary>
    /// Resources and field are not resolved here; the model is kept in m and applied when Execute
    /// runs.
    /// </summary>
    public DeliveringResourcesCall(Model model) : base(model)
    {
        m = model;
    }

    Model m;

    public static DeliveringResourcesCall Create(WarehouseBuilding building, StoredResource buyingResource = null, StoredResource sellingResource = null, Field field = null, float offset = 0)
    {
        // Example: Create(building) with all three optional arguments null returns null, as does
        // any call without a building.
        if (building == null || (buyingResource == null && sellingResource == null && field == null))
        {
            return null;
        }
        DeliveringResourcesCall call = new DeliveringResourcesCall(building, buyingResource, sellingResource, field, offset);

        return call;
    }

    public override void Execute()
    {
        base.Execute();

        // The building is gone, so the call is dropped before any vehicle is taken from the pool.
        if (WarehouseBuilding == null)
        {
            LogisticManager.Instance.Unregister(this);
            return;
        }

        // restore state
        if (m != null)
        {
            // A trip saved as delivered is marked executed and removed without spawning anything.
            if (m.IsDelivered)
            {
                IsExecuted = true;
                LogisticManager.Instance.Unregister(this);
                return;
            }

            if (m.BuyingResource != null)
                _buyingResource = m.BuyingResource.GetObject();

            if (m.SellingResource != null)
                _sellingResource = m.SellingResource.GetObject();

            // The field is found again by Guid among LogisticManager's fields; with no match
            // _field stays null and the trip takes the warehouse route.
            _field = LogisticManager.Instance.Fields.Where(item => item.Id == m.FieldId).FirstOrDefault();
            _waitingForResources = m.WaitingForResource;
            _sellFromFieldDone = m.SellFromFieldDone;
            // A zero saved position means the truck had not been placed when saved, so the waiting
            // flag restarts as false.
            if (m.VehiclePos == Vector3.zero)
            {
                _waitingForResources = false;
            }
        }

        IsExecuted = true;
        // The coroutine runs on the field when there is one, else on the building, and Unity stops
        // it if that host's object is destroyed or deactivated.
        if (_field != null)
        {
            _field.StartCoroutine(ExecuteCoroutine());
        }
        else
        {
            Building.StartCoroutine(ExecuteCoroutine());
        }
    }

    IEnumerator ExecuteCoroutine()
    {
        // The pooled truck is kept inactive for one frame while staff and position are prepared.
        Vehicle = PoolManager.Instance.GetMachine("deliverytruck") as Vehicle;

        Vehicle.gameObject.SetActive(false);
        yield return null;

        // Fallback spawn point used when no master road exists.
        Vector3 startPosition = new Vector3(10, 0, 10);
        Vector3? spawnForward = null;
        if (GameManager.MasterRoad != null)
        {
            GameManager.MasterRoad.GetStartPosition(WarehouseBuilding.transform.position, out startPosition, out spawnForward);
        }

        // A saved pose overrides the road start, so a resumed trip continues from where the truck
        // was.
        if (m != null && m.VehiclePos != Vector3.zero)
        {
            startPosition = m.VehiclePos;
            spawnForward = m.VehicleForward;
        }

        Staff = GameManager.Spawn<Staff>(GameManager.Staff, startPosition, null, .1f);

        Staff.ExternalStaff = true;
        Staff.SetStatistics(StaffHeader.Randomize(false), false);
        Staff.SetMesh(global::Staff.Mesh.Delivery);

        // Placed while inactive; a buying resource is loaded before the truck appears, while a
        // selling trip starts empty.
        GameManager.Place<Vehicle>(Vehicle, startPosition, spawnForward, .3f);

        Vehicle.ExternalMachine = true;
        Vehicle.gameObject.SetActive(false);
        if (_buyingResource != null)
        {
            Vehicle.StoredResources.Add(_buyingResource);
        }

        yield return new WaitForSeconds(_offset);

        Vehicle.gameObject.SetActive(true);
        Staff.gameObject.SetActive(true);
        Staff.EnterVehicle(Vehicle);

        if (_field == null)
        {
            Staff.StartCoroutine(Coroutine());
        }
        else
        {
            Staff.StartCoroutine(SellFromFieldCoroutine());
        }
    }

    /// <summary>
    /// Ends the wait in SellFromFieldCoroutine at its next one-second check.
    /// </summary>
    public void SetSellFromFieldDone()
    {
        _sellFromFieldDone = true;
    }

    IEnumerator SellFromFieldCoroutine()
    {
        Staff.IsBusy = true;
        yield return Staff.GoToFieldForHarvest(Staff, _field, Vehicle);
        Vehicle.IsWorking = true;

        WaitingForResources = true;
        // Leaves when the done flag is set or when no FieldCall registered in LogisticManager
        // still refers to this call; the polling uses real time, so it ignores the time scale.
        while (true)
        {
            if (_sellFromFieldDone)
            {
                break;
            }

            // wait for fieldcall to be done to obtain resources
            var calls = LogisticManager.Instance.Calls.Cast<Call>().Where(item => item is FieldCall).Cast<FieldCall>().Where(item => item.deliveringResourcesCall == this).Any();
            if (!calls)
            {
                break;
            }

            yield return new WaitForSecondsRealtime(1f);
        }

        if (Vehicle.StoredResources.HasAny)
        {
            foreach (var item in Vehicle.StoredResources.StoredResourcesList)
            {
                // Field harvest sells at 75% of the last market price, e.g. price 2 × amount 10 ×
                // 0.75 = 15. Totals below 1 are skipped, and amounts are not zeroed here.
                float price = MarketManager.Instance.GetPrices(item.Resource).LastPrice * item.Amount * .75f;
                if (price >= 1)
                {
                    GameManager.Wallet.Sell(item.Resource.DisplayName, price, item.Amount);
                }
            }
        }

        IsDelivered = true;
        Vehicle.IsWorking = false;
        Vector3 endPosition = new Vector3(10, 0, 10);
        if (GameManager.MasterRoad != null)
        {
            GameManager.MasterRoad.GetEndPosition(Vehicle.transform.position, out endPosition);
        }
        // Drives from the field toward the road end computed from the truck's current position
        // before cleanup.
        yield return Staff.MachineMovementCoroutine(endPosition, true, GraphMaskExt.Vehicles, Vehicle.APPROXIMATION_DEFAULT);
        Object.Destroy(Staff.gameObject);
        PoolManager.Instance.ReturnMachine(Vehicle);
        LogisticManager.Instance.Unregister(this);
    }

    IEnumerator Coroutine()
    {
        Vector3 startPosition = Vehicle.transform.position;
        Staff.IsBusy = true;
        yield return null;

        if (_sellingResource != null)
        {
            // The sold amount leaves warehouse stock immediately, before the truck arrives.
            WarehouseBuilding.StoredResources.Take(_sellingResource.Resource, _sellingResource.Amount);
        }
        if (WarehouseBuilding != null)
        {
            WarehouseBuilding.RefreshModalIfExists();
        }
        if (MarketModal.Instance != null && _sellingResource != null)
        {
            MarketModal.Instance.UpdateSellList();
        }

        yield return new WaitForEndOfFrame();
        yield return Staff.DriveToBuildingCoroutine(WarehouseBuilding, false);

        // Fixed ten-second stop at the building before unloading.
        yield return new WaitForSeconds(10);

        // False when the warehouse vanished during the drive; the loop then sells the whole cargo
        // once at full price and exits.
        bool buying = WarehouseBuilding != null;

        WarehouseBuilding _warehouseBuilding = WarehouseBuilding;
        int loop = 0;
        while (Vehicle.StoredResources.HasAny)
        {
            if (_warehouseBuilding != null)
            {
                // Picks the first cargo resource whose storage type this warehouse accepts and
                // moves as much as capacity allows, e.g. capacity 30 and cargo 50 moves 30 and
                // leaves 20.
                Resource resource = Vehicle.StoredResources.StoredResourcesList.Where(item => _warehouseBuilding.Type.Contains(item.Resource.StorageType)).FirstOrDefault().Resource;
                float amount = Mathf.Min(_warehouseBuilding.StoredResources.AvailableCapacity, Vehicle.StoredResources.Amount(resource));
                Vehicle.StoredResources.Move(_warehouseBuilding.StoredResources, resource, amount);
            }
            else
            {
                foreach (var item in Vehicle.StoredResources.StoredResourcesList)
                {
                    // Full last price here, unlike the 75% field sale; each amount is zeroed
                    // whether or not it sold.
                    float price = MarketManager.Instance.GetPrices(item.Resource).LastPrice * item.Amount;
                    if (price >= 1)
                    {
                        GameManager.Wallet.Sell(item.Resource.DisplayName, price, item.Amount);
                    }
                    item.Amount = 0;
                }
            }

            // Stops once the cargo is below one unit or the warehouse is lost. The loop counter
            // caps re-routing to about a hundred extra drives.
            if (Vehicle.StoredResources == null || Vehicle.StoredResources.Resource == null || Vehicle.StoredResources.Amount(Vehicle.StoredResources.Resource) < 1 || !buying || loop > 100)
            {
                break;
            }

            // Leftover cargo goes to the first warehouse that LogisticManager lists for these
            // resources and that still has capacity; the loop then unloads there.
            var wList = LogisticManager.Instance.GetWarehouseBuildingsByResources(Vehicle.StoredResources.Resources).Where(item => item.Key.StoredResources.HasCapacity);

            _warehouseBuilding = wList.FirstOrDefault().Key;

            yield return Staff.DriveToBuildingCoroutine(_warehouseBuilding, false);

            loop++;
            yield return new WaitForEndOfFrame();
        }

        IsDelivered = true;
        if (WarehouseBuilding != null)
        {
            WarehouseBuilding.RefreshModalIfExists();
        }

        Vector3 endPosition = new Vector3(10, 0, 10);
        if (GameManager.MasterRoad != null)
        {
            // The end position is computed from the trip's original start point, not from where
            // the truck finished.
            GameManager.MasterRoad.GetEndPosition(startPosition, out endPosition);
        }

        yield return Staff.MachineMovementCoroutine(endPosition, true, GraphMaskExt.Vehicles, Vehicle.APPROXIMATION_DEFAULT);
        LogisticManager.Instance.Unregister(this);
        Object.Destroy(Staff.gameObject);
        PoolManager.Instance.ReturnMachine(Vehicle);
    }

    /// <summary>
    /// Needs Vehicle, which is only set once ExecuteCoroutine has run.
    /// </summary>
    public void AddResource(StoredResource r)
    {
        Vehicle.StoredResources.Add(r);
    }

    public void AddSellingResource(StoredResource r)
    {
        // Only removes stock from the warehouse; the vehicle's cargo is not changed.
        WarehouseBuilding.StoredResources.Take(r.Resource, r.Amount);
    }

    public StoredResource GetBuyingRes()
    {
        return _buyingResource;
    }

    public StoredResource GetSellingRes()
    {
        return _sellingResource;
    }

    /// <summary>
    /// True whenever the call carries a buying resource, whatever its amount.
    /// </summary>
    public bool IsBuing
    {
        get
        {
            return _buyingResource != null;
        }
    }
}
