/*
 * Sends an outside mechanic in a pickup to fix a machine, then drives them away and removes them.
 * Execute either uses the machine it was created with or finds it again by Id from a saved Model.
 * It then spawns the staff and vehicle at the road start and runs Coroutine on the staff. That
 * coroutine reaches the machine and either caps the machine's Destruction or works corners until
 * renovation has lowered it enough. It then calls Repair, unregisters, drives to the road end and
 * frees both objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Machines;
using Pathfinding;
using UnityEngine;

public class RepairMachineCall : Call
{
	/// <summary>
	/// Saved state that stores the machine by Id, so it can be matched to a live machine after
	/// loading.
	/// </summary>
	[Serializable]
	public class Model : Call.Model
	{
		public Guid MachineId;

		public bool Renovation;

		public float PreviousDuration;

		public Model()
		{
		}

		public Model(RepairMachineCall call)
		{
			if (call._machine != null)
			{
				MachineId = call._machine.Id;
			}
			Renovation = call._renovation;
			PreviousDuration = call._previousDuration;
		}
	}

	private Staff _staff;

	private Assets.Scripts.Machines.Vehicle _vehicle;

	private Machine _machine;

	private bool _renovation;

	private float _previousDuration;

	/// <summary>
	/// Set only by the model constructor; when present, Execute rebuilds the machine and flags from
	/// it.
	/// </summary>
	private Model m;

	protected RepairMachineCall(Machine machine, bool renovation)
	{
		this._machine = machine;
		this._renovation = renovation;
		// The Destruction level at creation; renovation works until it has dropped by 0.2 from
		// this value.
		this._previousDuration = machine.Destruction;
	}

	public RepairMachineCall(Model model)
		: base(model)
	{
		this.m = model;
	}

	public static RepairMachineCall Create(Machine machine, bool renovation)
	{
		return new RepairMachineCall(machine, renovation);
	}

	public Machine GetMachine()
	{
		return this._machine;
	}

	public override void Execute()
	{
		base.Execute();
		base.IsExecuted = true;
		if (this.m != null)
		{
			Machine machine = LogisticManager.Instance.Machines.FirstOrDefault((Machine item) => item.Id == this.m.MachineId);
			// The saved machine no longer exists, so the call unregisters itself before anything
			// is spawned.
			if (machine == null)
			{
				LogisticManager.Instance.Unregister(this);
				return;
			}
			this._machine = machine;
			this._previousDuration = this.m.PreviousDuration;
			this._renovation = this.m.Renovation;
		}
		this._machine.IsWaitingForMechanic = true;
		// The fallback spawn point, with no rotation, used when there is no master road.
		Vector3 vector = new Vector3(10f, 0f, 10f);
		Vector3? rotation = null;
		if (GameManager.MasterRoad != null)
		{
			GameManager.MasterRoad.GetStartPosition(_machine.transform.position, out vector, out rotation);
		}
		_staff = GameManager.Spawn(GameManager.Staff, vector);
		_staff.ExternalStaff = true;
		_staff.SetMesh(Staff.Mesh.Default);
		_vehicle = PoolManager.Instance.GetMachine("pickup") as Assets.Scripts.Machines.Vehicle;
		_vehicle.IgnoreRays = !_renovation;
		GameManager.Place(_vehicle, vector, rotation);
		_vehicle.ExternalMachine = true;
		_staff.EnterVehicle(_vehicle);
		_vehicle.SetIsWorking(false);
		// The coroutine runs on the spawned staff, so it lives on that object, which is destroyed
		// at the end.
		_staff.StartCoroutine(this.Coroutine());
	}

	private IEnumerator Coroutine()
	{
		_staff.IsBusy = true;
		yield return new WaitForEndOfFrame();
		Entrance entrance = _machine.GetClosestEntrance(_staff.transform.position);
		Vector3 machinePos = _machine.transform.position;
		// Aims for the closest entrance; failing that, the socket nearest in XZ; failing both, the
		// machine's own position.
		if ((entrance != null))
			machinePos = entrance.transform.position;
		else
		{
			Socket socket = null;
			float num = float.MaxValue;
			foreach (Socket item in _machine.Sockets)
			{
				if (_staff.transform.position.XZDistance(item.transform.position) < num)
				{
					num = _staff.transform.position.XZDistance(item.transform.position);
					socket = item;
				}
			}
			if (socket != null)
			{
				machinePos = socket.transform.position;
			}
		}
		yield return _staff.MachineMovementCoroutine(machinePos, pathMovement: true, GraphMaskExt.Vehicles, _machine.Collider.size.magnitude);
		_staff.ExitVehicle();
		_vehicle.SetIsWorking(true);

		if (!_renovation)
		{
			yield return _staff.SimpleMovementCoroutine(machinePos, 1f);
			yield return _staff.SetStateCoroutine(StaffMeshState.VettingMediumLargeAnimal);
			// A plain repair only caps damage: 0.95 becomes 0.85, while 0.6 stays 0.6.
			_machine.Destruction = Mathf.Min(0.85f, _machine.Destruction);
		}
		else
		{
			yield return _staff.PathMovementCoroutine(_machine.GarageParking.ClosestMachineEntrance.transform.position, GraphMaskExt.Staff);

			// Stops once Destruction has fallen 0.2 below its starting value or reaches 0.10. Each
			// pass removes 5 × 0.002 = 0.01, so a start of 0.9 takes about 20 passes.
			while (_previousDuration - 0.2f < _machine.Destruction && _machine.Destruction > 0.10f)
			{
				// Walks corner by corner from the closest corner to a random target. For example,
				// 1 to 3 goes 1, 2, 3; 3 to 0 steps past 3 and wraps; 0 to 3 jumps directly.
				int newCorner = UnityEngine.Random.Range(0, 4);
				int closestCornerNumber = _machine.ClosestMachineCornerWorkingNumber(_staff.transform.position);
				int cornerWorkingNumber = closestCornerNumber;
				while (cornerWorkingNumber != newCorner)
				{
					yield return _staff.SimpleMovementCoroutine((_machine.MachineCornerWorkingPosition(cornerWorkingNumber, 1.2f)).Value, 0.1f);
					if (newCorner > closestCornerNumber ||
						(newCorner == 0 && closestCornerNumber == 3))
					{
						cornerWorkingNumber++;
					}
					else if((newCorner == 3 && closestCornerNumber == 0))
					{
						cornerWorkingNumber = 3;
					}
					else
					{
						cornerWorkingNumber--;
					}
					// Only stepping up from 3 leaves the range here, which wraps the index to
					// corner 0.
					if (cornerWorkingNumber < 0 || cornerWorkingNumber > 3)
					{
						cornerWorkingNumber = 0;
					}
				}
				// The work spot is 1.1 out from the corner, slightly closer than the 1.2 used
				// while walking around.
				yield return _staff.SimpleMovementCoroutine((_machine.MachineCornerWorkingPosition(cornerWorkingNumber, 1.1f)).Value, 0.1f);
				_staff.transform.LookAt(_machine.transform.position);
				for (int i = 0; i < 5; i++)
				{
					yield return _staff.SetStateCoroutine(StaffMeshState.VettingMediumLargeAnimal);
					yield return new WaitForSeconds(2f);
					_machine.Destruction -= 0.002f;
				}
			}
		}
		// The machine is repaired and the call unregistered before the drive back, so the return
		// trip is no longer part of the task.
		_machine.Repair(_renovation);
		LogisticManager.Instance.Unregister(this);
		yield return _staff.PathMovementCoroutine(_vehicle.GetClosestEntrance(_staff.transform.position).transform.position, GraphMaskExt.Staff);
		_staff.EnterVehicle(_vehicle);
		_vehicle.SetIsWorking(false);
		Vector3 endPosition = new Vector3(10f, 0f, 10f);
		if (GameManager.MasterRoad != null)
		{
			GameManager.MasterRoad.GetEndPosition(_vehicle.transform.position, out endPosition);
		}
		yield return _staff.MachineMovementCoroutine(endPosition, pathMovement: true, GraphMaskExt.Vehicles, Assets.Scripts.Machines.Vehicle.APPROXIMATION_DEFAULT);
		PoolManager.Instance.ReturnMachine(_vehicle);
		// The flag stays set until the pickup has left the map and gone back to the pool.
		_machine.IsWaitingForMechanic = false;
		UnityEngine.Object.Destroy(_staff.gameObject);
	}
}
