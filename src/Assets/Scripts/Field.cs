/*
 * Runs one rectangular crop field as a Unity component. On Start it builds a terrain-hugging mesh
 * from Bounds, registers with LogisticManager and the minimap, and starts coroutines that simulate
 * each game day, spawn birds, push texture colours to the mesh and restore a saved model. Each
 * farm job follows the same path: a public entry method such as Plowing, Sowing, Watering or
 * Harvesting sets State and registers a Call with LogisticManager. The call then reports back
 * through the listener methods (Cultivated, Sown, FinishSowing, FinishHarvesting and so on), which
 * update the quality values and plant groups. Every State assignment is forwarded to
 * ContractsManager and the tooltip. Init or LoadModel must run before Start, because Start reads
 * Bounds and the saved model.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Contracts;
using Assets.Scripts.Machines;
using Assets.Scripts.Tasks;
using I2.Loc;
using Pathfinding;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Assets.Scripts
{
    /// <summary>
    /// Implements one listener interface per Call type, so each job can report progress and
    /// completion back to the field. State is the central variable: the entry methods move it into
    /// a working state, and the listener callbacks move it to a finished state. FieldIsFreeToWork
    /// treats the working states as busy.
    /// </summary>
    [AddComponentMenu("Farm Manager/Field")]
    public class Field : MonoBehaviour, ISavable, CultivatingCall.Listener, FertilizingCall.Listener, FieldCall.Listener, WateringCall.WateringCallListener, SprayingCall.Listener, HarvestingCall.HarvestingCallListener, RakingCall.Listener, SowingCall.SowingCallListener, PositionsCall.Listener, Call.Listener
    {
        /// <summary>
        /// Workers attached to the current job through SetStaff. ResetStaffAndMachines clears the
        /// list when a job finishes. The list is created in Start, so SetStaff needs Start to have
        /// run.
        /// </summary>
        private List<Staff> HiredWorkers;

        private List<Machine> WorkingMachines;
        /// <summary>
        /// Backing value for JobWorking. Job start methods set it to true, and HasJobFinished sets
        /// it back to false once the call has left LogisticManager.
        /// </summary>
        private bool _fieldJobWorking;
        public bool DidLastProcessUsedMachine;
        public bool ModalActive;
        /// <summary>
        /// Progress of the running job. Progress returns it for states that have no growth-based
        /// value. Calls set it through SetProgress, and it is reset to 0 when sowing starts and
        /// when HasJobFinished runs.
        /// </summary>
        private float _progress;
        /// <summary>
        /// Backing value for State. DailyCoroutine, GrowingPlantOnField and FieldIsFreeToWork read
        /// it directly, which bypasses the setter's notifications.
        /// </summary>
        private FieldState _state;

        #region Serializble properties

        /// <summary>
        /// Reported to ContractsManager and shown in the harvest message by Cut, floored to a whole
        /// number in the message.
        /// </summary>
        public float HarvestAmount;
        /// <summary>
        /// Each IsSprayed value is 0 or 1 after Sprayed. DailyCoroutine multiplies the matching
        /// disease chance by (1 - value), so a value of 1 blocks that disease. WinterStarted lerps
        /// it back to 0.
        /// </summary>
        public float IsSprayedInsects;
        public float IsSprayedFungs;
        public float IsSprayedHerbs;
        public float SprayedQuality;
        /// <summary>
        /// Starts at 0.5. Below 0.1 it counts as unfertilised: Quality drops its 0.3 fertiliser
        /// term, and IncrementOverripe adds 1 to the daily rot rate.
        /// </summary>
        public float FertilizedQuality = 0.5f;
        /// <summary>
        /// Plowing caps CultivatedQuality at 1 - PlowedQuality. SetTexture paints the clamped
        /// difference PlowedQuality - CultivatedQuality into the red channel.
        /// </summary>
        public float PlowedQuality;
        public float CultivatedQuality;
        /// <summary>
        /// Soil moisture. DailyCoroutine clamps it to 0..1.2 and the Water methods clamp it to
        /// 0..1. Below 0.2 counts as dried (IsDried), and above 1 reduces Quality.
        /// </summary>
        public float Humidity;
        /// <summary>
        /// Weed level on an idle field. It rises by 1/90 per free day, cultivating resets it to 0,
        /// and SetTexture uses Overgrown/2.5 for the blue channel.
        /// </summary>
        public float Overgrown;
        public float GrassAmount;

        #endregion Serializble properties

        #region Non serializable properties

        /// <summary>
        /// Gates the daily growth step in DailyCoroutine. It is set by FinishSowing,
        /// FinishSpraying, RestartGrowth and SpringStarted, and cleared by FinishHarvesting and
        /// ClearPlant.
        /// </summary>
        private bool IsGrowing = false; // Rośnie na polu?
        private TooltipAbove _tooltipAbove;

        /// <summary>
        /// Zmienna odpowiadająca za stworzona zakładke pole <see cref="TooltipAboveField"/>
        /// </summary>
        public TooltipAboveField TooltipAboveField;

        /// <summary>
        /// Localisation key recomputed each day while plants grow. The last matching check wins;
        /// null means no warning.
        /// </summary>
        public string WarningMessage;
        /// <summary>
        /// Created in Awake so that it exists before Start sizes it and builds the mesh from its
        /// bounds.
        /// </summary>
        private BoxCollider _collider;
        /// <summary>
        /// Per-field copy of the plant material, so wind settings do not change the shared asset.
        /// ClearPlant resets it to null, so the next PrepareFieldForSowing copies the material of
        /// the new crop.
        /// </summary>
        private Material _material;
        /// <summary>
        /// Plant mesh groups. Start sets an empty array, ClearPlant replaces it with an empty
        /// array, and DestroyField sets it to null; loops over it must handle both cases.
        /// </summary>
        private PlantCombinedMeshInfo[] _plantCombinedMeshInfos;
        /// <summary>
        /// Decorative birds spawned by SpawnBirdsCoroutine. Entries whose objects were destroyed
        /// are pruned on each tick before the cap is checked.
        /// </summary>
        private List<ExternalBird> _birds;
        /// <summary>
        /// Birds that belong to an active bird task. ScareBirds removes them one by one, and an
        /// empty list completes the task.
        /// </summary>
        private List<ExternalBird> birdsTaskList;
        private MiniTask task;
        private Vector3 startPos;
        public GlasshouseBuilding GlassHouse;

        #region temp

        /// <summary>
        /// Per-day markers set by watering, spraying and harvesting, and reset together at the end
        /// of each DailyCoroutine iteration.
        /// </summary>
        public bool bWatered,
            bSprayed,
            bHarvested;

        #endregion temp

        #endregion Non serializable properties

        #region Serializable properties 2

        /// <summary>
        /// Mesh pola
        /// </summary>
        private Mesh _mesh;

        /// <summary>
        /// Instance of GameManager.FieldBaseMaterial owned by this field. Start sets its
        /// _SizeX/_SizeY and glasshouse keyword.
        /// </summary>
        public Material fieldMaterial;
        /// <summary>
        /// Loose cut crop lying on the field. Entries are added to hayRenderer.go at the same time,
        /// and removals must update both the list and the renderer.
        /// </summary>
        public List<Hay> Hay = new List<Hay>();

        public List<HayPile> HayPiles = new List<HayPile>();
        public List<Bale> Bales = new List<Bale>();
        /// <summary>
        /// Field footprint with a height of 100 centred on the field position. CreateHay ignores
        /// any position outside it.
        /// </summary>
        private Bounds MeshesBounds;
        /// <summary>
        /// CPU copies of the mesh vertex colours and second UV set. The *OnSelection and SetTexture
        /// methods edit them and set updateMesh. SetTextureCoroutine then writes colors into the
        /// mesh at most once per real second.
        /// </summary>
        private Color32[] colors;
        private Vector2[] uvs;
        private bool updateMesh;

        #endregion Serializable properties 2

        #region Non serializable properties 2

        /// <summary>
        /// Counts SetOverripe calls, that is, days. It is reset to 0 at the end of winter and by
        /// ClearPlant.
        /// </summary>
        public int daysAfterOverripe;
        /// <summary>
        /// Display number of the field. Start raises it to one more than the highest Counter of the
        /// other registered fields.
        /// </summary>
        public int Counter = 1;
        private float _plantsQuality;
        /// <summary>
        /// Humidity gain per watered plant during a watering job. A nonzero value tells
        /// DailyCoroutine to skip the state-based drying and the dry-tooltip update. FinishWatering
        /// sets it back to 0.
        /// </summary>
        private float _wateringIncrement;
        /// <summary>
        /// Local-space vertex positions of the field mesh, tested against selection boxes when
        /// painting colours or UVs.
        /// </summary>
        public List<Vector3> meshVertices = new List<Vector3>();
        /// <summary>
        /// Chemical of the spraying job in progress. IncrementOverripe treats a disease of the same
        /// chemical type as being fought while State is Spraying.
        /// </summary>
        private ChemicalResource sprayingResource;

        #endregion Non serializable properties 2

        public Assets.Scripts.Fields.HayRenderer hayRenderer;
        public Assets.Scripts.Fields.HaypileRenderer haypileRenderer;
        private bool _birdsOutline;

        /// <summary>
        /// Multiplier on Quality. A failed bird task sets it to 0.5, which halves Quality;
        /// cultivating or clearing the field sets it back to 1.
        /// </summary>
        public float FieldDevastedQuality = 1;

        /// <summary>
        /// Set by LoadModel. A non-null value makes Start skip the new-field contract events and
        /// makes RestoreModel apply the saved values.
        /// </summary>
        private FieldSerializableModel _castModel;
        public float UpDistance;
        private Coroutine RecalculateCombinedMesh;

        /// <summary>
        /// Set when this field's calls are interrupted by destruction or snow, and cleared by
        /// HasJobFinished.
        /// </summary>
        public bool WorkInterrupted;

        #region Serializable properties 

        public float CurrentStateProgress { get; private set; }

        /// <summary>
        /// Start sets it to !FieldIsFreeToWork(). Job entry methods set it to true, and
        /// HasJobFinished clears it after the call is gone.
        /// </summary>
        public bool JobWorking
        {
            get { return _fieldJobWorking; }
            set
            {
                _fieldJobWorking = value;
            }
        }

        /// <summary>
        /// Value for progress bars. Idle and dead fields show 0, growing and fruiting fields show
        /// Growth, cut fields show 1, and working states show the job's _progress. For example,
        /// Seeding with _progress 0.4 gives 0.4.
        /// </summary>
        public float Progress
        {
            get
            {
                switch (State)
                {
                    case FieldState.None:
                    case FieldState.Dead:
                        return 0;
                    case FieldState.Growth:
                    case FieldState.Fruiting:
                        return Growth;
                    case FieldState.Cut:
                        return 1;
                    default:
                        return _progress;
                }
            }
        }

        /// <summary>
        /// Same as Progress except in Fruiting, where the tab shows the field Quality instead of a
        /// fixed growth of 1.
        /// </summary>
        public float ProgressForTab
        {
            get
            {
                switch (State)
                {
                    case FieldState.None:
                    case FieldState.Dead:
                        return 0;
                    case FieldState.Growth:
                        return Growth;
                    case FieldState.Fruiting:
                        return Quality;
                    case FieldState.Cut:
                        return 1;
                    default:
                        return _progress;
                }
            }
        }

        /// <summary>
        /// Start generates a new Guid only when LoadModel has not supplied one, so saved fields
        /// keep their identity.
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// Set by Init. Start, the pathfinding updates, the entrance helpers and CreateHayPile all
        /// depend on it being the field rectangle in world space.
        /// </summary>
        public Bounds Bounds { get; private set; }

        public SeedResource Resource { get; set; }

        /// <summary>
        /// Every assignment notifies ContractsManager and refreshes the field tab, even when the
        /// value is unchanged. Writes to _state skip both.
        /// </summary>
        public FieldState State
        {
            get { return _state; }
            set
            {
                _state = value;
                ContractsManager.Instance.FieldState(State);

                if (TooltipAboveField != null)
                    this.TooltipAboveField.Change();
            }
        }

        /// <summary>
        /// Orientation flag. It selects the mesh layout, swaps the plant density axes, sets the
        /// plant rotation and picks which edges GetEntrancePosition uses.
        /// </summary>
        public bool IsWiderThanLonger
        {
            get { return (Bounds.size.x > Bounds.size.z); }
        }

        /// <summary>
        /// Set once in Start from the x and z extents of Bounds.
        /// </summary>
        public Vector2 FieldSize { get; private set; }

        public float FieldSizeInSqM
        {
            get { return FieldSize.x * FieldSize.y; }
        }

        /// <summary>
        /// Area in square metres divided by 10,000 and rounded to three decimals. For example, a 40
        /// x 25 field of 1000 m² gives 0.1.
        /// </summary>
        public float FieldSizeInHa
        {
            get { return (float)System.Math.Round(FieldSizeInSqM / 10000f, 3); }
        }

        public bool HasHerbs { get; set; }

        public bool HasFungs { get; set; }

        public bool HasInsects { get; set; }

        public float HumidityClamped
        {
            get { return Mathf.Clamp01(Humidity); }
        }

        /// <summary>
        /// True above 1.25. It joins IsDried in triggering warnings, the dry tooltip and the extra
        /// rot term.
        /// </summary>
        public bool IsGuided
        {
            get { return Humidity > 1.25f; }
        }

        public bool IsDried
        {
            get { return Humidity < 0.2f; }
        }

        public float Growth { get; set; }

        public float Overripe { get; set; }

        /// <summary>
        /// Created on first access. The this != null and gameObject checks use Unity's
        /// destroyed-object comparison, so after destruction no new tooltip is created and the
        /// stored one is returned.
        /// </summary>
        public TooltipAbove TooltipAbove
        {
            get
            {
                if (_tooltipAbove == null && this != null && this.gameObject != null)
                {
                    _tooltipAbove = TooltipAbove.Create(this.gameObject);
                }
                return _tooltipAbove;
            }
        }

        #endregion Serializable properties

        /// <summary>
        /// Set by DestroyField. Texture updates, overripe growth, sowing and hay-pile creation stop
        /// early once it is true.
        /// </summary>
        public bool DestroyThisField { get; private set; }

        public bool DevelopmentDoNotShiftTerrain { get; set; }

        /// <summary>
        /// Cleared on each PrepareFieldForSowing, which adds one empty list per plant group.
        /// GetPlantsPositions reads it before falling back to the mesh groups.
        /// </summary>
        public List<List<Plant>> PlantsInRows { get; private set; }

        public bool IsGlassHouse
        {
            get
            {
                return GlassHouse != null;
            }
        }

        /// <summary>
        /// Set while a bird task is active on this field; ShowModal refuses to open while it is
        /// true.
        /// </summary>
        public bool birdsOnField { get; private set; }

        /// <summary>
        /// Number of task birds still on the field. It returns 0 when the list is null.
        /// </summary>
        public float birdsOnFieldCurrentTask
        {
            get
            {
                return birdsTaskList?.Count() ?? 0;
            }
        }


        #region MonoBehaviour methods

        /// <summary>
        /// The collider is added in Awake so that Start can read _collider.bounds when it builds
        /// the mesh.
        /// </summary>
        private void Awake()
        {
            _collider = gameObject.AddComponent<BoxCollider>();
        }

        /// <summary>
        /// Order matters here: Bounds from Init sizes a flat collider, the collider bounds feed
        /// mesh and terrain generation, and the collider is then resized to its final height.
        /// </summary>
        private void Start()
        {
            // Keeps the Id restored by LoadModel; only a new field gets a fresh Guid.
            if (Id == default(Guid)) Id = Guid.NewGuid();

            // Defaults for a new field. For a loaded field, RestoreModel overwrites them later in
            // this method, because StartCoroutine runs that coroutine synchronously up to its
            // first yield.
            Humidity = 0.5f; //normalne od 0 do 1
            GrassAmount = 0.5f; // normalne od 0 do 1
            HiredWorkers = new List<Staff>();
            WorkingMachines = new List<Machine>();

            PlantsInRows = new List<List<Plant>>();

            birdsTaskList = new List<ExternalBird>();

            LogisticManager.Instance.Register(this);

            SprayedQuality = 1;
            Overgrown = 1;

            // A flat collider of the field size, centred on the object, so that
            // _collider.bounds.min and max give the footprint used below.
            _collider.center = Vector3.zero;
            _collider.size = new Vector3(Bounds.size.x, 0f, Bounds.size.z);
            _collider.isTrigger = true;

            // Tall box used by CreateHay to reject hay positions outside the field.
            MeshesBounds = new Bounds(transform.position, new Vector3(Bounds.size.x, 100f, Bounds.size.z));

            MiniMap.Instance.AddField(this);

            FieldSize = new Vector2(Bounds.size.x, Bounds.size.z);

            // The object is centred vertically between the lowest and highest terrain heights
            // under the field. For example, a minimum of 10 and a maximum of 12 place it at 11.
            var min = TerrainGenerator.MinHeight(Bounds);
            var max = TerrainGenerator.MaxHeight(Bounds);
            transform.position = new Vector3(transform.position.x, (max + min) / 2f, transform.position.z);

            // The height callback lifts vertices on the border (x or z equal to 0 or 1 in the
            // coordinates passed to it) by 0.0005 and inner vertices by 0.002, so the mesh sits
            // just above the terrain.
            _mesh = TerrainGenerator.GetMesh(_collider.bounds.min, _collider.bounds.max, transform.position,
                v3 =>
                {
                    if (v3.x == 0 || v3.x == 1 || v3.z == 0 || v3.z == 1)
                        return v3.y + 0.0005f;
                    return v3.y + 0.002f;
                }, IsWiderThanLonger);

            MeshFilter mf = gameObject.AddComponent<MeshFilter>();
            mf.sharedMesh = _mesh;

            
            MeshRenderer mr = gameObject.AddComponent<MeshRenderer>();
            // A new material per field, so that the size and keyword settings below do not change
            // the shared base material.
            fieldMaterial = new Material(GameManager.FieldBaseMaterial);
            // Size values are swapped for wide fields, matching the orientation passed to GetMesh.
            fieldMaterial.SetFloat("_SizeX", IsWiderThanLonger ? _collider.size.z : _collider.size.x);
            fieldMaterial.SetFloat("_SizeY", IsWiderThanLonger ? _collider.size.x : _collider.size.z);
            if (GlassHouse != null)
            {
                fieldMaterial.EnableKeyword("GLASSHOUSE_ON");
            }
            else
            {
                fieldMaterial.EnableKeyword("GLASSHOUSE_OFF");
            }

            mr.material = fieldMaterial;

            mr.receiveShadows = true;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Lowers the terrain border by 0.001 and raises the interior by 0.00095. The
            // development flag DontUpdateFields skips this.
            if (!DevelopementHelper.Instance.DontUpdateFields)
            {
                TerrainGenerator.ChangeTerrain(_collider.bounds.min, _collider.bounds.max, v3 =>
                {
                    if (v3.x == 0 || v3.x == 1 || v3.z == 0 || v3.z == 1)
                        return v3.y - 0.001f;
                    return v3.y + 0.00095f;
                });
            }

            // Final collider: 0.01 smaller than the field in x and z, and tall enough to cover the
            // terrain height range, with at least 0.5 plus 0.05. For example, a range of 2 gives
            // 2.05 and a range of 0.2 gives 0.55.
            _collider.size = new Vector3(Bounds.size.x - 0.01f, Mathf.Max(0.5f, (max - min)) + 0.05f, Bounds.size.z - 0.01f);

            gameObject.layer = LayerMask.NameToLayer("Field");
            // Caches vertices for the selection tests in SetTextureOnSelectionCoroutine and
            // SetUVOnSelection.
            meshVertices = _mesh.vertices.ToList();

            State = FieldState.None;
            // An empty array, so loops over the groups run safely before anything is sown.
            _plantCombinedMeshInfos = new PlantCombinedMeshInfo[0];

            // Builds the first uniform colour from the default humidity and weed values.
            SetTexture();

            TerrainGenerator.ClearDetails(_collider.bounds.min, _collider.bounds.max, true);

            // LateUpdatePaths blocks the path graph after one second. RestoreModel applies any
            // saved state at once. The remaining coroutines drive the day cycle, birds and mesh
            // colour updates.
            StartCoroutine(LateUpdatePaths());
            StartCoroutine(RestoreModel());
            StartCoroutine(DailyCoroutine());
            StartCoroutine(SpawnBirdsCoroutine());
            StartCoroutine(SetTextureCoroutine());
            // Loaded fields can restore a working state, so JobWorking follows FieldIsFreeToWork.
            JobWorking = !FieldIsFreeToWork();
            startPos = transform.position;
            // Only newly built fields raise the contract events; a field restored by LoadModel has
            // _castModel set.
            if (_castModel == null)
            {
                ContractsManager.Instance.OnCreateAField(Bounds);
                ContractsManager.Instance.NewField(this);
            }
            TooltipAboveField = TooltipAboveField.Create(this);

            // For example, if other fields have Counters 1 and 3, this field ends with 4. The
            // field itself is skipped.
            var listOfFields = LogisticManager.Instance.Fields;
            foreach (var field in listOfFields)
            {
                if (field != this)
                {
                    if (field.Counter >= Counter)
                        Counter = field.Counter + 1;
                }
            }
        }

        /// <summary>
        /// Rebuilds the field mesh over a footprint widened by 0.1 on each side in x and z. It then
        /// re-reads the colour and UV arrays through SetTexture, and restarts the combined-mesh
        /// coroutine when a crop is present.
        /// </summary>
        public void SetMesh()
        {
            _mesh = TerrainGenerator.GetMesh(_collider.bounds.min - new Vector3(0.1f, 0.0f, 0.1f), _collider.bounds.max + new Vector3(0.1f, 0.0f, 0.1f), transform.position,
                 v3 =>
                 {
                     if (v3.x == 0 || v3.x == 1 || v3.z == 0 || v3.z == 1)
                         return v3.y + 0.0005f;
                     return v3.y + 0.002f;
                 }, IsWiderThanLonger);


            MeshFilter mf = gameObject.GetComponent<MeshFilter>();
            mf.sharedMesh = _mesh;


            meshVertices = _mesh.vertices.ToList();

            // Glasshouse plants get no wind, outdoor plants get full wind.
            if (_material != null && _material.HasProperty("_WindMultiplier"))
                _material.SetFloat("_WindMultiplier", IsGlassHouse ? 0 : 1);


            // Clearing the cached arrays makes SetTexture copy them from the new mesh, whose
            // vertex count can differ.
            uvs = null;
            colors = null;
            SetTexture();

            // Each plant's local matrix is recalculated. Any earlier RecalculateCombinedMesh
            // coroutine is stopped before a new one starts, so only one runs at a time.
            if (Resource != null && _plantCombinedMeshInfos != null)
            {
                foreach (var group in _plantCombinedMeshInfos)
                {
                    foreach (var plant in group.Plants)
                    {
                        var position = new Vector3(plant.Position.x, TerrainGenerator.SampleHeight(plant.AbsolutePosition, true) - group.Object.transform.position.y, plant.Position.z);
                        plant.RecalculateLocalMatrix();
                    }
                }

                if(RecalculateCombinedMesh != null)
                    StopCoroutine(this.RecalculateCombinedMesh);
                this.RecalculateCombinedMesh = StartCoroutine(RecalculateCombinedMeshCoroutine());
            }
        }

        /// <summary>
        /// After a 10-second delay, and then every 10 seconds, it may add one bird with a 50%
        /// chance. The cap is sqrt(area)/7; for example, 2401 m² gives 49/7 = 7 birds. Glasshouses
        /// stop right after the list is created.
        /// </summary>
        private IEnumerator SpawnBirdsCoroutine()
        {
            var yieldBirdsTime = new WaitForSeconds(10);
            yield return yieldBirdsTime;

            if (this._birds == null)
                this._birds = new List<ExternalBird>();

            if (IsGlassHouse)
                yield break;

            var maxBirdsCount = Mathf.Sqrt(this.FieldSizeInSqM) / 7;

            while (true)
            {
                // Destroyed birds compare equal to null in Unity; removing them frees room under
                // the cap.
                var birdsToRemove = this._birds.Where(b => b == null).ToList();
                foreach (var birdToRemove in birdsToRemove)
                {
                    this._birds.Remove(birdToRemove);
                }

                // No birds come in winter. They come on bare, plowed or cultivated fields, and on
                // growing fields below 80% growth.
                if(SeasonsManager.Instance.CurrentSeason != Season.Winter)
                { 
                    switch (State)
                    {
                        case FieldState.None:
                        case FieldState.Plowed:
                        case FieldState.Cultivated:
                            if (this._birds.Count < maxBirdsCount)
                            {
                                if (Random.value < 0.5f)
                                {
                                    var newBird = FieldBird.Spawn(this);
                                    this._birds.Add(newBird);
                                }
                            }
                            break;
                        case FieldState.Growth:
                            if (this.Growth < 0.8f)
                            {
                                if (this._birds.Count < maxBirdsCount)
                                {
                                    if (Random.value < 0.5f)
                                    {
                                        var newBird = FieldBird.Spawn(this);
                                        this._birds.Add(newBird);
                                    }
                                }
                            }
                            break;
                    }
                }

                yield return yieldBirdsTime;
            }
        }



        /// <summary>
        /// One second after Start, marks the field area as unwalkable in the pathfinding graph.
        /// </summary>
        public IEnumerator LateUpdatePaths()
        {
            yield return new WaitForSeconds(1f);
            TerrainGrid.Instance.UpdateAstar(new GraphUpdateObject(GetBoundsForPath()) { modifyWalkability = true, setWalkability = false });
        }

        /// <summary>
        /// On destruction, makes the whole Bounds rectangle walkable again. It is skipped when the
        /// terrain grid singleton is already gone.
        /// </summary>
        private void RestorePaths()
        {
            if (TerrainGrid.Instance != null)
                TerrainGrid.Instance.UpdateAstar(new GraphUpdateObject(new Bounds(Bounds.center, Bounds.size)) { modifyWalkability = true, setWalkability = true });
        }

        /// <summary>
        /// Snaps points 3 units inside each corner to the nearest nodes of graph 1. It then shrinks
        /// the span between them by 4 on each axis and uses a height of 200. For example, nodes at
        /// x = 3 and x = 37 give a width of 30.
        /// </summary>
        private Bounds GetBoundsForPath()
        {
            var topGraph = AstarPath.active.graphs[1];

            var nearestToMin = topGraph.GetNearest(Bounds.min + Vector3.one * 3f).node.position;
            var nearestToMax = topGraph.GetNearest(Bounds.max - Vector3.one * 3f).node.position;

            var minVector = (Vector3)nearestToMin;
            var maxVector = (Vector3)nearestToMax;
            var diff = maxVector - minVector - Vector3.one*4.0f;
            diff.y = 200; // 'infinite' height just to make sure we have a large enough area to cover everything

            return new Bounds((minVector + maxVector) / 2.0f, diff);
        }

        /// <summary>
        /// Packs plowed, cracks and overgrown into red, green and blue, each clamped to 0..1 and
        /// scaled to a byte with full alpha. For example, 0.5 becomes 127.
        /// </summary>
        private Color32 GetColor(float plowed, float cracks, float overgrown)
        {
            return new Color32((byte)(Mathf.Clamp01(plowed) * 255), (byte)(Mathf.Clamp01(cracks) * 255), (byte)(Mathf.Clamp01(overgrown) * 255), 255);
        }

        private Vector2 GetUv2(float seeds, float water)
        {
            return new Vector2(seeds, water);
        }

        /// <summary>
        /// Paints every vertex with one colour built from the field values. With Humidity 0.3 the
        /// cracks value is 0.7, giving green 178. Overgrown 1 with GrassAmount 0.2 gives blue from
        /// max(0.4, 0.2) = 0.4.
        /// </summary>
        private void SetTexture()
        {
            var wetness = 1f - HumidityClamped;
            var overgrown = Mathf.Clamp01(Mathf.Max(Overgrown / 2.5f, GrassAmount));
            var cracks = wetness * 1.0f;
            var cultivation = Mathf.Clamp01(PlowedQuality - CultivatedQuality);

            var color = GetColor(cultivation, cracks, overgrown);

            // The arrays are read from the mesh only when null, so later calls keep the edits made
            // by the selection methods.
            if (colors == null)
                colors = _mesh.colors32;

            if (uvs == null)
                uvs = _mesh.uv2;

            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = color;
                Vector2 uv = uvs[i];
                // Each call fades both UV values by 0.067 toward 0. For example, a freshly sown 1
                // reaches 0 after 15 calls.
                uv.x = Mathf.Clamp01(uv.x - 0.067f);
                uv.y = Mathf.Clamp01(uv.y - 0.067f);
                uvs[i] = uv;
            }
            updateMesh = true;//nie będzie aktualizował w każdej klatce tylko tylko wtedy gdy trzeba
        }

        /// <summary>
        /// Uses real-time seconds, so colour updates continue while game time is scaled. Only
        /// colors is written to the mesh here, and only when updateMesh is set.
        /// </summary>
        private IEnumerator SetTextureCoroutine()
        {
            var yieldSec0020 = new WaitForSecondsRealtime(1f);
            while (true)
            {
                if (!DestroyThisField)
                    if (updateMesh)
                    {
                        _mesh.colors32 = colors;
                        updateMesh = false;
                    }

                yield return yieldSec0020;
            }
        }

        /// <summary>
        /// Skipped once the field is being destroyed, because the mesh and arrays may no longer be
        /// valid.
        /// </summary>
        private void SetTextureOnSelection(Color32 color, Vector3 from, Vector3 to)
        {
            if (!DestroyThisField)
                StartCoroutine(this.SetTextureOnSelectionCoroutine(color, from, to));
        }

        /// <summary>
        /// Converts the world-space corners to the field's local space before testing each cached
        /// vertex, and only writes indices that exist in colors. The flush flag is set at the end
        /// of the frame.
        /// </summary>
        private IEnumerator SetTextureOnSelectionCoroutine(Color32 color, Vector3 from, Vector3 to)
        {
            if (meshVertices.Count == 0)
                meshVertices = _mesh.vertices.ToList();

            from -= transform.position;
            to -= transform.position;

            if (colors != null)
                for (int i = meshVertices.Count() - 1; i >= 0; i--)
                {
                    if (i < colors.Count())
                        if (meshVertices[i].NoAllocContains2(from, to))
                        {
                            colors[i] = color;
                        }
                }

            yield return new WaitForEndOfFrame();
            updateMesh = true;//nie będzie aktualizował w każdej klatce tylko tylko wtedy gdy trzeba
        }

        /// <summary>
        /// Synchronous counterpart for UVs. Vertices passing the box test get the given uv2, and
        /// updateMesh is set. It does nothing on a field being destroyed.
        /// </summary>
        private void SetUVOnSelection(Vector2 uv2, Vector3 from, Vector3 to)
        {
            if (!this.DestroyThisField) { 
                if (meshVertices.Count == 0)
                    meshVertices = _mesh.vertices.ToList();

                from -= transform.position;
                to -= transform.position;

                for (int i = meshVertices.Count() - 1; i >= 0; i--)
                {
                    if (meshVertices[i].NoAllocContains2(from, to))
                    {
                        uvs[i] = uv2;
                    }
                }

                updateMesh = true; //nie będzie aktualizował w każdej klatce tylko tylko wtedy gdy trzeba
            }
        }

        #endregion MonoBehaviour methods

        /// <summary>
        /// Runs when winter starts, after any current job ends. It lerps about 60 steps, one every
        /// TimeManager.GameTimeDaysMultiplier seconds: Overripe moves toward 1 and the spray
        /// protection toward 0. Plowing, cultivation and fertiliser decay too, except for perennial
        /// plants or trees.
        /// </summary>
        public IEnumerator WinterStarted()
        {
            yield return new WaitUntil(() => this.FieldIsFreeToWork());
            var overripe = Overripe;
            var isSprayedFungs = IsSprayedFungs;
            var isSprayedHerbs = IsSprayedHerbs;
            var isSprayedInsects = IsSprayedInsects;

            var plowedQuality = PlowedQuality;
            var cultivatedQuality = CultivatedQuality;
            var fertilizedQuality = FertilizedQuality;

            var targetPlowedQuality = PlowedQuality;
            var targetCultivatedQuality = CultivatedQuality;
            var targetFertilizedQuality = FertilizedQuality;

            if (Resource == null)
            {
                // An empty field loses plowing and cultivation and 0.33 of fertiliser. For
                // example, 0.5 becomes 0.17.
                targetPlowedQuality = 0.0f;
                targetCultivatedQuality = 0.0f;
                targetFertilizedQuality = Mathf.Clamp01(FertilizedQuality - 0.33f);
            }
            else if (!this.Resource.Plant.IsTree && !this.Resource.Plant.Perennial)
            {
                // Annual crops lose FertilizeDecrement x GrowingTime of fertiliser. For example,
                // 0.8 - 0.01 x 30 = 0.5. Perennials and trees keep their soil values unchanged.
                targetFertilizedQuality = Mathf.Clamp01(FertilizedQuality - this.Resource.Plant.FertilizeDecrement * this.Resource.Plant.GrowingTime);
                targetPlowedQuality = 0.0f;
                targetCultivatedQuality = 0.0f;
            }

            // Diseases are cleared once at the start, so the lerp below only touches quality
            // values.
            this.RemoveDiseases();

            var iterator = 0.0f;

            do
            {
                yield return new WaitForSeconds(TimeManager.GameTimeDaysMultiplier);
                // Adds 1/60 per step and clamps, so the lerps reach their targets after about 60
                // steps.
                iterator += (1.0f / (60.0f));
                iterator = Mathf.Clamp01(iterator);
                Overripe = Mathf.Lerp(overripe, 1, iterator);
                IsSprayedFungs = Mathf.Lerp(isSprayedFungs, 0, iterator);
                IsSprayedHerbs = Mathf.Lerp(isSprayedHerbs, 0, iterator);
                IsSprayedInsects = Mathf.Lerp(isSprayedInsects, 0, iterator);

                PlowedQuality = Mathf.Lerp(plowedQuality, targetPlowedQuality, iterator);
                CultivatedQuality = Mathf.Lerp(cultivatedQuality, targetCultivatedQuality, iterator);
                FertilizedQuality = Mathf.Lerp(fertilizedQuality, targetFertilizedQuality, iterator);

                if (_plantCombinedMeshInfos != null)
                {
                    for (int c = 0; c < _plantCombinedMeshInfos.Length; c++)
                    {
                        // The first plant of each group receives the overripe value.
                        _plantCombinedMeshInfos[c].Plants[0].Overriping(Overripe);
                    }
                }
            } while (iterator < 1);

            daysAfterOverripe = 0; //tu nie muszę counterem robić, skoro i tak po zimie wszystko normalnieje
        }

        /// <summary>
        /// Interrupts any running job and clears hay, piles and bales. Perennials are revived: dead
        /// and cut flags are cleared, Growth is capped at GrowthAfterHarvest, and growing restarts
        /// with FieldDevastedQuality at 1. Other fields only reset Overripe when empty.
        /// </summary>
        public void SpringStarted()
        {
            SnowInteruptWork();

            if (Resource != null)
            {
                if (Resource.Plant.Perennial)
                {
                    foreach (var meshGroup in _plantCombinedMeshInfos)
                    {

                        var plants = meshGroup.Object.GetComponentsInChildren<Plant>();
                        foreach (var plant in plants)
                        {
                            plant.SetDead(false);
                        }

                        foreach (var mesh in meshGroup.Plants)
                        {
                            mesh.SetIsCut(false);
                        }
                    }

                    Overripe = 0;
                    HasFungs = false;
                    HasFungs = false;
                    HasFungs = false;
                    Growth = Mathf.Min(this.Resource.Plant.GrowthAfterHarvest, Growth);
                    State = FieldState.Growth;
                    IsGrowing = true;

                    FieldDevastedQuality = 1.0f;
                }
            }
            else
            {
                Overripe = 0;
            }
        }

        /// <summary>
        /// Pushes Overripe to every group's visuals and counts another day. DailyCoroutine calls it
        /// once per day.
        /// </summary>
        private void SetOverripe()
        {
            if (_plantCombinedMeshInfos != null)
            {
                for (int c = 0; c < _plantCombinedMeshInfos.Length; c++)
                {
                    _plantCombinedMeshInfos[c].SetOverriping(Overripe);
                }
            }
            daysAfterOverripe++;
        }

        /// <summary>
        /// Main daily simulation, waiting TimeManager.WaitTimeDay seconds between iterations. Each
        /// day it handles moisture, disease rolls, growth and rot, weeds and death. Trailer scenes
        /// skip it entirely.
        /// </summary>
        private IEnumerator DailyCoroutine()
        {
            if (GameManager.TrailerScene)
                yield break;

            while (true)
            {
                yield return new WaitForSeconds(TimeManager.WaitTimeDay);
                if (!IsGlassHouse)
                {
                    var humidity = Humidity;
                    // Outdoor fields change moisture by CurrentHumidityFactor x (0.4 + Humidity) /
                    // 2. For example, a factor of 0.2 with Humidity 0.6 adds 0.1. The result is
                    // clamped to 0..1.2.
                    var drying = SeasonsManager.Instance.CurrentHumidityFactor * (0.4f + humidity) / 2;
                    this.Humidity = Mathf.Clamp(this.Humidity + drying, 0, 1.2f);
                }

                // In a campaign, moisture only starts to vary from step 2. Before that, Humidity
                // is held at 0.8.
                bool canbeDried = Scenerio.Instance != null && Scenerio.Instance.IsCampaign ? Scenerio.Instance.currentStepNumber >= 2 : true;
                if (canbeDried)
                {
                    // A glasshouse with the autowatering upgrade skips the plant-driven drying and
                    // the tooltip update.
                    if (IsGlassHouse && GlassHouse.HasUpgrade("autowatering"))
                    {

                    }
                    else if (_wateringIncrement == 0)
                    {
                        // Growing plants consume 0.01 to 0.04 per day. Fruiting or harvesting
                        // plants consume 0.001 to 0.01.
                        switch (State)
                        {
                            case FieldState.Growth:
                                this.Humidity -= Random.Range(0.01f, 0.04f);
                                break;
                            case FieldState.Fruiting:
                            case FieldState.Harvesting:
                                this.Humidity -= Random.Range(0.001f, 0.01f);
                                break;
                        }


                        if (this.IsDried || this.IsGuided)
                        {
                            TooltipAbove.Add("dry", true, gameObject, false, IsDried ? "FieldDried" : "FieldGuided");
                        }
                        else
                        {
                            TooltipAbove.Remove("dry");
                        }
                    }
                    else if (!IsDried && !IsGuided)
                    {
                        TooltipAbove.Remove("dry");
                    }
                }
                else
                {
                    this.Humidity = 0.8f;
                }

                // In a campaign, diseases are enabled from step 11.
                bool canBeSick = Scenerio.Instance != null && Scenerio.Instance.IsCampaign ? Scenerio.Instance.currentStepNumber >= 11 : true;

                if (Resource != null)
                    if (State == FieldState.Growth || State == FieldState.Fruiting)
                        if (this.Growth >= 0.3f
                            && FieldIsFreeToWork()
                            && !DevelopementHelper.IsDisabledSickness()
                            && !this.IsGlassHouse
                            && SeasonsManager.Instance.CurrentSeason != Season.Winter
                            && canBeSick)
                        {
                            // Daily chance of each disease is its plant chance spread over the
                            // growing time, times the unsprayed share, training and balance
                            // factors. For example, 0.3 over 30 days with no spray and factors of
                            // 1 gives 0.01.
                            var insectsDepIilgf = Resource.Plant.InsectsChance / Resource.Plant.GrowingTime * (1f - IsSprayedInsects) * TrainingFactor.FieldInsectsFactor * Balancer.SicknessChanceMultiplier;
                            var herbsDepIilgf = Resource.Plant.HerbsChance / Resource.Plant.GrowingTime * (1f - IsSprayedHerbs) * TrainingFactor.FieldWeedinessFactor * Balancer.SicknessChanceMultiplier;
                            var fungsDepIilgf = Resource.Plant.FungsChance / Resource.Plant.GrowingTime * (1f - IsSprayedFungs) * TrainingFactor.FieldFungsFactor * Balancer.SicknessChanceMultiplier;
                            bool isSicknessOccured = false;
                            string key = null;
                            // The else-if chain lets at most one new disease start per day,
                            // checked in the order insects, weeds, fungi.
                            if (!HasInsects && Random.value < insectsDepIilgf)
                            {
                                MessagesManager.Instance.AddMessage(true, "FieldInsects", false, gameObject);
                                key = "FieldInsects";
                                HasInsects = true;
                                isSicknessOccured = true;
                                TooltipAbove.Add("field_insects", true, gameObject, false, key);
                            }
                            else if (!HasHerbs && Random.value < herbsDepIilgf)
                            {
                                MessagesManager.Instance.AddMessage(true, "FieldHerbs", false, gameObject);
                                key = "FieldHerbs";
                                HasHerbs = true;
                                isSicknessOccured = true;
                                TooltipAbove.Add("field_weeds", true, gameObject, false, key);
                            }
                            else if (!HasFungs && Random.value < fungsDepIilgf)
                            {
                                MessagesManager.Instance.AddMessage(true, "FieldFungs", false, gameObject);
                                key = "FieldFungs";
                                HasFungs = true;
                                isSicknessOccured = true;
                                TooltipAbove.Add("field_fungi", true, gameObject, false, key);
                            }
                        }

                if (IsGrowing)
                {
                    // Growth keeps advancing during watering and spraying jobs as well as plain
                    // growth.
                    if (_state == FieldState.Growth || _state == FieldState.Watering || _state == FieldState.Spraying)
                    {
                        WarningMessage = null;

                        // Glasshouses only warn about low humidity. Outdoor fields past
                        // StartOverriping check temperature, then dryness, then excess moisture,
                        // and the last match sets the key. Snow and winter suppress the moisture
                        // warnings.
                        if (IsGlassHouse)
                        {
                            if (IsDried)
                            {
                                WarningMessage = "MESSAGE.Field.TooLowHumidity";
                            }
                        }
                        else if (Growth > this.Resource.Plant.StartOverriping)
                        {
                            if (SeasonsManager.Instance.CurrentTemperature < Resource.Plant.MinGrowthTemeprature && SeasonsManager.Instance.CurrentSeason != Season.Winter)
                            {
                                WarningMessage = "MESSAGE.Field.TooLowTemperature";
                            }

                            if (this.IsDried && SeasonsManager.Instance.Snow < 0.1f && SeasonsManager.Instance.CurrentSeason != Season.Winter)
                            {
                                WarningMessage = "MESSAGE.Field.TooLowHumidity";
                            }

                            if (this.IsGuided && SeasonsManager.Instance.Snow < 0.1f && SeasonsManager.Instance.CurrentSeason != Season.Winter)
                            {
                                WarningMessage = "MESSAGE.Field.TooHighHumidity";
                            }
                        }

                        IncrementOverripe();
                        // Growth rises by 1/GrowingTime per day. For example, a 30-day plant takes
                        // 30 days to pass 1, and only then, in Growth state, does the field switch
                        // to fruiting.
                        Growth += 1f / Resource.Plant.GrowingTime;
                        SetGrow(Growth);

                        if (_state == FieldState.Growth && Growth > 1f)
                        {
                            SetFruiting();
                        }
                    }
                }

                // Relies on the numeric order of FieldState. The existing comment notes that
                // overripening continues after fruiting, until Overripe reaches 1.
                if (State >= FieldState.Fruiting && Overripe < 1f) // rośnie też po zrobionym już polu
                {
                    IncrementOverripe();
                }

                // A perennial that has fully overripened has its plant groups regrown, with
                // growMoreThanItIs set to false.
                if (Overripe >= 1f && this.Resource != null && this.Resource.Plant.Perennial)
                {
                    this.SetGrow(this.Resource.Plant.GrowthAfterHarvest, false);
                }

                // Only an idle field collects weeds. Orchards grow GrassAmount and other crops
                // grow Overgrown. Each first takes the larger of the two values, then rises by
                // 1/90 per day, so 0 reaches 1 in 90 days.
                if (FieldIsFreeToWork())
                {
                    if (Resource != null && this.Resource.Plant.IsTree)
                    {
                        GrassAmount = Mathf.Max(Overgrown, GrassAmount);
                        GrassAmount += 0.011111111f;
                        GrassAmount = Mathf.Clamp01(GrassAmount);
                    }
                    else
                    {
                        Overgrown = Mathf.Max(Overgrown, GrassAmount);
                        Overgrown += 0.011111111f;
                        Overgrown = Mathf.Clamp01(Overgrown);
                    }
                    SetTexture();
                }

                // A Quality of 0 or less kills the crop. SetDead itself returns early while a job
                // is running.
                if (Quality <= 0)
                {
                    SetDead();
                }

                SetOverripe();

                bWatered = bSprayed = bHarvested = false; //temp
            }
        }


        /// <summary>
        /// Marks the crop as dead: diseases and tooltips are cleared, each plant is harvested and
        /// flagged dead, and groups are shown fully overripe. Pending collection calls are
        /// interrupted, and loose bales and hay piles are removed.
        /// </summary>
        private void SetDead()
        {
            if (!this.FieldIsFreeToWork())
            {
                return;
            }

            this.RemoveDiseases();

            State = FieldState.Dead;
            if (this.TooltipAbove != null)
                this.TooltipAbove.RemoveAll();
            foreach (var meshGroup in _plantCombinedMeshInfos)
            {
                foreach (var plant in meshGroup.Object.GetComponentsInChildren<Plant>())
                {
                    plant.HarvestTree();
                    plant.SetDead(true);
                }
                meshGroup.Plants[0].Overriping(1);
            }

            //Usuwanie kalls zbierania jeżeli takowe uruchomione. Ich interrupting również zakończy je.
            var collectingBalesCalls = LogisticManager.Instance.Calls.Where(item => item is FieldCall && (item as FieldCall).Field == this);
            foreach (var call in collectingBalesCalls)
            {
                if (call is CollectingBalesCall || call is CollectingHayPilesCall)
                    call.Interrupt();
            }

            // Bales are destroyed only if no CollectingBalesCall for this field is still
            // registered after the interrupts above. Hay piles follow the same rule with
            // CollectingHayPilesCall.
            if (!LogisticManager.Instance.Calls.Any(call => call is CollectingBalesCall && ((CollectingBalesCall)call).Field == this))
                if (Bales != null)
                {
                    foreach (var bale in Bales)
                    {
                        Destroy(bale.gameObject);
                    }

                    Bales.Clear();
                }

            //Usuwanie hay pile i hay na polu
            if (!LogisticManager.Instance.Calls.Any(call => call is CollectingHayPilesCall && ((CollectingHayPilesCall)call).Field == this))
            {
                if (haypileRenderer != null)
                {
                    haypileRenderer.go.Clear();
                    haypileRenderer.UpdateBuffers();
                }
                HayPiles.Clear();

            }
        }

        /// <summary>
        /// Raises Overripe once the plant is past StartOverriping and is not being harvested. The
        /// daily rate is (moisture 0/1 + degrees below minimum + unfertilised 0/1 + 0.5 for
        /// unfought disease) / OverripingTime. For example, (1 + 3 + 1 + 0.5) / 20 = 0.275. It
        /// returns true only when cold contributed.
        /// </summary>
        private bool IncrementOverripe()
        {
            if (DestroyThisField)
                return false;
            if (Resource == null || this.Resource.Plant == null)
            {
                return false;
            }

            // kilka zagrożeń dot. gnicia pola
            if (Growth > Resource.Plant.StartOverriping && State != FieldState.Harvesting)
            {
                // pierwsze zagrożenie wysoka temperatura
                // no i mróz w nocy
                float currentTemeprature = 0.0f;
                // Cold counts only outdoors and outside winter, as the number of degrees below
                // MinGrowthTemeprature.
                if (!IsGlassHouse && SeasonsManager.Instance.CurrentSeason != Season.Winter)
                {
                    if (SeasonsManager.Instance.CurrentTemperature < Resource.Plant.MinGrowthTemeprature)
                    {
                        currentTemeprature = Resource.Plant.MinGrowthTemeprature - SeasonsManager.Instance.CurrentTemperature;
                    }
                }

                // drugie zagrożenie wilgotność gleby zbyt wysoka lub zbyt niska
                var vA = (IsDried || IsGuided) ? 1 : 0;

                // trzecie zagrożenie - brak nawozów
                var vB = FertilizedQuality < 0.1f ? 1 : 0;

                int DiseaseFight;
                // A disease counts as unfought unless State is Spraying with a chemical of its
                // matching type. Any one unfought disease sets the term.
                if ((HasFungs && (State != FieldState.Spraying || sprayingResource == null || sprayingResource.ChemicalType != ChemicalType.Fungs))
                    || (HasHerbs && (State != FieldState.Spraying || sprayingResource == null || sprayingResource.ChemicalType != ChemicalType.Herbs))
                    || (HasInsects && (State != FieldState.Spraying || sprayingResource == null || sprayingResource.ChemicalType != ChemicalType.Insects))
                    )
                {
                    // jest choroba i żadna nie jest zwalczana w tym momencie
                    DiseaseFight = 1;
                }
                else DiseaseFight = 0;

                var currentOverriping = Mathf.Max(vA + currentTemeprature + vB + 0.5f * DiseaseFight, 0f);

                Overripe += currentOverriping / Resource.Plant.OverripingTime;
                Overripe = Mathf.Clamp01(Overripe);

                if (currentTemeprature > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Starts SetGrowCoroutine, which grows each group to the current Growth value, one group
        /// per frame. Callers therefore set Growth before calling this.
        /// </summary>
        private void SetGrow(float grow, bool growMoreThanItIs = true)
        {
            StartCoroutine(SetGrowCoroutine(growMoreThanItIs));
        }

        private IEnumerator SetGrowCoroutine(bool growMoreThanItIs = true)
        {
            if (_plantCombinedMeshInfos != null)
                foreach (var group in _plantCombinedMeshInfos)
                {
                    group.Grow(Growth, growMoreThanItIs);
                    yield return new WaitForEndOfFrame();
                }
        }

        /// <summary>
        /// Locks Growth at 1, switches each plant to its fruiting look, and shows the pickup
        /// tooltip that StartHarvesting later removes.
        /// </summary>
        private void SetFruiting()
        {
            State = FieldState.Fruiting;
            Growth = 1;

            foreach (var meshGroup in _plantCombinedMeshInfos)
            {
                var plants = meshGroup.Object.GetComponentsInChildren<Plant>();
                foreach (var plant in plants)
                {
                    plant.Grow(Growth);
                    plant.SetFruiting(true);
                }
            }

            if (this.TooltipAbove != null)
                this.TooltipAbove.Add("pickup", false, this.gameObject, true, "FieldPickup");
        }

        /// <summary>
        /// Takes ownership of the task's bird list and shows each bird's projector. It blocks the
        /// field modal until ScareBirds or BirdsDestroyField ends the task.
        /// </summary>
        public void SetBirdsOnFieldTask(List<ExternalBird> birdsTask, MiniTask taskBird)
        {
            birdsOnField = true;
            birdsTaskList = birdsTask;
            task = taskBird;
            TooltipAbove.Add("birds", false);

            for (int i = birdsTaskList.Count - 1; i >= 0; i--)
            {
                var bird = birdsTaskList[i];
                bird.ShowProjector();
            }

            _birdsOutline = true;
        }

        /// <summary>
        /// Must be called before Start, which derives the collider, mesh and size from Bounds.
        /// </summary>
        public void Init(Bounds bound)
        {
            transform.position = bound.center;
            Bounds = bound;
        }

        /// <summary>
        /// Returns a copy, so callers cannot replace groups in the field's array. It returns null
        /// after DestroyField.
        /// </summary>
        public PlantCombinedMeshInfo[] GetPlantGroups()
        {
            if (_plantCombinedMeshInfos == null) return null;
            return _plantCombinedMeshInfos.ToArray();
        }

        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// Development shortcut: jumps to fruiting and raises soil values so the crop is not
        /// immediately lost.
        /// </summary>
        public void SetFruitingDevelopment()
        {
            Growth = 1;
            SetGrow(Growth);

            SetFruiting();

            CureFieldDevelopment();
        }

        /// <summary>
        /// Floors plowing, cultivation, fertiliser and humidity at 0.3 and damage at 0.5, and caps
        /// Overripe at 0.5. Higher values are kept.
        /// </summary>
        public void CureFieldDevelopment()
        {
            PlowedQuality = Mathf.Max(0.3f, PlowedQuality);
            CultivatedQuality = Mathf.Max(0.3f, CultivatedQuality);
            FertilizedQuality = Mathf.Max(0.3f, FertilizedQuality);
            Humidity = Mathf.Max(0.3f, Humidity);
            FieldDevastedQuality = Mathf.Max(0.5f, FieldDevastedQuality);
            Overripe = Mathf.Min(0.5f, Overripe);
        }

        public void SetGrowtDevelopment(float growth)
        {
            Growth = growth;
            SetGrow(growth);
        }

        public Guid GetId()
        {
            return Id;
        }

        public Vector3 GetAlongAxis()
        {
            return (IsWiderThanLonger ? Vector3.right : Vector3.forward);
        }

        public Bounds GetBounds()
        {
            return this.Bounds;
        }

        public MonoBehaviour GetMonoBehaviour()
        {
            return this;
        }

        #region Fertilizing

        public void FinishedFertilizing()
        {
            DidLastProcessUsedMachine = true;
            State = FieldState.Fertilized;
        }

        #endregion Fertilizing

        #region Sowing

        /// <summary>
        /// Releases the sowing workers from waiting, then applies FinishSowing with the interrupted
        /// flag.
        /// </summary>
        public void FinishedSowing(List<Staff> staff, bool IsInterrupted = false)
        {
            foreach (var item in staff)
            {
                item.WaiteInHouse = false;
            }
            FinishSowing(IsInterrupted);
            DidLastProcessUsedMachine = false;
        }

        public SeedResource GetSeedResource()
        {
            return Resource;
        }

        #endregion Sowing

        #region Watering

        public void FinishedWatering(List<Staff> staff)
        {
            DidLastProcessUsedMachine = false;
            FinishWatering();
        }

        #endregion Watering

        #region Spraying

        /// <summary>
        /// Applies the chemical effect before FinishSpraying moves the field back to Growth.
        /// </summary>
        public void FinishedSpraying(List<Staff> staff, ChemicalResource chemicalResource, float amount, bool WithMachine = false)
        {
            DidLastProcessUsedMachine = WithMachine;
            Sprayed(chemicalResource, amount);
            FinishSpraying();
        }

        #endregion Spraying

        #region Harvesting

        public void FinishHarvesting(List<Staff> staff, FieldState state)
        {
            FinishHarvesting(state);
            DidLastProcessUsedMachine = false;
        }

        public List<Hay> GetHay()
        {
            return Hay;
        }

        #endregion Harvesting

        #region Cultivated

        /// <summary>
        /// Hand cultivation. An empty or null crew is ignored. The call is registered before State
        /// changes to Cultivating.
        /// </summary>
        public void Cultivating(List<Staff> staff)
        {
            if (staff == null || staff.Count == 0) return;
            LogisticManager.Instance.Register(CultivatingCall.Create(this, staff, false));
            State = FieldState.Cultivating;
        }

        /// <summary>
        /// Machine variant: all three participants are required. The last argument to
        /// CultivatingWithMachinesCall picks plowing (true) or cultivating (false).
        /// </summary>
        public void Cultivating(Staff staff, Vehicle vehicle, Machine cultivatingMachine)
        {
            if (staff == null || vehicle == null || cultivatingMachine == null) return;
            LogisticManager.Instance.Register(new CultivatingWithMachinesCall(this, staff, vehicle, cultivatingMachine, false));
            State = FieldState.Cultivating;
        }

        public void Plowing(List<Staff> staff)
        {
            if (staff == null || staff.Count == 0) return;
            LogisticManager.Instance.Register(CultivatingCall.Create(this, staff, true));
            State = FieldState.Plowing;
        }

        public void Plowing(Staff staff, Vehicle vehicle, Machine cultivatingMachine)
        {
            if (staff == null || vehicle == null || cultivatingMachine == null) return;
            LogisticManager.Instance.Register(new CultivatingWithMachinesCall(this, staff, vehicle, cultivatingMachine, true));
            State = FieldState.Plowing;
        }

        /// <summary>
        /// Called per worked strip. The strip height is widened to 200 so the box tests ignore
        /// terrain height. Plowing sets PlowedQuality and caps CultivatedQuality at 1 -
        /// PlowedQuality: for example, 0.7 caps 0.5 down to 0.3. Cultivating sets CultivatedQuality
        /// only. Either way the strip is repainted and cleared.
        /// </summary>
        public void Cultivated(Bounds area, float quality, bool plow)
        {
            area = new Bounds(area.center, new Vector3(area.size.x, 200, area.size.z));
            FieldDevastedQuality = 1f;

            if (plow)                // glebowanie
            {
                PlowedQuality = quality;
                if (1.0f - PlowedQuality < CultivatedQuality)
                    CultivatedQuality = 1.0f - PlowedQuality;
                var name = IsWiderThanLonger ? "FieldVertical" : "FieldHorizontal";
                SetTextureOnSelection(GetColor(1, 0, 0), area.min, area.max);
            }
            else                        // bronowanie
            {
                CultivatedQuality = quality;
                SetTextureOnSelection(GetColor(0, 0, 0), area.min, area.max);
            }

            ClearField(area.min, area.max);
        }

        /// <summary>
        /// Takes every hay item off the renderer and refreshes it. The Hay list itself only loses
        /// null entries.
        /// </summary>
        public void RemoveHays()
        {
            if(hayRenderer != null)
            {
                foreach (var hay in Hay)
                {
                    if(hay != null)
                        hayRenderer.go.Remove(hay);
                }
                hayRenderer.UpdateBuffers();
            }
            Hay.RemoveAll(item => item == null);
        }

        /// <summary>
        /// Removes everything whose position lies in the min..max box: plant meshes, hay and piles
        /// from their renderers, and bale objects. The lists are then pruned and damage reset. The
        /// this == null check stops the work on a destroyed component.
        /// </summary>
        public void ClearField(Vector3 min, Vector3 max)
        {
            if (this == null)
                return;
            if (_plantCombinedMeshInfos != null)
                foreach (var meshGroup in _plantCombinedMeshInfos)
                {
                    foreach (var mesh in meshGroup.Plants)
                    {
                        if (QuickContains(min, max, mesh.AbsolutePosition))
                        {
                            mesh.Remove();
                        }
                    }
                }

            if(hayRenderer != null)
            {
                foreach (var hay in Hay)
                {
                    if(hay != null)
                        if (QuickContains(min, max, hay.position))
                        {
                            hayRenderer.go.Remove(hay);
                        }
                }
                hayRenderer.UpdateBuffers(); 
            }

            if(haypileRenderer != null)
            {
                foreach (var hayPile in HayPiles)
                {
                    if (hayPile != null)
                        if (QuickContains(min, max, hayPile.position))
                        {
                            haypileRenderer.go.Remove(hayPile);
                        }
                }
                haypileRenderer.UpdateBuffers();
            }

            foreach (var bale in Bales)
            {
                if(bale != null)
                    if (QuickContains(min, max, bale.transform.position))
                    {
                        Destroy(bale.gameObject);
                    }
            }

            // Lists are pruned after the renderers, using the same box test. Destroy on bales is
            // deferred by Unity, so their transforms are still readable here.
            HayPiles.RemoveAll(item => item == null || QuickContains(min, max, item.position));
            Hay.RemoveAll(item => item == null || QuickContains(min, max, item.position));
            Bales.RemoveAll(item => item == null || QuickContains(min, max, item.transform.position));

            FieldDevastedQuality = 1f;
        }

        private bool QuickContains(Vector3 min, Vector3 max, Vector3 pos)
        {
            return pos.NoAllocContains2(min, max);
        }

        /// <summary>
        /// When end is false, the job was stopped early: the field returns to None and the plants
        /// are kept. A completed job sets the full quality of the chosen operation and removes the
        /// previous crop.
        /// </summary>
        public void FinishedCultivating(bool withMachines, bool plow, bool end = true)
        {
            Overgrown = 0;
            GrassAmount = 0;
            Growth = 0;
            if (end)
            {
                if (plow)
                {
                    State = FieldState.Plowed;
                    PlowedQuality = 1f;
                }
                else
                {
                    State = FieldState.Cultivated;
                    CultivatedQuality = 1f;
                }
                ClearPlant();
            }
            else State = FieldState.None;

            this.RemoveDiseases();

            DidLastProcessUsedMachine = withMachines;
            Overripe = 0;
        }

        #endregion Cultivated

        /// <summary>
        /// Returns a point additionalDistance outside one of the two edges across the field's long
        /// axis, in line with positionOnField. Without a next position it picks the nearer edge.
        /// Otherwise it takes entrance1 when the next position lies farther from entrance1 than the
        /// current one, and entrance2 otherwise.
        /// </summary>
        public Vector3 GetEntrancePosition(Vector3 positionOnField, Vector3? positionAfter, float additionalDistance = 5f)
        {
            var entrance1 = new Vector3(positionOnField.x, 0f, Bounds.min.z - additionalDistance);
            var entrance2 = new Vector3(positionOnField.x, 0f, Bounds.max.z + additionalDistance);

            if (IsWiderThanLonger)
            {
                entrance1 = new Vector3(Bounds.min.x - additionalDistance, 0f, positionOnField.z);
                entrance2 = new Vector3(Bounds.max.x + additionalDistance, 0f, positionOnField.z);
            }

            if (!positionAfter.HasValue)
            {
                if (entrance1.XZDistance(positionOnField) < entrance2.XZDistance(positionOnField))
                {
                    return entrance1;
                }
                return entrance2;
            }

            if (entrance1.XZDistance(positionAfter.Value) > entrance1.XZDistance(positionOnField))
            {
                return entrance1;
            }
            return entrance2;
        }

        /// <summary>
        /// A forward direction within 90 degrees of +z exits past the max-z edge, and any other
        /// direction past the min-z edge, keeping the current x.
        /// </summary>
        public Vector3 GetDeparturePosition(Vector3 currentPosition, Vector3 forward, float additionalDistance = 0f)
        {
            var angle = Vector3.Angle(forward, Vector3.forward);
            if (angle < 90 || angle > 270)
            {
                return new Vector3(currentPosition.x, 0f, Bounds.max.z + additionalDistance);
            }
            return new Vector3(currentPosition.x, 0f, Bounds.min.z - additionalDistance);
        }

        /// <summary>
        /// Whole-field amount based on the area rounded up to full square metres.
        /// </summary>
        public float GetResourceAmountForFertilizing(FertilizingResource fertilizingResource)
        {
            return fertilizingResource.GetAmountPerAction(Mathf.CeilToInt(FieldSizeInSqM));
        }

        #region Fertilizing

        /// <summary>
        /// Hand fertilising only checks that the crew is not null; an empty list still starts the
        /// job.
        /// </summary>
        public void Fertilizing(List<Staff> staff, FertilizingResource fertlizingResource)
        {
            if (staff == null) return;
            State = FieldState.Fertilizing;
            JobWorking = true;
            LogisticManager.Instance.Register(new FertilizingCall(this, fertlizingResource, staff));
        }

        public void Fertilizing(Staff staff, Vehicle vehicle, Machine fertilizingMachine, FertilizingResource chemicalResource)
        {
            if (staff == null || vehicle == null || fertilizingMachine == null) return;
            State = FieldState.Fertilizing;
            JobWorking = true;
            LogisticManager.Instance.Register(FertilizingWithMachinesCall.Create(this, staff, vehicle, fertilizingMachine, chemicalResource));
        }

        /// <summary>
        /// Never lowers fertiliser. For example, applying 0.4 to 0.6 keeps 0.6, and the result is
        /// clamped to 0..1.
        /// </summary>
        public void Fertilize(float percentage)
        {
            FertilizedQuality = Mathf.Clamp01(Mathf.Max(percentage, FertilizedQuality));
        }

        /// <summary>
        /// Per-strip amount. For example, 0.02 per m² over 4 m² at 10 positions gives 0.8.
        /// </summary>
        public float GetResourceAmountForFertilizing(FertilizingResource resource, float areaSize, int positionsCount)
        {
            return resource.AmountPerSquareMeter * areaSize * positionsCount;
        }

        #endregion Fertilizing

        #region Sowing

        public void Sowing(SeedResource seedResource, List<Staff> staff)
        {
            // Overripe is reset before the checks, so it is cleared even when the call is
            // rejected.
            Overripe = 0; //oddzielna choroba pola
            if (seedResource == null || staff == null || staff.Count == 0) return;
            State = FieldState.Seeding;
            Resource = seedResource;
            LogisticManager.Instance.Register(SowingCall.Create(this, seedResource, staff));
            _progress = 0;
        }

        public void Sowing(SeedResource seedResource, Vehicle vehicle, Staff vehicleStaff, SowingMachine sowingMachine, List<Staff> sowingMachineStaff)
        {
            Overripe = 0; //oddzielna choroba pola
            if (seedResource == null || vehicle == null || vehicleStaff == null || sowingMachine == null) return;
            // Staff for the sowing machine is required only when the machine has staff sockets.
            if (sowingMachine.StaffSockets.Length > 0)
            {
                if (sowingMachineStaff == null || sowingMachineStaff.Count == 0) return;
            }
            State = FieldState.Seeding;
            Resource = seedResource;
            LogisticManager.Instance.Register(new SowingWithMachinesCall(this, this, seedResource, vehicle, vehicleStaff, sowingMachine, sowingMachineStaff));
            _progress = 0;
        }

        /// <summary>
        /// The UV mark is limited to the field, while plant selection uses the 200-tall strip
        /// without that clamp. Plants inside the strip are flagged as sown.
        /// </summary>
        public void Sown(Bounds area)
        {
            area = new Bounds(area.center, new Vector3(area.size.x, 200, area.size.z));
            var min = Vector3.Max(area.min, Bounds.min);
            var max = Vector3.Min(area.max, Bounds.max);

            SetUVOnSelection(GetUv2(1, 0), max, min);

            if (_plantCombinedMeshInfos != null)
                foreach (var meshGroup in _plantCombinedMeshInfos)
                {
                    foreach (var mesh in meshGroup.Plants)
                    {
                        if (area.Contains(mesh.AbsolutePosition))
                        {
                            mesh.Sow();
                        }
                    }
                }
        }

        /// <summary>
        /// Estimates the plant count with Ceiling over the padded size; grain gets 0.5 extra
        /// padding. For example, a 20 x 10 field with padding 1 and density 0.5 gives 36 x 16 = 576
        /// plants. That count is converted to seeds and rounded up.
        /// </summary>
        public float GetSeedResourceAmountForSowing(SeedResource seedResource)
        {
            var densityX = seedResource.Plant.DensityX;
            var densityY = seedResource.Plant.DensityY;
            if (IsWiderThanLonger)
            {
                densityX = seedResource.Plant.DensityY;
                densityY = seedResource.Plant.DensityX;
            }

            var padding = seedResource.Plant.Padding;
            if (seedResource.Plant.IsGrain)
            {
                padding += 0.5f;
            }

            var plantCountX = (int)System.Math.Ceiling((_collider.bounds.size.x - padding * 2f) / densityX);
            var plantCountY = (int)System.Math.Ceiling((_collider.bounds.size.z - padding * 2f) / densityY);
            return seedResource.CeilAmount(seedResource.GetAmountPerAction(plantCountX * plantCountY));
        }

        /// <summary>
        /// Builds the plant grid for the current Resource and replaces any earlier groups.
        /// PrepareFieldForSowing must run before sowing can mark plants, and RestoreModel relies on
        /// its plant order.
        /// </summary>
        public void PrepareFieldForSowing()
        {
            if (Resource == null || Resource.Plant == null) return;
            // The material is copied once per crop from the plant's Material or its first child
            // MeshRenderer. It stays null if neither exists.
            if (_material == null)
            {
                if (Resource.Plant.Material != null)
                {
                    _material = new Material(Resource.Plant.Material);
                }
                else
                {
                    var renderer = Resource.Plant.GetComponentInChildren<MeshRenderer>();
                    if (renderer != null)
                    {
                        _material = new Material(renderer.sharedMaterial);
                    }
                }

                if(_material != null && _material.HasProperty("_WindMultiplier"))
                    _material.SetFloat("_WindMultiplier", IsGlassHouse ? 0 : 1);
            }

            // Both branches pick int.MaxValue, so generated % groupSize is 0 only for the first
            // plant. The field therefore gets a single mesh group, and the group-closing code
            // inside the loop does not run.
            var groupSize = 1;

            if (!Resource.Plant.IsTree)
            {
                groupSize = int.MaxValue; //pojedyncza grupa dla zboża, bo i tak stoi a nie rośnie
            }
            else if (Resource.Plant.IsTree)
            {
                groupSize = int.MaxValue;//jedna grupa dla drzewa
            }

            Growth = 0;
            _plantsQuality = 1;
            PlantsInRows.Clear();

            var densityX = Resource.Plant.DensityX;
            var densityY = Resource.Plant.DensityY;

            var rotation = 0f;
            if (IsWiderThanLonger)
            {
                densityX = Resource.Plant.DensityY;
                densityY = Resource.Plant.DensityX;
                rotation = 90f;
            }

            var padding = Resource.Plant.Padding;
            if (Resource.Plant.IsGrain)
            {
                padding += 0.5f;
            }

            // Floor here, but the loops below use <=, so each axis gets count + 1 plants. For
            // example, (20 - 2) / 0.5 = 36 gives 37 columns.
            var plantCountX = (int)System.Math.Floor((_collider.bounds.size.x - padding * 2f) / densityX);
            var plantCountY = (int)System.Math.Floor((_collider.bounds.size.z - padding * 2f) / densityY);

            var sizeX = plantCountX * densityX;
            var sizeZ = plantCountY * densityY;

            // The grid start is inset by the larger of half the jitter plus padding and the
            // centred leftover margin. For example, size 20, grid 18 and jitter 0.2 give max(1.1,
            // 0.9) = 1.1.
            var minVariationX = Mathf.Max(Resource.Plant.PosVariation / 2f + padding,
                Mathf.Clamp(
                    (_collider.bounds.size.x - sizeX - Resource.Plant.PosVariation) / 2f,
                    0, float.PositiveInfinity)
            );

            var minVariationZ = Mathf.Max(Resource.Plant.PosVariation / 2f + padding,
                Mathf.Clamp(
                    (_collider.bounds.size.z - sizeZ - Resource.Plant.PosVariation) / 2f,
                    0, float.PositiveInfinity)
            );

            var startPointX = _collider.bounds.min.x + minVariationX;
            var startPointZ = _collider.bounds.min.z + minVariationZ;

            var fieldBounds = GetFieldBounds(Resource);

            var generated = 0;

            var newPlantCombinedMeshInfosList = new List<PlantCombinedMeshInfo>();

            // Narrow fields fill column by column (x outer), wide fields row by row (z outer).
            // This decides the plant order that GetModel saves and RestoreModel replays.
            if (!IsWiderThanLonger)
            {
                GameObject parent = null;
                PlantCombinedMeshInfo currentCombinedMesh = null;
                for (int j = 0; j <= plantCountX; j++)
                {
                    for (int k = 0; k <= plantCountY; k++)
                    {
                        if (generated % groupSize == 0)
                        {
                            if (parent != null)
                            {
                                Growth = Resource.Plant.GrowAtStart;
                                currentCombinedMesh.Object.SetActive(true);
                                currentCombinedMesh.Grow(Growth);
                                foreach (var plant in currentCombinedMesh.Object.GetComponentsInChildren<Plant>(true))
                                {
                                    plant.enabled = true;
                                    plant.Grow(0);
                                }
                            }
                            parent = new GameObject("Mesh group");
                            parent.transform.parent = transform;
                            parent.transform.position = new Vector3(startPointX, 0f, startPointZ);
                            currentCombinedMesh = parent.AddComponent<PlantCombinedMeshInfo>();
                            currentCombinedMesh.SetData(parent, parent.transform.position, this, Resource.Plant, _material);
                            newPlantCombinedMeshInfosList.Add(currentCombinedMesh);
                            PlantsInRows.Add(new List<Plant>());
                        }

                        generated++;

                        // Each plant is jittered by up to ±PosVariation/2 on both axes. Its y is
                        // the terrain height sampled at its world position, while x and z stay
                        // local to the group origin.
                        var x = j * densityX + Random.value * Resource.Plant.PosVariation - Resource.Plant.PosVariation / 2f;
                        var z = k * densityY + Random.value * Resource.Plant.PosVariation - Resource.Plant.PosVariation / 2f;
                        var position = new Vector3(x, TerrainGenerator.SampleHeight(new Vector3(x + startPointX, 0, z + startPointZ), true), z);
                        var rotate = Random.value * Resource.Plant.Rotate - Resource.Plant.Rotate / 2f + rotation;

                        // Perlin noise varies the tint per position: hue 0.16 to 0.3, saturation 0
                        // to 0.3, value 0.8 to 1.
                        var h = Mathf.Lerp(0.16f, 0.3f, PerlinHelper.Get(position.x, position.z, PerlinHelper.FoliageColors32));
                        var s = Mathf.Lerp(0f, 0.3f, PerlinHelper.Get(position.x, position.z, PerlinHelper.FoliageColors16));
                        var v = Mathf.Lerp(0.8f, 1f, PerlinHelper.Get(position.x, position.z, PerlinHelper.FoliageColors2));
                        Color color = Color.HSVToRGB(h, s, v);

                        var groupX = k / Resource.Plant.MeshGroupSize * (Resource.Plant.MeshGroupSize * densityY + Resource.Plant.PosVariation / 3f) + startPointZ;

                        currentCombinedMesh.Plants.Add(new PlantMeshInfo(position, rotate, color, currentCombinedMesh, new Vector2(j, k)));
                    }
                }
                // Closes the last group: it sets Growth to the plant's GrowAtStart, activates the
                // group and grows it, and enables its Plant children at growth 0.
                Growth = Resource.Plant.GrowAtStart;
                currentCombinedMesh.Object.SetActive(true);
                currentCombinedMesh.Grow(Growth);

                foreach (var plant in currentCombinedMesh.Object.GetComponentsInChildren<Plant>(true))
                {
                    plant.enabled = true;
                    plant.Grow(0);
                }
            }
            else
            {
                GameObject parent = null;
                PlantCombinedMeshInfo currentCombinedMesh = null;
                for (int k = 0; k <= plantCountY; k++)
                {
                    for (int j = 0; j <= plantCountX; j++)
                    {
                        if (generated % groupSize == 0)
                        {
                            if (parent != null)
                            {
                                Growth = Resource.Plant.GrowAtStart;
                                currentCombinedMesh.Object.SetActive(true);
                                currentCombinedMesh.Grow(Growth);
                                foreach (var plant in currentCombinedMesh.Object.GetComponentsInChildren<Plant>(true))
                                {
                                    plant.enabled = true;
                                    plant.Grow(0);
                                }
                            }
                            parent = new GameObject("Mesh group");
                            parent.transform.parent = transform;
                            parent.transform.position = new Vector3(startPointX, 0f, startPointZ);
                            currentCombinedMesh = parent.AddComponent<PlantCombinedMeshInfo>();
                            currentCombinedMesh.SetData(parent, parent.transform.position, this, Resource.Plant, _material);
                            newPlantCombinedMeshInfosList.Add(currentCombinedMesh);
                            PlantsInRows.Add(new List<Plant>());
                        }

                        generated++;

                        var x = j * densityX + Random.value * Resource.Plant.PosVariation - Resource.Plant.PosVariation / 2f;
                        var z = k * densityY + Random.value * Resource.Plant.PosVariation - Resource.Plant.PosVariation / 2f;
                        var position = new Vector3(x, TerrainGenerator.SampleHeight(new Vector3(x + startPointX, 0, z + startPointZ), true), z);
                        var rotate = Random.value * Resource.Plant.Rotate - Resource.Plant.Rotate / 2f + rotation;

                        var h = Mathf.Lerp(0.16f, 0.3f, PerlinHelper.Get(position.x, position.z, PerlinHelper.FoliageColors32));
                        var s = Mathf.Lerp(0f, 0.3f, PerlinHelper.Get(position.x, position.z, PerlinHelper.FoliageColors16));
                        var v = Mathf.Lerp(0.8f, 1f, PerlinHelper.Get(position.x, position.z, PerlinHelper.FoliageColors2));
                        Color color = Color.HSVToRGB(h, s, v);

                        var groupY = k / Resource.Plant.MeshGroupSize * (Resource.Plant.PosVariation / 3f) + startPointZ;
                        var groupX = j / Resource.Plant.MeshGroupSize * (Resource.Plant.PosVariation / 3f) + startPointZ;

                        currentCombinedMesh.Plants.Add(new PlantMeshInfo(position, rotate, color, currentCombinedMesh, new Vector2(j, k)));
                    }
                }
                Growth = Resource.Plant.GrowAtStart;
                currentCombinedMesh.Object.SetActive(true);
                currentCombinedMesh.Grow(Growth);

                foreach (var plant in currentCombinedMesh.Object.GetComponentsInChildren<Plant>(true))
                {
                    plant.enabled = true;
                    plant.Grow(0);
                }
            }

            // destroy prevoius plants
            if (this._plantCombinedMeshInfos != null)
            {
                for (int i = 0; i < _plantCombinedMeshInfos.Count(); i++)
                {
                    this._plantCombinedMeshInfos[i].Destroy();
                }
            }

            this._plantCombinedMeshInfos = newPlantCombinedMeshInfosList.ToArray();

            // Matrices and colours are computed for every plant and group before the first draw.
            for (int i = 0; i < _plantCombinedMeshInfos.Length; i++)
            {
                for (int j = 0; j < _plantCombinedMeshInfos[i].Plants.Count; j++)
                {
                    _plantCombinedMeshInfos[i].Plants[j].RecalculateMatrices();
                }
                _plantCombinedMeshInfos[i].RecalculateMatrices();
                _plantCombinedMeshInfos[i].UpdateColors();
            }
        }

        public void FinishSowing(List<Staff> staff, SowingMachine machine)
        {
            FinishSowing();
            DidLastProcessUsedMachine = true;
        }

        /// <summary>
        /// Counts the sown plants. If none were sown, the field returns to None and the crop is
        /// removed. Otherwise growing starts. Contracts are told, and the seeding flag is cleared,
        /// only for an uninterrupted sowing.
        /// </summary>
        public void FinishSowing(bool IsInterrupted = false)
        {
            var seededCount = 0;
            if (DestroyThisField) return;
            for (int j = 0; j < _plantCombinedMeshInfos.Length; j++)
            {
                for (int k = 0; k < _plantCombinedMeshInfos[j].Plants.Count; k++)
                {
                    if (_plantCombinedMeshInfos[j].Plants[k].isSown) seededCount++;
                }
            }

            if (seededCount == 0)
            {
                State = FieldState.None;
                ClearPlant();
                return;
            }

            State = FieldState.Growth;
            IsGrowing = true;

            if (!IsInterrupted)
            {
                ContractsManager.Instance.OnSowingFinished(this);
                foreach (var meshGroup in _plantCombinedMeshInfos)
                {
                    meshGroup.IsSeeding = false;
                }
            }

            for (int i = 0; i < _plantCombinedMeshInfos.Length; i++)
            {
                _plantCombinedMeshInfos[i].RecalculateMatrices();
            }
        }
        #endregion Sowing

        #region Spraying

        /// <summary>
        /// Returns to Growth whatever the earlier state was, and restarts growing.
        /// </summary>
        public void FinishSpraying()
        {
            State = FieldState.Growth;
            IsGrowing = true;
            bSprayed = true;
        }

        #endregion Spraying

        #region Harvesting

        public void StartHarvesting()
        {
            State = FieldState.Harvesting;

            if (this.TooltipAbove != null)
                this.TooltipAbove.Remove("pickup");
        }

        public void FinishHarvesting(Staff staff, Vehicle vehicle, FieldState state, Resource r = null)
        {
            FinishHarvesting(state, false, r);
            DidLastProcessUsedMachine = true;
        }

        /// <summary>
        /// Cut runs only when loaded is false, so a save restore does not repeat the contract
        /// report and message. Multi-harvest crops with no hay left regrow through RestartGrowth.
        /// Both branches clear diseases.
        /// </summary>
        public void FinishHarvesting(FieldState state, bool loaded = false, Resource r = null)
        {
            State = state;
            IsGrowing = false;
            TooltipAbove.Remove("pickup");
            if (state == FieldState.Cut)
            {
                bHarvested = true;
                if (!loaded)
                    Cut(r);
            }

            if (state == FieldState.Cut)
            {
                PlantCombinedMeshInfo[] groups = GetPlantGroups();
                if (groups != null)
                {
                    foreach (var group in groups)
                    {
                        foreach (var mesh in group.Plants)
                        {
                            mesh.SetIsCut(true);
                        }
                    }
                }
            }
            if (State == FieldState.Cut && this.Resource != null && this.Resource.Plant.MutiHarvest && this.Hay.Count == 0)
            {
                RestartGrowth();
            }
            else
            {
                RemoveDiseases();
            }
        }

        /// <summary>
        /// Restarts a multi-harvest crop just above GrowthAfterHarvest, so the next daily step
        /// continues from there. All meshes are uncut and recalculated.
        /// </summary>
        private void RestartGrowth()
        {
            if (DestroyThisField)
                return;
            State = FieldState.Growth;
            Growth = Resource.Plant.GrowthAfterHarvest + 0.01f;
            foreach (var meshGroup in _plantCombinedMeshInfos)
            {
                foreach (var mesh in meshGroup.Plants)
                {
                    mesh.SetIsCut(false);
                    mesh.RecalculateMatrices();
                }
                meshGroup.IsCut = false;
                meshGroup.RecalculateMatrices();
            }
            IsGrowing = true;
            RemoveDiseases();
        }

        /// <summary>
        /// Clears all three disease flags and their tooltips. The tooltip calls are skipped when no
        /// tooltip exists.
        /// </summary>
        public void RemoveDiseases()
        {
            HasFungs = false;
            HasInsects = false;
            HasHerbs = false;
            if (this.TooltipAbove != null)
            {
                this.TooltipAbove.Remove("field_fungi");
                this.TooltipAbove.Remove("field_insects");
                this.TooltipAbove.Remove("field_weeds");
            }
        }

        #endregion Harvesting

        /// <summary>
        /// Uses Plant components in PlantsInRows when any exist. Otherwise it returns each mesh
        /// plant's world position, group position plus local offset.
        /// </summary>
        public List<Vector3> GetPlantsPositions()
        {
            var positions = new List<Vector3>();
            for (int i = 0; i < PlantsInRows.Count; i++)
            {
                for (int j = 0; j < PlantsInRows[i].Count; j++)
                {
                    positions.Add(PlantsInRows[i][j].transform.position);
                }
            }

            if (positions.Count > 0) return positions;


            for (int j = 0; j < this._plantCombinedMeshInfos.Length; j++)
            {
                for (int k = 0; k < this._plantCombinedMeshInfos[j].Plants.Count; k++)
                {
                    positions.Add(this._plantCombinedMeshInfos[j].Object.transform.position + this._plantCombinedMeshInfos[j].Plants[k].Position);
                }
            }

            return positions;
        }

        /// <summary>
        /// Seed amount equals the plant-grid area times seeds per m². For example, 30 x 20 plants
        /// at density 0.5 cover 15 x 10 = 150 m².
        /// </summary>
        public float GetSowingSeedAmount(SeedResource seedResource)
        {
            var counts = GetSowingPlantsCounts(seedResource);
            var size = new Vector2(counts.x * seedResource.Plant.DensityX, counts.y * seedResource.Plant.DensityY);
            return size.x * size.y * seedResource.SeedAmountPerSqaureMeter;
        }

        public Vector2 GetSowingPlantsCounts(SeedResource seedResource)
        {
            var bounds = GetFieldBounds(seedResource);
            return new Vector2(Mathf.Ceil(bounds.size.x / seedResource.Plant.DensityX), Mathf.Ceil(bounds.size.z / seedResource.Plant.DensityY));
        }

        /// <summary>
        /// The collider footprint shrunk by the plant's padding on both sides, with zero height.
        /// </summary>
        public Bounds GetFieldBounds(SeedResource seedResource)
        {
            var size = _collider.bounds.size;
            size.x -= 2 * seedResource.Plant.CalculatedPadding;
            size.y = 0;
            size.z -= 2 * seedResource.Plant.CalculatedPadding;
            return new Bounds(_collider.bounds.center, size);
        }

        #region Watering

        /// <summary>
        /// The increment is computed before the call is registered, so the first watered plant
        /// already applies it.
        /// </summary>
        public void Watering(List<Staff> staff)
        {
            SetWateringIncrement();
            LogisticManager.Instance.Register(WateringCall.Create(this, staff));
            State = FieldState.Watering;
            JobWorking = true;
        }

        public void Watering(Staff staff, Vehicle vehicle, Machine wateringMachine)
        {
            SetWateringIncrement();
            LogisticManager.Instance.Register(new WateringWithMachinesCall(this, staff, vehicle, wateringMachine));
            State = FieldState.Watering;
            JobWorking = true;
        }

        /// <summary>
        /// Spreads at most 0.6 of humidity, or the gap up to 0.99 if smaller, across all plants.
        /// For example, Humidity 0.39 with 600 plants gives 0.001 per plant, about 0.6 in total. A
        /// field above 0.99 gets 0.
        /// </summary>
        private void SetWateringIncrement()
        {
            _wateringIncrement = Mathf.Clamp01(Mathf.Min(0.99f - Humidity, 0.6f) / _plantCombinedMeshInfos.SelectMany(item => item.Plants).Count());
        }

        /// <summary>
        /// One increment per watered strip, plus a wet mark on the strip limited to the field.
        /// </summary>
        public void Water(Bounds area)
        {
            Water();
            area = new Bounds(area.center, new Vector3(area.size.x, 200, area.size.z));
            var min = Vector3.Max(area.min, Bounds.min);
            var max = Vector3.Min(area.max, Bounds.max);

            SetUVOnSelection(GetUv2(0, 1), max, min);
        }

        public void Water()
        {
            Humidity = Mathf.Clamp01(Humidity + _wateringIncrement);
            if (!IsDried && !IsGuided)
            {
                TooltipAbove.Remove("dry");
            }
        }

        /// <summary>
        /// Adds the given value directly, not the per-plant increment. A call with no arguments
        /// binds to the parameterless overload, not this one.
        /// </summary>
        public void Water(float multiplyIncrement = 1f)
        {
            Humidity = Mathf.Clamp01(Humidity + multiplyIncrement);
            if (!IsDried && !IsGuided)
            {
                TooltipAbove.Remove("dry");
            }
        }

        public void FinishWatering(Staff staff, Machine m)
        {
            DidLastProcessUsedMachine = true;
            FinishWatering();
        }

        /// <summary>
        /// Zeroing the increment makes DailyCoroutine apply the normal plant drying again.
        /// </summary>
        private void FinishWatering()
        {
            _wateringIncrement = 0f;
            State = FieldState.Growth;
            bWatered = true;
            if (!IsDried && !IsGuided)
            {
                TooltipAbove.Remove("dry");
            }
        }

        #endregion Watering

        #region Spraying

        /// <summary>
        /// The job is registered before State changes, and the chemical is stored for
        /// IncrementOverripe.
        /// </summary>
        public void Spraying(List<Staff> staff, ChemicalResource resource)
        {
            if (staff == null || staff.Count == 0) return;
            LogisticManager.Instance.Register(new SprayingCall(this, resource, staff));
            StartSpraying(resource);
        }

        public void Spraying(Staff staff, Vehicle vehicle, SprayingMachine sprayingMachine, ChemicalResource chemicalResource)
        {
            if (staff == null || vehicle == null || sprayingMachine == null || chemicalResource == null) return;
            LogisticManager.Instance.Register(new SprayingWithMachinesCall(this, staff, vehicle, sprayingMachine, chemicalResource));
            StartSpraying(chemicalResource);
        }

        /// <summary>
        /// Records machine use and hands the chemical to Sprayed with an amount of 0.
        /// </summary>
        public void Sprayed(Staff staff, SprayingMachine machine, ChemicalResource resource, float amount)
        {
            DidLastProcessUsedMachine = true;
            Sprayed(resource, 0f);
        }

        private void StartSpraying(ChemicalResource resource)
        {
            State = FieldState.Spraying;
            sprayingResource = resource;
        }

        /// <summary>
        /// Coverage above 0.95 counts as full (1), anything else as 0. The matching protection is
        /// set to that value, and a present disease is cured when Random.value falls below it. A
        /// value of 0 therefore never cures.
        /// </summary>
        private void Sprayed(ChemicalResource resource, float amount)
        {
            amount = amount > 0.95f ? 1 : 0;
            switch (resource.ChemicalType)
            {
                case ChemicalType.None:
                    break;
                case ChemicalType.Fungs:
                    IsSprayedFungs = amount;
                    if (HasFungs && (Random.value < amount))
                    {
                        HasFungs = false;
                        TooltipAbove.Remove("field_fungi");
                    }
                    break;
                case ChemicalType.Herbs:
                    IsSprayedHerbs = amount;
                    if (HasHerbs && (Random.value < amount))
                    {
                        HasHerbs = false;
                        TooltipAbove.Remove("field_weeds");
                    }
                    break;
                case ChemicalType.Insects:
                    IsSprayedInsects = amount;
                    if (HasInsects && (Random.value < amount))
                    {
                        HasInsects = false;
                        TooltipAbove.Remove("field_insects");
                    }
                    break;
            }
        }

        /// <summary>
        /// The amount scales with the total number of plant meshes in all groups.
        /// </summary>
        public float GetResourceAmountForSprying(ChemicalResource resource)
        {
            var plantCount = 0;
            var groups = GetPlantGroups();
            foreach (var group in groups)
            {
                plantCount += group.Plants.Count();
            }
            var amountPerAction = resource.GetAmountPerAction(plantCount);
            return amountPerAction;
        }

        #endregion Spraying

        #region Harvesting

        public void Harvesting(List<Staff> staff)
        {
            LogisticManager.Instance.Register(HarvestingCall.Create(this, staff));
        }

        public void Harvesting(Staff vehicleStaff, List<Staff> harvestingStaff, Vehicle vehicle, Machine chestTrailer)
        {
            LogisticManager.Instance.Register(new HarvestingWithChestTrailerAndKistenCall(this, vehicleStaff, harvestingStaff, vehicle, chestTrailer));
        }

        public void Harvesting(Staff vehicleChestTrailerStaff, Vehicle vehicle, Machine chestTrailer, Staff combineHarvesterStaff, Vehicle combineHarvester, Machine machine)
        {
            LogisticManager.Instance.Register(new HarvestingWithCombineHarvesterCall(this, vehicleChestTrailerStaff, vehicle, chestTrailer, combineHarvesterStaff, combineHarvester, machine, null, null));
        }

        /// <summary>
        /// Picks the resource whose display name lowercases to "crops". If there is none, null is
        /// passed as the harvested resource.
        /// </summary>
        public void CropsHarvesting(Staff vehicleChestTrailerStaff, Vehicle vehicle, Machine chestTrailer, Staff combineHarvesterStaff, Vehicle combineHarvester, Machine machine)
        {
            LogisticManager.Instance.Register(new HarvestingWithCombineHarvesterCall(this, vehicleChestTrailerStaff, vehicle, chestTrailer, combineHarvesterStaff, combineHarvester, machine, null, GameManager.AllResources.FirstOrDefault(item => item.DisplayName.ToLower() == "crops")));
        }

        public void Harvesting(Staff tractor1Staff, Vehicle tractor1, Machine chestTrailer, Staff tractor2Staff, Vehicle tractor2, Machine potatoHarvester, List<Staff> potatoHarvesterStaff)
        {
            LogisticManager.Instance.Register(new HarvestingWithCombineHarvesterCall(this, tractor1Staff, tractor1, chestTrailer, tractor2Staff, tractor2, potatoHarvester, potatoHarvesterStaff, null));
        }

        public void Harvesting(Staff tractorStaff, Vehicle tractor, Machine mower)
        {
            LogisticManager.Instance.Register(new HarvestingWithMowerCall(this, tractorStaff, tractor, mower));
        }

        /// <summary>
        /// Outside MeshesBounds the hay is ignored. The position is snapped to the grid or to
        /// terrain height and raised 0.2. The colour runs from the base to the overripe colour by
        /// Overripe. Passing refreshRenderer = false lets loops batch renderer updates.
        /// </summary>
        public void CreateHay(Vector3 position, float amount, bool refreshRenderer = true)
        {
            if (!MeshesBounds.Contains(position))
                return;

            position = (refreshRenderer ? TerrainGrid.Instance.GetY(position) : new Vector3(position.x, TerrainGenerator.SampleHeight(position, true), position.z)) ?? position;
            position += Vector3.up * 0.2f;
            if (Resource == null || Resource.Plant == null) return;

            var hay = new Hay();
            hay.Amount = amount;
            hay.Randomize(Color.Lerp(Resource.Plant.BaseColor, Resource.Plant.OverripeColor, Overripe), position);

            if (Hay == null)
                Hay = new List<Hay>();

            Hay.Add(hay);


            if (hayRenderer == null)
            {
                hayRenderer = new Assets.Scripts.Fields.HayRenderer();
                hayRenderer.SetData(this);
            }

            hayRenderer.go.Add(hay);

            if (refreshRenderer)
            {
                hayRenderer.UpdateBuffers();
            }
        }

        #endregion Harvesting

        #region Raking

        public void Raking(List<Staff> staff)
        {
            LogisticManager.Instance.Register(RakingCall.Create(this, staff));
            JobWorking = true;
        }

        #endregion Raking

        #region Hay Piles

        /// <summary>
        /// Removes the given hay from the renderer and turns its total amount into one pile. With
        /// leaveResource, items stay in Hay and are marked processed, so each adds its amount only
        /// once. The renderer must already exist.
        /// </summary>
        public void CreateHayPile(List<Hay> hay, Vector3 position, Vector3 forward, bool leaveResource = false, bool refresh = true)
        {
            if (DestroyThisField)
                return;
            var amountHay = hay.Count;
            if (amountHay == 0) return;
            var amountHayAmount = 0f;
            if (!leaveResource)
            {
                for (int i = 0; i < hay.Count; i++)
                {
                    Hay.Remove(hay[i]);
                    hayRenderer.go.Remove(hay[i]);
                    amountHayAmount += hay[i].Amount;
                }
            }
            else
            {
                for (int i = 0; i < hay.Count; i++)
                {
                    if (!hay[i].WasProcessed)
                        amountHayAmount += hay[i].Amount;
                    hay[i].WasProcessed = true;
                    hayRenderer.go.Remove(hay[i]);
                }
            }

            if (refresh)
            {
                hayRenderer.UpdateBuffers();
            }

            if (amountHayAmount > 0)
            {
                CreateHayPile(position, forward, amountHayAmount, refresh);
            }
        }

        /// <summary>
        /// The pile diameter is 0.1 + amount, clamped to 0.75..1.2: 0.5 gives 0.75 and 2 gives 1.2.
        /// The centre and both ends, 4 diameters along forward, must lie inside Bounds. Otherwise
        /// the method returns the unplaced amount; on success it returns 0.
        /// </summary>
        public float CreateHayPile(Vector3 position, Vector3 forward, float amount = 0, bool refresh = true)
        {
            var groundPosition = TerrainGrid.Instance.GetY(position);
            position = refresh ? groundPosition ?? position : new Vector3(position.x, TerrainGenerator.SampleHeight(position, true) + 0.1f, position.z);


            var diameter = Math.Max(0.75f, Math.Min(1.2f, 0.1f + amount));
            if (!Bounds.Contains(position) || !Bounds.Contains(position + forward * (diameter * 4f)) || !Bounds.Contains(position - forward * (diameter * 4f)))
            {
                return amount;
            }

            var hayPile = new HayPile();
            hayPile.Amount = amount;
            hayPile.Resource = Resource;
            hayPile.Randomize(Resource.Plant.BaseColor, position, forward, diameter);

            if (haypileRenderer == null)
            {
                haypileRenderer = new Assets.Scripts.Fields.HaypileRenderer();
                haypileRenderer.SetData(this);
            }

            if (HayPiles == null) HayPiles = new List<HayPile>();

            HayPiles.Add(hayPile);
            haypileRenderer.go.Add(hayPile);

            if (refresh)
            {
                haypileRenderer.UpdateBuffers();
            }

            return 0;
        }

        public void Baling(Staff balingStaff, Vehicle tractor, Machine baler)
        {
            LogisticManager.Instance.Register(BalingCall.Create(this, balingStaff, tractor, baler));
            State = FieldState.Baling;
        }

        /// <summary>
        /// Without a position, the bale goes at the average of the pile positions. For example,
        /// piles at (0,0,0) and (2,0,4) give (1,0,2). The piles are removed from the list and the
        /// renderer first.
        /// </summary>
        public void CreateBale(List<HayPile> hay, Vector3? position = null)
        {
            var amountHay = hay.Count;
            if (amountHay == 0) return;
            var getPosition = !position.HasValue;
            foreach (var item in hay)
            {
                if (getPosition)
                {
                    if (position == null)
                    {
                        position = item.position;
                    }
                    else
                    {
                        position += item.position;
                    }
                }
                HayPiles.Remove(item);

                haypileRenderer.go.Remove(item);
            }

            if(haypileRenderer != null)
                haypileRenderer.UpdateBuffers();
            if (getPosition)
                position = position.Value / amountHay;

            CreateBale(position.Value);
        }

        /// <summary>
        /// The bale is placed 1 unit above the snapped ground, parented to the field and aligned
        /// with the long axis.
        /// </summary>
        public void CreateBale(Vector3 position)
        {
            position = TerrainGrid.Instance.GetY(position) ?? position;

            Bale bale = Instantiate(GameManager.Bale);
            bale.transform.SetParent(transform);
            bale.transform.position = position + Vector3.up;
            bale.transform.forward = (IsWiderThanLonger ? Vector3.right : Vector3.forward);

            Bales.Add(bale);
        }

        /// <summary>
        /// A finished baling job clears all remaining hay piles when the field reaches Cut.
        /// </summary>
        public void FinishBaling(FieldState state)
        {
            State = state;
            if (state == FieldState.Cut)
            {
                if (HayPiles != null)
                    HayPiles.Clear();
                if (haypileRenderer != null)
                {
                    haypileRenderer.go.Clear();
                    haypileRenderer.UpdateBuffers();
                }
            }
        }

        public void CollectBales(Staff staff, Vehicle tractor, Machine trailerForBales)
        {
            State = FieldState.CollectingBales;
            LogisticManager.Instance.Register(new CollectingBalesCall(this, staff, tractor, trailerForBales));
        }

        /// <summary>
        /// Converts the pile into its plant's product in the pile's amount. The pile's Resource
        /// must be a SeedResource.
        /// </summary>
        public StoredResource CollectHayPile(HayPile hayPile)
        {
            HayPiles.Remove(hayPile);
            haypileRenderer.go.Remove(hayPile);
            haypileRenderer.UpdateBuffers();
            return new StoredResource((hayPile.Resource as SeedResource).Plant.Product, hayPile.Amount);
        }

        /// <summary>
        /// Every bale yields 300 of its resource. With remove set to false, it stays in Bales.
        /// </summary>
        public StoredResource CollectBale(Bale bale, bool remove = true)
        {
            if (remove)
            {
                Bales.Remove(bale);
            }
            return new StoredResource(bale.Resource, 300);
        }

        /// <summary>
        /// Multi-harvest crops regrow when bale collection completes. Other crops stay in
        /// CollectedBales.
        /// </summary>
        public void FinishCollectingBales(FieldState state, bool withMachine = false)
        {
            DidLastProcessUsedMachine = withMachine;
            if (state == FieldState.CollectedBales)
            {
                if (this.Resource.Plant.MutiHarvest)
                {
                    RestartGrowth();
                }
                else
                {
                    State = FieldState.CollectedBales;
                }
            }
            else State = state;
        }
        /// <summary>
        /// Uses the same busy state as bale collection while hay piles are gathered by hand.
        /// </summary>
        public void CollectingHayPiles(List<Staff> staff)
        {
            State = FieldState.CollectingBales;
            LogisticManager.Instance.Register(ManualCollectingHayPilesCall.Create(this, staff));
        }

        #endregion Hay Piles

        /// <summary>
        /// Reports the harvest to contracts and posts a localised message with the floored amount.
        /// The name comes from r, or from the plant's product when r is null. Scything harvests
        /// post no message.
        /// </summary>
        public void Cut(Resource r = null)
        {
            State = FieldState.Cut;
            ContractsManager.Instance.OnHarvestFoliageResource(Resource, HarvestAmount);
            if (this.Resource.Plant.HarvestState != StaffMeshState.Scything)
            {
                MessagesManager.Instance.AddMessage(false, string.Format(LocalizationManager.GetTermTranslation("MESSAGE.Foliage.HarvestEffect"), Mathf.Floor(HarvestAmount), (r == null ? Resource.Plant.Product.LocalizedName : r.LocalizedName)), true);
            }
        }

        public void ShowModal()
        {
            if (birdsOnField)
                return;

            if (!DestroyThisField)
                FieldModal.Instantiate(this);
        }

        /// <summary>
        /// Closes the open FieldModal bound to this field, if any.
        /// </summary>
        public void CloseModal()
        {
            var view = GameManager.UIModelView.OpenedModals.Where(item => item is FieldModal).Cast<FieldModal>().Where(item => item.Field == this).FirstOrDefault();
            if (view != null)
            {
                view.Close();
            }
        }

        public void ShowProjector()
        {
            if (!IsGlassHouse)
            {
                // Adds an outline with colour index 2; HideProjector destroys all outlines under
                // the field.
                gameObject.AddComponent<cakeslice.Outline>().color = 2;
            }
        }

        public void HideProjector()
        {
            if (!IsGlassHouse)
            {
                var outlines = GetComponentsInChildren<cakeslice.Outline>();
                foreach (var outline in outlines)
                {
                    if (outline != null)
                        Destroy(outline);
                }
            }
        }

        /// <summary>
        /// A hit scares each task bird within 3 units in XZ, or within 9 for a bird outside the
        /// field bounds. Scared birds leave the task list. The first call also shows the projectors
        /// of the remaining birds. An empty list completes the task and ends it as a success.
        /// </summary>
        public void ScareBirds(Vector3 hitPosition)
        {
            if (birdsTaskList == null)
                return;

            var birdsRadious = 3;

            for (int i = birdsTaskList.Count - 1; i >= 0; i--)
            {
                var bird = birdsTaskList[i];
                if (bird == null)
                {
                    birdsTaskList.RemoveAt(i);
                    continue;
                }

                var birdsondiff = GetBounds().Contains(bird.transform.position);
                
                if (Extensions.XZDistance(bird.transform.position, hitPosition) < (birdsondiff ? birdsRadious : birdsRadious * 3))
                {
                    bird.ScareBird();
                    birdsTaskList.RemoveAt(i);
                }
                else if (!_birdsOutline && bird != null)
                {
                    bird.ShowProjector();
                }
            }

            _birdsOutline = true;

            if (birdsTaskList.Count == 0)
            {
                if (task != null)
                    task.SetIsDone(true);
                BirdsDestroyField(false);
            }
        }

        /// <summary>
        /// Lets the remaining birds damage the field and resets the bird task state. Only a failed
        /// task sets FieldDevastedQuality to 0.5, which halves Quality.
        /// </summary>
        public void BirdsDestroyField(bool IsFailed)
        {
            for (int i = birdsTaskList.Count - 1; i >= 0; i--)
            {
                var bird = birdsTaskList[i];
                if (bird != null && bird.gameObject != null)
                    bird.BirdDestroyField();
            }
            birdsTaskList.Clear();
            birdsOnField = false;
            _birdsOutline = false;
            task = null;
            if (IsFailed)
            {
                FieldDevastedQuality = 0.5f;
            }

            TooltipAbove.Remove("birds");
        }

        /// <summary>
        /// Zniszczenie pola uprawnego.
        /// </summary>
        public void DestroyField(bool destroyWithoutAsking = false)
        {
            // A field with a living crop asks for confirmation first. The confirm button calls
            // back here with destroyWithoutAsking set to true.
            if (!destroyWithoutAsking && GrowingPlantOnField())
            {
                DestroyFieldWithGrowingPlant();
                return;
            }

            // Interrupts every call listening to this field or to its glasshouse, and marks the
            // work as interrupted.
            var intervene = LogisticManager.Instance.Calls.Where(item => item.ListenerObject != null && (item.ListenerObject.GetMonoBehaviour() == this || (IsGlassHouse && item.ListenerObject.GetMonoBehaviour() == GlassHouse)));
            foreach (var item in intervene)
            {
                this.WorkInterrupted = true;
                item.Interrupt();
            }
            // Terrain restoration uses the collider box shrunk by 0.1 on each axis.
            var bounds = new Bounds(_collider.bounds.center, _collider.bounds.size - Vector3.one * 0.1f);

            // Set before the heavy teardown, so coroutines and callbacks that check it stop early.
            DestroyThisField = true;
            _collider.enabled = false;

            var birdsTask = TaskManager.Instance.CurrentTasks.Where(item => item is BirdsOnFieldTask).Cast<BirdsOnFieldTask>().Where(item => item.field == this);
            var birdFirstTask = birdsTask.FirstOrDefault();
            if (birdFirstTask != null)
            {
                birdFirstTask.Remove(true);
            }

            TerrainGenerator.RestoreTerrain(bounds.min, bounds.max);
            TerrainGenerator.ResetDetails(bounds.min, bounds.max);

            if (this._plantCombinedMeshInfos != null)
            {
                for (int i = 0; i < _plantCombinedMeshInfos.Count(); i++)
                {
                    this._plantCombinedMeshInfos[i].Destroy();
                }
            }

            this._plantCombinedMeshInfos = null;

            if (hayRenderer != null)
            {
                hayRenderer.Destroy();
                hayRenderer = null;
            }

            if (haypileRenderer != null)
            {
                haypileRenderer.Destroy();
                hayRenderer = null;
            }

            // The GameObject itself is destroyed later by the coroutine, once no calls reference
            // this field.
            StartCoroutine(this.DestroyFieldCourtine());

            // The glasshouse's link to this field is cleared before the glasshouse is destroyed.
            if (GlassHouse != null)
            {
                GlassHouse._field = null;
                GlassHouse.Destroy(true);
            }
        }

        /// <summary>
        /// Niszczenie pola z opóźnieniem, żeby żadna funkcja w klasie Land nie wywołała błędów na zasadzie NullReferenceException
        /// </summary>
        /// <returns></returns>
        private IEnumerator DestroyFieldCourtine()
        {
            // Closes the modal and hides the field and its children at once. It then polls every
            // 0.5 real seconds until no call listens to this field, removes the tooltip and
            // destroys the object.
            CloseModal();
            var fieldMesh = GetComponent<MeshRenderer>();
            fieldMesh.enabled = false;
            foreach (Transform child in gameObject.transform)
            {
                child.gameObject.SetActive(false);
            }
            while (true)
            {
                var currentAction = LogisticManager.Instance.Calls.Where(item => item.ListenerObject != null && item.ListenerObject.GetMonoBehaviour() == this);
                if (currentAction.Count() == 0) break;
                yield return new WaitForSecondsRealtime(0.5f);
            }
            yield return new WaitForEndOfFrame();
            TooltipsPanel.Instance.RemoveTooltip(this.gameObject);
            Destroy(gameObject);
            UnitySingleton<AudioManager>.Instance.Play("BuildingDemolish", 0.6f);
        }

        #region MonoBehaviour methods

        /// <summary>
        /// Unregisters from LogisticManager when it still exists, reopens the path area and
        /// destroys the tooltip object.
        /// </summary>
        private void OnDestroy()
        {
            if (LogisticManager.Instance != null)
            {
                LogisticManager.Instance.Unregister(this);
            }
            RestorePaths();
            if (this.TooltipAbove != null)
            {
                Destroy(this.TooltipAbove.gameObject);
            }
        }

        #endregion MonoBehaviour methods

        /// <summary>
        /// Preparation states count as empty. Cut or dead fields count as growing only for
        /// perennials, which come back. Every other state, such as Growth, Fruiting or a running
        /// job, counts as growing.
        /// </summary>
        public bool GrowingPlantOnField()
        {
            switch (_state)
            {
                case FieldState.None:
                case FieldState.Plowing:
                case FieldState.Plowed:
                case FieldState.Cultivating:
                case FieldState.Cultivated:
                case FieldState.Fertilizing:
                case FieldState.Fertilized:
                case FieldState.Seeding:
                case FieldState.Seedling:
                    return false;
                case FieldState.Cut:
                case FieldState.Dead:
                    return this.Resource != null && this.Resource.Plant.Perennial;
            }

            return true;
        }

        /// <summary>
        /// Turns off demolish mode and asks for confirmation with the product name. If the
        /// resource, plant or product is missing, no question is shown.
        /// </summary>
        public void DestroyFieldWithGrowingPlant()
        {
            GameManager.UIModelView.DisableDemolish();
            if (this.Resource != null)
            {
                if (this.Resource.Plant != null)
                {
                    if (this.Resource.Plant.Product != null)
                    {

                        var Body = String.Format(LocalizationManager.GetTermTranslation("DestroyFieldQuestionBody"), this.Resource.Plant.Product.LocalizedName);
                        QuestionModal.Choose("DestroyFieldQuestionHeader", Body, () => { DestroyField(destroyWithoutAsking: true); }, null, true);
                    }
                }
            }
        }
        /// <summary>
        /// Plants2 flattens the isSown flags group by group in plant order. RestoreModel replays
        /// them in the same order over a freshly built grid, so the grid layout must stay
        /// deterministic.
        /// </summary>
        public SerializableModel GetModel()
        {
            var model = new FieldSerializableModel(Id, this.Resource == null ? null : this.Resource.DisplayName, transform.position, transform.rotation)
            {
                Center = Bounds.center,
                Size = Bounds.size,
                State = State,
                Growth = Growth,
                PlowedQuality = PlowedQuality,
                CultivatedQuality = CultivatedQuality,
                Overgrown = Overgrown,
                Overripe = Overripe,
                GrassAmount = GrassAmount,
                Humidity = Humidity,
                FertilizedQuality = FertilizedQuality,
                HasFungs = HasFungs,
                HasInsects = HasInsects,
                HasHerbs = HasHerbs,
                Hay = Hay.Select(h => h.position).ToArray(),
                HayAmounts = Hay.Select(h => h.Amount).ToArray(),
                HayPiles = HayPiles.Select(hp => hp.position).ToArray(),
                HayPilesAmounts = HayPiles.Select(hp => hp.Amount).ToArray(),

                Bales = Bales.Select(b => b.transform.position).ToArray(),
                IsSprayedFungs = IsSprayedFungs,
                IsSprayedHerbs = IsSprayedHerbs,
                IsSprayedInsects = IsSprayedInsects,
                FieldDevastedQuality = FieldDevastedQuality,
                Plants2 = _plantCombinedMeshInfos == null ? null : _plantCombinedMeshInfos.SelectMany(item => item.Plants).Where(item => item != null).Select(item => item.isSown).ToArray(),
                ArePlantsSaved = true
            };
            return model;
        }

        /// <summary>
        /// Restores identity and placement and calls Init. It must run before Start, so that Start
        /// keeps the Id and RestoreModel sees the model.
        /// </summary>
        public void LoadModel(FieldSerializableModel model)
        {
            Id = model.Id;
            transform.position = model.Position;
            transform.rotation = model.Rotation;
            _castModel = model;
            Init(new Bounds(_castModel.Center, _castModel.Size));
        }

        /// <summary>
        /// Same as the typed overload; the model must be a FieldSerializableModel.
        /// </summary>
        public void LoadModel(SerializableModel model)
        {
            Id = model.Id;
            transform.position = model.Position;
            transform.rotation = model.Rotation;
            _castModel = model as FieldSerializableModel;
            Init(new Bounds(_castModel.Center, _castModel.Size));
        }

        /// <summary>
        /// Applies the saved values. Everything up to the first yield runs synchronously from
        /// Start, before the rest of Start continues. A field with plants is then rebuilt over
        /// several frames: grid, sown flags, growth, fruiting, cut state, hay, piles and bales.
        /// </summary>
        private IEnumerator RestoreModel()
        {
            if (_castModel == null) yield break;

            Humidity = _castModel.Humidity;
            PlowedQuality = _castModel.PlowedQuality;
            CultivatedQuality = _castModel.CultivatedQuality;
            Overgrown = _castModel.Overgrown;
            Overripe = _castModel.Overripe;
            GrassAmount = _castModel.GrassAmount;
            FertilizedQuality = _castModel.FertilizedQuality;

            HasHerbs = _castModel.HasHerbs;
            HasInsects = _castModel.HasInsects;
            HasFungs = _castModel.HasFungs;

            IsSprayedInsects = _castModel.IsSprayedInsects;
            IsSprayedFungs = _castModel.IsSprayedFungs;
            IsSprayedHerbs = _castModel.IsSprayedHerbs;

            FieldDevastedQuality = _castModel.FieldDevastedQuality;
            State = _castModel.State;
            // The crop resource is looked up by its saved display name. Unknown names leave
            // Resource null, and the check below then resets the state to None.
            if (!string.IsNullOrEmpty(_castModel.Name) && GameManager.AllResourcesDictionary != null && GameManager.AllResourcesDictionary.ContainsKey(_castModel.Name))
            {
                Resource = GameManager.AllResourcesDictionary[_castModel.Name] as SeedResource;
            }

            if (State == FieldState.Seedling)
            {
                State = FieldState.Growth;
            }

            if (State >= FieldState.Seedling)
            {
                if (Resource == null || Resource.Plant == null)
                {
                    State = FieldState.None;
                }
            }

            // A saved damage of exactly 0 is treated as undamaged.
            if (FieldDevastedQuality == 0f)
            {
                FieldDevastedQuality = 1.0f;
            }

            // All disease tooltips share the key of the first disease in the order weeds, insects,
            // fungi.
            var sMsg = HasHerbs ? "FieldHerbs" : HasInsects ? "FieldInsects" : HasFungs ? "FieldFungs" : null;
            if (HasHerbs)
            {
                TooltipAbove.Add("field_weeds", true, gameObject, false, sMsg);
            }
            if (HasInsects)
            {
                TooltipAbove.Add("field_insects", true, gameObject, false, sMsg);
            }
            if (HasFungs)
            {
                TooltipAbove.Add("field_fungi", true, gameObject, false, sMsg);
            }

            // The saved state is kept, because FinishSowing, SetFruiting and FinishHarvesting
            // below overwrite State.
            var state = State;

            if (State >= FieldState.Seedling)
            {
                PrepareFieldForSowing();
                PlantCombinedMeshInfo[] groups = GetPlantGroups();

                // A Plants list, when present, is converted to Plants2 flags. A list or flag array
                // with no sown plant is dropped, and every plant is then sown.
                if (_castModel.Plants != null)
                {
                    if (!_castModel.Plants.Any(p => p.IsSown))
                    {
                        _castModel.Plants = null;
                    }
                }

                if (_castModel.Plants2 != null)
                {
                    if (!_castModel.Plants2.Any(p => p))
                    {
                        _castModel.Plants2 = null;
                    }
                }

                if (_castModel.Plants != null)
                {
                    _castModel.Plants2 = _castModel.Plants.Select(item => item.IsSown).ToArray();
                }

                // Flags are matched to plants by running index. Plants beyond the saved flags stay
                // unsown.
                var plantsModel = (_castModel.ArePlantsSaved && _castModel.Plants2 != null) ? _castModel.Plants2.ToList() : null;
                var index = 0;
                foreach (var group in groups)
                {
                    foreach (var mesh in group.Plants)
                    {
                        if (plantsModel != null)
                        {
                            if (plantsModel.Count > index)
                            {
                                if (plantsModel[index])
                                    mesh.Sow(false);
                            }
                            index++;
                        }
                        else mesh.Sow(false);
                    }
                }
                for (int i = 0; i < _plantCombinedMeshInfos.Length; i++)
                {
                    _plantCombinedMeshInfos[i].RecalculateMatrices();
                }
                yield return null;
                FinishSowing();

                yield return null;
                Growth = _castModel.Growth;
                SetGrow(Growth);

                if (state >= FieldState.Fruiting)
                {
                    SetFruiting();

                    // Yields one frame per group, matching the one-group-per-frame pace of
                    // SetGrowCoroutine.
                    for (var i = 0; i < groups.Length; i++)
                    {
                        yield return null;
                    }
                }
                if (state >= FieldState.Cut)
                {
                    foreach (var group in groups)
                    {
                        foreach (var mesh in group.Plants)
                        {
                            mesh.Cut(1f, true, true);
                        }
                    }

                    // loaded is true, so the harvest is not reported again.
                    FinishHarvesting(state, true);
                    yield return null;
                }

                // Hay and piles are created without refreshing, so each renderer is rebuilt once
                // afterwards. Piles saved without amounts get 0.
                for (int i = 0; i < _castModel.Hay.Length; i++)
                {
                    if (_castModel.HayAmounts != null && _castModel.HayAmounts.Length > i)
                    {
                        CreateHay(_castModel.Hay[i], _castModel.HayAmounts[i], false);
                    }
                }
                for (int i = 0; i < _castModel.HayPiles.Length; i++)
                {
                    if (_castModel.HayPilesAmounts != null && _castModel.HayPilesAmounts.Length > i)
                    {
                        CreateHayPile(_castModel.HayPiles[i], GetAlongAxis(), _castModel.HayPilesAmounts[i], false);
                    }
                    else
                    {
                        CreateHayPile(_castModel.HayPiles[i], GetAlongAxis(), 0, false);
                    }
                }

                if (hayRenderer != null)
                {
                    hayRenderer.UpdateBuffers();
                }

                if (haypileRenderer != null)
                {
                    haypileRenderer.UpdateBuffers();
                }

                foreach (var position in _castModel.Bales)
                {
                    CreateBale(position);
                }
            }
            // Restores the exact saved state. A dead field is marked as not working.
            State = state;
            if (State == FieldState.Dead)
            {
                JobWorking = false;
            }
            yield return null;
            SetTexture();
        }

        public void ModelLoaded()
        {
        }

        private IEnumerator RecalculateCombinedMeshCoroutine()
        {
            yield return null;
        }

        /// <summary>
        /// Set by running calls and reported through Progress for working states.
        /// </summary>
        public void SetProgress(float value)
        {
            _progress = value;
        }

        /// <summary>
        /// Destroys all plant group objects and forgets the crop, its spray protection and overripe
        /// count. Growing stops, and the next sowing starts from a clean field.
        /// </summary>
        private void ClearPlant()
        {
            for (int i = 0; i < _plantCombinedMeshInfos.Length; i++)
            {
                Destroy(_plantCombinedMeshInfos[i].Object);
            }
            _plantCombinedMeshInfos = new PlantCombinedMeshInfo[0];
            IsGrowing = false;
            Resource = null;
            Overripe = 0;
            IsSprayedFungs = 0;
            IsSprayedHerbs = 0;
            IsSprayedInsects = 0;
            daysAfterOverripe = 0;
            _material = null;
            WarningMessage = null;
            this.TooltipAbove.Remove("pickup");
        }

        /// <summary>
        /// Waits in a coroutine until the call is no longer registered, polling every real second,
        /// then frees the field and clears staff, machines and progress.
        /// </summary>
        public void JobFinished(Call call = null)
        {
            StartCoroutine(HasJobFinished(call));
        }

        private IEnumerator HasJobFinished(Call call)
        {
            if (call != null)
                while (true)
                {
                    yield return new WaitForSecondsRealtime(1f);
                    int callsCount = LogisticManager.Instance._calls.Where(c => c == call).Count();
                    if (callsCount == 0) break;
                }
            yield return new WaitForEndOfFrame();
            JobWorking = false;
            this.WorkInterrupted = false;
            ResetStaffAndMachines();
            _progress = 0f;
        }

        /// <summary>
        /// Interrupts the first call listening to this field and posts the winter message. It then
        /// removes all bales, hay and hay piles from the scene, the renderers and the lists.
        /// </summary>
        public void SnowInteruptWork()
        {
            var activeCall = LogisticManager.Instance.Calls.FirstOrDefault(item => item.ListenerObject != null && item.ListenerObject.GetMonoBehaviour() == this);
            if (activeCall != null)
            {
                this.WorkInterrupted = true;
                activeCall.Interrupt();
                MessagesManager.Instance.AddMessage(true, LocalizationManager.GetTermTranslation("FieldInteruptWorkWinter"), this.gameObject);
            }

            foreach (var bale in Bales)
            {
                if (bale != null)
                    Destroy(bale.gameObject);
            }

            if (haypileRenderer != null)
            {
                haypileRenderer.go.Clear();
                haypileRenderer.UpdateBuffers();
            }

            if (hayRenderer != null)
            {
                hayRenderer.go.Clear();
                hayRenderer.UpdateBuffers();
            }
            HayPiles.Clear();
            Hay.Clear();
            Bales.Clear();
        }

        #region Calculations methods

        /// <summary>
        /// Weighted soil score times damage, and times (1 - Overripe) when a crop is present. The
        /// weights add up to 1.05, so the result is clamped. For example, full soil with Humidity
        /// 0.5 gives 0.1 + 0.35 + 0.3 + 0.15 = 0.9, and Overripe 0.2 makes it 0.72.
        /// </summary>
        public float Quality
        {
            get
            {
                if (State == FieldState.Dead) return 0;
                var fert = FertilizedQuality > 0.1f ? 1 : 0;
                if (Resource != null)
                {
                    if (this.Resource.Plant.Perennial || this.Resource.Plant.IsTree)
                    {
                        fert = 1;
                    }
                }

                var humidity = Humidity;
                // Moisture above 1 is penalised at 0.3 per unit. For example, 1.2 counts as 0.94.
                if(humidity > 1)
                {
                    humidity = 1 - (humidity - 1) * 0.3f;
                }

                var quality = Mathf.Clamp01((0.1f * PlowedQuality + 0.35f * CultivatedQuality + 0.3f * fert + 0.3f * humidity) * FieldDevastedQuality);
                if (Resource != null)
                {
                    quality *= Mathf.Clamp01(1 - Overripe);
                }

                return quality;
            }
        }

        /// <summary>
        /// Sums what every plant would yield when cut at the given quality.
        /// </summary>
        public float EstimateHarvestAmount(float quality = 1f)
        {
            float amount = 0;
            foreach (var item in _plantCombinedMeshInfos)
            {
                foreach (var plant in item.Plants)
                {
                    amount += plant.CutAmount(quality).Amount;
                }
            }
            return amount;
        }

        /// <summary>
        /// Averages worker skill: season workers 0.5 + 0.75 x Seasons, orchard work 0.5 + Orchards,
        /// otherwise 0.5 + Plants. It adds 0.02 and sums the plant yields at that quality. For
        /// example, skills 0.2 and 0.4 give 0.8 + 0.02 = 0.82.
        /// </summary>
        public float EstimateHarvestAmount(List<Staff> staff)
        {
            float quality = 0;
            foreach (var item in staff)
            {
                float updateValue = item.IsSeason ? 0.5f + item.GetAbilityLevel("Seasons") * 0.75f : Resource.Plant.IsTree ? 0.5f + item.GetAbilityLevel("Orchards") : 0.5f + item.GetAbilityLevel("Plants");
                quality += updateValue;
            }
            quality /= staff.Count;
            var tresholdQuality = quality + 0.02f;

            float amount = 0;
            foreach (var item in _plantCombinedMeshInfos)
            {
                foreach (var plant in item.Plants)
                {
                    amount += (plant.CutAmount(tresholdQuality).Amount);
                }
            }
            return amount;
        }

        /// <summary>
        /// True when any of the four field corners lies within an irrigation building's
        /// RangeRadius, measured in XZ.
        /// </summary>
        public bool HasIrrigationBuildingInRage
        {
            get
            {
                var allIrrigationBuildings = LogisticManager.Instance.GetAllBuildings<IrrigationBuilding>();
                foreach (var irrigation in allIrrigationBuildings)
                {
                    if (Extensions.XZDistance(irrigation.transform.position, new Vector3(Bounds.min.x,0, Bounds.min.z)) < irrigation.RangeRadius)
                    {
                        return true;
                    }
                    if (Extensions.XZDistance(irrigation.transform.position, new Vector3(Bounds.max.x, 0, Bounds.max.z)) < irrigation.RangeRadius)
                    {
                        return true;
                    }
                    if (Extensions.XZDistance(irrigation.transform.position, new Vector3(Bounds.min.x, 0, Bounds.max.z)) < irrigation.RangeRadius)
                    {
                        return true;
                    }
                    if (Extensions.XZDistance(irrigation.transform.position, new Vector3(Bounds.max.x, 0, Bounds.min.z)) < irrigation.RangeRadius)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        #endregion Calculations methods

        #region Staff

        public List<Staff> GetStaff()
        {
            return HiredWorkers;
        }

        public void SetStaff(List<Staff> staff)
        {
            if (staff != null)
                HiredWorkers.AddRange(staff);
        }

        public void SetStaff(Staff staff)
        {
            if (staff != null)
                HiredWorkers.Add(staff);
        }

        public List<Machine> GetWorkingMachines()
        {
            return WorkingMachines;
        }

        /// <summary>
        /// Adds one machine to the current job's list; ResetStaffAndMachines clears it.
        /// </summary>
        public void SetWorkingMachines(Machine machines)
        {
            WorkingMachines.Add(machines);
        }

        public void ResetStaffAndMachines()
        {
            if (HiredWorkers != null)
                HiredWorkers.Clear();
            if (WorkingMachines != null)
                WorkingMachines.Clear();
        }

        /// <summary>
        /// Listed job states mean busy. Every other state, including idle, finished, cut and dead,
        /// counts as free.
        /// </summary>
        public bool FieldIsFreeToWork()
        {
            switch (_state)
            {
                case FieldState.Fertilizing:
                case FieldState.Plowing:
                case FieldState.Cultivating:
                case FieldState.Seeding:
                case FieldState.Seedling:
                case FieldState.Watering:
                case FieldState.Spraying:
                case FieldState.Harvesting:
                case FieldState.Raking:
                case FieldState.Baling:
                case FieldState.CollectingBales:
                    return false;
            }
            return true;
        }

        #endregion Staff

        public string WorkTooltip
        {
            get
            {
                // Selects the tooltip variant: "tree" for orchards, "plant" otherwise.
                return Resource != null && Resource.Plant.IsTree ? "tree" : "plant";
            }
        }

        public bool OrchardWork
        {
            get
            {
                if (Resource != null && Resource.Plant != null && Resource.Plant.IsTree)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Dead perennials are shown as resting and raking as harvesting. Other states use
        /// "FieldState." plus the enum name as the translation key.
        /// </summary>
        public string LocalizedState
        {
            get
            {
                if (this.State == FieldState.Dead && Resource != null && Resource.Plant.Perennial)
                {
                    return LocalizationManager.GetTermTranslation("FieldState.Resting");
                }
                if(this.State == FieldState.Raking)
                {
                    return LocalizationManager.GetTermTranslation("FieldState.Harvesting");
                }
                return LocalizationManager.GetTermTranslation("FieldState." + State);
            }
        }
        #region za mało MB dla NULLReference

        /// <summary>
        /// Per-frame update driven from outside. It renders plant groups and hay only while the
        /// field is in the camera frustum or the minimap is visible.
        /// </summary>
        public void NoMBUpdate()
        {
            if (DestroyThisField)
                return;
            if (CameraController.IsInsideFrustum(Bounds) || MiniMap.Instance.Visible)
            {
                if (_plantCombinedMeshInfos != null)
                {
                    for (int i = 0; i < _plantCombinedMeshInfos.Length; i++)
                    {
                        _plantCombinedMeshInfos[i].NoMBUpdate();
                    }
                }

                if (this.hayRenderer != null)
                {
                    hayRenderer.NoMBUpdate();
                }
                if (this.haypileRenderer != null)
                {
                    haypileRenderer.NoMBUpdate();
                }
            }
        }

        #endregion za mało MB dla NULLReference

        /// <summary>
        /// Cuts every plant mesh fully (amount 1), with the third argument false, unlike the
        /// restore path in RestoreModel.
        /// </summary>
        public void CutEverything()
        {
            foreach (var group in _plantCombinedMeshInfos)
            {
                foreach (var mesh in group.Plants)
                {
                    mesh.Cut(1f, true, false);
                }
            }
        }

        /// <summary>
        /// Shortest XZ distance from pos to any of the four corners or the field centre.
        /// </summary>
        public float GetDistanceToCorner(Vector3 pos)
        {
            return Mathf.Min(
                 Extensions.XZDistance(new Vector3(Bounds.min.x, transform.position.y, Bounds.min.z), pos),
                 Extensions.XZDistance(new Vector3(Bounds.max.x, transform.position.y, Bounds.max.z), pos),
                 Extensions.XZDistance(new Vector3(Bounds.min.x, transform.position.y, Bounds.max.z), pos),
                 Extensions.XZDistance(new Vector3(Bounds.max.x, transform.position.y, Bounds.min.z), pos),
                 Extensions.XZDistance(transform.position, pos)
                );
        }
    }
}
