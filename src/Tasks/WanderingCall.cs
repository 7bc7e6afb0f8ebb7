/*
 * Gives a staff member a short random errand and then sends them home. Execute starts Coroutine on
 * the staff. That coroutine clears their tool when they are free, rolls for one errand and heads
 * home if not busy. It then unregisters the call and clears the staff's back-reference. The
 * errands check IsBusy before most moves, so a staff member who becomes busy skips those moves,
 * but the call still ends. The Model saves the staff by Id, and the model constructor looks them
 * up again.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

public class WanderingCall : Call
{
	/// <summary>
	/// Saved state that keeps only the staff Id, which is resolved again against the live staff
	/// list.
	/// </summary>
	[Serializable]
	public class Model : Call.Model
	{
		public Guid StaffId;

		public Model()
		{
		}

		public Model(WanderingCall call) : base(call)
		{
			if (call._staff != null)
			{
				StaffId = call._staff.Id;
			}
		}
	}

	private Staff _staff;

	/// <summary>
	/// Links the staff to this call both ways; the coroutine clears the staff side when it
	/// finishes.
	/// </summary>
	public WanderingCall(Staff staff)
		: base(staff.Home)
	{
		this._staff = staff;
		this._staff.WanderingCall = this;
	}

	public WanderingCall(WanderingCall.Model model)
		: base(model)
	{
		// _staff stays null when no live staff has the saved Id.
		_staff = LogisticManager.Instance.Staff.FirstOrDefault((Staff s) => s.Id == model.StaffId);
	}

	public override void Execute()
	{
		base.Execute();
		base.IsExecuted = true;
		// In the trailer scene the call is only marked executed, and no errand starts.
		if (!GameManager.TrailerScene)
		{
			_staff.StartCoroutine(Coroutine());
		}
	}

	private IEnumerator Coroutine()
	{
		if (!_staff.IsBusy)
		{
			yield return _staff.ClearTool();
		}
		// The integer Range excludes 5, so values 0 to 4 come up; 2 matches no case, so one roll
		// in five goes straight to the return home.
		int random = UnityEngine.Random.Range(0, 5);
		switch (random)
		{
			case 0:
				yield return GoToBuildings();
				break;
			case 1:
				yield return GoToRandomPosition();
				break;
			case 3:
				yield return GoToFields();
				break;
			case 4:
				yield return GoToGarage();
				break;
		}
		if (!_staff.IsBusy)
		{
			yield return _staff.BackToHome(removeTootlipBefore: true, removeTool: false);
		}
		LogisticManager.Instance.Unregister(this);
		_staff.WanderingCall = null;
	}

	private IEnumerator GoToBuildings()
	{
		// Keeps animal, production and warehouse buildings that have entrances and hide the staff
		// mesh, leaving out the staff's current building.
		List<Building> buildings = LogisticManager.Instance.Buildings
			.Where((Building b) => 
			{
				if (b == this._staff.CurrentBuilding)
				{
					return false;
				}
				if (b.Entrances == null || b.Entrances.Length == 0)
				{
					return false;
				}
				if (!b.HideStaffMesh)
				{
					return false;
				}
				BuildingType buildingType = b.BuildingType;
				return buildingType == BuildingType.Animals
					|| buildingType == BuildingType.Production
					|| buildingType == BuildingType.Warehouse;
			})
			.ToList();

		// Sorting by value puts the strongest ability first; among ties, the earlier entry in
		// Abilities wins.
		var staffAbility = _staff.Abilities.ToList();

        if(staffAbility != null)
        {
            staffAbility = staffAbility.OrderByDescending(item => item.Value).ToList();

            // A top ability named "animals" or "factory", in any case, narrows the choice to that
            // building type; any other keeps the whole list.
            if (staffAbility[0].Key.name.ToLower() == "animals")
            {
                buildings = buildings
                .Where(item => item.BuildingType == BuildingType.Animals)
                .ToList();
            }
            else if (staffAbility[0].Key.name.ToLower() == "factory")
            {
                buildings = buildings
                .Where(item => item.BuildingType == BuildingType.Production)
                .ToList();
            }
        }

        if (buildings.Count > 0)
		{
			// The integer Range excludes its upper bound, so the index is always in the list.
			Building building = buildings[UnityEngine.Random.Range(0, buildings.Count)];
			if (!_staff.IsBusy && _staff.IsInBuilding)
			{
				yield return _staff.ExitCurrentBuildingCoroutine();
			}
			else if (!_staff.IsBusy && !_staff.IsInBuilding)
			{
				_staff.SetVisible(true);
			}
			if (!_staff.IsBusy)
			{
				yield return _staff.EnterBuildingCoroutine(building);
			}
			// Stays 2 to 10 seconds and then exits, whether or not the staff became busy.
			yield return new WaitForSeconds(UnityEngine.Random.Range(2f, 10f));
			yield return _staff.ExitCurrentBuildingCoroutine();
		}
	}

	private IEnumerator GoToGarage()
	{
		// Only garages with at least one taken spot holding a parked machine are candidates.
		List<GarageBuilding> buildings = LogisticManager.Instance.GetAllBuildings<GarageBuilding>()
			.Where((GarageBuilding b) => b.Parkings.Any(item => item.IsTaken && item.Machine.IsParked))
			.ToList();
		if (buildings.Count > 0)
		{
			GarageBuilding building = buildings[UnityEngine.Random.Range(0, buildings.Count)];
			if (!_staff.IsBusy && _staff.IsInBuilding)
			{
				yield return _staff.ExitCurrentBuildingCoroutine();
			}
			else if (!_staff.IsBusy && !_staff.IsInBuilding)
			{
				_staff.SetVisible(true);
			}
			if (!_staff.IsBusy)
			{
				yield return _staff.GoToBuildingCoroutine(building);
			}
			// The spots are checked again on arrival, so the pick reflects the garage at that
			// moment and the list can be empty.
			List<Parking> machines = building.Parkings
				.Where((Parking item) => item.IsTaken && item.Machine.IsParked)
				.ToList();
			if (machines.Any())
			{
				Parking machine = machines[UnityEngine.Random.Range(0, machines.Count())];
				Vector3 machineEntrance = machine.ClosestMachineEntrance.transform.position;
				// A point beyond the machine's front. With collider size (2,2,4) and forward
				// (0,0,1), half the size scaled by forward is (0,0,2), plus 0.5, which gives 2.5
				// units ahead of centre.
				Vector3 machinePos = machine.Machine.transform.position + Vector3.Scale(machine.Machine.Collider.size * 0.5f, machine.transform.forward) + machine.transform.forward * 0.5f;
				if (!_staff.IsBusy)
				{
					yield return _staff.SimpleMovementCoroutine(machineEntrance, 1f);
					// Marks the garage as current once the staff reaches the machine entrance, so
					// the exit below leaves from this garage.
					_staff.CurrentBuilding = building;
				}
				if (!_staff.IsBusy)
				{
					yield return _staff.SimpleMovementCoroutine(machinePos, 1f);
					yield return _staff.SetStateCoroutine(StaffMeshState.VettingMediumLargeAnimal);
					machine.Machine.Maintain();
				}
			}
			yield return _staff.ExitCurrentBuildingCoroutine(building.transform);
		}
	}

	private IEnumerator GoToFields()
	{
		// No field work in cold weather at 5 degrees or below, or during winter.
		if (SeasonsManager.Instance.CurrentTemperature <= 5f)
		{
			yield break;
		}
		if (SeasonsManager.Instance.CurrentSeason == Season.Winter)
		{
			yield break;
		}
		List<Assets.Scripts.Field> fields = LogisticManager.Instance.Fields
			.Where((Assets.Scripts.Field item) => !item.JobWorking && item.Resource != null)
			.ToList();
		if (fields.Count > 0)
		{
			// When the driest field is below 0.3 humidity it is chosen; otherwise a random field
			// is. With humidities 0.25 and 0.6, the 0.25 field is picked.
			List<Assets.Scripts.Field> fieldByHumdity = fields.OrderBy((Assets.Scripts.Field o) => o.Humidity).ToList();
			bool fieldsAreHumdity = fieldByHumdity[0].Humidity < 0.3f;
			Assets.Scripts.Field field = fields[UnityEngine.Random.Range(0, fields.Count)];
			if (fieldsAreHumdity)
			{
				field = fieldByHumdity[0];
			}
			// The watering can is fetched before any busy check.
			yield return _staff.GetTool("wateringcan");
			if (!_staff.IsBusy && _staff.IsInBuilding)
			{
				yield return _staff.ExitCurrentBuildingCoroutine();
			}
			else if (!_staff.IsBusy && !_staff.IsInBuilding)
			{
				_staff.SetVisible(true);
			}
			if (!_staff.IsBusy)
			{
				yield return _staff.GoToBoundsCoroutine(field.Bounds, false, 0);
			}
			// A random point within the field's horizontal extent around its centre.
			Vector3 p = field.Bounds.center + UnityEngine.Random.insideUnitSphere.ScaleR(field.Bounds.extents.XZVector());
			if (!_staff.IsBusy)
			{
				yield return _staff.SimpleMovementCoroutine(p, -1f);
			}
			if (!_staff.IsBusy)
			{
				yield return _staff.SetStateCoroutine(StaffMeshState.Watering);
				if (field != null)
				{
					field.Water();
				}
			}
			if (field != null)
			{
				yield return _staff.ExitFromBoundsCoroutine(field.GetBounds(), _staff.Home.transform.position);
			}
		}
	}

	private IEnumerator GoToRandomPosition()
	{
		// Makes up to 20 tries within 60 units, rejecting water and spots within 1 unit of
		// buildings, fields or roads; if every try fails, the errand does nothing.
		Vector3? randomTerrainPosition = null;
		int tryCount = 0;
		while (!randomTerrainPosition.HasValue && tryCount < 20)
		{
			randomTerrainPosition = _staff.transform.position + UnityEngine.Random.insideUnitSphere * 60f;
			// Replaces the sampled height with the terrain height at that spot.
			randomTerrainPosition = randomTerrainPosition.Value.XZVector() + Vector3.up * TerrainGenerator.SampleHeight(randomTerrainPosition.Value);
			if (TerrainGenerator.IsWater(randomTerrainPosition.Value))
			{
				randomTerrainPosition = null;
			}
			else if (Physics.CheckSphere(randomTerrainPosition.Value, 1f, LayerMask.GetMask("Building", "Field", "Roads")))
			{
				randomTerrainPosition = null;
			}
			tryCount++;
		}
		if (randomTerrainPosition.HasValue)
		{
			if (!_staff.IsBusy && _staff.IsInBuilding)
			{
				yield return _staff.ExitCurrentBuildingCoroutine();
			}
			else if (!_staff.IsBusy && !_staff.IsInBuilding)
			{
				_staff.SetVisible(true);
			}
			if (!_staff.IsBusy)
			{
				yield return _staff.GoToPositionCoroutine(randomTerrainPosition.Value);
			}
		}
	}
}
