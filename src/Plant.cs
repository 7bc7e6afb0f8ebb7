/*
 * Carries one crop's growth, harvest and machine settings and applies growth to its visuals. Grow
 * and Overriping set shader values on Material and, for scalable plants, the transform scale. Tree
 * variants pass fruiting and death state to a child EnviroTree. MakeFromMod builds the component
 * from a PlantMod by copying its settings.
 */
using System.Linq;
using UnityEngine;

[AddComponentMenu("Farm Manager/Plant")]
public class Plant : MonoBehaviour {

    public Resource Product;
    public bool GrowScaleX;
    public bool GrowScaleY;
    public bool GrowScaleZ;

    public float GrowAtStart;

    public bool LeaveHayAfterCrop;
    public bool DoNotHarvestCrops;
    public bool MutiHarvest;
    public bool Perennial;
    public PlantType Type;
    public GrainRenderer GrainRenderer;


    public GrowingState[] GrowStates;

    public Material Material;

    #region Default values from mod

    public float DensityX = 1;
    public float Rotate = 90;
    public float DensityY = 1;
    public float Padding = 0.1f;
    public float PosVariation = 0.1f;
    public int MeshGroupSize = 10;

    public float GrowEfficiency = 0.1f;
    public float GrowingTime = 30;
    public float OverripingTime = 30;
    public float BaseScaleX = 1;
    public float BaseScaleY = 1;
    public float BaseScaleZ = 1;
    public float GrowthAfterHarvest = 0.3f;
    public int MinGrowthTemeprature = 10;
    public int MaxGrowthTemperature = 30;
    public float StartOverriping = 0.7f;
    public float FungsChance = 0.8f;
    public float HerbsChance = 0.8f;
    public float InsectsChance = 0.8f;
    public float FertilizeDecrement = 0.016f;

    public StaffMeshState HarvestState = StaffMeshState.HarvestingMedium;
    public Color BaseColor = Color.white;

    public string HarvestingMachine1;
    public string BalingMachine;
    public string CollectingMachine;

    public Color OverripeColor = new Color32(0x92, 0x56, 0x1D, 0xFF);

    #endregion

    private Assets.Scripts.Foliage.EnviroTree _tree;
    /// <summary>
    /// A plant counts as scalable when any one axis grows.
    /// </summary>
    public bool IsScalable { get { return GrowScaleX || GrowScaleY || GrowScaleZ; } }
    public bool IsTree { get { return Type == PlantType.Tree; } }
    public bool IsGrain { get { return Type == PlantType.Grain; } }
    public bool IsBush { get { return Type == PlantType.Bush; } }

    void Start() {
        // The component is disabled as soon as it starts, but the tree hookup below still runs.
        enabled = false;
        _tree = GetComponentInChildren<Assets.Scripts.Foliage.EnviroTree>();
        if (_tree != null) {
            // Fruiting set before the tree has instantiated is kept in isFruiting and applied by
            // this handler.
            _tree.onInstantiate += OnTreeInstantaite;
        }
    }

    bool isFruiting;

    void OnTreeInstantaite() {
        _tree.SetFruiting(isFruiting ? 1 : 0);
        // Unsubscribes so the handler runs only once.
        _tree.onInstantiate -= OnTreeInstantaite;
    }

    public StoredResource Cut(float quality, bool produced = true) {
        // Yield scales by GrowEfficiency, e.g. quality 0.8 with the default 0.1 gives 0.08.
        return StoredResource.Harvest(Product, quality * GrowEfficiency, produced);
    }
    public void HarvestTree() {
        isFruiting = false;
        if (_tree != null) {
            _tree.SetFruiting(0);
        }
    }

    public void SetDead(bool dead) {
        if (_tree != null) {
            _tree.SetDead(dead);
        }
    }

    public void Seedle() {
        if (Material != null)
            Material.SetFloat("_ClipY", 0);
    }

    public void Grow(float amount) {
        if (Material != null)
            Material.SetFloat("_Grow", amount);
        if (IsScalable) {
            float growEff = amount;
            if (MutiHarvest) {
                // Multi-harvest plants reach full size at GrowthAfterHarvest: with 0.3, amount
                // 0.15 gives 0.5 and anything at or above 0.3 gives 1.
                growEff = Mathf.Clamp01(amount / GrowthAfterHarvest);
            } else if (GrowStates.Length == 0 && GrowthAfterHarvest > 0 && Perennial){
                growEff = amount / GrowthAfterHarvest;
                if (growEff > 1){
                    growEff = 1;
                }
            }
            // Axes that do not grow stay at 1, not at the BaseScale values.
            transform.localScale = new Vector3(GrowScaleX ? growEff : 1, GrowScaleY ? growEff : 1, GrowScaleZ ? growEff : 1);
        }
    }

    public void Overriping(float amount) {
        if (Material != null)
            Material.SetFloat("_Overriping", amount);
    }

    /// <summary>
    /// The tree is updated now if present; isFruiting also covers a tree that instantiates later.
    /// </summary>
    public void SetFruiting(bool force = false) {
        isFruiting = true;
        if (_tree != null) {
            _tree.SetFruiting(1);
        }
    }

    /// <summary>
    /// The defaults give 0.1 + 0.05 + 0.5 = 0.65.
    /// </summary>
    public float CalculatedPadding { get { return Padding + PosVariation * 0.5f + 0.5f; } }
    /// <summary>
    /// Uniform offset between -PosVariation/2 and PosVariation/2, so ±0.05 by default.
    /// </summary>
    public float RandomPosVariation { get { return Random.value * PosVariation - PosVariation * 0.5f; } }
    public float DensityInSquareMeters { get { return DensityX * DensityY; } }

    public bool UseKistenForHarvest()
    {
        // True when no harvesting machine is named or the named one is the chesttrailer.
        return string.IsNullOrEmpty(HarvestingMachine1) || HarvestingMachine1 == "chesttrailer";
    }

    /// <summary>
    /// Adds a Plant component and copies the mod's settings onto it. Product, GrainRenderer,
    /// Material and OverripeColor are not set here and keep their defaults. The mod's
    /// HarvestingMachine goes to HarvestingMachine1.
    /// </summary>
    internal static Plant MakeFromMod(PlantMod mod, GameObject baseObject) {
        var plant = baseObject.AddComponent<Plant>();
        plant.DensityX = mod.DensityX;
        plant.Rotate = mod.Rotate;
        plant.DensityY = mod.DensityY;
        plant.Padding = mod.Padding;
        plant.PosVariation = mod.PosVariation;
        plant.MeshGroupSize = mod.MeshGroupSize;
        plant.GrowEfficiency = mod.GrowEfficiency;
        plant.GrowingTime = mod.GrowingTime;
        plant.OverripingTime = mod.OverripingTime;
        plant.GrowScaleX = mod.GrowScaleX;
        plant.GrowScaleY = mod.GrowScaleY;
        plant.GrowScaleZ = mod.GrowScaleZ;
        plant.BaseScaleX = mod.BaseScaleX;
        plant.BaseScaleY = mod.BaseScaleY;
        plant.BaseScaleZ = mod.BaseScaleZ;
        plant.GrowAtStart = mod.GrowAtStart;
        plant.LeaveHayAfterCrop = mod.LeaveHayAfterCrop;
        plant.DoNotHarvestCrops = mod.DoNotHarvestCrops;
        plant.MutiHarvest = mod.MutiHarvest;
        plant.GrowthAfterHarvest = mod.GrowthAfterHarvest;
        plant.Perennial = mod.Perennial;
        plant.MinGrowthTemeprature = mod.MinGrowthTemeprature;
        plant.MaxGrowthTemperature = mod.MaxGrowthTemperature;
        plant.StartOverriping = mod.StartOverriping;
        plant.FungsChance = mod.FungsChance;
        plant.HerbsChance = mod.HerbsChance;
        plant.InsectsChance = mod.InsectsChance;
        plant.FertilizeDecrement = mod.FertilizeDecrement;
        plant.Type = mod.Type;
        plant.HarvestState = mod.HarvestState;
        plant.GrowStates = mod.GrowStates;
        plant.HarvestingMachine1 = mod.HarvestingMachine;
        plant.BalingMachine = mod.BalingMachine;
        plant.CollectingMachine = mod.CollectingMachine;
        plant.BaseColor = mod.BaseColor;
        return plant;
    }
}
