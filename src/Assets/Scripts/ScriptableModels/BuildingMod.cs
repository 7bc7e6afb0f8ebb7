/*
 * Component holding a building type's configured values, such as price, monthly cost, build time,
 * staff limit, range, capacity, allowed animals and productions.
 */
using UnityEngine;

public class BuildingMod : MonoBehaviour
{
	public BuildingType Type;

	public string Name;

	public string Description;

	public int Price;

	public int Monthly;

	public int BuildTime;

	public int MaxAssignedStaffCount;

	public int RangeRadius = 100;

	public BuildingSize BuildingSize;

	public Sprite Icon;

	public ResourceType[] ResourceTypes;

	public int Capacity;

	public int MaxAnimalsCount;

	public string[] AllowedAnimals;

	public ProductionMod[] AvailableProductions;

	public bool IsForSeason;

	public float kW;
}
