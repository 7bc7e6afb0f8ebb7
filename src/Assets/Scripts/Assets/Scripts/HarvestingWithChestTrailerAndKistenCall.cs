/*
 * Runs a harvest in which a crew picks produce into its own storage and throws it into a chest
 * trailer pulled by a driven vehicle, using ChestTrailerCall's trailer coroutine. Execute checks
 * warehouse room as the plain harvest does and may wait on a yes/no modal. The answer is applied a
 * frame later and either starts the crew and trailer or ends the call. Coroutine starts one
 * SingleStaffCoroutine per picker, waits on the shared synchronizer for all of them, then stops
 * the trailer and waits once more before finishing. Loading resolves the driver, vehicle, trailer
 * and crew by id, and abandons the call if the vehicle or trailer cannot be claimed.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using Assets.Scripts;
using Assets.Scripts.Machines;

public class HarvestingWithChestTrailerAndKistenCall : ChestTrailerCall {

    public HarvestingWithChestTrailerAndKistenCall(Field field, Staff vehicleStaff, List<Staff> harvestingStaff, Vehicle vehicle, Machine chestTrailer) : base(field) {
        this.Field = field;
        this.Staff = vehicleStaff;
        this.HarvestingStaff = harvestingStaff;
        this.Vehicle = vehicle;
        this.Machine = chestTrailer;
    }

    /// <summary>
    /// Each saved object is reused only if LogisticManager reports it free for this call.
    /// </summary>
    public HarvestingWithChestTrailerAndKistenCall(Model model) : base(model)
    {
        this.Staff = LogisticManager.Instance.IsObjectFreeForCall(model.StaffId, this) ? LogisticManager.Instance.Staff.FirstOrDefault(s => s.Id == model.StaffId) : null;

        this.Vehicle = LogisticManager.Instance.IsObjectFreeForCall(model.VehicleId, this) ? LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.VehicleId) as Vehicle : null;
        this.Machine = LogisticManager.Instance.IsObjectFreeForCall(model.MachineId, this) ? LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.MachineId) : null;

        // Without both vehicle and trailer the call cannot run. It is marked executed and
        // interrupted and unregistered, whichever machine was found is parked, and the driver and
        // any free pickers are sent home; HarvestingStaff is left as an empty list.
        if (this.Vehicle == null || this.Machine == null)
        {
            this.IsExecuted = true;
            this.IsInterrupted = true;
            LogisticManager.Instance.Unregister(this);

            if (this.Vehicle != null)
            {
                this.Vehicle.PutMachineToParking();
            }
            else if (this.Machine != null)
            {
                this.Machine.PutMachineToParking();
            }


            if (this.Staff != null)
            {
                this.Staff.BackToHome(true, false);
            }

            if (model.HarvesingStaffIds != null)
            {
                this.HarvestingStaff = new List<Staff>();
                foreach (Guid staffId in model.HarvesingStaffIds)
                {
                    Staff staff = LogisticManager.Instance.Staff.FirstOrDefault(s => s.Id == staffId);

                    if (staff != null && LogisticManager.Instance.IsObjectFreeForCall(staff.Id, this))
                    {
                        staff.BackToHome(false, false);

                    }

                }
            }

            return;
        }
        else if (this.Vehicle != null && this.Machine != null && this.Staff == null)
        {
            // A missing driver is replaced by a newly spawned external worker with random
            // statistics, placed at the vehicle.
            this.Staff = GameManager.Spawn<Staff>(GameManager.Staff, Vehicle.transform.position);

            var stat = StaffHeader.Randomize(false);

            this.Staff.SetStatistics(stat);
            this.Staff.ExternalStaff = true;
        }

        this.waitForPlayerChoice = model.WaitForPlayerChoice;

        // Claims the saved ids as used by this call; pickers are added to the crew and claimed
        // only if they are still free.
        this.UsedObjects.Add(model.StaffId);
        this.UsedObjects.Add(model.VehicleId);
        this.UsedObjects.Add(model.MachineId);

        if (model.HarvesingStaffIds != null)
        {
            this.HarvestingStaff = new List<Staff>();
            foreach (Guid staffId in model.HarvesingStaffIds)
            {
                Staff staff = LogisticManager.Instance.Staff.FirstOrDefault(s => s.Id == staffId);

                if (staff != null && LogisticManager.Instance.IsObjectFreeForCall(staff.Id, this))
                {
                    this.HarvestingStaff.Add(staff);

                    this.UsedObjects.Add(staffId);
                }


            }
        }
    }

    public Staff Staff { get; private set; }
    public List<Staff> HarvestingStaff { get; private set; }

    public Vehicle Vehicle { get; private set; }
    public Machine Machine { get; private set; }

    /// <summary>
    /// Releases every busy flag the call set: pickers, driver, vehicle and trailer, skipping null
    /// entries.
    /// </summary>
    private void ClearCall()
    {
        if (this.HarvestingStaff != null)
        {
            for (var i = 0; i < this.HarvestingStaff.Count; i++)
            {
                if (this.HarvestingStaff[i] != null)
                {
                    this.HarvestingStaff[i].IsBusy = false;
                }
            }
        }

        if (this.Staff != null)
        {
            this.Staff.IsBusy = false;
        }

        if (this.Vehicle != null)
        {
            this.Vehicle.IsBusyExecutingCall = false;
        }

        if (this.Machine != null)
        {
            this.Machine.IsBusyExecutingCall = false;
        }

    }

    private bool waitForPlayerChoice = false;
    private bool sellFromField = true;

    /// <summary>
    /// Performs the same space check as the plain harvest. Crew and trailer start here only if no
    /// choice is pending; otherwise SetPlayerChoiceCo starts them.
    /// </summary>
    public override void Execute()
    {
        this.IsExecuted = true;

        if (this._loadModel == null)
        {
            var totalamount = this.Field.EstimateHarvestAmount(this.HarvestingStaff);
            Debug.Log(totalamount);

            bool hasSpace = this.GetClosestWarehouseForResource(this.Field.Resource.Plant.Product, totalamount);

            if (!hasSpace)
            {
                this.waitForPlayerChoice = true;

                QuestionModal.Choose("NoAvailableSpaceForHarvestingHeader", "NoAvailableSpaceForHarvestingBody",
                           () => { this.SetPlayerChoice(true); }, () => { this.SetPlayerChoice(false); }, false);

            }

        }
        else if (this.waitForPlayerChoice)
        {
            QuestionModal.Choose("NoAvailableSpaceForHarvestingHeader", "NoAvailableSpaceForHarvestingBody",
                       () => { this.SetPlayerChoice(true); }, () => { this.SetPlayerChoice(false); }, false);
        }

        base.Execute();

        if (this._loadModel != null && this._loadModel.PlantsDone != null && this._loadModel.PlantsDone.Length > 0)
        {
            foreach (Vector3 pos in this._loadModel.PlantsDone)
            {
                // Saved plants are only cut again here and are not passed to FinishPlant.
                var plant = this.GetNextPlant(pos, false, false);
                if (plant != null)
                {
                    plant.Cut(1.0f, true, true);
                }
            }
        }




        if (!this.waitForPlayerChoice)
        {
            this.PrepareCall();

            this.StartChestTrailerCoroutine(this.Staff, this.Vehicle, this.Machine);

            this.Field.StartCoroutine(Coroutine());
        }
    }

    /// <summary>
    /// Registers the driver, pickers, vehicle and trailer as the field's workers and machines, then
    /// starts harvesting on the field.
    /// </summary>
    private void PrepareCall()
    {
        this.Field.SetStaff(this.Staff);
        this.Field.SetStaff(this.HarvestingStaff);

        this.Field.SetWorkingMachines(this.Vehicle);
        this.Field.SetWorkingMachines(this.Machine);

        this.Field.StartHarvesting();
    }

    /// <summary>
    /// Applies the choice through a coroutine on the field, so it takes effect one frame after the
    /// button is pressed.
    /// </summary>
    private void SetPlayerChoice(bool playerAccept)
    {
        this.Field.StartCoroutine(this.SetPlayerChoiceCo(playerAccept));
    }

    /// <summary>
    /// Accepting starts work just as Execute would have; declining releases everything and ends the
    /// call without harvesting.
    /// </summary>
    private IEnumerator SetPlayerChoiceCo(bool playerAccept)
    {
        yield return null;

        this.sellFromField = playerAccept;

        this.waitForPlayerChoice = false;

        if (playerAccept)
        {
            this.PrepareCall();
            this.StartChestTrailerCoroutine(this.Staff, this.Vehicle, this.Machine);

            this.Field.StartCoroutine(Coroutine());
        }
        else
        {
            this.ClearCall();
            LogisticManager.Instance.Unregister(this);
            this.FinishCall();
        }
    }

    IEnumerator Coroutine()
    {

        yield return new WaitWhile(() => this.waitForPlayerChoice);

        if (!this.sellFromField)
        {

            LogisticManager.Instance.Unregister(this);

            FinishCall();
            this.ClearCall();

            yield break;
        }

        // Captured before work starts, so FinishHarvesting runs only if plants were waiting when
        // the call began.
        bool plantsWaitingAtStart = this.ArePlantsWaiting;

        this.SetSynchronizer(this.HarvestingStaff.Count);

        float delay = 0.0f;

        for (var i = 0; i < this.HarvestingStaff.Count; i++)
        {
            // Same stagger as the plain harvest: pickers at home after the first start 5 or 6
            // seconds apart, cumulatively.
            this.Field.StartCoroutine(this.SingleStaffCoroutine(this.HarvestingStaff[i], this.HarvestingStaff[i].IsHome && i > 0 ? (delay += (4.0f + UnityEngine.Random.Range(1, 3))) : 0.0f));
        }

        yield return this.WaitForSynchronizer();

        // After every picker has finished, the trailer coroutine is stopped and the synchronizer
        // is reset to one, so the call waits for one more increment before closing.
        this.StopChestTrailerCoroutine();

        this.SetSynchronizer(1);
        yield return this.WaitForSynchronizer();

        if (plantsWaitingAtStart)
        {
            this.Field.FinishHarvesting(this.HarvestingStaff, ArePlantsWaiting ? FieldState.Fruiting : FieldState.Cut);
        }

        LogisticManager.Instance.Unregister(this);

        FinishCall();
    }

    /// <summary>
    /// Per-picker loop: waits at least 1 second and takes the product's transport tool. While
    /// ShouldWork holds, it fills storage plant by plant, empties it into the trailer, and rests
    /// when out of energy.
    /// </summary>
    IEnumerator SingleStaffCoroutine(Staff staff, float startDelay)
    {
        staff.IsBusy = true;

        yield return new WaitForSeconds(Mathf.Max(startDelay, 1f));

        staff.BreakCoroutines();

        Resource harvestedResource = this.Field.Resource.Plant.Product;

        yield return staff.GetTool(harvestedResource.TransportTool);

        while (this.ShouldWork)
        {
            yield return staff.ExitCurrentBuildingCoroutine();

            staff.TooltipAbove.AddProgress(this.Field.WorkTooltip, staff.Energy);

            // The yield factor is computed once per work round, as in the plain harvest, and each
            // cut adds 0.5 more; a Plants level of 1 gives a factor of 1.5 and a cut of 2.0.
            float factor = staff.IsSeason ? 0.5f + staff.GetAbilityLevel("Seasons") * 0.75f : this.Field.Resource.Plant.IsTree ? 0.5f + staff.GetAbilityLevel("Orchards") : 0.5f + staff.GetAbilityLevel("Plants");

            while (this.ShouldWork && staff.HasEnergy)
            {
                // Picks until storage is full, energy is gone, work should stop, or no plant
                // remains.
                while (this.ShouldWork && staff.HasEnergy && staff.StoredResources.HasCapacity)
                {
                    PlantMeshInfo plant = this.GetNextPlant(staff.transform.position, false, false);

                    if (plant == null)
                    {
                        break;
                    }
                    else if (plant.IsCut)
                    {
                        this.FinishPlant(plant);
                    }

                    yield return GoToFieldOrGlasshouse(staff);
                    yield return staff.SimpleMovementCoroutine(plant.AbsolutePosition);
                    yield return staff.SetStateCoroutine(plant.HarvestState);

                    // Each plant costs 0.005 energy, or 0.105 on trees.
                    staff.DrainEnergy(0.005f);

                    if (this.Field.Resource.Plant.IsTree)
                    {
                        staff.DrainEnergy(0.1f);
                    }

                    if (plant != null)
                    {
                        staff.StoredResources.Add(plant.Cut(0.5f + factor, false, true));
                    }

                    this.FinishPlant(plant);
                }

                // Empties the picker's storage into the trailer after each batch.
                yield return MoveResourceToChestTrailerCoroutine(staff);
            }

            if (this.ShouldWork)
            {
                yield return staff.Rest();
            }
        }

        // Counts the picker as done before it walks home, so the call does not wait for the walk.
        this.Synchronizer = this.Synchronizer + 1;

        yield return staff.BackToHome(true);
    }

    private void FinishCall()
    {
        base.FinishCall();
    }

    /// <summary>
    /// Does nothing when storage is empty. Otherwise it waits for the trailer to report a position,
    /// both before and after walking to the field. It then computes a drop spot with a distance
    /// argument of 1.1, paths there, plays Throwing, moves everything stored into the trailer and
    /// walks back to the field.
    /// </summary>
    IEnumerator MoveResourceToChestTrailerCoroutine(Staff staff)
    {
        if (!staff.StoredResources.HasAny)
        {
            yield break;
        }

        if (!this.ChestTrailerCurrentPosition.HasValue)
        {
            yield return new WaitWhile(() => !this.ChestTrailerCurrentPosition.HasValue);
        }

        yield return GoToFieldOrGlasshouse(staff);

        if (!this.ChestTrailerCurrentPosition.HasValue)
        {
            yield return new WaitWhile(() => !this.ChestTrailerCurrentPosition.HasValue);
        }

        Vector3 pos = this.Machine.MachinePositionToDropResources(staff.transform.position, this.ChestTrailerCurrentPosition.Value, 1.1f);

        yield return staff.PathMovementCoroutine(pos, GraphMaskExt.Staff);
        yield return staff.SimpleMovementCoroutine(pos);
        yield return staff.SetStateCoroutine(StaffMeshState.Throwing);
        staff.StoredResources.MoveAll(this.Machine.StoredResources);

        yield return GoToFieldOrGlasshouse(staff);
    }

    /// <summary>
    /// Work continues only while plants are waiting and the call is not interrupted; every picker
    /// loop checks this.
    /// </summary>
    public bool ShouldWork => this.ArePlantsWaiting && !this.IsInterrupted;


    /// <summary>
    /// On top of the base interrupt, pickers who are resting are given full energy.
    /// </summary>
    public override void Interrupt()
    {
        base.Interrupt();

        if (this.HarvestingStaff != null)
        {
            foreach (Staff s in this.HarvestingStaff)
            {
                if (s.IsResting)
                {
                    s.Energy = Staff.MAX_ENERGY;
                }
            }
        }
    }

    public override Call.Model GetModel()
    {
        return new Model(this);
    }

    /// <summary>
    /// The saved form holds the driver, picker, vehicle and trailer ids plus the pending choice; an
    /// object that was null leaves its id at the Guid default.
    /// </summary>
    [Serializable]
    public new class Model : ChestTrailerCall.Model
    {
        public Guid StaffId;
        public Guid[] HarvesingStaffIds;
        public Guid VehicleId;
        public Guid MachineId;
        public bool WaitForPlayerChoice;

        public Model()
        {

        }

        public Model(HarvestingWithChestTrailerAndKistenCall call) : base (call)
        {
           if (call.Staff != null)
            {
                this.StaffId = call.Staff.Id;
            }

            if (call.HarvestingStaff != null)
            {
                this.HarvesingStaffIds = call.HarvestingStaff.Select(s => s.Id).ToArray();
            }

            if (call.Vehicle != null)
            {
                this.VehicleId = call.Vehicle.Id;
            }

            if (call.Machine != null)
            {
                this.MachineId = call.Machine.Id;
            }

            this.WaitForPlayerChoice = call.waitForPlayerChoice;
        }

        /// <summary>
        /// The pickers' ids are passed into the inherited StaffIds before the call is rebuilt.
        /// </summary>
        public override Call GetCall()
        {
            this.StaffIds = this.HarvesingStaffIds;
            
            return new HarvestingWithChestTrailerAndKistenCall(this);
        }

    }    
}
