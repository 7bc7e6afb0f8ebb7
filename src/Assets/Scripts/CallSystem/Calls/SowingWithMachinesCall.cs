/*
 * Runs a sowing job in which a driver tows a sowing machine across the field, optionally with
 * extra crew riding on it, and can be saved and rebuilt from ids. Execute prepares the field and
 * builds row positions from the machine's width or row count. It then replays saved positions or
 * reserves seed and starts Coroutine. Coroutine gathers driver and crew through the synchronizer,
 * then drives position to position and sows each batch of plants after a speed-based delay.
 * Finally it returns leftover seed, sends crew home, parks both machines and unregisters the call.
 */
using Assets.Scripts;
using Assets.Scripts.Machines;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SowingWithMachinesCall : FieldPositionsCall
{
    [Serializable]
    public new class Model : FieldPositionsCall.Model
    {
        /// <summary>
        /// Missing objects are left as Guid.Empty, and MachineStaffIds stays null when there is no
        /// crew.
        /// </summary>
        public Guid FieldId;
        public Guid VehicleStaffId;
        public Guid[] MachineStaffIds;
        public Guid VehicleId;
        public Guid MachineId;
        public Resource.Model Resource;

        public Model() { }
        public Model(SowingWithMachinesCall call) : base(call)
        {
            if (call.Field != null) FieldId = call.Field.Id;
            if (call.VehicleStaff != null) VehicleStaffId = call.VehicleStaff.Id;
            if (call.SowingMachineStaff != null && call.SowingMachineStaff.Count > 0)
                MachineStaffIds = call.SowingMachineStaff.Select(s => s.Id).ToArray();
            if (call.Vehicle != null) VehicleId = call.Vehicle.Id;
            if (call.SowingMachine != null) MachineId = call.SowingMachine.Id;
            if (call.SeedResource != null) Resource = new Resource.Model(call.SeedResource);
        }

        public override Call GetCall()
        {
            return new SowingWithMachinesCall(this);
        }
    }
    private SowingCall.SowingCallListener _listener;
    public SowingWithMachinesCall(SowingCall.SowingCallListener listener, Field field, SeedResource seedResource, Vehicle vehicle, Staff vehicleStaff, SowingMachine sowingMachine, List<Staff> sowingMachineStaff) : base(listener, seedResource)
    {
        Field = field;
        SeedResource = seedResource;
        Vehicle = vehicle;
        VehicleStaff = vehicleStaff;
        SowingMachine = sowingMachine;
        SowingMachineStaff = sowingMachineStaff;
        _listener = listener;
    }


    public SowingWithMachinesCall(Model model) : base(model)
    {
        _listener = CallListener as SowingCall.SowingCallListener;
        Field = LogisticManager.Instance.Fields.FirstOrDefault(s => s.Id == model.FieldId);
        SeedResource = model.Resource.GetObject() as SeedResource;

        // Each saved object is reused only if LogisticManager reports it free for this call. All
        // three ids are then claimed in UsedObjects, whether or not they resolved.
        VehicleStaff = LogisticManager.Instance.IsObjectFreeForCall(model.VehicleStaffId,this) ? LogisticManager.Instance.Staff.FirstOrDefault(s => s.Id == model.VehicleStaffId) : null;
        Vehicle = LogisticManager.Instance.IsObjectFreeForCall(model.VehicleId, this) ?  LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.VehicleId) as Vehicle: null;
        SowingMachine = LogisticManager.Instance.IsObjectFreeForCall(model.MachineId, this) ? LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.MachineId) as SowingMachine : null;

        UsedObjects.Add(model.VehicleStaffId); UsedObjects.Add(model.VehicleId); UsedObjects.Add( model.MachineId);
         
        // The job cannot run without both machines, so the rebuilt call is marked executed and
        // interrupted and unregistered. Whichever machine was found is parked, and the driver is
        // sent home.
        if (Vehicle == null || SowingMachine == null)
        {
            IsExecuted = true;
            IsInterrupted = true;
            LogisticManager.Instance.Unregister(this);
            if (Vehicle != null)
                Vehicle.PutMachineToParking();
            else if (SowingMachine != null)
                SowingMachine.PutMachineToParking();
            if (VehicleStaff != null)
            {
                VehicleStaff.BackToHome();
            }
            return;
        }

        // A missing driver is replaced by a freshly spawned external worker with randomized
        // statistics, placed at the vehicle.
        if (VehicleStaff == null)
        {
            VehicleStaff = GameManager.Spawn(GameManager.Staff, Vehicle.transform.position);
            VehicleStaff.SetStatistics(StaffHeader.Randomize(false));
            VehicleStaff.ExternalStaff = true;
        }

        SowingMachineStaff = new List<Staff>();
        // Crew members are restored only when they still exist and are free; each one kept is
        // claimed in UsedObjects.
        if (model.MachineStaffIds != null)
            foreach (var item in model.MachineStaffIds)
            {
                var staff = LogisticManager.Instance.Staff.FirstOrDefault(s => s.Id == item);
                if (staff != null && LogisticManager.Instance.IsObjectFreeForCall(staff.Id, this))
                {
                    SowingMachineStaff.Add(staff);
                    UsedObjects.Add(item);
                }
            }


    }

    protected override bool IsMachineCall => true;

    public SeedResource SeedResource { get; private set; }
    public Vehicle Vehicle { get; private set; }
    public Staff VehicleStaff { get; private set; }
    public SowingMachine SowingMachine { get; private set; }
    public List<Staff> SowingMachineStaff { get; private set; }
    /// <summary>
    /// True when the machine has riding crew, which adds the boarding and leaving phases to
    /// Coroutine.
    /// </summary>
    bool RequiresMoreStaff { get => SowingMachineStaff != null && SowingMachineStaff.Count > 0; }
    Vector3 staffOldForward = new Vector3();
    public override void Execute()
    {
        // No seed means the call is marked interrupted, but setup still runs so Coroutine can wind
        // down normally.
        if (SeedResource == null)
        {
            IsInterrupted = true;
        }
        if (Field.State == FieldState.Seeding)
        {
            Field.PrepareFieldForSowing();
        }
        if (VehicleStaff != null)
            VehicleStaff.IsBusy = true;

        base.Execute();
        IsExecuted = true;
        if (Field.State == FieldState.Seeding)
        {
            // A machine with a positive row count gets that many rows. Otherwise rows are spaced
            // by the machine's working width.
            int seedingRowsCount = SowingMachine.SowingRowsCount;
            if (seedingRowsCount > 0)
            {
                GenerateRowFieldsPositions(seedingRowsCount, 0f, false);
            }
            else
            {
                GenerateRowFieldsPositions(SowingMachine.WorkingWidth, 7 );
            }
            if (_loadModel != null)
            {
                // Saved positions are matched to generated ones within 0.1 units on the XZ plane.
                // Each match has its plants sown, becomes the last position and is removed before
                // being finished.
                if (ArePositionsWaiting && _loadModel != null && _loadModel.PositionsDone != null && _loadModel.PositionsDone.Length > 0)
                {
                    foreach (var item in _loadModel.PositionsDone)
                    {
                        for (int i = 0; i < _positionsWaiting.Count; i++)
                        {
                            var pos = _positionsWaiting[i];
                            if (Extensions.XZDistance(item, pos.Position) < 0.1f)
                            {
                                foreach (var p in pos.Plants)
                                {
                                    p.Sow(true);
                                }
                                _lastPosition = pos;
                                _positionsWaiting.RemoveAt(i);
                                FinishPosition(pos);
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                // Unlike the manual call, the amount reserved here is not rounded up.
                float resourceAmount = Field.GetSeedResourceAmountForSowing(SeedResource);
                ReserveResource(SeedResource, resourceAmount, Field.transform.position, true, false);
            }
        }
        _listener.SetWorkingMachines(Vehicle);
        _listener.SetWorkingMachines(SowingMachine);

        _listener.SetStaff(SowingMachineStaff);
        _listener.SetStaff(VehicleStaff);

        Field.StartCoroutine(Coroutine());
    }

    public IEnumerator Coroutine()
    {
        VehicleStaff.IsBusy = true;
        Vehicle.IsBusyExecutingCall = true;
        SowingMachine.IsBusyExecutingCall = true;

        // Gives the driver and machines a 3 second pause before the driver's current activity is
        // broken off.
        yield return new WaitForSeconds(3);

        VehicleStaff.BreakCoroutines(true);
        yield return VehicleStaff.ClearTool();

        if (RequiresMoreStaff)
        {
            // Phase one waits for every crew member plus the driver, whose VehicleStaffCoroutine1
            // also increments the synchronizer. Phase two waits only for the crew boarding the
            // machine.
            SetSynchronizer(1 + SowingMachineStaff.Count);
            int staffNum = 0;
            foreach (var staff in SowingMachineStaff)
            {
                // Random.value * 9 + 1 gives each crew member a start delay between 1 and 10
                // seconds, and staffNum spreads them across the field bounds.
                Field.StartCoroutine(MachineStaffCoroutine1(staff, Field, UnityEngine.Random.value * 9 +1, staffNum));
                staffNum++;
            }
            Field.StartCoroutine(VehicleStaffCoroutine1());
            yield return WaitForSynchronizer();

            SetSynchronizer(SowingMachineStaff.Count);

            foreach (var staff in SowingMachineStaff)
            {
                Field.StartCoroutine(MachineStaffCoroutine2(staff, UnityEngine.Random.value * 2 + 1));
            }

            yield return WaitForSynchronizer();
        }
        else
        {
            // Without crew, the driver's preparation runs inline, and its synchronizer increment
            // has nothing waiting on it.
            yield return VehicleStaffCoroutine1();
        }

        while (ShouldWork)
        {
            // Each pass of the outer loop drives to the first position again, runs the machine
            // along the next positions, and stops it when they run out.
            FieldPosition position = GetPosition(0);
            yield return VehicleStaff.DriveToFieldCoroutine(Field, position.Position);

            SowingMachine.StartWork();

            while (ShouldWork)
            {
                position = GetNextPosition();
                if (position == null)
                    break;
                // Stops the pass when the listener's MonoBehaviour has been destroyed.
                if (_listener.GetMonoBehaviour() == null)
                    break;
                yield return VehicleStaff.MachineMovementCoroutine(position.Position,approximation:Vehicle.APPROXIMATION_CLOSE);
                if (SowingMachine.AnimationStateSowing != StaffMeshState.Idling)
                {
                    foreach (var staff in SowingMachineStaff)
                    {
                        staff.SetState(SowingMachine.AnimationStateSowing);
                    }
                    yield return new WaitForEndOfFrame();
                }

                // Sowing runs in its own coroutine, delayed by the vehicle's speed relative to the
                // machine's work point. The loop can therefore move on before the plants appear.
                Field.StartCoroutine(SowPlants(position.Plants,Vehicle.GetDelayByVelocity(SowingMachine.WorkPoint.transform.position)));
                FinishPosition(position);
            }
            foreach (var staff in SowingMachineStaff)
            {
                staff.SetState(SowingMachine.AnimationStateIdling);
            }
            yield return new WaitForEndOfFrame();
            SowingMachine.StopWork();
        }
        Field.FinishSowing(SowingMachineStaff, SowingMachine);

        yield return ReturnResource(SowingMachine, VehicleStaff);
        if (RequiresMoreStaff)
        {
            float delay = 1;
            foreach (var staff in SowingMachineStaff)
            {
                // Starting from delay 1, crew members leave at 2, 3, 4 seconds and so on, so they
                // do not step off together.
                staff.StartCoroutine(MachineStaffCoroutine3(staff, delay += 1));
            }
        }
        // Machine busy flags are cleared only after both machines are back at their parkings.
        yield return VehicleStaff.DriveMachinesBackToParkings(new List<Machine>() { Vehicle, SowingMachine });
        Vehicle.IsBusyExecutingCall = false;
        SowingMachine.IsBusyExecutingCall = false;
        yield return VehicleStaff.BackToHome();
        LogisticManager.Instance.Unregister(this);
        FinishCall();
    }

    /// <summary>
    /// Skips plain Idling; any other state is applied to the staff after the given wait.
    /// </summary>
    private IEnumerable AnimateWithDelay(Staff staff, StaffMeshState state, float time)
    {
        if (state == StaffMeshState.Idling)
            yield break;

        yield return new WaitForSeconds(time);
        staff.SetState(state);
    }

    /// <summary>
    /// Seed is taken from the machine's store straight away, one per-action amount per plant, and
    /// the driver loses 0.01 energy. The plants are marked sown in unit-sized bounds only after the
    /// delay.
    /// </summary>
    IEnumerator SowPlants(List<PlantMeshInfo> plants, float delay)
    {
        for (int i = 0; i < plants.Count; i++)
        {
            SowingMachine.StoredResources.Take(SeedResource, SeedResource.GetAmountPerAction(), true, true);
        }
        VehicleStaff.DrainEnergy(0.01f);
        yield return new WaitForSeconds(delay);
        for (int i = 0; i < plants.Count; i++)
        {
            Field.Sown(new Bounds(plants[i].AbsolutePosition, Vector3.one));
        }
    }

    IEnumerator VehicleStaffCoroutine1()
    {
        yield return new WaitWhile(() => VehicleStaff.IsWandering);
        if (VehicleStaff.IsInBuilding)
        {
            yield return VehicleStaff.ExitCurrentBuildingCoroutine();
        }
        VehicleStaff.TooltipAbove.Add("machines");
        yield return VehicleStaff.GoCollectMachinesCoroutine(new List<Machine>() { Vehicle, SowingMachine });

        // The machine is loaded trip by trip while positions and warehouses are pending and it
        // holds less than one action's worth of seed. Loading stops early once the machine's
        // storage is full.
        while (ArePositionsWaiting == true && SeedResource != null && SowingMachine.StoredResources.Amount(SeedResource) < SeedResource.GetAmountPerAction()
            && AreWarehousesWaiting)
        {
            yield return GetResourceDrive(VehicleStaff);
            if (!SowingMachine.StoredResources.HasCapacity)
                break;
        }
        if (!VehicleStaff.IsOnField(Field))
        {
            yield return VehicleStaff.DriveToFieldCoroutine(Field);
        }

        Synchronizer++;
    }

    IEnumerator MachineStaffCoroutine1(Staff staff, Field field, float delay, int staffNumber)
    {
        staff.IsBusy = true;
        // The delay is waited twice, first with a floor of 1 second before breaking the worker's
        // coroutines and again after clearing its tool.
        yield return new WaitForSeconds(Mathf.Max(1, delay));
        staff.BreakCoroutines(true);
        yield return staff.ClearTool();
        yield return new WaitForSeconds(delay);
        yield return staff.ExitCurrentBuildingCoroutine();
        staff.TooltipAbove.Add(Field.WorkTooltip);
        yield return staff.GoToBoundsCoroutine(field.GetBounds(), true, staffNumber);

        Synchronizer++;
    }


    IEnumerator MachineStaffCoroutine2(Staff staff, float delay)
    {
        // Crew already riding the machine skip boarding but still count toward the synchronizer.
        if (!staff.IsInMachine)
        {
            yield return new WaitForSeconds(delay);
            yield return staff.SimpleMovementCoroutine(SowingMachine.transform.position);
            // The worker takes the first socket without staff attached.
            var socket = SowingMachine.StaffSockets.FirstOrDefault(s => !s.HasStaffAttached);

            socket.Attach(staff, true);

            // Two frames pass after attaching before the machine's idle animation is applied.
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            if (SowingMachine.AnimationStateIdling != StaffMeshState.Idling)
            {
                staff.SetState(SowingMachine.AnimationStateIdling);
            }
            yield return new WaitForEndOfFrame();
            // The worker faces the machine's rear, and the previous facing is kept in
            // staffOldForward, one field shared by all crew.
            staffOldForward = staff.StaffMesh.transform.forward;
            staff.StaffMesh.transform.forward = -SowingMachine.transform.forward;
        }
        Synchronizer++;
    }

    private IEnumerator MachineStaffCoroutine3(Staff staff, float delay)
    {
        // Riding crew are detached from whichever socket holds them before the staggered wait;
        // crew not on the machine go home at once.
        if (staff.IsInMachine)
        {
            foreach (var pos in SowingMachine.StaffSockets)
            {
                if (pos.AttachedStaff == staff)
                {
                    pos.Detach();
                    break;
                }
            }
            yield return new WaitForSeconds(delay);
        }
        yield return staff.BackToHome();
    }
    public override Call.Model GetModel()
    {
        return new Model(this);
    }
}
