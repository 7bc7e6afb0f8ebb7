/*
 * Seed resource asset tied to a Plant. OnEnable sets Type to SeedResources, GetGrowthTime supplies
 * the plant's GrowingTime to the foliage price season, and the amount per action scales plant
 * density by seed per square meter and by area.
 */
using Assets.Scripts;
using UnityEngine;

[CreateAssetMenu(menuName = "Resources/Seed Resource")]
public class SeedResource : Resource
{
    [Header("Seeding")]
    public string SowingMachine;
    public bool IsSeedling;
    public Plant Plant;
    public bool CanPlantInGlassHouse;
    public float SeedAmountPerSqaureMeter = 1f;
    public float EnergyDropPerSow = 0.05f;

    float SeedAmountPerSow
    {
        get
        {
            // A density of 4 with 0.5 seed per square meter gives 2, which GetAmountPerAction then
            // multiplies by areaSize.
            return Plant.DensityInSquareMeters * SeedAmountPerSqaureMeter;
        }
    }

    public override float GetAmountPerAction(float areaSize = 1f)
    {
        return SeedAmountPerSow * areaSize;
    }


    public override string ToString()
    {
        return DisplayName;
    }

    public void OnEnable()
    {
        Type = ResourceModType.SeedResources;
    }

    public float GetGrowthTime()
    {
        return Plant.GrowingTime;
    }

    public override bool Equals(object other)
    {
        return base.Equals(other);
    }
    public override int GetHashCode()
    {
        return base.GetHashCode();
    }
}
