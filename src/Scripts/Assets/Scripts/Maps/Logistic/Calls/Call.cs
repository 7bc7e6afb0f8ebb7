/*
 * Base type for logistic jobs aimed at a listener, either a building or a field. It holds the
 * reserved resources and a synchronizer counter for coordinating staff. It also provides
 * coroutines that fetch resources from reservations, share them between staff and return leftovers
 * to warehouses. Execute and Interrupt are the entry points that subclasses extend. GetModel and
 * the Model type save a call's listener id, flags and reservations; the Model constructor restores
 * them.
 */
using I2.Loc;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;

public class Call
{
    protected Resource resource;
    private bool _IsExecuted;
    private bool _isInterrupted;
    public List<Staff> StaffList;
    protected int Synchronizer;
    protected int SynchronizerTarget;
    protected List<ReservedResource> ReservedResources;
    public List<Guid> UsedObjects = new List<Guid>();
    /// <summary>
    /// Area size passed to GetAmountPerAction to work out how much one action uses.
    /// </summary>
    protected float callAreaSize = 1;

    /// <summary>
    /// Starts with an empty reservation list, so the reservation helpers can iterate without a null
    /// check.
    /// </summary>
    public Call()
    {
        ReservedResources = new List<ReservedResource>();
    }

    public Call(Listener listener)
        : this()
    {
        ListenerObject = listener;
    }

    public Call(Listener listener, Resource resource)
        : this(listener)
    {
        this.resource = resource;
    }

    /// <summary>
    /// The listener is looked up by saved id among buildings first, then fields; if neither
    /// matches, ListenerObject stays null.
    /// </summary>
    public Call(Model model)
        : this()
    {
        IsInterrupted = model.IsInterrupted;
        var building = LogisticManager.Instance.Buildings.FirstOrDefault(b => b.Id == model.ListenerId);
        if (building != null)
        {
            ListenerObject = building;
        }
        else
        {
            var field = LogisticManager.Instance.Fields.FirstOrDefault(f => f.Id == model.ListenerId);
            if (field != null)
            {
                ListenerObject = field;
            }
        }

        if (model.ReservedResources != null)
        {
            foreach (var reservedResource in model.ReservedResources)
            {
                ReservedResource reservedResourceCall = reservedResource.GetObject();
                ReservedResources.Add(reservedResourceCall);
            }
        }
    }

    protected virtual bool IsMachineCall
    {
        get { return false; }
    }

    public Listener ListenerObject { get; protected set; }

    public bool IsExecuted
    {
        get { return _IsExecuted; }
        protected set { _IsExecuted = value; }
    }

    public bool IsInterrupted
    {
        get { return _isInterrupted; }
        protected set { _isInterrupted = value; }
    }

    /// <summary>
    /// Subclasses call this first; for a field listener it sets JobWorking.
    /// </summary>
    public virtual void Execute()
    {
        if (ListenerObject is Assets.Scripts.Field)
        {
            ((Assets.Scripts.Field)ListenerObject).JobWorking = true;
        }
    }

    /// <summary>
    /// Staff who are resting when the call is interrupted get their energy set back to MAX_ENERGY.
    /// </summary>
    public virtual void Interrupt()
    {
        IsInterrupted = true;
        if (StaffList != null)
        {
            foreach (Staff staff in StaffList.Where(staff => staff.IsResting))
            {
                staff.Energy = Staff.MAX_ENERGY;
            }
        }
    }

    /// <summary>
    /// Inside a glasshouse the staff enters it unless already there. On an open field the staff
    /// walks into the field bounds if outside them, then is marked as being in no building.
    /// </summary>
    protected IEnumerator GoToFieldOrGlasshouse(Staff staff)
    {
        Assets.Scripts.Field field = ListenerObject as Assets.Scripts.Field;
        if (field.IsGlassHouse)
        {
            if (staff.CurrentBuilding != field.GlassHouse)
            {
                yield return staff.EnterBuildingCoroutine(field.GlassHouse);
            }
        }
        else
        {
            if (!staff.IsOnBounds(ListenerObject.GetBounds()))
            {
                yield return staff.GoToBoundsCoroutine(field.GetBounds());
            }
            staff.CurrentBuilding = null;
        }
    }

    /// <summary>
    /// WaitForSynchronizer suspends until Synchronizer reaches the target set by SetSynchronizer,
    /// which resets the counter to zero.
    /// </summary>
    protected bool IsSynchronized
    {
        get { return Synchronizer >= SynchronizerTarget; }
    }

    protected void SetSynchronizer(int synchronizerTarget)
    {
        Synchronizer = 0;
        SynchronizerTarget = synchronizerTarget;
    }

    protected IEnumerator WaitForSynchronizer()
    {
        yield return new WaitUntil(() => IsSynchronized);
    }

    /// <summary>
    /// The first reservation not yet fully taken, or null when all are taken or none exist.
    /// </summary>
    protected ReservedResource ReservedResource
    {
        get
        {
            return ReservedResources.FirstOrDefault(item => !item.IsAllTaken);
        }
    }

    public bool AreWarehousesWaiting
    {
        get { return ReservedResources != null && ReservedResources.Any(item => item != null && !item.IsAllTaken); }
    }

    /// <summary>
    /// Reserves from buildings that hold the resource near position. With no source, it posts a
    /// build suggestion and interrupts the call. The reservation list is replaced, not appended. A
    /// shortfall fails the call, except that a partial animal reservation counts as success; e.g.
    /// asking 10 and reserving 6 fails for ordinary resources but succeeds for animals.
    /// </summary>
    protected bool ReserveResource(Resource resource, float amount, Vector3? position, bool fullAmountRequired = true, bool checkExpire = true, bool allowMessage = true)
    {
        List<Building> buildingsWithResource = LogisticManager.Instance.GetBuildingsWithResources(resource, position, checkExpire);

        if (buildingsWithResource.Count == 0)
        {
            Building building = LogisticManager.Instance.GetWarehouseBuildingsByResources(resource);
            if (allowMessage)
            {
                MessagesManager.Instance.AddMessageWithBuildOption("NoWarehouseWithResource", building);
            }
            Interrupt();
            return false;
        }

        ReservedResources = LogisticManager.Instance.TryToReserveResource(buildingsWithResource, resource, amount, fullAmountRequired);
        float reservedAmount = ReservedResources.Sum(item => item.AmountReserved);

        // The epsilon tolerance keeps rounding error from turning a full reservation into a
        // shortfall.
        if (reservedAmount - amount < -float.Epsilon)
        {
            if (resource is AnimalAsResource && reservedAmount > 0)
            {
                return true;
            }
            if (allowMessage)
            {
                MessagesManager.Instance.AddMessage(true, String.Format(LocalizationManager.GetTermTranslation("NotEnoughResourceForResevation"), LocalizationManager.GetTermTranslation(resource.DisplayName)));
            }
            Interrupt();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reserves straight from the given building without checking availability, and always reports
    /// success.
    /// </summary>
    protected bool ReserveResource(Building building, Resource resource, float amount)
    {
        ReservedResources = new List<ReservedResource>
        {
            new ReservedResource(building, building.StoredResources, resource, amount)
        };

        return true;
    }

    protected void ReleaseReservedResources()
    {
        if (ReservedResources == null || ReservedResources.Count == 0)
        {
            return;
        }

        foreach (ReservedResource reservedResource in ReservedResources)
        {
            if (reservedResource != null)
            {
                reservedResource.ReleaseReserved();
            }
        }
    }

    /// <summary>
    /// Enough means at least one action's worth for the current call area.
    /// </summary>
    protected bool StaffHasEnoughResource(Staff staff)
    {
        if (resource == null)
        {
            return false;
        }
        return staff.StoredResources.Amount(resource) >= resource.GetAmountPerAction(callAreaSize);
    }

    /// <summary>
    /// Takes half of what the most-loaded staff member carries, rounded down to whole actions. For
    /// example, 25 carried with 4 per action gives 12.5, minus 12.5 % 4 = 0.5, so 12 is moved. The
    /// result is whether the receiver now carries any of the resource.
    /// </summary>
    protected bool GetResourceFromOtherStaff(Staff staff)
    {
        Staff mostFreightedStaff = StaffList.FirstOrDefault(s => s.StoredResources.Amount(resource) == StaffList.Max(s2 => s2.StoredResources.Amount(resource)));

        float divider = mostFreightedStaff.StoredResources.Amount(resource) * 0.5f;
        divider -= divider % resource.GetAmountPerAction(callAreaSize);

        if (divider > 0)
        {
            staff.SetTool(resource.TransportTool);
        }
        staff.StoredResources.Add(mostFreightedStaff.StoredResources.Take2(resource, divider), true);

        return staff.StoredResources.Amount(resource) > 0;
    }

    /// <summary>
    /// Hands one action's worth to another staff member not waiting in a house. The giver is marked
    /// as waiting and the receiver as not waiting; the method returns false if no such member
    /// exists.
    /// </summary>
    public bool GiveResourceToOtherStaff(Staff staff)
    {
        Staff distributor = StaffList.FirstOrDefault(item => item != staff && item.WaiteInHouse == false);
        if (distributor == null)
        {
            return false;
        }

        staff.WaiteInHouse = true;

        float amount = staff.StoredResources.Take(resource, resource.GetAmountPerAction(callAreaSize));
        distributor.StoredResources.Add(resource, amount);
        distributor.WaiteInHouse = false;

        return true;
    }

    /// <summary>
    /// Runs when forced or when the staff's store is full. It tries the closest warehouse, then a
    /// second lookup that passes checkCapacity, and enters through the entrance nearest the staff.
    /// Resources are deposited only if the warehouse can store the amount, but the staff's store is
    /// cleared either way.
    /// </summary>
    protected IEnumerator ReturnResource(Staff staff, bool force = true, bool checkCapacity = false)
    {
        if (staff == null || staff.StoredResources.Resource == null)
        {
            yield break;
        }

        if (force || !staff.StoredResources.HasCapacity)
        {
            if (staff.StoredResources.HasAny)
            {
                WarehouseBuilding warehouse = LogisticManager.Instance.GetClosestWarehouseForResource(staff.StoredResources.Resource, staff.transform.position);
                if (warehouse == null)
                {
                    warehouse = LogisticManager.Instance.GetClosestWarehouseForResource(staff.StoredResources.Resource, staff.transform.position, checkCapacity);
                }
                if (warehouse != null)
                {
                    Entrance entrance = warehouse.GetClosestEntranceForStuff(staff.transform.position);
                    yield return staff.ExitCurrentBuildingCoroutine(entrance.transform);
                    yield return staff.EnterBuildingCoroutine(warehouse, true);
                    if (warehouse.HasStorageCapability((staff.StoredResources.Amount(staff.StoredResources.Resource))))
                    {
                        warehouse.StoredResources.Add(staff.StoredResources.Take2(staff.StoredResources.Resource), true);
                    }
                    yield return staff.ExitCurrentBuildingCoroutine();
                }
            }

            staff.StoredResources.Clear();
        }
    }

    /// <summary>
    /// True when the staff carries nothing or a closest warehouse exists for what it carries.
    /// </summary>
    protected bool CanReturnResource(Staff staff)
    {
       
        if (staff.StoredResources.Resource == null)
            return true;

        if (staff.StoredResources.HasAny)
        {
            WarehouseBuilding warehouse = LogisticManager.Instance.GetClosestWarehouseForResource(staff.StoredResources.Resource, staff.transform.position);
            return warehouse != null;
        }

        return true;
    }

    /// <summary>
    /// Unless forced, this does nothing while the machine still has capacity. It unloads the
    /// smallest stored resource first, driving to the closest warehouse for each. If any resource
    /// has no warehouse, the whole store is cleared, which ends the loop. A five-second wait
    /// follows.
    /// </summary>
    protected IEnumerator ReturnResource(Machine machine, Staff staff, bool force = true, bool UnitsMetters = true)
    {
        if (machine == null || staff == null)
        {
            yield break;
        }

        if (!force && machine.StoredResources.HasCapacity)
        {
            yield break;
        }


        while (machine.StoredResources.HasAny)
        {
            StoredResource storedResource = machine.StoredResources.StoredResourcesList.OrderBy(r => r.Amount).FirstOrDefault();
            WarehouseBuilding warehouse = LogisticManager.Instance.GetClosestWarehouseForResource(storedResource.Resource, machine.transform.position);


            if (warehouse != null)
            {
                yield return staff.DriveToBuildingCoroutine(warehouse);
                machine.StoredResources.Move(warehouse.StoredResources, storedResource.Resource, -1f, UnitsMetters);
            }
            else
            {
                machine.StoredResources.Clear();
            }
        }
        yield return new WaitForSeconds(5);
    }

    protected float TakeStaffCurentResource(Staff staff)
    {
        
        float amount = staff.StoredResources.Take(resource, resource.GetAmountPerAction(callAreaSize));
        return amount;
    }

    /// <summary>
    /// Exits the current building only when the staff is not already at the reserving building,
    /// then collects from the first reservation not fully taken.
    /// </summary>
    protected IEnumerator GetResourceFromWaitingWarehouses(Staff staff)
    {
        ReservedResource reservation = ReservedResources.FirstOrDefault(item => !item.IsAllTaken);

        if (staff.CurrentBuilding != reservation.Building)
        {
            yield return staff.ExitCurrentBuildingCoroutine();
        }

        yield return staff.GoCollectReservedResource(reservation);
    }

    /// <summary>
    /// Stops early if the staff already carries enough. Otherwise it collects from waiting
    /// reservations, then, when checkIfEnough is set and the staff is still short, borrows from the
    /// most-loaded teammate.
    /// </summary>
    protected IEnumerator GetResource(Staff staff, bool checkIfEnough = true)
    {
        if (StaffHasEnoughResource(staff))
        {
            yield break;
        }

        if (AreWarehousesWaiting)
        {
            yield return GetResourceFromWaitingWarehouses(staff);
        }
        if (checkIfEnough && !StaffHasEnoughResource(staff))
        {
            GetResourceFromOtherStaff(staff);
        }
    }
    /// <summary>
    /// Driving variant: collects from the current reservation only, with no fallback to other
    /// staff.
    /// </summary>
    protected IEnumerator GetResourceDrive(Staff staff)
    {
        if (StaffHasEnoughResource(staff))
        {
            yield break;
        }

        if (AreWarehousesWaiting)
        {
            yield return staff.DriveCollectReservedResource(ReservedResource);
        }
    }

    /// <summary>
    /// Reservations are released before the listener is notified, so the listener sees the
    /// resources freed.
    /// </summary>
    protected void FinishCall()
    {
        ReleaseReservedResources();
        ListenerObject.JobFinished(this);
    }

    /// <summary>
    /// Subclasses that can be saved override this to return their own model.
    /// </summary>
    public virtual Model GetModel()
    {
        return null;
    }

    #region Model
    [Serializable]
    public class Model
    {
        public Guid ListenerId;
        public bool IsExecuted;
        public bool IsInterrupted;
        public ReservedResource.Model[] ReservedResources;
        public ReservedResource.Model CurrentReservedResource;

        public Model()
        {
        }

        public Model(Call call)
        {

            if (call.ListenerObject != null)
            {
                ListenerId = call.ListenerObject.GetId();
            }
            IsExecuted = call.IsExecuted;
            IsInterrupted = call.IsInterrupted;
            if (call.ReservedResources != null && call.ReservedResources.Count > 0)
            {
                ReservedResources = call.ReservedResources.Select(r => new ReservedResource.Model(r)).ToArray();
            }
        }

        public virtual Call GetCall()
        {
            return null;
        }
    }
    #endregion

    /// <summary>
    /// Implemented by whatever a call works for; JobFinished is how FinishCall hands the completed
    /// call back.
    /// </summary>
    public interface Listener
    {
        Bounds GetBounds();
        Guid GetId();
        MonoBehaviour GetMonoBehaviour();
        void JobFinished(Call call);
    }
}
