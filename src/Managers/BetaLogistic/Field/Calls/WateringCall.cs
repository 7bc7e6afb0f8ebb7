/*
 * Runs a watering job in which a group of staff carry watering cans, refill from the closest
 * irrigation building and water the waiting plants bounds by bounds. Create rejects a missing
 * listener or an empty staff list. Execute splits the group, marks the staff busy, finds the water
 * resource, replays plants saved in a loaded model and starts Coroutine. Coroutine staggers one
 * SingleStaffCoroutine per worker and waits on the synchronizer before reporting FinishedWatering
 * and unregistering. A hiding ShouldWork also stops the work once field humidity reaches 1. Model
 * saves staff Ids, and the load constructor matches them against LogisticManager's staff.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Assets.Scripts;

public class WateringCall : FieldCall
{
    public interface WateringCallListener : FieldCall.Listener, Call.Listener
    {
        void FinishedWatering(List<Staff> staff);

        void SetStaff(Staff staff);

        void SetStaff(List<Staff> staff);

        void SetWorkingMachines(Machine machines);
    }

    /// <summary>
    /// Water taken per plant watered; a worker goes to refill when it carries less than this.
    /// </summary>
    private static float WATER_WAMOUNT_PER_WATERING = 1f;
    
    public List<Staff> Staff;

    private WateringCallListener Listener;

    private Resource _waterResource;

    /// <summary>
    /// Records whether plants were still waiting after Execute replayed the loaded model.
    /// </summary>
    private bool _anyPositionsWaitingAtTheBeginning;

    /// <summary>
    /// Private, so new calls go through Create and its argument checks.
    /// </summary>
    private WateringCall(WateringCallListener listener, List<Staff> staff) : base(listener)
    {
        Listener = listener;
        Staff = staff;
    }

    /// <summary>
    /// Saved staff are matched by Id against LogisticManager's current staff; any Id with no match
    /// is dropped from the list.
    /// </summary>
    public WateringCall(WateringCall.Model model) : base(model) {
        Listener = CallListener as WateringCallListener;
        Staff = LogisticManager.Instance.Staff.Where(s => model.StaffIds.Contains(s.Id)).ToList();
    }

    /// <summary>
    /// Returns null instead of a call when the listener is null or the staff list is null or empty.
    /// </summary>
    public static WateringCall Create(WateringCallListener listener, List<Staff> staff)
    {
        if(listener == null || staff == null || staff.Count == 0)
        {
            return null;
        }

        return new WateringCall(listener, staff);
    }

    public override void Execute()
    {
        base.Execute();

        SplitGroup();

        IsExecuted = true;

        if (Staff != null)
        {
            for (int i = 0; i < Staff.Count; i++)
            {
                if (Staff[i] != null)
                {
                    Staff[i].IsBusy = true;
                }
            }
        }

        // The water resource is matched by lower-cased display name; it is null if no resource is
        // named water.
        _waterResource = GameManager.AllResources.FirstOrDefault(r => r.DisplayName.ToLower() == "water");

        // Each saved position finds the nearest waiting plant, which is watered, finished and
        // removed from the waiting list.
        if (_loadModel != null && _loadModel.PlantsDone.Length > 0)
        {
            foreach (Vector3 fert in _loadModel.PlantsDone)
            {
                PlantMeshInfo plant = GetNextPlant(fert, true);

                if (plant != null)
                {
                    plant.Water();

                    FinishPlant(plant);
                    _plantsWaiting.Remove(plant);
                }
            }
        }

        _anyPositionsWaitingAtTheBeginning = ArePlantsWaiting;

        Listener.SetStaff(Staff);

        Listener.GetMonoBehaviour().StartCoroutine(Coroutine());
    }

    public IEnumerator Coroutine()
    {
        SetSynchronizer(Staff.Count);

        // Same cumulative stagger as spraying: each worker starts 2 or 3 seconds after the
        // previous one, the first at 3 or 4 seconds.
        float time = 1f;
        for (int i = 0; i < Staff.Count; i++)
        {
            Staff staff = Staff[i];
            time += UnityEngine.Random.Range(2, 4);
            Field.StartCoroutine(SingleStaffCoroutine(staff, time));
        }

        yield return WaitForSynchronizer();

        Listener.FinishedWatering(Staff);

        LogisticManager.Instance.Unregister(this);
        FinishCall();
    }

    public IEnumerator SingleStaffCoroutine(Staff staff, float startDelay)
    {
        staff.IsBusy = true;

        yield return new WaitForSeconds(Mathf.Max(GameManager.WaitingBeforeStaffBreak, startDelay));

        staff.BreakCoroutines(true);

        

        yield return staff.GetTool("wateringcan");

        while (ShouldWork)
        {
            yield return staff.ExitCurrentBuildingCoroutine();

            staff.TooltipAbove.AddProgress(Field.WorkTooltip, staff.Energy);

            while (staff.HasEnergy && ShouldWork)
            {
                // Refill trip: leave any building, walk to the irrigation building closest to the
                // listener, wait 2 seconds, then add an amount equal to the worker's storage
                // capacity. With no irrigation building, the call is interrupted.
                if (staff.StoredResources.Amount(_waterResource) < WATER_WAMOUNT_PER_WATERING)
                {
                    yield return staff.ExitCurrentBuildingCoroutine();
                    IrrigationBuilding closestWell = LogisticManager.Instance.GetClosestBuilding<IrrigationBuilding>(Listener.GetMonoBehaviour().transform.position);

                    if (closestWell == null)
                    {
                        Interrupt();
                    }

                    if (ShouldWork)
                    {
                        yield return staff.GoToBoundsCoroutine(closestWell.MainCollider.bounds, false);
                    }

                    yield return new WaitForSeconds(2f);

                    staff.StoredResources.Add(_waterResource, staff.StoredResources.Capacity, 0f, true);
                }

                yield return GoToFieldOrGlasshouse(staff);

                Bounds bounds = new Bounds();

                if (ShouldWork)
                {
                    var getBounds = GetNextBounds(staff.transform.position);
                    if (getBounds != null)
                    {
                        bounds = (Bounds)getBounds;
                    }
                    else
                    {
                        break;
                    }

                    yield return staff.SimpleMovementCoroutine(bounds.center);
                }

                yield return staff.SetStateCoroutine(StaffMeshState.Watering);

                // The list is walked backwards so RemoveAt is safe. Every plant inside the bounds
                // takes one unit of water and is finished, watered and removed.
                for (int i = _plantsWaiting.Count - 1; i >= 0; i--)
                {
                    PlantMeshInfo plantMeshInfo = _plantsWaiting[i];

                    if (bounds.Contains(plantMeshInfo.AbsolutePosition))
                    {
                        staff.StoredResources.Take(_waterResource, WATER_WAMOUNT_PER_WATERING, true, true);
                        FinishPlant(plantMeshInfo);
                        plantMeshInfo.Water();
                        _plantsWaiting.RemoveAt(i);
                    }
                }

                // Energy drops by a fixed 0.01 per pass, however many plants were watered.
                staff.DrainEnergy(0.01f);
            }

            if (ShouldWork)
            {
                yield return staff.Rest();
            }
        }

        // Synchronizer is incremented before the walk home, so FinishedWatering can fire while
        // workers are still returning; IsBusy clears only after they arrive.
        Synchronizer++;

        yield return staff.BackToHome();
        staff.IsBusy = false;
    }

    /// <summary>
    /// Hides the base ShouldWork, so calls inside this class also stop once humidity reaches 1. For
    /// example, 0.95 keeps working and 1.0 stops.
    /// </summary>
    protected bool ShouldWork
    {
        get
        {
            return base.ShouldWork && Field.Humidity < 1f;
        }
    }

    public override Call.Model GetModel()
    {
        return new WateringCall.Model(this);
    }

    /// <summary>
    /// Declares its own StaffIds, which hides the base field, and copies it into base.StaffIds both
    /// when saving and before rebuilding, so both levels hold the same Ids.
    /// </summary>
    [System.Serializable]
    public new class Model : FieldCall.Model 
    {
        public Guid[] StaffIds;

        public Model() {}
        public Model(WateringCall call): base(call) {
            if (call.Staff != null)
            {
                StaffIds = call.Staff.Select(s => s.Id).ToArray();
            }

            base.StaffIds = StaffIds;
        }
        public override Call GetCall()
        {
            base.StaffIds = StaffIds;
            return new WateringCall(this);
        }
    }
}
