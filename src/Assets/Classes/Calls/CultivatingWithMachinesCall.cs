/*
 * Runs cultivation or plowing of a field by one staff member driving a vehicle that pulls a
 * cultivating machine. Execute lays out a back-and-forth grid of FieldPositions sized to the
 * machine's working width, replays positions already done in a loaded save, and starts Coroutine.
 * The coroutine collects the machines, drives to the first position, then visits each next
 * position in turn. For each position it starts a WorkCoroutine that paints the position's areas
 * onto the field after a delay. When work stops, the machines are parked and the staff goes home;
 * the field then either gets FinishedCultivating or has its backed-up state restored.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Assets.Scripts.Machines;
using System;

public class CultivatingWithMachinesCall : FieldPositionsCall
{
	public interface Listener : FieldPositionsCall.Listener, FieldCall.Listener, Call.Listener
	{
		void Cultivated(Bounds bounds, float progress, bool plow);
		void FinishedCultivating(bool withMachines, bool plow, bool end = true);
		void SetStaff(Staff staff);
		void SetStaff(List<Staff> staff);
		void SetWorkingMachines(Machine machines);
	}
	private Assets.Scripts.Field _listener;
	/// <summary>
	/// Machine footprint used for the grid: working width by 2 units of depth, before any axis swap
	/// in CreatePositions.
	/// </summary>
	private Vector3 _workArea;
	/// <summary>
	/// Total positions generated by Execute and the denominator of PositionsDonePercentage. E.g. 15
	/// positions with 6 still waiting give 1 - 6/15 = 0.6.
	/// </summary>
	private int _positionsCount;
	private Assets.Scripts.FieldState BackUpedState;
	public Staff Staff { get; private set; }
	public Vehicle Vehicle { get; private set; }
	public Machine CultivatingMachine { get; private set; }
	public bool Plow { get; private set; }
	protected float PositionsDonePercentage
	{
		get
		{
			return 1f - (float)PositionsWaitingCount / (float)_positionsCount;
		}
	}

	/// <summary>
	/// Shared by all WorkCoroutine instances. areaCultivating is set while a batch is being written
	/// to the field; areaCultivated is set while one coroutine holds the batch and waits out its
	/// delay.
	/// </summary>
	public bool areaCultivating = false;
	public bool areaCultivated = false;

	protected override bool IsMachineCall
	{
		get
		{
			return true;
		}
	}

	public CultivatingWithMachinesCall(Assets.Scripts.Field listener, Staff staff, Vehicle vehicle, Machine cultivatingMachine, bool plow) :
		base(listener)
	{
		_listener = listener;
		Staff = staff;
		Vehicle = vehicle;
		CultivatingMachine = cultivatingMachine;
		Plow = plow;
		BackUpedState = _listener.State;
	}
	public CultivatingWithMachinesCall(Model model) :
		base(model)
	{
		_listener = this.ListenerObject as Assets.Scripts.Field;
		// Each saved object is reused only if the LogisticManager reports it free for this call;
		// otherwise the reference stays null.
		Staff = LogisticManager.Instance.IsObjectFreeForCall(model.StaffId, this)
			? LogisticManager.Instance.Staff.FirstOrDefault(s => s.Id == model.StaffId)
			: null;

		Vehicle = LogisticManager.Instance.IsObjectFreeForCall(model.VehicleId, this)
			? LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.VehicleId) as Vehicle
			: null;

		CultivatingMachine = LogisticManager.Instance.IsObjectFreeForCall(model.MachineId, this)
			? LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.MachineId)
			: null;

		Plow = model.Plow;

		// Without both the vehicle and the machine the loaded call cannot run. It is marked
		// executed and interrupted and unregistered, and whatever was found is sent back to
		// parking or home.
		if (Vehicle == null || CultivatingMachine == null)
		{
			IsExecuted = true;
			IsInterrupted = true;
			LogisticManager.Instance.Unregister(this);

			if (Vehicle != null)
				Vehicle.PutMachineToParking();
			else if (CultivatingMachine != null)
				CultivatingMachine.PutMachineToParking();

			if (Staff != null)
				Staff.BackToHome();

			return;
		}

		// A missing staff member is replaced by a spawned external worker with random statistics,
		// placed at the vehicle.
		if (Staff == null)
		{
			Staff = GameManager.Spawn(GameManager.Staff, Vehicle.transform.position, null, 0.1f);
			Staff.SetStatistics(StaffHeader.Randomize(false));
			Staff.ExternalStaff = true;
		}

		// The saved ids are recorded even when the staff member was replaced by a spawned worker.
		UsedObjects.Add(model.StaffId);
		UsedObjects.Add(model.VehicleId);
		UsedObjects.Add(model.MachineId);
		BackUpedState = (Assets.Scripts.FieldState)model.BackUpedState;
	}
	public override void Execute()
	{
		IsExecuted = true;
		if (Staff != null)
			Staff.IsBusy = true;
		_workArea = new Vector3(CultivatingMachine.WorkingWidth, 0f, 2);
		List<FieldPosition> positions = CreatePositions(_listener.GetBounds(), _workArea, true, 1f);
		_positionsCount = positions.Count;
		AddPositions(positions);
		// When resuming a loaded call, each saved done position is matched to a waiting one within
		// 0.1 units on the XZ plane. Its areas are cultivated again on the field, and it is
		// removed and finished, so only untouched positions remain waiting.
		if (ArePositionsWaiting && _loadModel != null && _loadModel.PositionsDone != null && _loadModel.PositionsDone.Length > 0)
		{
			int cultivated = _loadModel.PositionsDone.Length / _positionsCount;
			foreach (var position in _loadModel.PositionsDone)
			{
				for (int i = 0; i < _positionsWaiting.Count; i++)
				{
					FieldPosition waitingPosition = _positionsWaiting[i];
					if (position.XZDistance(waitingPosition.Position) < 0.1f)
					{
						foreach (var item in waitingPosition.Areas)
							_listener.Cultivated(item, cultivated, Plow);
						_lastPosition = waitingPosition;
						_positionsWaiting.RemoveAt(i);
						FinishPosition(waitingPosition);
						break;
					}
				}
			}
		}
		_listener.SetWorkingMachines(Vehicle);
		_listener.SetWorkingMachines(CultivatingMachine);
		_listener.SetStaff(Staff);
		Field.StartCoroutine(Coroutine());
	}
	public System.Collections.IEnumerator Coroutine()
	{
		Staff.IsBusy = true;
		Vehicle.IsBusyExecutingCall = true;
		CultivatingMachine.IsBusyExecutingCall = true;
		// Fixed 3-second pause before the staff drops what it is doing and clears its tool.
		yield return new WaitForSeconds(3f);
		Staff.BreakCoroutines(true);
		yield return Staff.ClearTool();
		// The staff leaves its current building only when the vehicle is parked.
		if (Vehicle.IsParked)
			yield return Staff.ExitCurrentBuildingCoroutine();
		Staff.TooltipAbove.Add("machines", false);
		List<Machine> machines = new List<Machine>() { Vehicle, CultivatingMachine };
		yield return Staff.GoCollectMachinesCoroutine(machines);
		Staff.TooltipAbove.Remove("machines");
		Staff.TooltipAbove.Add("plant", false);
		// Driving to the first position happens outside the loop, and the machine starts working
		// only if the staff actually ended up in the vehicle.
		if (ArePositionsWaiting)
		{
			FieldPosition firstPosition = GetNextPosition(false);
			yield return Staff.DriveToFieldCoroutine(_listener.GetMonoBehaviour() as Assets.Scripts.Field, firstPosition.Position);
			if (Staff.IsInVehicle)
				CultivatingMachine.StartWork();
		}
		while (ShouldWork)
		{
			FieldPosition position = GetNextPosition(true);
			if (position == null)
				break;
			if (_listener.GetMonoBehaviour() == null)
				break;
			// Drive time and start distance give the vehicle's speed, which is used to estimate
			// how long the machine's work point needs to reach the spot just driven to.
			float time = TimeManager.Instance.GameTime;
			float distance = Vehicle.PathFindingPoint.transform.position.XZDistance(position.Position);
			yield return Staff.MachineMovementCoroutine(position.Position, false, GraphMaskExt.Vehicles, Vehicle.APPROXIMATION_CLOSE);
			time = TimeManager.Instance.GameTime - time;
			float distanceToPosition = CultivatingMachine.WorkPoint.transform.position.XZDistance(Vehicle.PathFindingPoint.transform.position);
			// The delay is twice distanceToPosition divided by speed. E.g. distance 10 in time 5
			// gives speed 2, and a work point 3 units back gives 3 / 2 * 2 = 3 seconds. A zero
			// distance or time gives no delay.
			float delay = (distance > 0f && time > 0f) ? distanceToPosition / (distance / time) * 2f : 0f;
			if(_listener.GetMonoBehaviour() != null)
				_listener.GetMonoBehaviour().StartCoroutine(WorkCoroutine(position, delay));
			Staff.DrainEnergy(0.005f);
			FinishPosition(position);
		}
		// Machines are stopped and driven back only when the staff is in the vehicle; the busy
		// flags below are cleared in either case.
		if (Staff.IsInVehicle)
		{
			CultivatingMachine.StopWork();
			yield return Staff.DriveMachinesBackToParkings(machines);
		}
		Vehicle.IsBusyExecutingCall = false;
		CultivatingMachine.IsBusyExecutingCall = false;
		yield return Staff.BackToHome();

		if (!IsInterrupted)
		{
			// IsInterrupted is false inside this branch, so end is always true.
			_listener.FinishedCultivating(true, Plow, !IsInterrupted);
		}
		else
		{
			_listener.State = BackUpedState;
		}

		LogisticManager.Instance.Unregister(this);
		FinishCall();
	}

	/// <summary>
	/// Areas waiting to be painted, collected from several positions between batches.
	/// </summary>
	public System.Collections.Generic.List<UnityEngine.Bounds> tmpBounds = new System.Collections.Generic.List<UnityEngine.Bounds>();

	/// <summary>
	/// Batches area updates. Each call waits until no batch is being written, then adds its areas
	/// to tmpBounds. The first call to find areaCultivated false claims the batch and waits its own
	/// delay while later calls keep appending. It then reports every collected area with the
	/// current PositionsDonePercentage and resets both flags; later calls only contribute their
	/// areas.
	/// </summary>
	System.Collections.IEnumerator WorkCoroutine(FieldPosition position, float delay)
	{
		yield return new WaitUntil(() => !areaCultivating);
		tmpBounds.AddRange(position.Areas);
		if (!areaCultivated)
		{
			areaCultivated = true;
			yield return new WaitForSeconds(delay);
			areaCultivating = true;
			foreach (var item in tmpBounds)
				_listener.Cultivated(item, PositionsDonePercentage, Plow);
			tmpBounds.Clear();
			areaCultivating = false;
			areaCultivated = false;
		}
		
	}
	/// <summary>
	/// Builds positions line by line across the field. With switchStartPosition every odd line runs
	/// in reverse, giving a back-and-forth path. With a positive borderPositionsDistance each line
	/// also gets a start and an end position, whose second Bounds covers the strip at the line's
	/// end.
	/// </summary>
	protected List<FieldPosition> CreatePositions(Bounds bounds, Vector3 machineSize, bool switchStartPosition = false, float borderPositionsDistance = 0f)
	{
		List<FieldPosition> result = new List<FieldPosition>();
		bool borders = borderPositionsDistance > 0;
		// When the field runs along X, depth and width swap so the working width lies across the
		// lines.
		if (_listener.GetAlongAxis() == Vector3.right) //swapping x and z size of machine
			machineSize = new Vector3(machineSize.z, 0f, machineSize.x);
		Vector3 halfMachineSize = machineSize * 0.5f;

		if (_listener.GetAlongAxis() == Vector3.right)
		{
			// Inner positions fill the line length minus one border distance and half a machine at
			// each end, rounded up.
			int positionsCount = Mathf.CeilToInt((bounds.size.x - 2 * (borderPositionsDistance + halfMachineSize.x)) / machineSize.x);
			int linesCount = Mathf.CeilToInt(bounds.size.z / machineSize.z);
			Vector3 borderMachineSize = new Vector3(borderPositionsDistance - halfMachineSize.x, 0f, machineSize.z);
			for (int i = 0; i < linesCount; i++)
			{
				float z = bounds.min.z + i * machineSize.z + halfMachineSize.z;
				bool invert = switchStartPosition && i % 2 == 1;
				float startX = invert ? (bounds.max.x - halfMachineSize.x) : bounds.min.x + halfMachineSize.x;
				float endX = invert ? (bounds.min.x + halfMachineSize.x) : (bounds.max.x - halfMachineSize.x);
				float startPosition = invert ? startX - borderPositionsDistance : startX + borderPositionsDistance;
				if (borders)
				{
					Vector3 startPos = new Vector3(startX, 0f, z);
					result.Add(new FieldPosition(startPos, new Bounds[] { new Bounds(startPos, machineSize), new Bounds(startPos + new Vector3((machineSize.x + halfMachineSize.x) * (invert ? -1 : 1), 0f, 0f), borderMachineSize) }));
				}
				for (int j = 0; j < positionsCount; j++)
				{
					float cachX = j * machineSize.x + halfMachineSize.x;
					// Inner positions begin one border distance in from the line start and step by
					// the machine length, moving backwards on inverted lines.
					float x = startPosition + (invert ? -1 : 1) * cachX;
					Vector3 pos = new Vector3(x, 0f, z);
					result.Add(new FieldPosition(pos, new Bounds[] { new Bounds(pos, machineSize) }));
				}

				if (borders)
				{
					Vector3 endPos = new Vector3(endX, 0f, z);
					result.Add(new FieldPosition(endPos, new Bounds[] { new Bounds(endPos, machineSize), new Bounds(endPos + new Vector3((machineSize.x + halfMachineSize.x) * (invert ? 1 : -1), 0f, 0f), borderMachineSize) }));
				}
			}
		}
		else
		{
			int linesCount = Mathf.CeilToInt(bounds.size.x / machineSize.x);
			int positionsCount = Mathf.CeilToInt((bounds.size.z - 2 * (borderPositionsDistance + halfMachineSize.z)) / machineSize.z);
			Vector3 borderMachineSize = new Vector3(machineSize.x, 0f, borderPositionsDistance - halfMachineSize.z);
			for (int i = 0; i < linesCount; i++)
			{
				float x = bounds.min.x + i * machineSize.x + halfMachineSize.x;
				bool invert = switchStartPosition && i % 2 == 1;
				float startZ = invert ? (bounds.max.z - halfMachineSize.z) : bounds.min.z + halfMachineSize.z;
				float endZ = invert ? (bounds.min.z + halfMachineSize.z) : (bounds.max.z - halfMachineSize.z);
				float startPosition = invert ? startZ - borderPositionsDistance : startZ + borderPositionsDistance;
				if (borders)
				{
					Vector3 startPos = new Vector3(x, 0f, startZ);
					result.Add(new FieldPosition(startPos, new Bounds[] { new Bounds(startPos, machineSize), new Bounds(startPos + new Vector3(0f, 0f, (machineSize.z + halfMachineSize.z) * (invert ? -1 : 1)), borderMachineSize) }));
				}
				for (int j = 0; j < positionsCount; j++)
				{
					float cachZ = j * machineSize.z + halfMachineSize.z;
					float z = startPosition + (invert ? -1 : 1) * cachZ;
					Vector3 pos = new Vector3(x, 0f, z);
					result.Add(new FieldPosition(pos, new Bounds[] { new Bounds(pos, machineSize) }));
				}
				if (borders)
				{
					Vector3 endPos = new Vector3(x, 0f, endZ);
					result.Add(new FieldPosition(endPos, new Bounds[] { new Bounds(endPos, machineSize), new Bounds(endPos + new Vector3(0f, 0f, (machineSize.z + halfMachineSize.z) * (invert ? 1 : -1)), borderMachineSize) }));
				}
			}
		}
		return result;
	}
	public override Call.Model GetModel()
	{
		return new Model(this);
	}
	[Serializable]
	public class Model : FieldPositionsCall.Model
	{
		public System.Guid StaffId;
		public System.Guid VehicleId;
		public System.Guid MachineId;
		public bool Plow;
		public int BackUpedState;

		public Model()
		{

		}
		public Model(CultivatingWithMachinesCall call) :
			base(call)
		{
			// Ids of missing objects are left at their default value.
			if (call.Staff != null)
			{
				StaffId = call.Staff.Id;
			}
			if (call.Vehicle != null)
			{
				VehicleId = call.Vehicle.Id;
			}
			if (call.CultivatingMachine != null)
			{
				MachineId = call.CultivatingMachine.Id;
			}
			Plow = call.Plow;
			BackUpedState = (int)call.BackUpedState;
		}
		public override Call GetCall()
		{
			return new CultivatingWithMachinesCall(this);
		}
	}
}
