/*
 * Runs a spraying job in which one driver takes a vehicle and a spraying machine along generated
 * row positions across a field. Execute generates row positions from the machine's working width,
 * or two rows for an orchard sprayer. It either replays positions saved in a loaded model or
 * reserves chemical, then registers machines and staff with the listener and starts Coroutine on
 * the field. Coroutine collects the machines, loads chemical, drives to the field and visits
 * positions one by one, refilling whenever the machine runs short. It ends by reporting, returning
 * chemical, parking the machines and sending the driver home. The load constructor reclaims only
 * objects still free for this call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Machines;
using UnityEngine;

public class SprayingWithMachinesCall : FieldPositionsCall
{
    /// <summary>
    /// Drained from the driver once per field position sprayed.
    /// </summary>
    private static float ENERGY_AMOUNT_PER_SPRAY = 0.01f;
    public Assets.Scripts.Field Field;

    /// <summary>
    /// Saved Ids stay Guid.Empty for any object that was null when saved.
    /// </summary>
    [System.Serializable]
    public new class Model : FieldPositionsCall.Model
    {
        public Guid FieldId;
        public Guid StaffId;
        public Guid VehicleId;
        public Guid MachineId;
        public Resource.Model Resource;

        public Model()
        {
        }

        public Model(SprayingWithMachinesCall call)
            : base(call)
        {
            if (call.Field != null)
            {
                FieldId = call.Field.Id;
            }

            if (call.Staff != null)
            {
                StaffId = call.Staff.Id;
            }

            if (call.Vehicle != null)
            {
                VehicleId = call.Vehicle.Id;
            }

            if (call.SprayingMachine != null)
            {
                MachineId = call.SprayingMachine.Id;
            }

            if (call.ChemicalResource != null)
            {
                Resource = new Resource.Model(call.ChemicalResource);
            }
        }

        public override Call GetCall()
        {
            return new SprayingWithMachinesCall(this);
        }
    }

    /// <summary>
    /// Taken from the base CallListener by cast, so it is null if that listener does not implement
    /// SprayingCall.Listener.
    /// </summary>
    private SprayingCall.Listener _listener;
    /// <summary>
    /// Set in Execute and used in Coroutine: half of it is the margin for deciding whether the
    /// driver is still on the field.
    /// </summary>
    private float workingWidth;

    public SprayingWithMachinesCall(Assets.Scripts.Field field, Staff staff, Assets.Scripts.Machines.Vehicle vehicle, SprayingMachine sprayingMachine, ChemicalResource chemicalResource) : base(field)
    {
        Field = field;
        Staff = staff;
        Vehicle = vehicle;
        SprayingMachine = sprayingMachine;
        ChemicalResource = chemicalResource; 

        _listener = CallListener as SprayingCall.Listener;
    }

    public SprayingWithMachinesCall(Model model) : base(model)
    {
        _listener = CallListener as SprayingCall.Listener;
        Field = LogisticManager.Instance.Fields.FirstOrDefault(s => s.Id == model.FieldId);
        ChemicalResource = (ChemicalResource)model.Resource.GetObject();
        // Each saved object is reclaimed only if LogisticManager reports it free for this call;
        // otherwise it stays null.
        Staff = LogisticManager.Instance.IsObjectFreeForCall(model.StaffId, this)
            ? LogisticManager.Instance.Staff.FirstOrDefault(s => s.Id == model.StaffId)
            : null;
        Vehicle = LogisticManager.Instance.IsObjectFreeForCall(model.VehicleId, this)
            ? LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.VehicleId) as Assets.Scripts.Machines.Vehicle
            : null;
        SprayingMachine = LogisticManager.Instance.IsObjectFreeForCall(model.MachineId, this)
            ? LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.MachineId) as SprayingMachine
            : null;

        // Without both machines the call cannot run. It is marked executed and interrupted and
        // unregistered, and whichever machine survived is parked. The driver is sent home, and the
        // constructor returns before any Ids reach UsedObjects.
        if (Vehicle == null || SprayingMachine == null)
        {
            IsExecuted = true;
            IsInterrupted = true;
            LogisticManager.Instance.Unregister(this);

            if (Vehicle != null)
            {
                Vehicle.PutMachineToParking();
            }
            else if (SprayingMachine != null)
            {
                SprayingMachine.PutMachineToParking();
            }

            if (Staff != null)
            {
                Staff.BackToHome(true);
            }

            return;
        }

        // If both machines are available but the saved driver is not, an external driver with
        // random statistics is spawned at the vehicle.
        if (Staff == null)
        {
            Staff = GameManager.Spawn<Staff>(GameManager.Staff, Vehicle.transform.position, null, 0.1f);
            Staff.SetStatistics(StaffHeader.Randomize(false), true);
            Staff.ExternalStaff = true;
        }

        // The saved Ids are recorded as used even when the driver was replaced by a spawned one.
        UsedObjects.Add(model.StaffId);
        UsedObjects.Add(model.VehicleId);
        UsedObjects.Add(model.MachineId);
    }

    protected override bool IsMachineCall => true;

    public Staff Staff { get; private set; }

    public Assets.Scripts.Machines.Vehicle Vehicle { get; private set; }

    public SprayingMachine SprayingMachine { get; private set; }

    public ChemicalResource ChemicalResource { get; private set; }

    public override void Execute()
    {
        base.Execute();

        IsExecuted = true;
        Field.State = FieldState.Spraying;

        if (Staff != null)
        {
            Staff.IsBusy = true;
        }

        // An orchard sprayer keeps the default width of 12 and always gets two rows; other
        // machines use their own width to decide the row count.
        workingWidth = 12f;
        if (SprayingMachine.IsOrchardSprayer)
        {
            GenerateRowFieldsPositions(2, 0f);
        }
        else
        {
            workingWidth = SprayingMachine.WorkingWidth;
            int rowsCount = GetRowsCount(workingWidth);
            GenerateRowFieldsPositions(rowsCount, 0f);
        }

        if (_loadModel != null)
        {
            // A saved position matches a generated one when they are within 0.1 on the XZ plane.
            // Each match reports Field.Sprayed once per area, becomes _lastPosition and is removed
            // and finished. Chemical is reserved only in the branch for calls without a loaded
            // model.
            if (ArePositionsWaiting && _loadModel != null && _loadModel.PositionsDone != null && _loadModel.PositionsDone.Length > 0)
            {
                foreach (Vector3 vector in _loadModel.PositionsDone)
                {
                    for (int i = 0; i < _positionsWaiting.Count; i++)
                    {
                        FieldPosition fieldPosition = _positionsWaiting[i];

                        if (vector.XZDistance(fieldPosition.Position) < 0.1f)
                        {
                            foreach (Bounds bounds in fieldPosition.Areas)
                            {
                                Field.Sprayed(Staff, SprayingMachine, ChemicalResource, Progress);
                            }

                            _lastPosition = fieldPosition;
                            _positionsWaiting.RemoveAt(i);
                            FinishPosition(fieldPosition);
                            break;
                        }
                    }
                }
            }
        }
        else
        {
            float amountNeeded = ChemicalResource.GetAmountPerAction(PlantsWaitingCount);
            ReserveResource(ChemicalResource, amountNeeded, _listener.GetMonoBehaviour().transform.position);
        }

        _listener.SetWorkingMachines(Vehicle);
        _listener.SetWorkingMachines(SprayingMachine);
        _listener.SetStaff(Staff);
        Field.StartCoroutine(Coroutine());
    }

    public IEnumerator Coroutine()
    {
        Staff.IsBusy = true;
        Vehicle.IsBusyExecutingCall = true;
        SprayingMachine.IsBusyExecutingCall = true;

        // Wait for WaitingBeforeStaffBreak
        yield return new WaitForSeconds(GameManager.WaitingBeforeStaffBreak);

        Staff.BreakCoroutines(true);

        if (Staff.IsInBuilding)
        {
            yield return Staff.ExitCurrentBuildingCoroutine();
        }

        // The "machines" tooltip stays up only while the driver collects the vehicle and sprayer.
        Staff.TooltipAbove.Add("machines");
        yield return Staff.ClearTool();

        List<Machine> machines = new List<Machine> { Vehicle, SprayingMachine };

        // Sprayer particles are tinted with the chemical's base color before work starts.
        for (int i = 0; i < SprayingMachine.ParticleSystems.Count; i++)
        {
            var system = SprayingMachine.ParticleSystems[i].main;
            system.startColor = ChemicalResource.BaseColor;
        }

        yield return Staff.GoCollectMachinesCoroutine(machines);

        Staff.TooltipAbove.Remove("machines");
        Staff.TooltipAbove.Add(Field.Resource.Plant.IsTree ? "tree" : "plant");

        // The amount is computed once for all waiting plants. The driver keeps driving to
        // warehouses while positions remain, the machine holds less than that amount and
        // warehouses are waiting. The loop stops early once the machine storage has no capacity
        // left.
        float amountNeeded = ChemicalResource.GetAmountPerAction(PlantsWaitingCount);

        while (ArePositionsWaiting && ChemicalResource != null && SprayingMachine.StoredResources.Amount(ChemicalResource) < amountNeeded && AreWarehousesWaiting)
        {
            yield return GetResourceDrive(Staff);

            if (SprayingMachine.StoredResources.HasCapacity == false)
            {
                break;
            }
        }

        if (Staff.IsOnField(Field, 0.01f) == false)
        {
            yield return Staff.DriveToFieldCoroutine(Field);
        }

        while (ShouldWork)
        {
            // stop spraying and get resource if machine doesnt have enough resource to work with this position
            if (MachineHasEnoughResource(SprayingMachine) == false
                && AreWarehousesWaiting)
            {
                if (SprayingMachine.CurrentAnimatorState != MachineAnimatorState.Idle
                    && SprayingMachine.CurrentAnimatorState != MachineAnimatorState.StopWork)
                {
                    SprayingMachine.StopWork();
                }

                yield return GetResourceDrive(Staff);
            }

            // break the working loop if machine doesnt have resource and there are no warehouses waiting
            if (MachineHasEnoughResource(SprayingMachine) == false)
            {
                break;
            }

            FieldPosition position = GetNextPosition();

            if (position == null)
            {
                break;
            }

            // The margin is half the working width; for example, width 12 allows the driver to be
            // 6 outside the field bounds. Beyond that, the driver drives back in towards the
            // position, and a second GetNextPosition(false) call supplies the position after it.
            if (Staff.IsOnBounds(Field.GetBounds(), workingWidth / 2f) == false)
            {
                FieldPosition nextPosition = GetNextPosition(false);

                yield return Staff.DriveToFieldCoroutine(Field, position.Position, nextPosition?.Position);
            }

            if (SprayingMachine.CurrentAnimatorState != MachineAnimatorState.StartWork && SprayingMachine.CurrentAnimatorState != MachineAnimatorState.Working)
            {
                SprayingMachine.StartWork();
            }

            // Each position is driven to and finished, and then the chemical for that position's
            // plant count is taken from the machine.
            yield return Staff.MachineMovementCoroutine(position.Position, false, GraphMaskExt.Vehicles, Assets.Scripts.Machines.Vehicle.APPROXIMATION_CLOSE);
            FinishPosition(position);
            SprayingMachine.StoredResources.Take(ChemicalResource, ChemicalResource.GetAmountPerAction(position.Plants.Count), true, true);
            Staff.DrainEnergy(ENERGY_AMOUNT_PER_SPRAY);

            // Field.Sprayed is reported once, when the last waiting position is done.
            if (!ArePositionsWaiting)
            {
                Field.Sprayed(Staff, SprayingMachine, ChemicalResource, Progress);
            }
        }

        // Shutdown order: stop the sprayer, report with a one-item staff list and withMachine
        // true, return chemical, park both machines and release them, send the driver home, then
        // unregister.
        SprayingMachine.StopWork();

        List<Staff> staffListTmp = new List<Staff>();
        staffListTmp.Add(Staff);

        _listener.FinishedSpraying(staffListTmp, ChemicalResource, Progress, true);

        yield return ReturnResource(SprayingMachine, Staff);
        yield return Staff.DriveMachinesBackToParkings(machines);

        Vehicle.IsBusyExecutingCall = false;
        SprayingMachine.IsBusyExecutingCall = false;

        yield return Staff.BackToHome(true);

        LogisticManager.Instance.Unregister(this);

        FinishCall();
    }

    /// <summary>
    /// The threshold is the chemical needed for a single plant, not for a whole position.
    /// </summary>
    private bool MachineHasEnoughResource(Machine machine)
    {
        return machine.StoredResources.Amount(ChemicalResource) >= ChemicalResource.GetAmountPerAction(1);
    }

    public override Call.Model GetModel()
    {
        return new Model(this);
    }
}
