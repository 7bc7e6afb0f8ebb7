/*
 * Sends one staff member to an apiary to carry its stored products to warehouses, harvest each
 * hive when it is warm enough, and then go home. Create checks its inputs, and Execute starts
 * StaffCoroutine on the building. That coroutine runs these steps in order and ends by
 * unregistering the call through FinishCall. Between hive steps it rechecks IsInterrupted so it
 * can stop early. The Model saves the apiary and staff ids so the call can be rebuilt after
 * loading.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Buildings;
using Assets.Scripts.Machines;
using UnityEngine;

public class ApiaryBuildingCall : BuildingCall
{
    #region Private attributes

    private ApiaryBuilding _apiaryBuilding;
    private Staff _staff;
    private Vehicle _tractor;
    private Machine _chestTrailer;
    private bool _deliveringFood;

    #endregion

    #region Constructors

    /// <summary>
    /// Protected so new calls go through Create, which rejects a missing building or staff.
    /// </summary>
    protected ApiaryBuildingCall(ApiaryBuilding apiaryBuilding, Staff staff, Vehicle tractor, Machine chestTrailer) : base(apiaryBuilding)
    {
        _apiaryBuilding = apiaryBuilding;
        _staff = staff;
        _tractor = tractor;
        _chestTrailer = chestTrailer;
    }

    /// <summary>
    /// Looks up the building and the staff by id in LogisticManager, so either is null when nothing
    /// matches; the tractor and trailer stay null.
    /// </summary>
    public ApiaryBuildingCall(Model model) : base(model)
    {
        _apiaryBuilding = LogisticManager.Instance.Buildings.FirstOrDefault(b => b.Id == model._apiaryBuilding) as ApiaryBuilding;
        _staff = LogisticManager.Instance.Staff.FirstOrDefault(s => s.Id == model.StaffIds);
    }

	#endregion

	#region Methods

    public static ApiaryBuildingCall Create(ApiaryBuilding apiaryBuilding, Staff staff, Vehicle tractor = null, Machine chestTrailer = null)
    {
        if (apiaryBuilding == null || staff == null)
        {
            return null;
        }

        return new ApiaryBuildingCall(apiaryBuilding, staff, tractor, chestTrailer);
    }

    /// <summary>
    /// Unregisters at once when the building was not found, for example a loaded model whose id
    /// matches nothing. Otherwise IsExecuted is set and the work runs as a coroutine on the
    /// building, so Execute returns immediately.
    /// </summary>
    public override void Execute()
    {
        base.Execute();

        if (Building == null)
        {
            LogisticManager.Instance.Unregister(this);
            return;
        }

        IsExecuted = true;

        if (_staff != null)
        {
            Building.StartCoroutine(StaffCoroutine(_staff));
        }
        else
        {
            LogisticManager.Instance.Unregister(this);
        }
    }

    /// <summary>
    /// Marks the staff busy and waits GameManager.WaitingBeforeStaffBreak. It then breaks the
    /// staff's running coroutines and clears its tool before walking it into the apiary.
    /// </summary>
    private IEnumerator StaffCoroutine(Staff staff)
    {
        // Prepare staff.
        staff.IsBusy = true;

		yield return new WaitForSeconds(GameManager.WaitingBeforeStaffBreak);

		staff.BreakCoroutines(true);
		yield return staff.ClearTool();

        if (_apiaryBuilding != null)
        {
            // Exit current building.
            yield return staff.ExitCurrentBuildingCoroutine(null, false);

            // Go to the apiary building.
            staff.TooltipAbove.AddProgress("bees", staff.Energy);
            yield return staff.GoToBuildingCoroutine(_apiaryBuilding);
            yield return staff.EnterBuildingCoroutine(_apiaryBuilding);

            // Transport produced resources.
            if (HasResourcesToTransport())
            {
                // The staff starts this step inside the apiary; each delivery brings it back in
                // when at least one unit was unloaded.
                yield return TransportProducedResourcesCoroutine(staff);
            }

            // If the weather is warm enough, collect the honey.
            if (SeasonsManager.Instance.CurrentTemperature >= 10f)
            {
                // Reached only when CurrentTemperature is 10 or more; below that the staff skips
                // the harvest and goes straight to the tidy-up and the trip home.
                staff.SetMesh(Staff.Mesh.Beekeeper);
                yield return new WaitForSeconds(2f);
                yield return staff.ExitCurrentBuildingCoroutine(null, false);

                if (!IsInterrupted && _apiaryBuilding != null)
                {
                    // Visits hives in list order and skips null entries. Every yield lets time
                    // pass, so IsInterrupted and the hive are rechecked before each step, and an
                    // interruption stops the remaining hives.
                    for (int i = 0; i < _apiaryBuilding.Hives.Count; i++)
                    {
                        var hive = _apiaryBuilding.Hives[i];
                        if (hive == null)
                            continue;
                        var hiveFeedingLocation = hive.HiveFeedingLocation.transform.position;

                        if (!IsInterrupted && hive != null)
                            yield return staff.PathMovementCoroutine(hiveFeedingLocation, GraphMaskExt.Staff);

                        if (!IsInterrupted && hive != null)
                            yield return staff.SimpleMovementCoroutine(hiveFeedingLocation);

                        if (!IsInterrupted && hive != null)
                            staff.transform.LookAt(hive.transform);

                        if (!IsInterrupted && hive != null)
                        {
                            yield return staff.SetStateCoroutine(StaffMeshState.Apiary);
                            hive.GetHoney(staff);
                        }

                        if (IsInterrupted)
                            break;
                    }
                }

				if (!IsInterrupted && _apiaryBuilding != null)
				{
                    // The staff goes back into the apiary only after an uninterrupted harvest.
                    yield return staff.EnterBuildingCoroutine(_apiaryBuilding, false);
				}
            }

            // Tool removal, default mesh, the five-second pause, exit and trip home run whether or
            // not honey was collected.
            staff.RemoveTool();

            staff.SetMesh(Staff.Mesh.Default);

            yield return new WaitForSeconds(5f);
            yield return staff.ExitCurrentBuildingCoroutine(null, false);
            yield return staff.BackToHome(true, false);
            staff.TooltipAbove.RemoveProgress();
        }

        // Also reached straight away when the apiary is null, which skips all movement.
        FinishCall(staff);
    }

    public void FinishCall(Staff staff)
    {
        // Removes this call from LogisticManager.
        LogisticManager.Instance.Unregister(this);
    }

    public bool HasResourcesToTransport()
    {
        // Expects a non-null apiary, which StaffCoroutine checks before calling.
        if (_apiaryBuilding.StoredResources.StoredResourcesList == null)
        {
            return false;
        }

        foreach (var item in _apiaryBuilding.StoredResources.AsResourceDictionary)
        {
            // Only whole units count: a resource at 0.6 plus another at 1.2 gives true, while two
            // at 0.6 each give false.
            if (item.Value >= 1f)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Delivers stored resources one type at a time, each to the nearest warehouse that accepts it
    /// and has capacity. It stops once the staff has no energy left, and a type with no such
    /// warehouse is skipped and stays in the apiary.
    /// </summary>
    private IEnumerator TransportProducedResourcesCoroutine(Staff staff)
    {
        if (_apiaryBuilding.StoredResources.StoredResourcesList == null)
        {
            yield break;
        }

        foreach (var res in _apiaryBuilding.StoredResources.AsResourceDictionary)
        {
            if (!staff.HasEnergy)
            {
                break;
            }

            var listRes = new List<Resource>();
            listRes.Add(res.Key);

            // Find nearest warehouse.
            var warehouseBuildings = LogisticManager.Instance.GetWarehouseBuildingsByResources(listRes);
            // Nearest means smallest XZ distance from where the staff stands now, which after a
            // skipped walk back is the previous warehouse.
            var warehouseBuildingsList = warehouseBuildings
                .Where(wb => wb.Key.StoredResources.HasCapacity)
                .OrderBy(wb => wb.Key.transform.position.XZDistance(staff.transform.position))
                .ToList();

            // Couldn't find any warehouse.
            if (warehouseBuildingsList == null || warehouseBuildingsList.Count == 0)
            {
                continue;
            }

            var warehouseBuilding = warehouseBuildingsList[0].Key;
            // The resource moved is the one paired with the chosen warehouse in the lookup result,
            // not the dictionary key.
            var resource = warehouseBuildingsList[0].Value;

            if (warehouseBuilding == null)
            {
                continue;
            }

            // Prepare animations.
            staff.TooltipAbove.RemoveProgress();
            staff.TooltipAbove.Add("warehouse", false);

            // Shows the resource's transport tool, then moves that resource from apiary storage
            // onto the staff before it leaves.
            staff.SetTool(resource.TransportTool, true);

            // Move resource to staff and travel to the warehouse.
            Building.StoredResources.Move(staff.StoredResources, resource);

            yield return staff.ExitCurrentBuildingCoroutine(null, false);
            yield return staff.GoToBuildingCoroutine(warehouseBuilding);
            staff.TooltipAbove.RemoveProgress();
            yield return staff.EnterBuildingCoroutine(warehouseBuilding);

            // Transport resource to warehouse storage.
            float resAmount = staff.StoredResources.Move(warehouseBuilding.StoredResources, resource);
            // The amount used below is what Move unloaded into the warehouse.
            staff.RemoveTool();

            // Go back to the apiary building.
            if (resAmount < 1f)
            {
                // Below one unit, the walk back to the apiary is skipped and the next pass exits
                // the warehouse directly.
                continue;
            }

            yield return staff.ExitCurrentBuildingCoroutine(null, false);
            yield return staff.EnterBuildingCoroutine(Building);
            staff.TooltipAbove.AddProgress("bees", staff.Energy);
        }
    }
	#endregion

	#region Models

	/// <summary>
	/// Saves the apiary and staff ids. The constructor dereferences both, so the call's apiary and
	/// staff must be set.
	/// </summary>
	[System.Serializable]
    public class Model : BuildingCall.Model
    {
        public System.Guid? StaffIds;
        public System.Guid _apiaryBuilding;

        public Model()
        {
        }

        public Model(ApiaryBuildingCall call) : base(call)
        {
            _apiaryBuilding = call._apiaryBuilding.Id;
            StaffIds = call._staff.Id;
        }
    }

	#endregion
}
