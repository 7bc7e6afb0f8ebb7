/*
 * Keeps a queue of animals at an animals building for a worker to handle one at a time. Subclasses
 * fill the queue with AddAnimals, then loop while ShouldWork. Each pass takes an animal from
 * GetNextAnimal, which removes it from the queue and returns either the first entry or the one
 * nearest a given position. The Model form finds the building again by its saved id.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.AI;
using UnityEngine;

public class AnimalsBuildingCall : BuildingCall
{
    #region Protected and private attributes

    /// <summary>
    /// May hold nulls: AreAnimalsWaiting ignores them and MoveToNextAnimal removes them before
    /// choosing.
    /// </summary>
    protected List<Animal> _animalsWaiting;

    private Animal _lastAnimal;

	#endregion

	#region Protected properties

	protected AnimalsBuilding AnimalsBuilding { get; private set; }

    #endregion

	#region Constructors

	protected AnimalsBuildingCall(AnimalsBuilding building) : base(building)
	{
        AnimalsBuilding = building;
        _animalsWaiting = new List<Animal>();
    }

    public AnimalsBuildingCall(Model model) : base(model)
    {
        AnimalsBuilding = LogisticManager.Instance.Buildings.FirstOrDefault(b => b.Id == model.AnimalsBuildingId) as AnimalsBuilding;
        _animalsWaiting = new List<Animal>();
    }

	#endregion

	#region Methods

	public bool ShouldWork
    {
        get
        {
            return AreAnimalsWaiting && !IsInterrupted;
        }
    }

    public bool AreAnimalsWaiting
    {
        get
        {
            // Counts only non-null entries, so a queue holding only nulls reads as empty and
            // GetNextAnimal returns null.
            return _animalsWaiting != null && _animalsWaiting.Count > 0 && _animalsWaiting.Any(a => a != null);
        }
    }

    public void AddAnimals(List<Animal> animals)
    {
        _animalsWaiting.AddRange(animals);
    }

    /// <summary>
    /// Needs at least one non-null entry, because [0] is read after pruning; GetNextAnimal checks
    /// this first. With no position, the first remaining entry wins, so the order set by AddAnimals
    /// is the handling order. With a position, animals at XZ distances 5, 3 and 4 give the one at
    /// 3, and a tie keeps the earlier entry.
    /// </summary>
    private Animal MoveToNextAnimal(Vector3? closestToPosition)
    {
        var nullAnimals = _animalsWaiting
            .Where(a => a == null)
            .ToList();

        foreach (var nullAnimal in nullAnimals)
        {
            _animalsWaiting.Remove(nullAnimal);
        }

        var animal = _animalsWaiting[0];

        if (closestToPosition != null)
        {
            for (var i = 1; i < _animalsWaiting.Count; i++)
            {
                if (animal.transform.position.XZDistance(closestToPosition.Value) > _animalsWaiting[i].transform.position.XZDistance(closestToPosition.Value))
                {
                    animal = _animalsWaiting[i];
                }
            }
        }

        _animalsWaiting.Remove(animal);

        return animal;
    }

    public Animal GetNextAnimal(Vector3? closestToPosition)
    {
        if (!AreAnimalsWaiting)
        {
            return null;
        }

        var animal = MoveToNextAnimal(closestToPosition);

        // Remembers the animal that emptied the queue.
        if (!AreAnimalsWaiting)
        {
            _lastAnimal = animal;
        }

        return animal;
    }

    public void FinishAnimal(Animal animal)
    {
        if (_animalsWaiting.Contains(animal))
        {
            _animalsWaiting.Remove(animal);
        }
    }

    protected virtual void OnFinishAllAnimals()
    {

    }

    #endregion

    #region Models

    [System.Serializable]
    public class Model : BuildingCall.Model
    {
        public System.Guid AnimalsBuildingId;

        public Model()
        {
        }

        public Model(FeedingCall call) : base(call)
        {
            // Reads the id from the given call's AnimalsBuilding, so that building must be set.
            AnimalsBuildingId = call.AnimalsBuilding.Id;
        }
    }

	#endregion
}
