/*
 * Runs one feeding job for an animals building, driving every listed staff member through a
 * coroutine on that building. Each staff coroutine first waits out a break, can return carried
 * goods, reserves food and hauls it in from warehouses, and carries produced goods out to
 * warehouses. It then feeds animals one by one until energy or conditions run out, adds the
 * production and goes home. All staff coroutines of one call share the served-animal list, so two
 * of them never pick the same animal while it is in the list. The nested Model stores staff,
 * vehicle and machine ids, which the Model constructor resolves back through LogisticManager.
 */
using Assets.Scripts.AI;
using Assets.Scripts.Contracts;
using Assets.Scripts.Machines;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
/// <summary>
/// A logistic call that feeds the animals of one AnimalsBuilding and moves food in and produced
/// resources out; it is created either from live objects or from a saved Model.
/// </summary>
public class FeedingCall : AnimalsBuildingCall
{
    /// <summary>
    /// Staff who each get their own coroutine when Execute runs; their ids are written to
    /// Model.StaffIds.
    /// </summary>
    private List<Staff> _staff;
    /// <summary>
    /// Animals already handed to a staff member by GetNextAnimalForProducing; shared by all staff
    /// coroutines of this call and cleared when any one of them finishes.
    /// </summary>
    private List<Animal> _servedAnimals;
    /// <summary>
    /// Kept only so its id can be saved and restored through Model.VehicleId.
    /// </summary>
    private Vehicle _tractor;
    /// <summary>
    /// Kept only so its id can be saved and restored through Model.MachineId.
    /// </summary>
    private Machine _chestTrailer;
    private bool _deliveringFood;
    /// <summary>
    /// Staff id to the coroutine started for that staff on the building; rebuilt on each Execute.
    /// </summary>
    public Dictionary<Guid, Coroutine> coroutines;
    /// <summary>
    /// The tractor and chest trailer are optional and default to null.
    /// </summary>
    public FeedingCall(AnimalsBuilding building, List<Staff> staff, Vehicle tractor = null, Machine chestTrailer = null) : base(building)
    {
        this._staff = staff;
        this._tractor = tractor;
        this._chestTrailer = chestTrailer;
        this.callAreaSize = 1f;
    }
    /// <summary>
    /// Restores a saved call by resolving ids against LogisticManager: a missing id or no matching
    /// machine leaves the tractor or trailer null, and staff ids with no live match are dropped
    /// from the list.
    /// </summary>
    public FeedingCall(Model model) : base(model)
    {
        // The as Vehicle cast gives null if the matched machine is not a Vehicle.
        this._tractor = LogisticManager.Instance.Machines.FirstOrDefault<Machine>((Machine m) => model.VehicleId != null && m.Id == model.VehicleId) as Vehicle;
        this._chestTrailer = LogisticManager.Instance.Machines.FirstOrDefault<Machine>((Machine m) => model.MachineId != null && m.Id == model.MachineId);
        this._staff = LogisticManager.Instance.Staff.Where<Staff>((Staff s) => s != null && model.StaffIds != null && model.StaffIds.Contains(s.Id)).ToList<Staff>();
    }
    /// <summary>
    /// Starts the job: unregisters at once if the building is gone, finishes at once if there is
    /// nothing to feed or carry, otherwise starts one staggered staff coroutine per distinct staff
    /// id.
    /// </summary>
    public override void Execute()
    {
        base.Execute();
        // This return comes before IsExecuted is set, so a call whose building is gone is dropped
        // without being marked executed.
        if (this.Building == null)
        {
            LogisticManager.Instance.Unregister(this);
            return;
        }
        this.IsExecuted = true;
        // With no assigned animals and no stored production there is nothing for staff to do, so
        // the call finishes without starting any coroutine.
        if (this.AnimalsBuilding == null || (this.AnimalsBuilding.AssignedAnimals.Count == 0 && !this.AnimalsBuilding.StoredProductionResources.HasAny))
        {
            this.OnFinishAllAnimals();
            return;
        }
        this.AddAnimals(this.AnimalsBuilding.AssignedAnimals);
        // Shared per-run state is reset here, before any coroutine starts, because the coroutines
        // read and write it.
        this._servedAnimals = new List<Animal>();
        this.coroutines = new Dictionary<Guid, Coroutine>();
        this._deliveringFood = false;
        for (int i = 0; i < this._staff.Count; i++)
        {
            // Guards against the same staff member appearing twice in the list, which would give
            // two coroutines and a duplicate dictionary key.
            if (!this.coroutines.ContainsKey(this._staff[i].Id))
            {
                // Delay is Random.value (0 to 1) times 2 times the staff's position plus one, so
                // later staff tend to start later; for example the third staff (i = 2) waits
                // between 0 and 6 seconds.
                this.coroutines.Add(this._staff[i].Id, this.Building.StartCoroutine(this.StaffCoroutine(this._staff[i], UnityEngine.Random.value * 2f * (float)(i + 1))));
            }
        }
    }
    /// <summary>
    /// Finishing means unregistering the call from LogisticManager.
    /// </summary>
    protected override void OnFinishAllAnimals()
    {
        LogisticManager.Instance.Unregister(this);
    }
    /// <summary>
    /// Whole work cycle of one staff member; steps run in order, each yield waiting for the
    /// movement or action to complete before the next starts.
    /// </summary>
    private IEnumerator StaffCoroutine(Staff staff, float delay)
    {
        // The staff member is marked busy here; this method does not clear the flag.
        staff.IsBusy = true;
        yield return new WaitForSeconds(GameManager.WaitingBeforeStaffBreak);
        staff.BreakCoroutines(true);
        // Anything still carried from earlier work is returned and the staff goes home before
        // starting this job.
        if (staff.StoredResources.HasAny)
        {
            yield return this.ReturnResource(staff, true, false);
            yield return staff.BackToHomeCo(false, false, true);
        }
        // The staggered delay from Execute is applied after the break and any return trip.
        yield return new WaitForSeconds(delay);
        yield return staff.ClearTool();
        // A staff member at home waits until at least one assigned animal can produce; the wait
        // has no timeout.
        if (this.AnimalsBuilding.AssignedAnimals.Count > 0 && staff.IsHome)
        {
            yield return new WaitUntil(() => this.AnimalsBuilding.AssignedAnimals.Where((Animal a) => a.CanProduce).Count<Animal>() > 0);
        }
        yield return staff.ExitCurrentBuildingCoroutine(null, false);
        staff.TooltipAbove.AddProgress("animals", staff.Energy, false);
        // Food is reserved before the hauling step so TransportingFoodToBuildingCoroutine finds
        // reservations to serve.
        this.ReserveFoodIfNeeded();
        yield return this.TransportingFoodToBuildingCoroutine(staff);
        // Produced goods are carried to warehouses before feeding, with the tooltip switched from
        // the animals progress to the warehouse icon for that time.
        if (this.AnimalsBuilding.StoredProductionResources.HasAny)
        {
            staff.TooltipAbove.RemoveProgress();
            staff.TooltipAbove.Add("warehouse", false, null, false, null);
            if (staff.CurrentBuilding == null || staff.CurrentBuilding != this.AnimalsBuilding)
            {
                yield return staff.GoToBuildingCoroutine(this.AnimalsBuilding);
                yield return staff.EnterBuildingCoroutine(this.AnimalsBuilding, true, null, true);
            }
            yield return this.TransportProducedResourcesCoroutine(staff);
            // A flat 0.1 energy cost for the whole hauling phase, on top of the per-trip costs
            // inside it.
            staff.DrainEnergy(0.1f);
        }
        staff.TooltipAbove.Remove(new string[]
        {
            "warehouse"
        });
        staff.TooltipAbove.AddProgress("animals", staff.Energy, false);
        // Set once any animal is fed; production is then added once for this staff member after
        // the loop, not once per animal.
        bool producedAny = false;
        // Loops until energy runs out, the call is interrupted, the building is sick or the staff
        // is reassigned; IsFoodNeeded always returns false, so that term never ends the loop.
        while (staff.HasEnergy && !this.IsInterrupted && !this.AnimalsBuilding.IsSick && staff.AssignedAnimalsBuilding == this.AnimalsBuilding && !this.IsFoodNeeded)
        {
            if (staff.CurrentBuilding != this.AnimalsBuilding)
            {
                yield return staff.GoToBuildingCoroutine(this.AnimalsBuilding);
            }
            if (this.AnimalsBuilding.CurrentAnimalPrefab != null)
            {
                // Each pass costs at least 0.05 energy, even if the prefab's feeding cost is
                // lower, so passes keep draining energy toward the end of the loop.
                staff.DrainEnergy(Mathf.Max(0.05f, this.AnimalsBuilding.CurrentAnimalPrefab.FeedingStaffEnergyConsumption));
            }
            else
            {
                staff.DrainEnergy(0.05f);
            }
            // Also marks the returned animal as served and stops it from walking; null means no
            // unserved animal can produce, and the pass ends after its energy cost.
            Animal animal = this.GetNextAnimalForProducing(new Vector3?(staff.transform.position));
            if (!(animal == null))
            {
                // Reassignment can happen while walking to the building above, so it is checked
                // again before touching the animal.
                if (staff.AssignedAnimalsBuilding != this.AnimalsBuilding)
                {
                    break;
                }
                if (animal.CanProduce)
                {
                    producedAny = true;
                    // The animal is claimed here so it stays put and is not offered as producible
                    // again while being fed.
                    animal.AllowWalking = false;
                    animal.CanProduce = false;
                    // Without a feeding point the staff walks up to the animal itself inside the
                    // building; with one, the staff only walks to the feeding point.
                    if (this.AnimalsBuilding.FeedingPoint == null)
                    {
                        if (staff.CurrentBuilding != this.AnimalsBuilding)
                        {
                            yield return staff.EnterBuildingCoroutine(this.AnimalsBuilding, true, null, true);
                        }
                        if (animal != null && this.Building != null)
                        {
                            Entrance animalEntrance = this.Building.GetNearestEntrance(animal.transform.position);
                            Entrance staffEntrance = this.Building.GetNearestEntrance(staff.transform.position);
                            // Child box colliders whose object name contains buildinginside mark
                            // the interior areas used to tell whether the staff is inside.
                            List<BoxCollider> buildingInsideCollider = this.AnimalsBuilding.GetComponentsInChildren<BoxCollider>().Where<BoxCollider>((BoxCollider item) => item.gameObject.name.ToLower().Contains("buildinginside")).ToList<BoxCollider>();
                            bool staffInsideBuilding = false;
                            Bounds buildingBounds = default(Bounds);
                            foreach (BoxCollider boxCollider in buildingInsideCollider)
                            {
                                if (boxCollider.bounds.Contains(staff.transform.position))
                                {
                                    staffInsideBuilding = true;
                                    buildingBounds = boxCollider.bounds;
                                    break;
                                }
                            }
                            // From inside, the staff leaves through the exit-named entrance
                            // nearest the animal, or through the entrance nearest the animal when
                            // no exit-named entrance is found.
                            if (staffInsideBuilding)
                            {
                                Entrance[] exitEntramces = this.AnimalsBuilding.Entrances.Where((Entrance item) => item.name.ToLower().Contains("exit")).ToArray<Entrance>();
                                Entrance animalExitEntrance = null;
                                if (exitEntramces != null)
                                {
                                    animalExitEntrance = this.AnimalsBuilding.GetNearestEntrance(exitEntramces, animal.transform.position);
                                }
                                if (animalExitEntrance != null)
                                {
                                    animalEntrance = animalExitEntrance;
                                }
                                yield return staff.GoThroughEntranceCoroutine(animalEntrance, false);
                            }
                            Vector3? portal = null;
                            // Follows portals one at a time until GetNearestportal returns null,
                            // then walks straight to the animal; the animal != null checks use
                            // Unity's equality, so a destroyed animal stops the walk.
                            while (animal != null && (portal = this.AnimalsBuilding.GetNearestportal(staff, animal.transform.position)) != null)
                            {
                                yield return staff.SimpleMovementCoroutine(portal.Value, -1f);
                            }
                            if (animal != null)
                            {
                                yield return staff.SimpleMovementCoroutine(animal.transform.position, -1f);
                            }
                        }
                    }
                    else
                    {
                        yield return staff.SimpleMovementCoroutine(this.AnimalsBuilding.FeedingPoint.transform.position, -1f);
                    }
                    if (animal != null)
                    {
                        // Playing the animal's feeding state is the feeding action itself.
                        yield return staff.SetStateCoroutine(animal.FeedingState, null);
                    }
                    if (animal != null)
                    {
                        // Walking is allowed again once feeding is done, undoing the lock set when
                        // the animal was picked.
                        animal.AllowWalking = true;
                    }
                }
            }
        }
        if (producedAny)
        {
            // Ability level scales output linearly: level 0 gives 0.75 and level 1 gives 1.25.
            float staffFactor = staff.GetAbilityLevel("Animals") * 0.5f + 0.75f;
            // Integer division caps the animals counted for one staff member; for example 20 max
            // animals and 3 max staff give 6, so 10 assigned animals count as 6.
            int k = this.AnimalsBuilding.MaxAnimalsCount / this.AnimalsBuilding.MaxAssignedStaffCount;
            float multiplyFactor = (float)this.AnimalsBuilding.AssignedAnimals.Count;
            if (multiplyFactor > (float)k)
            {
                multiplyFactor = (float)k;
            }
            this.AnimalsProduction(this.AnimalsBuilding.CurrentAnimalPrefab, staffFactor, multiplyFactor);
        }
        // After feeding, a staff member standing in an interior area leaves through the exit-named
        // entrance nearest the staff; if there is no such entrance, this step does nothing.
        bool staffInsideBuilding2 = false;
        Bounds buildingBounds2 = default(Bounds);
        List<BoxCollider> buildingInsideCollider2 = this.AnimalsBuilding.GetComponentsInChildren<BoxCollider>().Where<BoxCollider>((BoxCollider item) => item.gameObject.name.ToLower().Contains("buildinginside")).ToList<BoxCollider>();
        foreach (BoxCollider boxCollider2 in buildingInsideCollider2)
        {
            if (boxCollider2.bounds.Contains(staff.transform.position))
            {
                staffInsideBuilding2 = true;
                buildingBounds2 = boxCollider2.bounds;
                break;
            }
        }
        if (staffInsideBuilding2)
        {
            Entrance[] exitEntramces2 = this.AnimalsBuilding.Entrances.Where((Entrance item) => item.name.ToLower().Contains("exit")).ToArray<Entrance>();
            Entrance animalExitEntrance2 = null;
            if (exitEntramces2 != null)
            {
                animalExitEntrance2 = this.AnimalsBuilding.GetNearestEntrance(exitEntramces2, staff.transform.position);
            }
            if (animalExitEntrance2 != null)
            {
                yield return staff.GoThroughEntranceCoroutine(animalExitEntrance2, true);
            }
        }
        // A final energy cost equal to the prefab's feeding consumption is charged on leaving.
        staff.DrainEnergy(this.AnimalsBuilding.CurrentAnimalPrefab.FeedingStaffEnergyConsumption);
        // Each staff coroutine unregisters the call as it finishes, so the first staff to finish
        // unregisters it while others may still be running.
        this.OnFinishAllAnimals();
        // Clearing here empties the list shared with any staff still working, so animals they
        // already fed can be offered to them again.
        this._servedAnimals.Clear();
        yield return this.ExitAnimalsBuilding(staff);
        yield return staff.BackToHome(true, false);
        yield break;
    }
    /// <summary>
    /// Adds one random day's output per production entry of the building's current prefab to its
    /// production storage, and reports it to contracts and logistics.
    /// </summary>
    public void AnimalsProduction(Animal animal, float staffFactor, float multiplyFactor)
    {
        for (int i = 0; i < this.AnimalsBuilding.CurrentAnimalPrefab.Production.Length; i++)
        {
            ResourceAnimalProduction resourceProduction = this.AnimalsBuilding.CurrentAnimalPrefab.Production[i];
            // Looks the resource up by display name; a name missing from the dictionary throws
            // KeyNotFoundException.
            Resource resource = GameManager.AllResourcesDictionary[resourceProduction.Resource.DisplayName];
            // Fertilizing resources ignore the reproduction factor; all others use the passed
            // animal's factor.
            float reproductionFactor = (!(resource is FertilizingResource)) ? animal.ReproductionFactor : 1f;
            // For example a range roll of 4 with reproduction 1, staff factor 1.25, multiply
            // factor 6 and the two global factors at 1 gives 30.
            float num = resourceProduction.AmountPerDay.RandomFromRange() * reproductionFactor * staffFactor * multiplyFactor * TrainingFactor.FarmersBreedingFactor * Balancer.ProduceMultiplier;
            // Zero or negative rolls add nothing and are not reported.
            if (num > 0f)
            {
                this.AnimalsBuilding.StoredProductionResources.Add(resource, num, 0f, true);
                // Contracts are notified only when a ContractsManager instance exists.
                if (ContractsManager.Instance != null)
                {
                    ContractsManager.Instance.OnHarvestAnimalResource(resource, num);
                }
                LogisticManager.Instance.Produced(resource, num);
            }
        }
    }
    /// <summary>
    /// Picks the producible, not yet served animal nearest on the XZ plane; closestToPosition must
    /// have a value, as .Value throws on null.
    /// </summary>
    public Animal GetNextAnimalForProducing(Vector3? closestToPosition)
    {
        float num = float.MaxValue;
        Animal result = null;
        for (int i = 0; i < this.AnimalsBuilding.AssignedAnimals.Count; i++)
        {
            Animal animal = this.AnimalsBuilding.AssignedAnimals[i];
            // Compares each served entry to the candidate, so the cost of this check grows with
            // the number of served animals.
            bool flag = this._servedAnimals.Where((Animal item) => item == animal).Any<Animal>();
            if (animal.CanProduce && !flag)
            {
                float num2 = animal.transform.position.XZDistance(closestToPosition.Value);
                // Strict less-than keeps the earlier animal in AssignedAnimals when two are
                // equally near.
                if (num2 < num)
                {
                    num = num2;
                    result = animal;
                }
            }
        }
        // The chosen animal is recorded and frozen before returning, so a concurrent staff
        // coroutine cannot pick it too.
        if (result != null)
        {
            this._servedAnimals.Add(result);
            result.AllowWalking = false;
        }
        return result;
    }
    /// <summary>
    /// Tops up each allowed food when building stock falls below RequestMinDayNumber days of need,
    /// counting what other feeding calls for the same building still have to deliver.
    /// </summary>
    private void ReserveFoodIfNeeded()
    {
        // Larger buildings reserve more: M 5%, L 10% and XL 15% over the base need.
        float num = 1f;
        if (this.Building.BuildingSize == BuildingSize.M)
        {
            num = 1.05f;
        }
        else if (this.Building.BuildingSize == BuildingSize.L)
        {
            num = 1.1f;
        }
        else if (this.Building.BuildingSize == BuildingSize.XL)
        {
            num = 1.15f;
        }
        // Other feeding calls for the same building are collected so their open reservations are
        // not requested twice.
        List<FeedingCall> list = new List<FeedingCall>();
        for (int i = 0; i < LogisticManager.Instance.Calls.Count; i++)
        {
            FeedingCall feedingCall = LogisticManager.Instance.Calls[i] as FeedingCall;
            if (feedingCall != null && feedingCall.AnimalsBuilding == this.AnimalsBuilding && feedingCall != this)
            {
                list.Add(feedingCall);
            }
        }
        for (int j = 0; j < this.AnimalsBuilding.CurrentAnimalPrefab.GetAllowedFood.Length; j++)
        {
            // One day's need of food j; FoodListItemsValue must line up index by index with
            // GetAllowedFood.
            float num2 = this.AnimalsBuilding.CurrentAnimalPrefab.MaxFoodAmountPerFeed * (float)this.AnimalsBuilding.AssignedAnimals.Count * this.AnimalsBuilding.FoodListItemsValue[j] * num;
            if (num2 > 0f)
            {
                float num3 = this.AnimalsBuilding.StoredResources.Amount(this.AnimalsBuilding.CurrentAnimalPrefab.GetAllowedFood[j]);
                // For example a need of 2 per day with 10 in stock is under 7 days (14), so a
                // top-up is requested.
                if (num3 < (float)FeedingCall.RequestMinDayNumber * num2)
                {
                    float num4 = 0f;
                    for (int k = 0; k < list.Count; k++)
                    {
                        FeedingCall feedingCall2 = list[k];
                        if (feedingCall2 != null && feedingCall2.ReservedResources != null)
                        {
                            for (int l = 0; l < feedingCall2.ReservedResources.Count; l++)
                            {
                                if (feedingCall2.ReservedResources[l] != null && feedingCall2.ReservedResources[l].ResourceReserved == this.AnimalsBuilding.CurrentAnimalPrefab.GetAllowedFood[j])
                                {
                                    // Rest is what another call has reserved but not yet
                                    // collected.
                                    num4 += feedingCall2.ReservedResources[l].Rest;
                                }
                            }
                        }
                    }
                    // Continuing the example, ceil(30 × 2) = 60 minus 25 already reserved
                    // elsewhere gives 35 to reserve.
                    float num5 = Mathf.Ceil((float)FeedingCall.RequestBaseDayNumber * num2) - num4;
                    if (num5 < 1f)
                    {
                        // When other calls already cover the 30-day amount, nothing more is
                        // reserved for this food.
                        if (num4 > 0f)
                        {
                            continue;
                        }
                        num5 = 1f;
                    }
                    // Passing false accepts a partial reservation when warehouses hold less than
                    // asked.
                    this.ReserveResourceFeeding(this.AnimalsBuilding.CurrentAnimalPrefab.GetAllowedFood[j], num5, new Vector3?(this.Building.transform.position), false);
                }
            }
        }
    }
    /// <summary>
    /// Always false, so every check of it in this class has no effect.
    /// </summary>
    private bool IsFoodNeeded
    {
        get
        {
            return false;
        }
    }
    /// <summary>
    /// Takes the staff out of the animals building, moving through an exit entrance and portals
    /// first; does nothing if the call is interrupted or the building is gone.
    /// </summary>
    private IEnumerator ExitAnimalsBuilding(Staff staff)
    {
        if (this.IsInterrupted || this.AnimalsBuilding == null)
        {
            yield break;
        }
        if (staff.CurrentBuilding == this.AnimalsBuilding)
        {
            List<BoxCollider> buildingInsideCollider = (from item in this.AnimalsBuilding.GetComponentsInChildren<BoxCollider>()
            where item != null && item.gameObject != null && item.gameObject.name.ToLower().Contains("buildinginside")
            select item).ToList<BoxCollider>();
            bool staffInsideBuilding = false;
            Bounds buildingBounds = default(Bounds);
            foreach (BoxCollider boxCollider in buildingInsideCollider)
            {
                if (boxCollider.bounds.Contains(staff.transform.position))
                {
                    staffInsideBuilding = true;
                    buildingBounds = boxCollider.bounds;
                    break;
                }
            }
            // When the staff is in the building but outside every interior collider, the nearest
            // exit-named entrance is used first.
            if (!staffInsideBuilding)
            {
                Entrance[] exitEntramces = this.AnimalsBuilding.Entrances.Where((Entrance item) => item.name.ToLower().Contains("exit")).ToArray<Entrance>();
                Entrance staffExitEntrance = null;
                if (exitEntramces != null)
                {
                    staffExitEntrance = this.AnimalsBuilding.GetNearestEntrance(exitEntramces, staff.transform.position);
                }
                if (staffExitEntrance != null)
                {
                    yield return staff.GoThroughEntranceCoroutine(staffExitEntrance, true);
                }
            }
        }
        Entrance nearestEntrance = this.AnimalsBuilding.GetNearestEntrance(this.AnimalsBuilding.Entrances, staff.transform.position);
        Vector3? portal = null;
        // Portals toward the nearest entrance are followed until none is left, then the staff
        // exits.
        while ((portal = this.AnimalsBuilding.GetNearestportal(staff, nearestEntrance.transform.position)) != null)
        {
            yield return staff.SimpleMovementCoroutine(portal.Value, -1f);
        }
        yield return staff.ExitCurrentBuildingCoroutine(null, true);
        // CurrentBuilding is cleared explicitly after the exit coroutine completes.
        staff.CurrentBuilding = null;
        yield break;
    }
    /// <summary>
    /// Runs trips while warehouses are waiting on this call's reservations and the staff is still
    /// assigned here, bringing food in and, where possible, taking produced goods out on the way.
    /// </summary>
    private IEnumerator TransportingFoodToBuildingCoroutine(Staff staff)
    {
        while (this.AreWarehousesWaiting && !(this.AnimalsBuilding == null) && !(staff.AssignedAnimalsBuilding != this.AnimalsBuilding))
        {
            // Only the first reservation not yet fully taken decides which warehouse may receive
            // produced goods on this trip.
            ReservedResource nextReservation = this.ReservedResources.FirstOrDefault((ReservedResource item) => !item.IsAllTaken);
            if (staff.CurrentBuilding == this.AnimalsBuilding)
            {
                WarehouseBuilding w = nextReservation != null ? nextReservation.Building as WarehouseBuilding : null;
                Resource resourceToMove = null;
                // Produced goods go along only if that warehouse has room for a full staff load
                // and accepts one of the stored production resources; the first accepted resource
                // is taken.
                if (w != null && w.HasStorageCapability(staff.StoredResources.Capacity))
                {
                    for (int i = 0; i < this.AnimalsBuilding.StoredProductionResources.StoredResourcesList.Count; i++)
                    {
                        if (w.CanStoreResource(this.AnimalsBuilding.StoredProductionResources.StoredResourcesList[i].Resource))
                        {
                            resourceToMove = this.AnimalsBuilding.StoredProductionResources.StoredResourcesList[i].Resource;
                            break;
                        }
                    }
                }
                if (resourceToMove != null && w != null)
                {
                    if (staff.HasTool)
                    {
                        staff.RemoveTool();
                    }
                    // The tool is removed, then a one-second pause, before the matching transport
                    // tool is set.
                    yield return new WaitForSeconds(1f);
                    staff.SetTool(resourceToMove.TransportTool, true);
                    this.AnimalsBuilding.StoredProductionResources.Move(staff.StoredResources, resourceToMove, -1f, true);
                    yield return this.ExitAnimalsBuilding(staff);
                    yield return staff.EnterBuildingCoroutine(w, true, null, true);
                    staff.StoredResources.Move(w.StoredResources, resourceToMove, -1f, true);
                    staff.RemoveTool();
                }
            }
            // Collects reserved food from the waiting warehouses into the staff's storage.
            yield return this.GetResourceFromWaitingWarehouses(staff);
            // No storage on the staff ends the hauling phase at once, without removing the tool.
            if (staff.StoredResources == null)
            {
                yield break;
            }
            Resource res = staff.StoredResources.Resource;
            if (res != null)
            {
                // The tool shown matches the carried resource; no tool is set when nothing is
                // carried.
                staff.SetTool(res.TransportTool, true);
            }
            yield return staff.GoToBuildingCoroutine(this.AnimalsBuilding);
            yield return staff.EnterBuildingCoroutine(this.AnimalsBuilding, true, null, true);
            if (this.AnimalsBuilding != null)
            {
                // Everything carried is unloaded into the building's food storage, not its
                // production storage.
                staff.StoredResources.MoveAll(this.AnimalsBuilding.StoredResources);
            }
            // If the staff did not end up inside the animals building, it leaves whatever building
            // it is in before the next trip.
            if (staff.CurrentBuilding != this.AnimalsBuilding)
            {
                yield return staff.ExitCurrentBuildingCoroutine(null, false);
            }
        }
        // The hauling tool is removed when the loop ends, whatever ended it.
        if (staff.HasTool)
        {
            staff.RemoveTool();
        }
        yield break;
    }
    /// <summary>
    /// Reserves up to amount of a resource from buildings found near position and returns the total
    /// reserved across all of this call's reservations, not only the new ones; returns 0 when the
    /// resource is null or no building holds it.
    /// </summary>
    private float ReserveResourceFeeding(Resource resource, float amount, Vector3? position, bool fullAmountRequired = true)
    {
        List<Building> buildingsWithResources = LogisticManager.Instance.GetBuildingsWithResources(resource, position, false);
        if (resource == null || buildingsWithResources == null || buildingsWithResources.Count == 0)
        {
            return 0f;
        }
        // The reservation list is created lazily on the first successful lookup.
        if (this.ReservedResources == null)
        {
            this.ReservedResources = new List<ReservedResource>();
        }
        List<ReservedResource> collection = LogisticManager.Instance.TryToReserveResource(buildingsWithResources, resource, amount, fullAmountRequired);
        this.ReservedResources.AddRange(collection);
        float result = this.ReservedResources.Sum((ReservedResource item) => item.AmountReserved);
        return result;
    }
    /// <summary>
    /// Moves produced goods to warehouses one random resource type per trip until the staff's
    /// energy runs out, production storage is empty, or more than 10 picks in a row find no
    /// warehouse.
    /// </summary>
    private IEnumerator TransportProducedResourcesCoroutine(Staff staff)
    {
        int nonAvW = 0;
        while (staff.HasEnergy)
        {
            if (this.AnimalsBuilding == null || this.AnimalsBuilding.StoredProductionResources.Resources == null || this.AnimalsBuilding.StoredProductionResources.Resources.Count == 0 || nonAvW > 10)
            {
                yield break;
            }
            int storedResourcesIndex = UnityEngine.Random.Range(0, this.AnimalsBuilding.StoredProductionResources.Resources.Count);
            Resource resource = this.AnimalsBuilding.StoredProductionResources.Resources[storedResourcesIndex];
            float amount = this.AnimalsBuilding.StoredProductionResources.Amount(resource);
            // The warehouse must accept the smaller of the stored amount and the staff's carrying
            // capacity.
            WarehouseBuilding warehouseBuilding = LogisticManager.Instance.GetClosestWarehouseForResource(resource, staff.transform.position, true, Mathf.Min(amount, staff.StoredResources.Capacity));
            if (warehouseBuilding == null)
            {
                // Misses count up without waiting; the eleventh consecutive miss ends the loop.
                nonAvW++;
            }
            else
            {
                nonAvW = 0;
                staff.TooltipAbove.RemoveProgress();
                staff.TooltipAbove.Add("warehouse", false, null, false, null);
                if (staff.CurrentBuilding != this.AnimalsBuilding)
                {
                    yield return staff.EnterBuildingCoroutine(this.AnimalsBuilding, false, null, true);
                }
                float amount2 = 0f;
                float resCheckAmount = this.AnimalsBuilding.StoredProductionResources.Check(resource, -1f, true);
                // This threshold is float.Epsilon, so any positive amount counts as present.
                if (resCheckAmount > 1.401298E-45f)
                {
                    staff.SetTool(resource.TransportTool, true);
                    amount2 = this.AnimalsBuilding.StoredProductionResources.Move(staff.StoredResources, resource, -1f, true);
                    yield return this.ExitAnimalsBuilding(staff);
                    yield return staff.EnterBuildingCoroutine(warehouseBuilding, true, null, true);
                    staff.StoredResources.Move(warehouseBuilding.StoredResources, resource, -1f, true);
                    yield return staff.ExitCurrentBuildingCoroutine(null, false);
                }
                else
                {
                    // An entry with nothing left is removed from production storage, at a 0.05
                    // energy cost, before trying again.
                    this.AnimalsBuilding.StoredProductionResources.RemoveResource(resource);
                    staff.DrainEnergy(0.05f);
                    continue;
                }
                staff.RemoveTool();
                staff.TooltipAbove.AddProgress("animals", staff.Energy, false);
                // The staff goes back into the animals building after each delivery to fetch the
                // next load.
                if (staff.CurrentBuilding != this.AnimalsBuilding)
                {
                    yield return staff.EnterBuildingCoroutine(this.AnimalsBuilding, false, null, true);
                }
                if (this.IsFoodNeeded)
                {
                    break;
                }
                // Each completed delivery costs 0.05 energy.
                staff.DrainEnergy(0.05f);
            }
        }
        yield return this.ExitAnimalsBuilding(staff);
        yield break;
    }
    /// <summary>
    /// Day counts used by ReserveFoodIfNeeded: a top-up reserves RequestBaseDayNumber days of need
    /// once stock falls below RequestMinDayNumber days.
    /// </summary>
    public static int RequestBaseDayNumber = 30;
    public static int RequestMinDayNumber = 7;
    public static int RequestMaxDayNumber = 60;
    /// <summary>
    /// Serializable snapshot of the call; references are stored as ids and resolved again by
    /// FeedingCall(Model).
    /// </summary>
    [Serializable]
    public class Model : AnimalsBuildingCall.Model
    {
        /// <summary>
        /// Ids of the staff list, in list order.
        /// </summary>
        public Guid[] StaffIds;
        /// <summary>
        /// Stays null when the call has no tractor.
        /// </summary>
        public Guid? VehicleId;
        public Guid? MachineId;
        /// <summary>
        /// Parameterless constructor for deserialization.
        /// </summary>
        public Model()
        {
        }
        public Model(FeedingCall call) : base(call)
        {
            // Every entry of _staff must be non-null here.
            this.StaffIds = call._staff.Select((Staff s) => s.Id).ToArray<Guid>();
            if (call._tractor != null)
            {
                this.VehicleId = new Guid?(call._tractor.Id);
            }
            if (call._chestTrailer != null)
            {
                this.MachineId = new Guid?(call._chestTrailer.Id);
            }
        }
    }
}
