// Written for the port: fertilising a field with a tractor and its FertilizingMachine (Field.Fertilizing), in the
// way of the other *WithMachinesCall classes. The original class was missing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Machines;
using UnityEngine;

/// <summary>
/// Fertilises a field with a vehicle and its machine. Execute lays out the positions and reserves
/// the resource, then the field runs Coroutine, which brings both machines, loads the machine,
/// works position by position and puts everything back.
/// </summary>
public class FertilizingWithMachinesCall : PositionsCall
{
	/// <summary>
	/// Spacing of the positions: the machine's working width one way and 2 m the other.
	/// </summary>
	private const float STEP_LENGTH = 2f;
	private const float ENERGY_AMOUNT_PER_POSITION = 0.005f;

	private Assets.Scripts.Field _listener;
	public Staff Staff { get; private set; }
	public Vehicle Vehicle { get; private set; }
	public Machine FertilizingMachine { get; private set; }
	public FertilizingResource FertilizeResource { get; private set; }

	protected override bool IsMachineCall => true;

	/// <summary>
	/// Reached only through Create, which turns away any null argument.
	/// </summary>
	private FertilizingWithMachinesCall(Assets.Scripts.Field listener, Staff staff, Vehicle vehicle, Machine fertilizingMachine, FertilizingResource fertilizeResource) :
		base(listener, fertilizeResource)
	{
		_listener = listener;
		Staff = staff;
		Vehicle = vehicle;
		FertilizingMachine = fertilizingMachine;
		FertilizeResource = fertilizeResource;
	}

	public FertilizingWithMachinesCall(Model model) :
		base(model)
	{
		_listener = ListenerObject as Assets.Scripts.Field;
		resource = model.Resource.GetObject();
		FertilizeResource = resource as FertilizingResource;
		// Each saved object is taken back only if LogisticManager reports it free for this call;
		// otherwise the reference stays null.
		Staff = LogisticManager.Instance.IsObjectFreeForCall(model.StaffId, this)
			? LogisticManager.Instance.Staff.FirstOrDefault(s => s.Id == model.StaffId)
			: null;
		Vehicle = LogisticManager.Instance.IsObjectFreeForCall(model.VehicleId, this)
			? LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.VehicleId) as Vehicle
			: null;
		FertilizingMachine = LogisticManager.Instance.IsObjectFreeForCall(model.MachineId, this)
			? LogisticManager.Instance.Machines.FirstOrDefault(m => m.Id == model.MachineId)
			: null;

		// Without the field, vehicle, machine or resource, the restored call ends at once. It is
		// marked executed and interrupted and unregistered, the vehicle (or else the machine) goes
		// to parking, and any staff goes home.
		if (_listener == null || Vehicle == null || FertilizingMachine == null || FertilizeResource == null)
		{
			IsExecuted = true;
			IsInterrupted = true;
			LogisticManager.Instance.Unregister(this);
			if (Vehicle != null)
				Vehicle.PutMachineToParking();
			else if (FertilizingMachine != null)
				FertilizingMachine.PutMachineToParking();
			if (Staff != null)
				Staff.BackToHome();
			return;
		}

		// A missing staff member alone does not end the call: external staff is spawned at the
		// vehicle with random statistics.
		if (Staff == null)
		{
			Staff = GameManager.Spawn(GameManager.Staff, Vehicle.transform.position, null, 0.1f);
			Staff.SetStatistics(StaffHeader.Randomize(false));
			Staff.ExternalStaff = true;
		}

		// The saved ids are recorded as in use, including the staff id when that staff member was
		// replaced by a spawned one.
		UsedObjects.Add(model.StaffId);
		UsedObjects.Add(model.VehicleId);
		UsedObjects.Add(model.MachineId);
	}

	public static FertilizingWithMachinesCall Create(Assets.Scripts.Field field, Staff staff, Vehicle vehicle, Machine fertilizingMachine, FertilizingResource fertilizeResource)
	{
		if (field == null || staff == null || vehicle == null || fertilizingMachine == null || fertilizeResource == null)
			return null;

		return new FertilizingWithMachinesCall(field, staff, vehicle, fertilizingMachine, fertilizeResource);
	}

	public override void Execute()
	{
		base.Execute();
		IsExecuted = true;
		if (Staff != null)
			Staff.IsBusy = true;

		// The width is at least 1 m, so a machine with zero working width still gives a positive
		// spacing.
		var width = Mathf.Max(1f, FertilizingMachine.WorkingWidth);
		// Positions are created only when none are waiting or taken. A call resumed with positions
		// already taken instead reports to the field through Fertilize(Done).
		if (!ArePositionsWaiting && !ArePositionsTaken)
			AddPositions(CreateDistancedPositions(_listener.GetBounds(), new Vector2(width, STEP_LENGTH), true));
		else if (ArePositionsTaken)
			_listener.Fertilize(Done);

		// Each position covers its share of the field, so the amounts add up to what the field needs.
		callAreaSize = _listener.FieldSizeInSqM / Mathf.Max(1, PositionsWaitingCount + PositionsTakenCount);
		// The resource is reserved only when no load model is set, using the field's full
		// fertilising amount.
		if (_loadModel == null)
			ReserveResource(FertilizeResource, _listener.GetResourceAmountForFertilizing(FertilizeResource), _listener.transform.position, true, false, true);

		_listener.SetWorkingMachines(Vehicle);
		_listener.SetWorkingMachines(FertilizingMachine);
		_listener.SetStaff(Staff);
		_listener.StartCoroutine(Coroutine());
	}

	private IEnumerator Coroutine()
	{
		Staff.IsBusy = true;
		Vehicle.IsBusyExecutingCall = true;
		FertilizingMachine.IsBusyExecutingCall = true;
		yield return new WaitForSeconds(GameManager.WaitingBeforeStaffBreak);
		Staff.BreakCoroutines(true);
		if (Staff.IsInBuilding)
			yield return Staff.ExitCurrentBuildingCoroutine();
		Staff.TooltipAbove.Add("machines");
		yield return Staff.ClearTool();
		var machines = new List<Machine> { Vehicle, FertilizingMachine };
		yield return Staff.GoCollectMachinesCoroutine(machines);
		Staff.TooltipAbove.Remove("machines");
		Staff.TooltipAbove.Add("plant");

		// The machine is loaded once before work, then again inside the loop whenever it runs
		// short.
		yield return LoadMachine();

		while (ShouldWork)
		{
			// When short on resource, work goes on only while warehouses still wait to supply it;
			// the machine stops while reloading.
			if (!MachineHasEnoughResource())
			{
				if (!AreWarehousesWaiting)
					break;
				FertilizingMachine.StopWork();
				yield return LoadMachine();
				continue;
			}

			Vector3? position = GetPosition();
			if (position == null)
				break;
			if (_listener == null || _listener.GetMonoBehaviour() == null)
				break;

			if (!Staff.IsOnField(_listener))
				yield return Staff.DriveToFieldCoroutine(_listener, position.Value, null);
			if (FertilizingMachine.CurrentAnimatorState != MachineAnimatorState.StartWork && FertilizingMachine.CurrentAnimatorState != MachineAnimatorState.Working)
				FertilizingMachine.StartWork();

			yield return Staff.MachineMovementCoroutine(position.Value, false, GraphMaskExt.Vehicles, Vehicle.APPROXIMATION_CLOSE);
			// Each position uses the per-position amount from the machine's store before the field
			// is told and the position is closed.
			FertilizingMachine.StoredResources.Take(FertilizeResource, FertilizeResource.GetAmountPerAction(callAreaSize), true, true);
			_listener.Fertilize(Done);
			FinishPosition(position.Value);
			Staff.DrainEnergy(ENERGY_AMOUNT_PER_POSITION);
		}

		FertilizingMachine.StopWork();
		// Positions still waiting after the loop mark the call as interrupted.
		if (ArePositionsWaiting)
			Interrupt();
		// Cleanup runs in order: leftover resource is returned, the machines are parked and freed,
		// and the staff goes home; then the field is told and the call is unregistered and
		// finished.
		yield return ReturnResource(FertilizingMachine, Staff);
		yield return Staff.DriveMachinesBackToParkings(machines);
		Vehicle.IsBusyExecutingCall = false;
		FertilizingMachine.IsBusyExecutingCall = false;
		yield return Staff.BackToHome(true);

		if (_listener != null)
			_listener.FinishedFertilizing();
		LogisticManager.Instance.Unregister(this);
		FinishCall();
	}

	// Drives to the reserved stock until the machine holds what the rest of the field needs, or is full.
	private IEnumerator LoadMachine()
	{
		// The target is the amount for all waiting positions: 20 m² each over 10 waiting positions
		// asks for the amount for 200 m².
		float amountNeeded = FertilizeResource.GetAmountPerAction(callAreaSize * PositionsWaitingCount);
		while (ArePositionsWaiting && FertilizingMachine.StoredResources.Amount(FertilizeResource) < amountNeeded && AreWarehousesWaiting)
		{
			yield return GetResourceDrive(Staff);
			if (!FertilizingMachine.StoredResources.HasCapacity)
				break;
		}
	}

	private bool MachineHasEnoughResource()
	{
		// A 0.0001 tolerance, so a float rounding gap after repeated takes does not count as
		// short.
		return FertilizingMachine.StoredResources.Amount(FertilizeResource) >= FertilizeResource.GetAmountPerAction(callAreaSize) - 0.0001f;
	}

	public override Call.Model GetModel()
	{
		return new Model(this);
	}

	/// <summary>
	/// The saved form of the call: the ids stay Guid.Empty for any missing object, and the
	/// restoring constructor reads them back.
	/// </summary>
	[Serializable]
	public new class Model : PositionsCall.Model
	{
		public Guid StaffId;
		public Guid VehicleId;
		public Guid MachineId;
		public Resource.Model Resource;

		public Model()
		{
		}

		public Model(FertilizingWithMachinesCall call) :
			base(call)
		{
			if (call.Staff != null)
				StaffId = call.Staff.Id;
			if (call.Vehicle != null)
				VehicleId = call.Vehicle.Id;
			if (call.FertilizingMachine != null)
				MachineId = call.FertilizingMachine.Id;
			Resource = new Resource.Model(call.FertilizeResource);
		}

		public override Call GetCall()
		{
			return new FertilizingWithMachinesCall(this);
		}
	}
}
