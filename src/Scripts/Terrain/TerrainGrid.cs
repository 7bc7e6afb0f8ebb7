/*
 * Central terrain manager reached through the static Instance. InitTerrain wires the terrain tiles
 * into a grid of TerrainCell components, picks the seed, builds the user field and hands the cells
 * to TerrainGenerator. It then centres water, camera and horizon, sizes the grid graphs to the
 * whole map and initialises roads and minimap. Other code fills the cell queues, and UpdateCo
 * drains one job per real second in a fixed priority. Requested A* rescans wait until no new trees
 * are pending. The class also spawns the selector objects, samples terrain height, builds and
 * loads save data, and spawns birds.
 */
using Assets.Scripts;
using Assets.Scripts.Foliage;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Selectors;
using UnityEngine;
using Pathfinding;
using UnityEngine.UI;

public class TerrainGrid : MonoBehaviour
{
    /// <summary>
    /// While true, queued A* rescans are held back in UpdateCo.
    /// </summary>
    public bool BlockAddingTrees { get; set; }

    public static TerrainGrid Instance;

    public Terrain Terrain;
    public AstarPath AstarPath;

    public Material TerrainMaterial;
    public Transform Water;

    public Transform Horizon;

    public GameObject FaunaContainer;

    public UserField UserField;

    /// <summary>
    /// Keyed by x and z, with a float value that the save model stores as the y component.
    /// </summary>
    public Dictionary<Vector2, float> Trails;

    public Vector3 MasterOffset;

    private Assets.Selectors.Selector _selector;

    [Range(1, 8)]
    public int GridSize;

    public int Seed;

    private bool flag = false;

    /// <summary>
    /// These queues are created in InitTerrain; until then UpdateCo skips its work.
    /// </summary>
    public Queue<TerrainCell> CellsToRepaint;
    public Queue<TerrainCell> CellsToRepaintForced;
    public Queue<TerrainCell> CellsToUpdateHeightmap;

    public Queue<TerrainCell> CellsToRedrawDetails;

    List<TerrainCell> _cells = new List<TerrainCell>();

    /// <summary>
    /// Only the y component is used; x and z are replaced by the map centre.
    /// </summary>
    Vector3 cameraStartPosition = new Vector3(220, 60, 210);
    Vector3 cameraStartRoation = new Vector3(145, 90, 180);
    public List<Terrain> _terrains;
    public Action TreesGeneratedAction;
    public bool GenerateSurrounding { get; private set; }

    private Vector3 size;

    /// <summary>
    /// Layer mask used by GetY; Start replaces this default with the "Terrain" layer mask.
    /// </summary>
    private int terrainmask = 8;
    /// <summary>
    /// Set by ScanAstar and consumed by UpdateCo, which starts the scan.
    /// </summary>
    private bool _updateAstar;

    public bool AstarScaned { get; set; }

    private void Awake()
    {
        Instance = this;
        GameManager.InitializeManagers();
        MasterOffset = transform.position;
        if (Trails == null)
            Trails = new Dictionary<Vector2, float>();
    }

    private void Start()
    {
        terrainmask = LayerMask.GetMask("Terrain");

        StartCoroutine(SpawnBirdsCoroutine());
       
        if (AstarPath != null)
        {
            // Assignment replaces any earlier handler, so after every graph update staff paths are
            // refreshed unless this is the trailer scene.
            global::AstarPath.OnGraphsUpdated = (AstarPath Path) =>
            {
                if (!GameManager.TrailerScene && LogisticManager.Instance != null)
                {
                    LogisticManager.Instance.RefreshStaffPaths();
                }
            };
        }

        StartCoroutine(UpdateCo());
    }

    public void InitTerrain(int gs = 3)
    {
        AstarScaned = false;
        GridSize = gs;
        TreesGeneratedAction = null;

        BlockAddingTrees = false;

        CellsToRepaint = new Queue<TerrainCell>();
        CellsToRepaintForced = new Queue<TerrainCell>();
        CellsToUpdateHeightmap = new Queue<TerrainCell>();
        CellsToRedrawDetails = new Queue<TerrainCell>();



        Terrain.materialType = Terrain.MaterialType.Custom;
        Terrain.materialTemplate = TerrainMaterial;

        size = Terrain.terrainData.size;

        // With surrounding tiles enabled the grid grows by one ring on each side, e.g. 3 becomes
        // 5.
        if (GenerateSurrounding)
            GridSize += 2;

        TerrainCell[,] cells = new TerrainCell[GridSize, GridSize];

        for (int i = 0; i < _terrains.Count; i++)
        {
            // _terrains must be ordered with z varying fastest: with GridSize 3, index 5 gives x 1
            // and z 2. Its neighbours are then i±1 along z and i±GridSize along x.
            int x = (int)(Mathf.Floor(i / GridSize));
            int z = i % GridSize;

            Terrain left = null, right = null, top = null, bottom = null;
            if (z > 0)
                left = _terrains[i - 1];
            if (z < GridSize - 1)
                top = _terrains[i + 1];
            if (x > 0)
                bottom = _terrains[i - GridSize];
            if (x < GridSize - 1)
                right = _terrains[i + GridSize];

            Terrain terrain = _terrains[i];
            _terrains[i].collectDetailPatches = false;
            terrain.SetNeighbors(left, right, top, bottom);

            bool surrounding = false;
            if (GenerateSurrounding)
            {
                // Border tiles get lower quality settings and are cut to their first five splat
                // layers, so each must have at least five.
                if (x == 0 || z == 0 || x == GridSize - 1 || z == GridSize - 1)
                {
                    terrain.terrainData.baseMapResolution /= 2;
                    terrain.basemapDistance /= 2;
                    terrain.detailObjectDensity = 1;
                    terrain.castShadows = false;
                    terrain.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                    surrounding = true;

                    SplatPrototype[] newList = new SplatPrototype[5];
                    for (int j = 0; j < 5; j++)
                    {
                        newList[j] = terrain.terrainData.splatPrototypes[j];
                    }

                    terrain.terrainData.splatPrototypes = newList;
                }
            }

            var cell = terrain.gameObject.AddComponent<TerrainCell>();
            cell.SetData(terrain, (int)terrain.transform.position.x, (int)terrain.transform.position.z, surrounding, x, z);
            cells[x, z] = cell;
        }

        // A positive generator seed is reused; otherwise a random one is drawn and also seeds
        // Unity's random state.
        if (TerrainGenerator.TerrainSeed > 0)
        {
            Seed = TerrainGenerator.TerrainSeed;
        }
        else
        {
            Seed = (int)(UnityEngine.Random.value * int.MaxValue);
            UnityEngine.Random.InitState(Seed);
        }

        if (UserField != null)
        {
            // Field grid size is twice the tile count, plus one if odd, minus two: GridSize 3
            // gives 5, GridSize 4 gives 6.
            var size = GridSize * 2;
            if (GridSize % 2 == 1)
            {
                size += 1;
            }
            size -= 2;
            UserField.CreateGrid(new Vector3(this.size.x / 2 * GridSize, 0, this.size.z / 2 * GridSize), new Vector3(200, 512, 200), new Vector3(size, 0, size));
            // The element at index Count / 2 is owned without further effects.
            UserField.UserFields[UserField.UserFields.Count / 2].Own(false);

        }

        TerrainGenerator.Init(cells, Seed, GridSize, transform.position.y, this);

        if (Water != null)
        {
            // this.size is one tile's size, so half of it times GridSize is the map centre from
            // the origin, e.g. 200 and 3 give 300.
            Water.position = new Vector3(this.size.x / 2 * GridSize, Water.position.y, this.size.z / 2 * GridSize);
        }

        if (!GameManager.TrailerScene)
        {

            Camera.main.transform.localEulerAngles = cameraStartRoation;

            Camera.main.transform.position = new Vector3(this.size.x / 2 * GridSize, cameraStartPosition.y, this.size.z / 2 * GridSize);
        }

        if (Horizon != null)
        {
            Horizon.transform.position = new Vector3(this.size.x / 2 * GridSize, Horizon.transform.position.y, this.size.z / 2 * GridSize);
            // Each horizon material with an _Anchor property gets the horizon's local x and z.
            var mats = Horizon.GetComponentsInChildren<MeshRenderer>().Select(item => item.material).ToArray();

            foreach (Material material in mats)
            {
                if (material.HasProperty("_Anchor"))
                {
                    material.SetVector("_Anchor", new Vector4(Horizon.localPosition.x, 0, Horizon.localPosition.z, 1));
                }
            }
        }


        foreach (var g in AstarPath.graphs)
        {
            GridGraph gridGraph = g as GridGraph;
            if (gridGraph == null)
                continue;
            var center = new Vector3((this.size.x * GridSize) / 2, 0, (this.size.z * GridSize) / 2);
            gridGraph.center = center;
            // Graphs are square, sized from the x extent: a 200-unit tile, GridSize 3 and node
            // size 2 give 300 nodes per side.
            gridGraph.width = gridGraph.depth = (int)((this.size.x * GridSize) / gridGraph.nodeSize);
            gridGraph.UpdateSizeFromWidthDepth();
            
        }

        UnitySingleton<RoadsManager>.Instance.Init();

        RefreshQuality();


        UnitySingleton<MiniMap>.Instance.Init();


    }

    /// <summary>
    /// The flag makes this run once per component; InitTerrain does not reset it.
    /// </summary>
    public void TreesGenerated()
    {
        if (flag)
            return;

        // One animal per started hundred trees: 250 trees spawn 3.
        for (int i = 0; i < Mathf.Ceil(SeasonsManager.Instance.TreesCount / 100f); i++)
            ExternalAnimal.Spawn(FaunaContainer);

        if (TreesGeneratedAction != null)
        {
            TreesGeneratedAction();
            TreesGeneratedAction = null;
        }

        SeasonsManager.Instance.RefreshQuality();
        flag = true;
    }
    public void RefreshQuality()
    {
        if (_terrains != null)
        {
            foreach (var terrain in _terrains)
            {
                // Detail distance follows the LOD bias: bias 3 gives 100 and density 0.625. Bias 2
                // or lower gives a density of 0, and bias 3.6 or more gives full density.
                terrain.detailObjectDistance = (QualitySettings.lodBias - 2) * 100;
                terrain.detailObjectDensity = Mathf.Clamp01(terrain.detailObjectDistance / 160);
            }
        }

    }

    public void CreateRiverAudioSources(TerrainCell cell)
    {
    }


    public IEnumerable<Vector3> GetRodeNodesInArea(Bounds b)
    {
        // The first graph must be a GridGraph; the result is the node positions inside the bounds.
        var nodes = (AstarPath.graphs[0] as GridGraph).GetNodesInArea(b);
        var bounds = nodes.Select(node => (Vector3)node.position);

        return bounds;
    }

    public IEnumerable<Vector3> GetNodesInArea(Bounds b)
    {
        var nodes = (AstarPath.graphs[0] as GridGraph).GetNodesInArea(b);
        var bounds = nodes.Select(node => (Vector3)node.position);

        return bounds;
    }


    public void GenerateHeights(Action onEnd, bool checkWater = true)
    {
        TerrainGenerator.GeneratingHeight(onEnd, true, false, checkWater);
    }

    public void GenerateDetails(Action onEnd)
    {
        TerrainGenerator.GenerateDetails(onEnd, true);
    }

    public void GenerateSplats(Action onEnd)
    {
        TerrainGenerator.GeneratingSplats(onEnd, true);
    }

    public void GenerateTrees(Action onEnd)
    {
        TerrainGenerator.GeneratingTrees(onEnd);
    }

    public void CreateMasterRoad(Action onEnd)
    {
        var asphalt = Resources.Load<Assets.Scripts.Road>(string.Format("Roads/Asphalt"));

        // The road runs along x at the map's middle z, inset by half the road width at both ends.
        // With 200-unit tiles, GridSize 3 and width 10 it goes from (5, 0, 300) to (595, 0, 300).
        var minY = this.size.z / 2 * GridSize;
        var maxX = (this.size.x * GridSize);
        var halfWidth = asphalt.Size / 2;
        var from = new Vector3(halfWidth, 0, minY);
        var to = new Vector3(maxX - halfWidth, 0, minY);
        UnitySingleton<RoadsManager>.Instance.CreateMasterRoad(asphalt, from, to, onEnd);

        // Stored so GetSaveModel can write it out.
        GameManager.MasterRoad = new RoadFromTo{From = from, To = to};
    }

    IEnumerator UpdateCo()
    {
        var wait = new WaitForSecondsRealtime(1f);
        while (true)
        {
            // A destroyed component compares equal to null, which ends the loop.
            if (this == null || gameObject == null)
                yield break;

            yield return wait;

            if (CellsToRepaint == null)
                continue;

            // Heightmap updates take priority: when one runs, nothing else is done that second.
            if (CellsToUpdateHeightmap.Count > 0)
            {
                var cell = CellsToUpdateHeightmap.Dequeue();
                if (cell != null)
                {
                    cell.UpdateHeightMap();
                    CreateRiverAudioSources(cell);
                }
                continue;
            }


            // The rescan waits until no new tree instances are pending, so trees placed during
            // generation are included.
            if (_updateAstar && !BlockAddingTrees && SeasonsManager.Instance != null && SeasonsManager.Instance.NewTreeInstances.Count() == 0)
            {
                StartCoroutine(ScanAstarCoroutine());
            }
            else if (CellsToRepaintForced != null && CellsToRepaintForced.Count > 0)
            {
                var cell = CellsToRepaintForced.Dequeue();
                if (cell != null)
                {
                    cell.RepaintImmediate(true);
                    // Forced repaints also flush the terrain so changes show at once.
                    cell.Terrain.Flush();
                }
            }
            else if (CellsToRepaint != null && CellsToRepaint.Count > 0)
            {
                var cell = CellsToRepaint.Dequeue();
                if (cell != null)
                {
                    cell.RepaintImmediate();
                }
            }
            else if (CellsToRedrawDetails.Count > 0)
            {
                var cell = CellsToRedrawDetails.Dequeue();
                cell.RedrawDetails();
            }


        }
    }

    public void ScanAstar()
    {
        // Only requests a scan; UpdateCo starts it when the conditions allow.
        _updateAstar = true;
    }

    public IEnumerator ScanAstarCoroutine()
    {
        _updateAstar = false;
        AstarScaned = false;
        // The scan waits until the end of the frame. AstarScaned becomes true when the post-scan
        // event fires.
        yield return new WaitForEndOfFrame();
        global::AstarPath.OnPostScan += (a) =>{ AstarScaned = true; };
        AstarPath.Scan();
    }

    public void UpdateAstar(Bounds b)
    {
        // Keeps existing penalties instead of resetting them during the physics update.
        UpdateAstar(new GraphUpdateObject(b)
        {
            resetPenaltyOnPhysics = false,
        });
    }
    public void UpdateAstar(GraphUpdateObject b)
    {
        // Skipped when the AstarPath component is inactive; otherwise the update is queued with a
        // 2-second delay.
        if (AstarPath.isActiveAndEnabled)
        {
            AstarPath.UpdateGraphs(b, 2f);
        }
    }

    public void SelectArea(Vector2 min, Vector2 max, Action<Bounds, AreaSelector> onSelect,
        Action onCancel = null)
    {
        var go = new GameObject("Area selector");
        go.transform.parent = gameObject.transform;
        AreaSelector selector = go.AddComponent<AreaSelector>();
        selector.Init(min, max, onSelect, onCancel);
        // The latest selector is kept so SelectModel can destroy it before creating another.
        _selector = selector;
    }

    public void SelectLine(float width, Action<List<Vector3>, RoadSelector> onSelect, Action onCancel = null)
    {
        var go = new GameObject("Line selector");
        go.transform.parent = gameObject.transform;
        RoadSelector selector = go.AddComponent<RoadSelector>();
        selector.Init(width, onSelect, onCancel);
        _selector = selector;
    }

    public void SelectLine(float width, Vector3 from, Vector3 to, Action<RoadSelector> create)
    {
        var go = new GameObject("Line selector");
        go.transform.parent = gameObject.transform;
        RoadSelector selector = go.AddComponent<RoadSelector>();
        selector.Init(width, from, to, create);
        _selector = selector;
    }

    public void SelectModel(Building obj, Action<Vector3, float, object> onSelect, Action onFailed = null)
    {
        if (_selector != null)
            GameObject.Destroy(_selector.gameObject);

        var go = new GameObject("Object selector");
        go.transform.parent = gameObject.transform;
        ModelSelector selector = go.AddComponent<ModelSelector>();
        selector.Init(obj, onSelect, onFailed, null, null);
        _selector = selector;
    }
    public void SelectModel(Building obj, Action<Vector3, float, object> onSelect, Vector3 refPoint, float maxDistance, float gridSize, MonoBehaviour source = null)
    {
        if (_selector != null)
            GameObject.Destroy(_selector.gameObject);

        var go = new GameObject("Object selector");
        go.transform.parent = gameObject.transform;
        ModelSelector selector = go.AddComponent<ModelSelector>();
        selector.Init(obj, onSelect, refPoint, maxDistance, gridSize, source);
        _selector = selector;
    }

    public Vector3? GetY(Vector3 position)
    {
        // Casts down from 200 units above against the terrain layer only; returns the hit point,
        // or null when no terrain is below.
        Ray ray = new Ray(position + Vector3.up * 200, Vector3.down);
        RaycastHit hit;
        if (Physics.Raycast(ray, out hit, Mathf.Infinity, terrainmask))
        {
            return hit.point;
        }
        else
        {
            return null;
        }
    }

    public TerrainSaveData GetSaveModel()
    {
        var data = new TerrainSaveData()
        {
            Seed = Seed,
            Trees = SeasonsManager.Instance.GetSaveModel(),
            RoadFromTo = GameManager.MasterRoad
        };
        data.UserField = UserField.UserFields.Select(item => new UserFieldItemSaveData()
        {
            IsOwned = item.Owned,
            Position = item.Position,
        }).ToArray();

        // A trail keyed (10, 20) with value 0.5 is stored as (10, 0.5, 20).
        data.Trails = Trails.Select(item => new Vector3(item.Key.x, item.Value, item.Key.y)).ToArray();
     
        return data;
    }

    public IEnumerator LoadModel(TerrainSaveData model)
    {
        Seed = model.Seed;
        TerrainGenerator.SetSeed(Seed);
        GameManager.MasterRoad = model.RoadFromTo;

        if (model.UserField != null)
        {
            // The saved owned fields are matched to live fields by position: the first one with
            // squared distance below 10, about 3.16 units, is owned. The method waits a frame
            // before the matching and after each owned field, then every field refreshes its
            // projectors.
            yield return new WaitForEndOfFrame();
            foreach (var item in model.UserField)
            {
                if (item.IsOwned)
                {

                    foreach (var field in UserField.UserFields)
                    {
                        if ((field.Position - item.Position).sqrMagnitude < 10)
                        {
                            field.Own(false);
                            break;
                        }
                    }
                    yield return new WaitForEndOfFrame();
                }
            }

            foreach (var field in UserField.UserFields)
            {
                field.SetProjectors();
            }
        }

    }

    public float WaterLevel
    {
        get
        {
            return Water.position.y;
        }
    }

    IEnumerator SpawnBirdsCoroutine()
    {
        if (TerrainGrid.Instance.UserField != null)
        {
            while (true)
            {
                // Every 10 real seconds a bird may spawn. The attempt is skipped if the scene is
                // not initialized or the fauna container holds over 30 children, and half the
                // other times at random.
                yield return new WaitForSecondsRealtime(10f);

                if (!SavesManager.InitializedScene || FaunaContainer.transform.childCount > 30 || UnityEngine.Random.value < 0.5f)
                    continue;

                Vector3? randomTerrainPosition = null;

                // The target point is random within the user field's whole area, with its height
                // taken from TerrainGenerator.SampleHeight.
                randomTerrainPosition = TerrainGrid.Instance.UserField.WholeArea.center +
                        UnityEngine.Random.insideUnitSphere.ScaleR(TerrainGrid.Instance.UserField.WholeArea.extents.XZVector());
                randomTerrainPosition = randomTerrainPosition.Value.XZVector() + Vector3.up * TerrainGenerator.SampleHeight(randomTerrainPosition.Value);
                
                ExternalBird.Spawn(FaunaContainer, ExternalAnimal.GetRandomDistancedPosition(randomTerrainPosition.Value, 100, 100), randomTerrainPosition.Value);
            }
        }
    }

    public float TerrainSize 
    {
        get
        {
            // Counted in heightmap samples: a 513-wide heightmap with GridSize 3 gives 1536.
            return GridSize * (Terrain.terrainData.heightmapWidth - 1);
        }
    }

    private void OnDestroy()
    {
        Instance = null;
    }
}
