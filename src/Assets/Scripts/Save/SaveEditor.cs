/*
 * Defines the serializable shapes of a game save, and an editor component that loads a save,
 * upgrades older data in place and exposes its objects as typed arrays. Load reads bytes from an
 * assigned TextAsset or from the path in FileName and deserializes them with the formatter from
 * SavesManager. It then converts field plant data and taken loans to newer forms, fills in missing
 * Guids, and writes the result to a copy under the persistent data path. After that it splits the
 * object list by model type. SaveChanges must run after Load: it joins the typed arrays back into
 * one list and overwrites the file at FileName.
 */
using Assets.Scripts.Contracts;
using Pathfinding;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;

/// <summary>
/// Root object of a save stream. Fields marked OptionalField may be absent from saves written
/// before those fields existed, and the formatter then accepts the stream without them.
/// </summary>
[Serializable]
public class SaveData
{
    public Assets.Scripts.Models.Wallet.Model Wallet;
    public float Time;
    [OptionalField]
    public float PlayingTime;
    public SerializableModel[] Objects;
    public DateTime SaveTime;
    public string SaveName;

    public int BaseYear = 2018;
    public int BaseMonth = 3;
    public int BaseDay = 23;
    public Guid FileName;

    [HideInInspector]
    public byte[] Screen;

    public CameraSaveData Camera;

    public LogisticManager.Model LogisticManager;

    public TerrainSaveData Terrain;
    public ScenerioSaveData Scenerio;

    [OptionalField]
    public int DifficultyLevel = 1;

    public float Temperature;

    public WeatherType WeatherT;
    public SeasonsSaveWeatherTarget WeatherTarget;
    /// <summary>
    /// This attribute applies to Trainings below. VersionAdded records the save format version in
    /// which the field joined.
    /// </summary>
    [OptionalField(VersionAdded = 2)]

    public TrainingSaveData[] Trainings;

    [OptionalField(VersionAdded = 3)]
    public ContractSaveData[] Contracts;

    [OptionalField]
    public bool DemoSave;

    [OptionalField]
    public MarketSaveData MarketManager;

    [OptionalField]
    public AnimalsBornSaveData[] AnimalsBorn;

    [OptionalField]
    public string FarmName;

    [OptionalField]
    public int CashOnStart;
}
/// <summary>
/// Holds only the header fields of SaveData, with the same names and defaults, and none of the
/// world objects.
/// </summary>
[Serializable]
public class SimpleSaveData
{
    public Assets.Scripts.Models.Wallet.Model Wallet;

    public float Time;

    public DateTime SaveTime;
    public string SaveName;

    public int BaseYear = 2018;
    public int BaseMonth = 3;
    public int BaseDay = 23;
    public Guid FileName;

    [HideInInspector]
    public byte[] Screen;
}
[Serializable]
public class CameraSaveData
{
    public Quaternion Rotation;

    public Vector3 EulerAngles;

    public Vector3 Position;
}
[Serializable]
public class ScenerioSaveData
{
    public String Name;
    public int Step;
    public bool[] ConditionsElements;
    public float[] ConditionsAmounts;
}
[Serializable]
public class TerrainSaveData
{
    public int Seed;

    public EnviroTreeInfo[] Trees;
    public RoadFromTo RoadFromTo;
    [OptionalField(VersionAdded = 4)]
    public UserFieldItemSaveData[] UserField;

    [OptionalField]
    public Vector3[] Trails;

}
[Serializable]
public class UserFieldItemSaveData
{
    public Vector3 Position;
    public bool IsOwned;
}
[Serializable]
public class SeasonsSaveWeatherTarget
{
    public float weather_OvercastAmt;
    public float weather_RainAmt;
    public float weather_lightning;
    public float weather_SnowAmt;
    public float weather_cloudAltoStratusAmt;
    public float weather_cloudCirrusAmt;
    public float weather_cloudCumulusAmt;
    public float weather_rainbow;
    public float weather_WindDir;
    public float weather_WindAmt;
    public float weather_lightningDir;
    public float weather_lightningRange;
    public float fogAmount;
    [OptionalField]
    public float Snow;
}

[Serializable]
public class TrainingSaveData
{
    public float Time;
    public int Id;
    public bool Trained;
}

[Serializable]
public class LoanSaveData
{
    public float Amount;
    public float Date;
    public InstallmentSaveData[] Installments;
    [OptionalField]
    public int InstallmentPaid;
}

[Serializable]
public class InstallmentSaveData
{
    public float Date;
    public float Amount;
    public float Interest;
}

[Serializable]
public class ContractSaveData
{
    public ContractSaveDataType Type;

    public int Level;
    public int Id;
    public float Deadline;
    public float MoneyReward;
    public string AdditionalInfoS;
    public float AdditionalInfoF;
    public float AdditionalInfoF2;
    public ContractStatus Status;


}

[Serializable]
public class MarketSaveData
{
    public Dictionary<string, float[]> Prices;
}

[Serializable]
public class AnimalsBornSaveData
{
    public string Resource;
    public float ResourceAmount;

    public AnimalsBornSaveData()
    {

    }

    public AnimalsBornSaveData(string rName, float rAmount)
    {
        this.Resource = rName;
        this.ResourceAmount = rAmount;
    }

}

[Serializable]
public class HistoryListItemSaveData
{
    public float Amount;
    public float Date;

    public HistoryListItemSaveData()
    {

    }

    public HistoryListItemSaveData(float amount, float date)
    {
        this.Amount = amount;
        this.Date = date;
    }
}

[Serializable]
public class HistoryListSaveData
{

    public string Resource;

    public List<HistoryListItemSaveData> Data;
    /// <summary>
    /// Running total of every amount passed to Add. It is kept separately and is not recomputed
    /// from Data.
    /// </summary>
    public float Sum { get; set; }
    public HistoryListSaveData()
    {

    }

    public HistoryListSaveData(string name)
    {
        this.Data = new List<HistoryListItemSaveData>();
        this.Resource = name;
    }

    /// <summary>
    /// Creates Data first if a default-constructed or deserialized instance left it null. It then
    /// appends an entry stamped with the current game time from TimeManager and adds the amount to
    /// Sum.
    /// </summary>
    public void Add(float amount)
    {
        if (Data == null)
            Data = new List<HistoryListItemSaveData>();

        Data.Add(new HistoryListItemSaveData(amount, TimeManager.Instance.GameTime));
        this.Sum += amount;
    }


}

public class SaveEditor : MonoBehaviour
{
    public SaveData Save;
    public string FileName;
    public TextAsset SaveData;

    /// <summary>
    /// Typed views of Save.Objects, filled by Load. SaveChanges rebuilds Save.Objects from exactly
    /// these arrays, so whatever is edited or removed here is what gets written.
    /// </summary>
    public StaffBuildingSerializableModel[] StaffBuildings;
    public AnimalsBuildingSerializableModel[] AnimalBuildings;
    public ApiaryBuildingSerializableModel[] ApiaryBuildings;
    public WarehouseBuildingSerializableModel[] WarehouseBuildings;
    public GarageBuildingSerializableModel[] GarageBuildings;
    public ProductionBuildingSerializableModel[] ProductionBuildings;
    public DecorationBuildingSerializableModel[] DecorationBuildings;
    public RoadSerializableModel[] Roads;
    public FieldSerializableModel[] Fields;
    /// <summary>
    /// Objects that are not a BuildingSerializableModel of any kind and so match none of the other
    /// arrays.
    /// </summary>
    public SerializableModel[] UnkownObjects;
    public TradeResourceSaveModal[] TradeResource;
    /// <summary>
    /// Building models whose runtime type matches none of the specific building arrays above.
    /// </summary>
    public BuildingSerializableModel[] OtherBuildings;



    public void Load()
    {
        byte[] dataByte;
        // An assigned TextAsset takes priority; the file at FileName is read only when SaveData is
        // null.
        if (SaveData != null)
            dataByte = SaveData.bytes;
        else
            dataByte = File.ReadAllBytes(FileName);


        using (Stream stream = new MemoryStream(dataByte))
        {

            // The result is cast to SaveData, so a stream whose root object is another type makes
            // the cast throw.
            Save = (SaveData)SavesManager.GetFormatter().Deserialize(stream);
        }

        if (Save != null)
        {
            bool isThereFieldToConvert = false;

            // Older field models store plants as objects. Each plant is reduced to its IsSown flag
            // in Plants2 and Plants is cleared, so a field with three plants yields a
            // three-element bool array.
            foreach (var item in Save.Objects)
            {
                if (item is FieldSerializableModel)
                {
                    FieldSerializableModel gm = item as FieldSerializableModel;
                    if (gm.Plants != null && gm.Plants.Any())
                    {
                        isThereFieldToConvert = true;
                        gm.Plants2 = gm.Plants.Select(item2 => item2.IsSown).ToArray();
                        gm.Plants = null;
                    }
                }
            }

            // Each non-null loan is replaced by a LoanSaveData whose listed installments are
            // counted as paid and whose schedule is emptied. For example, InstallmentPaid 2 with 3
            // listed installments becomes InstallmentPaid 5 with no installments.
            if (Save.Wallet.TakenLoans != null)
            {
                var loans = Save.Wallet.TakenLoans;
                for (int i = 0; i < loans.Count(); i++)
                {
                    if (loans[i] != null)
                    {
                        var newBill = new LoanSaveData();
                        newBill.Amount = loans[i].Amount;
                        newBill.Date = loans[i].Date;
                        newBill.InstallmentPaid = loans[i].InstallmentPaid;
                        newBill.InstallmentPaid += loans[i].Installments.Length;
                        newBill.Installments = new InstallmentSaveData[0];
                        loans[i] = newBill;
                    }
                }
                Save.Wallet.TakenLoans = loans;
            }



            // Models saved with the empty Guid get a new one, so no top-level object keeps the
            // default Id.
            foreach (var item in Save.Objects)
            {
                if (item.Id == default(Guid))
                    item.Id = Guid.NewGuid();
            }

            // The converted save is written to saves/new.savedata under the persistent data path,
            // and the folder is created if needed. FileMode.Create overwrites any earlier copy.
            // This write happens before the staff and machine Id fixes below, so those Ids are not
            // in the copy and reach disk only through SaveChanges.
            string copyDir = System.IO.Path.Combine(Application.persistentDataPath, "saves");
            Directory.CreateDirectory(copyDir);
            using (Stream stream = File.Open(System.IO.Path.Combine(copyDir, "new.savedata"), FileMode.Create))
            {

                SavesManager.GetFormatter().Serialize(stream, Save);
                stream.Close();
            }

            // Filtering uses is, so an object whose type derives from one of these models also
            // lands in that array.
            StaffBuildings = Save.Objects.Where(item => item is StaffBuildingSerializableModel).Cast<StaffBuildingSerializableModel>().ToArray();
            AnimalBuildings = Save.Objects.Where(item => item is AnimalsBuildingSerializableModel).Cast<AnimalsBuildingSerializableModel>().ToArray();
            ApiaryBuildings = Save.Objects.Where(item => item is ApiaryBuildingSerializableModel).Cast<ApiaryBuildingSerializableModel>().ToArray();
            WarehouseBuildings = Save.Objects.Where(item => item is WarehouseBuildingSerializableModel).Cast<WarehouseBuildingSerializableModel>().ToArray();
            GarageBuildings = Save.Objects.Where(item => item is GarageBuildingSerializableModel).Cast<GarageBuildingSerializableModel>().ToArray();
            ProductionBuildings = Save.Objects.Where(item => item is ProductionBuildingSerializableModel).Cast<ProductionBuildingSerializableModel>().ToArray();
            Roads = Save.Objects.Where(item => item is RoadSerializableModel).Cast<RoadSerializableModel>().ToArray();
            Fields = Save.Objects.Where(item => item is FieldSerializableModel).Cast<FieldSerializableModel>().ToArray();
            DecorationBuildings = Save.Objects.Where(item => item is DecorationBuildingSerializableModel).Cast<DecorationBuildingSerializableModel>().ToArray();
            // Staff members and non-null garage machines without an Id get a new Guid, as the
            // top-level objects did above.
            foreach (var building in StaffBuildings)
            {
                foreach (var st in building.Staff)
                {
                    if (st.Id == default(Guid))
                        st.Id = Guid.NewGuid();
                }
            }
            foreach (var building in GarageBuildings)
            {
                foreach (var mt in building.Machines)
                {
                    if (mt != null)
                    {
                        if (mt.Id == default(Guid))
                            mt.Id = Guid.NewGuid();
                    }

                }
            }
            // Except removes the models already placed in a typed array, leaving buildings of any
            // other subtype. Like any Except, it also drops repeated items under the elements'
            // equality.
            OtherBuildings = Save.Objects.Where(item => item is BuildingSerializableModel).Except(StaffBuildings).
                Except(AnimalBuildings).Except(WarehouseBuildings).Except(GarageBuildings).
                Except(Roads).Except(Fields).Except(ProductionBuildings).Except(DecorationBuildings).Except(ApiaryBuildings).Cast<BuildingSerializableModel>().ToArray();
            // Whatever remains after removing every typed array, OtherBuildings included, is kept
            // so that SaveChanges can write it back unchanged.
            UnkownObjects = Save.Objects.Except(StaffBuildings).Except(AnimalBuildings).Except(WarehouseBuildings).Except(GarageBuildings).
                Except(Roads).Except(Fields).Except(ProductionBuildings).Except(DecorationBuildings).Except(ApiaryBuildings).Except(OtherBuildings).ToArray();

        }
    }

    /// <summary>
    /// Rebuilds Save.Objects from the typed arrays in a fixed order, which need not match the
    /// loaded order. It then overwrites FileName, even when Load read from the TextAsset. Every
    /// array must first be filled by Load, because AddRange throws on a null array.
    /// </summary>
    public void SaveChanges()
    {
        List<SerializableModel> objects = new List<SerializableModel>();
        objects.AddRange(StaffBuildings);
        objects.AddRange(AnimalBuildings);
        objects.AddRange(GarageBuildings);
        objects.AddRange(WarehouseBuildings);
        objects.AddRange(ProductionBuildings);
        objects.AddRange(Roads);
        objects.AddRange(Fields);
        objects.AddRange(UnkownObjects);
        objects.AddRange(DecorationBuildings);
        objects.AddRange(ApiaryBuildings);
        objects.AddRange(OtherBuildings);
        this.Save.Objects = objects.ToArray();

        using (Stream stream = File.Open(FileName, FileMode.Create))
        {

            SavesManager.GetFormatter().Serialize(stream, this.Save);
            stream.Close();
        }

    }

}
public sealed class AllowInexactMatchSerializationBinder : System.Runtime.Serialization.SerializationBinder
{
    private static Dictionary<string, Type> typeBindings = new Dictionary<string, Type>();

    public override Type BindToType(string assemblyName, string typeName)
    {
        Type typeToDeserialize = null;


        return typeToDeserialize;
    }
}
