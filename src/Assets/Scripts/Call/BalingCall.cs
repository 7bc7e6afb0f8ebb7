/*
 * Runs a baling job on a field: one staff member takes a tractor and a baler or windrower, drives
 * over the field and either lays hay rows or gathers hay piles into bales. Create or the Model
 * constructor builds the call, then Execute generates the field positions. When resuming from a
 * save, Execute also moves already finished positions from waiting to done. It then starts the
 * coroutine, which walks the staff through collecting the machines and visiting each position. At
 * the end the coroutine parks the machines, sends the staff home, sets the field state and
 * unregisters the call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Machines;
using Pathfinding;
using UnityEngine;

public class BalingCall : FieldPositionsCall
{
    /// <summary>
    /// Set in Execute from the baler's tag. It chooses between driving along generated hay rows and
    /// visiting existing hay piles, and also decides the final field state.
    /// </summary>
    private bool _isWindrower;
    /// <summary>
    /// Spacing length passed to the position generators: 4 for a windrower, 2 otherwise.
    /// </summary>
    private float _length;

    /// <summary>
    /// Saved snapshot of the call; the BalingCall(Model) constructor resolves the four IDs back to
    /// objects.
    /// </summary>
    [Serializable]
    public class Model : FieldPositionsCall.Model
    {
        public Guid FieldId;
        public Guid StaffId;
        public Guid VehicleId;
        public Guid MachineId;

        public Model()
        {
        }

        /// <summary>
        /// Any reference that is null leaves its ID at the default Guid.
        /// </summary>
        public Model(BalingCall call) : base(call)
        {
            if (call.Field != null)
            {
                FieldId = call.Field.Id;
            }

            if (call.BalerStaff != null)
            {
                StaffId = call.BalerStaff.Id;
            }

            if (call.Tractor != null)
            {
                VehicleId = call.Tractor.Id;
            }

            if (call.Baler != null)
            {
                MachineId = call.Baler.Id;
            }
        }

        public override Call GetCall()
        {
            return new BalingCall(this);
        }
    }

    protected override bool IsMachineCall => true;

    public Staff BalerStaff { get; private set; }
    public Assets.Scripts.Machines.Vehicle Tractor { get; private set; }
    public Machine Baler { get; private set; }

    /// <summary>
    /// Private, so instances come either from Create, which rejects null arguments, or from a saved
    /// Model.
    /// </summary>
    private BalingCall(Field field, Staff balerStaff, Assets.Scripts.Machines.Vehicle tractor, Machine baler) : base(field)
    {
        BalerStaff = balerStaff;
        Tractor = tractor;
        Baler = baler;
    }

    public BalingCall(Model model) : base(model)
    {
        Field = LogisticManager.Instance.Fields.FirstOrDefault(s => s.Id == model.FieldId);
        // Each worker object is taken only if LogisticManager reports it free for this call;
        // otherwise it stays null and the call is abandoned below.
        BalerStaff = LogisticManager.Instance.IsObjectFreeForCall(model.StaffId, this)
            ? LogisticManager.Instance.Staff.FirstOrDefault(s => s.Id == model.StaffId)
            : null;
        Tractor = LogisticManager.Instance.IsObjectFreeForCall(model.VehicleId, this)
            ? LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.VehicleId) as Assets.Scripts.Machines.Vehicle
            : null;
        Baler = LogisticManager.Instance.IsObjectFreeForCall(model.MachineId, this)
            ? LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.MachineId)
            : null;
        // If any worker object could not be restored, the call is marked executed and interrupted
        // and unregistered at once. Whatever was found is released: the tractor is parked if
        // present, otherwise the baler, and the staff is sent home.
        if (BalerStaff == null || Tractor == null || Baler == null)
        {
            IsExecuted = true;
            IsInterrupted = true;
            LogisticManager.Instance.Unregister(this);
            if (Tractor != null)
            {
                Tractor.PutMachineToParking();
            }
            else if (Baler != null)
            {
                Baler.PutMachineToParking();
            }

            if (BalerStaff != null)
            {
                BalerStaff.BackToHome(true);
            }

            return;
        }

        // Reached only when all three objects were resolved.
        UsedObjects.Add(model.StaffId);
        UsedObjects.Add(model.VehicleId);
        UsedObjects.Add(model.MachineId);
    }

    /// <summary>
    /// Returns null instead of a call when any argument is null, so callers must check the result.
    /// </summary>
    public static BalingCall Create(Field field, Staff balerStaff, Vehicle tractor, Machine baler)
    {
        if (field == null ||
            balerStaff == null ||
            tractor == null ||
            baler == null)
        {
            return null;
        }

        return new BalingCall(field, balerStaff, tractor, baler);
    }

    public override void Execute()
    {
        // Marks the call as executed before doing any work.
        IsExecuted = true;
        if (BalerStaff != null)
        {
            BalerStaff.IsBusy = true;
        }

        // Only the exact tag "windrower" selects row generation; every other tag bales existing
        // hay piles.
        _isWindrower = Baler.MachineTag == "windrower";
        var machineWidth = Baler.Collider.size.x;
        _length = _isWindrower ? 4f : 2f;
        if (_isWindrower)
        {
            // Rows follow the field's longer side: a field wider than long uses the Z generator,
            // otherwise X. The same choice sets the hay pile direction in the coroutine.
            if (Field.IsWiderThanLonger)
            {
                AddPositions(GenerateHayFieldPositionsZ(Field.Hay, machineWidth, _length)
                    .Select(fp => fp).ToList());
            }
            else
            {
                AddPositions(GenerateHayFieldPositionsX(Field.Hay, machineWidth, _length)
                    .Select(fp => fp).ToList());
            }
        }
        else
        {
            AddPositions(GenerateHayPileFieldPositions(Field.HayPiles, machineWidth, _length)
                .Select(fp => fp).ToList());
        }

        // On resume, every saved done position is matched to a regenerated waiting one within 0.1
        // units in XZ. Each match moves one waiting position to done and becomes the last
        // position. The break stops two waiting positions from being consumed by one saved point.
        if (ArePositionsWaiting)
        {
            if (_loadModel != null && _loadModel.PositionsDone != null && _loadModel.PositionsDone.Length > 0)
            {
                foreach (var posDone in _loadModel.PositionsDone)
                {
                    for (var j = 0; j < _positionsWaiting.Count; j++)
                    {
                        var posWait = _positionsWaiting[j];
                        if (posDone.XZDistance(posWait.Position) < 0.1f)
                        {
                            _positionsDone.Add(posWait);
                            _lastPosition = posWait;
                            _positionsWaiting.RemoveAt(j);
                            break;
                        }
                    }
                }
            }
        }

        // The coroutine runs on the Field component, and the field is told which machines and
        // staff are working it.
        Field.StartCoroutine(Coroutine());
        Field.SetWorkingMachines(Tractor);
        Field.SetWorkingMachines(Baler);
        Field.SetStaff(BalerStaff);
    }

    private IEnumerator Coroutine()
    {
        BalerStaff.IsBusy = true;

        Tractor.IsBusyExecutingCall = true;
        Baler.IsBusyExecutingCall = true;

        // Fixed order: wait, stop the staff's other coroutines, clear the tool, leave the
        // building, collect both machines, then drive to the first position.
        yield return new WaitForSeconds(GameManager.WaitingBeforeStaffBreak);
        BalerStaff.BreakCoroutines();
        yield return BalerStaff.ClearTool();

        var machines = new List<Machine> { Tractor, Baler };

        yield return BalerStaff.ExitCurrentBuildingCoroutine();

        BalerStaff.TooltipAbove.Add("machines");
        yield return BalerStaff.GoCollectMachinesCoroutine(machines);
        BalerStaff.TooltipAbove.Remove("machines");
        BalerStaff.TooltipAbove.Add("plant");

        if (ShouldWork)
        {
            // GetNextPosition(false) is used only to pick the drive target. Inside the loop
            // GetNextPosition(true) is used, and a null result ends the work.
            yield return BalerStaff.DriveToFieldCoroutine(Field, GetNextPosition(false).Position);
        }

        var removedHay = new List<HayPile>();
        while (ShouldWork)
        {
            if (_isWindrower)
            {
                // Restarts the windrower whenever it has fallen back to idle.
                if (Baler.CurrentAnimatorState == MachineAnimatorState.Idle)
                {
                    Baler.StartWork();
                }
            }

            var position = GetNextPosition(true);
            if (position == null) break;
            yield return BalerStaff.MachineMovementCoroutine(position.Position);
            if (_isWindrower)
            {
                // The hay pile is laid after a delay from GetDelayByVelocity, so it appears once
                // the work point has passed, facing the row direction.
                Field.StartCoroutine(CreateHayPale(position,
                    Tractor.GetDelayByVelocity(Baler.WorkPoint.transform.position),
                Field.IsWiderThanLonger ? Vector3.right : Vector3.forward));
            }
            else
            {
                // The pile is taken off the renderer straight away, and its amount is kept in
                // removedHay until enough has built up for a bale.
                removedHay.Add(position.HayPile);
                Field.haypileRenderer.go.Remove(position.HayPile);
                Field.haypileRenderer.UpdateBuffers();
                var amount = removedHay.Sum(item => item.Amount);
                // A bale forms once the collected amounts reach 280. For example, piles of 100,
                // 100 and 100 sum to 300 on the third pile, so a bale is made and the list is
                // cleared.
                if (amount >= 280f)
                {
                    Baler.StartWork();
                    yield return new WaitUntil(() => Baler.CurrentAnimatorState == MachineAnimatorState.Working);
                    Field.CreateBale(removedHay, Baler.transform.position);
                    Baler.StopWork();
                    removedHay.Clear();
                }
            }

            FinishPosition(position);
        }

        if (_isWindrower)
        {
            // Stops a windrower that is still working or starting when the loop ends.
            if (Baler.CurrentAnimatorState == MachineAnimatorState.Working ||
                Baler.CurrentAnimatorState == MachineAnimatorState.StartWork)
            {
                Baler.StopWork();
            }
        }
        else
        {
            if (removedHay.Count > 0)
            {
                // Leftover piles below the threshold still become one final bale.
                Field.CreateBale(removedHay);
            }
        }

        // A baler mounted in front of the tractor needs the tractor's pathfinding point cleared
        // before driving back.
        if (Baler.IsInFrontVehicle)
        {
            Tractor.SetPathFindingPointPosition(null);
        }

        yield return BalerStaff.DriveMachinesBackToParkings(machines);

        // The machine busy flags are cleared once the machines are parked, before the staff walks
        // home.
        Tractor.IsBusyExecutingCall = false;
        Baler.IsBusyExecutingCall = false;

        yield return BalerStaff.BackToHome(true);

        // Positions still waiting mean the job was cut short (Interrupted); otherwise the field
        // becomes Cut after windrowing or Bales after baling.
        Field.State = ArePositionsWaiting ? FieldState.Interrupted : _isWindrower ? FieldState.Cut : FieldState.Bales;

        LogisticManager.Instance.Unregister(this);
        // Unregistering and finishing come last, after the field state is set.
        FinishCall();
    }

    private IEnumerator CreateHayPale(FieldPosition fieldPosition, float delay, Vector3 forward)
    {
        yield return new WaitForSeconds(delay);
        Field.CreateHayPile(fieldPosition.Hay, fieldPosition.Position, forward, false, true);
    }

    public override Call.Model GetModel()
    {
        return new Model(this);
    }
}
