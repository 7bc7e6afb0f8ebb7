/*
 * Base call for a chest trailer that waits in a field to receive harvested crop and hauls it to
 * warehouses whenever it fills up. StartChestTrailerCoroutine and StopChestTrailerCoroutine drive
 * the coroutine through the shared _done flag. IsReadyForCorn and ChestTrailerCurrentPosition tell
 * other code whether the trailer is parked and where. When no warehouse is reachable, the load is
 * handed to a DeliveringResourcesCall for this field instead. The Model saves the field, the
 * parked position and the done flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Machines;
using UnityEngine;

public class ChestTrailerCall : FieldPositionsCall
{
    /// <summary>
    /// Set by StopChestTrailerCoroutine; the coroutine checks it at its wait and at each loop turn.
    /// </summary>
    protected bool _done;
    protected bool IsReadyForCorn;
    /// <summary>
    /// Holds a value only while the trailer stands in the field waiting to be filled; null
    /// otherwise.
    /// </summary>
    protected Vector3? ChestTrailerCurrentPosition;
    protected Machine chestTrailer;

    public ChestTrailerCall(Field field) : base(field)
    {
        Field = field;
    }

    [Serializable]
    public class Model : FieldPositionsCall.Model
    {
        public Guid FieldId;
        public Vector3 ChestTrailerCurrentPosition;
        public bool Done;

        public Model()
        {
        }

        /// <summary>
        /// A null position is saved as Vector3.zero.
        /// </summary>
        public Model(ChestTrailerCall call) : base(call)
        {
            if (call.Field != null)
            {
                FieldId = call.Field.Id;
            }

            ChestTrailerCurrentPosition = Vector3.zero;
            if (call.ChestTrailerCurrentPosition.HasValue)
            {
                ChestTrailerCurrentPosition = call.ChestTrailerCurrentPosition.Value;
            }
            Done = call._done;
        }
    }
    public ChestTrailerCall(Model model) : base(model)
    {
        Field = LogisticManager.Instance.Fields.FirstOrDefault(s => s.Id == model.FieldId);
        ChestTrailerCurrentPosition = model.ChestTrailerCurrentPosition;
        // Zero is read back as "not parked", so a saved position of exactly zero restores as null.
        if (ChestTrailerCurrentPosition == Vector3.zero)
        {
            ChestTrailerCurrentPosition = null;
        }
        _done = model.Done;
    }

    /// <summary>
    /// Clears _done first, so an earlier stop does not end the new run at once.
    /// </summary>
    protected void StartChestTrailerCoroutine(Staff staff, Vehicle vehicle, Machine chestTrailer)
    {
        _done = false;
        Field.StartCoroutine(ChestTrailerCoroutine(staff, vehicle, chestTrailer));
    }

    protected void StopChestTrailerCoroutine()
    {
        _done = true;
    }

    protected IEnumerator ChestTrailerCoroutine(Staff staff, Vehicle vehicle, Machine chestTrailer)
    {
        staff.IsBusy = true;

        vehicle.IsBusyExecutingCall = true;
        chestTrailer.IsBusyExecutingCall = true;

        yield return new WaitForSeconds(GameManager.WaitingBeforeStaffBreak);
        staff.BreakCoroutines();
        yield return staff.ClearTool();

        // Kept on the call so other members can reach the trailer after the coroutine has started.
        this.chestTrailer = chestTrailer;

        if (staff.IsInBuilding)
        {
            yield return staff.ExitCurrentBuildingCoroutine();
        }

        staff.TooltipAbove.Add("machines");
        var machines = new List<Machine> { vehicle, chestTrailer };
        yield return staff.GoCollectMachinesCoroutine(machines);

        // Each turn drives to the harvest spot, opens the trailer and locks both machines in
        // place. It then waits until the call is stopped or the trailer has no capacity left,
        // unlocks, and hauls the load if full.
        while (!_done)
        {
            IsReadyForCorn = false;
            yield return staff.GoToFieldForHarvest(staff, Field, chestTrailer);
            IsReadyForCorn = true;
            chestTrailer.StartWork();
            ChestTrailerCurrentPosition = chestTrailer.transform.position;
            vehicle.MakeMovable(false);
            chestTrailer.MakeMovable(false);
            vehicle.IsWaitingForMachine = true;
            chestTrailer.IsWaitingForMachine = true;
            yield return new WaitUntil(() => _done || !chestTrailer.StoredResources.HasCapacity);
            ChestTrailerCurrentPosition = null;
            vehicle.MakeMovable(true);
            chestTrailer.MakeMovable(true);
            vehicle.IsWaitingForMachine = false;
            chestTrailer.IsWaitingForMachine = false;
            if (!chestTrailer.StoredResources.HasCapacity)
            {
                IsReadyForCorn = false;
                yield return DriveStoredResourcesToWarehouse(staff, chestTrailer, Field);
            }

            // Interruption ends the loop even if _done was never set.
            if (IsInterrupted) break;
        }

        // Any partial load is delivered before parking.
        if (chestTrailer.StoredResources.HasAny)
        {
            yield return DriveStoredResourcesToWarehouse(staff, chestTrailer, Field);
        }

        chestTrailer.StopWork();
        yield return staff.DriveMachinesBackToParkings(machines);
        // Signals the delivering call, if one was created, that nothing more will come from this
        // field.
        if (deliveringResourcesCall != null)
        {
            deliveringResourcesCall.SetSellFromFieldDone();
        }
        yield return staff.BackToHome(true);
        vehicle.IsBusyExecutingCall = false;
        chestTrailer.IsBusyExecutingCall = false;
        // Incremented as the very last step, after the staff is home and the flags are cleared.
        Synchronizer++;
    }

    protected IEnumerator DriveStoredResourcesToWarehouse(Staff staff, Machine chestTrailer, Field field)
    {
        // Unloads one resource per pass, smallest amount first. For example, with 30 of one
        // resource and 10 of another, the 10 goes first.
        while (chestTrailer.StoredResources.HasAny)
        {
            var storedResource =
                chestTrailer.StoredResources.StoredResourcesList.OrderBy(r => r.Amount).FirstOrDefault();
            var warehouse =
                LogisticManager.Instance.GetClosestWarehouseForResource(storedResource.Resource, staff.transform.position);
            if (warehouse != null)
            {
                yield return staff.DriveToBuildingCoroutine(warehouse);
                chestTrailer.StoredResources.Move(warehouse.StoredResources, storedResource.Resource);
            }
            else
            {
                // With no reachable warehouse, the crop goes to a DeliveringResourcesCall for this
                // field, reusing an existing one or registering a new one. That new call targets
                // the closest warehouse from the overload with false, or else the first
                // WarehouseBuilding found.
                deliveringResourcesCall = LogisticManager.Instance.Calls
                    .Where(item => item is DeliveringResourcesCall)
                    .Cast<DeliveringResourcesCall>().Where(item => item._field == Field).FirstOrDefault();
                if (deliveringResourcesCall == null)
                {
                    var warehouseAnywhere =
                        LogisticManager.Instance.GetClosestWarehouseForResource(storedResource.Resource,
                            staff.transform.position, false);
                    if (warehouseAnywhere == null)
                    {
                        warehouseAnywhere =
                            GameManager.Buildings.Where(item => item is WarehouseBuilding).FirstOrDefault() as WarehouseBuilding;
                    }

                    deliveringResourcesCall = LogisticManager.Instance.Register<DeliveringResourcesCall>(
                        DeliveringResourcesCall.Create(warehouseAnywhere, null, null, Field));
                }

                // Pulls forward four trailer lengths (collider z) before handing over. With a
                // size.z of 3 this is 12 units.
                yield return staff.MachineMovementCoroutine(staff.transform.position + chestTrailer.transform.forward * (chestTrailer.Collider.size.z * 2f + chestTrailer.Collider.size.z * 2f));
                // Waits until the delivering call's vehicle is ready, then moves the trailer's
                // resources into it.
                yield return new WaitUntil(() => deliveringResourcesCall.WaitingForResources);
                deliveringResourcesCall.Vehicle.StoredResources.Add(
                    chestTrailer.StoredResources.Take2(chestTrailer.StoredResources.Resource,
                        0f, true, true));
            }
        }

        // Resets the fill display and pauses five seconds after unloading.
        chestTrailer.Harvest.SetFill(0f);
        yield return new WaitForSeconds(5f);
    }
}
