/*
 * Sends a crew on foot to clear one kind of leftover from a field: loose hay, hay piles or bales.
 * Execute chooses the kind and checks that a warehouse can take the total amount. It then queues
 * one field position per item and starts Coroutine on the Field. Coroutine launches one
 * SingleStaffCoroutine per worker and waits until each worker has incremented the shared
 * Synchronizer; it then sets the field's final state and unregisters the call. Workers draw from
 * one shared position queue, and each pickup is followed by a ReturnResource trip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts;
using UnityEngine;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Random = UnityEngine.Random;

public class ManualCollectingHayPilesCall : FieldPositionsCall
{

    public interface Listener : FieldCall.Listener, Call.Listener
    {
        List<Hay> GetHay();
        void CreateHayPile(List<Hay> hay, Vector3 position, Vector3 forward, float amount);
        void FinishBaling();
        void SetStaff(List<Staff> staff);
    }

    /// <summary>
    /// These are the mode flags set in Execute; when both are false, the crew collects bales.
    /// </summary>
    private bool collectHayPiles;
    private bool collectingHay;

    private ManualCollectingHayPilesCall(Assets.Scripts.Field listener, List<Staff> staff)
        : base(listener)
    {
        StaffList = staff;
    }

    public ManualCollectingHayPilesCall(Model model) : base(model)
    {
        _listener = _listener as Listener;
        // The crew is restored from the saved staff ids, in the order of LogisticManager's staff
        // list.
        StaffList = LogisticManager.Instance.Staff.Where(s => model.StaffIds.Contains(s.Id)).ToList();
    }

    /// <summary>
    /// Returns null when there is no field or the crew is empty.
    /// </summary>
    public static ManualCollectingHayPilesCall Create(Assets.Scripts.Field listener, List<Staff> staff)
    {
        if (listener == null || staff == null || staff.Count == 0)
        {
            return null;
        }
        return new ManualCollectingHayPilesCall(listener, staff);
    }

    public override void Execute()
    {
        base.Execute();
        // A call restored from a save first cuts the whole field and sets it to CollectingBales.
        if(_loadModel != null)
        {
            _listener = Field;
            Field.CutEverything();

            Field.State = FieldState.CollectingBales;
        }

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

        List<FieldPosition> HayPilesFieldPositions = Field.HayPiles.Select(item => new FieldPosition(item.position, item)).ToList();
        List<FieldPosition> BaleFieldPositions = Field.Bales.Select(item => new FieldPosition(item.gameObject.transform.position, item)).ToList();
        List<FieldPosition> HayFieldPositions = Field.Hay.Select(item => new FieldPosition(item.position, item)).ToList();

        // Loose hay has priority. Hay piles are chosen only when there is no hay and there are
        // more piles than bales; otherwise bales are chosen. For example, 0 hay, 5 piles and 5
        // bales select bales.
        collectingHay = HayFieldPositions.Count > 0;
        collectHayPiles = !collectingHay && HayPilesFieldPositions.Count > BaleFieldPositions.Count;

        bool hasStorage = true;
        if (collectHayPiles)
        {
            Resource r = GameManager.Bale.Resource;
            float amount = Field.HayPiles.Sum(item => item.Amount);

            // Grass piles are stored as the plant's product; piles of any other plant are stored
            // as the bale resource.
            if (Field.Resource.Plant.Product.DisplayName == "Grass")
            {
                r = Field.Resource.Plant.Product;
            }

            hasStorage = GetClosestWarehouseForResource(r, amount);
            Field.State = FieldState.CollectingBales;
        }
        else if (collectingHay)
        {
            float amount = Field.Hay.Sum(item => item.Amount);

            hasStorage = GetClosestWarehouseForResource(Field.Resource.Plant.Product, amount);
            Field.State = FieldState.Harvesting;
        }
        else
        {
            // For bales, storage is checked against the bale count rather than a summed amount.
            int amount = Field.Bales.Count;

            hasStorage = GetClosestWarehouseForResource(GameManager.Bale.Resource, amount);
            Field.State = FieldState.CollectingBales;
        }

        // Without storage the call ends before it is marked executed. The crew is freed and the
        // field returns to Cut for hay or piles, or to Bales for bales.
        if (!hasStorage)
        {
            LogisticManager.Instance.Unregister(this);
            FinishCall();
            for (int i = 0; i < StaffList.Count; i++)
            {
                StaffList[i].IsBusy = false;
            }
            if (collectingHay)
            {
                Field.State = FieldState.Cut;
            }
            else if (collectHayPiles)
            {
                Field.State = FieldState.Cut;
            }
            else
            {
                Field.State = FieldState.Bales;
            }
            return;
        }

        IsExecuted = true;

        // Only positions of the chosen kind are queued.
        if (collectingHay)
        {
            if (Field.Hay != null && Field.Hay.Any())
            {
                AddPositions(HayFieldPositions);
            }
        }
        else if (collectHayPiles)
        {
            if (Field.HayPiles != null && Field.HayPiles.Any())
            {
                AddPositions(HayPilesFieldPositions);
            }
        }
        else
        {
            if (Field.Bales != null && Field.Bales.Any())
            {
                AddPositions(BaleFieldPositions);
            }
        }

        Field.SetStaff(StaffList);
        Field.StartCoroutine(Coroutine());
    }

    private IEnumerator Coroutine()
    {
        SetSynchronizer(StaffList.Count);

        float delay = 0f;
        for (int i = 0; i < StaffList.Count; i++)
        {
            // Workers start in staggered order. The first worker, and any worker not at home, gets
            // 0. Each later worker at home adds 4 + Random.Range(1, 3) seconds, and the integer
            // range yields 1 or 2. For example, three workers at home start at 0, 5–6 and 10–12
            // seconds; SingleStaffCoroutine still waits at least 1 second.
            Field.StartCoroutine(SingleStaffCoroutine(StaffList[i], StaffList[i].IsHome && i > 0 ? (delay += 4f + Random.Range(1, 3)) : 0f));
        }

        yield return WaitForSynchronizer();
        // The final state depends on the mode. Hay with positions still left gives Fruiting;
        // finished hay gives Bales if piles exist, otherwise Simple. Piles left give Bales, bales
        // left give Wrapping, and a fully cleared field gives Simple.
        if (collectingHay)
        {
            Field.FinishCollectingBales(ArePositionsWaiting ? FieldState.Fruiting : (Field.HayPiles.Count > 0 ? FieldState.Bales : FieldState.Simple));
        }
        else if (collectHayPiles)
        {
            Field.FinishCollectingBales(ArePositionsWaiting ? FieldState.Bales : FieldState.Simple);
        }
        else
        {
            Field.FinishCollectingBales(ArePositionsWaiting ? FieldState.Wrapping : FieldState.Simple);
        }
        LogisticManager.Instance.Unregister(this);
        FinishCall();

        yield break;
    }

    private IEnumerator SingleStaffCoroutine(Staff staff, float startDelay)
    {
        staff.IsBusy = true;

        yield return new WaitForSeconds(Mathf.Max(1, startDelay));

        staff.BreakCoroutines();

        yield return staff.GetTool("bag");

        int positionsCounter = 0;
        int collectBale = Mathf.FloorToInt(PositionsWaitingCount * 0.05f * StaffList.Count());

        // Each worker repeats a cycle: leave the building, go to the field, work until energy runs
        // out, then rest.
        while (ShouldWork)
        {
            yield return staff.ExitCurrentBuildingCoroutine();
            staff.TooltipAbove.AddProgress("plant", staff.Energy);

            yield return GoToFieldOrGlasshouse(staff);

            while (staff.HasEnergy && ShouldWork)
            {
                FieldPosition position = GetNextPosition();
                if (position == null)
                {
                    break;
                }

                // The walk to the field is repeated before every position, since ReturnResource
                // takes the worker away.
                yield return GoToFieldOrGlasshouse(staff);

                yield return staff.SimpleMovementCoroutine(position.Position);
                yield return staff.SetStateCoroutine(StaffMeshState.HarvestingLow);

                if (collectingHay)
                {
                    // The amounts of every hay item at the position are summed into the worker's
                    // store. The items are removed from the field and its render buffers unless
                    // the call has been interrupted.
                    staff.StoredResources.Add(new StoredResource(Field.Resource.Plant.Product, position.Hay.Sum(item => item.Amount)), true);

                    foreach(Hay h in position.Hay)
                    {
                        if(Field != null && !IsInterrupted)
                        {
                            Field.Hay.Remove(h);
                            if(Field.hayRenderer != null)
                            {
                                Field.hayRenderer.go.Remove(h);
                                Field.hayRenderer.UpdateBuffers();
                            }
                        }
                    }
                }
                else if (collectHayPiles)
                {
                    // The grass rule from Execute is applied to each pile.
                    if((position.HayPile.Resource as SeedResource).Plant.Product.DisplayName != "Grass")
                    {
                        staff.StoredResources.Add(new StoredResource(GameManager.Bale.Resource, position.HayPile.Amount), false);
                    }
                    else
                    {
                        staff.StoredResources.Add(new StoredResource((position.HayPile.Resource as SeedResource).Plant.Product, position.HayPile.Amount), false);
                    }

                    if (Field != null && !IsInterrupted)
                    {
                        Field.HayPiles.Remove(position.HayPile);
                        if(Field.haypileRenderer != null)
                        {
                            Field.haypileRenderer.go.Remove(position.HayPile);
                            Field.haypileRenderer.UpdateBuffers();
                        }
                    }
                }
                else
                {
                    // The bale is removed from the field and its GameObject is destroyed, unless
                    // the call has been interrupted.
                    staff.StoredResources.Add(position.Bale.Resource, 300, 0, true);

                    if (Field != null && !IsInterrupted)
                    {
                        Field.Bales.Remove(position.Bale);
                        UnityEngine.Object.Destroy(position.Bale.gameObject);
                    }
                }

                // Each pickup drains 0.01 energy and is taken straight back with ReturnResource.
                // If no return is possible, the whole call is interrupted and this worker leaves
                // its inner loop.
                FinishPosition(position);
                staff.DrainEnergy(0.01f);

                yield return ReturnResource(staff);

                if(!CanReturnResource(staff))
                {
                    Interrupt();
                    break;
                }
            }
            if (ShouldWork)
            {
                yield return staff.Rest();
            }
        }

        // The worker makes a final return and signals the Synchronizer before walking home, so
        // Coroutine can finish while workers are still on their way.
        yield return ReturnResource(staff, true);

        Synchronizer++;

        yield return staff.BackToHome();
    }

    public override Call.Model GetModel()
    {
        return new ManualCollectingHayPilesCall.Model(this);
    }

    [Serializable]
    public class Model : FieldPositionsCall.Model
    {
        public Guid[] StaffIds;

        public Model() { }

        public Model(ManualCollectingHayPilesCall call ) : base(call)
        {
            if (call.StaffList != null && call.StaffList.Count > 0)
            {
                StaffIds = call.StaffList.Select(s => s.Id).ToArray();
            }
        }

        public override Call GetCall()
        {
            // The saved ids are copied into the base Model's StaffIds before the call is rebuilt.
            if (StaffIds != null)
            {
                base.StaffIds = StaffIds.ToArray();
            }
            return new ManualCollectingHayPilesCall(this);
        }
    }
}
