/*
 * Base component for every placeable farm building. It links entrances to road connectors, sorts
 * child meshes into numbered construction stages, and handles construction, renovation, upgrades,
 * demolition and save/load. Awake builds the entrances, the road connectors, a unique Id and the
 * stage table. Start then flattens the terrain and chooses between three paths, based on the
 * BuildImmediate flags and any model stored by LoadModel: show the building at once, resume or
 * await a timed build, or resume renovation. Every path ends in BuildCompleted, which registers
 * the building with LogisticManager, numbers it among same-named buildings, removes construction
 * props and starts a background check for a vehicle route from the master road. LoadModel must run
 * before Start for saved progress, renovation state and upgrades to be used.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using Pathfinding;
using System.Linq;
using Assets.Scripts.Contracts;
using Assets.Scripts.Foliage;
using I2.Loc;
using Assets.Scripts.Selectors;
using System.Text.RegularExpressions;
using Debug = UnityEngine.Debug;

/// <summary>
/// The required BoxCollider becomes MainCollider. Its size sets the audio range, the fence layout,
/// the terrain flattening area, tree clearing and the dust radius. MakeFromMod adds subclasses of
/// this component at runtime.
/// </summary>
[RequireComponent(typeof(BoxCollider))]
[AddComponentMenu("Farm Manager/Building")]
public class Building : MonoBehaviour, Call.Listener, IModelSelectable, ISavable
{
    public bool VisibleInBuildMenu = true;
    /// <summary>
    /// Global switch: when set, every building's Start calls BuildImmediately instead of running
    /// timed construction, just as the per-instance BuildImmediate flag does.
    /// </summary>
    public static bool BuildImmediateStatic;
    public bool BuildImmediate;

    public bool AllowMainColliderSelection = true;
    public bool HideStaffMesh = true;

    /// <summary>
    /// Volume factor given to the AudioManager once construction ends, and used for the SoundFX
    /// loop. While construction runs, the source is registered at 1.5 instead.
    /// </summary>
    public float AudioMultiplyFactor = 1f;
    protected List<GameObject> Portals;

    /// <summary>
    /// Set only by MakeFromMod. When non-empty, LocalizeDescription returns it instead of any
    /// localized text.
    /// </summary>
    private string DescriptionMod;
    public float Price;
    /// <summary>
    /// When false, Awake skips MakeStages and Start returns right after restoring upgrades. No
    /// terrain shaping, fencing, registration or completion then happens, so the value must be
    /// settled before Awake runs.
    /// </summary>
    protected bool ShouldBuild = true;

    public float Monthly;
    public string Name;

    public string SoundFX;
    public float BuildTime;

    public Sprite Icon;
    public Sprite IconSmall;

    public BuildingSize BuildingSize;

    public bool ModalActive;

    public int RequiredTraining;

    /// <summary>
    /// Filled from child components in Start, and used to stack construction stock when a saved
    /// build resumes. BuildCompleted sets it to null.
    /// </summary>
    public ConstructionSocket[] ConstructionSockets;

    public bool RoadSelectorsRequired;

    /// <summary>
    /// Number appended to DisplayName so that same-named buildings can be told apart; 0 means no
    /// suffix. BuildCompleted sets it to one more than the highest Counter among other buildings
    /// with the same Name, unless the save model holds a positive value.
    /// </summary>
    public int Counter { get; set; }

    /// <summary>
    /// Effective purchase price after the negotiating-techniques training factor. Destroy bases its
    /// refund on this value, so the refund follows the factor current at demolition time.
    /// </summary>
    public float GetPrice => Price * TrainingFactor.NegotiatingTechniquesFactor;
    /// <summary>
    /// Monthly cost scaled by both bill-reduction training factors, multiplied together.
    /// </summary>
    public float GetMonthly => Monthly * TrainingFactor.ReduceBillFactor * TrainingFactor.ReduceBillBaseFactor;

    /// <summary>
    /// Falls back to the full icon when no small icon was assigned.
    /// </summary>
    public Sprite GetIconSmall
    {
        get
        {
            if (IconSmall != null)
            {
                return IconSmall;
            }
            return Icon;
        }
    }

    /// <summary>
    /// Awake always generates a fresh Guid that no other LogisticManager machine shares. LoadModel
    /// then overwrites it with the saved Id.
    /// </summary>
    public Guid Id { get; private set; }

    private bool _isBeingBuilt;

    /// <summary>
    /// True from Start until BuildCompleted, and also restored from the save model. Destroy refunds
    /// the full price while this is true and a quarter once it is false.
    /// </summary>
    public bool IsBeingBuilt
    {
        get { return _isBeingBuilt; }
        set
        {
            _isBeingBuilt = value;
        }
    }

    /// <summary>
    /// Kept in step with the Staff side: entries are added or removed only when
    /// Staff.AssignBuilding or Staff.UnassignBuilding returns true.
    /// </summary>
    public List<Staff> AssignedStaff { get; protected set; }
    public int MaxAssignedStaffCount;

    /// <summary>
    /// Created in Awake by Entrance.CreateAllTypes. Each entrance can be linked to at most one
    /// RoadConnector through the pairing done in Awake.
    /// </summary>
    public Entrance[] Entrances { get; private set; }
    public AudioSource AudioSource { get; private set; }

    /// <summary>
    /// Set while RenovationStageCoroutine runs, and saved with the model so that Start can resume
    /// the renovation loop.
    /// </summary>
    public bool IsRenovating;
    /// <summary>
    /// Renovation step reached. StageDestroyed children whose own RenovationStage is at or above it
    /// are treated as still to renovate; 0 means no renovation has taken place.
    /// </summary>
    public int RenovationStage;
    public BuildingType BuildingType { get; protected set; }
    /// <summary>
    /// When set, Destroy sells every stored resource at its last market price before the building
    /// is removed.
    /// </summary>
    public StoredResources StoredResources { get; protected set; }

    /// <summary>
    /// Looks up the term "BUILDING." plus Name and falls back to the raw Name when no translation
    /// exists, then appends Counter if it is positive. Example: Name "Barn", no translation and
    /// Counter 2 give "Barn 2".
    /// </summary>
    public string DisplayName
    {
        get
        {
            string display = LocalizationManager.GetTermTranslation("BUILDING." + Name);

            if (string.IsNullOrEmpty(display))
            {
                display = Name;
            }

            if (Counter > 0)
            {
                display = string.Format("{0} {1}", display, Counter);
            }

            return display;
        }
    }

    /// <summary>
    /// A mod description takes precedence. Otherwise it looks up "BUILDING.DESCRIPTION." plus Name,
    /// and when that term is missing it falls back to DisplayName, counter suffix included.
    /// </summary>
    public string LocalizeDescription
    {
        get
        {
            if (!string.IsNullOrEmpty(DescriptionMod))
            {
                return DescriptionMod;
            }

            string description = LocalizationManager.GetTermTranslation("BUILDING.DESCRIPTION." + Name);

            if (string.IsNullOrEmpty(description))
            {
                description = DisplayName;
            }

            return description;
        }
    }

    /// <summary>
    /// Every child MeshRenderer captured by MakeStages. Start hides them all, and BuildCompleted
    /// uses the array to strip non-LOD meshes before setting it to null.
    /// </summary>
    private MeshRenderer[] _meshes;
    /// <summary>
    /// Maps stage number to the meshes revealed at that stage. Unmarked meshes form one extra stage
    /// after the highest number. BuildImmediately and BuildCoroutine set it to null once the
    /// building is complete.
    /// </summary>
    private Dictionary<int, List<MeshRenderer>> _stages;
    /// <summary>
    /// Meshes named with "lodN", plus door-like meshes whenever at least one LOD mesh exists.
    /// UseAsSelector returns this set, and after completion it is the set kept when no renovation
    /// is pending.
    /// </summary>
    private List<MeshRenderer> _lod;
    /// <summary>
    /// Duration of one stage: BuildTime divided by the highest stage number. Example: BuildTime 60
    /// with stages 1 to 3 gives 20 seconds per stage.
    /// </summary>
    private float _stageTime;

    /// <summary>
    /// Captured from MainCollider in Start, before the terrain reset moves the transform and before
    /// BuildCompleted disables the collider. A disabled collider reports empty bounds, so later
    /// terrain restore, graph updates and GetBounds read this copy.
    /// </summary>
    public Bounds MainBounds;

    /// <summary>
    /// Handle of the running BuildCoroutine so that BuildCompleted can stop it.
    /// </summary>
    private Coroutine _buildCoroutine;

    public List<RoadConnector> RoadConnectors { get; set; }
    public BoxCollider MainCollider { get; protected set; }

    /// <summary>
    /// Created lazily by the TooltipAbove property; reading that property always produces an
    /// instance.
    /// </summary>
    private TooltipAbove _tooltipAbove;

    public TooltipAbove TooltipAbove
    {
        get
        {
            if (_tooltipAbove == null)
            {
                _tooltipAbove = TooltipAbove.Create(gameObject);
            }

            return _tooltipAbove;
        }
    }

    /// <summary>
    /// Set by SetNoPath so that repeated failed checks do not post the no-path message again.
    /// PathChecker clears it when every checked entrance has a route.
    /// </summary>
    public bool IsWaitingForPath;

    public List<string> UpgradesInstalled;

    /// <summary>
    /// Non-null only when the building was restored through LoadModel. Start and BuildCompleted use
    /// it to resume progress and to tell a loaded building from a fresh build.
    /// </summary>
    protected BuildingSerializableModel _saveModel;

    /// <summary>
    /// Delivery call registered with LogisticManager when a fresh site starts, with less than one
    /// second of progress.
    /// </summary>
    private DeliveringBuildingResourcesCall deliveriengCall;
    /// <summary>
    /// One-shot request read by Update, which spawns the construction dust on its next frame and
    /// then clears the flag.
    /// </summary>
    private bool _startDust;
    /// <summary>
    /// Seconds of construction done so far. BuildProgress divides it by BuildTime, and GetModel
    /// saves it in the model's BuildTime field.
    /// </summary>
    private float _buildingTime;
    private GameObject _constructionParticles;

    /// <summary>
    /// Loaded from Resources on first use and then shared by all buildings.
    /// </summary>
    private static GameObject _constructionParticlesPrefab = null;

    /// <summary>
    /// Gate flag for the renovation loop: RenovationStageCoroutine clears it at the start of each
    /// pass and waits until StageDestroyed sets it again.
    /// </summary>
    public bool StartRenovation;

    private static GameObject _smokePrefab;
    /// <summary>
    /// Added only while PathChecker runs. BreakSeeker cancels its pending request and destroys it.
    /// </summary>
    private Seeker seeker;
    /// <summary>
    /// Handle of the running PathChecker so that BreakSeeker can stop an earlier check before a new
    /// one starts.
    /// </summary>
    private Coroutine checkerCoroutine;

    /// <summary>
    /// Adds the subclass matching mod.Type to baseObject, copies the type-specific settings, then
    /// the shared ones, and registers the result with GameManager. A type not covered by the switch
    /// adds no component and registers nothing.
    /// </summary>
    public static void MakeFromMod(BuildingMod mod, GameObject baseObject)
    {
        Building building = null;

        switch (mod.Type)
        {
            case BuildingType.Warehouse:
                WarehouseBuilding warehouse = baseObject.AddComponent<WarehouseBuilding>();
                building = warehouse;
                warehouse.Type = mod.ResourceTypes;
                warehouse.Capacity = mod.Capacity;
                break;
            case BuildingType.Animals:
                AnimalsBuilding animals = baseObject.AddComponent<AnimalsBuilding>();
                building = animals;
                animals.MaxProductionResourcesCapacity = mod.Capacity;
                animals.MaxResourcesCapacity = mod.Capacity;
                animals.PossibleAnimals2 = mod.AllowedAnimals;
                animals.MaxAnimalsCount = mod.MaxAnimalsCount;
                break;
            case BuildingType.Garage:
                // Garages take no settings beyond the shared ones copied below.
                GarageBuilding carage = baseObject.AddComponent<GarageBuilding>();
                building = carage;
                break;
            case BuildingType.Production:
                ProductionBuilding production = baseObject.AddComponent<ProductionBuilding>();
                production.Capacity = mod.Capacity;
                // Each mod production entry is copied field by field into a Production2 instance.
                production.AvailableProductions2 = mod.AvailableProductions.Select(item => new Production2
                {
                    ResourceAmountNeeded = item.ResourceAmountNeeded,
                    ResourceNeededName = item.ResourceNeededName,
                    ResourceProducedAmount = item.ResourceProducedAmount,
                    ResourceProducedName = item.ResourceProducedName
                }).ToArray();
                building = production;
                break;
            case BuildingType.Staff:
                StaffBuilding staff = baseObject.AddComponent<StaffBuilding>();
                staff.IsForSeasons = mod.IsForSeason;
                building = staff;
                break;
            case BuildingType.Irrigation:
                IrrigationBuilding irrigation = baseObject.AddComponent<IrrigationBuilding>();
                irrigation.RangeRadius = mod.RangeRadius;
                building = irrigation;
                break;
            case BuildingType.Electric:
                WindTurbineBuilding electric = baseObject.AddComponent<WindTurbineBuilding>();
                electric.kW = mod.kW;
                building = electric;
                break;
            case BuildingType.Scarecrow:
                ScarecrowBuilding scarecrow = baseObject.AddComponent<ScarecrowBuilding>();
                scarecrow.RangeRadius = mod.RangeRadius;
                building = scarecrow;
                break;
            case BuildingType.Decoration:
                DecorationBuilding decoration = baseObject.AddComponent<DecorationBuilding>();
                // Every descendant whose name contains "socket" becomes a decoration socket point,
                // in the order the search returns them.
                var sockets = baseObject.FindChildrenWithNameContains(false, true, "socket");
                decoration.SocketPoints = sockets.Select(item => item.transform).ToArray();
                building = decoration;
                break;
        }

        if (building != null)
        {
            building.BuildingSize = mod.BuildingSize;
            building.Name = mod.Name;
            building.DescriptionMod = mod.Description;
            building.Price = mod.Price;
            building.Monthly = mod.Monthly;
            building.MaxAssignedStaffCount = mod.MaxAssignedStaffCount;
            building.BuildTime = mod.BuildTime;
            building.Icon = mod.Icon;

            // Only the BuildingModv2 format carries a separate small icon; older mods reuse the
            // main icon for both.
            BuildingModv2 mod2 = mod as BuildingModv2;

            if (mod2 != null)
            {
                building.IconSmall = mod2.IconSmall;
            }
            else
            {
                building.IconSmall = mod.Icon;
            }

            // Registration happens only when a component was actually added.
            GameManager.Add(building);
        }
    }

    public void Awake()
    {
        UpgradesInstalled = new List<string>();

        // Guaranteed to exist by RequireComponent. It is enabled here so that its bounds can size
        // the audio range and the road connectors.
        MainCollider = gameObject.GetComponent<BoxCollider>();
        MainCollider.enabled = true;

        AssignedStaff = new List<Staff>();

        AudioSource = gameObject.AddComponent<AudioSource>();
        AudioSource.loop = true;
        AudioSource.rolloffMode = AudioRolloffMode.Logarithmic;
        AudioSource.dopplerLevel = 0;
        // The audio range grows with the footprint area. Example: collider bounds of 10 by 8 give
        // maxDistance 80 / 20 = 4 and minDistance 0.4.
        AudioSource.maxDistance = MainCollider.bounds.size.x * MainCollider.bounds.size.z / 20;
        AudioSource.minDistance = AudioSource.maxDistance / 10;
        AudioSource.spatialBlend = 1;

        // Registered at factor 1 for now. BuildCoroutine raises it to 1.5 during construction and
        // BuildCompleted sets it to AudioMultiplyFactor.
        UnitySingleton<AudioManager>.Instance.RegisterAudioSource(AudioSource, 1);

        Entrances = Entrance.CreateAllTypes(gameObject);

        RoadConnectors = new List<RoadConnector>();

        var roadConnectorsGO = new List<GameObject>();

        // The first rule: entrances whose name contains "roadconnector" get a connector built on
        // them directly.
        var roadConnectorEntrances = Entrances.Where(e => e.name.ToLower().Contains("roadconnector")).ToList();

        // Making roadconectors on every rc named entrance
        foreach (var entrance in roadConnectorEntrances)
        {
            RoadConnectors.Add(CreateRoadConnectorGameObjectOnEntrance(entrance));
        }

        // Only when no entrance is named that way does it look for child objects whose name
        // contains "roadconnector".
        if (RoadConnectors.Count == 0)
        {
            roadConnectorsGO = gameObject.FindChildrenWithNameContains(false, true, "roadconnector");
        }

        // If there isn't any rc gameobject or rc entrance --> every entrance will be connected to rc
        if (roadConnectorsGO.Count == 0 && RoadConnectors.Count == 0)
        {
            // With neither kind of marker present, every entrance gets its own connector.
            foreach (var entrance in Entrances)
            {
                RoadConnectors.Add(CreateRoadConnectorGameObjectOnEntrance(entrance));
            }
        }

        // if there is some rc named gameobject --> it become rc with connected to the nearest entrance
        if (roadConnectorsGO.Count > 0)
        {
            foreach (var roadConnectorGO in roadConnectorsGO)
            {
                if (roadConnectorGO == null)
                    continue;

                var roadConnector = roadConnectorGO.AddComponent<RoadConnector>();
                roadConnector.building = this;
                // Flattens the connector to local height 0 so that it sits at the building's base.
                roadConnector.transform.localPosition = new Vector3(roadConnector.transform.localPosition.x, 0, roadConnector.transform.localPosition.z);
                // The connector's facing comes from the marker object's forward axis.
                roadConnector.Dir = roadConnectorGO.transform.forward;
                RoadConnectors.Add(roadConnector);

                // If the marker object also carries an Entrance, the two pair directly.
                var roadConnectorEntrance = roadConnector.GetComponent<Entrance>();

                if (roadConnectorEntrance != null)
                {
                    roadConnectorEntrance.RoadConnector = roadConnector;
                    roadConnector.Entrance = roadConnectorEntrance;
                }
                else
                {
                    // Otherwise it pairs with the closest entrance that has no connector yet. If
                    // every entrance is already paired, the connector is left without an entrance.
                    foreach (var entrance in Entrances)
                    {
                        if (entrance.RoadConnector != null)
                            continue;

                        if (roadConnector.Entrance == null || Vector3.Distance(entrance.transform.position, roadConnectorGO.transform.position)
                            < Vector3.Distance(roadConnector.Entrance.transform.position, roadConnectorGO.transform.position))
                        {
                            roadConnector.Entrance = entrance;
                        }
                    }

                    if (roadConnector.Entrance != null)
                    {
                        roadConnector.Entrance.RoadConnector = roadConnector;
                    }
                }
            }
        }

        if (Id == default(Guid))
        {
            Id = System.Guid.NewGuid();
        }

        // Draws Guids until none equals the Id of another machine registered with LogisticManager.
        // A collision is astronomically unlikely, so this normally finishes in one pass.
        while (true)
        {
            Id = System.Guid.NewGuid();

            if (!LogisticManager.Instance.Machines.Any(item => item != this && item.Id == Id))
            {
                break;
            }
        }

        // The stage table must exist before Start hides meshes and computes stage timing.
        if (ShouldBuild)
        {
            MakeStages();
        }
    }

    /// <summary>
    /// Sorts every child MeshRenderer by name. "stageN" puts a mesh in stage N, "lodN" puts it in
    /// the LOD list, and door-like words put it in the door list; one mesh can land in several
    /// groups. Meshes matching none of these form one final stage.
    /// </summary>
    protected void MakeStages()
    {
        _meshes = gameObject.GetComponentsInChildren<MeshRenderer>();
        _lod = new List<MeshRenderer>();

        // Only one digit is captured, so a name containing "stage12" is read as stage 1.
        var stageReg = new Regex(@"stage(\d)", RegexOptions.IgnoreCase);
        var elementReg = new Regex(@"lod(\d)", RegexOptions.IgnoreCase);
        _stages = new Dictionary<int, List<MeshRenderer>>();

        // Meshes with these words count as marked, so they never fall into the catch-all final
        // stage.
        var doorsReg = new Regex(@"door|gate|slide|spawn|parking|pernament|roadconnector|keep|upgrade", RegexOptions.IgnoreCase);

        var doors = new List<MeshRenderer>();

        var noStage = new List<MeshRenderer>();

        for (int i = 0; i < _meshes.Length; i++)
        {
            bool isMarked = false;
            Match match = stageReg.Match(_meshes[i].name);
            if (match.Groups.Count > 1)
            {
                int stage = int.Parse(match.Groups[1].Value);

                List<MeshRenderer> list;

                if (!_stages.ContainsKey(stage))
                {
                    list = new List<MeshRenderer>();
                    _stages.Add(stage, list);
                }
                else
                {
                    list = _stages[stage];
                }

                list.Add(_meshes[i]);
                isMarked = true;
            }

            match = elementReg.Match(_meshes[i].name);
            if (match.Groups.Count > 1)
            {
                _lod.Add(_meshes[i]);
                isMarked = true;
            }

            match = doorsReg.Match(_meshes[i].name);
            if (match.Success)
            {
                doors.Add(_meshes[i]);
                isMarked = true;
            }

            if (!isMarked)
            {
                noStage.Add(_meshes[i]);
            }
        }

        // Example: with stages 1 and 2 present, unmarked walls become stage 3; with no numbered
        // stages at all they become stage 1.
        if (noStage.Any())
        {
            int maxStage = 0;
            if (_stages.Keys.Any())
            {
                maxStage = _stages.Keys.Max();
            }

            _stages.Add(maxStage + 1, noStage);
        }

        // Door-like meshes join the LOD set only when one exists, so they survive the non-LOD mesh
        // removal in BuildCompleted.
        if (_lod.Count > 0)
        {
            _lod.AddRange(doors);
        }
    }

    public void Start()
    {
        // Instances used as placement selectors, through UseAsSelector, skip all setup.
        if (IsSelector)
            return;

        // Saved upgrades are restored before the ShouldBuild check, so they are kept even for
        // buildings without construction.
        if (_saveModel != null && _saveModel.UpgradesInstalled != null)
        {
            UpgradesInstalled = _saveModel.UpgradesInstalled.ToList();
        }

        if (!ShouldBuild)
            return;
        // All meshes start hidden; stages reveal them later.
        for (int i = 0; i < _meshes.Length; i++)
        {
            _meshes[i].enabled = false;
        }

        Bounds b = new Bounds();

        var colliders = gameObject.GetComponentsInChildren<Collider>();

        foreach (var c in colliders)
        {
            if (b.size.magnitude == 0)
            {
                b = new Bounds(c.bounds.center, c.bounds.size);
            }
            else
            {
                b.Encapsulate(c.bounds);
            }
        }

        // See MainBounds: this copy must be taken now, while the collider is enabled.
        MainBounds = MainCollider.bounds;

        // Uses the road connectors built in Awake, so trees on the access points are cleared too.
        DestroyTrees();
        ConstructionSockets = gameObject.GetComponentsInChildren<ConstructionSocket>();

        if (RoadConnectors != null)
        {
            foreach (var roadConnector in RoadConnectors)
            {
                roadConnector.Build();
            }
        }

        UnitySingleton<MiniMap>.Instance.AddBuilding(this);

        if (!GameManager.TrailerScene)
        {
            ResetPositionAndPrepareTerrain();
        }

        // The graph update waits two frames inside LateUpdatePaths, which gives the terrain change
        // time to apply first.
        StartCoroutine(LateUpdatePaths());

        // Assumed to be under construction until the flags or the save model below say otherwise.
        IsBeingBuilt = true;

        // The highest stage number, not the count of stages. With stages 1, 2 and 4, BuildTime is
        // split four ways and the missing number is skipped during reveal.
        int buildStages = 0;

        if (_stages.Keys.Any())
        {
            buildStages = _stages.Keys.Max();
        }

        if (_saveModel != null)
        {
            // Renovation state is restored even when the building is then completed immediately.
            RenovationStage = _saveModel.RenovationStage;
            IsRenovating = _saveModel.IsRenovating;
        }

        if (BuildImmediateStatic || BuildImmediate)
        {
            BuildImmediately();
            return;
        }

        _stageTime = this.BuildTime / buildStages;

        if (_saveModel != null)
        {
            _buildingTime = _saveModel.BuildTime;
            IsBeingBuilt = _saveModel.IsBeingBuilt;
        }

        if (IsBeingBuilt)
        {
            UnitySingleton<AudioManager>.Instance.GetClipStreaminAssets("FenceStart", AudioSource, true);

            // A fresh site animates the fence piece by piece; a loaded site places all pieces in
            // one frame.
            if (_saveModel == null)
            {
                StartCoroutine(MakeFence());
            }
            else
            {
                MakeFenceAfterSave();
            }

            // With under one second of progress, a delivery call is registered with
            // LogisticManager and the timed build does not start here. With saved progress beyond
            // that, the sockets are refilled and BuildCoroutine resumes directly.
            if (!GameManager.TrailerScene && _buildingTime < 1f)
            {
                deliveriengCall = new DeliveringBuildingResourcesCall(this);
                LogisticManager.Instance.Register(deliveriengCall);
            }
            else if (_buildingTime > 0)
            {
                foreach (var socket in this.ConstructionSockets)
                {
                    this.FillConstructionSocket(socket);
                }
                _buildCoroutine = StartCoroutine(BuildCoroutine());
            }

            // The progress bar is keyed "build". BuildCoroutine updates it each frame and
            // BuildCompleted removes it.
            if (!GameManager.TrailerScene)
            {
                this.TooltipAbove.AddProgress("build", this.BuildProgress);
            }

        }
        else if (IsRenovating && _saveModel != null)
        {
            // A loaded, finished building that was mid-renovation completes at once and then
            // restarts the renovation loop.
            BuildCompleted();
            StartCoroutine(RenovationStageCoroutine());
        }
        else
        {
            // A loaded building that was neither under construction nor renovating appears
            // complete immediately.
            this.BuildImmediately();
        }
    }

    public Guid GetId()
    {
        return Id;
    }

    public MonoBehaviour GetMonoBehaviour()
    {
        return this;
    }

    /// <summary>
    /// Walks the rim of MainCollider in one-unit steps: along the min-z side, up the max-x side,
    /// back along the max-z side, then down the min-x side. It places pooled fence pieces with
    /// increasing index and waits `time` frames between pieces. Example: a width of 4 gives pieces
    /// at x = -1.5, -0.5, 0.5 and 1.5.
    /// </summary>
    IEnumerator MakeFence()
    {
        var time = 1f;

        // The trailer scene starts after 2 seconds and spaces pieces 4 frames apart instead of 1.
        if (GameManager.TrailerScene)
        {
            yield return new WaitForSeconds(2);
            time = 4f;
        }

        // Without a PoolManager no fence is built and the coroutine ends.
        if (PoolManager.Instance != null)
        {
            var min = -MainCollider.size / 2;
            var max = MainCollider.size / 2;
            var center = new Vector3(MainCollider.center.x, 0, MainCollider.center.z);

            var yield1 = new WaitForEndOfFrame();
            // Waiting for timeScale > 0 pauses fence building while the game is paused.
            var yield2 = new WaitUntil(() => Time.timeScale > 0f);

            yield return yield1;
            yield return yield2;
            yield return yield2;

            var index = 0;

            for (var x = min.x + .5f; x < max.x; x++)
            {
                var cm = PoolManager.Instance.GetConstructionMaterial(ConstructionMaterialType.Fence);
                cm.transform.SetParent(gameObject.transform, false);
                // The position is relative to the collider centre in x and z; its height is
                // replaced just below.
                cm.transform.localPosition = new Vector3(x, 0, min.z) + center;

                if (GameManager.TrailerScene)
                {
                    cm.transform.position = new Vector3(cm.transform.position.x, transform.position.y, cm.transform.position.z);
                }
                else
                {
                    // Each piece is snapped to the terrain height at its own spot, not to the
                    // building's height.
                    cm.transform.position = new Vector3(cm.transform.position.x, TerrainGenerator.SampleHeight(cm.transform.position), cm.transform.position.z);
                }

                var cs = cm.gameObject.AddComponent<ConstructionFence>();
                // The index orders the pieces around the rim, continuing across all four sides.
                cs.index = index++;

                for (int i = 0; i < time; i++)
                {
                    yield return yield1;
                    yield return yield2;
                }
            }

            for (var z = min.z + .5f; z < max.z; z++)
            {
                var cm = PoolManager.Instance.GetConstructionMaterial(ConstructionMaterialType.Fence);
                cm.transform.SetParent(gameObject.transform, false);
                cm.transform.localPosition = new Vector3(max.x, 0, z) + center;
                // Pieces along the z sides are turned 90 degrees so that they run parallel to
                // those sides.
                cm.transform.Rotate(Vector3.up, 90f);
                if (GameManager.TrailerScene)
                {
                    cm.transform.position = new Vector3(cm.transform.position.x, transform.position.y, cm.transform.position.z);
                }
                else
                {
                    cm.transform.position = new Vector3(cm.transform.position.x, TerrainGenerator.SampleHeight(cm.transform.position), cm.transform.position.z);
                }
                var cs = cm.gameObject.AddComponent<ConstructionFence>();
                cs.index = index++;


                for (int i = 0; i < time; i++)
                {
                    yield return yield1;
                    yield return yield2;
                }
            }

            for (var x = max.x - .5f; x > min.x; x--)
            {
                var cm = PoolManager.Instance.GetConstructionMaterial(ConstructionMaterialType.Fence);
                cm.transform.SetParent(gameObject.transform, false);
                cm.transform.localPosition = new Vector3(x, 0, max.z) + center;
                if (GameManager.TrailerScene)
                {
                    cm.transform.position = new Vector3(cm.transform.position.x, transform.position.y, cm.transform.position.z);
                }
                else
                {
                    cm.transform.position = new Vector3(cm.transform.position.x, TerrainGenerator.SampleHeight(cm.transform.position), cm.transform.position.z);
                }
                var cs = cm.gameObject.AddComponent<ConstructionFence>();
                cs.index = index++;

                for (int i = 0; i < time; i++)
                {
                    yield return yield1;
                    yield return yield2;
                }
            }

            for (var z = max.z - .5f; z > min.z; z--)
            {
                var cm = PoolManager.Instance.GetConstructionMaterial(ConstructionMaterialType.Fence);
                cm.transform.SetParent(gameObject.transform, false);
                cm.transform.localPosition = new Vector3(min.x, 0, z) + center;
                cm.transform.Rotate(Vector3.up, 90f);
                if (GameManager.TrailerScene)
                {
                    cm.transform.position = new Vector3(cm.transform.position.x, transform.position.y, cm.transform.position.z);
                }
                else
                {
                    cm.transform.position = new Vector3(cm.transform.position.x, TerrainGenerator.SampleHeight(cm.transform.position), cm.transform.position.z);
                }

                var cs = cm.gameObject.AddComponent<ConstructionFence>();
                cs.index = index++;

                for (int i = 0; i < time; i++)
                {
                    yield return yield1;
                    yield return yield2;
                }
            }
        }
    }

    /// <summary>
    /// Same layout, rotations and indices as MakeFence, but every piece is placed in one call with
    /// no waits. Start uses it when a save restores a site under construction.
    /// </summary>
    public void MakeFenceAfterSave()
    {
        if (PoolManager.Instance != null)
        {
            var min = -MainCollider.size / 2;
            var max = MainCollider.size / 2;
            var center = new Vector3(MainCollider.center.x, 0, MainCollider.center.z);

            var index = 0;

            for (var x = min.x + .5f; x < max.x; x++)
            {
                var cm = PoolManager.Instance.GetConstructionMaterial(ConstructionMaterialType.Fence);
                cm.transform.SetParent(gameObject.transform, false);
                cm.transform.localPosition = new Vector3(x, 0, min.z) + center;
                if (GameManager.TrailerScene)
                {
                    cm.transform.position = new Vector3(cm.transform.position.x, transform.position.y, cm.transform.position.z);
                }
                else
                {
                    cm.transform.position = new Vector3(cm.transform.position.x, TerrainGenerator.SampleHeight(cm.transform.position), cm.transform.position.z);
                }

                var cs = cm.gameObject.AddComponent<ConstructionFence>();
                cs.index = index++;
            }

            for (var z = min.z + .5f; z < max.z; z++)
            {
                var cm = PoolManager.Instance.GetConstructionMaterial(ConstructionMaterialType.Fence);
                cm.transform.SetParent(gameObject.transform, false);
                cm.transform.localPosition = new Vector3(max.x, 0, z) + center;
                cm.transform.Rotate(Vector3.up, 90f);

                if (GameManager.TrailerScene)
                {
                    cm.transform.position = new Vector3(cm.transform.position.x, transform.position.y, cm.transform.position.z);
                }
                else
                {
                    cm.transform.position = new Vector3(cm.transform.position.x, TerrainGenerator.SampleHeight(cm.transform.position), cm.transform.position.z);
                }

                var cs = cm.gameObject.AddComponent<ConstructionFence>();
                cs.index = index++;
            }

            for (var x = max.x - .5f; x > min.x; x--)
            {
                var cm = PoolManager.Instance.GetConstructionMaterial(ConstructionMaterialType.Fence);
                cm.transform.SetParent(gameObject.transform, false);
                cm.transform.localPosition = new Vector3(x, 0, max.z) + center;
                if (GameManager.TrailerScene)
                {
                    cm.transform.position = new Vector3(cm.transform.position.x, transform.position.y, cm.transform.position.z);
                }
                else
                {
                    cm.transform.position = new Vector3(cm.transform.position.x, TerrainGenerator.SampleHeight(cm.transform.position), cm.transform.position.z);
                }

                var cs = cm.gameObject.AddComponent<ConstructionFence>();
                cs.index = index++;
            }

            for (var z = max.z - .5f; z > min.z; z--)
            {
                var cm = PoolManager.Instance.GetConstructionMaterial(ConstructionMaterialType.Fence);
                cm.transform.SetParent(gameObject.transform, false);
                cm.transform.localPosition = new Vector3(min.x, 0, z) + center;
                cm.transform.Rotate(Vector3.up, 90f);
                if (GameManager.TrailerScene)
                {
                    cm.transform.position = new Vector3(cm.transform.position.x, transform.position.y, cm.transform.position.z);
                }
                else
                {
                    cm.transform.position = new Vector3(cm.transform.position.x, TerrainGenerator.SampleHeight(cm.transform.position), cm.transform.position.z);
                }

                var cs = cm.gameObject.AddComponent<ConstructionFence>();
                cs.index = index++;
            }
        }
    }

    /// <summary>
    /// Returns every ConstructionMaterial left under the building to the pool, one piece per `time`
    /// frames. This covers fence pieces and any remaining socket stock alike.
    /// </summary>
    IEnumerator DestroyFence()
    {
        yield return new WaitForEndOfFrame();

        var time = 1f;

        if (GameManager.TrailerScene)
        {
            time = 4f;
        }

        // The list is taken once, after the first frame wait, so pieces added later are not
        // removed by this pass.
        ConstructionMaterial[] materials = gameObject.GetComponentsInChildren<ConstructionMaterial>();

        foreach (var item in materials)
        {
            if (item.gameObject != null)
            {
                PoolManager.Instance.ReturnConstructionMaterial(item);
            }

            for (var i = 0; i < time; i++)
            {
                yield return new WaitForEndOfFrame();
            }
        }
    }

    /// <summary>
    /// Stacks StockSize.x by y by z pooled pieces of the socket's material in a grid starting at
    /// the socket, spaced by each piece's Size along the world axes. Example: StockSize (2, 1, 3)
    /// gives 6 pieces.
    /// </summary>
    public void FillConstructionSocket(ConstructionSocket socket)
    {
        if (PoolManager.Instance != null)
        {
            for (var x = 0; x < socket.StockSize.x; x++)
            {
                for (var y = 0; y < socket.StockSize.y; y++)
                {
                    for (var z = 0; z < socket.StockSize.z; z++)
                    {
                        var cm = PoolManager.Instance.GetConstructionMaterial(socket.Material);
                        cm.transform.SetParent(socket.transform, false);
                        cm.transform.position = socket.transform.position + new Vector3(x * cm.Size.x, y * cm.Size.y, z * cm.Size.z);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Samples the terrain on a one-unit grid over the collider footprint, blends an area one unit
    /// wider on every side toward the average height, and moves the building to that average.
    /// </summary>
    public void ResetPositionAndPrepareTerrain()
    {
        BoxCollider c = MainCollider;

        // Grass and other terrain details under the footprint are cleared before the height is
        // changed.
        TerrainGenerator.ClearDetails(c.bounds.min, c.bounds.max);

        var points = new List<Vector3>();

        for (float x = c.bounds.min.x; x <= c.bounds.max.x; x++)
        {
            for (float z = c.bounds.min.z; z <= c.bounds.max.z; z++)
            {
                points.Add(new Vector3(x, 0, z));
            }
        }

        var avg = TerrainGenerator.AvarageHeight(points);
        var min = TerrainGenerator.MinHeight(points);
        var max = TerrainGenerator.MaxHeight(points);

        // The largest deviation from the average in either direction; a bumpier site flattens more
        // strongly.
        var sre = System.Math.Max(avg - min, max - avg);

        var multip = 1.9f * sre;

        // p grows with the smaller of min(x, 1 - x) and min(z, 1 - z), which is the distance to
        // the nearest edge for coordinates in 0 to 1, and with the height spread; it is clamped to
        // 1. Example: spread 0.5 gives multip 0.95; at edge distance 0.1, p = sqrt(0.25) * 0.95 =
        // 0.475, so the height moves 47.5 percent toward avg.
        TerrainGenerator.ChangeTerrain(c.bounds.min - Vector3.one, c.bounds.max + Vector3.one, vector3 =>
        {
            var distFromCenterX = Mathf.Min(vector3.x, 1 - vector3.x);
            var distFromCenterZ = Mathf.Min(vector3.z, 1 - vector3.z);
            var p = Mathf.Sqrt(Mathf.Min(distFromCenterX, distFromCenterZ) * 2.5f) * multip;
            p = Mathf.Clamp01(p);
            return Mathf.Lerp(vector3.y, avg, p);

        }, false);

        // Only the height changes; x and z stay where the building was placed.
        transform.position = new Vector3(transform.position.x, avg, transform.position.z);
    }

    /// <summary>
    /// Snapshot of the shared state; subclasses override it to add their own fields. The model's
    /// BuildTime field holds the elapsed progress, not the configured duration.
    /// </summary>
    public virtual SerializableModel GetModel()
    {
        return new BuildingSerializableModel()
        {
            Id = Id,
            Name = Name,
            Position = transform.position,
            Rotation = transform.rotation,
            IsBeingBuilt = IsBeingBuilt,
            RenovationStage = RenovationStage,
            BuildTime = _buildingTime,
            IsRenovating = IsRenovating,
            UpgradesInstalled = UpgradesInstalled.ToArray(),
            Counter = Counter
        };
    }

    /// <summary>
    /// Stores the model so that Start can resume from it, and applies the saved pose and Id. A
    /// finished building registers with LogisticManager here; one under construction registers
    /// later in BuildCompleted.
    /// </summary>
    public virtual void LoadModel(SerializableModel model)
    {
        var bmodel = model as BuildingSerializableModel;

        _saveModel = bmodel;

        transform.position = model.Position;
        transform.rotation = model.Rotation;

        Id = model.Id;

        if (!bmodel.IsBeingBuilt)
        {
            LogisticManager.Instance.Register(this);
        }
    }

    /// <summary>
    /// Hook called after loading; the base class does nothing.
    /// </summary>
    public virtual void ModelLoaded()
    {

    }

    /// <summary>
    /// Begins the timed build and asks Update to spawn construction dust on its next frame.
    /// </summary>
    public void StartBuilding()
    {
        _startDust = true;
        _buildCoroutine = StartCoroutine(BuildCoroutine());
    }

    /// <summary>
    /// Fraction of construction done. Example: 15 of 60 seconds gives 0.25.
    /// </summary>
    public float BuildProgress
    {
        get { return _buildingTime / BuildTime; }
    }

    /// <summary>
    /// First waits until _buildingTime reaches one stage's duration, then reveals stages from the
    /// lowest number to the highest, waiting _stageTime after each stage except the last, and
    /// finally calls BuildCompleted. Example, fresh build with BuildTime 60 and stages 1 to 3:
    /// stage 1 appears at 20 s, stage 2 at 40 s, stage 3 at 60 s.
    /// </summary>
    private IEnumerator BuildCoroutine()
    {
        UnitySingleton<AudioManager>.Instance.GetClipStreaminAssets("BuildingDuringConstruction", AudioSource, true, true);
        UnitySingleton<AudioManager>.Instance.RegisterAudioSource(AudioSource, 1.5f);

        SetSeason(SeasonsManager.Instance.CurrentSeason);

        // On resume, tempTime hands out the saved seconds, at most one stage's worth per stage, so
        // that waits already served are skipped.
        var tempTime = _buildingTime;

        yield return new WaitForEndOfFrame();

        // Time.deltaTime follows Time.timeScale, so game speed changes construction speed and a
        // paused game stops it.
        while (_buildingTime < _stageTime)
        {
            _buildingTime += Time.deltaTime;

            yield return new WaitForEndOfFrame();

            if (!GameManager.TrailerScene)
            {
                this.TooltipAbove.AddProgress("build", this.BuildProgress);
            }
        }

        // Stage numbers missing between the lowest and the highest are skipped.
        for (int i = _stages.Keys.Min(); i <= _stages.Keys.Max(); i++)
        {
            if (!_stages.ContainsKey(i))
            {
                continue;
            }

            var list = _stages[i];
            for (int j = 0; j < list.Count; j++)
            {
                // Children of a staged mesh are revealed along with it.
                MeshRenderer[] items = list[j].GetComponentsInChildren<MeshRenderer>();
                for (int k = 0; k < items.Length; k++)
                {
                    items[k].enabled = true;
                }

                // Construction stock lying under this stage's meshes goes back to the pool as the
                // stage appears.
                ConstructionMaterial[] cms = list[j].GetComponentsInChildren<ConstructionMaterial>();
                for (int k = 0; k < cms.Length; k++)
                {
                    PoolManager.Instance.ReturnConstructionMaterial(cms[k]);
                }
            }

            // Constructions of remaining floors is depends on game speed, since this is not main process, but just visual
            // remaining floors could done fast

            if (i != _stages.Keys.Max())
            {
                // Saved seconds cover this stage's wait first; any remainder carries over to the
                // next stage.
                var _currentStageTime = Mathf.Min(tempTime, _stageTime);
                _buildingTime += _currentStageTime;
                tempTime -= _currentStageTime;

                while (_currentStageTime < _stageTime)
                {
                    _currentStageTime += Time.deltaTime;
                    _buildingTime += Time.deltaTime;

                    yield return new WaitForEndOfFrame();

                    if (!GameManager.TrailerScene)
                    {
                        this.TooltipAbove.AddProgress("build", this.BuildProgress);
                    }
                }
            }
        }

        // A null stage table marks the building as complete for UseAsSelector and
        // BuildImmediately.
        _stages = null;
        BuildCompleted();
    }

    protected virtual void BuildCompleted()
    {
        // Also called at the end of BuildCoroutine itself; this method still runs to the end
        // either way.
        if (_buildCoroutine != null)
        {
            StopCoroutine(_buildCoroutine);
            _buildCoroutine = null;
        }

        if (AudioSource != null)
        {
            AudioSource.Stop();
            // Construction volume is replaced by the building's normal volume factor.
            UnitySingleton<AudioManager>.Instance.RegisterAudioSource(AudioSource, AudioMultiplyFactor);
        }

        IsBeingBuilt = false;

        LogisticManager.Instance.Register(this);

        var buildings = LogisticManager.Instance.GetAllBuildings<Building>();

        // Example: with "Barn 1" and "Barn 3" already registered, this one becomes "Barn 4",
        // whatever order the list is in. A positive saved Counter overrides the result.
        Counter = 1;

        foreach (var building in buildings)
        {
            if (building != this && building.Name == Name && building.Counter >= Counter)
            {
                Counter = building.Counter + 1;
            }
        }

        if (_saveModel != null && _saveModel.Counter > 0)
        {
            Counter = _saveModel.Counter;
        }

        if (SeasonsManager.Instance != null)
        {
            SetSeason(SeasonsManager.Instance.CurrentSeason);
        }

        if (ContractsManager.Instance != null)
        {
            // Contracts count a building only when it is built fresh or finishes a build restored
            // from a save, not when an already-finished building is loaded.
            if (_saveModel == null || _saveModel.IsBeingBuilt)
            {
                ContractsManager.Instance.OnBuild(this);
            }
        }

        ConstructionSockets = null;
        if (RoadConnectors != null)
        {
            foreach (var roadConnector in RoadConnectors)
            {
                roadConnector.BuildFinished();
            }
        }
        // Fence and stock removal runs on over later frames.
        StartCoroutine(DestroyFence());

        if (!GameManager.TrailerScene)
        {
            this.TooltipAbove.RemoveProgress();
        }

        if (_constructionParticles != null)
        {
            Destroy(_constructionParticles);
        }

        // A smoke emitter is attached to each child named "smoke".
        SetParticles();

        // The building's own loop sound starts once construction ends.
        if (!string.IsNullOrEmpty(SoundFX))
        {
            UnitySingleton<AudioManager>.Instance.GetClipStreaminAssets(SoundFX, AudioSource, true, true, null, false, AudioMultiplyFactor);
        }

        if (this.ConstructionSockets != null)
        {
            for (var i = 0; i < this.ConstructionSockets.Length; i++)
            {
                Destroy(this.ConstructionSockets[i].gameObject);
            }
        }

        // Holds the negation of CanRenovate(): true when no renovation is pending.
        var canRenovate = !this.CanRenovate();

        // With LOD meshes present and no renovation pending, every non-LOD mesh object is
        // destroyed and the LOD set is shown. With a renovation pending, the detailed meshes stay
        // and the LOD set is hidden.
        if (_lod.Count > 0)
        {
            for (var i = 0; i < _meshes.Length; i++)
            {
                var found = false;
                for (var j = 0; j < _lod.Count; j++)
                {
                    if (_lod[j] == _meshes[i])
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    if (canRenovate) Destroy(_meshes[i].gameObject);
                }
            }

            for (var j = 0; j < _lod.Count; j++)
            {
                _lod[j].enabled = canRenovate;
            }
        }

        // Entrance meshes are shown once renovation has started and nothing is left to renovate.
        if (!CanRenovate() && RenovationStage > 0)
        {
            EnableEntrances();
        }

        // For a never-renovated building, RenovationStage - 1 is negative, which removes all
        // destroyed-stage props. Otherwise stages at or above RenovationStage - 1 are shown.
        StageDestroyed(true, false, RenovationStage - 1);

        _meshes = null;
        ConstructionSockets = null;

        CheckPath();

        // AddUpgrade charges only for names not yet listed, so reapplying saved upgrades just
        // shows their meshes.
        foreach (var upgrade in UpgradesInstalled)
        {
            AddUpgrade(upgrade);
        }

        MainCollider.enabled = false;
        AllowMainColliderSelection = false;
    }

    /// <summary>
    /// Public entry point that starts the renovation loop.
    /// </summary>
    public void RenovationStageFun()
    {
        StartCoroutine(RenovationStageCoroutine());
    }

    /// <summary>
    /// True only when RenovationStage is positive and at least one StageDestroyed child exists; at
    /// stage 0 nothing can be renovated.
    /// </summary>
    public bool CanRenovate()
    {
        return RenovationStage > 0 && GetComponentsInChildren<StageDestroyed>().Any();
    }

    /// <summary>
    /// Fences the site, then repeats: prepare the current stage, wait for the gate, three 5-second
    /// waits in scaled time, reveal the stage, advance RenovationStage. It stops after a stage
    /// whose preceding entry has BreakStage set (unless the console cheat is on) or when no
    /// StageDestroyed children remain. It then clears dust, shows entrances when done and removes
    /// the fence before clearing IsRenovating.
    /// </summary>
    private IEnumerator RenovationStageCoroutine()
    {
        IsRenovating = true;

        // Yielding the IEnumerator runs MakeFence to completion as a nested coroutine before the
        // loop starts.
        yield return MakeFence();

        yield return new WaitForFixedUpdate();

        UnitySingleton<AudioManager>.Instance.GetClipStreaminAssets("BuildingDuringConstruction", AudioSource, true, true);
        UnitySingleton<AudioManager>.Instance.RegisterAudioSource(AudioSource, 1.5f);

        while (true)
        {
            StartRenovation = false;

            bool breakStage = false;

            // BreakStage is read from the entry for the stage just before the current
            // RenovationStage.
            var sDestroyed = GetComponentsInChildren<StageDestroyed>().Where(item => item.RenovationStage == RenovationStage - 1 && item.BreakStage).FirstOrDefault();
            breakStage = sDestroyed != null ? sDestroyed.BreakStage : false;

            StageDestroyed(false, true, RenovationStage);
            // StageDestroyed, called just above, sets StartRenovation at its end, so this wait
            // passes at the next check.
            yield return new WaitUntil(() => StartRenovation);

            // Dust is spawned through Update only if none exists yet.
            _startDust = _constructionParticles == null;

            yield return new WaitForSeconds(5f);

            yield return new WaitForSeconds(5f);

            StageDestroyed(true, false, RenovationStage);

            yield return new WaitForSeconds(5f);

            // The stage advances before the exit check, so the saved value points at the next step
            // to renovate.
            RenovationStage++;

            if ((!Assets.Scripts.Console.RenovationCheat && breakStage) || !GetComponentsInChildren<StageDestroyed>().Any())
            {
                break;
            }
        }

        if (_constructionParticles != null)
        {
            Destroy(_constructionParticles);
        }

        if (!CanRenovate())
        {
            EnableEntrances();
        }

        AudioSource.Stop();

        yield return DestroyFence();

        IsRenovating = false;
    }

    /// <summary>
    /// A negative stage destroys every destroyed-stage prop, last child first, and returns without
    /// touching StartRenovation. Otherwise each StageDestroyed child counts as visible when its
    /// RenovationStage is at or above the given one. With prepare set it receives
    /// PrepareConstruction; otherwise it receives SetStage with enableNormal. Non-negative calls
    /// end by setting StartRenovation.
    /// </summary>
    public void StageDestroyed(bool enableNormal, bool prepare, int _renovationStage)
    {
        if (_renovationStage < 0)
        {
            var items = GetComponentsInChildren<StageDestroyed>();

            for (var i = items.Count() - 1; i >= 0; i--)
            {
                items[i].DestroyDestroyedStage();
            }

            return;
        }

        var stages = GetComponentsInChildren<StageDestroyed>();

        foreach (var item in stages)
        {
            var visibility = item.RenovationStage >= _renovationStage;

            if (prepare)
            {
                item.PrepareConstruction(visibility);
            }
            else
            {
                item.SetStage(visibility, enableNormal);
            }
        }

        StartRenovation = true;
    }

    /// <summary>
    /// Activates and enables every staged mesh at once, drops the stage table and completes. A null
    /// table is skipped, so completion still runs.
    /// </summary>
    public void BuildImmediately()
    {
        if (_stages != null)
        {
            foreach (var stage in _stages)
            {
                var list = stage.Value;

                for (int j = 0; j < list.Count; j++)
                {
                    list[j].gameObject.SetActive(true);
                    list[j].enabled = true;
                }
            }
        }

        _stages = null;
        BuildCompleted();
    }

    public bool IsSelector { get; private set; }

    /// <summary>
    /// Marks this instance as a placement selector, which makes Start and OnDestroy do nothing, and
    /// returns the meshes to draw: the LOD set when present, otherwise every staged mesh. It
    /// depends on MakeStages having run in Awake.
    /// </summary>
    public IEnumerable<MeshRenderer> UseAsSelector()
    {
        IsSelector = true;
        IsBeingBuilt = false;

        if (_lod != null && _lod.Count > 0)
        {
            return _lod;
        }

        return _stages.SelectMany(item => item.Value);
    }

    /// <summary>
    /// SetInfo, IsMulti and GetInfo forward to virtual hooks. The base versions ignore the input,
    /// return null and return false.
    /// </summary>
    public void SetInfo(object obj)
    {
        SetInfoInner(obj);
    }

    public bool IsMulti()
    {
        return IsMultiInner();
    }

    public object GetInfo()
    {
        return GetInfoInner();
    }

    protected virtual void SetInfoInner(object obj)
    {
    }

    protected virtual object GetInfoInner()
    {
        return null;
    }

    protected virtual bool IsMultiInner()
    {
        return false;
    }

    /// <summary>
    /// Finds tree and plant colliders overlapping the footprint and each road connector, using
    /// world-aligned boxes. It adds a TreeCutter to each EnviroTree found, with a target rotation
    /// that turns the tree's up axis toward the horizontal direction pointing away from the
    /// building. Trees that already have a TreeCutter are skipped.
    /// </summary>
    public void DestroyTrees()
    {
        if (MainCollider == null)
        {
            return;
        }

        var coliders = Physics.OverlapBox(MainCollider.bounds.center, MainCollider.bounds.extents, Quaternion.identity, LayerMask.GetMask("Tree", "Plants")).ToList();

        if (RoadConnectors != null)
        {
            foreach (var roadcon in RoadConnectors)
            {
                coliders.AddRange(Physics.OverlapBox(roadcon.Collider.bounds.center, roadcon.Collider.bounds.extents, Quaternion.identity, LayerMask.GetMask("Tree", "Plants")));
            }
        }

        foreach (var item in coliders)
        {
            var et = item.transform.GetComponentInParent<EnviroTree>();
            if (et == null)
            {
                continue;
            }

            if (et.gameObject.GetComponent<TreeCutter>() != null)
            {
                continue;
            }

            var difference = et.transform.position - transform.position;
            // Only the horizontal direction counts, so taller or shorter trees all tip level.
            difference.y = 0;
            difference.Normalize();

            var r = Quaternion.FromToRotation(Vector3.up, difference);
            var cutter = et.gameObject.AddComponent<TreeCutter>();
            cutter.To = r;
        }
    }

    /// <summary>
    /// Handles the one-shot dust request set by StartBuilding or the renovation loop. Example: a 10
    /// by 6 footprint gives an emitter radius of 6 / 2 - 1 = 2 and an emission rate of 2.
    /// </summary>
    public void Update()
    {
        if (_startDust)
        {
            _startDust = false;

            if (_constructionParticlesPrefab == null)
            {
                _constructionParticlesPrefab = Resources.Load("Particles/ConstructionSiteParticle") as GameObject;
            }

            _constructionParticles = Instantiate(_constructionParticlesPrefab, this.transform, false);

            // The dust sits on the terrain at the footprint centre, not at the building's own
            // height.
            var height = TerrainGenerator.SampleHeight(MainCollider.bounds.center);

            _constructionParticles.transform.position = new Vector3(MainCollider.bounds.center.x, height, MainCollider.bounds.center.z);
            var ps = _constructionParticles.GetComponentInChildren<ParticleSystem>();
            var shape = ps.shape;
            var em = ps.emission;
            shape.radius = Mathf.Min(this.MainCollider.size.x, this.MainCollider.size.z) / 2 - 1;
            em.rate = shape.radius;

            ps.enableEmission = true;
        }
    }

    /// <summary>
    /// Duplicates are ignored, and the Staff side decides whether the assignment is accepted.
    /// </summary>
    public void AssignStaff(Staff staff)
    {
        if (AssignedStaff.Contains(staff))
        {
            return;
        }

        if (staff.AssignBuilding(this))
        {
            AssignedStaff.Add(staff);
        }
    }

    /// <summary>
    /// Returns the Staff side's answer, and removes the staff member only on success.
    /// </summary>
    public bool UnassignStaff(Staff staff)
    {
        if (staff.UnassignBuilding(this))
        {
            AssignedStaff.Remove(staff);
            return true;
        }
        return false;
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    public void SetSeason(Season s)
    {
    }

    /// <summary>
    /// Each child whose name contains "smoke" gets its own smoke instance, parented to it so that
    /// it follows the child.
    /// </summary>
    private void SetParticles()
    {
        var particles = gameObject.FindChildrenWithNameContains(false, true, "smoke");

        foreach (var item in particles)
        {
            if (_smokePrefab == null)
            {
                _smokePrefab = Resources.Load("Particles/BuildingSmoke") as GameObject;
            }
            var smoke = Instantiate(_smokePrefab, item.transform.position, Quaternion.identity, item.transform);
        }
    }

    /// <summary>
    /// Closest entrance of the given type by full 3D distance, or null when none has that type.
    /// </summary>
    public Entrance GetClosestEntrance(Vector3 position, Entrance.EntranceType type)
    {
        Entrance entrance = null;

        for (int i = 0; i < Entrances.Length; i++)
        {
            if (Entrances[i].Type == type)
            {
                if (entrance == null || Vector3.Distance(Entrances[i].transform.position, position) < Vector3.Distance(entrance.transform.position, position))
                {
                    entrance = Entrances[i];
                }
            }
        }

        return entrance;
    }

    /// <summary>
    /// First looks for the closest entrance of an allowed type whose connector is joined to the
    /// road; if none exists, it accepts any entrance of that type with a connector. Doors are
    /// always allowed and Entrance-type entrances only when entranceEnable is true. Names
    /// containing "exit" are skipped on request. It returns null when Entrances is null or nothing
    /// matches.
    /// </summary>
    public Entrance GetClosestEntranceForStuff(Vector3 position, bool entranceEnable = true, bool excludeFalseExit = false)
    {
        if (Entrances == null)
        {
            return null;
        }

        Entrance entrance = null;

        Entrance.EntranceType[] entTypes;

        if (entranceEnable)
        {
            entTypes = new Entrance.EntranceType[] { Entrance.EntranceType.Door, Entrance.EntranceType.Entrance };
        }
        else
        {
            entTypes = new Entrance.EntranceType[] { Entrance.EntranceType.Door };
        }

        foreach (var ent in Entrances)
        {

            if (excludeFalseExit && ent.gameObject.name.ToLower().Contains("exit"))
            {
                continue;
            }

            foreach (var type in entTypes)
            {
                if (ent.RoadConnector != null && ent.RoadConnector.ConnectToRoad && ent.Type == type)
                {
                    if (entrance == null || Vector3.Distance(ent.transform.position, position) < Vector3.Distance(entrance.transform.position, position))
                    {
                        entrance = ent;
                    }
                }
            }
        }

        if (entrance == null)
        {
            foreach (var ent in Entrances)
            {
                if (excludeFalseExit && ent.gameObject.name.ToLower().Contains("exit"))
                {
                    continue;
                }

                foreach (var type in entTypes)
                {
                    if (ent.RoadConnector != null && ent.Type == type)
                    {
                        if (entrance == null || Vector3.Distance(ent.transform.position, position) < Vector3.Distance(entrance.transform.position, position))
                        {
                            entrance = ent;
                        }
                    }
                }
            }
        }

        return entrance;
    }

    /// <summary>
    /// Closest Door-type entrance by 3D distance, regardless of road connection; null when there is
    /// none.
    /// </summary>
    public Entrance GetClosestDoorForStaff(Vector3 position)
    {
        Entrance entrance = null;

        foreach (var ent in Entrances)
        {
            if (ent.Type == Entrance.EntranceType.Door)
            {
                if (entrance == null || Vector3.Distance(ent.transform.position, position) < Vector3.Distance(entrance.transform.position, position))
                {
                    entrance = ent;
                }
            }
        }

        if (entrance == null)
        {
            foreach (var ent in Entrances)
            {
                if (ent.Type == Entrance.EntranceType.Door)
                {
                    if (entrance == null || Vector3.Distance(ent.transform.position, position) < Vector3.Distance(entrance.transform.position, position))
                    {
                        entrance = ent;
                    }
                }
            }
        }

        return entrance;
    }

    /// <summary>
    /// Three tiers, each tried only when the one before it finds nothing. First, gate, entrance or
    /// slide-up types whose connector reaches the road. Second, those types regardless of road.
    /// Third, any entrance whose connector reaches the road.
    /// </summary>
    public Entrance GetClosestEntranceForMachine(Vector3 position)
    {
        Entrance entrance = null;

        foreach (var ent in Entrances)
        {
            if (ent.RoadConnector != null && ent.RoadConnector.ConnectToRoad)
            {
                if (ent.Type == Entrance.EntranceType.Gate || ent.Type == Entrance.EntranceType.Entrance || ent.Type == Entrance.EntranceType.SlideUp)
                {
                    if (entrance == null || Vector3.Distance(ent.transform.position, position) < Vector3.Distance(entrance.transform.position, position))
                    {
                        entrance = ent;
                    }
                }
            }
        }

        if (entrance == null)
        {
            foreach (var ent in Entrances)
            {
                if (ent.Type == Entrance.EntranceType.Gate || ent.Type == Entrance.EntranceType.Entrance || ent.Type == Entrance.EntranceType.SlideUp)
                {
                    if (entrance == null || Vector3.Distance(ent.transform.position, position) < Vector3.Distance(entrance.transform.position, position))
                    {
                        entrance = ent;
                    }
                }
            }
        }

        if (entrance == null)
        {
            foreach (var ent in Entrances)
            {
                if (ent.RoadConnector != null && ent.RoadConnector.ConnectToRoad)
                {
                    if (entrance == null || Vector3.Distance(ent.transform.position, position) < Vector3.Distance(entrance.transform.position, position))
                    {
                        entrance = ent;
                    }
                }
            }
        }

        return entrance;
    }


    /// <summary>
    /// Hook for subclasses to open their UI; the base class does nothing.
    /// </summary>
    public virtual void ShowModal()
    {

    }

    /// <summary>
    /// Unassigns staff, sells stored resources, removes road connectors and restores the terrain,
    /// except for scarecrows. It then destroys the object and refunds the full GetPrice while under
    /// construction or a quarter once built. Example: GetPrice 1000 on a finished building refunds
    /// 250.
    /// </summary>
    public virtual void Destroy()
    {
        if (AssignedStaff != null)
        {
            foreach (var staff in AssignedStaff)
            {
                staff.UnassignBuilding(this);
            }
        }

        if (StoredResources != null)
        {
            foreach (var res in StoredResources.StoredResourcesList)
            {
                // Each stored resource sells at its latest market price times the stored amount.
                var price = MarketManager.Instance.GetPrices(res.Resource).LastPrice * res.Amount;

                GameManager.Wallet.Sell(res.Resource.DisplayName, price);
            }
        }

        if (RoadConnectors != null)
        {
            foreach (var roadConnector in RoadConnectors)
            {
                roadConnector.Destroy();
            }
        }

        if (!(this is ScarecrowBuilding))
        {
            TerrainGenerator.RestoreTerrain(MainBounds.min, MainBounds.max);
            TerrainGenerator.ResetDetails(MainBounds.min, MainBounds.max);
        }

        TooltipsPanel.Instance.RemoveTooltip(gameObject);
        // Object destruction is deferred to the end of the frame, so the sound and refund below
        // still run.
        Destroy(gameObject);
        UnitySingleton<AudioManager>.Instance.Play("BuildingDemolish", 0.6f);
        GameManager.Wallet.Sell("BUILDING." + Name, GetPrice * (this.IsBeingBuilt ? 1f : 0.25f));
    }

    /// <summary>
    /// Rebuilds the navigation graph over the footprint shrunk by 2 units on each side, at least 1
    /// unit wide, so that the freed ground becomes walkable. It then asks fields and other
    /// buildings within one unit beyond the footprint to refresh their own areas. Example: a 10 by
    /// 10 footprint updates a 6 by 6 area.
    /// </summary>
    void RestorePaths()
    {
        if (TerrainGrid.Instance != null)
        {
            var size = MainBounds.size - new Vector3(4, 0, 4);
            size = new Vector3(Mathf.Max(1, size.x), size.y, Mathf.Max(1, size.z));
            TerrainGrid.Instance.UpdateAstar(new GraphUpdateObject(new Bounds(MainBounds.center, size)));
        }

        var colls = Physics.OverlapBox(MainCollider.bounds.center, MainCollider.size / 2 + Vector3.one, Quaternion.identity, LayerMask.GetMask("Building", "Field"));

        foreach (var item in colls)
        {
            var field = item.GetComponent<Assets.Scripts.Field>();

            if (field != null)
            {
                field.StartCoroutine(field.LateUpdatePaths());
            }

            var bs = item.GetComponentInParent<Building>();
            if (bs != null && bs != this)
            {
                bs.StartCoroutine(bs.LateUpdatePaths());
            }
        }
    }

    /// <summary>
    /// Waits two frames so that terrain and collider changes settle first. It then updates the
    /// navigation graph over the shrunk footprint, with a height of 100 to cover the whole column
    /// and sides no smaller than 0.1.
    /// </summary>
    public IEnumerator LateUpdatePaths()
    {
        yield return null;
        yield return null;

        if (TerrainGrid.Instance != null)
        {
            var size = MainBounds.size - new Vector3(4, 0, 4);
            size = new Vector3(Mathf.Max(.1f, size.x), 100, Mathf.Max(.1f, size.z));
            TerrainGrid.Instance.UpdateAstar(new GraphUpdateObject(new Bounds(MainBounds.center, size)));
        }
    }

    void OnDestroy()
    {
        // Selectors never registered or changed paths, so there is nothing to undo.
        if (IsSelector)
            return;

        if (LogisticManager.Instance)
        {
            LogisticManager.Instance.Unregister(this);
        }

        // Any open modal showing this building is closed so that it does not reference a destroyed
        // object.
        var bmodals = FindObjectsOfType<BuildingModal>();

        for (int i = 0; i < bmodals.Length; i++)
        {
            if (bmodals[i].Building == this)
            {
                bmodals[i].Close();
            }
        }

        // RestorePaths reads MainCollider, so it runs only while that reference still exists.
        if (MainCollider != null)
        {
            RestorePaths();
        }

        if (TooltipAbove != null)
        {
            Destroy(TooltipAbove.gameObject);
        }
    }

    /// <summary>
    /// A child named "overridenrc" under the entrance is used as the connector as it is, flattened
    /// to local height 0. Otherwise, when the entrance lies inside the main collider bounds, the
    /// method finds the nearest point on the bounds surface along plus or minus x and z. It places
    /// the connector 2 units beyond that point, facing outward.
    /// </summary>
    private RoadConnector CreateRoadConnectorGameObjectOnEntrance(Entrance entrance)
    {
        var overriden = entrance.gameObject.FindChildrenWithNameContains(false, true, "overridenrc");

        if (overriden.Count > 0)
        {
            var overridenGo = overriden[0];
            var overridenRoadConnector = overridenGo.AddComponent<RoadConnector>();
            overridenRoadConnector.building = this;
            overridenRoadConnector.transform.localPosition = new Vector3(overridenRoadConnector.transform.localPosition.x, 0, overridenRoadConnector.transform.localPosition.z);
            overridenRoadConnector.Dir = overridenGo.transform.forward;

            overridenRoadConnector.Entrance = entrance;
            entrance.RoadConnector = overridenRoadConnector;

            return overridenRoadConnector;
        }

        var minDist = float.MaxValue;
        Vector3 nocollPos = Vector3.zero;
        var pos = entrance.transform.position;

        if (MainCollider.bounds.Contains(entrance.transform.position))
        {
            // Probing from 1000 units away returns the bounds surface point on that side. Example:
            // an entrance at x = 3 inside bounds from -5 to 5 finds x = 5 at distance 2, beating x
            // = -5 at distance 8.
            pos = entrance.transform.position + Vector3.left * 1000;
            pos = MainCollider.ClosestPointOnBounds(pos);
            if (Vector3.Distance(pos, entrance.transform.position) < minDist)
            {
                minDist = Vector3.Distance(pos, entrance.transform.position);
                nocollPos = pos;
            }

            pos = entrance.transform.position + Vector3.right * 1000;
            pos = MainCollider.ClosestPointOnBounds(pos);
            if (Vector3.Distance(pos, entrance.transform.position) < minDist)
            {
                minDist = Vector3.Distance(pos, entrance.transform.position);
                nocollPos = pos;
            }

            pos = entrance.transform.position + Vector3.forward * 1000;
            pos = MainCollider.ClosestPointOnBounds(pos);
            if (Vector3.Distance(pos, entrance.transform.position) < minDist)
            {
                minDist = Vector3.Distance(pos, entrance.transform.position);
                nocollPos = pos;
            }

            pos = entrance.transform.position + Vector3.back * 1000;
            pos = MainCollider.ClosestPointOnBounds(pos);
            if (Vector3.Distance(pos, entrance.transform.position) < minDist)
            {
                minDist = Vector3.Distance(pos, entrance.transform.position);
                nocollPos = pos;
            }
        }
        else
        {
            // An entrance already outside the bounds gives a zero direction, so the connector sits
            // on the entrance and faces world forward.
            nocollPos = entrance.transform.position;
        }

        var dir = nocollPos - entrance.transform.position;
        pos = nocollPos + dir.normalized * 2;
        var roadcon = new GameObject("roadconnector");
        roadcon.transform.SetParent(this.transform);
        roadcon.transform.position = pos;
        if (dir == Vector3.zero)
        {
            dir = Vector3.forward;
        }
        roadcon.transform.forward = dir;

        var rc = roadcon.AddComponent<RoadConnector>();
        rc.building = this;
        rc.transform.localPosition = new Vector3(rc.transform.localPosition.x, 0, rc.transform.localPosition.z);
        rc.Dir = roadcon.transform.forward;

        rc.Entrance = entrance;
        entrance.RoadConnector = rc;

        if (entrance.transform.childCount > 0)
        {
            // The entrance's first child moves under the new connector, keeping its world
            // position.
            entrance.transform.GetChild(0).SetParent(roadcon.transform, true);
        }

        return rc;
    }

    /// <summary>
    /// Returns the cached footprint, which stays valid after BuildCompleted disables the collider.
    /// </summary>
    public Bounds GetBounds()
    {
        return MainBounds;
    }

    /// <summary>
    /// Call.Listener callback; a building takes no action when a call finishes.
    /// </summary>
    public void JobFinished(Call call = null)
    {

    }

    /// <summary>
    /// Nearest entrance by horizontal distance only. On ties the first one in the array wins, and
    /// an empty array gives null.
    /// </summary>
    public Entrance GetNearestEntrance(Vector3 pos)
    {
        Entrance nearestEntrance = null;
        var minDist = float.MaxValue;

        for (int i = 0; i < Entrances.Length; i++)
        {
            var dist = pos.XZDistance(Entrances[i].transform.position);
            if (dist < minDist || nearestEntrance == null)
            {
                nearestEntrance = Entrances[i];
                minDist = dist;
            }
        }

        return nearestEntrance;
    }

    /// <summary>
    /// Same search as the overload above, over a caller-supplied array.
    /// </summary>
    public Entrance GetNearestEntrance(Entrance[] entrances, Vector3 pos)
    {
        Entrance nearestEntrance = null;
        var minDist = float.MaxValue;

        for (int i = 0; i < entrances.Length; i++)
        {
            var dist = pos.XZDistance(entrances[i].transform.position);
            if (dist < minDist || nearestEntrance == null)
            {
                nearestEntrance = entrances[i];
                minDist = dist;
            }
        }

        return nearestEntrance;
    }

    /// <summary>
    /// Cancels any check already running before starting a new one, so only one Seeker exists at a
    /// time.
    /// </summary>
    public virtual void CheckPath()
    {
        BreakSeeker();
        checkerCoroutine = StartCoroutine(PathChecker());
    }

    /// <summary>
    /// After a random delay of 3 to 6 whole seconds, adds a Seeker and requests a vehicle path from
    /// the master road start to each entrance's road point. Only entrances with a connector and a
    /// type other than Door or Entrance are checked. The first failed path removes the seeker,
    /// posts the no-path warning once and stops. If every path succeeds, the warning marker is
    /// removed.
    /// </summary>
    IEnumerator PathChecker()
    {
        yield return new WaitForSeconds(UnityEngine.Random.Range(3, 7));

        seeker = gameObject.AddComponent<Seeker>();
        seeker.startEndModifier = new StartEndModifier { exactEndPoint = StartEndModifier.Exactness.ClosestOnNode, exactStartPoint = StartEndModifier.Exactness.ClosestOnNode };

        for (int i = 0; i < Entrances.Length; i++)
        {
            Entrance entrance = Entrances[i];
            if (entrance.RoadConnector == null || entrance.Type == Entrance.EntranceType.Door || entrance.Type == Entrance.EntranceType.Entrance)
            {
                continue;
            }

            var path = seeker.StartPath(GameManager.MasterRoad.From, entrance.RoadConnector.RoadPoint, null, GraphMaskExt.Vehicles);
            yield return StartCoroutine(path.WaitForPath());
            if (seeker.IsDone())
            {
                // A path counts as failed when it is null, ended in an error, or has no points.
                if (path == null || path.CompleteState == PathCompleteState.Error || path.vectorPath.Count == 0)
                {
                    BreakSeeker();

                    if (!IsWaitingForPath)
                    {
                        SetNoPath();
                    }

                    yield break;
                }
            }
        }

        this.TooltipAbove.Remove("exclamation");
        IsWaitingForPath = false;
    }


    /// <summary>
    /// Unity's overloaded equality makes `this == null` true once the component has been destroyed,
    /// so a late call does nothing.
    /// </summary>
    void BreakSeeker()
    {
        if (this == null)
        {
            return;
        }

        if (checkerCoroutine != null)
        {
            StopCoroutine(checkerCoroutine);
            checkerCoroutine = null;
        }

        if (seeker == null)
        {
            return;
        }

        seeker.CancelCurrentPathRequest();
        Destroy(seeker);
    }

    /// <summary>
    /// Posts the warning message and the exclamation marker, then sets IsWaitingForPath so that
    /// later failures do not post the message again.
    /// </summary>
    void SetNoPath()
    {
        MessagesManager.Instance.AddMessage(true, "BuildingNoPath", this, gameObject);

        this.TooltipAbove.Add("exclamation");

        IsWaitingForPath = true;
    }

    /// <summary>
    /// Spawns a fresh instance of the first registered prefab with the same Name at this building's
    /// pose, with the given renovation stage, under the user objects root. It then demolishes this
    /// building through Destroy, including its refund and terrain restore.
    /// </summary>
    public void ReloadBuilding(int renovationStageNumber)
    {
        var position = transform.position;
        var rotation = transform.rotation;

        GameManager.UIModelView.HideProjector();

        var fb = GameManager.Buildings.Where(b => b.Name == Name).FirstOrDefault();
        var clone = Instantiate(fb);
        clone.transform.position = position;
        clone.transform.rotation = rotation;
        clone.RenovationStage = renovationStageNumber;
        clone.transform.parent = GameManager.UserObjectsRoot.transform;

        Destroy();
    }

    /// <summary>
    /// Refreshes only the first opened BuildingModal bound to this building, if any.
    /// </summary>
    public void RefreshModalIfExists()
    {
        var modal = GameManager.UIModelView.OpenedModals.FirstOrDefault(item => item is BuildingModal && (item as BuildingModal).Building == this);

        if (modal != null) modal.Refresh();
    }

    /// <summary>
    /// The name is recorded and price is charged only the first time. The matching "upgrade_"
    /// children are shown on every call, which lets BuildCompleted reapply saved upgrades without
    /// charging again.
    /// </summary>
    public void AddUpgrade(string name, float price = 0)
    {
        if (!HasUpgrade(name))
        {
            UpgradesInstalled.Add(name);
            GameManager.Wallet.Pay("BUILDING.UPGRADE." + name, price);
        }

        // Children are activated and all their meshes enabled, because Start hid every renderer.
        var items = gameObject.FindChildrenWithNameContains(false, true, "upgrade_" + name);

        foreach (var item in items)
        {
            item.SetActive(true);

            var meshes = item.GetComponentsInChildren<MeshRenderer>();

            foreach (var mesh in meshes)
            {
                mesh.enabled = true;
            }
        }
    }

    public bool HasUpgrade(string name)
    {
        return UpgradesInstalled.Contains(name);
    }

    /// <summary>
    /// Re-enables the mesh on each entrance object that still exists; entrances without a
    /// MeshRenderer are skipped.
    /// </summary>
    public void EnableEntrances()
    {
        foreach (var e in Entrances)
        {
            if (e != null && e.gameObject != null)
            {
                var mr = e.gameObject.GetComponent<MeshRenderer>();

                if (mr != null)
                    mr.enabled = true;
            }
        }
    }
}
