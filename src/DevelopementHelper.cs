/*
 * Development bootstrap that builds the scene's terrain and world in order. Start makes sure a
 * UnityDispatcher exists and, unless Skip is set, starts Co. Co initialises the TerrainGrid on the
 * same object and the forest renderer, then runs a callback chain of heights, splats, details,
 * trees, A* scan and master road, where each flagged stage is generated and each unflagged one is
 * passed straight on. The chain ends by marking the scene initialised and notifying
 * LogisticManager, and Instance lets other code ask whether sickness is disabled.
 */
using Assets.Scripts.Tasks;
using Pathfinding;
using System.Collections;
using UnityEngine;

public class DevelopementHelper : MonoBehaviour
{
    public bool GenerateTrees;
    public bool GenerateHeights;
    public bool GenerateSplats;
    public bool GenerateSurrounding;
    public bool GenerateDetails;
    public bool MakeMasterRoad;
    public bool DontUpdateFields;
    public bool DisableTenkokuDynamic;
    public bool BuildImmediate;
    public bool LoadMods;
    public bool DisableWandering;
    public bool DisableSickness;
    public bool OwnWholeTerrain;

    public Scenerio StartScenerio;

    public int GridSize = 1;
    TerrainGrid _grid;
    Scenerio _scenerio;

    public bool Skip { get; set; }

    public static DevelopementHelper Instance;

    void Awake()
    {
        Instance = this;
    }

    public void Start()
    {
        UnityDispatcher dispatcher = UnityDispatcher.Instance;
        if (dispatcher == null)
        {
            GameObject Dispatcher = new GameObject("Dispatcher");
            Dispatcher.AddComponent<UnityDispatcher>();
        }

        if (!Skip)
            StartCoroutine(Co());
    }

    IEnumerator Co()
    {
        // Waits three frames before touching the grid, and one more after InitTerrain before
        // starting the forest renderer.
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();

        _grid = GetComponent<TerrainGrid>();
        _grid.InitTerrain(3);

        yield return new WaitForEndOfFrame();

        ForestRenderer.Instance.Initiate();

        if(OwnWholeTerrain)
        {
            foreach(UserFieldItem item in _grid.UserField.UserFields)
            {
                if(item.Owned == false)
                {
                    // With OwnWholeTerrain set, every user field not yet owned is taken.
                    item.Own(false);
                }
            }
        }

        if (GenerateHeights)
        {
            _grid.GenerateHeights(() => HeightGenrated());
        }
        else
            HeightGenrated();

        // These steps run as soon as the generation chain has been started; they do not wait for
        // its callbacks.
        if (Scenerio.Instance == null && StartScenerio != null)
        {
            Scenerio instance = Instantiate<Scenerio>(StartScenerio);
            instance.StartManualy = true;
        }

        if (SeasonsManager.Instance != null)
        {
            SeasonsManager.Instance.DisabledTenkoku = DisableTenkokuDynamic;
        }
    }

    void HeightGenrated()
    {
        if (GenerateSplats)
            _grid.GenerateSplats(() => SplatsGenerated());
        else
            SplatsGenerated();
    }

    void SplatsGenerated()
    {
        if (GenerateDetails)
        {
            UnityDispatcher.Invoke(() =>
            {
                _grid.GenerateDetails(() => DetailsCreated());
            });
        }
        else
            DetailsCreated();
    }

    void DetailsCreated()
    {
        if (GenerateTrees)
            _grid.GenerateTrees(() => TreesGenerated());
        else
            TreesGenerated();
    }

    void TreesGenerated()
    {
        // Subscribed before the scan is queued, so the first post-scan event reaches Scaned, which
        // unsubscribes itself so that later scans do not restart the chain.
        AstarPath.OnGraphPostScan += Scaned;

        UnityDispatcher.Invoke(() =>
        {
            _grid.ScanAstar();
        });
    }
    
    void Scaned(NavGraph path)
    {
        AstarPath.OnGraphPostScan -= Scaned;

        if (MakeMasterRoad)
        {
            UnityDispatcher.Invoke(() =>
            {
                _grid.CreateMasterRoad(() => RoadCreated());
            });
        }
        else
            RoadCreated();
    }

    void RoadCreated()
    {
        SavesManager.InitializedScene = true;

        LogisticManager.Instance.WaitAfterMasterRoad();
    }

    void OnDestroy()
    {
        Instance = null;
    }

    public static bool IsDisabledSickness()
    {
        // False whenever no helper is in the scene.
        return Instance != null && Instance.DisableSickness;
    }
}
