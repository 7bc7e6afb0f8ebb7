using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Assets.Scripts.Machines;

/// <summary>
/// Manages trucks inbound and outbout of the farm.
/// This is used for additional transport to and from the farm outside of
/// in-farm systems.
/// This may be somewhat step-motherly and should be migrated to a dedicated
/// logistics management controller script.
/// </summary>
public class AIManager : UnitySingleton<AIManager>
{
	// Start is called before the first frame update
	public void Start()
	{
		StartCoroutine(Coroutine());
	}

	/// <summary>
	/// Runs for the manager's life, one delivery at a time: each trip is waited out before the next
	/// wait begins.
	/// </summary>
	public IEnumerator Coroutine()
	{
		while(true)
		{
			//Create trucks as building/land grows
			int time = Random.Range(60, 180) / Mathf.Clamp(LogisticManager.Instance.Buildings.Count + LogisticManager.Instance.Fields.Count, 1, 30);
			// The wait is in whole seconds: 60–179 divided by the building and field count,
			// clamped to 1–30. 120 with 4 gives 30; with 30 or more, the wait is 2 to 5.
			yield return new WaitForSeconds(time);
			if (GameManager.MasterRoad != null) 
			{
				Vector3 startPosition = new Vector3(10, 0, 10);
				Vector3? spawnForward = null;
				// The out parameters replace the defaults above.
				GameManager.MasterRoad.GetStartPosition(Random.insideUnitSphere * 1000, out startPosition, out spawnForward);
				Vector3 endPosition = new Vector3(10, 0, 10);
				GameManager.MasterRoad.GetEndPosition(startPosition, out endPosition);

				Staff _staff = GameManager.Spawn<Staff>(GameManager.Staff, startPosition, null, 0.1f);
				_staff.ExternalStaff = true;
				_staff.SetMesh(Staff.Mesh.Delivery);
				string vPrefab = string.Empty;
				switch (Random.Range(0, 3))
				{
					case 0: vPrefab = "buildingmaterialstruck"; break;
					case 1: vPrefab = "pickup"; break;
					case 2: vPrefab = "deliverytruck"; break;
				}
				Vehicle _vehicle = PoolManager.Instance.GetMachine(vPrefab) as Vehicle;
				GameManager.Place<Vehicle>(_vehicle, startPosition, spawnForward, 0.3f);
				_vehicle.ExternalMachine = true;
				_staff.EnterVehicle(_vehicle);
				// The staff is null-checked after the trip; the vehicle goes back to the pool
				// either way.
				yield return _staff.MachineMovementCoroutine(endPosition, true, GraphMaskExt.Vehicles);
				if(_staff != null)
					Destroy(_staff.gameObject);
				PoolManager.Instance.ReturnMachine(_vehicle);
			}
		}
	}
}
