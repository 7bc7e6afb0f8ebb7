/*
 * Runs a field harvest in which a combine harvester and a second machine cut plants row by row
 * while a tractor-drawn chest trailer takes the crop. Execute checks warehouse space and may ask
 * the player whether to go ahead. It then builds row positions from the machine's width and starts
 * Coroutine, which waits for that answer and runs CombineHarvesterCoroutine until the work stops.
 * The combine drives to the trailer in SpillCorn and moves its own stored resources and the
 * machine's into it. The coroutines share _innerSynchronizer for the optional machine crew,
 * _machineStaffWorking for the crew animation loop, and additionalAmount for hay carried from one
 * pile to the next. The nested Model saves the ids of the two drivers and four machines so a call
 * can be rebuilt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Machines;
using Pathfinding;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// Builds on ChestTrailerCall and uses members it does not declare, such as
/// StartChestTrailerCoroutine, SetSynchronizer, WaitForSynchronizer, GetNextPosition,
/// FinishPosition, ShouldWork, IsReadyForCorn and _listener.
/// </summary>
public class HarvestingWithCombineHarvesterCall : ChestTrailerCall
{
    /// <summary>
    /// Builds a new call from explicit participants; a null machineStaff becomes an empty list, so
    /// later Count checks need no null test.
    /// </summary>
    public HarvestingWithCombineHarvesterCall(Field field, Staff chestTrailerStaff, Vehicle tractor, Machine chestTrailer, Staff combineHarvesterStaff, Vehicle combineHarvester, Machine machine, List<Staff> machineStaff = null, Resource harvestedResource = null) : base(field)
    {
        TractorStaff = chestTrailerStaff;
        Tractor = tractor;
        ChestTrailer = chestTrailer;
        CombineHarvesterStaff = combineHarvesterStaff;
        CombineHarvester = combineHarvester;
        Machine = machine;
        MachineStaff = machineStaff;

        if (MachineStaff == null) MachineStaff = new List<Staff>();

        _harvestedResource = harvestedResource;

        // Without an explicit resource, the machine's Resource name is tried first, then the
        // combine's. If both are empty the field stays null, and cut plants keep whatever resource
        // Cut returns.
        if (_harvestedResource == null)
        {
            if (!string.IsNullOrEmpty(machine.Resource))
            {
                _harvestedResource = GameManager.GetResource(machine.Resource);
            }
            else if (!string.IsNullOrEmpty(combineHarvester.Resource))
            {
                _harvestedResource = GameManager.GetResource(combineHarvester.Resource);
            }
        }
    }

    /// <summary>
    /// Rebuilds a call from a saved Model. Each participant is looked up by id only if
    /// LogisticManager reports it free for this call; otherwise the property stays null.
    /// </summary>
    public HarvestingWithCombineHarvesterCall(Model model) : base(model)
    {
        TractorStaff = LogisticManager.Instance.IsObjectFreeForCall(model.TractorStaffId, this) ? LogisticManager.Instance.Staff.FirstOrDefault(s => s.Id == model.TractorStaffId) : null;
        Tractor = LogisticManager.Instance.IsObjectFreeForCall(model.TractorId, this) ? LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.TractorId) as Vehicle : null;
        ChestTrailer = LogisticManager.Instance.IsObjectFreeForCall(model.ChestTrailerId, this) ? LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.ChestTrailerId) : null;
        CombineHarvesterStaff = LogisticManager.Instance.IsObjectFreeForCall(model.CombineHarvesterStaffId, this) ? LogisticManager.Instance.Staff.FirstOrDefault(s => s.Id == model.CombineHarvesterStaffId) : null;
        CombineHarvester = LogisticManager.Instance.IsObjectFreeForCall(model.CombineHarvesterId, this) ? LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.CombineHarvesterId) as Vehicle : null;
        Machine = LogisticManager.Instance.IsObjectFreeForCall(model.MachineId, this) ? LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.MachineId) : null;

        // The harvest cannot run without both vehicles and both machines, so the call is marked
        // executed and interrupted and is unregistered. For each pair, the tractor or combine is
        // parked in preference to its implement, and any resolved driver is sent home.
        if (ChestTrailer == null || Tractor == null || CombineHarvester == null || Machine == null)
        {
            IsExecuted = true;
            IsInterrupted = true;
            LogisticManager.Instance.Unregister(this);
            if (Tractor != null) Tractor.PutMachineToParking();
            else if (ChestTrailer != null) ChestTrailer.PutMachineToParking();
            if (CombineHarvester != null) CombineHarvester.PutMachineToParking();
            else if (Machine != null) Machine.PutMachineToParking();
            if (TractorStaff != null) TractorStaff.BackToHome();
            if (CombineHarvesterStaff != null) CombineHarvesterStaff.BackToHome();
            return;
        }

        // A missing driver is replaced by a newly spawned staff member placed at the vehicle, with
        // random statistics and flagged as ExternalStaff. Past the early return all four machines
        // exist, so each test only hinges on the driver being null.
        if (Tractor != null && ChestTrailer != null && TractorStaff == null)
        {
            TractorStaff = GameManager.Spawn(GameManager.Staff, Tractor.transform.position);
            TractorStaff.SetStatistics(StaffHeader.Randomize());
            TractorStaff.ExternalStaff = true;
        }

        if (Machine != null && CombineHarvester != null && CombineHarvesterStaff == null)
        {
            CombineHarvesterStaff = GameManager.Spawn(GameManager.Staff, CombineHarvester.transform.position);
            CombineHarvesterStaff.SetStatistics(StaffHeader.Randomize());
            CombineHarvesterStaff.ExternalStaff = true;
        }

        // All six saved ids go into UsedObjects, including a driver id whose lookup failed and was
        // replaced by a spawned worker.
        UsedObjects.Add(model.TractorStaffId);
        UsedObjects.Add(model.TractorId);
        UsedObjects.Add(model.ChestTrailerId);
        UsedObjects.Add(model.CombineHarvesterStaffId);
        UsedObjects.Add(model.CombineHarvesterId);
        UsedObjects.Add(model.MachineId);
    }

    public Staff TractorStaff { get; private set; }
    public Vehicle Tractor { get; private set; }
    public Machine ChestTrailer { get; private set; }
    public Staff CombineHarvesterStaff { get; private set; }
    public Vehicle CombineHarvester { get; private set; }
    /// <summary>
    /// Implement worked with the combine; its collider width sets the row count, and HarvestPlants
    /// fills its storage when it is not mounted in front.
    /// </summary>
    public Machine Machine { get; private set; }
    /// <summary>
    /// Crew that walks to the field and rides in Machine; Execute turns null into an empty list, so
    /// the combine coroutine can read Count.
    /// </summary>
    public List<Staff> MachineStaff { get; private set; }

    /// <summary>
    /// Countdown of crew coroutines still walking or boarding. It is set to MachineStaff.Count,
    /// each crew coroutine decrements it once, and the combine coroutine waits for zero.
    /// </summary>
    private int _innerSynchronizer;
    /// <summary>
    /// Keeps MachineStaffStartWorkCoroutine repeating its animation. It is set when the vehicles
    /// start work and cleared when they stop.
    /// </summary>
    private bool _machineStaffWorking;
    /// <summary>
    /// Resource credited for cut plants in place of what Cut returns; the front-machine path scales
    /// amounts by its Multiplier.
    /// </summary>
    private Resource _harvestedResource;
    /// <summary>
    /// Clears the busy flags on every participant that is set, including each non-null crew member.
    /// The decline branch of Coroutine uses it.
    /// </summary>
    private void ClearCall()
    {
        if (TractorStaff != null) TractorStaff.IsBusy = false;
        if (Tractor != null) Tractor.IsBusyExecutingCall = false;
        if (ChestTrailer != null) ChestTrailer.IsBusyExecutingCall = false;
        if (CombineHarvesterStaff != null) CombineHarvesterStaff.IsBusy = false;
        if (Machine != null) Machine.IsBusyExecutingCall = false;
        if (CombineHarvester != null) CombineHarvester.IsBusyExecutingCall = false;

        if (MachineStaff != null)
        {
            for (int i = 0; i < MachineStaff.Count; i++)
            {
                if (MachineStaff[i] != null) MachineStaff[i].IsBusy = false;
            }
        }
    }

    /// <summary>
    /// True while the no-space question is open; Coroutine waits on it before it does anything.
    /// </summary>
    private bool waitForPlayerChoice = false;

    /// <summary>
    /// Called by either answer to the question. Accepting does the preparation and chest trailer
    /// start that Execute skipped; declining leaves sellFromField false, so Coroutine ends the
    /// call.
    /// </summary>
    public void SetPlayerChoice(bool playerAccept)
    {
        if (playerAccept)
        {
            PrepareCall();
            StartChestTrailerCoroutine(TractorStaff, Tractor, ChestTrailer);
        }
        sellFromField = playerAccept;
        waitForPlayerChoice = false;
    }
    /// <summary>
    /// Starts true so a harvest that never raised the question goes ahead.
    /// </summary>
    private bool sellFromField = true;

    /// <summary>
    /// Marks the field as harvesting and registers all four machines, both drivers and the crew on
    /// it. It runs right before the chest trailer coroutine starts.
    /// </summary>
    public void PrepareCall()
    {
        Field.StartHarvesting();
        Field.SetWorkingMachines(Tractor);
        Field.SetWorkingMachines(ChestTrailer);
        Field.SetWorkingMachines(CombineHarvester);
        Field.SetWorkingMachines(Machine);
        Field.SetStaff(TractorStaff);
        Field.SetStaff(CombineHarvesterStaff);
        Field.SetStaff(MachineStaff);
    }

    /// <summary>
    /// With no loaded model, estimates the yield and looks for warehouse space for the override
    /// resource or the field plant's product. If none is found, a yes/no question opens and
    /// preparation is deferred.
    /// </summary>
    public override void Execute()
    {
        IsExecuted = true;


        if (_loadModel == null)
        {
            var estimate = Field.EstimateHarvestAmount(1);
            Debug.Log(estimate);
            bool doWeHaveSpace = GetClosestWarehouseForResource(_harvestedResource == null ? Field.Resource.Plant.Product : _harvestedResource, estimate);
            if (!doWeHaveSpace)
            {
                waitForPlayerChoice = true;
                QuestionModal.Choose("NoAvailableSpaceForHarvestingHeader", "NoAvailableSpaceForHarvestingBody",
                () =>
                {
                    SetPlayerChoice(true);
                },
                () =>
                {
                    SetPlayerChoice(false);
                });
            }
        }

        // Row count comes from the machine collider's x size, and row positions are generated
        // before any resume matching.
        var width = Machine.Collider.size.x;
        var rows = GetRowsCount(width);
        GenerateRowFieldsPositions(rows);

        #region multiplayer helpers

        // On resume, each saved done position is matched to a waiting position within 0.1 units in
        // XZ. Its plants are cut at once, it moves to the done list and becomes the last position.
        // Breaking right after RemoveAt keeps the index loop valid.
        if (ArePositionsWaiting && _loadModel != null && _loadModel.PositionsDone != null && _loadModel.PositionsDone.Length > 0)
        {
            foreach (var p in _loadModel.PositionsDone)
            {
                for (int i = 0; i < _positionsWaiting.Count; i++)
                {
                    var n = _positionsWaiting[i];
                    if (p.XZDistance(n.Position) < 0.1f)
                    {
                        foreach (var plant in n.Plants)
                        {
                            plant.Cut(1, true, true);
                        }
                        _positionsDone.Add(n);
                        _lastPosition = n;
                        _positionsWaiting.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        if (MachineStaff == null) MachineStaff = new List<Staff>();

        #endregion

        // While the question is open, SetPlayerChoice performs this step later instead.
        if (!waitForPlayerChoice)
        {
            PrepareCall();
            StartChestTrailerCoroutine(TractorStaff, Tractor, ChestTrailer);
        }

        // Coroutine starts even while the question is open, and it waits for the answer first.
        Field.StartCoroutine(Coroutine());
    }

    /// <summary>
    /// On decline, ends the call, puts the field back to Fruiting, clears JobWorking, unregisters
    /// and frees all participants. Otherwise it sets the synchronizer to 2, starts the combine
    /// coroutine and waits on WaitForSynchronizer. The combine coroutine increments Synchronizer
    /// after its last spill.
    /// </summary>
    private IEnumerator Coroutine()
    {
        yield return new WaitWhile(() => waitForPlayerChoice);

        if (!sellFromField)
        {
            FinishCall();
            Field.State = FieldState.Fruiting;
            Field.JobWorking = false;
            LogisticManager.Instance.Unregister(this);
            ClearCall();
            yield break;
        }

        SetSynchronizer(2);

        Field.StartCoroutine(CombineHarvesterCoroutine(CombineHarvesterStaff, CombineHarvester, Machine, Field));
        yield return WaitForSynchronizer();

        // The field stays in Harvesting if positions are still waiting; otherwise it becomes Cut.
        Field.FinishHarvesting(CombineHarvesterStaff, CombineHarvester, ArePositionsWaiting ? FieldState.Harvesting : FieldState.Cut, _harvestedResource);
        StopChestTrailerCoroutine();
        Field.RemoveHays();
        LogisticManager.Instance.Unregister(this);
        FinishCall();
    }

    #region machine staff coroutines
    /// <summary>
    /// First crew phase: mark the worker busy, wait until they stop wandering, leave any building,
    /// walk onto the field bounds, then count down _innerSynchronizer.
    /// </summary>
    private IEnumerator MachineStaffCoroutine1(Staff staff)
    {
        staff.IsBusy = true;
        yield return new WaitWhile(() => staff.IsWandering);
        if (staff.IsInBuilding)
            yield return staff.ExitCurrentBuildingCoroutine();
        staff.TooltipAbove.Add("plant");
        yield return staff.GoToBoundsCoroutine(Field.GetBounds());
        _innerSynchronizer--;
    }

    /// <summary>
    /// Second crew phase: a worker not already in the machine waits its stagger delay, walks to the
    /// machine and boards it. Every worker decrements the counter, boarded or not.
    /// </summary>
    private IEnumerator MachineStaffCoroutine2(Staff staff, float delay)
    {
        if (!staff.IsInMachine)
        {
            yield return new WaitForSeconds(delay);
            yield return staff.SimpleMovementCoroutine(Machine.transform.position);
            staff.EnterMachine(Machine);
        }
        _innerSynchronizer--;
    }

    /// <summary>
    /// After the initial delay, repeats the working animation until _machineStaffWorking is
    /// cleared.
    /// </summary>
    private IEnumerator MachineStaffStartWorkCoroutine(Staff staff, float delay)
    {
        yield return new WaitForSeconds(delay);
        while (_machineStaffWorking)
        {
            yield return staff.SetStateCoroutine(StaffMeshState.VettingMediumLargeAnimal);
        }
    }

    /// <summary>
    /// Takes the worker out of the machine and sends them home.
    /// </summary>
    private IEnumerator MachineStaffGoHomeCoroutine(Staff staff, float delay)
    {
        staff.ExitMachine();
        yield return staff.BackToHome();
    }
    #endregion

    /// <summary>
    /// Claims the vehicles, waits 3 seconds, stops the driver's other coroutines, puts away the
    /// tool and collects both machines. With a crew, it drives onto the field, waits until everyone
    /// arrives, then staggers boarding by 0.5 seconds each (0, 0.5 and 1.0 for three workers). Each
    /// pass of the outer loop harvests until storage is full or positions run out, then stops work
    /// and spills into the trailer.
    /// </summary>
    protected IEnumerator CombineHarvesterCoroutine(Staff staff, Vehicle combineHarvester, Machine machine, Field field)
    {
        staff.IsBusy = true;
        combineHarvester.IsBusyExecutingCall = true;
        machine.IsBusyExecutingCall = true;
        yield return new WaitForSeconds(3);
        staff.BreakCoroutines();
        yield return staff.ClearTool();

        if (staff.IsInBuilding)
            yield return staff.ExitCurrentBuildingCoroutine();

        staff.TooltipAbove.Add("machines");

        if (MachineStaff != null)
        {
            // The counter is set before the crew coroutines start, so every decrement is counted
            // against it.
            _innerSynchronizer = MachineStaff.Count;
            foreach (var s in MachineStaff)
                s.StartCoroutine(MachineStaffCoroutine1(s));
        }

        var machines = new List<Machine>() { combineHarvester, machine };
        yield return staff.GoCollectMachinesCoroutine(machines);

        if (MachineStaff.Count > 0)
        {
            if (!staff.IsOnBounds(Field.GetBounds(), 0.01f))
                yield return staff.DriveToFieldCoroutine(Field, GetNextPosition(false).Position);

            yield return new WaitWhile(() => _innerSynchronizer > 0);

            _innerSynchronizer = MachineStaff.Count;
            for (var i = 0; i < MachineStaff.Count; i++)
                MachineStaff[i].StartCoroutine(MachineStaffCoroutine2(MachineStaff[i], i * 0.5f));
            yield return new WaitWhile(() => _innerSynchronizer > 0);
        }

        while (ShouldWork)
        {
            if (!staff.IsOnBounds(Field.GetBounds(), 0.01f))
            {
                yield return staff.DriveToFieldCoroutine(Field, GetNextPosition(false).Position);
                // With a front-mounted machine, the combine's pathfinding point moves to the
                // machine's work point. It is reset to null after parking.
                if (machine.IsInFrontVehicle)
                    combineHarvester.SetPathFindingPointPosition(machine.WorkPoint.transform.position);
            }

            if (staff.IsInVehicle)
            {
                machine.StartWork();
                combineHarvester.StartWork();
                if (MachineStaff.Count > 0)
                {
                    _machineStaffWorking = true;
                    foreach (var s in MachineStaff)
                        s.StartCoroutine(MachineStaffStartWorkCoroutine(s, 3));
                }
            }

            // One row position per iteration. The loop stops when no position is left, the
            // listener's MonoBehaviour is gone, storage is full, or ShouldWork becomes false.
            while (ShouldWork && combineHarvester.StoredResources.HasCapacity)
            {
                var position = GetNextPosition(true);
                if (position == null)
                    break;

                if (_listener.GetMonoBehaviour() == null)
                    break;

                yield return staff.MachineMovementCoroutine(position.Position, mask: GraphMaskExt.Vehicles, approximation: Vehicle.APPROXIMATION_CLOSE);

                // A front machine cuts on arrival and credits the combine directly. A trailing
                // machine cuts after a delay based on velocity into its own storage via
                // HarvestPlants.
                if (machine.IsInFrontVehicle)
                {
                    // With an override resource, each cut is scaled by its Multiplier: a cut of 10
                    // with Multiplier 1.5 stores 15. The running total is then cut to 40 percent
                    // for hay, so 15 becomes 6.
                    float fullAmount = 0;
                    foreach (var p in position.Plants)
                    {
                        var res = p.Cut(1, false, false);
                        if (_harvestedResource != null)
                        {
                            fullAmount += res.Amount * _harvestedResource.Multiplier;
                            combineHarvester.StoredResources.Add(new StoredResource(_harvestedResource, res.Amount * _harvestedResource.Multiplier));
                        }
                        else
                        {
                            fullAmount += res.Amount;
                            combineHarvester.StoredResources.Add(res);
                        }
                    }
                    fullAmount *= 0.4f;
                    // A hay pile forms only when there is no override resource and the plant
                    // leaves hay. Any amount carried from the previous pile is added, then reset.
                    if (_harvestedResource == null && field.Resource.Plant.LeaveHayAfterCrop)
                    {
                        Field.StartCoroutine(CreateHayPileCoroutine(position, fullAmount + additionalAmount));
                        additionalAmount = 0;
                    }
                }
                else
                    Field.StartCoroutine(HarvestPlants(position.Plants, combineHarvester.GetDelayByVelocity(machine.WorkPoint.transform.position)));

                FinishPosition(position);
            }

            if (staff.IsInVehicle)
            {
                machine.StopWork();
                combineHarvester.StopWork();
                _machineStaffWorking = false;
            }

            // Spills whenever either storage holds anything, which also drains what HarvestPlants
            // put into Machine.
            if (combineHarvester.StoredResources.HasAny || Machine.StoredResources.HasAny)
                yield return SpillCorn(staff, combineHarvester);
        }

        // Crew leave the machine and go home once harvesting has stopped.
        if (MachineStaff.Count > 0)
            foreach (var s in MachineStaff)
                s.StartCoroutine(MachineStaffGoHomeCoroutine(s, Random.value * 3f));

        // Checked again because a pending HarvestPlants can still add to Machine storage after its
        // delay.
        if (combineHarvester.StoredResources.HasAny || Machine.StoredResources.HasAny)
            yield return SpillCorn(staff, combineHarvester);

        // Completion is recorded here, before the drive back to parking.
        _done = true; Synchronizer++;

        if (staff.IsInVehicle)
            yield return staff.DriveMachinesBackToParkings(machine);

        if (machine.IsInFrontVehicle)
            combineHarvester.SetPathFindingPointPosition(null);

        combineHarvester.IsBusyExecutingCall = false;
        machine.IsBusyExecutingCall = false;
        yield return staff.BackToHome();
    }

    /// <summary>
    /// Waits for IsReadyForCorn, drives near the chest trailer, lines up the combine's pipe child
    /// with the trailer's side, then moves both storages into the trailer while the pipe runs.
    /// </summary>
    private IEnumerator SpillCorn(Staff staff, Vehicle combineHarvester)
    {
        yield return new WaitUntil(() => IsReadyForCorn);

        // The approach point is three combine lengths behind the trailer's side working position
        // along the trailer's forward axis. If the nearest node on the first graph is not
        // walkable, the side position itself is used.
        var machineMovementPosition = ChestTrailer.MachineSideWorkingPosition(2, 1.1f).Value;
        var position = machineMovementPosition - ChestTrailer.transform.forward * combineHarvester.MainCollider.bounds.size.z * 3;

        GraphNode node = AstarPath.active.graphs[0].GetNearest(position).node;

        Debug.Log(node.Walkable);

        if (node.Walkable)
        {
            yield return staff.MachineMovementCoroutine(position, true, mask: GraphMaskExt.Vehicles, approximation: Vehicle.APPROXIMATION_CLOSE);
        }
        else
        {
            yield return staff.MachineMovementCoroutine(machineMovementPosition, true, mask: GraphMaskExt.Vehicles, approximation: Vehicle.APPROXIMATION_CLOSE);
        }

        GameObject combinePipe = null;

        // The pipe is the first child whose name contains ChestTrailer. Without one, both storages
        // move to the trailer after 10 seconds, with no alignment and no pipe.
        var cp = combineHarvester.transform.gameObject.FindChildrenWithNameContains(false, true, "ChestTrailer").FirstOrDefault();
        if (cp != null) combinePipe = cp.gameObject;
        else
        {
            //Error fallback
            yield return new WaitForSeconds(10);
            combineHarvester.StoredResources.MoveAll(ChestTrailer.StoredResources);
            Machine.StoredResources.MoveAll(ChestTrailer.StoredResources);
            yield break;
        }

        if (combinePipe == null) combinePipe = combineHarvester.gameObject;

        Vector3 chestTrailerSide = ChestTrailer.MachineSideWorkingPosition(0, 0.9f).Value;

        // Any attached machine is detached while the combine is turned to the trailer's forward,
        // then reattached. Two fixed updates pass before the pipe position is read.
        Machine attached = combineHarvester.AttachedMachine();
        if (attached != null) combineHarvester.Detach(attached, false);
        combineHarvester.transform.forward = ChestTrailer.transform.forward;
        if (attached != null) combineHarvester.Attach(attached, false);

        yield return new WaitForFixedUpdate();
        yield return new WaitForFixedUpdate();

        // The XZ offset from the pipe to the trailer side point is added to the pathfinding point,
        // so the drive shifts the pipe toward that point.
        Vector3 v1 = new Vector3(combinePipe.transform.position.x, 0, combinePipe.transform.position.z);
        Vector3 v2 = new Vector3(chestTrailerSide.x, 0, chestTrailerSide.z);
        var targetDirr = v2 - v1;

        var distance = chestTrailerSide.XZDistance(combinePipe.transform.position);

        var newPoint = combineHarvester.PathFindingPoint.transform.position + targetDirr.normalized * distance;

        yield return staff.MachineMovementCoroutine(newPoint, false, mask: GraphMaskExt.Vehicles, approximation: Vehicle.APPROXIMATION_CLOSE);

        int counter = 0;

        // Fine alignment, one physics step at a time. Position moves 0.5 times fixedDeltaTime of
        // the way to the combine position plus the pipe offset, which is 1 percent per step at a
        // 0.02 second step. Heading takes the lerped direction only when its dot with the current
        // forward is below 0.9. After 200 steps it snaps to the final heading and destination.
        while (chestTrailerSide.XZDistance(combinePipe.transform.position) > 0.9f)
        {
            v1 = new Vector3(combinePipe.transform.position.x, 0, combinePipe.transform.position.z);
            v2 = new Vector3(chestTrailerSide.x, 0, chestTrailerSide.z);
            var heading = v2 - v1;
            var distanceTmp = heading.magnitude;
            var directionTmp = heading / distanceTmp;

            var LerpDirection = Vector3.Lerp(combineHarvester.transform.forward, directionTmp, 0.1f * Time.fixedDeltaTime);
            var dot = Vector3.Dot(combineHarvester.transform.forward, LerpDirection);

            var destination = combineHarvester.transform.position + heading;

            if (dot < 0.9f)
            {
                combineHarvester.transform.forward = LerpDirection;
            }

            combineHarvester.transform.position =
                Vector3.Lerp(combineHarvester.transform.position,
                destination,
                0.5f * Time.fixedDeltaTime);

            yield return new WaitForFixedUpdate();

            if (counter >= 200)
            {
                if (attached != null) combineHarvester.Detach(attached, false);
                combineHarvester.transform.forward = directionTmp;
                if (attached != null) combineHarvester.Attach(attached, false);

                combineHarvester.transform.position = destination;
                Debug.Log("Break spillcorn!");
                break;
            }
            counter++;
        }

        // The pipe effect uses the foliage type of the combine's resource, or else of the
        // machine's. Storages move into the trailer as the pipe starts, the pipe runs 10 seconds,
        // and 3 more seconds pass.
        FoliageResource foliage = null;
        if (combineHarvester.StoredResources != null && combineHarvester.StoredResources.Resource != null)
        {
            foliage = combineHarvester.StoredResources.Resource as FoliageResource;
        }
        if (foliage == null)
        {
            if (Machine.StoredResources != null && Machine.StoredResources.Resource != null)
            {
                foliage = Machine.StoredResources.Resource as FoliageResource;
            }
        }
        combineHarvester.StartPipe(foliage);
        combineHarvester.StoredResources.MoveAll(ChestTrailer.StoredResources);
        Machine.StoredResources.MoveAll(ChestTrailer.StoredResources);
        yield return new WaitForSeconds(10);
        combineHarvester.StopPipe();
        yield return new WaitForSeconds(3);

    }

    /// <summary>
    /// After the delay, cuts each plant into Machine storage. With an override resource, the raw
    /// cut amount is stored with that resource's ExpirationDateOffset.
    /// </summary>
    private IEnumerator HarvestPlants(List<PlantMeshInfo> plants, float delay)
    {
        yield return new WaitForSeconds(delay);

        foreach (var p in plants)
        {
            var mp = p.Cut(1, false, true);
            if (_harvestedResource != null)
                Machine.StoredResources.Add(new StoredResource(_harvestedResource, mp.Amount, _harvestedResource.ExpirationDateOffset));
            else
                Machine.StoredResources.Add(mp);
        }
    }

    /// <summary>
    /// Hides the base FinishCall with new, so calls from this class land here and forward to the
    /// base.
    /// </summary>
    private new void FinishCall()
    {
        base.FinishCall();
    }

    /// <summary>
    /// After 2 seconds, creates a hay pile along the listener's axis. The value CreateHayPile
    /// returns is added to additionalAmount, which the next pile receives.
    /// </summary>
    private IEnumerator CreateHayPileCoroutine(FieldPosition position, float amount)
    {
        yield return new WaitForSeconds(2);

        additionalAmount += Field.CreateHayPile(position.Position, _listener.GetAlongAxis(), amount, true);
    }

    public override Call.Model GetModel()
    {
        return new Model(this);
    }

    /// <summary>
    /// Serializable snapshot of participant ids; any participant that is null leaves its field
    /// unset. The crew and override resource are not saved, so a reloaded call starts with an empty
    /// crew and no override.
    /// </summary>
    [Serializable]
    public class Model : ChestTrailerCall.Model
    {
        public Guid TractorStaffId;
        public Guid TractorId;

        public Guid ChestTrailerId;

        public Guid CombineHarvesterStaffId;
        public Guid CombineHarvesterId;

        public Guid MachineId;

        public Model()
        { }

        public Model(HarvestingWithCombineHarvesterCall call) : base(call)
        {
            if (call.TractorStaff != null) TractorStaffId = call.TractorStaff.Id;
            if (call.Tractor != null) TractorId = call.Tractor.Id;

            if (call.ChestTrailer != null) ChestTrailerId = call.ChestTrailer.Id;

            if (call.CombineHarvesterStaff != null) CombineHarvesterStaffId = call.CombineHarvesterStaff.Id;
            if (call.CombineHarvester != null) CombineHarvesterId = call.CombineHarvester.Id;

            if (call.Machine != null) MachineId = call.Machine.Id;
        }

        /// <summary>
        /// Rebuilds the call through the Model constructor, which checks each participant is free
        /// and reclaims it.
        /// </summary>
        public override Call GetCall()
        {
            return new HarvestingWithCombineHarvesterCall(this);
        }
    }

    /// <summary>
    /// Hay amount returned by the last CreateHayPile call; it is added to the next pile and then
    /// zeroed.
    /// </summary>
    public float additionalAmount = 0;
}
