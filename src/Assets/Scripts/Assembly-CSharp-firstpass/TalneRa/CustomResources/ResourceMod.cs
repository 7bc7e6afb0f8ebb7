/*
 * Holds one resource's settings as Inspector fields; Resource.MakeFromMod reads them, builds the
 * Resource subclass chosen by ResourceModType, then destroys this component.
 */
using UnityEngine;

public class ResourceMod : MonoBehaviour
{
    public string SpryingMachine;
    public string FertilizingMachine;
    public float AmountPerSquareMeter = 0.1f;
    public float SeedAmountPerSqaureMeter = 1f;
    public float EnergyDropPerSow = 0.05f;
    public Material HarvestMaterial;
    public GameObject HarvestChestTrailerPlane;
    public string NeededPlant;
    public string SowingMachine;
    public bool IsSeedling;
    public string Plant;
    public bool CanPlantInGlassHouse;
    public Sprite Sprite;
    public string Name;
    public UnityOfMeasure Unit;
    public int BaseMarketAmount = 100;
    public bool VisibleInMarket = true;
    public float ExpirationDate = 30f;
    public float InitialBasePrice;
    public float MaxPercentageDailyPriceGrowth = 0.005f;
    public float MaxPercentageDailyPriceDrop = -0.005f;

    /// <summary>
    /// Because of this default, a mod that never sets the type becomes an OtherResource.
    /// </summary>
    public ResourceModType ResourceModType = ResourceModType.OtherResource;
    //TransportTool
    public string TransportToolTag;
    public ResourceType StorageType;
    public Color BaseColor;

    private string ModName;
    /// <summary>
    /// MakeFromMod calls Count() on both arrays, so they need to be assigned, even if empty.
    /// </summary>
    public string[] FeedingAnimals;
    /// <summary>
    /// Each entry is matched to a ProductionBuilding by name, ignoring case.
    /// </summary>
    public ProductionMod[] AvailableProductions;
}
