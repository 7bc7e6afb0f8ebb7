/*
 * Drives a tractor-and-mower harvest over a field. One staff member collects the vehicle and the
 * attached mower, drives them over row positions generated from the mower's width, and cuts the
 * plants at each position; the cut yield is gathered into hay heaps. The call is built either from
 * live objects or from a saved Model; when restored, positions the save records as done are cut at
 * once, before driving starts. Execute prepares the positions and starts Coroutine on the Field,
 * and Coroutine ends the call by unregistering it and calling FinishCall.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts;
using Assets.Scripts.Machines;
using UnityEngine;
using Random = UnityEngine.Random;
using System.Linq;
using UnityEngine;
using System;

public class HarvestingWithMowerCall : FieldPositionsCall
{
    private Assets.Scripts.Field Field { get; }

    public HarvestingWithMowerCall(Assets.Scripts.Field field, Staff tractorStaff, Vehicle tractor, Machine mower)
        : base(field)
    {
        Field = field;
        Staff = tractorStaff;
        Vehicle = tractor;
        Machine = mower;
    }

    /// <summary>
    /// Each saved object is looked up only if LogisticManager reports it free for this call;
    /// otherwise the property stays null.
    /// </summary>
    public HarvestingWithMowerCall(Model model) : base(model)
    {
        Field = LogisticManager.Instance.Fields.FirstOrDefault(s => s.Id == model.FieldId);

        Staff = LogisticManager.Instance.IsObjectFreeForCall(model.StaffId, this) ? LogisticManager.Instance.Staff.FirstOrDefault(s => s.Id == model.StaffId) : null;
        Vehicle = LogisticManager.Instance.IsObjectFreeForCall(model.VehicleId, this) ? LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.VehicleId) as Vehicle : null;
        Machine = LogisticManager.Instance.IsObjectFreeForCall(model.MachineId, this) ? LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.MachineId) : null;

        // The harvest cannot run without both the vehicle and the mower, so the call is closed as
        // executed and interrupted. Whichever of the two was found is parked, and any staff is
        // sent home; the early return leaves UsedObjects empty.
        if (Vehicle == null || Machine == null)
        {
            IsExecuted = true;
            IsInterrupted = true;
            LogisticManager.Instance.Unregister(this);
            if (Vehicle != null)
            {
                Vehicle.PutMachineToParking();
            } else if (Machine != null)
            {
                Machine.PutMachineToParking();
            }

            if (Staff != null)
            {
                Staff.BackToHome();
            }
            return;
        }

        // A missing driver is replaced by an external staff member with random statistics, spawned
        // at the vehicle's position.
        if (Staff == null)
        {
            Staff = GameManager.Spawn(GameManager.Staff, Vehicle.transform.position, null, 0.1f);
            Staff.SetStatistics(StaffHeader.Randomize(false));
            Staff.ExternalStaff = true;
        }

        // The saved StaffId is recorded even when a spawned staff member has replaced that person.
        UsedObjects.Add(model.StaffId);
        UsedObjects.Add(model.VehicleId);
        UsedObjects.Add(model.MachineId);
    }

    protected override bool IsMachineCall { get { return true; } }

    public Staff Staff { get; private set; }
    public Vehicle Vehicle { get; private set; }
    public Machine Machine { get; private set; }

    public override void Execute()
    {
        IsExecuted = true;

        // A WorkingWidth of zero or less falls back to the collider's width.
        float width = Machine.WorkingWidth > 0 ? Machine.WorkingWidth : Machine.Collider.size.x;
        // One row per plant spacing across the width, plus one. For example, width 3 and DensityX
        // 0.5 give floor(6) + 1 = 7 rows, and a width narrower than one spacing still gives 1 row.
        int rows = Mathf.FloorToInt( width / Field.Resource.Plant.DensityX ) + 1;
        GenerateRowFieldsPositions(rows, 6);

        // Replays saved progress. Each saved position is matched to the first waiting position
        // within 0.1 on the XZ plane; that position's plants are cut, and it is removed from the
        // queue and finished. The last match becomes _lastPosition.
        if(ArePositionsWaiting && _loadModel != null && _loadModel.PositionsDone != null && _loadModel.PositionsDone.Length > 0)
        {
            foreach(Vector3 pos in _loadModel.PositionsDone)
            {
                for(int i = 0; i < _positionsWaiting.Count; i++)
                {
                    FieldPosition p = _positionsWaiting[i];
                    if(Extensions.XZDistance(pos, p.Position) < 0.1f)
                    {
                        foreach(PlantMeshInfo plant in p.Plants)
                        {
                            plant.Cut(1f, true, true);
                        }
                        _lastPosition = p;
                        _positionsWaiting.RemoveAt(i);
                        FinishPosition(p);
                        break;
                    }
                }
            }
        }

        // The field is told about the harvest, the machines and the staff before the coroutine is
        // started on the Field's MonoBehaviour.
        Field.StartHarvesting();
        Field.SetWorkingMachines(Vehicle);
        Field.SetWorkingMachines(Machine);
        Field.SetStaff(Staff);
        Field.StartCoroutine(Coroutine());
    }

    protected IEnumerator Coroutine()
    {
        Staff.IsBusy = true;
        Vehicle.IsBusyExecutingCall = true;
        Machine.IsBusyExecutingCall = true;

        // The staff member's running coroutines are broken only after the configured waiting time
        // has passed.
        yield return new WaitForSeconds(GameManager.WaitingBeforeStaffBreak);
        Staff.BreakCoroutines();
        yield return Staff.ClearTool();
        if (Staff.IsInBuilding)
        {
            yield return Staff.ExitCurrentBuildingCoroutine();
        }
        Staff.TooltipAbove.Add("machines", false);

        List<Machine> machines = new List<Machine>
        {
            Vehicle, Machine
        };
        Vehicle.SetPathFindingPointPosition();
        yield return Staff.GoCollectMachinesCoroutine(machines);

        // A driver who is outside the field bounds first drives to a next position, looked up with
        // GetNextPosition(false), before the work loop begins.
        if(ArePositionsWaiting && !Staff.IsOnBounds(Field.GetBounds()))
        {
            yield return Staff.MachineMovementCoroutine(GetNextPosition(false).Position, true, GraphMaskExt.Vehicles, Vehicle.APPROXIMATION_CLOSE);
        }

        // The mower is started only if the staff member actually ended up in the vehicle.
        if (Staff.IsInVehicle)
        {
            Machine.StartWork();
        }

        // The loop stops when ShouldWork turns false, when no position is left, or when the
        // listener's MonoBehaviour is gone.
        while (ShouldWork)
        {
            FieldPosition position = GetNextPosition();
            if (position == null)
            {
                break;
            }
            if (_listener.GetMonoBehaviour() == null)
            {
                break;
            }

            yield return Staff.MachineMovementCoroutine(position.Position, false, GraphMaskExt.Vehicles, Vehicle.APPROXIMATION_CLOSE);

            // Cutting runs as a separate coroutine delayed by the vehicle's speed at the mower's
            // work point. The position is finished right away, so driving goes on while earlier
            // cuts land behind the vehicle.
            Field.StartCoroutine(HarvestPlants(position.Plants, Vehicle.GetDelayByVelocity(Machine.WorkPoint.transform.position)));
            FinishPosition(position);
        }

        // An interrupted harvest leaves the field Fruiting; a completed one leaves it Cut.
        Field.FinishHarvesting(Staff, Vehicle, IsInterrupted ? FieldState.Fruiting : FieldState.Cut);

        if (Staff.IsInVehicle)
        {
            Machine.StopWork();
            yield return Staff.DriveMachinesBackToParkings(machines);
        }
        // The busy flags are cleared even when the staff member never got into the vehicle.
        Vehicle.IsBusyExecutingCall = false;
        Machine.IsBusyExecutingCall = false;

        yield return Staff.BackToHome();

        LogisticManager.Instance.Unregister(this);
        FinishCall();
    }

    /// <summary>
    /// These accumulators are shared by all HarvestPlants coroutines of this call and persist
    /// between them. They hold the number of plants cut, the sum of their positions and the sum of
    /// their amounts, so small batches pile up until a hay heap is dropped.
    /// </summary>
    int counter;
    Vector3 pos;
    float amount;

    private IEnumerator HarvestPlants(List<PlantMeshInfo> plants, float delay)
    {
        yield return new WaitForSeconds(delay);

        // A NaN sum would poison every later average, so the sum is reset.
        if (float.IsNaN(pos.x)) { pos = Vector3.zero;  }

        foreach (PlantMeshInfo plant in plants)
        {
            // Plants that are already cut, such as those replayed from a save, add nothing.
            if (!plant.IsCut)
            {
                StoredResource harvest = plant.Cut(1f, false, false);

                counter++;
                pos += plant.AbsolutePosition;

                amount += harvest.Amount;
            }
        }
        // A heap is dropped when more than 20 has gathered, or on a 10% random chance, at the
        // average position of the plants counted. For example, plants at x = 1, 2 and 3 sum to 6,
        // and 6 / 3 puts the heap at x = 2. With a counter of 0 nothing is dropped and the amount
        // is kept.
        if(amount > 20 || Random.value < 0.1f)
        {
            if (counter > 0)
            {
                pos /= counter;
                Field.CreateHay(pos, amount, true);
                amount = 0;
                counter = 0;
                pos = Vector3.zero;
            }
        }
    }

    [System.Serializable]
    public class Model : FieldPositionsCall.Model
    {
        public Guid FieldId;
        public Guid StaffId;
        public Guid VehicleId;
        public Guid MachineId;
        public Resource.Model Resource;

        public Model()
        {

        }

        /// <summary>
        /// References that are null leave their Guid at its default value.
        /// </summary>
        public Model(HarvestingWithMowerCall call) : base(call)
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
            if (call.Machine != null)
            {
                MachineId = call.Machine.Id;
            }
        }

        /// <summary>
        /// The call is rebuilt through the restoring constructor, which looks each object up again
        /// by its id.
        /// </summary>
        public override Call GetCall()
        {
            return new HarvestingWithMowerCall(this);
        }
    }

    public override Call.Model GetModel()
    {
        return new HarvestingWithMowerCall.Model(this);
    }
}
