/*
 * Runs a manual spraying job in which a list of staff carry sprayer tanks, collect chemical and
 * finish the waiting plants inside each bounds area they reach. Execute marks the staff busy. It
 * then either replays the plants saved in a loaded model or reserves the chemical for all waiting
 * plants, and starts Coroutine on the listener's MonoBehaviour. Coroutine arms a synchronizer with
 * the staff count and starts one staggered SingleStaffCoroutine per worker on the field. It waits
 * until every worker has incremented Synchronizer, then reports FinishedSpraying and unregisters
 * the call. The nested Model saves the chemical resource so GetCall can rebuild the call after
 * loading.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts;
using UnityEngine;

public class SprayingCall : FieldCall
{
    /// <summary>
    /// Drained from a worker once per pass of the inner loop in SingleStaffCoroutine, however many
    /// plants that pass finished.
    /// </summary>
    private static float ENERGY_AMOUNT_PER_SPRAY = 0.01f;

    /// <summary>
    /// Saved form of the call; Resource is left null when the call has no chemical resource.
    /// </summary>
    [System.Serializable]
    public new class Model : FieldCall.Model
    {
        public Resource.Model Resource;

        public Model()
        {
        }

        public Model(SprayingCall call)
            : base(call)
        {
            if (call.ChemicalResource)
            {
                Resource = new Resource.Model(call.ChemicalResource);
            }
        }

        public override Call GetCall()
        {
            return new SprayingCall(this);
        }
    }

    /// <summary>
    /// Callbacks this call needs from its owner: Execute calls SetStaff with the whole list, and
    /// Coroutine calls FinishedSpraying when every worker is done.
    /// </summary>
    public interface Listener : FieldCall.Listener, Call.Listener
    {
        void FinishedSpraying(List<Staff> staff, ChemicalResource chemicalResource, float amount, bool withMachine);
        void SetStaff(Staff staff);
        void SetStaff(List<Staff> staff);
        void SetWorkingMachines(Machine machines);
    }

    protected Listener _listener;

    public SprayingCall(Listener listener, ChemicalResource chemicalResource, List<Staff> staff) : base(listener, chemicalResource)
    {
        callAreaSize = 1f;
        _listener = listener;
        ChemicalResource = chemicalResource;
        StaffList = staff;
    }

    /// <summary>
    /// The listener is recovered by casting the base CallListener, so it is null if that listener
    /// does not implement Listener; ChemicalResource is likewise null if the saved resource is not
    /// a ChemicalResource.
    /// </summary>
    public SprayingCall(Model model) : base(model)
        {
        _listener = CallListener as Listener;
        Resource = model.Resource.GetObject();
        ChemicalResource = Resource as ChemicalResource;
    }

    public ChemicalResource ChemicalResource { get; private set; }

    public override void Execute()
    {
        base.Execute();

        IsExecuted = true;

        if (StaffList != null)
        {
            for (int i = 0; i < StaffList.Count; i++)
            {
                if (StaffList[i] != null)
                {
                    StaffList[i].IsBusy = true;
                }
            }
        }

        // A loaded call replays its saved positions: each one finds the nearest waiting plant and
        // finishes it. Only a fresh call reserves chemical, sized for every waiting plant and
        // taken from the listener's position.
        if (_loadModel != null && _loadModel.PlantsDone != null && _loadModel.PlantsDone.Length > 0)
        {
            foreach (Vector3 fert in _loadModel.PlantsDone)
            {
                PlantMeshInfo plant = GetNextPlant(fert, true);

                if (plant != null)
                {
                    FinishPlant(plant);
                }
            }
        }
        else
        {
            float amountNeeded = ChemicalResource.GetAmountPerAction(PlantsWaitingCount);
            ReserveResource(ChemicalResource, amountNeeded, _listener.GetMonoBehaviour().transform.position);
        }

        _listener.SetStaff(StaffList);

        _listener.GetMonoBehaviour().StartCoroutine(Coroutine());
    }

    private IEnumerator Coroutine()
    {
        // If there is nothing to do at start, the call ends without starting workers and without
        // calling FinishedSpraying.
        if (!ShouldWork)
        {
            LogisticManager.Instance.Unregister(this);
            FinishCall();
            yield break;
        }

        SetSynchronizer(StaffList.Count);

        // Start delays add up, because Random.Range over integers excludes the upper bound and so
        // adds 2 or 3 each time. With rolls 2, 3, 2, three workers start at 3, 6 and 8 seconds.
        // SingleStaffCoroutine still waits at least WaitingBeforeStaffBreak.
        float time = 1f;
        for (int i = 0; i < StaffList.Count; i++)
        {
            Staff staff = StaffList[i];
            time += UnityEngine.Random.Range(2, 4);
            Field.StartCoroutine(SingleStaffCoroutine(staff, time));
        }

        // Resumes only after each SingleStaffCoroutine has run its final Synchronizer++, so
        // FinishedSpraying sees every worker back home.
        yield return WaitForSynchronizer();

        _listener.FinishedSpraying(StaffList, ChemicalResource, Progress, false);

        LogisticManager.Instance.Unregister(this);
        FinishCall();
    }

    public IEnumerator SingleStaffCoroutine(Staff staff, float startDelay)
    {
        staff.IsBusy = true;

        yield return new WaitForSeconds(Mathf.Max(GameManager.WaitingBeforeStaffBreak, startDelay));

        // Stops whatever the worker was doing before it joins this job.
        staff.BreakCoroutines(true);

        // A worker without the sprayer tank first goes home to swap tool and mesh, with one-second
        // pauses, before becoming visible again.
        if (staff.CurrentTool == null || staff.CurrentTool.Tag != "sprayertank")
        {
            yield return staff.BackToHomeCo(false, true);

            staff.SetTool(GameManager.GetToolByTag("sprayertank"));

            yield return new WaitForSeconds(1f);

            staff.SetMesh(Staff.Mesh.Sprayer);

            yield return new WaitForSeconds(1f);

            staff.SetVisible(true);

            yield return new WaitForSeconds(1f);
        }

        // Outer loop: work until energy runs out, rest, and repeat while the call should still
        // work.
        while (ShouldWork)
        {
            yield return staff.ExitCurrentBuildingCoroutine();

            staff.TooltipAbove.AddProgress(Field.WorkTooltip, staff.Energy);

            while (staff.HasEnergy && ShouldWork)
            {
                yield return GetResource(staff);

                // If refilling still leaves the worker short, the whole call is interrupted, not
                // just this worker.
                if (!StaffHasEnoughResource(staff))
                {
                    Debug.Log("Spraying Call not enough resource");
                    Interrupt();
                    break;
                }

                // A null plant means nothing is left near this worker, so the inner loop ends.
                PlantMeshInfo plant = GetNextPlant(staff.transform.position, true);

                if (plant == null)
                {
                    break;
                }

                yield return GoToFieldOrGlasshouse(staff);

                // Stays a zero-size default when ShouldWork turned false during the walk, so the
                // bounds checks below match nothing useful.
                Bounds bounds = new Bounds();

                if (ShouldWork)
                {
                    var getBounds = GetNextBounds(staff.transform.position);
                    if (getBounds != null)
                    {
                        bounds = (Bounds) getBounds;
                    }
                    else
                    {
                        break;
                    }

                    yield return staff.SimpleMovementCoroutine(bounds.center);
                }

                // The list is walked backwards so RemoveAt does not skip entries. Each plant
                // inside the bounds costs one take of the worker's resource. When the worker runs
                // short, the bounds go to _waitingBounds and the sweep stops.
                if (_plantsWaiting.Count > 0)
                {
                    for (int i = _plantsWaiting.Count - 1; i >= 0; i--)
                    {
                        PlantMeshInfo plantMeshInfo = _plantsWaiting[i];

                        if (bounds.Contains(plantMeshInfo.AbsolutePosition))
                        {
                            if (StaffHasEnoughResource(staff) == false)
                            {
                                _waitingBounds.Add(bounds);
                                break;
                            }

                            TakeStaffCurentResource(staff);

                            FinishPlant(plantMeshInfo);

                            _plantsWaiting.RemoveAt(i);
                        }
                    }
                }
                else
                {
                    // With no plants left in the waiting list, the worker walks to the plant found
                    // above and finishes only that one.
                    if (plant != null)
                    {
                        yield return staff.SimpleMovementCoroutine(plant.AbsolutePosition);

                        if (StaffHasEnoughResource(staff) == false)
                        {
                            _waitingBounds.Add(bounds);
                            break;
                        }

                        TakeStaffCurentResource(staff);
                        FinishPlant(plant);
                    }
                }

                yield return staff.SetStateCoroutine(StaffMeshState.Spraying);
                staff.DrainEnergy(ENERGY_AMOUNT_PER_SPRAY);
            }

            if (ShouldWork)
            {
                yield return staff.Rest();
            }
        }

        // Cleanup runs after the loops: leftover chemical is returned, tooltips are cleared and
        // the worker goes home and changes back. Synchronizer++ comes last so Coroutine reports
        // only once this worker is finished.
        yield return ReturnResource(staff);

        staff.TooltipAbove.RemoveProgress();
        staff.TooltipAbove.RemoveAll();

        yield return staff.BackToHomeCo(false, true);

        yield return new WaitForSeconds(1f);

        staff.SetMesh(Staff.Mesh.Default);
        
        yield return new WaitForSeconds(1f);

        staff.SetVisible(false);

        yield return new WaitForSeconds(1f);

        staff.IsBusy = false;

        Synchronizer++;
    }

    public override Call.Model GetModel()
    {
        return new Model(this);
    }
}
