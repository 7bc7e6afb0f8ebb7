/*
 * Runs a manual harvest of one field by a team of staff. Execute checks warehouse room for the
 * estimated yield. When there is none, it opens a yes/no modal whose answer SetPlayerChoice
 * records. Coroutine waits for that answer, starts one SingleStaffCoroutine per worker, and waits
 * on the shared synchronizer until each worker has counted itself done. Workers cut plants, drop
 * hay, and carry produce away through ReturnResources, which returns it directly or hands it to a
 * DeliveringResourcesCall vehicle. Model saves the staff ids and the pending choice so that a
 * loaded call resumes in the same state.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using Assets.Scripts;
using Assets.Scripts.Machines;

public class HarvestingCall : FieldCall {
    private HarvestingCall(HarvestingCallListener listener, List<Staff> staff) : base(listener) {
        this.Listener = listener;
        this.StaffList = staff;
    }

    public HarvestingCall(HarvestingCall.Model model) : base(model) {
        this.Listener = CallListener as HarvestingCallListener;
        this.waitForPlayerChoice = model.WaitForPlayerChoice;
    }

    /// <summary>
    /// Returns null instead of a call when the listener or staff list is null or the list is empty,
    /// so callers must check the result before registering it.
    /// </summary>
    public static HarvestingCall Create(HarvestingCallListener listener, List<Staff> staff) {
        if (listener == null || staff == null || staff.Count == 0) {
            return null;
        }

        return new HarvestingCall(listener, staff);
    }

    /// <summary>
    /// Typed view of the base CallListener; the loading constructor recovers it with an as-cast,
    /// which yields null if the restored listener is not a HarvestingCallListener.
    /// </summary>
    private HarvestingCallListener Listener;

    /// <summary>
    /// True while the no-space modal is open; Coroutine holds back all work until it clears.
    /// </summary>
    private bool waitForPlayerChoice = false;
    /// <summary>
    /// Set to false when the player declines to harvest without space; Coroutine then ends the
    /// call, and ReturnResources passes the value on to ReturnResource.
    /// </summary>
    private bool sellFromField = true;

    /// <summary>
    /// Hay amount waiting to be dropped, shared by every worker's coroutine because they all run on
    /// this one call.
    /// </summary>
    private float amount;

    /// <summary>
    /// Invoked by the modal's buttons. Accepting runs PrepareCall here because Execute skipped it
    /// while the choice was pending; clearing the flag last releases the wait in Coroutine.
    /// </summary>
    public void SetPlayerChoice(bool playerAccept)
    {
        if (playerAccept)
        {
            PrepareCall();
        }

        this.sellFromField = playerAccept;
        this.waitForPlayerChoice = false;
    }

    /// <summary>
    /// Tells the listener harvesting has begun and hands it the crew; it runs once per call, either
    /// from Execute or from an accepting choice.
    /// </summary>
    public void PrepareCall()
    {
        Listener.StartHarvesting();
        Listener.SetStaff(this.StaffList);
    }

    /// <summary>
    /// Fresh calls (no _loadModel) check warehouse space for the estimated yield, while loaded
    /// calls only reopen the modal if they were saved while waiting. In both cases PrepareCall is
    /// deferred until a choice has been made.
    /// </summary>
    public override void Execute() {
        this.IsExecuted = true;

        if (this._loadModel == null)
        {
            var totalamount = this.Field.EstimateHarvestAmount(this.StaffList);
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

        if (!this.waitForPlayerChoice)
        {
            this.PrepareCall();
        }

        // Replays plants recorded as done in the save: each one is looked up near its stored
        // position, cut with factor 1 and finished, so the field matches its saved progress before
        // workers start.
        if (this._loadModel != null && this._loadModel.PlantsDone != null && this._loadModel.PlantsDone.Length > 0)
        {
            foreach (Vector3 pos in this._loadModel.PlantsDone)
            {
                var plant = this.GetNextPlant(pos, false, true);
                if (plant == null)
                {
                    continue;
                }

                plant.Cut(1.0f, true, true);
                this.FinishPlant(plant);
            }
        }

        // The coroutine runs on the listener's MonoBehaviour, so Unity stops it if that object is
        // destroyed or disabled.
        this.Listener.GetMonoBehaviour().StartCoroutine(Coroutine());
    }

    IEnumerator Coroutine() {

        yield return new WaitWhile(() => this.waitForPlayerChoice);

        // An existing delivery call for this field means produce is still being moved, so the call
        // keeps going even when ShouldWork is false.
        var deliveringResourcesCalltmp = LogisticManager.Instance.Calls.Where(item => item is DeliveringResourcesCall).Cast<DeliveringResourcesCall>().Where(item => item._field == this.Field).FirstOrDefault();

        var tmpShouldWork = this.ShouldWork || deliveringResourcesCalltmp != null;

        // Ends early when there is nothing to do or the player declined. The crew is freed, and
        // the field goes back to Fruiting if plants remain, otherwise to Cut.
        if (!tmpShouldWork || !this.sellFromField)
        {

            LogisticManager.Instance.Unregister(this);

            FinishCall();
            for (var i = 0; i < this.StaffList.Count; i++)
            {
                this.StaffList[i].IsBusy = false;
            }

            if (!this.ArePlantsWaiting)
            {
                this.Field.State = FieldState.Cut;
            } else
            {
                this.Field.State = FieldState.Fruiting;
            }

            yield break;
        }

        if (this.StaffList != null)
        {
            for (var i = 0; i < this.StaffList.Count; i++)
            {
                if (this.StaffList[i] != null)
                {
                    this.StaffList[i].IsBusy = true;
                }
            }
        }

        // The synchronizer expects one increment per worker; each SingleStaffCoroutine adds one
        // when it stops working.
        this.SetSynchronizer(this.StaffList.Count);

        // Staggered starts: workers who are at home, other than the first, get a growing delay.
        // The integer Random.Range(1,3) gives 1 or 2, so each step adds 5 or 6 seconds. With three
        // workers at home the delays are 0, 5–6 and 10–12 seconds; a worker not at home starts at
        // 0 without advancing the delay.
        float delay = 0.0f;

        for (var i = 0; i < this.StaffList.Count; i++) {
            this.Field.StartCoroutine(this.SingleStaffCoroutine(this.StaffList[i], this.StaffList[i].IsHome && i > 0 ? (delay += (4.0f + UnityEngine.Random.Range(1,3))) : 0.0f));
        }

        yield return this.WaitForSynchronizer();

        // Tells a pending delivery call that no more produce is coming from the field.
        this.deliveringResourcesCall?.SetSellFromFieldDone();

        // Scythed crops get a raking pass after an uninterrupted harvest; an interrupted scythe
        // harvest leaves the field Fruiting and frees the crew here instead.
        if (this.Field.Resource.Plant.HarvestState == StaffMeshState.Scything)
        {
            this.Listener.FinishHarvesting(this.StaffList, this.IsInterrupted ? FieldState.Fruiting : FieldState.Cut);
            if (this.IsInterrupted)
            {
                for (var i = 0; i < this.StaffList.Count; i++)
                {
                    this.StaffList[i].IsBusy = false;
                }

                FinishCall();
                LogisticManager.Instance.Unregister(this);
            }
            else
            {
                FinishCall();
                LogisticManager.Instance.Unregister(this);
                // Raking begins only once the field's current job has stopped.
                yield return new WaitWhile(() => this.Field.JobWorking);
                Field.Raking(StaffList);
            }
        } else
        {
            // Other crops end as Fruiting if plants are still waiting, otherwise as Cut.
            this.Listener.FinishHarvesting(this.StaffList, ArePlantsWaiting ? FieldState.Fruiting : FieldState.Cut);

            FinishCall();
            LogisticManager.Instance.Unregister(this);

        }
    }

    /// <summary>
    /// Per-worker loop. After the start delay, which is never shorter than
    /// GameManager.WaitingBeforeStaffBreak, it stops the worker's other coroutines and fetches a
    /// scythe or the product's transport tool. It then works plant by plant until energy runs out,
    /// rests, and repeats while ShouldWork holds.
    /// </summary>
    public IEnumerator SingleStaffCoroutine(Staff staff, float startDelay) {
        staff.IsBusy = true;

        yield return new WaitForSeconds(Mathf.Max(startDelay, GameManager.WaitingBeforeStaffBreak));

        staff.BreakCoroutines();

        Tool tool = null;

        Resource harvestedResource = Listener.GetSeedResource().Plant.Product;

        if (Listener.GetSeedResource().Plant.HarvestState == StaffMeshState.Scything)
        {
            tool = GameManager.Tools.FirstOrDefault(t => t.Tag.ToLower() == "scythe");
        }
        else
        {
            tool = harvestedResource.TransportTool;
        }

        yield return staff.GetTool(tool);

        while (this.ShouldWork)
        {
            yield return staff.ExitCurrentBuildingCoroutine();

            staff.TooltipAbove.AddProgress(this.Field.WorkTooltip, staff.Energy);

            while (staff.HasEnergy && this.ShouldWork)
            {
                // A field whose quality has reached zero interrupts the call for all workers.
                if (this.Field.Quality < float.Epsilon)
                {
                    this.Interrupt();
                }

                PlantMeshInfo plant = null;

                // Plants already cut, for example by another worker, are finished and skipped
                // until an uncut one is found or none is left.
                while(true)
                {
                    plant = this.GetNextPlant(staff.transform.position, false, true);

                    if (plant == null)
                    {
                        break;
                    }
                    else if (plant.IsCut)
                    {
                        this.FinishPlant(plant);
                    }
                    else
                    {
                        break;
                    }
                }

                if (plant == null)
                {
                    break;
                }

                yield return GoToFieldOrGlasshouse(staff);
                yield return staff.SimpleMovementCoroutine(plant.AbsolutePosition);
                yield return staff.SetStateCoroutine(plant.HarvestState);

                // Each plant costs 0.01 energy, or 0.11 on trees.
                staff.DrainEnergy(0.01f);

                if (this.Field.Resource.Plant.IsTree)
                {
                    staff.DrainEnergy(0.1f);
                }

                // Yield factor from the worker's abilities: season workers use 0.5 + 0.75 ×
                // Seasons, trees use 0.5 + Orchards, and other crops use 0.5 + Plants; a Plants
                // level of 1 gives 1.5.
                float factor = staff.IsSeason ? 0.5f + staff.GetAbilityLevel("Seasons") * 0.75f : this.Field.Resource.Plant.IsTree ? 0.5f + staff.GetAbilityLevel("Orchards") : 0.5f + staff.GetAbilityLevel("Plants");
                if (!this.IsInterrupted && plant != null && this.Field != null)
                {
                    var storedres = plant.Cut(factor, false, false);
                    // Crops that leave hay add 40% of each cut to the shared pile. The pile is
                    // dropped as hay at the worker's position once it exceeds 10, or on a 10%
                    // chance per plant. For example, a cut of 30 adds 12, which is over 10, so hay
                    // of 12 is made at once and the pile resets.
                    if (this.Field.Resource.Plant.LeaveHayAfterCrop)
                    {
                        amount += storedres.Amount * 0.4f;

                        if (this.amount > 10f || UnityEngine.Random.value < 0.1f)
                        {
                            this.Field.CreateHay(staff.transform.position, this.amount);

                            this.amount = 0f;
                        }
                    }
                    // Scythed plants put nothing into the worker's storage.
                    if (plant.HarvestState != StaffMeshState.Scything)
                    {
                        staff.StoredResources.Add(storedres);
                    }
                    this.FinishPlant(plant);
                }

                yield return ReturnResources(staff);
            }

            if (this.ShouldWork)
            {  //rest
                yield return staff.Rest();
            }
        }

        // A forced return empties whatever the worker still carries before it counts itself done.
        yield return ReturnResources(staff, true);

        this.Synchronizer = this.Synchronizer + 1;

        if (IsInterrupted)
        {
            yield return staff.BackToHome(true);
        }
        else if (Field.Resource.Plant.HarvestState == StaffMeshState.Scything)
        {
            yield return staff.BackToHome(false, true);
        }
        else
        {
            yield return staff.BackToHome(true);
        }
    }

    /// <summary>
    /// Does nothing when the worker carries nothing. When CanReturnResource allows it,
    /// ReturnResource handles the load. Otherwise, once storage is full or force is set, the
    /// produce goes to the vehicle of this field's DeliveringResourcesCall, which is created if
    /// none exists.
    /// </summary>
    public IEnumerator ReturnResources(Staff staff, bool force = false) {
        if (!staff.StoredResources.HasAny) {
            yield break;
        }

        if (this.CanReturnResource(staff))
        {
            yield return ReturnResource(staff, force , this.sellFromField);
        } else if (!staff.StoredResources.HasCapacity || force) {

            this.deliveringResourcesCall = LogisticManager.Instance.Calls.Where(item => item is DeliveringResourcesCall).Cast<DeliveringResourcesCall>().Where(item => item._field == this.Field).FirstOrDefault();

            if (deliveringResourcesCall == null)
            {

                // The target warehouse is the closest one found for the resource, or else the
                // first warehouse building.
                WarehouseBuilding warehouse = LogisticManager.Instance.GetClosestWarehouseForResource(staff.StoredResources.Resource, Vector3.zero);

                if (warehouse == null)
                {
                    warehouse = GameManager.Buildings.Where(item => item is WarehouseBuilding).FirstOrDefault() as WarehouseBuilding;
                }

                deliveringResourcesCall = LogisticManager.Instance.Register(DeliveringResourcesCall.Create(warehouse, null, null, Field), 0) as DeliveringResourcesCall;
            }

            if (!staff.IsOnField(Field))
            {
                yield return staff.ExitCurrentBuildingCoroutine();
                yield return GoToFieldOrGlasshouse(staff);

            }

            // The worker waits at the field until the vehicle is ready to receive produce.
            yield return new WaitUntil(() => this.deliveringResourcesCall.WaitingForResources);

            // In a glasshouse the worker first leaves the building and paths to the drop spot;
            // elsewhere only the direct move follows.
            if (this.Field.IsGlassHouse && staff.IsOnField(this.Field))
            {
                yield return staff.ExitCurrentBuildingCoroutine();
                yield return staff.PathMovementCoroutine(deliveringResourcesCall.Vehicle.MachinePositionToDropResources(staff.transform.position, this.deliveringResourcesCall.Vehicle.transform.position, 1.5f), GraphMaskExt.Staff);
            }

            // The drop spot is derived from the worker's and vehicle's positions with a distance
            // argument of 1.5; the carried resource is then moved into the vehicle's storage.
            yield return staff.SimpleMovementCoroutine(deliveringResourcesCall.Vehicle.MachinePositionToDropResources(staff.transform.position, this.deliveringResourcesCall.Vehicle.transform.position, 1.5f));
            deliveringResourcesCall.Vehicle.StoredResources.Add( staff.StoredResources.Take2(staff.StoredResources.Resource, 0), true);

        }
    }

    public override Call.Model GetModel()
    {
        return new Model(this);
    }

    /// <summary>
    /// The saved form adds the crew ids and whether the space prompt was still open.
    /// </summary>
    [Serializable]
    public new class Model : FieldCall.Model
    {
        public Guid[] StaffIds;
        public bool WaitForPlayerChoice;

        public Model()
        {

        }

        public Model(HarvestingCall call) : base(call)
        {
            this.WaitForPlayerChoice = call.waitForPlayerChoice;

            if (call.StaffList != null && call.StaffList.Any())
            {
                this.StaffIds = call.StaffList.Select(item => item.Id).ToArray();
            }

        }

        /// <summary>
        /// The ids are copied into the base model's StaffIds field, which this class's field hides,
        /// so the base model holds the crew when the call is rebuilt.
        /// </summary>
        public override Call GetCall()
        {
            if (this.StaffIds != null)
            {
                base.StaffIds = this.StaffIds.ToArray();
            }

            return new HarvestingCall(this);
        }

    }

    /// <summary>
    /// Field-side callbacks: StartHarvesting and SetStaff are called when work begins, and
    /// FinishHarvesting with the field state to set when it ends.
    /// </summary>
    public interface HarvestingCallListener : FieldCall.Listener, Call.Listener {
        void StartHarvesting();
        void FinishHarvesting(List<Staff> staff, FieldState state);
        void SetStaff(List<Staff> staff);
    }
}
