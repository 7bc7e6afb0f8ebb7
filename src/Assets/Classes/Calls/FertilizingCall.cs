/*
 * Spreads a fertilizing resource over a field with a list of staff. Execute creates 1-unit
 * positions for a fresh call, reserves the resource amount needed for them, and on load moves
 * saved taken positions out of the waiting list. Coroutine then starts one staggered
 * SingleStaffCoroutine per worker and reports FinishedFertilizing once every worker has
 * incremented the synchronizer. Each worker fetches resource before every position and interrupts
 * the call when it does not hold enough. Leftover resource is returned before the worker goes
 * home.
 */
using System.Collections.Generic;
using UnityEngine;

public class FertilizingCall : PositionsCall
{
	public interface Listener : PositionsCall.Listener, FieldCall.Listener, Call.Listener
	{
		void Fertilize(float percentageDone);
		void FinishedFertilizing();
		void SetStaff(Staff staff);
		void SetStaff(List<Staff> staff);
		void SetWorkingMachines(Machine machines);
	}
	private Assets.Scripts.Field _listener;
	public FertilizingResource FertilizeResource { get; private set; }

	/// <summary>
	/// Positions are 1 unit apart, and manure drains four times the energy per position of other
	/// fertilizers.
	/// </summary>
	static float FERTILIZE_AREA_SIZE = 1f;
	static float ENERGY_AMOUNT_PER_FERTILIZE = 0.0025f;
	static float ENERGY_AMOUNT_PER_FERTILIZE_MANURE = 0.01f;

	public FertilizingCall(Assets.Scripts.Field listener, FertilizingResource fertilizeResource, List<Staff> staff) :
		base(listener, fertilizeResource)
	{
		this.callAreaSize = FERTILIZE_AREA_SIZE;
		_listener = listener;
		FertilizeResource = fertilizeResource;
		StaffList = staff;
	}
	public FertilizingCall(Model model) :
		base(model)
	{
		_listener = ListenerObject as Assets.Scripts.Field;
		// The resource is rebuilt from its saved model so the loaded call fertilizes with the same
		// resource.
		this.resource = model.Resource.GetObject();
		FertilizeResource = this.resource as FertilizingResource;
	}
	public override void Execute()
	{
		base.Execute();
		IsExecuted = true;
		for (int i = 0; i < StaffList.Count; i++)
			StaffList[i].IsBusy = true;
		// A fresh call creates its positions; a resumed call with taken positions instead reports
		// its current progress to the field.
		if (!ArePositionsWaiting && !ArePositionsTaken)
			AddPositions(CreateDistancedPositions(_listener.GetBounds(), FERTILIZE_AREA_SIZE, false));
		else if(ArePositionsTaken)
		{
			_listener.Fertilize(Done);
		}
		// The amount is computed from the number of waiting positions but reserved only for a
		// fresh call, never on resume or load.
		float amount = FertilizeResource.GetAmountPerAction(PositionsWaitingCount);
		if(!ArePositionsTaken && _loadModel == null)
			ReserveResource(FertilizeResource, amount, _listener.GetMonoBehaviour().transform.position, true, false, true);
		// Saved taken positions are matched to waiting ones within 0.1 units on the XZ plane and
		// moved to the taken list, so resuming skips them.
		if (ArePositionsWaiting && _loadModel != null && _loadModel.PositionsTaken != null && _loadModel.PositionsTaken.Count > 0)
		{
			foreach (var position in _loadModel.PositionsTaken)
			{
				for (int i = 0; i < PositionsWaiting.Count; i++)
				{
					var waitingPosition = PositionsWaiting[i];
					if (position.XZDistance(waitingPosition) < 0.1f)
					{
						PositionsWaiting.RemoveAt(i);
						FinishPosition(waitingPosition);
						PositionsTaken.Add(waitingPosition);
						break;
					}
				}
			}
		}
		_listener.SetStaff(StaffList);
		_listener.GetMonoBehaviour().StartCoroutine(Coroutine());
	}
	private System.Collections.IEnumerator Coroutine()
	{
		SetSynchronizer(StaffList.Count);
		var delay = 0f;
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
		_listener.FinishedFertilizing();
		LogisticManager.Instance.Unregister(this);
		FinishCall();
	}
	public System.Collections.IEnumerator SingleStaffCoroutine(Staff staff, float startDelay)
	{
		staff.IsBusy = true;
		// The start delay never drops below GameManager.WaitingBeforeStaffBreak.
		yield return new WaitForSeconds(Mathf.Max(startDelay, GameManager.WaitingBeforeStaffBreak));
		staff.BreakCoroutines(true);
		yield return staff.GetTool(FertilizeResource.TransportTool);
		while (ShouldWork)
		{
			yield return staff.ExitCurrentBuildingCoroutine();
			staff.TooltipAbove.AddProgress(_listener.WorkTooltip, staff.Energy, false);
			while (staff.HasEnergy && ShouldWork)
			{
				// Resource is fetched before each position; if the worker still lacks enough, the
				// whole call is interrupted and this worker stops.
				yield return GetResource(staff);
				if (StaffHasEnoughResource(staff) == false)
				{
					Debug.Log("Fertilize Call not enough resource");
					Interrupt();
					break;
				}
				Vector3? position = GetClosestPosition(staff.transform.position, _listener);
				if (position == null)
					break;

				yield return GoToFieldOrGlasshouse(staff);
				yield return staff.SimpleMovementCoroutine(position.Value);
				// The resource is taken from the worker only after reaching the position; progress
				// is reported and the position finished after the animation.
				TakeStaffCurentResource(staff);
				if (FertilizeResource.StorageType == ResourceType.Manure)
					yield return staff.SetStateCoroutine(StaffMeshState.Sowing);
				else
					yield return staff.SetStateCoroutine(StaffMeshState.Sowing);
				_listener.Fertilize(Done);
				FinishPosition(position.Value);
				staff.DrainEnergy(FertilizeResource.StorageType == ResourceType.Manure ? ENERGY_AMOUNT_PER_FERTILIZE_MANURE : ENERGY_AMOUNT_PER_FERTILIZE);
			}
			if (_listener.GetMonoBehaviour() == null)
				break;

			if (ShouldWork)
				yield return staff.Rest();
		}
		// Counted as done before the leftover resource goes back and the worker walks home.
		Synchronizer++;
		yield return ReturnResource(staff);
		yield return staff.BackToHome();
		staff.IsBusy = false;
	}
	public override Call.Model GetModel()
	{
		return new Model(this);
	}
	[System.Serializable]
	public class Model : PositionsCall.Model
	{
		/// <summary>
		/// Saved resource model, turned back into a resource by the loading constructor.
		/// </summary>
		public Resource.Model Resource;
		public Model()
		{

		}
		public Model(FertilizingCall call) :
			base(call)
		{
			this.Resource = new Resource.Model(call.FertilizeResource);
		}

		public override Call GetCall()
		{
			return new FertilizingCall(this);
		}
	}
}
