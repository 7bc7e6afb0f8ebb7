/*
 * Brings a resource into a production building, carried either on foot by a staff member or by a
 * vehicle that may tow a second machine. Execute reserves the amount through the base class's
 * ReserveResource, sets itself and its transporter on the destination building, then starts one of
 * two coroutines on that building. The vehicle coroutine repeats trips while warehouses are
 * waiting: drive to the reserved source, load, return and unload. Animals also ride as spawned
 * figures that are taken off on arrival. Both coroutines end by clearing the building's transport
 * state, releasing reservations and unregistering the call, and the nested Model saves the
 * resource, amount, staff and vehicle id.
 */
using Assets.Scripts.AI;
using Assets.Scripts.Machines;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class TransportingInResourcesCall : BuildingCall
{
    Resource _resourceNeeded;
    float _amount;
    public Staff Staff;

    Vehicle _vehicle;
    Machine _machine;

    ProductionBuilding _destinationBuilding;

    public List<int> DeliverAnimalsStages = new List<int>();

    private AnimalsSpawn _animalsSpawn;

    public TransportingInResourcesCall(Resource resourceNeeded, float amount, ProductionBuilding destinationBuilding, Staff staff, Vehicle vehicle, Machine machine) : base(destinationBuilding)
    {
        _resourceNeeded = resourceNeeded;
        _amount = amount;

        _destinationBuilding = destinationBuilding;

        Staff = staff;


        _vehicle = vehicle;
        _machine = machine;
    }

    /// <summary>
    /// Restores a saved call. The model holds no machine id, so _machine stays null and Coroutine
    /// then uses the vehicle itself as the cargo carrier.
    /// </summary>
    public TransportingInResourcesCall(Model model) : base(model)
    {
        _resourceNeeded = model.ResourceModel.GetObject() as Resource;
        _amount = model.Amount;
        _destinationBuilding = Building as ProductionBuilding;
        // FirstOrDefault leaves Staff or _vehicle null when no entry matches the saved id.
        Staff = LogisticManager.Instance.Staff.FirstOrDefault(s => s.Id == model.StaffId);
        _vehicle = LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.VehicleId) as Vehicle;
    }

    public override void Execute()
    {
        base.Execute();

        // Without a target building the call is unregistered and the destination's transporting
        // flag is cleared before anything is reserved.
        if (Building == null)
        {
            LogisticManager.Instance.Unregister(this);

            _destinationBuilding.IsTransporting = false;
            return;
        }

        IsExecuted = true;

        if (_resourceNeeded is AnimalAsResource)
        {
            // Animals are counted whole, so an amount of 2.7 becomes 2.
            _amount = Mathf.FloorToInt(_amount);
        }


        var hasReserved = ReserveResource(_resourceNeeded, _amount, Building.transform.position);


        // A failed reservation ends the call the same way as a missing building.
        if (Building == null || !hasReserved)
        {
            LogisticManager.Instance.Unregister(this);
            _destinationBuilding.IsTransporting = false;
            return;
        }

        if (Building is ProductionBuilding)
            (Building as ProductionBuilding).TransportingInResourcesCall = this;

        if (Building is ProductionBuilding)
            (Building as ProductionBuilding).Transporter = Staff;

        // With neither a vehicle nor a machine, the staff member carries the goods on foot.
        if (_vehicle == null && _machine == null)
        {
            Building.StartCoroutine(CoroutineOnFoot());
        }
        else
            Building.StartCoroutine(Coroutine());
    }

    IEnumerator Coroutine()
    {
        Staff.IsBusy = true;

        // When only a vehicle is given, _machine points at it so the rest of the code loads a
        // single storage. A separate machine is marked external and attached to the vehicle after
        // it is taken out.
        if (_machine == null)
            _machine = _vehicle;
        else
            _machine.ExternalMachine = true;

        // The staff member fetches the vehicle only after it is parked and ready, plus a
        // one-second pause.
        yield return new WaitUntil(() => _vehicle.IsParkedAndReadyToWork);
        yield return new WaitForSeconds(1);

        yield return Staff.GoCollectMachinesCoroutine(new Machine[] { _vehicle });
        yield return Staff.TakeMachineOutCoroutine(_vehicle, null);

        if (_machine != _vehicle)
        {
            _vehicle.Attach(_machine);
        }



        // The rigid body is made non-kinematic before driving, and again at the start of every
        // loading trip.
        if (_machine.RigidBody.isKinematic)
            _machine.RigidBody.isKinematic = false;


        var animalAsResource = _resourceNeeded is AnimalAsResource;

        // The outer loop makes full delivery trips. The inner do-while keeps loading while the
        // machine has capacity and warehouses are still waiting.
        while (AreWarehousesWaiting)
        {
            do
            {
                if (_machine.RigidBody.isKinematic)
                    _machine.RigidBody.isKinematic = false;

                yield return Staff.DriveToBuildingCoroutine(ReservedResource.Building);

                if (animalAsResource)
                {
                    // The first child whose name contains "spawn" anchors the animal figures.
                    // Without one, no animals are loaded on this pass.
                    var spawnsGameObjects = _machine.gameObject.FindChildrenWithNameContains(false, true, "spawn");

                    // spawn animals and take them

                    if (spawnsGameObjects.Count > 0)
                    {
                        _animalsSpawn = AnimalsSpawn.Create(spawnsGameObjects[0], null);


                        // Each pass takes one animal: the oldest assigned animal is spawned only
                        // while capacity exceeds i, the building slaughters one, and one reserved
                        // unit goes into the machine. With amount 3 and capacity 2, figures appear
                        // for i = 0 and 1, but TakeReserved(1) still runs for i = 2.
                        for (int i = 0; i < Mathf.FloorToInt(_amount); i++)
                        {
                            if (ReservedResource == null || ReservedResource.Building == null) continue;

                            var animalsBuilding = ReservedResource.Building as AnimalsBuilding;

                            if (!animalsBuilding.CanPickAnimals) continue;

                            var animal = animalsBuilding.AssignedAnimals.OrderByDescending(a => a.Age).FirstOrDefault();

                            if (animal == null)
                                continue;


                            if (_machine.StoredResources.AvailableCapacity > i)
                                _animalsSpawn.Spawn(animal);

                            animalsBuilding.Slaughter(false);

                            _machine.StoredResources.Add(ReservedResource.TakeReserved(1));

                            yield return new WaitForSeconds(2);
                        }

                        // After the animal passes, loading ends for this trip whatever capacity is
                        // left.
                        break;
                    }
                }

                else
                {
                    yield return new WaitForSeconds(3);  // simulate loading time
                    // Takes from the reservation as much as the machine's free capacity allows.
                    _machine.StoredResources.Add(ReservedResource.TakeReserved(_machine.StoredResources.AvailableCapacity));
                }

                // Once anything is loaded it goes to delivery. Otherwise the vehicle returns to
                // the destination, waits, and the loop may try the source again.
                if (_machine.StoredResources.HasAny)
                    break;

                yield return Staff.DriveToBuildingCoroutine(Building);
                yield return new WaitForSeconds(3);  // simulate loading time
            }
            while (_machine.StoredResources.HasCapacity && AreWarehousesWaiting);


            StoredResources destinationStoredResources = null;

            // Picks the destination storage by building type. For any other type it stays null.
            if (Building is ProductionBuilding)
            {
                destinationStoredResources = (Building as ProductionBuilding).StoredResources;
            }
            else if (Building is AnimalsBuilding)
            {
                destinationStoredResources = (Building as AnimalsBuilding).StoredResources;
            }
            else if (Building is WarehouseBuilding)
            {
                destinationStoredResources = (Building as WarehouseBuilding).StoredResources;
            }

            yield return Staff.DriveToBuildingCoroutine(Building);
            yield return new WaitForSeconds(3);  // simulate loading time

            _machine.StoredResources.MoveAll(destinationStoredResources);

            // Takes one spawned animal off every two seconds, once per unit of _amount. It then
            // moves the reservation's taken amount of its resource from the machine to the
            // destination.
            if (animalAsResource)
            {
                for (int i = 0; i < _amount; i++)
                {
                    _animalsSpawn.Take();
                    yield return new WaitForSeconds(2);
                }

                if (ReservedResource != null && ReservedResource.StoredResources != null)
                {
                    _machine.StoredResources.Move(destinationStoredResources, ReservedResource.StoredResources.Resource, ReservedResource.AmountTaken);
                }
            }

            // Cargo left after unloading ends the trips.
            if (_machine.StoredResources.HasAny)
                break;
        }


        if (_machine != null)
        {
            yield return Staff.DriveMachinesBackToParkings(_machine);
        }
        else
        {
            yield return Staff.DriveMachinesBackToParkings(_vehicle);
        }

        // Clears the destination's link to this call and its transporting flag, releases every
        // reservation and unregisters, in the same order as the on-foot path.
        _destinationBuilding.TransportingInResourcesCall = null;
        _destinationBuilding.IsTransporting = false;

        foreach (var item in ReservedResources)
        {
            item.ReleaseReserved();
        }

        LogisticManager.Instance.Unregister(this);
    }

    IEnumerator CoroutineOnFoot()
    {
        Staff.IsBusy = true;

        yield return TransportingFoodToBuildingCoroutine(Staff);

        yield return Staff.GoToBuildingCoroutine(Building);

        _destinationBuilding.TransportingInResourcesCall = null;
        _destinationBuilding.IsTransporting = false;

        foreach (var item in ReservedResources)
        {
            item.ReleaseReserved();
        }

        LogisticManager.Instance.Unregister(this);
    }

    IEnumerator TransportingFoodToBuildingCoroutine(Staff staff)
    {
        // Each round the staff fetches the resource, walks to the building, moves everything
        // carried into its storage, leaves, and loses 0.1 energy.
        while (AreWarehousesWaiting)
        {
            yield return GetResource(staff, false);

            yield return staff.GoToBuildingCoroutine(Building);

            if (Building != null)
            {
                staff.StoredResources.MoveAll(Building.StoredResources);
            }

            yield return staff.ExitCurrentBuildingCoroutine();

            staff.DrainEnergy(0.1f);
        }

        // Any tool still held after the last round is removed.
        if (staff.HasTool)
            staff.RemoveTool();
    }

    /// <summary>
    /// Finds buildings holding the resource near the position and replaces any earlier reservations
    /// with new ones from the logistic manager. Returns the total amount reserved, or 0 when the
    /// resource is null or no building has it.
    /// </summary>
    private float ReserveResourceTransport(Resource resource, float amount, Vector3? position, bool fullAmountRequired = true)
    {
        var buildings = LogisticManager.Instance.GetBuildingsWithResources(resource, position);

        if (resource == null || buildings == null || buildings.Count == 0)
            return 0;

        if (ReservedResources == null)
            ReservedResources = new List<ReservedResource>();

        ReservedResources.Clear();

        var resources = LogisticManager.Instance.TryToReserveResource(buildings, resource, amount, fullAmountRequired);

        ReservedResources.AddRange(resources);

        var sum = ReservedResources.Sum(item => item.AmountReserved);

        return sum;
    }

    [Serializable]
    public class Model : BuildingCall.Model
    {
        public Resource.Model ResourceModel;
        public float Amount;
        public Guid StaffId;
        /// <summary>
        /// Null when the call had no vehicle, that is, for on-foot transport.
        /// </summary>
        public Guid? VehicleId;

        public Model() { }

        public Model(TransportingInResourcesCall call) : base(call)
        {
            ResourceModel = new Resource.Model(call._resourceNeeded);

            Amount = call._amount;
            StaffId = call.Staff.Id;
            VehicleId = call._vehicle != null ? call._vehicle.Id : (Guid?)null;
        }
    }
}
