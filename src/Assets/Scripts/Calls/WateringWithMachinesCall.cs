/*
 * Waters a field with one staff member, a vehicle and an attached machine, using one of two modes
 * chosen by the machine's tag. A "watering" machine gets row positions generated across the field
 * and is driven over each one, watering once per plant there. Any other machine is treated as a
 * sprinkler: it is set down at the field centre and left until humidity reaches 1, then collected
 * and parked. Execute starts the chosen coroutine on the Field; the nested Model saves the object
 * ids and the sprinkler flag so a restored call resumes its state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Machines;
using UnityEngine;

public class WateringWithMachinesCall : FieldPositionsCall
{
	public Field Field;

	private bool _sprinklerAlreadyWateredField = false;
    private WateringCall.WateringCallListener _listener;

    public WateringWithMachinesCall(Field field, Staff staff, Vehicle vehicle, Machine wateringMachine) : base(field)
	{
		Field = field;
		Staff = staff;
		Vehicle = vehicle;
		WateringMachine = wateringMachine;
        _listener = field as WateringCall.WateringCallListener;
	}

	/// <summary>
	/// Rebuilds from a save, taking staff, vehicle and machine only when still free for this call;
	/// without both machines the call is cancelled, whichever machine was found is parked, and any
	/// staff is sent home.
	/// </summary>
	public WateringWithMachinesCall(Model model) : base(model)
    {
        _listener = ListenerObject as WateringCall.WateringCallListener;
        Field = LogisticManager.Instance.Fields.FirstOrDefault(s => s.Id == model.FieldId);
        _sprinklerAlreadyWateredField = model.SprinklerAlreadyWateredField;
        Staff = LogisticManager.Instance.IsObjectFreeForCall(model.StaffId, this) ? LogisticManager.Instance.Staff.FirstOrDefault(s => s.Id == model.StaffId) : null;
        Vehicle = LogisticManager.Instance.IsObjectFreeForCall(model.VehicleId, this) ? LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.VehicleId) as Vehicle : null;
        WateringMachine = LogisticManager.Instance.IsObjectFreeForCall(model.MachineId, this)
            ? LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.MachineId)
            : null;
        if (Vehicle == null || WateringMachine == null)
        {
            IsExecuted = true;
            IsInterrupted = true;
            LogisticManager.Instance.Unregister(this);
            if (Vehicle != null)
            {
                Vehicle.PutMachineToParking();
            }
            else if (WateringMachine != null)
            {
                WateringMachine.PutMachineToParking();
            }
            if (Staff != null)
            {
                Staff.BackToHome(true, false);
            }
            return;
        }

        // A missing staff member is replaced by a newly spawned external worker with random stats
        // at the vehicle.
        if (Staff == null)
        {
            Staff = GameManager.Spawn(GameManager.Staff, Vehicle.transform.position);
            Staff.SetStatistics(StaffHeader.Randomize());
            Staff.ExternalStaff = true;
        }
        UsedObjects.Add(model.StaffId);
        UsedObjects.Add(model.VehicleId);
        UsedObjects.Add(model.MachineId);
    }

    protected override bool IsMachineCall => true;

    public Staff Staff { get; private set; }
	public Vehicle Vehicle { get; private set; }
	public Machine WateringMachine { get; private set; }

	public override void Execute()
	{
		IsExecuted = true;

        // A watering cart needs a crop on the field; this guard also keeps the later
        // Field.Resource.Plant read safe.
        if (Vehicle == null || Staff == null || Field == null || WateringMachine == null || (Field.Resource == null && WateringMachine.MachineTag.ToLower() == "watering"))
        {
            LogisticManager.Instance.Unregister(this);
            return;
        }
		if (Staff != null)
		{
			Staff.IsBusy = true;
		}
        _listener.SetWorkingMachines(Vehicle);
        _listener.SetWorkingMachines(WateringMachine);
        _listener.SetStaff(Staff);
        if (ArePositionsWaiting)
		{
			// After a load, each saved finished position is matched to a waiting one within 0.1
			// units in XZ, watered and removed, so only unfinished rows are driven again.
			if (_loadModel != null && _loadModel.PositionsDone != null && _loadModel.PositionsDone.Length > 0)
			{
				foreach (var v in _loadModel.PositionsDone)
				{
					for (var index = 0; index < _positionsWaiting.Count; index++)
					{
						var position = _positionsWaiting[index];
						if (v.XZDistance(position.Position) < 0.1f)
						{
							WateringField(position.Plants.Count);
                            FinishPosition(position);
							_lastPosition = position;
							_positionsWaiting.RemoveAt(index);
                            FinishPosition(position);
							break;
						}
					}
				}
			}
		}
		if (WateringMachine.MachineTag.ToLower() == "watering")
		{
			// Rows that fit under the machine: e.g. width 6, padding 0.5, no grain and DensityX
			// 0.5 give (6 - 1) / 0.5 = 10, floor + 1 = 11 rows.
			float distance = Mathf.Min(WateringMachine.WorkingWidth, Field.Bounds.size.x, Field.Bounds.size.z);

			if (Field.Resource != null)
			{
				distance -= Field.Resource.Plant.Padding * 2;
				if (Field.Resource.Plant.IsGrain)
				{
					distance -= 1;
				}
			}

			int numberOfRows = Mathf.FloorToInt(distance / Field.Resource.Plant.DensityX) + 1;
			GenerateRowFieldsPositions(numberOfRows);
			Field.StartCoroutine(WaterCartCoroutine());
		}
		else
		{
			Field.StartCoroutine(SprinklerCoroutine());
		}
	}

	public IEnumerator WaterCartCoroutine()
	{
		Staff.IsBusy = true;
		Vehicle.IsBusyExecutingCall = true;
        WateringMachine.IsBusyExecutingCall = true;

		// A restored call waits 5 seconds instead of 1 before moving staff.
		yield return new WaitForSeconds((_loadModel != null)?5:1);

		Staff.BreakCoroutines();

		if (Staff.IsInBuilding)
		{
			yield return Staff.ExitCurrentBuildingCoroutine();
		}

		Staff.TooltipAbove.Add("machines");
		yield return Staff.ClearTool();

		var machines = new List<Machine>() { Vehicle, WateringMachine };
		yield return Staff.GoCollectMachinesCoroutine(machines);

		// Only drives to the field when the machine is not already within its bounds.
		if (!WateringMachine.IsOnBounds(Field.GetBounds()))
		{
			yield return Staff.DriveToFieldCoroutine(Field, GetNextPosition().Position);
		}

		if (Staff.IsInVehicle)
		{
			WateringMachine.StartWork();
		}

		while (ArePositionsWaiting)
		{
			var position = GetNextPosition(true);
			if (position == null)
			{
				break;
			}
			// Stops if the listener's Unity object has been destroyed.
			if (_listener.GetMonoBehaviour() == null)
			{
				break;
			}

			yield return Staff.MachineMovementCoroutine(position.Position);
			WateringField(position.Plants.Count);
            FinishPosition(position);
            // Finishing the field is reported as soon as the last position is watered, before the
            // machines are driven back.
            if (!ArePositionsWaiting)
			{
				Field.FinishWatering(Staff, WateringMachine);
			}

		}

		WateringMachine.StopWork();

		yield return Staff.DriveMachinesBackToParkings(machines);
		Vehicle.IsBusyExecutingCall = false;
		WateringMachine.IsBusyExecutingCall = false;
		yield return Staff.BackToHome();
		LogisticManager.Instance.Unregister(this);
		FinishCall();
	}

	/// <summary>
	/// Calls Field.Water once for each plant at a position.
	/// </summary>
	private void WateringField(int numberOfLoop)
	{
		for (var i = 0; i < numberOfLoop; i++)
		{
			Field.Water();
		}
	}

	public IEnumerator SprinklerCoroutine()
	{
		Staff.IsBusy = true;
		Vehicle.IsBusyExecutingCall = true;
		WateringMachine.IsBusyExecutingCall = true;

		yield return new WaitForSeconds(3);

		Staff.BreakCoroutines();

		var machines = new List<Machine> { Vehicle, WateringMachine };

		// Placement runs only once; the flag is set right after the sprinkler starts, so a
		// restored call goes straight to the wait.
		if (!_sprinklerAlreadyWateredField)
		{
			if (Staff.IsInBuilding)
			{
				yield return Staff.ExitCurrentBuildingCoroutine();
			}
			Staff.TooltipAbove.Add("machines");
			if (!Staff.IsInVehicle)
			{
				yield return Staff.GoCollectMachinesCoroutine(machines);
			}
			if (!Staff.IsOnBounds(Field.GetBounds(), 0.01f))
			{
				yield return Staff.DriveToFieldCoroutine(Field, Field.transform.position);
			}

			yield return Staff.MachineMovementCoroutine(Field.transform.position);
			Vehicle.Detach(WateringMachine, true);
			GameManager.Place(WateringMachine, Field.transform.position);
			WateringMachine.StartWork();
			_sprinklerAlreadyWateredField = true;
            yield return Staff.DriveOutOfFieldCoroutine(Field, Field.transform.position, Vehicle.transform.forward);
			yield return Staff.DriveMachinesBackToParkings(new List<Machine>() {Vehicle});
			yield return Staff.EnterBuildingCoroutine(Staff.Home);
			Staff.TooltipAbove.Remove("machines");
		}
		// Each frame adds water in steps of 1 / area, e.g. 0.0025 per call on a 400 square metre
		// field, until humidity reaches 1.
		float fieldSize = Field.FieldSizeInSqM;
		float multiplyIncrement = 1f / fieldSize;
		while (Field.Humidity < 1.0f)
		{
			Field.Water(multiplyIncrement);
			Field.Water(multiplyIncrement);
			yield return null;
		}

		if (Staff.IsInBuilding)
		{
			yield return Staff.ExitCurrentBuildingCoroutine();
		}
		Staff.TooltipAbove.Add("machines");

		if (!Staff.IsInVehicle)
		{
			yield return Staff.GoCollectMachinesCoroutine(new List<Machine>() {Vehicle});
		}

		// If the worker is away from the field, they drive back before stopping the sprinkler and
		// moving to it; otherwise it is stopped in place.
		if (!Staff.IsOnBounds(Field.GetBounds(), 0.01f))
		{
			yield return Staff.DriveToFieldCoroutine(Field, Field.transform.position);

			WateringMachine.StopWork();

			yield return Staff.MachineMovementCoroutine(WateringMachine.transform.position);
		}
		else
		{
			WateringMachine.StopWork();
		}

		// The sprinkler is reattached to the vehicle before both are driven back to their parking
		// places.
		Vehicle.Attach(WateringMachine, true);
        Field.FinishWatering(Staff, WateringMachine);
        yield return Staff.DriveOutOfFieldCoroutine(Field, Vehicle.transform.position, Vehicle.transform.forward);
        yield return Staff.DriveMachinesBackToParkings(machines);
		if (Vehicle != null)
		{
			Vehicle.IsBusyExecutingCall = false;
		}
		if (WateringMachine != null)
		{
			WateringMachine.IsBusyExecutingCall = false;
		}
		yield return Staff.BackToHome();
		LogisticManager.Instance.Unregister(this);
        FinishCall();
	}

	protected bool ShouldWork => base.ShouldWork && Field.Humidity < 1.0f;

	public override Call.Model GetModel()
	{
		return new Model(this);
	}

	[Serializable]
	public class Model : FieldPositionsCall.Model
	{
		public Guid FieldId;
		public Guid StaffId;
		public Guid VehicleId;
		public Guid MachineId;
        public bool SprinklerAlreadyWateredField;

        public Model()
		{ }

		/// <summary>
		/// Any reference that is null leaves its id as Guid.Empty.
		/// </summary>
		public Model(WateringWithMachinesCall call) : base(call)
		{
			if (call.Field != null)
			{
				FieldId = call.Field.Id;
			}
			if (call.Staff != null)
			{
				StaffId = call.Staff.Id;
			}
			if (call.Vehicle != null)
			{
				VehicleId = call.Vehicle.Id;
			}
			if (call.WateringMachine != null)
			{
				MachineId = call.WateringMachine.Id;
			}
            SprinklerAlreadyWateredField = call._sprinklerAlreadyWateredField;
        }

		public override Call GetCall()
		{
			return new WateringWithMachinesCall(this);
		}
	}
}
