/*
 * Runs hand harvesting of a field. Several workers each pick plants, and a driven chest trailer
 * collects what they gather. Execute starts the trailer's coroutine and a coordinating coroutine.
 * The coordinating coroutine starts one staggered coroutine per worker and waits on the
 * synchronizer until every worker is done. It then stops the trailer, records the field state and
 * ends the call. Each worker repeatedly cuts plants until full or tired, walks to the trailer's
 * current position to throw in the load, and rests when out of energy.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Machines;
using UnityEngine;

public class CollectingHayPilesCall : ChestTrailerCall
{
    private CollectingHayPilesCall(Assets.Scripts.Field field, Staff vehicleStaff, List<Staff> collectingStaff, Vehicle vehicle, Machine chestTrailer) : base(field)
    {
        VehicleStaff = vehicleStaff;
        CollectingStaff = collectingStaff;
        Vehicle = vehicle;
        ChestTrailer = chestTrailer;
    }

    public Staff VehicleStaff { get; private set; }

    public new List<Staff> CollectingStaff { get; private set; }

    public Vehicle Vehicle { get; private set; }

    public Machine ChestTrailer { get; private set; }

    /// <summary>
    /// Returns null instead of a call when any argument is null, so callers must check the result.
    /// </summary>
    public static CollectingHayPilesCall Create(Assets.Scripts.Field field, Staff vehicleStaff, List<Staff> collectingStaff, Vehicle vehicle, Machine chestTrailer)
    {
        if (field == null || vehicleStaff == null || collectingStaff == null || vehicle == null || chestTrailer == null)
        {
            return null;
        }
        return new CollectingHayPilesCall(field, vehicleStaff, collectingStaff, vehicle, chestTrailer);
    }

    public override void Execute()
    {
        base.Execute();
        IsExecuted = true;
        if (StaffList != null)
        {
            for (int i = 0; i < this.StaffList.Count; i++)
            {
                if (StaffList[i] != null)
                {
                    this.StaffList[i].IsBusy = true;
                }
            }
        }
        // The chest trailer coroutine and the workers' coroutine run side by side on the field's
        // MonoBehaviour.
        Field.StartCoroutine(ChestTrailerCoroutine(VehicleStaff, Vehicle, ChestTrailer));
        Field.StartCoroutine(Coroutine());
    }

    private IEnumerator Coroutine()
    {
        // Sets the count of workers that must report in; each SingleStaffCoroutine increments
        // Synchronizer once when no plants remain.
        this.SetSynchronizer(this.CollectingStaff.Count);

        float delay = 0f;
        foreach (Staff staff in this.CollectingStaff)
        {
            // Start delays grow by 2 seconds each, giving 2, 4 and 6 seconds for three workers, so
            // the workers do not set off together.
            Field.StartCoroutine(this.SingleStaffCoroutine(staff, delay += 2f));
        }

        yield return this.WaitForSynchronizer();

        StopChestTrailerCoroutine();

        // Leaves the field in HarvestingPaused if positions remain, and Harvest otherwise.
        Field.FinishHarvesting(CollectingStaff, ArePositionsWaiting ? FieldState.HarvestingPaused : FieldState.Harvest);

        LogisticManager.Instance.Unregister(this);
        FinishCall();
        yield break;
    }

    public IEnumerator SingleStaffCoroutine(Staff staff, float startDelay)
    {
        staff.IsBusy = true;
        // Waits at least 1 second even when a smaller delay is passed.
        yield return new WaitForSeconds(Mathf.Max(startDelay, 1f));
        staff.BreakCoroutines(true);
        yield return staff.ClearTool();
        Resource harvestedResource = Field.Resource.Plant.Product;
        yield return staff.GetTool(harvestedResource.TransportTool);

        while (this.ArePlantsWaiting)
        {
            yield return staff.ExitCurrentBuildingCoroutine();

            while (ArePlantsWaiting && staff.HasEnergy)
            {
                // Picks plants until none remain, energy runs out, or storage is full. A null
                // plant ends the inner loop early.
                while (ArePlantsWaiting && staff.HasEnergy && staff.StoredResources.HasCapacity)
                {
                    PlantMeshInfo plant = this.GetNextPlant(staff.transform.position);

                    if (plant == null)
                        break;

                    // Path-finding is used only to reach the field; within it, the worker walks
                    // straight to each plant.
                    if (!staff.IsOnField(this.Field))
                    {
                        yield return staff.PathMovementCoroutine(plant.AbsolutePosition, GraphMaskExt.Staff);
                    }

                    yield return staff.SimpleMovementCoroutine(plant.AbsolutePosition);
                    yield return new WaitForSeconds(3f);
                    if (plant != null)
                    {
                        StoredResource storedResource = plant.Cut(1f, false);
                        staff.StoredResources.Add(storedResource);
                    }
                    this.FinishPlant(plant);
                    staff.DrainEnergy(0.01f);
                }

                // Workers wait until the trailer reports a position, then walk there and throw
                // their whole load into its storage.
                if (staff.StoredResources.HasAny)
                {
                    yield return new WaitWhile(() => !this.ChestTrailerCurrentPosition.HasValue);
                    yield return staff.SimpleMovementCoroutine(this.ChestTrailerCurrentPosition.Value);
                    yield return staff.SetStateCoroutine(StaffMeshState.Throwing);
                    staff.StoredResources.MoveAll(this.ChestTrailer.StoredResources);
                }
            }

            // Out of energy with plants left: rest, then exit any building and continue.
            if (ArePlantsWaiting)
            {
                yield return staff.Rest();
            }
        }
        // Reported before walking home, so the call can finish while workers are still on their
        // way.
        this.Synchronizer++;
        yield return staff.BackToHome(true);

    }

    

}
