/*
 * Holds the game's shared state and asset catalogue as static members. Most properties load their
 * content on first read, from Unity's Resources folder or from asset bundles, and keep it in a
 * private field. PreloadAssetBundles must start the bundle requests before anything reads the
 * bundle-backed lists of resources, buildings, machines, animals or scenarios, since those getters
 * use the request's bundle directly. AllResources also adds grain crops described by .ini files
 * and PNG images in the mods folder, and the typed resource arrays are filtered views of that
 * list. The Add overloads replace entries by name, while ClearAllAssets and UnloadAssetBundles
 * drop the bundle-backed caches so they rebuild on the next read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using UnityEngine;
using Assets.Scripts.AI;
using Assets.Scripts.Loans;
using Assets.Scripts.Models;
using I2.Loc;
using System.IO;
using System.Globalization;
using System.Text;

public static class GameManager
{
    public static float WaitingBeforeStaffBreak = 3;

    private static Material _fieldBaseMaterial;
    private static List<Resource> _allResources;
    private static Dictionary<string, Resource> _allResourcesDictionary;
    private static AnimalAsResource[] _animalsAsResources;
    private static AnimalResource[] _animalResources;
    private static FertilizingResource[] _fertilizeResource;
    private static ChemicalResource[] _chemicalResource;
    private static FoliageResource[] _foliageResources;
    private static ProductionResource[] _productionResource;
    private static SeedResource[] _seedResources;
    private static OtherResource[] _otherResources;
    private static Staff _staff;
    private static StaffHead[] _staffHeadsMale;
    private static StaffHead[] _staffHeadsFemale;
    private static StaffMesh[] _staffMeshesMale;
    private static StaffMesh[] _staffMeshesFemale;
    private static Ability[] _staffAbilities;
    private static Tool[] _staffTools;
    private static Dictionary<string, Building> _buildings;
    private static Dictionary<string, Road> _roads;
    private static ConstructionMaterial[] _constructionMaterials;
    private static MachineType[] _machinesTypes;
    private static List<Machine> _machines;
    private static List<Scenerio> _scenerios;
    private static GameObject _hay;
    private static GameObject _hayPile;
    private static Bale _bale;
    private static GameObject[] _particleSystems;
    private static Animal[] _animals;
    private static ExternalBird _externalBird;
    private static ExternalAnimal[] _externalAnimals;
    private static Loan[] _loans;
    private static Mesh _grainMeshSimple;
    private static Mesh _grainMeshComplex;
    private static Sprite _moneyIcon;
    private static Sprite _trainingIcon;
    private static Sprite _fieldIcon;
    private static Sprite _staffIcon;
    private static Sprite _machineIcon;
    private static Sprite _vetIcon;
    private static Sprite _loveIcon;
    private static Sprite _contractIcon;
    private static Material _fieldMaterial;

    /// <summary>
    /// Built by the static constructor as a copy of the invariant culture's format with a space as
    /// group separator, so 1234567 formatted with "N0" gives "1 234 567".
    /// </summary>
    public static NumberFormatInfo NumberFormatter;

    /// <summary>
    /// Used by GetRandomRoadPosition as the fallback segment when the farm has no roads of its own.
    /// </summary>
    public static RoadFromTo MasterRoad;

    public static Color GoodColor = new Color(0.2666f, 101f / 255f, 35f / 255f);
    public static Color WrongColor = new Color(212f / 255f, 56f / 255f, 56f / 255f);

    public static bool IsCelsius = true;

    /// <summary>
    /// Runs once before the first use of any member. The mods path set here is read by AllResources
    /// for .ini files and textures. Running in the editor turns on free game mode, and
    /// TutorialFinished is true only when the stored PlayerPrefs value is above zero.
    /// </summary>
    static GameManager()
    {
        _modsPath = Application.streamingAssetsPath + "/mods/";
        NumberFormatter = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();

        NumberFormatter.NumberGroupSeparator = " ";

        if (Application.isEditor)
            IsFreeGameMode = true;

        // Initilize TutorialFinished
        TutorialFinished = false;
        if (PlayerPrefs.HasKey("TutorialFinished"))
            TutorialFinished = PlayerPrefs.GetInt("TutorialFinished") > 0;
    }

    public static bool IsFreeGameMode { get; set; }

    public static bool TrailerScene { get; set; }

    public static bool TutorialFinished { get; set; }

    private static System.Random _random;

    /// <summary>
    /// Created on first read and shared after that, so every caller draws from one sequence.
    /// </summary>
    public static System.Random Random
    {
        get { return _random ?? (_random = new System.Random()); }
    }


    /// <summary>
    /// Unloads the bundles first, then forgets the resource, machine and building caches so their
    /// getters load again. Animals, scenarios and the caches filled from the Resources folder are
    /// kept.
    /// </summary>
    public static void ClearAllAssets()
    {
        UnloadAssetBundles();
        
        if (_allResources != null)
            _allResources = null;

        if (_allResourcesDictionary != null)
            _allResourcesDictionary = null;

        if (_seedResources != null)
            _seedResources = null;

        if (_foliageResources != null)
            _foliageResources = null;

        if (_productionResource != null)
            _productionResource = null;

        if (_animalsAsResources != null)
            _animalsAsResources = null;

        if (_animalResources != null)
            _animalResources = null;

        if (_chemicalResource != null)
            _chemicalResource = null;

        if (_fertilizeResource != null)
            _fertilizeResource = null;

        if (_otherResources != null)
            _otherResources = null;

        if (_machines != null)
            _machines = null;

        if (_buildings != null)                
            _buildings = null;
    }

    /// <summary>
    /// On the first read this copies the Resources list from the AssetBundleDevLoader component on
    /// the first GameObject in the resources bundle, so _resourcesRequest must already be set by
    /// PreloadAssetBundles. The result is cached until ClearAllAssets runs, and Add(Resource)
    /// changes it in place.
    /// </summary>
    public static List<Resource> AllResources
    {
        get
        {
            if (_allResources == null)
            {
                var v1 = new List<Resource>();
                v1 = _resourcesRequest.assetBundle.LoadAllAssets<GameObject>().First().GetComponent<AssetBundleDevLoader>().Resources.ToList();

                // Directory.GetFiles throws if the mods folder does not exist. Each .ini file
                // without a "Resource" section is skipped.
                string[] iniFiles = Directory.GetFiles(_modsPath, "*.ini");
                foreach (string ini in iniFiles)
                {
                    INIParser parser = new INIParser();
                    parser.Open(ini);
                    if (!parser.IsSectionExists("Resource"))
                        continue;

                    string resName = parser.ReadValue("Resource", "Name", "Grain");

                    Resource res = null;

                    // Only files that have a "Grain" section create a resource. Any other file
                    // leaves res null and adds nothing to the list.
                    if (parser.IsSectionExists("Grain"))
                    {
                        SeedResource resP = new SeedResource();

                        resP.Plant = new Plant();
                        resP.Plant.DensityX = parser.ReadValue("Plant", "DensityX", 1.0f);
                        resP.Plant.DensityY = parser.ReadValue("Plant", "DensityY", 1.0f);
                        resP.Plant.BaseScaleX = parser.ReadValue("Plant", "ScaleX", 1.0f);
                        resP.Plant.BaseScaleY = parser.ReadValue("Plant", "ScaleY", 1.0f);
                        resP.Plant.BaseScaleZ = parser.ReadValue("Plant", "ScaleZ", 1.0f);
                        resP.Plant.Rotate = parser.ReadValue("Plant", "Rotate", 90.0f);
                        resP.Plant.Padding = parser.ReadValue("Plant", "Padding", 1.0f);
                        resP.Plant.PosVariation = parser.ReadValue("Plant", "Variation", 0.02f);
                        resP.Plant.MeshGroupSize = parser.ReadValue("Plant", "GroupSize", 10);
                        resP.Plant.GrowEfficiency = parser.ReadValue("Plant", "GrowEfficiency", 0.1f);
                        resP.Plant.GrowingTime = parser.ReadValue("Plant", "GrowingTime", 1);
                        resP.Plant.Type = PlantType.Grain;

                        resP.Plant.Material = new Material(Shader.Find("Welsalia/Growing Grain with Wind (Instanced)"));
                        Texture2D tDayMain = new Texture2D(4, 4);
                        // The texture files are found by the resource name plus a suffix. With
                        // Name=Wheat, for example, the code reads Wheat_main.png, Wheat_young.png,
                        // Wheat_harvest.png and Wheat_overriped.png from the mods folder. The 4x4
                        // size is replaced by the image's own size when LoadImage runs.
                        tDayMain.LoadImage(File.ReadAllBytes(_modsPath + resName + "_main.png"));
                        resP.Plant.Material.SetTexture("_MainTex", tDayMain);

                        Texture2D tYoung = new Texture2D(4, 4);
                        tYoung.LoadImage(File.ReadAllBytes(_modsPath + resName + "_young.png"));
                        resP.Plant.Material.SetTexture("_YoungTex", tYoung);

                        Texture2D tHarvest = new Texture2D(4, 4);
                        tHarvest.LoadImage(File.ReadAllBytes(_modsPath + resName + "_harvest.png"));
                        resP.Plant.Material.SetTexture("_HarvestTex", tHarvest);

                        Texture2D tOverriped = new Texture2D(4, 4);
                        tOverriped.LoadImage(File.ReadAllBytes(_modsPath + resName + "_overriped.png"));
                        resP.Plant.Material.SetTexture("_OverripingTex", tOverriped);

                        res = resP;
                    }

                    if (res != null)
                    {
                        res.DisplayName = resName;
                        res.InitialBasePrice = parser.ReadValue("Market", "InitBasePrice", 1.0f);
                        res.MaxPercentageDailyPriceGrowth = parser.ReadValue("Market", "MaxDailyGrow", 1.0f);
                        res.MaxPercentageDailyPriceDrop = parser.ReadValue("Market", "MaxDailyDrop", 1.0f);
                        // The Storage value is parsed without regard to case as a ResourceType,
                        // and Enum.Parse throws if it names no member.
                        res.StorageType = (ResourceType) Enum.Parse(typeof(ResourceType), parser.ReadValue("Resource", "Storage", "Seeds"), true);

                        Texture2D tIcon = new Texture2D(4, 4, TextureFormat.ARGB32, false);
                        tIcon.LoadImage(File.ReadAllBytes(_modsPath + resName + "_icon.png"));
                        // The sprite covers the whole icon texture, and its pivot is at the
                        // bottom-left corner.
                        res.Sprite = Sprite.Create(tIcon, new Rect(0f, 0f, tIcon.width, tIcon.height), Vector2.zero);
                        v1.Add(res);
                    }
                }

                _allResources = v1;
            }
            
            return _allResources;
        }
    }

    public static Dictionary<string,Resource> AllResourcesDictionary
    {
        // Keyed by DisplayName, so ToDictionary throws if two resources share a name.
        // Add(Resource) resets this cache to null so it is rebuilt from the updated list.
        get { return _allResourcesDictionary ?? (_allResourcesDictionary = AllResources.ToDictionary(item => item.DisplayName, item => item)); }
    }

    /// <summary>
    /// Builds the mesh once from the "GrainPlant/Model" prefab, copying its vertices, UVs and
    /// triangles. Every normal points up, and the normal array has one entry per source normal, or
    /// one per vertex when the source has none. Every vertex colour is white.
    /// </summary>
    public static Mesh GrainMeshComplex
    {
        get
        {
            if (_grainMeshComplex == null)
            {
                var loadedMesh = Resources.Load<MeshFilter>("GrainPlant/Model");
                _grainMeshComplex = UnityEngine.Object.Instantiate(loadedMesh.sharedMesh);
                _grainMeshComplex = new Mesh();
                _grainMeshComplex.vertices = loadedMesh.sharedMesh.vertices;
                _grainMeshComplex.uv = loadedMesh.sharedMesh.uv;
                _grainMeshComplex.triangles = loadedMesh.sharedMesh.triangles;
                Vector3[] normals = new Vector3[loadedMesh.sharedMesh.normals.Length > 0 ? loadedMesh.sharedMesh.normals.Length : loadedMesh.sharedMesh.vertexCount];
                for (int i = 0; i < normals.Length; i++)
                    normals[i] = Vector3.up;
                _grainMeshComplex.normals = normals;

                Color[] color = new Color[_grainMeshComplex.vertices.Length];
                for (int i = 0; i < _grainMeshComplex.vertices.Length; i++)
                    color[i] = Color.white;
                _grainMeshComplex.colors = color;
            }
            return _grainMeshComplex;
        }
    }

    public static Mesh GrainMeshSimple
    {
        // Returns the same cached mesh object as GrainMeshComplex.
        get { return GrainMeshComplex; }
    }

    public static Sprite MoneyIcon
    {
        get { return _moneyIcon ?? (_moneyIcon = Resources.Load<Sprite>("moneybig")); }
    }

    public static Sprite FieldIcon
    {
        get { return _fieldIcon ?? (_fieldIcon = Resources.Load<Sprite>("field_icon")); }
    }

    public static Sprite TrainingIcon
    {
        get { return _trainingIcon ?? (_trainingIcon = Resources.Load<Sprite>("upgrade_staff")); }
    }

    public static Sprite StaffIcon
    {
        get { return _staffIcon ?? (_staffIcon = Resources.Load<Sprite>("for_people_filter_iocn")); }
    }

    public static Sprite MachineIcon
    {
        get { return _machineIcon ?? (_machineIcon = Resources.Load<Sprite>("machines_market_icon")); }
    }

    public static Sprite VetIcon
    {
        get { return _vetIcon ?? (_vetIcon = Resources.Load<Sprite>("sick_icon")); }
    }

    public static Sprite LoveIcon
    {
        get { return _loveIcon ?? (_loveIcon = Resources.Load<Sprite>("love_icon")); }
    }

    public static Sprite ContractIcon
    {
        get { return _contractIcon ?? (_contractIcon = Resources.Load<Sprite>("contractIcon")); }
    }

    /// <summary>
    /// This and the other typed arrays below filter AllResources by runtime type on first read.
    /// They stay cached until ClearAllAssets or Add(Resource) sets them back to null.
    /// </summary>
    public static SeedResource[] SeedResources
    {
        get
        {
            return _seedResources ?? (_seedResources = (from item in AllResources where item is SeedResource select (SeedResource)item).ToArray());
        }
    }

    public static FoliageResource[] FoliageResources
    {
        get
        {
            return _foliageResources ?? (_foliageResources = (from item in AllResources where item is FoliageResource select (FoliageResource)item).ToArray());
        }
    }

    public static ProductionResource[] ProductionResources
    {
        get
        {
            return _productionResource ?? (_productionResource = (from item in AllResources where item is ProductionResource select (ProductionResource)item).ToArray());
        }
    }

    public static AnimalAsResource[] AnimalsAsResources
    {
        get
        {
            return _animalsAsResources ?? (_animalsAsResources = (from item in AllResources where item is AnimalAsResource select (AnimalAsResource)item).ToArray());
        }
    }

    public static AnimalResource[] AnimalResources
    {
        get
        {
            return _animalResources ?? (_animalResources = (from item in AllResources where item is AnimalResource select (AnimalResource)item).ToArray());
        }
    }

    public static ChemicalResource[] ChemicalResources
    {
        get
        {
            return _chemicalResource ?? (_chemicalResource = (from item in AllResources where item is ChemicalResource select (ChemicalResource)item).ToArray());
        }
    }

    public static FertilizingResource[] FertilizingResources
    {
        get
        {
            return _fertilizeResource ?? (_fertilizeResource = (from item in AllResources where item is FertilizingResource select (FertilizingResource)item).ToArray());
        }
    }

    public static OtherResource[] OtherResources
    {
        get
        {
            return _otherResources ?? (_otherResources = (from item in AllResources where item is OtherResource select (OtherResource)item).ToArray());
        }
    }

    public static GameObject[] AvailableParticleSystems
    {
        get
        {
            if (_particleSystems == null)
                _particleSystems = Resources.LoadAll<GameObject>("Particles");
            return _particleSystems;
        }
    }

    public static ConstructionMaterial[] ConstructionMaterials
    {
        get
        {
            if (_constructionMaterials == null)
                _constructionMaterials = Resources.LoadAll<ConstructionMaterial>("ConstructionMaterials");
            return _constructionMaterials;
        }
    }

    public static Ability[] StaffAbilities
    {
        get { return _staffAbilities ?? (_staffAbilities = Resources.LoadAll<Ability>("Staff/Abilities").ToArray()); }
    }

    private static string _modsPath;
    private static bool _areAssetBundlesPreloaded;
    private static AssetBundleCreateRequest _buildingsRequest;
    private static AssetBundleCreateRequest _machinesRequest;
    private static AssetBundleCreateRequest _resourcesRequest;
    private static AssetBundleCreateRequest _animalsRequest;
    /// <summary>
    /// Public, unlike the other requests. Scenerios checks it for null before use.
    /// </summary>
    public static AssetBundleCreateRequest _sceneriosRequest;

    private static TerrainGrid _terrain;

    /// <summary>
    /// Becomes true once all five requests exist and report isDone, and then stays true without
    /// checking again. The setter can force the flag either way.
    /// </summary>
    public static bool AreAssetBundlesPreloaded
    {
        get
        {
            if (_areAssetBundlesPreloaded)
                return true;
            if (_buildingsRequest != null && _machinesRequest != null && _resourcesRequest != null && _animalsRequest != null && _sceneriosRequest != null && _buildingsRequest.isDone && _machinesRequest.isDone && _resourcesRequest.isDone && _animalsRequest.isDone && _sceneriosRequest.isDone)
                _areAssetBundlesPreloaded = true;

            return _areAssetBundlesPreloaded;
        }
        set { _areAssetBundlesPreloaded = value; }
    }


    /// <summary>
    /// Chooses the full bundles when buildings.full exists in StreamingAssets and the demo bundles
    /// otherwise, and starts all five loads asynchronously without waiting. It does nothing once
    /// AreAssetBundlesPreloaded is true, so after UnloadAssetBundles the flag must be cleared
    /// through its setter before the bundles can load again.
    /// </summary>
    public static void PreloadAssetBundles()
    {
        if (!AreAssetBundlesPreloaded)
        {
            if (File.Exists(Path.Combine(Application.streamingAssetsPath, "buildings.full")))
            {
                _buildingsRequest = AssetBundle.LoadFromFileAsync(Path.Combine(Application.streamingAssetsPath, "buildings.full"));
                _machinesRequest = AssetBundle.LoadFromFileAsync(Path.Combine(Application.streamingAssetsPath, "machines.full"));
                _resourcesRequest = AssetBundle.LoadFromFileAsync(Path.Combine(Application.streamingAssetsPath, "resources.full"));
                _animalsRequest = AssetBundle.LoadFromFileAsync(Path.Combine(Application.streamingAssetsPath, "animals.full"));
                _sceneriosRequest  = AssetBundle.LoadFromFileAsync(Path.Combine(Application.streamingAssetsPath, "scenarios.full"));
            }
            else
            {
                _buildingsRequest = AssetBundle.LoadFromFileAsync(Path.Combine(Application.streamingAssetsPath, "buildings.demo"));
                _machinesRequest = AssetBundle.LoadFromFileAsync(Path.Combine(Application.streamingAssetsPath, "machines.demo"));
                _resourcesRequest = AssetBundle.LoadFromFileAsync(Path.Combine(Application.streamingAssetsPath, "resources.demo"));
                _animalsRequest = AssetBundle.LoadFromFileAsync(Path.Combine(Application.streamingAssetsPath, "animals.demo"));
                _sceneriosRequest = AssetBundle.LoadFromFileAsync(Path.Combine(Application.streamingAssetsPath, "scenarios.demo"));
            }
        }
    }

    /// <summary>
    /// Reading the property forces its lazy load, and the value itself is discarded. The three
    /// methods below work the same way.
    /// </summary>
    public static void PreloadResources()
    {
        var v = AllResources;
    }

    public static void PreloadBuildings()
    {
        var v = Buildings;
    }

    public static void PreloadMachines()
    {
        var v = Machines;
    }

    public static void PreloadAnimals()
    {
        var v = Animals;
    }

    /// <summary>
    /// Keyed by building Name, so duplicate names make ToDictionary throw. After the first load,
    /// the open menu window, if one exists, is told to adjust for the demo.
    /// </summary>
    public static Dictionary<string, Building> BuildingsDictionary
    {
        get
        {
            if (_buildings == null)
            {
                var v1 = new List<Building>();
                v1 = _buildingsRequest.assetBundle.LoadAllAssets<GameObject>().First().GetComponent<AssetBundleDevLoader>().Buildings.ToList();

                _buildings = v1.ToDictionary(item => item.Name, item => item);

                if (MenuWindow.Instance != null)
                    MenuWindow.Instance.SetForDemo();
            }
            return _buildings;
        }
    }

    /// <summary>
    /// A live view of the dictionary's values, so buildings changed by Add(Building) show up
    /// without reloading.
    /// </summary>
    public static Dictionary<string, Building>.ValueCollection Buildings
    {
        get { return BuildingsDictionary.Values; }
    }

    /// <summary>
    /// Keyed by each road's ResourcesPath, which is the string GetRoad expects.
    /// </summary>
    public static Dictionary<string,Road> Roads
    {
        get { return _roads ?? (_roads = Resources.LoadAll<Road>("Roads").ToDictionary(item => item.ResourcesPath, item => item)); }
    }

    public static MachineType[] MachinesTypes
    {
        get { return _machinesTypes ?? (_machinesTypes = Resources.LoadAll<MachineType>("Machines")); }
    }

    public static List<Machine> Machines
    {
        get
        {
            if (_machines == null)
            {
                var v1 = new List<Machine>();
                v1 = _machinesRequest.assetBundle.LoadAllAssets<GameObject>().First().GetComponent<AssetBundleDevLoader>().Machines.ToList();

                _machines = v1;
            }
            return _machines;
        }
    }

    /// <summary>
    /// Returns null while the scenarios request has not been started, and stays uncached until it
    /// has, so a later read can still load the list.
    /// </summary>
    public static List<Scenerio> Scenerios
    {
        get
        {
            if (_scenerios == null)
            {
                if (_sceneriosRequest != null)
                {
                    var v1 = new List<Scenerio>();
                    v1 = _sceneriosRequest.assetBundle.LoadAllAssets<GameObject>().First().GetComponent<AssetBundleDevLoader>().Scenarios.ToList();
                    _scenerios = v1;
                }
            }
            return _scenerios;
        }
    }

    public static Staff Staff
    {
        get { return _staff ?? (_staff = Resources.Load<Staff>("Staff/Staff")); }
    }

    public static StaffHead[] StaffHeadsMale
    {
        get { return _staffHeadsMale ?? (_staffHeadsMale = Resources.LoadAll<StaffHead>("Staff/HeadsMale")); }
    }

    public static StaffHead[] StaffHeadsFemale
    {
        get { return _staffHeadsFemale ?? (_staffHeadsFemale = Resources.LoadAll<StaffHead>("Staff/HeadsFemale")); }
    }

    /// <summary>
    /// Builds a new array on every call. Union also drops any head that appears in both lists.
    /// </summary>
    public static StaffHead[] StaffHeads
    {
        get { return StaffHeadsMale.Union(StaffHeadsFemale).ToArray(); }
    }

    public static StaffMesh[] StaffMeshesMale
    {
        get { return _staffMeshesMale ?? (_staffMeshesMale = Resources.LoadAll<StaffMesh>("Staff/MeshesMale")); }
    }

    public static StaffMesh[] StaffMeshesFemale
    {
        get { return _staffMeshesFemale ?? (_staffMeshesFemale = Resources.LoadAll<StaffMesh>("Staff/MeshesFemale")); }
    }

    public static Tool[] Tools
    {
        get { return _staffTools ?? (_staffTools = Resources.LoadAll<Tool>("Staff/Tools")); }
    }

    public static GameObject Hay
    {
        get { return _hay ?? (_hay = Resources.Load("Hay") as GameObject); }
    }

    public static GameObject HayPile
    {
        get { return _hayPile ?? (_hayPile = Resources.Load("HayPile") as GameObject); }
    }

    public static Bale Bale
    {
        get { return _bale ?? (_bale = Resources.Load<Bale>("Bale")); }
    }

    public static Animal[] Animals
    {
        get
        {
            if (_animals == null)
            {
                var v1 = new List<Animal>();
                v1.AddRange(_animalsRequest.assetBundle.LoadAllAssets<GameObject>().First().GetComponent<AssetBundleDevLoader>().Animals.ToList());
                
                _animals = v1.ToArray();
            }

            return _animals;
        }
    }

    public static ExternalBird ExternalBird
    {
        get { return _externalBird ?? (_externalBird = Resources.Load<ExternalBird>("Animals/ExternalBird")); }
    }

    public static ExternalAnimal[] ExternalAnimals
    {
        get { return _externalAnimals ?? (_externalAnimals = Resources.LoadAll<ExternalAnimal>("Animals/External")); }
    }

    public static Loan[] Loans
    {
        get { return _loans ?? (_loans = Resources.LoadAll<Loan>("Loans")); }
    }

    public static Wallet Wallet
    {
        get { return Wallet.Instance; }
    }

    public static UiLogic UIModelView { get; set; }
    public static UnityThreadAdapter ThreadAdapter { get; private set; }

    private static GameObject _userObjectsRoot;

    /// <summary>
    /// GameObject.Find runs again whenever the cached object is null or destroyed, because Unity
    /// objects compare equal to null once destroyed. It returns null if no object has that name.
    /// </summary>
    public static GameObject UserObjectsRoot
    {
        get
        {
            if (_userObjectsRoot == null)
                _userObjectsRoot = GameObject.Find("UserObjectesRoot");

            return _userObjectsRoot;
        }
    }

    /// <summary>
    /// Initializes four singletons in a fixed order. The thread adapter is attached to the
    /// UiManager's GameObject only once, so later calls do not add a second component.
    /// </summary>
    public static void InitializeManagers()
    {
        UnitySingleton<EventSystemManager>.Initialize();
        UnitySingleton<AudioManager>.Initialize();
        UnitySingleton<ResourcesManager>.Initialize();
        UnitySingleton<UiManager>.Initialize();
        if (ThreadAdapter == null) ThreadAdapter = UnitySingleton<UiManager>.Instance.gameObject.AddComponent<UnityThreadAdapter>();
    }

    /// <summary>
    /// A null texture leaves the current cursor unchanged.
    /// </summary>
    public static void InitiateCursor(Texture2D cursor, Vector2 clickSpot)
    {
        if (cursor != null)
            Cursor.SetCursor(cursor, clickSpot, CursorMode.Auto);
    }

    private static CameraController _cameraController;

    public static CameraController CameraController
    {
        get
        {
            if (_cameraController == null)
                _cameraController = UnityEngine.Object.FindObjectOfType<CameraController>();

            return _cameraController;
        }
    }

    // Returns the area of the bounds as a formatted string in ares or hectares.
    public static string AreaFormatted(Bounds b)
    {
        // Bounds sizes are in metres, so dividing by 100 gives ares. For example, 50 x 30 m gives
        // 15, shown as "15 a", while 200 x 100 m gives 200 ares, which is divided again to show
        // "2.00 ha".
        float size = b.size.x * b.size.z / 100;

        if (size < 100)
            return string.Format("{0:0} a", size);

        return string.Format("{0:0.00} ha", size / 100);
    }

    public static string SizeFormatted(Bounds b)
    {
        return string.Format("{0}x{1} m", b.size.x, b.size.z);
    }

    public static string CropFormatted(float amount)
    {
        return string.Format("{0} l", amount);
    }

    private static Dictionary<string, Sprite> _tooltipTextures;

    /// <summary>
    /// Loads each sprite from "HUD/Tooltips/" on first request and reuses it after that. A name
    /// with no asset is cached as null, so later calls for it also return null.
    /// </summary>
    public static Sprite GetTooltipTexture(string name)
    {
        if (_tooltipTextures == null)
            _tooltipTextures = new Dictionary<string, Sprite>();

        if (!_tooltipTextures.ContainsKey(name))
            _tooltipTextures.Add(name, Resources.Load<Sprite>("HUD/Tooltips/" + name));

        return _tooltipTextures[name];
    }

    private static Dictionary<string, Sprite> _fieldWorkSprites;

    /// <summary>
    /// Works like GetTooltipTexture, but with its own cache and the "HUD/FieldWorkIcons/" folder.
    /// </summary>
    public static Sprite GetStaffWorkingFieldIcon(string name)
    {
        if (_fieldWorkSprites == null)
            _fieldWorkSprites = new Dictionary<string, Sprite>();

        if (!_fieldWorkSprites.ContainsKey(name))
            _fieldWorkSprites.Add(name, Resources.Load<Sprite>("HUD/FieldWorkIcons/" + name));

        return _fieldWorkSprites[name];
    }

    /// <summary>
    /// Returns null for a null prefab. Otherwise the copy is parented under UserObjectsRoot and
    /// placed with a default fall height of 0.1, which is smaller than Place's own default.
    /// </summary>
    public static T Spawn<T>(T prefab, Vector3 position, Vector3? forward = null, float fallHeight = 0.1f) where T : MonoBehaviour
    {
        if (prefab == null) return null;

        var spawned = UnityEngine.Object.Instantiate(prefab);

        spawned.transform.SetParent(GameManager.UserObjectsRoot.transform);

        Place(spawned, position, forward, fallHeight);

        return spawned;
    }

    /// <summary>
    /// Sets the object on the sampled terrain height and faces it along forward, or along world
    /// forward when none is given. A Rigidbody is made non-kinematic with its velocity cleared
    /// during the move, then given back its previous kinematic setting.
    /// </summary>
    public static void Place<T>(T gameObject, Vector3 position, Vector3? forward = null, float fallHeight = 0.3f) where T:MonoBehaviour
    {
        var rigidbody = gameObject.GetComponent<Rigidbody>();
        var iskinematic = false;

        if (rigidbody != null)
        {
            iskinematic = rigidbody.isKinematic;
            rigidbody.isKinematic = false;
            rigidbody.velocity = Vector3.zero;
        }

        // Example outside the trailer scene: terrain height 5 and fallHeight 0.3 give 5.3 here,
        // and the later step raises this to 5.6. If the sum here is 0 or less, y becomes 0 and
        // ends at fallHeight. In the trailer scene there is no clamp, and 2 is subtracted instead.
        position.y = TerrainGenerator.SampleHeight(position) + fallHeight;
        if (position.y <= 0 && !GameManager.TrailerScene)
            position.y = 0;

        if (GameManager.TrailerScene)
            position.y -= 2;

        position.y += fallHeight;

        gameObject.transform.position = position;

        if (!forward.HasValue)
            forward = Vector3.forward;

        gameObject.transform.forward = forward.Value;

        if (rigidbody)
            rigidbody.isKinematic = iskinematic;
    }

    /// <summary>
    /// Returns null for an unknown name instead of throwing.
    /// </summary>
    public static Resource GetResource(string name)
    {
        if (AllResourcesDictionary.ContainsKey(name))
            return AllResourcesDictionary[name];

        return null;
    }

    /// <summary>
    /// The string "none" means no tool. Each tool's tag is lowercased, but the argument is not, so
    /// only a lowercase tag can match. The first match is returned, or null if there is none.
    /// </summary>
    public static Tool GetToolByTag(string tag)
    {
        if (tag == "none")
            return null;

        return Tools.FirstOrDefault(t => t.Tag.ToLower().Equals(tag));
    }

    /// <summary>
    /// Returns the first material of the requested type, or null when none is loaded.
    /// </summary>
    public static ConstructionMaterial GetConstructionMaterial(ConstructionMaterialType type)
    {
        foreach (var material in ConstructionMaterials)
            if (material.Material == type)
                return material;
        return null;
    }

    /// <summary>
    /// Uses the _buildings field directly, so BuildingsDictionary must have been read first. A
    /// building with the same Name replaces the stored one, and otherwise the new one is added. The
    /// keys are copied to a list because assigning through the indexer while enumerating the
    /// dictionary's own Keys collection would invalidate the enumerator.
    /// </summary>
    public static void Add(Building b)
    {
        bool bFound = false;
        List<string> allKeys;
        allKeys = _buildings.Keys.ToList();
        foreach (var key in allKeys)
        {
            if (_buildings[key].Name == b.Name)
            {
                _buildings[key] = b;
                bFound = true;
            }
        }
        if(!bFound)
            _buildings.Add(b.Name, b);

    }

    /// <summary>
    /// Needs AllResources to have been read first, since it uses _allResources directly. Only the
    /// first resource with the same DisplayName is removed before the new one is added. Every
    /// derived cache is then cleared so the dictionary and typed arrays include the change on their
    /// next read.
    /// </summary>
    public static void Add(Resource r)
    {
        for (int i = 0; i < _allResources.Count; i++)
            if (_allResources[i].DisplayName == r.DisplayName)
            {
                _allResources.RemoveAt(i);
                break;
            }
        _allResources.Add(r);
        _allResourcesDictionary = null;
        _animalsAsResources = null;
        _animalResources = null;
        _fertilizeResource = null;
        _chemicalResource = null;
        _foliageResources = null;
        _productionResource = null;
        _seedResources = null;
        _otherResources = null;         
    }

    /// <summary>
    /// Goes through the Machines getter, which loads the list if needed, and replaces only the
    /// first machine with the same Name.
    /// </summary>
    public static void Add(Machine m)
    {
        for (int i = 0; i < Machines.Count; i++)
            if (Machines[i].Name == m.Name)
            {
                Machines.RemoveAt(i);
                break;
            }
        Machines.Add(m);
    }

    public static Material FieldBaseMaterial
    {
        get
        {
            if (_fieldBaseMaterial == null)
                _fieldBaseMaterial = Resources.Load<Material>("Materials/Field");

            return _fieldBaseMaterial;
        }
    }

    public static TutorialCampaign ShowTutorial(
            TutorialPartId tutorialPartId,
            Modal modal = null,
            bool isWelcomeTutorial = false,
            bool bFast = false)
    {
        return TutorialCampaign.Show(tutorialPartId, modal, isWelcomeTutorial, bFast);      
    }

    /// <summary>
    /// Chinese and Korean text is returned unchanged. Otherwise each &lt;b&gt;...&lt;/b&gt; pair is
    /// taken out, and every character between the tags is replaced by the one whose code is 1280
    /// higher. For example, "a&lt;b&gt;xy&lt;/b&gt;" gives nStart 1 and nEnd 6, removes 9
    /// characters (6 - 1 + 4) and inserts the two shifted characters after "a".
    /// </summary>
    public static string GetTextWithBolds(string text)
    {
        int nStart = -1;
        if (LocalizationManager.CurrentLanguageCode == "zh-CN" || LocalizationManager.CurrentLanguageCode == "ko")
            return text;
        while ((nStart = text.IndexOf("<b>")) >= 0)
        {
            int nEnd = text.IndexOf("</b>");
            StringBuilder bold = new StringBuilder();
            for (int i = nStart + 3; i < nEnd; ++i)
            {
                bold.Append((char)(text[i] + 1280));
            }
            text = text.Remove(nStart, nEnd - nStart + 4);
            text = text.Insert(nStart, bold.ToString());
        }
        return text;
    }

    /// <summary>
    /// Includes inactive children, so scroll views that are hidden now also get the higher
    /// sensitivity.
    /// </summary>
    public static void EnhanceScrollRect(GameObject go)
    {
        var rects = go.GetComponentsInChildren<UnityEngine.UI.ScrollRect>(true);
        foreach (var r in rects)
        {
            r.scrollSensitivity = 40;
        }
    }

    /// <summary>
    /// Only for Chinese and Korean, and including inactive children, it sets 13 as the smallest
    /// size that best-fit text may shrink to.
    /// </summary>
    public static void FixChinesTextUI(GameObject go)
    {
        if (LocalizationManager.CurrentLanguageCode == "zh-CN" || LocalizationManager.CurrentLanguageCode == "ko")
        {
            var texts = go.GetComponentsInChildren<UnityEngine.UI.Text>(true);
            foreach (var t in texts)
            {
                t.resizeTextMinSize = 13;
            }
        }
    }

    
    public static Building GetBuilding(string name)
    {
        if (BuildingsDictionary.ContainsKey(name))
            return BuildingsDictionary[name];

        return null;
    }

    // A random point on the farm's roads, or on the master road while none is built (TraderCall's arrival).
    public static void GetRandomRoadPosition(out Vector3 position)
    {
        var roads = RoadsManager.Instance != null ? RoadsManager.Instance.Roads : null;
        if (roads != null && roads.Count > 0)
        {
            var road = roads[UnityEngine.Random.Range(0, roads.Count)];
            position = Vector3.Lerp(road.From, road.To, UnityEngine.Random.value);
        }
        else
        {
            position = MasterRoad != null ? Vector3.Lerp(MasterRoad.From, MasterRoad.To, UnityEngine.Random.value) : Vector3.zero;
        }
    }

    public static Road GetRoad(string path)
    {
        if (Roads.ContainsKey(path))
            return Roads[path];

        return null;
    }

    /// <summary>
    /// Unload(false) frees each bundle but keeps the objects already loaded from it, so cached
    /// lists that are still held stay usable. Requests that are null or have no bundle are skipped.
    /// Mod assets are then unloaded through the mods manager when one exists.
    /// </summary>
    public static void UnloadAssetBundles()
    {
        if (_resourcesRequest != null && _resourcesRequest.assetBundle != null)
        {
            _resourcesRequest.assetBundle.Unload(false);
            _resourcesRequest = null;
        }
        if (_machinesRequest != null && _machinesRequest.assetBundle != null)
        {
            _machinesRequest.assetBundle.Unload(false);
            _machinesRequest = null;
        }
        if (_animalsRequest != null && _animalsRequest.assetBundle != null)
        {
            _animalsRequest.assetBundle.Unload(false);
            _animalsRequest = null;
        }
        if (_buildingsRequest != null && _buildingsRequest.assetBundle != null)
        {
            _buildingsRequest.assetBundle.Unload(false);
            _buildingsRequest = null;
        }
        if (_sceneriosRequest != null && _sceneriosRequest.assetBundle != null)
        {
            _sceneriosRequest.assetBundle.Unload(false);
            _sceneriosRequest = null;
        }
        if (UnitySingleton<ModsManager>.Instance != null)
        {
            UnitySingleton<ModsManager>.Instance.UnloadAssets();
        }
    }

    /// <summary>
    /// Adds a dollar sign to iBuildingRenovationPrice, so a price of 1234 gives "123$".
    /// </summary>
    public static string sBuildingRenovationPrice(Building building)
    {
        return iBuildingRenovationPrice(building) + "$";
    }

    /// <summary>
    /// A tenth of the building's price rounded to the nearest whole number, so 1234 gives 123.4 and
    /// then 123.
    /// </summary>
    public static int iBuildingRenovationPrice(Building building)
    {
        return Mathf.RoundToInt(building.GetPrice / 10f);
    }
}
