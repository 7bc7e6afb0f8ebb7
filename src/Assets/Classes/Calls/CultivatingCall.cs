/*
 * Runs manual cultivation, or plowing when Plow is set, of a field by a list of staff, with one
 * coroutine per worker. Execute marks the staff busy, creates 1-unit positions over the field
 * bounds when none exist, and starts Coroutine. Coroutine launches each worker's
 * SingleStaffCoroutine and waits on the synchronizer, which is set to the staff count. Workers
 * take the closest position, walk there, finish it and report progress until ShouldWork turns
 * false. At the end the field either gets FinishedCultivating or returns to the state captured at
 * construction.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

public class CultivatingCall : PositionsCall
{
	public interface Listener : PositionsCall.Listener, FieldCall.Listener, Call.Listener
	{
		void Cultivated(Bounds bounds, float progress, bool plow);
		void FinishedCultivating(bool withMachines, bool plow, bool end = true);
		void SetStaff(Staff staff);
		void SetStaff(List<Staff> staff);
		void SetWorkingMachines(Machine machines);
	}
	protected Assets.Scripts.Field _listener;
	public bool Plow;
	bool _werePositionsWaiting;
	/// <summary>
	/// Field state captured when the call is built and saved in the model; put back on the field if
	/// the call ends interrupted.
	/// </summary>
	Assets.Scripts.FieldState BackUpedState;
	CultivatingCall(Assets.Scripts.Field field, List<Staff> staff, bool plow) :
		base(field)
	{
		_listener = field;
		StaffList = staff;
		Plow = plow;
		BackUpedState = _listener.State;
	}
	public CultivatingCall(Model model) :
		base(model)
	{
		_listener = ListenerObject as Assets.Scripts.Field;
		Plow = model.Plow;
		BackUpedState = (Assets.Scripts.FieldState)model.BackUpedState;

		// When rebuilding from a save, every already taken position is replayed onto the field so
		// it shows the saved progress. This is skipped when the listener object no longer resolves
		// to a field.
		if (_listener != null)
		{
			foreach (var item in model.PositionsTaken)
				_listener.Cultivated(new Bounds(item, Vector3.one), Done, Plow);
		}
	}
	/// <summary>
	/// The constructor is private, so calls are made here; a null field, a null staff list or an
	/// empty staff list gives null.
	/// </summary>
	public static CultivatingCall Create(Assets.Scripts.Field field, List<Staff> staff, bool plow)
	{
		if (field == null || staff == null || staff.Count == 0)
			return null;

		return new CultivatingCall(field, staff, plow);
	}
	public override void Execute()
	{
		// Every non-null staff entry is marked busy up front, before their coroutines start after
		// a stagger delay.
		IsExecuted = true;
		if (StaffList != null)
		{
			for (int i = 0; i < StaffList.Count; i++)
			{
				if (StaffList[i] != null)
					StaffList[i].IsBusy = true;
			}
		}
		if (ArePositionsTaken)
		{
			foreach (var item in PositionsTaken)
				_listener.Cultivated(new Bounds(item, Vector3.one), Done, Plow);
		}
		// Positions are generated only for a fresh call; a resumed call keeps its waiting or taken
		// positions. A spacing of 1 matches the 1x1 Bounds reported for each cultivated position.
		if (!ArePositionsWaiting && !ArePositionsTaken)
			AddPositions(CreateDistancedPositions(_listener.GetBounds(), 1, false));
		_werePositionsWaiting = ArePositionsWaiting;
		_listener.SetStaff(StaffList);
		_listener.GetMonoBehaviour().StartCoroutine(Coroutine());
	}
	System.Collections.IEnumerator Coroutine()
	{
		// With no work to do, the call unregisters and finishes at once, leaving the field state
		// untouched.
		if (!ShouldWork)
		{
			LogisticManager.Instance.Unregister(this);
			FinishCall();
			yield break;
		}
		SetSynchronizer(StaffList.Count);
		var delay = 0f;
		// Workers at home start one after another, each 2 or 3 seconds after the previous one,
		// since the int overload of Random.Range excludes 4 (e.g. delays 0, 3, 5). Workers already
		// out start within the first second.
		for (int i = 0; i < StaffList.Count; i++)
		{
			if (StaffList[i].IsHome)
			{
				_listener.StartCoroutine(SingleStaffCoroutine(StaffList[i], delay));
				delay += UnityEngine.Random.Range(2, 4);
				continue;
			}
			_listener.StartCoroutine(SingleStaffCoroutine(StaffList[i], UnityEngine.Random.Range(0f, 1f)));
		}
		yield return WaitForSynchronizer();

		if (!IsInterrupted)
		{
			// IsInterrupted is false inside this branch, so end is always passed true.
			_listener.FinishedCultivating(false, Plow, !IsInterrupted);
		}
		else
		{
			_listener.State = BackUpedState;
		}

		LogisticManager.Instance.Unregister(this);
		FinishCall();
	}
	public System.Collections.IEnumerator SingleStaffCoroutine(Staff staff, float startDelay)
	{
		staff.IsBusy = true;
		// Waits at least GameManager.WaitingBeforeStaffBreak even when the stagger delay is
		// shorter, then cancels the worker's other coroutines.
		yield return new WaitForSeconds(Mathf.Max(GameManager.WaitingBeforeStaffBreak, startDelay));
		staff.BreakCoroutines(true);
		yield return staff.GetTool(Plow ? "shovel" : "hoe");
		while (ShouldWork)
		{
			yield return staff.ExitCurrentBuildingCoroutine();
			staff.TooltipAbove.AddProgress("plant", staff.Energy, false);
			yield return GoToFieldOrGlasshouse(staff);
			while (staff.HasEnergy && ShouldWork)
			{
				Vector3? position = GetClosestPosition(staff.transform.position, _listener);
				if (position == null)
					break;

				if (_listener.GetMonoBehaviour() == null)
					break;

				yield return staff.SimpleMovementCoroutine(position.Value);
				// The position is finished right on arrival, before the animation and the
				// Cultivated report.
				FinishPosition(position.Value);
				yield return staff.SetStateCoroutine(Plow ? StaffMeshState.Uprooting : StaffMeshState.Cultivating);
				if (_listener != null)
					_listener.Cultivated(new Bounds(position.Value, Vector3.one), Done, Plow);
				staff.DrainEnergy(0.02f);
			}
			if (_listener.GetMonoBehaviour() == null)
				break;

			if (ShouldWork)
				yield return staff.Rest();
		}
		// Counted as done before walking home, so the call can finish while workers are still
		// returning.
		Synchronizer++;
		yield return staff.BackToHome();
		staff.IsBusy = false;
	}
	public override Call.Model GetModel()
	{
		return new Model(this);
	}
	[Serializable]
	public class Model : PositionsCall.Model
	{
		public bool Plow;
		public int BackUpedState;
		public Model()
		{

		}
		public Model(CultivatingCall cultivatingCall) :
			base(cultivatingCall)
		{
			Plow = cultivatingCall.Plow;
			BackUpedState = (int)cultivatingCall.BackUpedState;
		}

		public override Call GetCall()
		{
			return new CultivatingCall(this);
		}
	}
}
