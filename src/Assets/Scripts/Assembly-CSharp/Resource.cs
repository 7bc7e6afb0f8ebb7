/*
 * Defines the base resource asset: display, market, transport and storage settings plus the daily
 * price model. GetNewDailyPrice picks a seasonal price for foliage resources, a damped seasonal
 * price for production resources made from foliage, and a small random walk on the current price
 * otherwise; SupplyFactorFoliage measures how far today lies from the crop's harvest day.
 * MakeFromMod turns a ResourceMod into the matching subclass, registers it with GameManager and
 * the market, and links it into animal diets and production buildings. Equality and hashing use
 * the lower-cased DisplayName, and the nested Model saves a resource by that name.
 */
using Assets.Scripts;
using I2.Loc;
using System;
using System.Linq;
using UnityEngine;

public class Resource : ScriptableObject
{
    public string ResourcesPath;
    public Sprite Sprite;
    public string DisplayName;
    public UnityOfMeasure Unit;
    [Header("Market")]
    public float InitialBasePrice;
    [Header("Transporting")]
    public string TransportToolTag;
    public string TransportMachineTag;
    [Header("Storaging")]
    public ResourceType StorageType;
    public int MarketOrderType;
    public float ProduceDate;
    public int BaseMarketAmount = 100;
    public bool VisibleInMarket = true;
    [Tooltip("Measured in days")]
    public float ExpirationDate = 30;
    [Tooltip("Multiused")]
    public float Multiplier = 1;
    public float MaxPercentageDailyPriceGrowth = 0.005f;
    public float MaxPercentageDailyPriceDrop = -0.005f;


    /// <summary>
    /// Set by subclasses, for example in the OnEnable of ChemicalResource and SeedResource; it
    /// selects the pricing branch in GetNewDailyPrice.
    /// </summary>
    public ResourceModType Type
    {
        get; protected set;
    }


    public TransportTool TransportTool
    {
        get
        {
            // An empty tag is replaced on the asset itself by a default tag before the lookup; the
            // as cast gives null if the tool found is not a TransportTool.
            if (string.IsNullOrEmpty(TransportToolTag))
            {
                TransportToolTag = "kistenwithcover";
            }
            return GameManager.GetToolByTag(TransportToolTag) as TransportTool;
        }
    }
    public string LocalizedName
    {
        get
        {
            // Falls back to the raw DisplayName when the translation lookup returns null.
            var tranlated = LocalizationManager.GetTermTranslation(DisplayName);
            if (tranlated == null)
                return DisplayName;
            return tranlated;
        }
    }

    

    public float GetNewDailyPrice(float currentPrice)
    {
        // Normalizes the signs so growth is non-negative and drop non-positive; this writes back
        // into the asset's fields, so it happens once per asset.
        if (MaxPercentageDailyPriceGrowth < 0)
            MaxPercentageDailyPriceGrowth = -MaxPercentageDailyPriceGrowth;
        if(MaxPercentageDailyPriceDrop > 0)
            MaxPercentageDailyPriceDrop = -MaxPercentageDailyPriceDrop;

        if (Type == ResourceModType.FoliageResources)
        {
            var newPrice = InitialBasePrice * SupplyFactorFoliage();
            // The random percentage lies between the drop and growth limits; multiplied by 8, the
            // defaults of 0.005 and -0.005 move the seasonal price by up to about 4% either way.
            newPrice += newPrice * UnityEngine.Random.Range(MaxPercentageDailyPriceGrowth, MaxPercentageDailyPriceDrop) * 8;
            return newPrice;
        }
        else if(Type == ResourceModType.ProductionResource)
        {
            // SupplyFactorProduction returns -1 when the base resource is missing or not foliage,
            // so such resources fall through to the random walk below.
            var sFactor = SupplyFactorProduction();
            if(sFactor > 0)
            {
                var newPrice = InitialBasePrice * sFactor;
                newPrice += newPrice * UnityEngine.Random.Range(MaxPercentageDailyPriceGrowth, MaxPercentageDailyPriceDrop) * 4;
                return newPrice;
            }
        }
        // Default path: an unscaled change of the current price, at most 0.5% either way with the
        // default limits.
        currentPrice += currentPrice * UnityEngine.Random.Range(MaxPercentageDailyPriceGrowth, MaxPercentageDailyPriceDrop);
        return currentPrice;
    }

    /// <summary>
    /// Returns a price factor from 0.5 to 1.4 that grows with the distance in days between today
    /// and the crop's harvest day; it returns 0.9 when no seed resource grows this product.
    /// </summary>
    public float SupplyFactorFoliage(FoliageResource res = null)
    {
        FoliageResource foliageRes;
        if (res != null)
            foliageRes = res;
        else
            foliageRes = this as FoliageResource;
        // Picks the first seed whose plant's product has the same DisplayName.
        var foliage = GameManager.SeedResources.Where(s => s.Plant.Product.DisplayName == foliageRes.DisplayName).FirstOrDefault();


        if (foliage == null)
            return 0.9f;

        var date = TimeManager.Instance.Date.DayOfYear;
        // The harvest day is day 100 plus the plant's GrowingTime, so a growing time of 60 gives
        // day 160.
        var harvestDay = 100 + foliage.GetGrowthTime();


        // a is the direct distance and b the distance across the year end; the smaller one is
        // kept. With harvest day 160 and date 300, a is 140 and b is 365-300+160=225, so 140 is
        // used.
        var a = Mathf.Abs(date - harvestDay);
        float b;
        // The formula for b depends on which half of the year today is in; with date 20 and
        // harvest day 160, b is 20+365-160=225 and a is 140.
        if (date > 183)
        {
            b = Mathf.Abs(365 - date + harvestDay);
        }
        else
        {
            b = Mathf.Abs(date + 365 - harvestDay);
        }

        if (a > b)
            a = b;

        // Divides by 200, clamps the result to 0.05..0.95, then adds 0.45. A distance of 140 gives
        // 0.7+0.45=1.15, and any distance of 190 or more gives 1.4.
        var result = Mathf.Clamp(a / 200, 0.05f, 0.95f) + 0.45f;
        return result;
    }

    public float SupplyFactorProduction()
    {
        // Only meaningful on a ProductionResource, whose BaseResource decides the result.
        var produceRes = this as ProductionResource;
        var baseResource = produceRes.BaseResource;

        float supplyFactor = -1;
        if (baseResource != null && baseResource is FoliageResource)
        {
            // Maps the foliage factor range 0.5..1.4 onto 0.75..1.2, halving the seasonal swing.
            supplyFactor = 0.5f + SupplyFactorFoliage(baseResource as FoliageResource) * 0.5f;
        }
        return supplyFactor;
    }

    

    /// <summary>
    /// With round, the amount goes to the nearest whole number; otherwise counted units (Amount or
    /// Undefined) are floored and other units show two decimals, so 3.7 pieces shows as 3 and 3.7
    /// weight units as 3.70, followed by the localized unit.
    /// </summary>
    public string AmountWithMeasure(float amount, bool round = false)
    {
        if (round)
        {
            return string.Format("{0:0} {1}", Mathf.RoundToInt(amount), LocalizedUnit);
        }
        if (Unit == UnityOfMeasure.Amount || Unit == UnityOfMeasure.Undefined)
        {
            return string.Format("{0:0} {1}", Mathf.FloorToInt(amount), LocalizedUnit);
        } else
        {
            return string.Format("{0:0.00} {1}", amount, LocalizedUnit);
        }
    }

    /// <summary>
    /// Counted units are floored to a whole number; other units round up to the next hundredth, so
    /// 2.341 becomes 2.35.
    /// </summary>
    public float CeilAmount(float amount)
    {
        if (Unit == UnityOfMeasure.Amount || Unit == UnityOfMeasure.Undefined)
        {
            return Mathf.FloorToInt(amount);
        }
        amount = Mathf.CeilToInt(amount * 100);
        return amount / 100f;
    }

    /// <summary>
    /// Like CeilAmount but rounds to the nearest value: 2.7 counted units gives 3, and 2.346 of
    /// another unit gives 2.35.
    /// </summary>
    public float GetAmountNeeded(float amount)
    {
        if (Unit == UnityOfMeasure.Amount || Unit == UnityOfMeasure.Undefined)
        {
            return Mathf.RoundToInt(amount);
        }
        amount = Mathf.RoundToInt(amount * 100);
        return amount / 100f;
    }

    /// <summary>
    /// Gives a default unit from the storage type: the four listed types count in Amount, Creals
    /// uses Volume, and every other type uses Weight.
    /// </summary>
    public static UnityOfMeasure MapStorageToUnity(ResourceType storage)
    {
        switch (storage)
        {
            case ResourceType.Dairy:
            case ResourceType.ButtlesAndJars:
            case ResourceType.Agrochemicals:
            case ResourceType.Haylages:
                return UnityOfMeasure.Amount;
            case ResourceType.Creals:
                return UnityOfMeasure.Volume;
            default:
                return UnityOfMeasure.Weight;
        }
    }

    public string LocalizedUnit
    {
        get
        {
            // An Undefined unit is resolved from StorageType and stored, so later formatting no
            // longer treats this resource as a counted Undefined unit.
            if (Unit == UnityOfMeasure.Undefined)
                Unit = MapStorageToUnity(StorageType);
            string unitType = Unit.ToString();
            // The localization term is the enum name followed by "Unit".
            string translatedUnit = LocalizationManager.GetTermTranslation(unitType + "Unit");

            return translatedUnit;
        }
    }


    /// <summary>
    /// Builds the Resource subclass chosen by mod.ResourceModType, copies the type-specific
    /// settings and then the shared ones, and registers the result. A type with no case here leaves
    /// newResource null, so nothing is registered, but the mod component is still destroyed at the
    /// end.
    /// </summary>
    internal static void MakeFromMod(ResourceMod mod, GameObject baseObject)
    {
        Resource newResource = null;
        #region AddToRes

        switch (mod.ResourceModType)
        {
            case ResourceModType.AnimalResources:
                newResource = ScriptableObject.CreateInstance<AnimalResource>();
                break;
            case ResourceModType.ChemicalResources:
                var resource2 = ScriptableObject.CreateInstance<ChemicalResource>();
                resource2.SpryingMachine = mod.SpryingMachine;
                resource2.BaseColor = mod.BaseColor;
                newResource = resource2;
                break;
            case ResourceModType.FertilizingResources:
                var resource3 = ScriptableObject.CreateInstance<FertilizingResource>();
                resource3.FertilizingMachine = mod.FertilizingMachine;
                resource3.AmountPerSquareMeter = mod.AmountPerSquareMeter;
                newResource = resource3;
                break;
            case ResourceModType.FoliageResources:
                var resource4 = ScriptableObject.CreateInstance<FoliageResource>();
                resource4.HarvestMaterial = mod.HarvestMaterial;
                resource4.HarvestChestTrailerPlane = mod.HarvestChestTrailerPlane;
                resource4.InitialBasePrice = mod.InitialBasePrice;
                newResource = resource4;
                break;
            case ResourceModType.HoneyResource:
                var resource5 = ScriptableObject.CreateInstance<HoneyResource>();
                resource5.NeededPlant = UnitySingleton<ModsManager>.Instance.GetPlant(mod.NeededPlant);
                newResource = resource5;
                break;
            case ResourceModType.OtherResource:
                var resource6 = ScriptableObject.CreateInstance<OtherResource>();
                newResource = resource6;
                break;
            case ResourceModType.ProductionResource:
                var resource7 = ScriptableObject.CreateInstance<ProductionResource>();
                newResource = resource7;
                break;
            case ResourceModType.SeedResources:
                var resource8 = ScriptableObject.CreateInstance<SeedResource>();
                resource8.SowingMachine = mod.SowingMachine;
                resource8.IsSeedling = mod.IsSeedling;
                resource8.Plant = UnitySingleton<ModsManager>.Instance.GetPlant(mod.Plant);
                resource8.SeedAmountPerSqaureMeter = mod.SeedAmountPerSqaureMeter;
                resource8.EnergyDropPerSow = mod.EnergyDropPerSow;
                resource8.CanPlantInGlassHouse = mod.CanPlantInGlassHouse;
                newResource = resource8;
                break;



        }
        #endregion
        if (newResource != null)
        {
            newResource.Sprite = mod.Sprite;
            newResource.DisplayName = mod.Name;
            // DisplayName drives equality, hashing and save lookups; the Unity object name is set
            // to the same text.
            newResource.name = mod.Name;
            newResource.Unit = mod.Unit;
            newResource.BaseMarketAmount = mod.BaseMarketAmount;
            newResource.VisibleInMarket = mod.VisibleInMarket;
            newResource.ExpirationDate = mod.ExpirationDate;
            newResource.InitialBasePrice = mod.InitialBasePrice;
            newResource.MaxPercentageDailyPriceGrowth = mod.MaxPercentageDailyPriceGrowth;
            newResource.MaxPercentageDailyPriceDrop = mod.MaxPercentageDailyPriceDrop;
            newResource.TransportToolTag = mod.TransportToolTag;
            newResource.StorageType = mod.StorageType;
            GameManager.Add(newResource);


            // Animal names must match exactly. An allowed food with the same DisplayName is
            // replaced in place; otherwise the new resource is appended.
            if (mod.FeedingAnimals.Count() > 0)
                foreach (var animal in mod.FeedingAnimals)
                {
                    var a = GameManager.Animals.Where(item => item.Name == animal).FirstOrDefault();
                    if (a != null)
                    {
                        var result = false;
                        for (int i = 0; i < a.GetAllowedFoodFromMod.Count; i++)
                        {
                            if (a.GetAllowedFoodFromMod[i].DisplayName == newResource.DisplayName)
                            {
                                a.GetAllowedFoodFromMod[i] = newResource;
                                result = true;
                            }
                        }
                        if (!result)
                            a.AllowedFoodFromMod.Add(newResource);
                    }
                }
            if (mod.AvailableProductions.Count() > 0)
                foreach (var product in mod.AvailableProductions)
                {
                    // Only ProductionBuilding instances are considered, and names are compared
                    // after ToLower, so case does not matter.
                    var a = GameManager.Buildings.Where(item => item is ProductionBuilding && item.Name.ToLower() == product.ProductionBuilding.ToLower()).Cast<ProductionBuilding>().FirstOrDefault();
                    if (a != null)
                    {
                        var result = false;
                        for (int i = 0; i < a.GetAvailableProductionsFromMod.Count(); i++)
                        {
                            // A recipe with the same needed and produced names is overwritten with
                            // the mod's amounts; otherwise a new Production2 is appended.
                            if (a.GetAvailableProductionsFromMod[i].ResourceNeededName == product.ResourceNeededName
                                && a.GetAvailableProductionsFromMod[i].ResourceProducedName == product.ResourceProducedName)
                            {
                                a.GetAvailableProductionsFromMod[i] = new Production2()
                                {
                                    ResourceAmountNeeded = product.ResourceAmountNeeded,
                                    ResourceNeededName = product.ResourceNeededName,
                                    ResourceProducedAmount = product.ResourceProducedAmount,
                                    ResourceProducedName = product.ResourceProducedName
                                };
                                result = true;
                            }
                        }
                        if (!result)
                        {
                            Production2 production = new Production2()
                            {
                                ResourceAmountNeeded = product.ResourceAmountNeeded,
                                ResourceNeededName = product.ResourceNeededName,
                                ResourceProducedAmount = product.ResourceProducedAmount,
                                ResourceProducedName = product.ResourceProducedName
                            };
                            a.AvailableProductionsFromMod.Add(production);
                        }
                    }
                }
        }
        // Market registration happens only when a MarketManager exists at this point.
        if (MarketManager.Instance != null && newResource !=null)
        {
            MarketManager.Instance.AddResource(newResource);
        }

        // DestroyImmediate with allowDestroyingAssets true removes the ResourceMod even when it
        // belongs to an asset, so its data cannot be read after this call.
        UnityEngine.Object.DestroyImmediate(mod, true);
    }


    /// <summary>
    /// A base resource uses no amount per action; ChemicalResource and SeedResource override this.
    /// </summary>
    public virtual float GetAmountPerAction(float areaSize)
    {
        return 0;
    }


    /// <summary>
    /// Two resources are equal when their DisplayNames match ignoring case, so separate instances
    /// with the same name compare equal; GetHashCode hashes the same lower-cased name to stay
    /// consistent.
    /// </summary>
    public override bool Equals(object other)
    {
        if (other == null || !(other is Resource))
            return false;
        return DisplayName.ToLower() == (other as Resource).DisplayName.ToLower();
    }
    public override int GetHashCode()
    {
        return DisplayName.ToLower().GetHashCode();
    }

    /// <summary>
    /// Adds the global Balancer offset to this resource's own expiration days.
    /// </summary>
    public float ExpirationDateOffset { get { return ExpirationDate + Balancer.ExpirationDateOffset; } }

    [System.Serializable]
    public class Model
    {
        public string ResourceName;

        public Model()
        {
        }

        public Model(Resource resource)
        {
            this.ResourceName = resource.DisplayName;
        }

        public Resource GetObject()
        {
            // Returns null for a saved name that is not in AllResourcesDictionary.
            return GameManager.AllResourcesDictionary.ContainsKey(this.ResourceName) ? GameManager.AllResourcesDictionary[this.ResourceName] : null;
        }
    }
}
