/*
 * Defines the serializable models that Save stores in SaveData.Objects and LoadObjectsMB turns
 * back into scene objects. Every model carries a Name, which the loader uses to look up the
 * prefab, plus Position, Rotation and an Id Guid. Subclasses add state for each object type, and
 * the concrete subclass decides which load pass handles it. Fields marked OptionalField may be
 * absent from a file being deserialized; they are then left at their default value instead of
 * causing a failure.
 */
using Assets.Scripts;
using System;
using UnityEngine;

[Serializable]
public class SerializableModel
{
    /// <summary>
    /// Key passed to GameManager.GetRoad or GetBuilding when loading. Field models ignore it.
    /// </summary>
    public string Name;
    public Vector3 Position;
    public Quaternion Rotation;

    [SerializeField]
    public Guid Id;

    /// <summary>
    /// Save keeps only models where this is true. The initializer runs only for models built with a
    /// constructor; BinaryFormatter does not run constructors, so a model read from a file that
    /// lacks this field gets false.
    /// </summary>
    [System.Runtime.Serialization.OptionalField]
    public bool saveObject = true;

    public SerializableModel() { }

    public SerializableModel(Guid id, string name, Vector3 position, Quaternion rotation)
    {
        Id = id;
        Name = name;
        Position = position;
        Rotation = rotation;
    }
}

[Serializable]
public class FieldSerializableModel : SerializableModel
{
    public Vector3 Center;
    public Vector3 Size;
    public FieldState State;
    public float Humidity;
    public float FertilizedQuality;
    public float Growth;
    public float PlowedQuality;
    public float CultivatedQuality;

    public float Overgrown;
    public float GrassAmount;
    public float Overripe;

    public Vector3[] Hay;
    public float[] HayAmounts;
    public Vector3[] HayPiles;
    public float[] HayPilesAmounts;
    public Vector3[] Bales;
    public bool HasHerbs;
    public bool HasInsects;
    public bool HasFungs;

    public float IsSprayedHerbs;
    public float IsSprayedInsects;
    public float IsSprayedFungs;

    public float FieldDevastedQuality;

    /// <summary>
    /// A file written without these three fields yields Plants and Plants2 as null and
    /// ArePlantsSaved as false.
    /// </summary>
    [System.Runtime.Serialization.OptionalField]
    public PlantSerializableModel[] Plants;

    [System.Runtime.Serialization.OptionalField]
    public bool[] Plants2;

    [System.Runtime.Serialization.OptionalField]
    public bool ArePlantsSaved;

    public FieldSerializableModel()
    {

    } 
    public FieldSerializableModel(Guid id, string resourcesPath, Vector3 position, Quaternion rotation)
        : base(id, resourcesPath, position, rotation)
    {

    }
}

[Serializable]
public class PlantSerializableModel
{
    public Vector3 Position;
    public bool IsSown;
    public float Growth;
}

[Serializable]
public class RoadSerializableModel : SerializableModel
{
    /// <summary>
    /// The loader uses From and To to skip roads that share an endpoint with one already loaded.
    /// For roads other than asphalt, it also requires x and z of both endpoints to be 2 mod 4.
    /// </summary>
    public Vector3 From;

    public Vector3 To;

    public Vector3 Direction;

    public RoadSerializableModel() : base()
    {

    }

    public RoadSerializableModel(Guid id, string resourcesPath, Vector3 position, Quaternion rotation)
        : base(id, resourcesPath, position, rotation)
    {

    }
}

[Serializable]
public class BuildingSerializableModel : SerializableModel
{
    public float BuildTime;
    public bool IsBeingBuilt;

    [System.Runtime.Serialization.OptionalField]
    public int RenovationStage;

    [System.Runtime.Serialization.OptionalField]
    public bool IsRenovating;

    [System.Runtime.Serialization.OptionalField]
    public string[] UpgradesInstalled;

    [System.Runtime.Serialization.OptionalField]
    public int Counter;


    public BuildingSerializableModel() : base() { }

    /// <summary>
    /// Copies the base and building fields into the new model. UpgradesInstalled shares the same
    /// array rather than a copy, and saveObject is not copied, so it keeps its initializer value of
    /// true. Subclass constructors that chain here leave their own fields at default values.
    /// </summary>
    public BuildingSerializableModel(BuildingSerializableModel model)
    {
        Id = model.Id;
        Name = model.Name;
        Position = model.Position;
        Rotation = model.Rotation;


        BuildTime = model.BuildTime;
        IsBeingBuilt = model.IsBeingBuilt;
        RenovationStage = model.RenovationStage;
        UpgradesInstalled = model.UpgradesInstalled;
        IsRenovating = model.IsRenovating;
        Counter = model.Counter;
    }
}

[Serializable]
public class GlasshouseBuildingSerializableModel : BuildingSerializableModel
{
    /// <summary>
    /// Optional in older files, where it stays Guid.Empty. Glasshouses are loaded in their own
    /// pass, after all fields are created.
    /// </summary>
    [System.Runtime.Serialization.OptionalField]
    public Guid Field;
    public Vector3 Center;
    public Vector3 Size;
    public FieldState State;
    public float Growth;

    public string SeedResourcePath;

    public GlasshouseBuildingSerializableModel() : base()
    {
    }

    public GlasshouseBuildingSerializableModel(BuildingSerializableModel model) : base(model)
    {
    }

}

[Serializable]
public class WarehouseBuildingSerializableModel : BuildingSerializableModel
{
    public StoredResources.Model StoredResources;

    public WarehouseBuildingSerializableModel() : base()
    {
    }

    public WarehouseBuildingSerializableModel(BuildingSerializableModel model) : base(model)
    {
    }

}

[Serializable]
public class ProductionBuildingSerializableModel : BuildingSerializableModel
{
    public StoredResources.Model StoredResources;
    public StoredResources.Model StoredProducts;
    public int CurrentProduction;

    [SerializeField]
    public Guid[] AssignedStaff;

    public float[] ProductionListItemsValue;
    public float[] ProgressProduction;

    public bool[] ProductionTakeAboveInfinity;
    public int[] ProductionTakeAboveAmount;
    public bool[] ProductionIsOnRes;

    public ProductionBuildingSerializableModel() : base()
    {
    }

    public ProductionBuildingSerializableModel(BuildingSerializableModel model) : base(model)
    {
    }

}

[Serializable]
public class StaffBuildingSerializableModel : BuildingSerializableModel
{
    public StaffHeaderSaveModel[] Staff;

    public StaffBuildingSerializableModel() : base()
    {
    }

    public StaffBuildingSerializableModel(BuildingSerializableModel model) : base(model)
    {
    }

}

[Serializable]
public class GarageBuildingSerializableModel : BuildingSerializableModel
{
    public Machine.Model[] Machines;

    public GarageBuildingSerializableModel() : base()
    {
    }

    public GarageBuildingSerializableModel(BuildingSerializableModel model) : base(model)
    {
    }

}

[Serializable]
public class AnimalsBuildingSerializableModel : BuildingSerializableModel
{
    public Guid[] AssignedStaff;
    public AnimalSaveModel[] Animals;
    public StoredResources.Model StoredResources;
    public StoredResources.Model StoredProducts;
    public string SelectedAnimal;
    public bool IsSick;
    public float FeedQuality;
    public float[] FoodListItemsValue;
    public float PossibleReproducedAnimalsCount;
    public bool AutoFoodEnabled;
    public bool TakeAboveIsInfinity;
    public int TakeAboveAmount;

    public AnimalsBuildingSerializableModel() : base()
    {
        
    }

    public AnimalsBuildingSerializableModel(BuildingSerializableModel model) : base(model)
    {

    }

}

/// <summary>
/// No load pass checks for this type, so apiaries are created in the final pass for everything
/// left.
/// </summary>
[Serializable]
public class ApiaryBuildingSerializableModel : BuildingSerializableModel
{
    public Guid[] AssignedStaff;
    public Guid[] Hives;
    public StoredResources.Model StoredResources;
    public StoredResources.Model StoredProducts;

    public ApiaryBuildingSerializableModel() : base()
    {
        
    }

    public ApiaryBuildingSerializableModel(BuildingSerializableModel model) : base(model)
    {

    }
}

[Serializable]
public class DecorationBuildingSerializableModel : BuildingSerializableModel
{
    public int materialAssigned;
    public DecorationBuildingSerializableModel() : base()
    {

    }

    public DecorationBuildingSerializableModel(BuildingSerializableModel model) : base(model)
    {

    }
}

[Serializable]
public class AnimalSaveModel
{
    public float Age;
    public float Health;
    public bool IsSick;

    public AnimalSaveModel() { }

    /// <summary>
    /// Snapshots Age, Health and IsSick from a live Animal. The model keeps no reference to the
    /// animal.
    /// </summary>
    public AnimalSaveModel(Assets.Scripts.AI.Animal animal)
    {
        Age = animal.Age;
        Health = animal.Health;
        IsSick = animal.IsSick;
    }
}

[Serializable]
public class WindturbineBuildingSerializableModel : BuildingSerializableModel
{
    public float KwH;
    public WindturbineBuildingSerializableModel() : base()
    {

    }

    /// <summary>
    /// The hwH argument is stored as KwH; everything else is copied from model by the base
    /// constructor.
    /// </summary>
    public WindturbineBuildingSerializableModel(float hwH, BuildingSerializableModel model) : base(model)
    {
        KwH = hwH;
    }
}
