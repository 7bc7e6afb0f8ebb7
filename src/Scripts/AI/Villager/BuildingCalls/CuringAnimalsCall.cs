/*
 * Brings an outside vet, or an inseminator for a love call, by pickup to an animals building. The
 * staff treats the queued animals one by one and then applies Cure or Love to the building. After
 * that it drives to the road end and is removed. Execute restores saved state, fills the queue,
 * spawns the staff and vehicle, and starts Coroutine on the building. Because _jobIsDone is saved,
 * a call reloaded after the work was done only drives away.
 */
using Assets.Scripts.AI;
using Assets.Scripts.Machines;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CuringAnimalsCall : AnimalsBuildingCall
{
    /// <summary>
    /// Spawned in Execute and destroyed at the end of Coroutine, together with the base _vehicle,
    /// which goes back to the pool.
    /// </summary>
    private Staff _staff;
    private bool _loveCall;
    /// <summary>
    /// Set once Cure or Love has been applied; while it is true, Coroutine skips the visit.
    /// </summary>
    private bool _jobIsDone;

    private CuringAnimalsCall.Model _model;

    #region Constructors

    protected CuringAnimalsCall(AnimalsBuilding building, bool loveCall = false) : base(building)
    {
        _loveCall = loveCall;
    }

	public CuringAnimalsCall(Model model) : base(model)
	{
        // Only keeps the model, because the love flag, job state and vehicle pose are read from it
        // in Execute.
        _model = model;
    }
    #endregion

    #region Properties

    public bool IsLoveCall => _loveCall;
    #endregion

    #region Methods

    public static CuringAnimalsCall Create(AnimalsBuilding animalsBuilding, bool loveCall = false)
    {
        if (animalsBuilding == null)
        {
            return null;
        }

        return new CuringAnimalsCall(animalsBuilding, loveCall);
    }

    public override void Execute()
    {
        base.Execute();

        if (Building == null || AnimalsBuilding == null)
        {
            LogisticManager.Instance.Unregister(this);
            return;
        }

		// For a reloaded call only: restores the flags and, if the job is pending, marks the
		// building as waiting for the inseminator or vet again.
		if (_model != null)
		{
            _loveCall = _model.LoveCall;
            _jobIsDone = _model.JobIsDone;

            if (!_jobIsDone)
			{
				if (IsLoveCall)
				{
					AnimalsBuilding.WaitingForInseminator = true;
				}
				else
				{
					AnimalsBuilding.WaitingForVet = true;
				}
			}
        }        

        IsExecuted = true;

		if (IsLoveCall)
		{
			// Love calls queue the lowest-health animals first, capped by
			// PossibleReproducedAnimalsCount cast to int. With 6 assigned and a possible count of
			// 2, the two with the lowest Health are queued.
			var animals = AnimalsBuilding
			.AssignedAnimals
			.OrderBy(a => a.Health)
			.Take(Mathf.Min(AnimalsBuilding.AssignedAnimals.Count, (int)AnimalsBuilding.PossibleReproducedAnimalsCount))
			.ToList();

			AddAnimals(animals);
		}
		else
		{
			// Cure calls queue only sick animals, healthiest first; GetNextAnimal(null) takes the
			// first entry, so this is also the treatment order.
			var animals = AnimalsBuilding
			.AssignedAnimals
			.Where(item => item.IsSick)
			.OrderByDescending(a => a.Health)
			.ToList();

			AddAnimals(animals);
		}

        // This point is used only when there is no master road. A saved non-zero vehicle position
        // overrides both, so a reloaded call resumes where its pickup was; zero means no pose was
        // saved.
        Vector3 laneStartPosition = new Vector3(10f, 0f, 10f);
        Vector3? startForward = null;

        if (GameManager.MasterRoad != null)
        {
            GameManager.MasterRoad.GetStartPosition(Building.transform.position, out laneStartPosition, out startForward);
        }

        if (_model != null && _model.VehiclePos != Vector3.zero)
        {
            laneStartPosition = _model.VehiclePos;
            startForward = _model.VehicleForward;
        }

        // Both call kinds spawn an external staff member with random statistics and the vet mesh,
        // seated in a pickup taken from the pool.
        _staff = GameManager.Spawn(GameManager.Staff, laneStartPosition, null, 0.1f);
        _staff.ExternalStaff = true;
        _staff.SetStatistics(StaffHeader.Randomize(false), false);
        _staff.SetMesh(Staff.Mesh.Vet);

		_vehicle = PoolManager.Instance.GetMachine("pickup") as Vehicle;

		GameManager.Place(_vehicle, laneStartPosition, startForward, 0.3f);

        _vehicle.ExternalMachine = true;

        _staff.EnterVehicle(_vehicle);
        _vehicle.SetIsWorking(false);

        // Runs on the animals building, so the visit plays out over frames after Execute returns.
        AnimalsBuilding.StartCoroutine(Coroutine());
	}

    IEnumerator Coroutine()
    {
        _staff.IsBusy = true;

		yield return new WaitForEndOfFrame();

		// If the vet or inseminator hasn't done the job yet...
        if (!_jobIsDone)
        {
			// Drive to the building.
			yield return _staff.DriveToBuildingCoroutine(AnimalsBuilding);
			_staff.ExitVehicle();
			_vehicle.EngineStop();

			// Go to the feeding point.
			if (ShouldWork)
			{
				// With no feeding point the staff enters the building; otherwise it walks to the
				// feeding point. Animals are fetched individually only in the first case.
				if (AnimalsBuilding.FeedingPoint == null)
				{
					yield return _staff.EnterBuildingCoroutine(AnimalsBuilding, false);
				}
				else
				{
					yield return _staff.SimpleMovementCoroutine(AnimalsBuilding.FeedingPoint.transform.position);
				}
			}

			// Go through waiting list.
			while (ShouldWork)
			{
				// Get next animal.
				var animal = GetNextAnimal(null);

				// GetNextAnimal returns null once only null entries remain.
				if (animal == null)
				{
					break;
				}

				// The animal is held still until it has been treated, and the building stays
				// flagged as curing until the staff is back in the vehicle.
				animal.AllowWalking = false;

                AnimalsBuilding.CuringAnimals = true;

				// If the animal is not in the feeding building yet, go get it.
				if (AnimalsBuilding.FeedingPoint == null)
				{
					var animalEntrance = Building.GetNearestEntrance(animal.transform.position);
					var staffEntrance = Building.GetNearestEntrance(_staff.transform.position);

					// The staff counts as inside when its position lies within a BoxCollider child
					// whose name contains buildinginside, ignoring letter case.
					var buildingInsideCollider = AnimalsBuilding
						.GetComponentsInChildren<BoxCollider>()
						.Where(item => item.gameObject.name.ToLower().Contains("buildinginside"))
						.ToList();
					var staffInsideBuilding = false;
					var buildingBounds = new Bounds();

					foreach (var item in buildingInsideCollider)
					{
						if (item.bounds.Contains(_staff.transform.position))
						{
							staffInsideBuilding = true;
							buildingBounds = item.bounds;
							break;
						}
					}

					// If staff is inside the building, first exit the building.
					if (staffInsideBuilding)
					{
						// Prefers the exit-named entrance nearest the animal, otherwise the
						// entrance nearest the animal found above.
						var exitEntramces = AnimalsBuilding
							.Entrances
							.Where(item => item.name.ToLower().Contains("exit"))
							.ToArray();

						Entrance animalExitEntrance = null;

						if (exitEntramces != null)
						{
							animalExitEntrance = AnimalsBuilding.GetNearestEntrance(exitEntramces, animal.transform.position);
						}

						// If the animal is also exiting the same building, use the exit entrance.
						if (animalExitEntrance != null)
						{
							animalEntrance = animalExitEntrance;
						}

						yield return _staff.GoThroughEntranceCoroutine(animalEntrance, false);
					}

					if (animal == null)
					{
						continue;
					}

					// Go get the animal. Target the nearest portal to where the animal currently is.
					Vector3? portal = null;

					// Walks portal by portal toward the animal until GetNearestportal returns
					// null; it also stops if the building, staff or animal becomes null.
					while (AnimalsBuilding != null && _staff != null && animal != null && (portal = AnimalsBuilding.GetNearestportal(_staff, animal.transform.position)) != null)
					{
						yield return _staff.SimpleMovementCoroutine(portal.Value);
					}

					// Stands the staff behind the animal: an animal at (0,0,0) facing +z with
					// Radius 1.5 gives (0,0,-1.5).
					var animalPosition = animal.transform.position - animal.transform.forward * animal.Radius;
					yield return _staff.SimpleMovementCoroutine(animalPosition);

					if (animal != null)
					{
						_staff.transform.LookAt(animal.transform.position);
					}

					yield return new WaitForFixedUpdate();
				}

				// Wait while treating the animal.
				if (animal != null)
				{
					// Treatment lasts as long as the animal's VettingState coroutine; afterwards
					// the animal is marked not sick, on love calls too.
					yield return _staff.SetStateCoroutine(animal.VettingState);
				}

				if (animal != null)
				{
					animal.AllowWalking = true;
					animal.IsSick = false;
				}
			}

			// An interrupted call skips Cure and Love and leaves _jobIsDone false, but it still
			// leaves and unregisters.
			if (!IsInterrupted)
			{
				if (_loveCall)
				{
					AnimalsBuilding.Love();
				}
				else
				{
					AnimalsBuilding.Cure();
				}

				_jobIsDone = true;
			}
		}

        // Go to the vehicle.
        yield return ExitAnimalsBuilding(_staff);
		yield return _staff.PathMovementCoroutine(_vehicle.GetClosestEntrance(_staff.transform.position).transform.position, GraphMaskExt.Staff);
		_staff.EnterVehicle(_vehicle);
		_vehicle.SetIsWorking(false);
		_vehicle.EngineStart();
		// The same fallback as the start position, used when there is no master road.
		var endPosition = new Vector3(10f, 0f, 10f);
		AnimalsBuilding.CuringAnimals = false;

		if (GameManager.MasterRoad != null)
        {
			GameManager.MasterRoad.GetEndPosition(_vehicle.transform.position, out endPosition);
		}
		
		yield return _staff.MachineMovementCoroutine(endPosition, true, GraphMaskExt.Vehicles, Vehicle.APPROXIMATION_DEFAULT, true);

		// Destroy staff and machine.
		Object.Destroy(_staff.gameObject);
		// Staff and vehicle are disposed of before the call unregisters itself.
		PoolManager.Instance.ReturnMachine(_vehicle);

		// Unregister call.
		LogisticManager.Instance.Unregister(this);
	}

	/// <summary>
	/// Skipped when the call is interrupted or the building is gone. Otherwise the staff may first
	/// pass through an exit entrance, then leaves its current building and is detached from it.
	/// </summary>
	private IEnumerator ExitAnimalsBuilding(Staff staff)
	{
		if (IsInterrupted || AnimalsBuilding == null)
		{
			yield break;
		}

		// Exit the feeding building.
		if (staff.CurrentBuilding == AnimalsBuilding)
		{
			var buildingInsideCollider = AnimalsBuilding
				.GetComponentsInChildren<BoxCollider>()
				.Where(item => item != null && item.gameObject != null && item.gameObject.name.ToLower().Contains("buildinginside"))
				.ToList();
			var staffInsideBuilding = false;
			var buildingBounds = new Bounds();

			foreach (var item in buildingInsideCollider)
			{
                if (item.bounds.Contains(staff.transform.position))
				{
					staffInsideBuilding = true;
					buildingBounds = item.bounds;
					break;
				}
			}

            // When the staff is registered in this building but stands in none of its inside
            // colliders, it first goes through the exit-named entrance nearest to it.
            if (!staffInsideBuilding)
            {
				var exitEntramces = AnimalsBuilding
					.Entrances
					.Where(item => item.name.ToLower().Contains("exit"))
					.ToArray();

				Entrance staffExitEntrance = null;

				if (exitEntramces != null)
				{
					staffExitEntrance = AnimalsBuilding.GetNearestEntrance(exitEntramces, staff.transform.position);
				}

				if (staffExitEntrance != null)
				{
					yield return staff.GoThroughEntranceCoroutine(staffExitEntrance, true);
				}
			}
		}

		yield return staff.ExitCurrentBuildingCoroutine(null, true);
		// Cleared after exiting, so the staff is no longer tied to this building.
		staff.CurrentBuilding = null;
	}
    #endregion

    #region Models

    /// <summary>
    /// Hides the base Model. Its constructor fills the inherited ids and flags itself instead of
    /// chaining to the base constructor. The vehicle pose stays zero when there is no vehicle, and
    /// Execute reads zero as no saved pose.
    /// </summary>
    [System.Serializable]
    public new class Model : AnimalsBuildingCall.Model
    {
		public int[] DeliverAnimalsStages;
		public int[] SickAniamls;
        public Vector3 VehiclePos;
        public Vector3 VehicleForward;
        public string Animal;
        public bool LoveCall;
        public bool JobIsDone;

		public Model()
        {
        }

		public Model(CuringAnimalsCall call)
		{
            if (call._vehicle != null)
            {
                VehiclePos = call._vehicle.transform.position;
                VehicleForward = call._vehicle.transform.forward;
            }
            
            AnimalsBuildingId = call.AnimalsBuilding.Id;
			BuildingId = call.Building.Id;
			IsExecuted = call.IsExecuted;
			IsInterrupted = call.IsInterrupted;
            LoveCall = call._loveCall;
            JobIsDone = call._jobIsDone;
        }
    }
    #endregion
}
