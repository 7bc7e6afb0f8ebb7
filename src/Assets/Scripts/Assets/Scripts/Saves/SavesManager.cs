/*
 * Persists and restores a game as BinaryFormatter files in a saves folder under Unity's persistent
 * data path. Save collects the scene models on the calling thread. SavingThread then writes a full
 * .savedata file and a trimmed .save header; LoadSavedGames lists the headers for the menu and
 * GetFullSave expands one back to the full save. IsProcessing marks a save or quick load in
 * flight, and RepairSave clears it after ten seconds unless SavingThread finishes first and stops
 * it. LoadObjectsMB is a coroutine that rebuilds the scene from a full SaveData: manager state,
 * then roads, fields, buildings by type and everything left. Every read and write goes through
 * GetFormatter.
 */
using Assets.Scripts;
using Assets.Scripts.AI;
using Assets.Scripts.Contracts;
using Assets.Scripts.Models;
using Assets.Scripts.Threading;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using UnityEngine;

public class SavesManager
{
    /// <summary>
    /// Set true by Save and LoadQuick, and cleared by SavingThread, by LoadingThread's finally
    /// block or by RepairSave. LoadQuick and LoadNotSoQuick return at once while it is true; Save
    /// does not check it.
    /// </summary>
    public static bool IsProcessing = false;
    /// <summary>
    /// Ends with a separator, so a full path is this prefix plus a sanitized save name plus ".save"
    /// or ".savedata".
    /// </summary>
    private static string persistentDataPath;
    /// <summary>
    /// Cleared by LoadQuick and set true by LoadingThread when reading the quicksave throws.
    /// </summary>
    public static bool InitializedScene = false;
    public static bool MasterRoadCreated = false;
    /// <summary>
    /// Handle of the pending RepairSave coroutine, kept so that a newer Save or a finished
    /// SavingThread can stop it.
    /// </summary>
    public static Coroutine RepairSaveCo;

    /// <summary>
    /// LoadObjectsMB sets this false while it instantiates objects and true again before the
    /// manager data is restored.
    /// </summary>
    public static bool AllowRefreshingUI = true;

    /// <summary>
    /// Runs once, before the first use of the class, so that the folder exists before any File.Open
    /// with FileMode.Create writes into it.
    /// </summary>
    static SavesManager()
    {
        persistentDataPath = UnityEngine.Application.persistentDataPath + Path.DirectorySeparatorChar
            + "saves" + Path.DirectorySeparatorChar;

        if (!Directory.Exists(persistentDataPath))
        {
            Directory.CreateDirectory(persistentDataPath);
        }
    }

    /// <summary>
    /// Gathers the data that comes from scene components (ISavable models, camera, screenshot)
    /// before handing the SaveData to a pool thread, which fills in the rest and writes the files.
    /// A null name saves as "Quicksave", the name that LoadQuick and LoadNotSoQuick read.
    /// </summary>
    public static void Save(string name = null)
    {
        UnitySingleton<UiManager>.Instance.ShowLoading();

        IsProcessing = true;

        var data = new SaveData();

        // GetModel runs on every ISavable under UserObjectsRoot, but only models whose saveObject
        // is true are kept.
        data.Objects = GameManager.UserObjectsRoot.GetComponentsInChildren<ISavable>()
            .Select(item => item.GetModel())
            .Where(item=>item.saveObject)
            .ToArray();

        data.Trainings = TrainingsManager.Instance.GetModel();

        data.SaveName = name ?? "Quicksave";
        data.Camera = GameManager.CameraController.GetModel();
        data.LogisticManager = LogisticManager.Instance.GetModel();
        data.Scenerio = Scenerio.GetModel();
        data.WeatherTarget = SeasonsManager.Instance.GetModel();
        data.MarketManager = MarketManager.Instance.GetModel();
        data.DemoSave = MenuWindow.DemoVersion;
        GameManager.CameraController.TakeScreenshot(data);

        // Save returns before any file is written, and IsProcessing stays true until SavingThread
        // ends.
        ThreadPool.QueueUserWorkItem(state =>
        {
            SavingThread(data);
        });
        
        // Any earlier watchdog is stopped before a new one starts, so only one RepairSave is
        // pending, and each new Save restarts the ten-second window.
        UnityDispatcher.Invoke(() =>
        {
            if (RepairSaveCo != null)
            {
                UnityDispatcher.Instance.StopCoroutine(RepairSaveCo);
            }

            RepairSaveCo = UnityDispatcher.Instance.StartCoroutine(RepairSave());
        });
    }

    /// <summary>
    /// Watchdog started by Save. SavingThread stops it on success, so the assignment below runs
    /// only when writing took longer than ten seconds or never reached its end.
    /// </summary>
    public static IEnumerator RepairSave()
    {
        //repair for a case, where save fails for some reasons
        yield return new WaitForSeconds(10);
        IsProcessing = false;
    }

    /// <summary>
    /// Fills in the rest of the fields from the managers, then writes two files from the same
    /// object: the full .savedata first, then a .save header after the heavy fields are nulled. If
    /// anything here throws, IsProcessing is left for RepairSave to clear.
    /// </summary>
    private static void SavingThread(SaveData data) //runs on a worker thread
    {
        data.Wallet = new Assets.Scripts.Models.Wallet.Model(GameManager.Wallet);

        data.Time = TimeManager.Instance.GameTime;
        data.PlayingTime = TimeManager.Instance.PlayingTime;

        data.BaseYear = TimeManager.Instance.BaseYear;
        data.BaseMonth = TimeManager.Instance.BaseMonth;
        data.BaseDay = TimeManager.Instance.BaseDay;

        data.Terrain = TerrainGrid.Instance.GetSaveModel();
        data.Contracts = ContractsManager.Instance.GetSaveModel();

        data.SaveTime = DateTime.Now;

        data.Temperature = SeasonsManager.Instance.CurrentTemperature;
        data.WeatherT = SeasonsManager.Instance.GetWeather();

        data.FarmName = LogisticManager.Instance.FarmName;
        data.DifficultyLevel = LogisticManager.Instance.DifficultyLevel;

        var name = data.SaveName;

        // Every character that is invalid in file names becomes '-', so "Farm/1" is written as
        // "Farm-1". GetFullSave and RemoveSaveClick repeat this replacement so that they reach the
        // same files.
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '-');


        // FileMode.Create overwrites any earlier save with the same sanitized name.
        using (Stream stream = System.IO.File.Open(persistentDataPath +  name+ ".savedata", FileMode.Create))
        {
            GetFormatter().Serialize(stream, data);

            stream.Close();
        }

        // Only the scalar fields, such as names, times, temperature and difficulty, stay in the
        // header. LoadSavedGames reads these headers for the menu list, and this trimmed object is
        // also what RefreshSaveGames receives below.
        data.AnimalsBorn = null;
        data.Camera = null;
        data.Contracts = null;
        data.LogisticManager = null;
        data.MarketManager = null;
        data.Objects = null;
        data.Scenerio = null;
        data.Terrain = null;
        data.Trainings = null;
        data.Wallet = null;
        data.WeatherTarget = null;

        using (Stream stream = System.IO.File.Open(persistentDataPath + name + ".save", FileMode.Create))
        {
            GetFormatter().Serialize(stream, data);
            stream.Close();
        }

        // The flag is cleared before the watchdog is stopped. The UI calls are queued through
        // UnityDispatcher.Invoke rather than made from this worker.
        IsProcessing = false;
        UnityDispatcher.Invoke(() =>
        {
            if (RepairSaveCo != null)
            {
                UnityDispatcher.Instance.StopCoroutine(RepairSaveCo);
            }
        });
        UnityDispatcher.Invoke(() => GameManager.UIModelView.Menu.RefreshSaveGames(data));
        UnityDispatcher.Invoke(() => GameManager.UIModelView.SavedInfo());
        GameManager.ThreadAdapter.HideSaving();
    }

    /// <summary>
    /// Does nothing while a save or load is running. Otherwise it reads Quicksave.savedata on a
    /// pool thread, and the worker hands the result to the ThreadLoadAdapter created here by
    /// assigning its Data field.
    /// </summary>
    public static void LoadQuick()
    {
        if (IsProcessing)
        {
            return;
        }
        InitializedScene = false;
        UnitySingleton<UiManager>.Instance.ShowLoading();

        IsProcessing = true;

        var adapter = new GameObject("Adapter").AddComponent<ThreadLoadAdapter>();

        ThreadPool.QueueUserWorkItem(state =>
        {
            LoadingThread("Quicksave", adapter);
        });
    }

    /// <summary>
    /// Reads the Quicksave.save header synchronously, stores it in MainMenuUiLogic.LoadingSave and
    /// exits to the menu. If the file does not exist, File.Open throws before anything is changed.
    /// </summary>
    public static void LoadNotSoQuick()
    {
        if (IsProcessing)
        {
            return;
        }

        SaveData data = new SaveData();

        using (Stream stream = File.Open(persistentDataPath + "Quicksave.save", FileMode.Open))
        {
            data = (SaveData)GetFormatter().Deserialize(stream);
        }


        if (data == null)
        {
            return;
        }

        MainMenuUiLogic.LoadingSave = data;
        MainMenuUiLogic.ExitToMenuAction();
    }

    /// <summary>
    /// Coroutine that rebuilds a loaded save. Nothing starts until TerrainGrid's A* scan is done.
    /// Old objects are destroyed first, then manager state is restored, then scene objects are
    /// created in fixed passes with waits between them, and the managers that need the objects are
    /// loaded last.
    /// </summary>
    public static IEnumerator LoadObjectsMB(SaveData data)
    {
        yield return new WaitUntil(() => TerrainGrid.Instance.AstarScaned);
        AllowRefreshingUI = false;
        RoadsManager.UpdateIdentity = true;

        // Destroy is deferred by Unity to the end of the frame, so the old children still exist
        // while the first restores below run.
        foreach (Transform child in GameManager.UserObjectsRoot.transform)
        {
            UnityEngine.Object.Destroy(child.gameObject);
        }

        ContractsManager.Instance.LoadModel(data.Contracts);
        GameManager.Wallet.Load(data.Wallet);

        TimeManager.Instance.GameTime = data.Time;
        TimeManager.Instance.PlayingTime = data.PlayingTime;

        TimeManager.Instance.SetRefDate(data.BaseYear, data.BaseMonth, data.BaseDay);

        SeasonsManager.Instance.SetTemperatur(data.Temperature);
        SeasonsManager.Instance.SetWeather(data.WeatherT);

        SeasonsManager.Instance.LoadWeatherTarget(data.WeatherTarget);

        UnityEngine.Object.FindObjectOfType<CameraController>().LoadModel(data.Camera);

        LogisticManager.Instance.FarmName = data.FarmName;
        LogisticManager.Instance.DifficultyLevel = data.DifficultyLevel;
        LogisticManager.Instance.CashOnStart = data.CashOnStart;

        yield return new WaitUntil(() => TerrainGrid.Instance.AstarScaned);
        yield return new WaitForSeconds(1);
        // Starts true, so if no road is instantiated the wait below passes at once. Each created
        // road sets it false, and the RoadsManager Scanned handler added here on every call sets
        // it back to true.
        bool roadsScanned = true;

        UnitySingleton<RoadsManager>.Instance.Scanned += () =>
        {
            roadsScanned = true;
        };

        // Create a working copy of objects to load
        var objectsToLoad = data.Objects.ToList();
        // There is some kind of bug, that causes roads load twice. First time rotation 0-0-0 and second right.
        // This is somewhat workaround to this problem.
        var roadsCache = new List<Vector3>();
        // Collect all roads first
        var roads = new List<RoadSerializableModel>();
        // Iterating backwards means RemoveAt(i) only shifts entries already visited. As a result,
        // roads ends up in reverse saved order: saved [road A, field B, road C] gives roads [C, A]
        // and leaves [B] in objectsToLoad.
        for (var i = objectsToLoad.Count - 1; i >= 0; i--)
        {
            var item = objectsToLoad[i];
            var rm = item as RoadSerializableModel;
            if (rm == null)
            {
                continue;
            }

            objectsToLoad.RemoveAt(i);
            roads.Add(rm);
        }

        for (int i = 0; i < roads.Count;i++)
        {
            var value = roads[i];
            var rm = value;
            // A road is skipped if either endpoint is already in roadsCache, that is, if it shares
            // an endpoint with a road loaded earlier in this reversed order.
            if (roadsCache.Contains(rm.From))
            {
                continue;
            }
            if (roadsCache.Contains(rm.To))
            {
                continue;
            }

            // Roads other than "Roads/Asphalt" need x and z of both endpoints to satisfy (v + 2) %
            // 4 == 0. From.x of 6 gives 8 % 4 = 0 and passes; 5 gives 7 % 4 = 3 and the road is
            // skipped.
            if(rm.Name != "Roads/Asphalt")
            {
                if ((roads[i].From.x + 2) % 4 != 0 || (roads[i].From.z + 2) % 4 != 0)
                {
                    continue;
                }

                if ((roads[i].To.x + 2) % 4 != 0 || (roads[i].To.z + 2) % 4 != 0)
                {
                    continue;
                }
            }

            // The endpoints are recorded before the prefab lookup, so a road whose prefab is
            // missing still blocks later roads that touch those points.
            roadsCache.Add(rm.From);
            roadsCache.Add(rm.To);
            roadsScanned = false;

            var srcRoad = GameManager.GetRoad(value.Name);
            if (srcRoad == null)
            {
                Debug.LogError("Cannot load prefab " + value.Name + " of type " + value.GetType());
                continue;
            }

            var road = UnityEngine.Object.Instantiate(srcRoad);
            road.transform.SetParent(GameManager.UserObjectsRoot.transform);

            road.LoadModel(value);
        }

        // Wait once for all roads to be scanned
        yield return new WaitUntil(() => roadsScanned);

        // A fixed fifteen-second pause, on top of the scan wait, before the fields are created.
        yield return new WaitForSeconds(15);

        //load fields
        for (var i = objectsToLoad.Count - 1; i >= 0; i--)
        {
            var item = objectsToLoad[i];
            var fm = item as FieldSerializableModel;
            if (fm == null)
            {
                continue;
            }

            objectsToLoad.RemoveAt(i);

            var go = new GameObject("Field");
            var field = go.AddComponent<Field>();
            go.transform.SetParent(GameManager.UserObjectsRoot.transform);

            field.LoadModel(fm);
        }

        yield return null;

        //load glasshouse first
        for (var i = objectsToLoad.Count - 1; i >= 0; i--)
        {
            var item = objectsToLoad[i];
            var bm = item as GlasshouseBuildingSerializableModel;
            if (bm == null)
            {
                continue;
            }

            objectsToLoad.RemoveAt(i);

            // A model whose building prefab is not found is logged and dropped, since it was
            // already removed from objectsToLoad.
            var building = GameManager.GetBuilding(item.Name);

            if (building == null)
            {
                Debug.LogError("Cannot load building " + item.Name);
                continue;
            }

            var newBuilding = UnityEngine.Object.Instantiate(building, GameManager.UserObjectsRoot.transform);

            newBuilding.LoadModel(item);
        }

        //staff
        for (var i = objectsToLoad.Count - 1; i >= 0; i--)
        {
            var item = objectsToLoad[i];
            var bm = item as StaffBuildingSerializableModel;
            if (bm == null)
            {
                continue;
            }

            objectsToLoad.RemoveAt(i);

            var building = GameManager.GetBuilding(item.Name);

            if (building == null)
            {
                Debug.LogError("Cannot load building " + item.Name);
                continue;
            }

            var newBuilding = UnityEngine.Object.Instantiate(building, GameManager.UserObjectsRoot.transform);

            newBuilding.LoadModel(item);
        }

        //Garage
        for(var i = objectsToLoad.Count - 1; i >= 0; i--)
        {
            var item = objectsToLoad[i];
            var bm = item as GarageBuildingSerializableModel;
            if (bm == null)
            {
                continue;
            }

            objectsToLoad.RemoveAt(i);

            var building = GameManager.GetBuilding(item.Name);

            if (building == null)
            {
                Debug.LogError("Cannot load building " + item.Name);
                continue;
            }

            var newBuilding = UnityEngine.Object.Instantiate(building, GameManager.UserObjectsRoot.transform);

            newBuilding.LoadModel(item);
        }

        for (var i = objectsToLoad.Count - 1; i >= 0; i--)
        {
            var item = objectsToLoad[i];
            var bm = item as AnimalsBuildingSerializableModel;
            if (bm == null)
            {
                continue;
            }

            objectsToLoad.RemoveAt(i);

            var building = GameManager.GetBuilding(item.Name);

            if (building == null)
            {
                Debug.LogError("Cannot load building " + item.Name);
                continue;
            }

            var newBuilding = UnityEngine.Object.Instantiate(building, GameManager.UserObjectsRoot.transform);

            newBuilding.LoadModel(item);
        }

        //Warehouse
        for (var i = objectsToLoad.Count - 1; i >= 0; i--)
        {
            var item = objectsToLoad[i];
            var bm = item as WarehouseBuildingSerializableModel;
            if (bm == null)
            {
                continue;
            }

            objectsToLoad.RemoveAt(i);

            var building = GameManager.GetBuilding(item.Name);

            if (building == null)
            {
                Debug.LogError("Cannot load building " + item.Name);
                continue;
            }

            var newBuilding = UnityEngine.Object.Instantiate(building, GameManager.UserObjectsRoot.transform);

            newBuilding.LoadModel(item);
        }

        for (var i = objectsToLoad.Count - 1; i >= 0; i--)
        {
            var item = objectsToLoad[i];
            var bm = item as ProductionBuildingSerializableModel;
            if (bm == null)
            {
                continue;
            }

            objectsToLoad.RemoveAt(i);

            var building = GameManager.GetBuilding(item.Name);

            if (building == null)
            {
                Debug.LogError("Cannot load building " + item.Name);
                continue;
            }

            var newBuilding = UnityEngine.Object.Instantiate(building, GameManager.UserObjectsRoot.transform);

            newBuilding.LoadModel(item);
        }

        //everything else
        for (var i = objectsToLoad.Count - 1; i >= 0; i--)
        {
            var item = objectsToLoad[i];
            objectsToLoad.RemoveAt(i);

            var building = GameManager.GetBuilding(item.Name);

            if (building == null)
            {
                Debug.LogError("Cannot load building " + item.Name);
                continue;
            }

            var newBuilding = UnityEngine.Object.Instantiate(building, GameManager.UserObjectsRoot.transform);

            newBuilding.LoadModel(item);
        }

        {
            // Waits sixty frames rather than a fixed time, so the pause is longer in real time at
            // lower frame rates.
            int i = 0;
            while(i < 60)
            {
                yield return null;
                i++;
            }
        }

        RoadsManager.UpdateIdentity = false;

        AllowRefreshingUI = true;
        // The logistic, training and market data are restored only after every object has been
        // instantiated and the frame wait has run.
        LogisticManager.Instance.LoadModel(data.LogisticManager);
        TrainingsManager.Instance.LoadData(data.Trainings);

        MarketManager.Instance.LoadData(data.MarketManager);

        // Scenerio.Instance can be null, for example when no scenario is active.
        if (Scenerio.Instance != null)
        {
            Scenerio.Instance.RefreshScenarioInfoWindow();
        }

        {
            int i = 0;
            while (i < 60)
            {
                yield return null;
                i++;
            }
        }

        SeasonsManager.Instance.RefreshVisualsDay(true);
        LogisticManager.Instance.FixObjectsAfterLoad();

        {
            int i = 0;
            while (i < 60)
            {
                yield return null;
                i++;
            }
        }
    }

    /// <summary>
    /// Maps the scenario name stored in the save to a Resources asset: "Campaign" loads
    /// Scenerios/Campaign/CampaignNew, and any other name, such as "Valley", loads
    /// Scenerios/Scenerios/Valley. Returns null when the save has no scenario or an empty name, or
    /// when Resources.Load finds nothing.
    /// </summary>
    public static Scenerio LoadScenerio(SaveData data)
    {
        if (data.Scenerio != null &&
            !string.IsNullOrEmpty(data.Scenerio.Name))
        {
            if (data.Scenerio.Name == "Campaign")
            {
                return Resources.Load<Scenerio>("Scenerios/Campaign/CampaignNew");
            }
            else
            {
                return Resources.Load<Scenerio>("Scenerios/Scenerios/" + data.Scenerio.Name);
            }
        }
        
        return null;
    }
    /// <summary>
    /// Runs on a pool thread; filePath is a base name without extension. On success adapter.Data
    /// receives the save. On failure the exception is logged, Data stays unset and InitializedScene
    /// is set true. The finally block clears IsProcessing either way.
    /// </summary>
    private static void LoadingThread(string filePath, ThreadLoadAdapter adapter)
    {
        var data = new SaveData();

        try
        {
            using (Stream stream = File.Open(persistentDataPath + filePath + ".savedata", FileMode.Open))
            {
                data = (SaveData)GetFormatter().Deserialize(stream);
            }

            adapter.Data = data;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            InitializedScene = true;
        }
        finally
        {
            IsProcessing = false;
        }
    }

    /// <summary>
    /// Lists the saves by deserializing only the small .save headers, newest SaveTime first.
    /// </summary>
    public static List<SaveData> LoadSavedGames()
    {

        var files = Directory.GetFiles(persistentDataPath, "*.save");

        var result = new List<SaveData>();
        var badDatas = new List<string>();

        foreach (var file in files)
        {
            using (Stream stream = File.Open(file, FileMode.Open))
            {
                try
                {
                    var data = (SaveData)GetFormatter().Deserialize(stream);
                    result.Add(data);
                }
                catch(Exception)
                {
                    badDatas.Add(file);
                }
            }
        }

        // Unreadable headers are deleted only after the loop, once every stream is closed. Only
        // the .save file goes; any matching .savedata stays on disk.
        foreach (var badFile in badDatas)
        {
            File.Delete(badFile);
        }

        return result.OrderByDescending(item => item.SaveTime).ToList();
    }

    /// <summary>
    /// Expands a header from LoadSavedGames by reading the .savedata file under the same sanitized
    /// name. If that file is missing or fails to deserialize, the header passed in is returned
    /// unchanged, with its heavy fields such as Objects and Terrain still null.
    /// </summary>
    public static SaveData GetFullSave(SaveData data)
    {
        var name = data.SaveName;

        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '-');

        name = persistentDataPath + name + ".savedata";

        if (File.Exists(name))
        {
            using (Stream stream = File.Open(name, FileMode.Open))
            {

                try
                {
                    data = (SaveData)GetFormatter().Deserialize(stream);

                    return data;
                }
                catch (Exception)
                {
                }
            }
        }

        return data;
    }

    /// <summary>
    /// Builds a fresh formatter on each call, with surrogates for Vector3, Color, Quaternion and
    /// DateTime in every streaming context and VersionDeserializationBinder as its binder. Saving
    /// and loading both use it, so that files are read with the same setup they were written with.
    /// </summary>
    public static System.Runtime.Serialization.Formatters.Binary.BinaryFormatter GetFormatter()
    {
        var result = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

        var surrogateSelector = new System.Runtime.Serialization.SurrogateSelector();

        var v3 = new Vector3SerializationSurrogate();
        surrogateSelector.AddSurrogate(typeof(Vector3), new System.Runtime.Serialization.StreamingContext(System.Runtime.Serialization.StreamingContextStates.All), v3);

        var col = new ColorSerializationSurrogate();
        surrogateSelector.AddSurrogate(typeof(Color), new System.Runtime.Serialization.StreamingContext(System.Runtime.Serialization.StreamingContextStates.All), col);

        var q = new QuaternionSerializationSurrogate();
        surrogateSelector.AddSurrogate(typeof(Quaternion), new System.Runtime.Serialization.StreamingContext(System.Runtime.Serialization.StreamingContextStates.All), q);

        var dt = new DateTimeSerializationSurrogate();
        surrogateSelector.AddSurrogate(typeof(DateTime), new System.Runtime.Serialization.StreamingContext(System.Runtime.Serialization.StreamingContextStates.All), dt);
            
        result.SurrogateSelector = surrogateSelector;
        result.Binder = new VersionDeserializationBinder();

        return result;
    }

    /// <summary>
    /// Touches no file itself: it passes the save and RemoveSaveClick, as argument and callback, to
    /// MainMenuQuestionModal.Choose.
    /// </summary>
    public static void RemoveSave(SaveData sData)
    {
        MainMenuQuestionModal.Choose("RemoveSaveQuestionHeader", "RemoveSaveQuestionBody", null, RemoveSaveClick, sData);
    }

    /// <summary>
    /// Deletes both files of the save. File.Delete does not throw for a missing file, so a header
    /// without a .savedata file is removed without error.
    /// </summary>
    public static void RemoveSaveClick(SaveData sData)
    {
        var name = sData.SaveName;

        if (name != null)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '-');
        }

        File.Delete(persistentDataPath + name + ".save");
        File.Delete(persistentDataPath + name + ".savedata");

        UnityDispatcher.Invoke(() => GameManager.UIModelView.Menu.RefreshSaveGames(true));
    }

    /// <summary>
    /// Overwrites the chosen save by saving the current game under its name.
    /// </summary>
    public static void SaveDataClick(SaveData data)
    {
        Save(data.SaveName);
    }
}
