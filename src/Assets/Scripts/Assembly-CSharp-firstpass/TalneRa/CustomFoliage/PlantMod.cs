/*
 * Holds one plant's settings as public serialized fields on a MonoBehaviour, plus a serializable
 * GrowingState type for its stages. Neither type has methods, so every value here takes effect
 * only through the code that reads this component.
 */
using System;
using UnityEngine;

public class PlantMod : MonoBehaviour
{
    public float DensityX = 1f;
    public float Rotate = 90;
    public float DensityY = 1f;
    public float Padding = 0.1f;
    public float PosVariation = 0.1f;
    public int MeshGroupSize = 10;
    public bool GrowScaleX;
    public bool GrowScaleY;
    public bool GrowScaleZ;
    public bool GrowMaterial;
    public float GrowEfficiency = 0.1f;
    public float GrowingTime = 30f;
    public float OverripingTime = 30f;
    public bool CombineMesh = true;
    public float BaseScaleX = 1f;
    public float BaseScaleY = 1f;
    public float BaseScaleZ = 1f;
    public float GrowAtStart;
    public float GrowthAfterHarvest = 0.3f;
    /// <summary>
    /// The default growth temperature window is 10 to 30.
    /// </summary>
    public int MinGrowthTemeprature = 10;
    public int MaxGrowthTemperature = 30;
    public float StartOverriping = 0.7f;
    public float FungsChance = 0.8f;
    public float HerbsChance = 0.8f;
    public float InsectsChance = 0.8f;
    public float FertilizeDecrement = 0.016f;


    public bool LeaveHayAfterCrop;
    public bool DoNotHarvestCrops;
    public bool MutiHarvest;
    public bool Perennial;

    public PlantType Type;

    /// <summary>
    /// Each GrowingState created by the serializer starts with Start 0, End 1 and Multiplier 1
    /// unless edited.
    /// </summary>
    public GrowingState[] GrowStates;

    public Color BaseColor = Color.white;


    public Material Material;
    public string ProductResource;
    public string HarvestingMachine;
    public string BalingMachine;
    public string CollectingMachine;

    public StaffMeshState HarvestState = StaffMeshState.HarvestingMedium;
}

[Serializable]
public class GrowingState
{
    public float Start;
    public float End = 1f;
    public float Offset;

    public float Multiplier = 1f;

    public GameObject[] Objects;
    public Mesh FruitMesh;
    public Mesh FruitLODMesh;

    public Transform[] FruitsDumies;
}
