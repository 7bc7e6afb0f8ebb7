/*
 * Runs a logistics job that takes a resource out of a building to a storage building, using a
 * staff member on foot or with a vehicle. Execute picks the destination, reserves the resource and
 * starts one of two coroutines on the staff member. Each coroutine ends by clearing the building's
 * transport flags, releasing reservations and unregistering the call. A nested Model serializes
 * the call, and the Model constructor rebuilds it by looking up staff and vehicle by id.
 */
using System;
using System.Collections;
using System.Linq;
using Assets.Scripts.AI;
using Assets.Scripts.Machines;
using I2.Loc;
using UnityEngine;

public class TransportingOutResourcesCall : BuildingCall
{
    private Resource _resource;
    private float _amount;

    public Staff Staff;
    private Vehicle _vehicle;
    private Machine _machine;
    private Building _warehouse;
    private ProductionBuilding _productionBuilding;
    private bool _useOnlyVehicle;

    public TransportingOutResourcesCall(Resource resource, float amount, Building sourceBuilding, Staff staff,
        Vehicle vehicle = null) : base(sourceBuilding)
    {
        _resource = resource;
        _amount = amount;
        // Holds null when the source is not a ProductionBuilding, yet Execute and both coroutines
        // read it directly.
        _productionBuilding = sourceBuilding as ProductionBuilding;
        _vehicle = vehicle;
        Staff = staff;
    }

    public TransportingOutResourcesCall(Model model) : base(model)
    {
        _resource = model.ResourceModel.GetObject();
        _amount = model.Amount;
        _productionBuilding = Building as ProductionBuilding;
        // FirstOrDefault leaves Staff or _vehicle null when no registered entry has the saved id;
        // a vehicle id that matches a non-Vehicle machine also gives null through the cast.
        Staff = LogisticManager.Instance.Staff.FirstOrDefault(s => s.Id == model.StaffId);
        _vehicle = LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.VehicleId) as Vehicle;
    }
    #region static members

    /// <summary>
    /// Animal resources go to an animal building housing the matching prefab. Every other resource
    /// goes to the closest warehouse for it near nearTo. The method returns null if no candidate
    /// exists.
    /// </summary>
    public static Building GetWarehouse(Resource resource, Building nearTo)
    {
        if (resource is AnimalAsResource)
        {
            var animalPrefab = GameManager.Animals.Where(item => item.AsResourceName == resource.DisplayName).FirstOrDefault();
            if (animalPrefab != null)
            {
                // Orders by free slots, so a building with max 10 and 4 animals (6 free) is chosen
                // over one with max 8 and 5 animals (3 free).
                var appropriateBuildings = LogisticManager.Instance.GetAllBuildings<AnimalsBuilding>()
                    .Where(item => item != item.IsBeingBuilt && item.CurrentAnimalPrefab.Name == animalPrefab.Name)
                    .OrderByDescending(item => (item.MaxAnimalsCount - item.AnimalsInBuildingCount)).ToList();
                return appropriateBuildings.FirstOrDefault(); 
            }
        }
        else
        {
            return LogisticManager.Instance.GetClosestWarehouseForResource(resource,nearTo.transform.position);
        }
        return null;
    }
    #endregion
    public override void Execute()
    {
        // The Building check follows base.Execute, so a call whose building is gone is dropped
        // before anything is reserved or marked executed.
        base.Execute();
        if (Building == null)
        {
            LogisticManager.Instance.Unregister(this);
            return;
        }
        IsExecuted = true;

        _warehouse = GetWarehouse(_resource, Building);

        // On each early exit IsTransporting is reset so the building can request another
        // transport.
        if (_warehouse == null)
        {
            MessagesManager.Instance.AddMessageWithBuildOption("MESSAGE.NoWarehouseProperWarehouse",LogisticManager.Instance.GetWarehouseBuildingsByResources(_resource));
            LogisticManager.Instance.Unregister(this);
            _productionBuilding.IsTransporting = false;
            return;
        }
        if (!ReserveResource(Building, _resource, _amount))
        {
            Debug.Log("(TransportingOutResourcesCall) Couldn't reserve resource: " + _resource.LocalizedName + " because player does not have enough.");
            LogisticManager.Instance.Unregister(this);
            _productionBuilding.IsTransporting = false;
            return; 
        }

        // Because this is set before the coroutine starts, Coroutine reads storage from the
        // vehicle rather than _machine.
        _useOnlyVehicle = true;

        if (Building is ProductionBuilding)
        {
            (Building as ProductionBuilding).TransportingOutResourcesCall = this;
        }

        _productionBuilding.Transporter = Staff;

        // The vehicle coroutine is used whenever a vehicle was supplied; without one the staff
        // member walks.
        if ((_machine == null) && (_vehicle == null))
        {
            Staff.StartCoroutine(CoroutineOnFoot());
        }
        else
        {
            Staff.StartCoroutine(Coroutine());
        }
    }

    private IEnumerator Coroutine()
    {
        Staff.IsBusy = true;
        _vehicle.ExternalMachine = true;

        StoredResources storedResources = _useOnlyVehicle ? _vehicle.StoredResources : _machine.StoredResources;
        StoredResources storedResourcesBuilding = _productionBuilding.StoredProducts;

        // Stays false when the resource is only among the building's products. In that case
        // products are hauled and the whole vehicle capacity is taken from the reservation.
        bool transportResourceOut = false;

        foreach (Resource resource in _productionBuilding.StoredResources.Resources)
        {
            if (_resource == resource)
            {
                transportResourceOut = true;
                storedResourcesBuilding = _productionBuilding.StoredResources;
            }
        }

        Staff.TooltipAbove.Add("warehouse");
        yield return Staff.GoCollectMachinesCoroutine(new Machine[] { _vehicle });
        yield return Staff.TakeMachineOutCoroutine(_vehicle, null);
        yield return Staff.DriveToBuildingCoroutine(ReservedResource.Building);
        yield return new WaitForSeconds(3f);

        // Caps the take at what the vehicle can hold: capacity 20 with amount 50 gives 20.
        float reservedAmount = Mathf.Min(storedResources.AvailableCapacity, _amount);
        if (ReservedResource != null)
        {
            if (transportResourceOut)
            {
                storedResourcesBuilding.ReservedStoredResourcesList.Add(ReservedResource.TakeReserved(reservedAmount));
            }
            else
            {
                storedResourcesBuilding.ReservedStoredResourcesList.Add(
                    ReservedResource.TakeReserved(storedResources.AvailableCapacity));
            }
        }
        yield return Staff.DriveToBuildingCoroutine(_warehouse);
        yield return new WaitForSeconds(3f);

        if (transportResourceOut)
        {
            if (!(_warehouse is AnimalsBuilding))
            {
                float notMovedAmount = storedResourcesBuilding.Move(_warehouse.StoredResources, _resource, _amount);
                // A zero return from Move leads MoveAll to carry everything remaining in the
                // source storage to the warehouse as well.
                if (notMovedAmount == 0)
                {
                    storedResourcesBuilding.MoveAll(_warehouse.StoredResources);
                }
            }
        }
        else
        {
            storedResourcesBuilding.MoveAll(_warehouse.StoredResources);
        }

        // For animal buildings the moved amount becomes animals: a return of 3.7 floors to 3
        // spawns, each young with health drawn from 0.1 to 0.8.
        if (_warehouse is AnimalsBuilding)
        {
            int totalAnimalsToSpawn = Mathf.FloorToInt(storedResourcesBuilding.Move(_warehouse.StoredResources, _resource, _amount));
            for (int i = 0; i < totalAnimalsToSpawn; i++)
            {
                var animal = (_warehouse as AnimalsBuilding).SpawnAnimal(0, true);
                animal.Age = 0.1f;
                animal.Health = UnityEngine.Random.Range(0.1f, 0.8f);
            }
        }
        // Parking the vehicle comes before the flags are cleared, so the building counts as
        // transporting until the vehicle is back.
        yield return Staff.DriveMachinesBackToParkings(new Machine[] { _vehicle });

        _productionBuilding.IsTransporting = false;
        _productionBuilding.TransportingOutResourcesCall = null;

        // Reservations are released only after delivery, which keeps the reserved stock from being
        // claimed by other calls mid-trip.
        foreach (var reservedResource in ReservedResources)
        {
            reservedResource.ReleaseReserved();
        }
        Staff.TooltipAbove.Remove("warehouse");
        LogisticManager.Instance.Unregister(this);
    }

    private IEnumerator CoroutineOnFoot()
    {
        Staff.IsBusy = true;
        // The walking trip runs only if the building has products; either way the staff member
        // returns to the building and the call is closed.
        if (_productionBuilding.StoredProducts.HasAny)
        {
            yield return Staff.GoToBuildingCoroutine(_productionBuilding);
            yield return TransportProducedResourcesCoroutine(Staff);
            Staff.DrainEnergy(0.1f);
        }
        yield return Staff.ExitCurrentBuildingCoroutine();
        yield return Staff.GoToBuildingCoroutine(Building);

        _productionBuilding.TransportingOutResourcesCall = null;
        _productionBuilding.IsTransporting = false;

        foreach (var reservedResource in ReservedResources)
        {
            reservedResource.ReleaseReserved();
        }
        LogisticManager.Instance.Unregister(this);
    }

    private IEnumerator TransportProducedResourcesCoroutine(Staff staff)
    {
        // Warehouses are filtered to those with spare capacity and sorted by horizontal distance
        // from the staff member, so the first entry is the nearest one able to accept a product.
        var warehouseBuildings = LogisticManager.Instance.GetWarehouseBuildingsByResources(_productionBuilding.StoredProducts.Resources);
        var warehouseBuildingsList = warehouseBuildings.Where(wb => wb.Key.StoredResources.HasCapacity).OrderBy(wb => wb.Key.transform.position.XZDistance(staff.transform.position)).ToList();

        if (warehouseBuildingsList == null || warehouseBuildingsList.Count == 0)
        {
            yield break;
        }
        WarehouseBuilding warehouseBuilding = warehouseBuildingsList[0].Key;
        Resource resource = warehouseBuildingsList[0].Value;
        if (warehouseBuilding == null)
        {
            yield break;
        }
        // The tool is set before entering, and it is removed at the end even when nothing was
        // picked up.
        staff.SetTool(resource.TransportTool);
        yield return staff.EnterBuildingCoroutine(_productionBuilding, false, null, true);
        _productionBuilding.StoredProducts.Move(staff.StoredResources, resource, -1);
        // The warehouse leg is skipped when the pickup left the staff member carrying nothing.
        if (staff.StoredResources.HasAny)
        {
            yield return staff.ExitCurrentBuildingCoroutine();
            yield return staff.GoToBuildingCoroutine(warehouseBuilding);
            staff.TooltipAbove.RemoveProgress();
            yield return staff.EnterBuildingCoroutine(warehouseBuilding, true, null, true);
            staff.StoredResources.Move(warehouseBuilding.StoredResources, resource, -1);
        }
        if (staff.HasTool)
        {
            staff.RemoveTool();
        }
        yield return staff.ExitCurrentBuildingCoroutine();
    }
    [Serializable]
    public new class Model : BuildingCall.Model
    {
        public Resource.Model ResourceModel;
        public float Amount;
        public Guid StaffId;
        /// <summary>
        /// Nullable because walking transports have no vehicle; the Model constructor of the call
        /// then finds no matching machine and leaves _vehicle null.
        /// </summary>
        public Guid? VehicleId;

        public Model()
        { }

        public Model(TransportingOutResourcesCall call) : base(call)
        {
            ResourceModel = new Resource.Model(call._resource);
            Amount = call._amount;
            StaffId = call.Staff.Id;
            VehicleId = call._vehicle != null ? call._vehicle.Id : (Guid?)null;
        }
    }
}
