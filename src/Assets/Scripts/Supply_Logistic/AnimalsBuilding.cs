/*
 * Runs a livestock building. It owns the animals spawned into it, a food store and a product
 * store, and on every tick of TimeManager.WaitTimeDay it ages, feeds, sickens, heals and breeds
 * them. Awake builds the stores and spawn points and picks a default animal. Start then restores
 * saved state from the model that LoadModel kept, rebuilds the food shares, and starts the
 * real-time loop that sets those shares from stock. The daily loop starts with the first spawned
 * animal and ends itself when the building is empty. Breeding builds up a fractional count that
 * Love turns into newborns, while removals scale that count down and clear the love state.
 */
using System;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.AI;
using Assets.Scripts.Contracts;
using Assets.Scripts.Machines;
using Assets.Scripts.Models;
using System.Collections;
using System.Collections.Generic;
using I2.Loc;
using UnityEngine;
using Random = UnityEngine.Random;

[AddComponentMenu("Farm Manager/Animals building")]
public class AnimalsBuilding : Building
{
	/// <summary>
	/// Names matched against GameManager.Animals by PossibleAnimals; the result keeps the order of
	/// GameManager.Animals, not of this array.
	/// </summary>
	public string[] PossibleAnimals2;
	private bool noWarehouseShown;
	public GameObject FeedingPoint;

	/// <summary>
	/// UI rows for the allowed foods; UpdateActiveFood skips them unless their count matches the
	/// current animal's allowed-food array.
	/// </summary>
	public List<FoodListItem> FoodListItems;
	/// <summary>
	/// Share of the daily ration per allowed food, where index i pairs with GetAllowedFood[i].
	/// AutoSliderValue makes the shares proportional to stock, and ResetSliderValue splits them
	/// equally.
	/// </summary>
	public List<float> FoodListItemsValue;
	/// <summary>
	/// Together with TakeAboveAmount this gates CanPickAnimals: picking is allowed when this is
	/// set, or when the herd is larger than TakeAboveAmount.
	/// </summary>
	public bool TakeAboveIsInfinity;
	public int TakeAboveAmount;

	public bool IsSick, WaitingForVet, WaitingForInseminator;
	public bool CuringAnimals, IsReadyForLove;
	private Coroutine _animalsCoroutine;
	/// <summary>
	/// Consecutive daily ticks with poor feeding. Any adequate day resets it to 0. The message
	/// fires only when it reaches exactly 3, so it is sent once per streak, while the tooltip stays
	/// from 3 onward.
	/// </summary>
	private int hungerDays;
	public int MaxAnimalsCount = 10;
	public int MaxResourcesCapacity = 500;
	public int MaxProductionResourcesCapacity = 500;
	/// <summary>
	/// Weights added per stocked food in GetFoodQuality. ChooseAnimal replaces them for animals
	/// with one to three foods so they sum to 1; with four or more foods these defaults stay.
	/// </summary>
	private float[] aiFoodQualityValues = new float[] { 0.5f, 0.25f, 0.15f, 0.1f };
	public bool AutoFoodEnabled = true;

	#region Properties

	/// <summary>
	/// Builds a new list on every read. Awake, Start and Update index element 0, so at least one
	/// name in PossibleAnimals2 must match.
	/// </summary>
	public List<Animal> PossibleAnimals
	{
		get { return GameManager.Animals.Where(item => PossibleAnimals2.Contains(item.Name)).ToList(); }
	}

	public Animal CurrentAnimalPrefab { get; private set; }
	/// <summary>
	/// A fractional count of pending newborns. It grows daily, is capped by SpaceForAnimals, is
	/// spent by Love, and shrinks in proportion when animals are removed.
	/// </summary>
	public float PossibleReproducedAnimalsCount { get; set; }
	public float FeedQuality { get; private set; }

	public StoredResources StoredProductionResources { get; private set; }



	public List<AnimalsSpawn> AnimalsSpawns { get; private set; }

	public List<Animal> AssignedAnimals { get; private set; }

	/// <summary>
	/// The mean health of the herd, returning 0 for an empty or unset list instead of dividing by
	/// zero.
	/// </summary>
	public float AnimalsHealth
	{
		get
		{
			if (AssignedAnimals == null || AssignedAnimals.Count == 0) return 0;
			float health = 0;
			foreach (var animal in AssignedAnimals)
			{
				health += animal.Health;
			}

			return health / AssignedAnimals.Count;
		}
	}
	public int AnimalsInBuildingCount
	{
		get
		{
			if (AssignedAnimals == null)
				return 0;
			return AssignedAnimals.Count;
		}
	}

	/// <summary>
	/// Animals still in transit count as occupied. Example: with max 10, 6 assigned and 3 delivery
	/// stages, this gives 1; the result is clamped so it never goes below 0.
	/// </summary>
	public int SpaceForAnimals
	{
		get
		{
			int currentDeliveringCount = 0;
			if (DeliveringCall != null)
			{
				currentDeliveringCount = DeliveringCall.DeliverAnimalsStages.Count;
			}
			return Mathf.Max(0, MaxAnimalsCount - (AssignedAnimals.Count + currentDeliveringCount));
		}
	}
	/// <summary>
	/// Uses a strict comparison. Example: with max 10, 6 assigned and 3 delivering, asking for 1
	/// more checks 10 &lt; 10 and returns false.
	/// </summary>
	public bool CanAddAnimals(int animalsNumber)
    {
		int currentDeliveringCount = 0;
		if (DeliveringCall != null)
		{
			currentDeliveringCount = DeliveringCall.DeliverAnimalsStages.Count;
		}
		return AssignedAnimals.Count + currentDeliveringCount + animalsNumber < MaxAnimalsCount;
	}
	public bool CanChooseAnimal
	{
		get { return AssignedAnimals == null || AssignedAnimals.Count == 0; }
	}
	/// <summary>
	/// The mean "Animals" ability of the assigned staff, or 0 with no staff. The daily sickness
	/// roll subtracts half of it.
	/// </summary>
	public float StaffFactor
	{
		get
		{
			var factor = 0f;
			if(AssignedStaff.Count > 0)
			{
				for (int i = 0; i < AssignedStaff.Count; i++)
				{
					factor += AssignedStaff[i].GetAbilityLevel("Animals");
				}
				factor /= AssignedStaff.Count;
			}
			return factor;
		}
	}

	#endregion 

	#region Enable, awake
	/// <summary>
	/// Runs on every enable, so the building type is set again each time the component is enabled.
	/// </summary>
	private void OnEnable()
	{
		BuildingType = BuildingType.Animals;
    }

    /// <summary>
    /// The stores take their capacities from the inspector fields here, so those fields must be set
    /// before Awake. Each child whose name contains "spawn" becomes an AnimalsSpawn.
    /// </summary>
    private void Awake()
	{
        base.Awake();

		AssignedAnimals = new List<Animal>();
		StoredResources = new StoredResources(MaxResourcesCapacity);
		StoredProductionResources = new StoredResources(MaxProductionResourcesCapacity); ;

		FoodListItems = new List<FoodListItem>();
		FoodListItemsValue = new List<float>();

		AnimalsSpawns = new List<AnimalsSpawn>();
		var spawns = gameObject.FindChildrenWithNameContains(false, true, "spawn");
		if(spawns.Count > 0)
		{
			for (int i = 0; i < spawns.Count; i++)
			{
				AnimalsSpawns.Add(AnimalsSpawn.Create(spawns[i], this));
			}
		}

		// Picks the first matching animal as a default. ChooseAnimal also resets the food shares
		// and turns auto food back on.
		if (CurrentAnimalPrefab == null && this.PossibleAnimals != null && this.PossibleAnimals2.Length > 0)
		{
			ChooseAnimal(this.PossibleAnimals[0]);
        }

    }

    /// <summary>
    /// Set by LoadModel and null for a newly placed building. Start and BuildCompleted use that
    /// null to tell a fresh build from a loaded one.
    /// </summary>
    private AnimalsBuildingSerializableModel _animalsSaveModel;
	private void Start()
	{
		base.Start();

		///load model
		if (_animalsSaveModel != null)
		{
			IsSick = _animalsSaveModel.IsSick;
			TakeAboveAmount = _animalsSaveModel.TakeAboveAmount;
			TakeAboveIsInfinity = _animalsSaveModel.TakeAboveIsInfinity;

			if (IsSick)
			{
				TooltipAbove.Add("skull", true, gameObject, false, "MESSAGE.Animals.SickAnimals");
			}

			PossibleReproducedAnimalsCount = _animalsSaveModel.PossibleReproducedAnimalsCount;
			FeedQuality = _animalsSaveModel.FeedQuality;


			// ChooseAnimal resets the food shares, so the saved shares must be loaded after this
			// call to overwrite that reset.
			if(!String.IsNullOrEmpty(_animalsSaveModel.SelectedAnimal))
			{
				this.ChooseAnimal(this.PossibleAnimals.First(item => item.Name == _animalsSaveModel.SelectedAnimal));
			}

			if(_animalsSaveModel.FoodListItemsValue != null)
				FoodListItemsValue = _animalsSaveModel.FoodListItemsValue.ToList();
			// Saved entries are appended to the empty stores made in Awake.
			if (_animalsSaveModel.StoredResources != null)
			{
				var loadedResource = _animalsSaveModel.StoredResources.GetObject(null);
				foreach (var res in loadedResource.StoredResourcesList)
				{
					this.StoredResources.StoredResourcesList.Add(res);
				}
				foreach (var res in loadedResource.ReservedStoredResourcesList)
				{
					this.StoredResources.ReservedStoredResourcesList.Add(res);
				}
			}
			if (_animalsSaveModel.StoredProducts != null)
			{
				var loadedResource = _animalsSaveModel.StoredProducts.GetObject(null);
				foreach (var res in loadedResource.StoredResourcesList)
				{
					this.StoredProductionResources.StoredResourcesList.Add(res);
				}
				foreach (var res in loadedResource.ReservedStoredResourcesList)
				{
					this.StoredProductionResources.ReservedStoredResourcesList.Add(res);
				}
			}


			// Each saved animal is respawned at baby age and then given its saved age, health and
			// sickness. Every spawn adds one animal resource, so the code below swaps that total
			// for exactly one unit per saved animal.
			if (_animalsSaveModel.Animals != null)
			{
				foreach (var animalData in _animalsSaveModel.Animals)
				{
					var animal = this.SpawnAnimal(0, true);
					if (animal == null)
						continue;
					animal.Age = animalData.Age;
					animal.Health = animalData.Health;
					animal.IsSick = animalData.IsSick;
				}

				if (CurrentAnimalPrefab != null)
				{
                    var animalsResource = CurrentAnimalPrefab.AsResource;
                    if (animalsResource != null)
					{
						// Removing the animal resource first discards both the saved copy and the
						// units added by the spawns above, so it is not counted twice.
						this.StoredResources.RemoveResource(animalsResource);
						this.StoredResources.Add(animalsResource, _animalsSaveModel.Animals.Length);
					}
				}
			}

			if (_animalsSaveModel.AssignedStaff != null)
			{
				foreach (var guid in _animalsSaveModel.AssignedStaff)
				{
					// Staff are resolved one by one in coroutines, after the staff list has had a
					// physics step to fill.
					StartCoroutine(GetStaffAssigned(guid));
				}
			}

            AutoFoodEnabled = _animalsSaveModel.AutoFoodEnabled;
        }

		// If the number of non-null allowed foods differs from the number of shares, equal shares
		// are rebuilt. Example: 4 foods give 0.25 each.
		if (CurrentAnimalPrefab.GetAllowedFood.Where(item => item != null).Count() != FoodListItemsValue.Count)
		{
			FoodListItemsValue.Clear();
			var firstOrDefault = AssignedAnimals.FirstOrDefault();
			if (firstOrDefault == null)
				firstOrDefault = this.PossibleAnimals[0];
				
			CurrentAnimalPrefab = firstOrDefault;
			float averageValue = 1f / CurrentAnimalPrefab.GetAllowedFood.Length;

			this.FoodListItemsValue.Clear();
			foreach (var food in CurrentAnimalPrefab.GetAllowedFood)
			{
				this.FoodListItemsValue.Add(averageValue);
			}
		}

		// Fills the shares from current stock straight away, without waiting for the first tick of
		// FoodCoroutine.
		if(AutoFoodEnabled)
		{
			AutoSliderValue();
		}
		

		// Caps the pending newborns at the free space. If they already reach the love threshold,
		// love is raised without the bonus. The threshold is 10% of the herd but at least 1: 15
		// animals need 1.5, 5 animals need 1.
		PossibleReproducedAnimalsCount = Mathf.Min(PossibleReproducedAnimalsCount, SpaceForAnimals);
		if (PossibleReproducedAnimalsCount >= Mathf.Max(AssignedAnimals.Count * 0.1f, 1))
		{
			SetLove(false);
		}

		FeedingPoint = gameObject.FindChildrenWithNameContains(true, true, "feedingmarker").FirstOrDefault();

		StartCoroutine(FoodCoroutine());
        // Child objects whose names contain "portal"; GetNearestportal picks among them.
        this.Portals = this.gameObject.FindChildrenWithNameContains(false, true, "portal");

		StartCoroutine(CleanWarehouse());
	}

	/// <summary>
	/// Compares against AllowedFood, while other methods in this class count GetAllowedFood.
	/// </summary>
	public void ResetFoodsIfNecesery()
    {
		if (CurrentAnimalPrefab.AllowedFood.Count() != FoodListItemsValue.Count)
		{
			ResetSliderValue();
		}
	}

	IEnumerator CleanWarehouse()
	{
		yield break;
    }

	/// <summary>
	/// Waits one fixed update, looks the staff member up by id and assigns them.
	/// </summary>
	IEnumerator GetStaffAssigned(Guid item)
	{
		yield return new WaitForFixedUpdate();
		Staff staff = LogisticManager.Instance.Staff.FirstOrDefault(item1 => item1.Id == item);

		yield return new WaitUntil(() => staff != null);

		AssignStaff(staff);
	}
	#endregion

	/// <summary>
	/// Set when the camera passes the first animal's VisibilityDistance, and pushed to every animal
	/// only when it changes.
	/// </summary>
	public bool AnimalsSimplified
    {
		get; private set;
    }
	private void Update()
	{
		base.Update();

		if (TooltipAbove != null)
		{
			// Shows the employee tooltip only when there are animals but no staff.
			if (AssignedStaff.Any() == false && AssignedAnimals.Any())
			{
				TooltipAbove.Add("employee");
			}
			else
			{
				TooltipAbove.Remove("employee");
			}

			// Uses the same thresholds as the daily hunger count, so the tooltip appears together
			// with the third hungry day.
			if (AssignedAnimals.Any() && FeedQuality < 0.3f && hungerDays >= 3)
			{
				TooltipAbove.Add("hunger", true, gameObject, false, "AnimalsBuildings.NotEnoughFood");
			}
			else
				TooltipAbove.Remove("hunger");
		}

		if (AssignedAnimals.Count > 0)
		{
			// With no camera controller the distance counts as 1, which keeps animals detailed
			// unless their visibility distance is below 1.
			var distanceToCamera = GameManager.CameraController == null ? 1 : GameManager.CameraController
				.DistanceToPoint(transform.position);

			var animalsSimplified = AnimalsSimplified;

			// A distance exactly equal to VisibilityDistance leaves the current state unchanged.
			if (distanceToCamera < AssignedAnimals[0].VisibilityDistance && AnimalsSimplified)
			{
				animalsSimplified = false;
			}
			else if (distanceToCamera > AssignedAnimals[0].VisibilityDistance && !AnimalsSimplified)
			{
				animalsSimplified = true;
			}

			if (animalsSimplified != AnimalsSimplified)
			{
				AnimalsSimplified = animalsSimplified;
				for (var i = 0; i < AssignedAnimals.Count; i++)
				{
					AssignedAnimals[i].SetSimplified(AnimalsSimplified);
				}
			}

		}

		// If the building has no animal type, it falls back to the first assigned animal, or else
		// to the first possible animal.
		if (CurrentAnimalPrefab == null)
		{
			var firstOrDefault = AssignedAnimals.FirstOrDefault();
			if (firstOrDefault == null)
				firstOrDefault = PossibleAnimals[0];
			CurrentAnimalPrefab = firstOrDefault;
		}

		
		// Animals are ticked from here instead of from their own Update.
		for (int i = 0; i < AssignedAnimals.Count; i++)
		{
			AssignedAnimals[i].NoMBUpdate();
		}
	}

	/// <summary>
	/// Uses real-time seconds, so while auto food is on the shares are recomputed every second
	/// whatever the game's time scale.
	/// </summary>
	IEnumerator FoodCoroutine()
	{
		var x1 = new WaitForSecondsRealtime(1f);
		while (true)
		{
            if (AutoFoodEnabled)
            {
				AutoSliderValue();
            }

			yield return x1;
		}
	}

	/// <summary>
	/// The daily simulation tick, which waits scaled time. Its order is: aging, feeding, hunger,
	/// spread of sickness, health, a new sickness roll, removal of the dead, then breeding.
	/// Clearing the handle on an empty herd lets the next SpawnAnimal start it again.
	/// </summary>
	IEnumerator AnimalsCoroutine()
	{
		var x1 = new WaitForSeconds(TimeManager.WaitTimeDay);
		while (true)
		{
			yield return x1;
			if (AssignedAnimals == null || AssignedAnimals.Count == 0)
			{
				_animalsCoroutine = null;
				yield break;
			}


            for (var i = 0; i < AssignedAnimals.Count; i++)
            {
                var animal = AssignedAnimals[i];

                // Age is a fraction of the lifespan. Example: MaxAge 10 with AnimalGrowRandom 1
                // adds 1/3650 per day, and RemoveDeadAnimals removes animals above 1.
                animal.Age += (1f / (CurrentAnimalPrefab.MaxAge * 365f)) * Balancer.AnimalGrowRandom;
                animal.CanProduce = true;
            }

			var amountFeed = 0f;
			// Each food's share of the ration is taken from the building store. Example: 2 per
			// feed times 5 animals is 10, and shares of 0.5 and 0.5 take 5 of each.
			var foodNeeded = CurrentAnimalPrefab.MaxFoodAmountPerFeed * AssignedAnimals.Count;

			int FoodServed = 0;
			float foodListItemValueSum = 0;
			for (var i = 0; i < CurrentAnimalPrefab.GetAllowedFood.Length; i++)
			{
				var foodToServe = foodNeeded * FoodListItemsValue[i];
				var foodTook = StoredResources.Take(CurrentAnimalPrefab.GetAllowedFood[i], foodToServe);
				amountFeed += foodTook;
				if (foodTook > 0)
				{
					foodListItemValueSum = FoodListItemsValue[i];
					FoodServed += 1;
				}
			}

			var feedRatio = amountFeed/ foodNeeded;

			// Computed after today's Take, so the quality reflects the stock that is left.
			FeedQuality = GetFoodQuality();

			// A day counts as hungry only when under 10% of the ration was served and the quality
			// is below 0.3.
			if (feedRatio < 0.1 && FeedQuality < 0.3f)
			{
				hungerDays += 1;
				if(hungerDays == 3)
				{
					MessagesManager.Instance.AddMessage(true, LocalizationManager.GetTermTranslation("AnimalsBuildings.NotEnoughFood"),
						false, gameObject);
				}
			}
			else
				hungerDays = 0;

			// Counted before the loop, so animals infected today do not spread sickness until the
			// next tick.
			var numberOfSickAnimals = AssignedAnimals.Where(item => item.IsSick).Count();

			for (var i = 0; i < AssignedAnimals.Count; i++)
			{
				var animal = AssignedAnimals[i];
				if (IsSick)
				{
					if (animal.IsSick == false)
					{
						if (!CuringAnimals)
						{
							// Each sick animal gives a healthy one an independent 10% chance.
							// Example: 3 sick animals give about 1 - 0.9^3, roughly 27%. There is
							// no spread while curing is in progress.
							for (int j = 0; j < numberOfSickAnimals; j++)
							{
								if (Random.Range(0, 100) < 10)
								{
									animal.IsSick = true;
								}
							}
						}
					}
					else
					{
						animal.Health -= Balancer.SicknessHealthDecreaser;
					}
				}

				// The penalty grows with the square of the quality shortfall, times a random
				// factor from 0.0 to 1.9, since the integer Range gives -10 to 9. The bonus is
				// linear. At quality 0.5 both terms are 0.25 times the decreaser, so health holds
				// steady on a factor of 1.
				var percentOfMin = Mathf.Pow(1f - FeedQuality, 2f) * Balancer.FeedHealthDecreaser *
				                   (1f + Random.Range(-10, 10) * 0.1f);
				var percentOfMax = FeedQuality*0.5f * Balancer.FeedHealthDecreaser;
				var feedHealth = (-percentOfMin + percentOfMax);

				animal.Health += feedHealth;
			}

			if (!IsSick)
			{
				// Good food and skilled staff each cut the chance by up to half their value.
				// Example: quality 0.6 and staff 0.4 scale the base chance by 1 - 0.3 - 0.2 = 0.5.
				if (Random.value < CurrentAnimalPrefab.SicknesChance * (1 - (FeedQuality / 2f) - (StaffFactor / 2f)) * TrainingFactor.AnimalsSicknessFactor*Balancer.SicknessChanceMultiplier)
				{
					SetSick();
				}

			}

			// Dead animals are removed before breeding so they add nothing to the healthy count.
			RemoveDeadAnimals();

			AnimalsReproduction();
		}
	}

	/// <summary>
	/// With no staff, staffLevel is 0 and nothing is added. Example: a mean ability of 0.5 gives
	/// 0.5 * 0.5 + 0.75 = 1.0. The species factor comes from the first animal's name, and other
	/// species use 1.
	/// </summary>
	public void AnimalsReproduction()
    {


		var healthyAnimal = AssignedAnimals.Count(item => !item.IsSick);
		if (healthyAnimal == 0)
			return;

		var staffLevel = (AssignedStaff.Count == 0 ? 0 : AssignedStaff.Average(item => item.GetAbilityLevel("Animals")) * 0.5f + 0.75f);

		var animal = AssignedAnimals[0];

		var animalGrowFactor = 1f;
		if (animal.Name == "Pig" || animal.Name == "Goat" || animal.Name == "Cow" || animal.Name == "Sheep")
        {
			animalGrowFactor = TrainingFactor.CattleReproduceFactor;
		}
		else if(animal.Name == "Chicken" || animal.Name == "Duck" || animal.Name == "Goose" || animal.Name == "Turkey")
		{
			animalGrowFactor = TrainingFactor.PoultryReproduceFactor;
		}
		else if(animal.Name == "Rabbit")
		{
			animalGrowFactor = TrainingFactor.RabbitsReproduceFactor;
		}

		if (!WaitingForVet)
		{
			// Example: 3 per year, staffLevel 1, AnimalGrowRandom 1, 10 healthy animals and a
			// species factor of 1 add 3 * 10 / 365, about 0.082, per day.
			PossibleReproducedAnimalsCount += CurrentAnimalPrefab.ReproductionPerYear.RandomFromRange()
				* staffLevel
				* Balancer.AnimalGrowRandom
				/ 365f
				* healthyAnimal
				*animalGrowFactor;

			PossibleReproducedAnimalsCount = Mathf.Min(PossibleReproducedAnimalsCount, SpaceForAnimals);

			if (!IsReadyForLove && PossibleReproducedAnimalsCount >= Mathf.Max(AssignedAnimals.Count * 0.1f, 1) && !IsSick)
				SetLove(false); 
		}
	}

	/// <summary>
	/// Does nothing unless the shares, the UI rows and the allowed foods all have the same count.
	/// Each row gets its requested amount and the result of the store check.
	/// </summary>
	public void UpdateActiveFood()
    {
		if (CurrentAnimalPrefab.GetAllowedFood.Count() != FoodListItemsValue.Count)
		{
			return;
		}
		if (CurrentAnimalPrefab.GetAllowedFood.Count() != FoodListItems.Count)
		{
			return;
		}

		for (int j = 0; j < FoodListItems.Count; j++)
		{
			var foodNeeded = CurrentAnimalPrefab.MaxFoodAmountPerFeed * AssignedAnimals.Count;
			var amountFood = foodNeeded * FoodListItemsValue[j];
			var quantityInStorage = StoredResources.Check(CurrentAnimalPrefab.GetAllowedFood[j], amountFood);

			FoodListItems[j].UpdateToogle(amountFood, quantityInStorage);
		}
    }
    public void UpdateFoodAmountInWarehouse()
    {
        for (int j = 0; j < FoodListItems.Count; j++)
        {
			FoodListItems[j].UpdateFoodAmountInWarehouse();
        }
    }

    /// <summary>
    /// A read-only version of the feeding loop that uses Check instead of Take. N is the number of
    /// foods with stock. The quality is the sum of the first N weights times the sum of those
    /// foods' shares, clamped to 0..1. Example: weights 0.5/0.25/0.15/0.1 with two stocked foods at
    /// shares 0.5 and 0.5 give 0.75 * 1.0 = 0.75.
    /// </summary>
    public float GetFoodQuality()
	{
		var food = 0f;

		var foodNeeded = CurrentAnimalPrefab.MaxFoodAmountPerFeed * AssignedAnimals.Count;
		int FoodServed = 0;
		float foodListItemValueSum = 0;
		for (var i = 0; i < CurrentAnimalPrefab.GetAllowedFood.Length; i++)
		{
			var foodToServe = foodNeeded * FoodListItemsValue[i];
			var foodTook = StoredResources.Check(CurrentAnimalPrefab.GetAllowedFood[i], foodToServe);
			food += foodTook;
			if (foodTook > 0)
			{
				foodListItemValueSum += FoodListItemsValue[i];
				FoodServed += 1;
			}
		}

		int foodCount = Mathf.Min(aiFoodQualityValues.Count(), CurrentAnimalPrefab.GetAllowedFood.Length);
		float maxFoodValue = 0;
		for (int i = 0; i < foodCount; i++)
		{
			if (i < FoodServed && i < aiFoodQualityValues.Count())
					maxFoodValue+=aiFoodQualityValues[i];
		}

		var factor = 0f;

		factor = Mathf.Clamp01(maxFoodValue * foodListItemValueSum);
		return factor;
	}

	/// <summary>
	/// Does nothing while a vet or inseminator is pending, or when the herd is empty. Otherwise it
	/// marks the building and one random animal as sick.
	/// </summary>
	public void SetSick()
	{
		if (WaitingForInseminator || WaitingForVet || AssignedAnimals.Count == 0)
			return;
			
		IsSick = true;
		if (TooltipAbove != null)
		{
			TooltipAbove.Add("skull", true, gameObject, false, "MESSAGE.Animals.SickAnimals");
		}

		MessagesManager.Instance.AddMessage(true, LocalizationManager.GetTermTranslation("MESSAGE.Animals.SickAnimals"),
			false, gameObject);

		var animal = AssignedAnimals[Random.Range(0, AssignedAnimals.Count)];
        if(animal != null)
            animal.IsSick = true;
	}
	/// <summary>
	/// By default it adds a bonus that lifts the count to at least 1.1. Example: 0.3 becomes 1.1,
	/// while 1.5 only gets the extra 0.1 and becomes 1.6. With the "autoinseminator" upgrade an
	/// inseminator call is registered once per pending wait; otherwise the player gets a message.
	/// </summary>
	public void SetLove(bool cheatLove = true)
	{
		IsReadyForLove = true;
		if (TooltipAbove != null)
		{
			TooltipAbove.Add("love", false, gameObject, true, "MESSAGE.Animals.LoveAnimals");
		}

		if(HasUpgrade("autoinseminator"))
        {
			if (!WaitingForInseminator)
			{
				WaitingForInseminator = true;
				Loving();
			}
		}else
			MessagesManager.Instance.AddMessage(true, LocalizationManager.GetTermTranslation("MESSAGE.Animals.LoveAnimals"),
				false, gameObject);

		if (cheatLove)
			PossibleReproducedAnimalsCount += Mathf.Clamp01(1f - PossibleReproducedAnimalsCount) + 0.1f;
	}

	#region public

	/// <summary>
	/// The contract hook runs only for fresh builds. Choosing the current animal again resets the
	/// shares and refreshes the sounds.
	/// </summary>
	protected override void BuildCompleted()
	{
		base.BuildCompleted();
        if (ContractsManager.Instance != null && _animalsSaveModel == null)
            ContractsManager.Instance.GetContractByGameplay(ContractGamePlay.OpenHRSD);//build animal building
        ChooseAnimal(CurrentAnimalPrefab);
	}

	/// <summary>
	/// A null animal leaves the shares empty and auto food off. For one to three foods the weights
	/// are rebuilt so they sum to 1: one food gives {1}, two give {0.5, 0.5}, three give {0.5,
	/// 0.25, 0.25}.
	/// </summary>
	public void ChooseAnimal(Animal animal)
    {
		
		AutoFoodEnabled = false;

		FoodListItemsValue.Clear();
		if (animal == null)
			return;

		CurrentAnimalPrefab = animal;

		if (CurrentAnimalPrefab.GetAllowedFood.Count() < 4 && CurrentAnimalPrefab.GetAllowedFood.Count() > 0)
        {
			var baseFoodList = new float[] { 0.5f, 0.25f, 0.15f, 0.1f };
			var currentFoodList = new List<float>();
            for (var i = 0; i < CurrentAnimalPrefab.GetAllowedFood.Count(); i++)
            {
				if(i < CurrentAnimalPrefab.GetAllowedFood.Count() - 1)
				{
					currentFoodList.Add(baseFoodList[i]);
				}
				else
                {
					currentFoodList.Add(1 - currentFoodList.Sum());
				}
            }

			aiFoodQualityValues = currentFoodList.ToArray();
		}

		
		ResetSliderValue();

		this.RefreshSounds();


		AutoFoodEnabled = true;
    }

	/// <summary>
	/// Splits the ration equally across all allowed foods, null entries included, and switches to
	/// manual shares.
	/// </summary>
	public void ResetSliderValue()
    {
		float value = 1f / CurrentAnimalPrefab.GetAllowedFood.Length;
		
		FoodListItemsValue.Clear();
		foreach (var item in CurrentAnimalPrefab.GetAllowedFood)
		{
			FoodListItemsValue.Add(value);
		}
		AutoFoodEnabled = false;
	}

	/// <summary>
	/// Sets shares in proportion to the stock available. Example: 30 hay and 10 grain give 0.75 and
	/// 0.25. Null foods keep their index with a share of 0. When the total is zero, every share
	/// becomes 0 instead of the result of dividing by zero.
	/// </summary>
	public void AutoSliderValue()
    {
		FoodListItemsValue.Clear();

		var amounts = new List<float>();

		float totalAmounts = 0;
		foreach (var item in CurrentAnimalPrefab.GetAllowedFood)
		{
            if(item == null)
            {
				amounts.Add(0f);
				continue;
            }
			var amount = GetAvailableResources(item);
			totalAmounts += amount;
			amounts.Add(amount);
		}

		for (int i = 0; i < CurrentAnimalPrefab.GetAllowedFood.Count(); i++)
		{
			var item = CurrentAnimalPrefab.GetAllowedFood[i];
			if(item == null)
            {
				FoodListItemsValue.Add(0f);
				continue;
			}
			if (item.Unit == UnityOfMeasure.Amount || item.Unit == UnityOfMeasure.Unit)
			{
				//no resources
				if (totalAmounts < 1f)
				{
					FoodListItemsValue.Add(0f);
					continue;
				}
			}

			var sliderValue = amounts[i] / totalAmounts;

			if(totalAmounts <= 0)
            {
				sliderValue = 0;
            }

			FoodListItemsValue.Add(sliderValue);
		}
    }

	/// <summary>
	/// Adds up warehouse stock, this building's store and whatever the assigned staff are carrying.
	/// For countable units, a total below 1 becomes 0.
	/// </summary>
	public float GetAvailableResources(Resource res)
    {
		if (res == null)
			return 0;
		float amount = LogisticManager.Instance.GetWarehouseAmount(res.DisplayName);
        if (this.StoredResources != null)
        {
			var inStorage = this.StoredResources.StoredResourcesList.Where(s => s.Resource != null && s.Resource.DisplayName == res.DisplayName).FirstOrDefault();
			if (inStorage != null)
			{
				amount += inStorage?.Amount ?? 0;
			}
		}
		if (this.AssignedStaff != null)
		{
			foreach (var staff in this.AssignedStaff)
			{
				if (staff.StoredResources == null)
					continue;
				
				amount += staff.StoredResources.Amount(res);
			}
		}

		if (res.Unit == UnityOfMeasure.Amount || res.Unit == UnityOfMeasure.Unit)
		{
			if (amount < 1f)
			{
				amount = 0;
			}
		}

		return amount;
	}
	#endregion
	/// <summary>
	/// Does nothing during construction. It stops the sound loop when the herd empties and starts
	/// it when animals appear.
	/// </summary>
	private void RefreshSounds()
	{
		if (IsBeingBuilt)
			return;

		if (_isPlaying && AssignedAnimals.Count == 0)
		{
			if (_soundsCoroutine != null)
				StopCoroutine(_soundsCoroutine);
			_isPlaying = false;
		}

		if (!_isPlaying && AssignedAnimals.Count > 0)
		{
			_isPlaying = true;
			if (AssignedAnimals.Count > 0)
				_soundsCoroutine = StartCoroutine(SoundsCoroutine());
		}
	}
	private bool _isPlaying;
	private Coroutine _soundsCoroutine;
	private bool _clipLoaded;
	/// <summary>
	/// Picks a random clip, waits for the load callback, plays it, then waits the clip's length
	/// plus a random extra of up to one more length.
	/// </summary>
	IEnumerator SoundsCoroutine()
	{
		if (CurrentAnimalPrefab.SoundFX.Length == 0)
		{
			yield return null;
		}
		else
		{
			while(true)
            {
				var index = Mathf.FloorToInt(UnityEngine.Random.value * CurrentAnimalPrefab.SoundFX.Length);
				_clipLoaded = false;
				UnitySingleton<AudioManager>.Instance.GetClipStreaminAssets(CurrentAnimalPrefab.SoundFX[index],
					this.AudioSource, false, false, () =>
				{
					_clipLoaded = true;
				});
				yield return new WaitUntil(() => _clipLoaded);
				this.AudioSource.Play();
				yield return new WaitForSecondsRealtime(this.AudioSource.clip.length + UnityEngine.Random.Range(0, this.AudioSource.clip.length));
			}
        }
	}

	#region Animal spawn
	/// <summary>
	/// The integer is cast to AgeStage. Love passes -1, which falls to the default branch and gives
	/// baby age.
	/// </summary>
	public Animal SpawnAnimal(int stage, bool allowWalking = true)
	{
		return SpawnAnimal((AgeStage)stage, allowWalking);
	}
	public Animal SpawnAnimal(AgeStage stage, bool allowWalking = true)
	{
		if(IsSelector || IsBeingBuilt)
			return null;

		float animalAge;
		switch (stage)
		{
			case AgeStage.Adult:
				animalAge = CurrentAnimalPrefab.ProductionReadyAgeFactor;
				break;
			case AgeStage.Old:
				animalAge = CurrentAnimalPrefab.SlaughterReadyAgeFactor;
				break;
			case AgeStage.Baby:
			default:
				animalAge = 0.01f;
				break;
		}

		var animal = SpawnAnimal(animalAge, -1, allowWalking);

		return animal;
	}

	/// <summary>
	/// Returns null for selector previews and for buildings under construction. Each animal adds
	/// one animal resource, starts the daily loop if it is not running, and clears love once the
	/// building is full.
	/// </summary>
	private Animal SpawnAnimal(float animalAge, float animalHealth = -1f, bool allowWalking = true)
	{
		if(IsSelector || IsBeingBuilt)
			return null;

		var spawn = GetBestAnimalSpawn();
		var animal = spawn.Spawn(CurrentAnimalPrefab, allowWalking, true);

		animal.Age = animalAge;
		if (animalHealth > 0)
		{
			animal.Health = animalHealth;
		}
		else
		{
			animal.Health = 1;
		}

		AssignedAnimals.Add(animal);

		var resource = animal.AsResource;
		if (resource != null)
			StoredResources.Add(resource, 1f, resource.ExpirationDateOffset);

		if(ContractsManager.Instance != null)
        {
			ContractsManager.Instance.NewAnimal();
		}
        this.RefreshSounds();
        if (_animalsCoroutine == null)
		{
			_animalsCoroutine = StartCoroutine(AnimalsCoroutine());
		}

        if(Scenerio.Instance != null)
        {
			Scenerio.Instance.RefreshScenarioInfoWindow();
        }

		if (SpaceForAnimals == 0)
		{
			IsReadyForLove = false;
			if (TooltipAbove != null)
			{
				TooltipAbove.Remove("love");
			}
		}

		return animal;
	}

	/// <summary>
	/// Picks a spawn at random, weighted by Size. Example: with sizes 2 and 3 the roll is in 0..5,
	/// and any roll up to 2 picks the first. The fallback covers floating-point leftovers.
	/// </summary>
	public AnimalsSpawn GetBestAnimalSpawn()
	{
		float totalSize = 0;
		foreach (var spawn in AnimalsSpawns)
		{
			totalSize += spawn.Size;
		}

		float rand = Random.Range(0, totalSize);

		foreach (var spawn in AnimalsSpawns)
		{
			rand -= spawn.Size;
			if (rand <= 0)
				return spawn;
		}

		return AnimalsSpawns[0];
	}

	#endregion

	public void AutoAssignStaff()
	{
		
		var freeStaffs = LogisticManager.Instance.Staff.Where(staff => !staff.IsBusy).ToList();
		if (freeStaffs.Count > 0)
		{
			AssignStaff(freeStaffs[0]);
		}
	}

	/// <summary>
	/// Registers a FeedingCall for this staff member unless an existing feeding call already lists
	/// them first.
	/// </summary>
	public void AnimalCarying(Staff staff)
	{
        var call = LogisticManager.Instance.Calls.Where(item => item is FeedingCall);
		bool callAlreadyExist = false;
        if(call != null && call.Count() > 0)
        {
			callAlreadyExist = call.Cast<FeedingCall>().Where(item => item.StaffList != null && item.StaffList.FirstOrDefault() == staff).Any();
		}
        if (callAlreadyExist)
        {
			return;
        }
		LogisticManager.Instance.Register(new FeedingCall(this, new List<Staff> { staff }));
		
	}

	/// <summary>
	/// One shared delivery call per building. Its stages count toward SpaceForAnimals until the
	/// animals arrive.
	/// </summary>
	public DeliveringAnimalsCall DeliveringCall;
	/// <summary>
	/// animalPrefab is used only when the call is created; later calls just add stages to the
	/// existing one.
	/// </summary>
	public void DeliveringAnimals(int count = 1, Animal animalPrefab = null, int stage = 0)
	{
		if (animalPrefab == null)
			animalPrefab = CurrentAnimalPrefab;

		if(DeliveringCall == null)
        {
			DeliveringCall = DeliveringAnimalsCall.Create(this, animalPrefab);
			LogisticManager.Instance.Register(DeliveringCall);
        }

		for (int i = 0; i < count; i++)
		{
			DeliveringCall.Add(stage);
		}

	}

	/// <summary>
	/// Curing and Loving register the same call type; the flag selects vet (false) or inseminator
	/// (true).
	/// </summary>
	public void Curing()
	{
		var call = CuringAnimalsCall.Create(this, false);
		LogisticManager.Instance.Register(call);
	}
	/// <summary>
	/// The vet price is based on the herd size and the first animal at the moment of curing.
	/// </summary>
	public void Cure()
	{
		WaitingForVet = false;
		ContractsManager.Instance.CureAnimal();
		foreach (var animal in AssignedAnimals)
		{
			animal.IsSick = false;
		}
		IsSick = false;
		if (TooltipAbove != null)
		{
			TooltipAbove.Remove("skull");
		}

		var price = Wallet.VetPrice(AssignedAnimals.Count, AssignedAnimals.FirstOrDefault());
		
		GameManager.Wallet.Pay("WALLET.Pay.Vet", price);
	}

	public void Loving()
	{
		var call = CuringAnimalsCall.Create(this, true);
		LogisticManager.Instance.Register(call);
	}
	/// <summary>
	/// Example, capped: 8 animals with a pending count of 3.4 and max 10 add 2, and the count drops
	/// to 1. Example, uncapped: 4 animals with 2.6 give the loop 2.6, which spawns 3, while
	/// RemoveLove gets floor 2 and a ceiling of 3 for the price.
	/// </summary>
	public void Love()
	{

		if (AssignedAnimals.Count() >= MaxAnimalsCount)
			return;


		var animalsCount = Mathf.Clamp(AssignedAnimals.Count() + PossibleReproducedAnimalsCount, 0, MaxAnimalsCount);
		var animalsToAddCount = animalsCount - AssignedAnimals.Count();

		var reproduced = PossibleReproducedAnimalsCount;

		PossibleReproducedAnimalsCount -= animalsToAddCount;
		PossibleReproducedAnimalsCount = Mathf.Clamp01(PossibleReproducedAnimalsCount);
		for (int i = 0; i < animalsToAddCount; i++)
		{
			this.SpawnAnimal(-1);
		}

		LogisticManager.Instance.OnGrowAnimal(CurrentAnimalPrefab, animalsToAddCount);
		
		RemoveLove(Mathf.FloorToInt(animalsToAddCount), Mathf.CeilToInt(reproduced));
	}
	/// <summary>
	/// Clears the love and inseminator flags and drops building sickness if no animal is still
	/// sick. It charges only when newborns is above 0.
	/// </summary>
	public void RemoveLove(int newBornAniamls = 0, int ready = 0)
	{
		WaitingForInseminator = false;
		IsReadyForLove = false;

		if (IsSick)
		{
			if (!AssignedAnimals.Any(item => item.IsSick))
			{
				IsSick = false;
				if (TooltipAbove != null)
				{
					TooltipAbove.Remove("skull");
				}
			}
		}

		if (TooltipAbove != null && PossibleReproducedAnimalsCount < Mathf.Max(AssignedAnimals.Count * 0.1f, 1))
		{
			TooltipAbove.Remove("love");
		}
		if (newBornAniamls > 0)
		{
			var price = Wallet.LovePrice(ready, CurrentAnimalPrefab);
			var animalName = "ANIMAL." + AssignedAnimals.FirstOrDefault().Name;
			GameManager.Wallet.Pay("WALLET.Pay.Inseminator", price, 1, animalName);
		}
	}
	public void AssignStaff(Staff staff)
	{
		base.AssignStaff(staff);
    }

	/// <summary>
	/// Sells the animal with the lowest Health * (1 - Age). Example: health 0.5 at age 0.1 scores
	/// 0.45 and goes before health 1 at age 0.2, which scores 0.8.
	/// </summary>
	public void Sell()
	{
		var animal = AssignedAnimals.OrderBy(item => item.Health * (1 - item.Age)).FirstOrDefault();
		if (animal == null)
			return;
		RemoveAnimals(new List<Animal> { animal });
		ContractsManager.Instance.OnSellAnimal(CurrentAnimalPrefab, 1);
		
	}

	public void Slaughter(bool removeResources = true)
	{
		// Picks the highest score instead, which is the opposite end to Sell and Transfer.
		var animal = AssignedAnimals.OrderByDescending(item => item.Health * (1-item.Age)).FirstOrDefault();
		if (animal == null)
			return;
		RemoveAnimals(new List<Animal> { animal }, removeResources);
	}

	public void Transfer(AnimalsBuilding NewBuilding)
	{
		var animal = AssignedAnimals.OrderBy(item => item.Health * (1 - item.Age)).FirstOrDefault();
		if (animal == null)
			return;
		RemoveAnimals(new List<Animal> { animal });

		// Spawns a copy in the target building and copies the state. A sick animal makes the
		// target building sick.
		var newAnimal = NewBuilding.SpawnAnimal(0);
		newAnimal.Age = animal.Age;
		newAnimal.IsSick = animal.IsSick;
		newAnimal.Health = animal.Health;

		if(animal.IsSick && !NewBuilding.IsSick)
        {
			NewBuilding.SetSick();
        }
	}

	private void RemoveDeadAnimals()
	{
		// Animals past their lifespan or with no health left die. One message is sent per tick,
		// whatever the count.
		var deadAnimals = AssignedAnimals.Where(animal => animal.Age > 1 || animal.Health <= 0).ToList();
		RemoveAnimals(deadAnimals);
        if (deadAnimals != null && deadAnimals.Count > 0) { 
			MessagesManager.Instance.AddMessage(true, LocalizationManager.GetTermTranslation("AnimalsBuildings.AnimalDied"),
				false, gameObject);
        }
	}

	public void RemoveAnimal(Animal animal)
    {
		RemoveAnimals(new List<Animal> { animal });
    }

	private void RemoveAnimals(List<Animal> animals, bool removeResources = true)
    {
        if (animals.Count == 0)
            return;

        // Scales pending newborns by the share of the herd that remains. Example: removing 2 of 10
        // turns 1.5 into 1.2. This must run before the removal changes the count.
        PossibleReproducedAnimalsCount *= 1f - animals.Count / (float)AssignedAnimals.Count;

		foreach (var animal in animals)
        {
            AssignedAnimals.Remove(animal);
            // Slaughter can pass false, which leaves the animal's resource unit in the store.
            if (removeResources)
            {
                var resource = animal.AsResource;
                if (resource != null)
                    StoredResources.Take(resource, 1f);
            }
            if (animal != null)
            {
                Destroy(animal.gameObject);
            }
        }

        if (AssignedAnimals.Count == 0 && AudioSource.isPlaying)
			AudioSource.Stop();

		this.RefreshSounds();

        // Called with no newborns, so it clears love without charging.
        this.RemoveLove();
    }

	/// <summary>
	/// A static cache, so every instance shares the loaded modal prefab.
	/// </summary>
	private static AnimalsBuildingModal prefab;
	public override void ShowModal()
	{
        if (ModalActive)
            return;
		
		if (prefab == null)
		{
			prefab = Resources.Load<AnimalsBuildingModal>("HUD/AnimalsBuildingModal");
		}
		var modal = Instantiate(prefab);
		
		modal.Show(this);
	}
	
	public override void Destroy()
	{
		// Each Sell removes one animal, so this loop empties the herd before the base teardown.
		while (AssignedAnimals.Any())
		{
			Sell();
		}
		base.Destroy();
	}

	public bool CanPickAnimals
	{
		get
		{
			if (TakeAboveIsInfinity)
				return true;
			return AnimalsInBuildingCount > TakeAboveAmount;
		}
	}

	public Vector3? GetNearestportal(Staff staff, Vector3 pos)
    {
        if (Portals == null)
            return null;

		Vector3? result = null;
		float total = float.MaxValue;
        for (int i = 0; i < Portals.Count; i++)
        {
			var p = Portals[i];

			// Distance from the staff member counts double. Null is returned when the staff member
			// is within 1 unit of the best portal, or when the target is closer than that portal.
			var pdistance = p.transform.position.XZDistance(staff.transform.position) * 2f + p.transform.position.XZDistance(pos);
			if (pdistance < total)
            {
				total = pdistance;
				result = p.transform.position;
            }
        }

		if(result.HasValue == false || result.Value.XZDistance(staff.transform.position) < 1)
			return null;

		if(pos.XZDistance(staff.transform.position) < result.Value.XZDistance(staff.transform.position))
		{
			return null;
		}
		return result;
    }

    public override SerializableModel GetModel()
    {
        return new AnimalsBuildingSerializableModel(
				base.GetModel() as BuildingSerializableModel)
            	{
                	AssignedStaff = this.AssignedStaff.Select(item => item.Id).ToArray(),
                	StoredResources = new StoredResources.Model(StoredResources),
                	StoredProducts = new StoredResources.Model(StoredProductionResources),

                	Animals = AssignedAnimals.Select(item => new AnimalSaveModel(item)).ToArray(),
                	SelectedAnimal = CurrentAnimalPrefab.Name,

                	IsSick = IsSick,
                	FeedQuality = FeedQuality,
                	FoodListItemsValue = FoodListItemsValue.ToArray(),
                	PossibleReproducedAnimalsCount = PossibleReproducedAnimalsCount,
                	AutoFoodEnabled = AutoFoodEnabled,

                	TakeAboveAmount = TakeAboveAmount,
                	TakeAboveIsInfinity = TakeAboveIsInfinity,
					};
    }

    public override void LoadModel(SerializableModel model)
    {
		// Kept for Start and ModelLoaded; the cast yields null for other model types.
		_animalsSaveModel = model as AnimalsBuildingSerializableModel;
		base.LoadModel(_animalsSaveModel);
	}

    public override void ModelLoaded()
    {
		Debug.Log("Animals building loaded");
        base.ModelLoaded();

		AutoFoodEnabled = _animalsSaveModel.AutoFoodEnabled;

		// Assigns staff directly from the staff list, in addition to the coroutine assignments
		// that Start makes.
		if (_animalsSaveModel.AssignedStaff != null && _animalsSaveModel.AssignedStaff.Length > 0)
        {
			var list = LogisticManager.Instance.Staff.Where(s => _animalsSaveModel.AssignedStaff.Contains(s.Id))
														.ToList();
			foreach (var staff in list)
            {
				AssignStaff(staff);
			}
		}
	}
}
