/*
 * Sends one staff member to a production building to work it and, once that is done, home again.
 * Execute starts StaffCoroutine on the building. The coroutine frees the staff from other work and
 * walks them over. If no other staff holds the building's Transporter slot, they claim it to move
 * goods and resources. Then they produce while they have energy and the building has stored
 * resources. The Model keeps the staff, tractor and trailer as ids so a saved call can be rebuilt
 * from the LogisticManager lists.
 */
using Assets.Scripts.Machines;
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

public class ProducingCall : BuildingCall
{
    public Staff _staff;
    Vehicle _tractor;
    Machine _chestTrailer;
    bool _deliveringFood;
    public Coroutine co;
    public ProducingCall(ProductionBuilding building, Staff staff, Vehicle tractor = null, Machine chestTrailer = null) : base(building)
    {
        _staff = staff;
        _tractor = tractor;
        _chestTrailer = chestTrailer;
    }

    /// <summary>
    /// Rebuilds from a save by matching ids; an id with no match leaves its field null, and a
    /// machine that is not a Vehicle gives a null tractor.
    /// </summary>
    public ProducingCall(Model model) : base(model)
    {
        _tractor = LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.VehicleId) as Vehicle;
        _chestTrailer = LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.MachineId);
        _staff = LogisticManager.Instance.Staff.FirstOrDefault(s => model.StaffId == s.Id);
    }

    /// <summary>
    /// Null both when the building is gone and when it is not a ProductionBuilding; Execute
    /// unregisters in either case.
    /// </summary>
    ProductionBuilding Building => base.Building as ProductionBuilding;

    public override void Execute()
    {
        base.Execute();

        if (Building == null)
        {
            LogisticManager.Instance.Unregister(this);
            return;
        }

        IsExecuted = true;

        // The handle is kept in co so the running coroutine can be stopped from outside.
        co = Building.StartCoroutine(StaffCoroutine());
    }

    IEnumerator StaffCoroutine()
    {
        _staff.IsBusy = true;

        yield return new WaitForSeconds(GameManager.WaitingBeforeStaffBreak);

        _staff.BreakCoroutines(true);

        yield return _staff.ClearTool();

        if (_staff.IsInBuilding)
        {
            if (_staff.CurrentBuilding != Building)
                yield return _staff.ExitCurrentBuildingCoroutine();
        }

        _staff.TooltipAbove.Add("production");
        yield return _staff.GoToBuildingCoroutine(Building);
        _staff.TooltipAbove.Remove("production");

        // Staff only take the Transporter slot if it is free or already theirs; otherwise they
        // skip transport and go straight to producing.
        if (Building.Transporter == null || Building.Transporter == _staff)
        {
            Building.Transporter = _staff;
            
            yield return Building.TransportProducedCoroutine(_staff);

            yield return Building.GestResourcesCoroutine(_staff);

            // The slot is released only if this staff still holds it after both transport steps.
            if (_staff == Building.Transporter)
            {
                Building.Transporter = null;
                Building.IsTransporting = false;
            }
        }

        _staff.CurrentBuilding = null;
        if (!Building.SelfSufficient)
        {
            yield return _staff.EnterBuildingCoroutine(Building, true);

            
            // Each pass waits one second, produces with both arguments set to 1 and drains
            // TimeInDays(0.3f) energy. The loop stops once energy runs out, the building is gone
            // or its resources are empty.
            while (_staff.HasEnergy && Building != null && Building.StoredResources != null && Building.StoredResources.HasAny)
            {
                yield return new WaitForSeconds(1);

                Building.Produce(_staff, 1, 1);
                _staff.DrainEnergy(TimeManager.TimeInDays(0.3f));
            }
            yield return new WaitForSeconds(2);
        }
        else
        {
            // Self-sufficient buildings get no production step; the staff's whole remaining energy
            // is drained instead.
            _staff.DrainEnergy(_staff.Energy);
        }

        yield return _staff.BackToHome(true);
        // The call stays registered until the staff is back home.
        LogisticManager.Instance.Unregister(this);
    }



    public Staff GetAssignedStaff()
    {
        return _staff;
    }

    /// <summary>
    /// Save form: StaffId is read from _staff, so the call needs a staff here. VehicleId and
    /// MachineId stay null when there is no tractor or trailer.
    /// </summary>
    [Serializable]
    public class Model : BuildingCall.Model
    {
        public Guid StaffId;
        public Guid? VehicleId;
        public Guid? MachineId;

        public Model() { }

        public Model(ProducingCall call) : base(call)
        {
            StaffId = call._staff.Id;

            if (call._tractor != null)
                VehicleId = call._tractor.Id;

            if (call._chestTrailer != null)
                MachineId = call._chestTrailer.Id;
        }
    }
}
