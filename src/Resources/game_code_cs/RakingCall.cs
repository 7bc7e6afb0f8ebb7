/*
 * A crew rakes a field's loose hay into piles. Execute sets the field to Raking, builds positions
 * from the listener's hay along the axis that fits the field's orientation, and starts Coroutine
 * on the listener's MonoBehaviour. Each worker's SingleStaffCoroutine takes positions from the
 * shared queue and asks the listener to form a hay pile at each one. Once every worker has
 * signalled the Synchronizer, baling is finished. On success the call waits until the field's jobs
 * stop and then passes the same crew to Field.CollectingHayPiles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts;
using UnityEngine;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Random = UnityEngine.Random;

public class RakingCall : FieldPositionsCall
{

    public interface Listener : FieldCall.Listener, Call.Listener
    {
        List<Hay> GetHay();
        void CreateHayPile(List<Hay> hay, Vector3 position, Vector3 forward, bool leaveResource = false, bool refresh = true);
        void FinishBaling(FieldState state);
        void SetStaff(List<Staff> staff);
    }

    /// <summary>
    /// This field hides the base _listener with the typed interface; the restoring constructor
    /// fills it by casting the base value.
    /// </summary>
    protected Listener _listener;

    private RakingCall(Listener listener, List<Staff> staff)
        : base(listener)
    {
        _listener = listener;
        StaffList = staff;
    }

    public RakingCall(Model model) : base(model)
    {
        _listener = base._listener as Listener;
        StaffList = LogisticManager.Instance.Staff.Where(s => model.StaffIds.Contains(s.Id)).ToList();
    }

    public static RakingCall Create(Listener listener, List<Staff> staff)
    {
        if (listener == null || staff == null || staff.Count == 0)
        {
            return null;
        }
        return new RakingCall(listener, staff);
    }

    public override void Execute()
    {
        base.Execute();

        IsExecuted = true;

        Field.State = FieldState.Raking;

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

        // Hay is grouped with the Z variant when the field runs along Vector3.right, and with the
        // X variant otherwise.
        if(_listener.GetAlongAxis() == Vector3.right)
        {
            AddPositions(GenerateHayFieldPositionsZ(this._listener.GetHay(), 2, 2)
                .Select(fp => fp)
                .ToList());
        }
        else
        {
            AddPositions(GenerateHayFieldPositionsX(this._listener.GetHay(), 2, 2)
                .Select(fp => fp)
                .ToList());
        }

        this._listener.SetStaff(this.StaffList);
        this._listener.GetMonoBehaviour().StartCoroutine(Coroutine());
    }

    private IEnumerator Coroutine()
    {
        // When there is nothing to do at the start, the call is closed, the field returns to
        // Fruiting and the crew is released.
        if (!ShouldWork)
        {
            LogisticManager.Instance.Unregister(this);
            FinishCall();
            Field.State = FieldState.Fruiting;
            if (StaffList != null)
            {
                for (int i = 0; i < StaffList.Count; i++)
                {
                    if (StaffList[i] != null)
                    {
                        StaffList[i].IsBusy = false;
                    }
                }
            }
            yield break;
        }

        SetSynchronizer(StaffList.Count);
        float delay = 0f;
        for (int i = 0; i < StaffList.Count; i++)
        {
            // The stagger is the same as in the other field calls: each later worker at home adds
            // 5 or 6 seconds. SingleStaffCoroutine still waits at least WaitingBeforeStaffBreak.
            Field.StartCoroutine(SingleStaffCoroutine(StaffList[i], StaffList[i].IsHome && i > 0 ? (delay += 4f + Random.Range(1, 3)) : 0f));
        }

        yield return WaitForSynchronizer();
        // The listener is told raking is over in both outcomes.
        _listener.FinishBaling(FieldState.Fruiting);
        // Only an interrupted call frees the crew here. On success the crew stays busy, because it
        // moves straight on to collecting the piles.
        if (IsInterrupted)
        {
            for(int i = 0; i < StaffList.Count; i++)
            {
                StaffList[i].IsBusy = false;
            }
            FinishCall();
            LogisticManager.Instance.Unregister(this);
        }
        else
        {
            FinishCall();
            LogisticManager.Instance.Unregister(this);
            // wait for all jobs to be finished before Collecting Hay Piles
            yield return new WaitWhile(() => Field.JobWorking);
            // raking done
            Field.CollectingHayPiles(StaffList);
        }
    }

    private IEnumerator SingleStaffCoroutine(Staff staff, float startDelay)
    {
        staff.IsBusy = true;

        yield return new WaitForSeconds(Mathf.Max(startDelay, GameManager.WaitingBeforeStaffBreak));

        staff.BreakCoroutines();

        yield return staff.GetTool(GameManager.GetToolByTag("rake"));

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

                yield return GoToFieldOrGlasshouse(staff);

                yield return staff.SimpleMovementCoroutine(position.Position);
                yield return staff.SetStateCoroutine(StaffMeshState.Raking);

                if(this._listener != null)
                {
                    // For any product other than Grass, leaveResource is true.
                    this._listener.CreateHayPile(position.Hay, position.Position, this._listener.GetAlongAxis(),  Field.Resource.Plant.Product.DisplayName != "Grass" ? true : false, true);
                }

                FinishPosition(position);
                staff.DrainEnergy(0.01f);
            }
            if (ShouldWork)
            {
                yield return staff.Rest();
            }
        }

        // The worker signals the Synchronizer before walking home, so Coroutine does not wait for
        // the walk.
        Synchronizer++;

        // A successful worker goes home with different BackToHome arguments than an interrupted
        // one.
        if (IsInterrupted)
        {
            yield return staff.BackToHome();
        }
        else
        {
            yield return staff.BackToHome(false, true);
        }
    }

    public override Call.Model GetModel()
    {
        return new RakingCall.Model(this);
    }

    [Serializable]
    public class Model : FieldPositionsCall.Model
    {
        public Guid[] StaffIds;

        public Model() { }

        public Model(RakingCall call) : base(call)
        {
            if (call.StaffList != null && call.StaffList.Count > 0)
            {
                StaffIds = call.StaffList.Select(s => s.Id).ToArray();
            }
        }

        public override Call GetCall()
        {
            if (StaffIds != null)
            {
                // The saved ids are copied into the base Model's StaffIds before the call is
                // rebuilt through the restoring constructor.
                base.StaffIds = StaffIds.ToArray();
            }
            return new RakingCall(this);
        }
    }
}
