/*
 * Runs a field sowing job done by hand with a list of staff, and can be saved and rebuilt through
 * the nested Model. Execute prepares the field and either replays the plants recorded in a loaded
 * model or reserves the seed needed. It then starts one SingleStaffCoroutine per worker from
 * Coroutine. Each worker fetches seed, walks to the next plant or bounds, sows, drains energy and
 * rests until ShouldWork turns false. When every worker has counted itself into the synchronizer,
 * the call reports FinishedSowing to its listener, unregisters and finishes.
 */
using Assets.Scripts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SowingCall : FieldCall
{
    [Serializable]
    public new class Model : FieldCall.Model
    {
        /// <summary>
        /// Snapshot of the seed resource; on load it is turned back into the call's Resource and
        /// SeedResource.
        /// </summary>
        public Resource.Model Resource;

        public Model() { }
        public Model(SowingCall call) : base(call)
        {
            Resource = new Resource.Model(call.SeedResource);
        }

        public override Call GetCall()
        {
            return new SowingCall(this);
        }
    }

    public interface SowingCallListener : FieldCall.Listener, Call.Listener
    {
        void PrepareFieldForSowing();
        float GetSeedResourceAmountForSowing(SeedResource resource);
        void FinishedSowing(List<Staff> staff, bool IsInterrupted);
        void SetStaff(Staff staff);
        void SetStaff(List<Staff> staff);
        void SetWorkingMachines(Machine machines);
    }
    protected SowingCallListener Listener;
    public SeedResource SeedResource { get; private set; }

    /// <summary>
    /// Only reached through Create, which has already rejected a null listener, null seed or empty
    /// staff list, so staff.First() always has a worker to measure from. When no close warehouse
    /// holds the product but a warehouse of the right storage type exists, the player gets a
    /// message offering the buildings that could store it.
    /// </summary>
    private SowingCall(SowingCallListener listener, SeedResource seedResource, List<Staff> staff) : base(listener, seedResource)
    {
        Listener = listener;
        SeedResource = seedResource;
        StaffList = staff;
        var wh = LogisticManager.Instance.GetClosestWarehouseForResource(SeedResource.Plant.Product, staff.First().transform.position);
        if (wh == null)
        {
            Building wb = GameManager.Buildings.FirstOrDefault(item => item is WarehouseBuilding wbC && wbC.Type.Contains(SeedResource.Plant.Product.StorageType));
            if (wb != null)
            {
                MessagesManager.Instance.AddMessageWithBuildOption("MESSAGE.NoWarehouseProperWarehouse", LogisticManager.Instance.GetWarehouseBuildingsByResources(SeedResource.Plant.Product));
                return;
            }
        }
    }


    /// <summary>
    /// Rebuild path: the listener is recovered from the base's CallListener, and the seed comes
    /// from the saved resource model.
    /// </summary>
    public SowingCall(Model model) : base(model)
    {
        Listener = CallListener as SowingCallListener;
        Resource = model.Resource.GetObject();
        SeedResource = Resource as SeedResource;

    }

    /// <summary>
    /// Returns null instead of throwing when any argument is missing or the staff list is empty, so
    /// callers must check the result.
    /// </summary>
    public static SowingCall Create(SowingCallListener listener, SeedResource seedResource, List<Staff> staff)
    {
        if (listener == null || seedResource == null || staff == null || staff.Count == 0)
            return null;
        return new SowingCall(listener, seedResource, staff);
    }

    public override void Execute()
    {
        Listener.PrepareFieldForSowing();
        base.Execute();

        IsExecuted = true;

        if (StaffList != null)
        {
            for (int i = 0; i < StaffList.Count; i++)
            {
                if (StaffList[i] != null)
                    StaffList[i].IsBusy = true;
            }
        }
        // A loaded call replays its saved progress: each saved entry picks the nearest pending
        // plant and marks it sown and finished. A fresh call instead reserves seed from storage.
        if (_loadModel != null)
        {
            if (_loadModel.PlantsDone != null && _loadModel.PlantsDone.Length > 0)
            {
                foreach (var item in _loadModel.PlantsDone)
                {
                    var plant = GetNextPlant(item,!SeedResource.IsSeedling);
                    if (plant != null)
                    {
                        plant.Sow(true);
                        FinishPlant(plant);
                    }
                }
            }
        }
        else
        {
            float resourceAmount = Listener.GetSeedResourceAmountForSowing(SeedResource);
            // Rounds the requested amount up to a whole number, so 12.3 units reserves 13.
            resourceAmount = Mathf.CeilToInt(resourceAmount);
            ReserveResource(SeedResource, resourceAmount, Listener.GetMonoBehaviour().transform.position, true, false);
        }
        // Records whether any plants were pending before the workers start.
        _anyPositionsWaitingAtTheBeginning = ArePlantsWaiting;
        // With no workers the job cannot progress, so the call closes at once and the field moves
        // straight on to Growth.
        if (StaffList == null || StaffList.Count == 0)
        {
            LogisticManager.Instance.Unregister(this);
            FinishCall();
            Field.State = FieldState.Growth;
            return;
        }

        Listener.SetStaff(StaffList);
        Listener.GetMonoBehaviour().StartCoroutine(Coroutine());
    }
    private bool _anyPositionsWaitingAtTheBeginning;

    IEnumerator Coroutine()
    {
        // The synchronizer is set to the staff count, matching the single increment each
        // SingleStaffCoroutine makes when its work loop ends.
        SetSynchronizer(StaffList.Count);
        float delay = 0f;
        for (int i = 0; i < StaffList.Count; i++)
        {
            // The int overload of Random.Range returns 2 or 3, and delay keeps adding up. Worker
            // starts are therefore staggered, e.g. 3, 5, 8 seconds.
            Field.StartCoroutine(SingleStaffCoroutine(StaffList[i], delay += UnityEngine.Random.Range(2, 4)));
        }
        yield return WaitForSynchronizer();

        Listener.FinishedSowing(StaffList, IsInterrupted);
        LogisticManager.Instance.Unregister(this);

        FinishCall();
        yield break;
    }

    IEnumerator SingleStaffCoroutine(Staff staff, float startDelay)
    {
        staff.IsBusy = true;
        // Never starts before GameManager.WaitingBeforeStaffBreak, however small the staggered
        // delay is.
        yield return new WaitForSeconds(Mathf.Max(startDelay, GameManager.WaitingBeforeStaffBreak));
        staff.BreakCoroutines(true);
        yield return staff.GetTool(SeedResource.TransportTool);
        bool resourcesGive = false;

        while (ShouldWork)
        {
            // Set after this worker handed its seed to a colleague; it then pauses 10 seconds
            // before taking part again.
            if (resourcesGive)
                yield return new WaitForSeconds(10);

            yield return new WaitUntil(() => !staff.WaiteInHouse);
            yield return staff.ExitCurrentBuildingCoroutine();
            staff.TooltipAbove.AddProgress(Field.WorkTooltip, staff.Energy);
            while (staff.HasEnergy && ShouldWork)
            {
                yield return GetResource(staff);
                // A worker short of seed first tries to pass what it holds to other staff. If that
                // works, it leaves the inner loop and rests.
                if (!StaffHasEnoughResource(staff))
                {
                    if (GiveResourceToOtherStaff(staff))
                    {
                        resourcesGive = true;
                        break;
                    }
                }
                var plant = GetNextPlant(staff.transform.position, !SeedResource.IsSeedling);
                if (plant == null)
                    break;

                if (!IsInterrupted)
                    yield return GoToFieldOrGlasshouse(staff);

                Bounds bounds = new Bounds();
                if (!IsInterrupted)
                    if (SeedResource.IsSeedling)
                    {
                        yield return staff.SimpleMovementCoroutine(plant.AbsolutePosition);
                    }
                    else
                    {
                        // Seed sowing works through bounds, not single plants. When no bounds
                        // remain, the worker stops even though a plant was found.
                        Bounds? nextBounds = GetNextBounds(staff.transform.position);
                        if (nextBounds != null)
                            bounds = nextBounds.Value;
                        else
                            break;
                        yield return staff.SimpleMovementCoroutine(bounds.center);
                    }
                if (!IsInterrupted)
                {
                    yield return staff.SetStateCoroutine(SeedResource.IsSeedling ? StaffMeshState.SowingSeedling : StaffMeshState.Sowing);
                    if (!SeedResource.IsSeedling)
                    {
                        Field.Sown(bounds);
                        FinishPlant(plant);

                        // Walks backwards so RemoveAt does not shift plants not yet visited. Every
                        // waiting plant inside the sown bounds uses one unit of the worker's seed.
                        // Once the worker runs out, the bounds are queued in _waitingBounds and
                        // the scan stops.
                        for (int i = _plantsWaiting.Count - 1; i >= 0; i--)
                        {
                            var p = _plantsWaiting[i];
                            if (bounds.Contains(p.AbsolutePosition))
                            {
                                if (StaffHasEnoughResource(staff))
                                {
                                    TakeStaffCurentResource(staff);
                                    FinishPlant(p);

                                    _plantsWaiting.RemoveAt(i);
                                    continue;
                                }
                                else
                                {
                                    _waitingBounds.Add(bounds);
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        TakeStaffCurentResource(staff);
                        plant.Sow(true);
                        FinishPlant(plant);
                    }

                    staff.DrainEnergy(SeedResource.EnergyDropPerSow);
                }
            }
            if (ShouldWork)
                yield return staff.Rest();
        }
        Synchronizer++;

        // Clears WaiteInHouse on every worker, not just this one, so colleagues blocked at the
        // WaitUntil above can go on.
        StaffInHouseRelease(StaffList);
        yield return ReturnResource(staff);
        yield return staff.BackToHome();
        staff.IsBusy = false;
    }

    private void StaffInHouseRelease(List<Staff> staffs)
    {
        foreach (var staff in staffs)
        {
            staff.WaiteInHouse = false;
        }
    }

    public override Call.Model GetModel()
    {
        return new Model(this);
    }
}
