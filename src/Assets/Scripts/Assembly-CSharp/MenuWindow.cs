/*
 * Drives the in-game and main-menu pause/options window. It restores audio, video and gameplay
 * settings from PlayerPrefs into the UI controls. When those controls change, it writes the values
 * back and applies them to Unity's QualitySettings, the AudioManager and scene effects. It also
 * builds the scrollable save, load and scenario lists from data loaded on a background thread,
 * reusing list rows where possible. Show, Hide and Toggle pause and resume time while hiding or
 * restoring the other HUD animators, guarded by an IsAnimating flag so overlapping transitions are
 * ignored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using Assets.Scripts;
using I2.Loc;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnRandom = UnityEngine.Random;
using BeautifyEffect;
using UnityStandardAssets.CinematicEffects;

public class MenuWindow : MonoBehaviour
{
    /// <summary>
    /// Set by SetForDemo from whether the full scenarios marker file exists; static so other code
    /// can read it without a MenuWindow reference.
    /// </summary>
    public static bool DemoVersion = false;
    /// <summary>
    /// Last MenuWindow to run Awake; other code reaches the menu through this.
    /// </summary>
    public static MenuWindow Instance;
    /// <summary>
    /// Row components currently shown in the load list, kept in the same order as loadedSaveData so
    /// index i in both refers to the same save.
    /// </summary>
    private List<LoadGamePrefab> loadGamePrefabs = new List<LoadGamePrefab>();
    /// <summary>
    /// Row components in the save list, index-aligned with loadedSaveData in the same way as
    /// loadGamePrefabs.
    /// </summary>
    private List<SaveGamePrefab> saveGammePrefabs = new List<SaveGamePrefab>();
    private List<LoadScenerioPrefab> loadScenerioPrefabs = new List<LoadScenerioPrefab>();

    /// <summary>
    /// Null while SetLoadedSaveData's background work is running; the refresh coroutine waits until
    /// it is non-null again, and CanSave reports false meanwhile.
    /// </summary>
    public List<SaveData> loadedSaveData = new List<SaveData>();
    
    [Header("Menu")]
    public Button BackToGame;
    public Button NewGame;
    public Button NewCampaign;
    public Toggle SaveGame;
    public Toggle LoadGame;
    public Toggle Scenerios;
    public Button Continue;
    public Toggle Credits;
    public Button ExitToMenu;

    [Header("Audio")] 
    public Slider MainVolume;
    public Text MainVolumeValue;
    public Slider MusicVolume;
    public Text MusicVolumeValue;
    public Slider SFXVolume;
    public Text SFXVolumeValue;

    [Header("Video")]
    public Dropdown Resolution;
    public Toggle FullScreen;
    public Toggle BorderlessFullscreen;
    public Dropdown VSync;
    public Dropdown ShadowsQuality;
    public Dropdown ShadowsResolution;
    public Dropdown TexturesQuality;
    public Dropdown LOD;
    public Dropdown ShadowDistance;
    public Dropdown AntiAliasing;
    public Dropdown WaterMode;
    public Dropdown WeatherMode;
    public Dropdown Foliage;
    public Dropdown Overall;
    public Dropdown FX;
    /// <summary>
    /// Controls that are shown only when the Overall dropdown is on its last option, the custom
    /// quality preset.
    /// </summary>
    public Transform[] CustomOptions;

    [Header("Gameplay")] 
    public Dropdown Language;
    public Dropdown TemperatureScale;
    public Toggle EdgeScroll;
    public Slider MouseSensitivity;
    public Toggle InvertY;
    public Toggle EnableTutorial;
    public Dropdown AutoSave;
    
    [Header("Toggles")]
    public Toggle SettingsToggle;
    public Toggle VideoTogle;
    public Toggle AudioToggle;
    public Toggle GameplayToggle;
    public Toggle ControlToggle;

    [Header("LoadGame")] 
    public GameObject LoadGamesList;
    public GameObject SaveGamesList;
    public GameObject SceneriosList;

    public GameObject LoadLoadingIcon;
    public GameObject SaveLoadingIcon;

    public CanvasGroup SaveGamesCanvasGroup;
    public CanvasGroup SaveScrollCanvasGroup;
    public CanvasGroup LoadScrollCanvasGroup;

    /// <summary>
    /// Hidden template rows found in each list at first use; new rows are cloned from these.
    /// </summary>
    private GameObject _loadGamePrefab;
    private GameObject _loadScenerioPrefab;
    private GameObject _saveGamePrefab;

    [Header("Others")] 
    public Animator TopBar;
    public Animator ActionsMenu;
    public Animator MiniMap;
    public GameObject EscInfo;
    public GameObject SettingsToggles;
    public GameObject DemoVersionObject;
    
    /// <summary>
    /// Time.timeScale captured in Show so HideCoroutine can restore the same speed.
    /// </summary>
    private float speed = 1f;
    private AQUAS_Reflection _aquas;

    /// <summary>
    /// Remembers that the actions menu was on its buildings filter when the menu opened, so
    /// HideCoroutine can reopen it.
    /// </summary>
    private bool buildActionMenu;
    private bool _sfxTmpMuted;
    /// <summary>
    /// True while RefreshSaveGamesCoroutine runs; RefreshSaveGames ignores calls until it clears.
    /// </summary>
    private bool loadingData = false;

    public List<SaveData> GetLoadedSaveData()
    {
        return loadedSaveData;
    }

    private void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        SetCanvasToRes();

        FixUI();

        Application.targetFrameRate = 60;

        // Animators not assigned in the inspector are looked up among the parent's children by
        // their component type; each stays null if none is found, and later code checks for null
        // before use.
        if (TopBar == null)
        {
            var topBar = ((TopBar[]) transform.parent.gameObject.GetComponentsInChildren<TopBar>()).FirstOrDefault();
            if (topBar != null)
            {
                TopBar = topBar.gameObject.GetComponent<Animator>();
            }
        }
        
        if (ActionsMenu == null)
        {
            var actionsMenu = ((ActionsMenu[]) transform.parent.gameObject.GetComponentsInChildren<ActionsMenu>()).FirstOrDefault();
            if (actionsMenu != null)
            {
                ActionsMenu = actionsMenu.gameObject.GetComponent<Animator>();
            }
        }
        
        if (MiniMap == null)
        {
            var miniMap = ((MiniMap[]) transform.parent.gameObject.GetComponentsInChildren<MiniMap>()).FirstOrDefault();
            if (miniMap != null)
            {
                MiniMap = miniMap.gameObject.GetComponent<Animator>();
            }
        }
        
        SetForDemo();
        
        StartCoroutine1();

        if (EscInfo != null)
        {
            EscInfo.gameObject.SetActive(false);
        }
    }

    public void SetForDemo()
    {
        // Demo mode is decided solely by the absence of scenarios.full in StreamingAssets; the
        // campaign button is disabled in demo mode.
        DemoVersion = !File.Exists(Path.Combine(Application.streamingAssetsPath, "scenarios.full"));
        NewCampaign.interactable = !DemoVersion;

        // The demo panel is searched for by name under the UI canvas only when it was not
        // assigned, and only shown or hidden if found.
        if (DemoVersionObject == null && GameManager.UIModelView != null)
        {
            Transform t = GameManager.UIModelView.Canvas.transform.Find("DEMOPanel");
            if (t != null && t.gameObject != null)
            {
                DemoVersionObject = t.gameObject;
            }
        }
        
        if (DemoVersionObject != null)
        {
            DemoVersionObject.SetActive(DemoVersion);
        }
    }

    private void OnEnable()
    {
        loadingData = false;
        RestoreVideo(false);
        RestoreGameplay();
    }

    /// <summary>
    /// Not a coroutine despite its name: a one-time setup called from Start.
    /// </summary>
    private void StartCoroutine1()
    {
        _aquas = FindObjectOfType<AQUAS_Reflection>();

        // Slider values are set before the listeners are attached so these assignments do not fire
        // the handlers; the handlers are then called once by hand so labels, PlayerPrefs and
        // AudioManager agree with the sliders.
        MainVolume.value = AudioManager.Instance.MasterVolume;
        MusicVolume.value = AudioManager.Instance.MusicVolume;
        SFXVolume.value = AudioManager.Instance.SFXVolume;

        MainVolume.onValueChanged.AddListener(RefreshMaster);
        MusicVolume.onValueChanged.AddListener(RefreshMusic);
        SFXVolume.onValueChanged.AddListener(RefreshSFX);
        RefreshMaster(MainVolume.value);
        RefreshMusic(MusicVolume.value);
        RefreshSFX(SFXVolume.value);

        RestoreGameplay();
        RestoreVideo();
        SetPrefabs();
        SetScenerioPrefabs();
        ClearLoadedSaveData();
        RefreshSaveGames();
        // Scenarios are populated asynchronously because RefreshScenerios waits for GameManager's
        // scenario request to finish.
        StartCoroutine(RefreshScenerios());
        
        // Switching the Overall preset immediately shows or hides the custom controls; the direct
        // call below sets the starting state.
        Overall.onValueChanged.AddListener(
            delegate
            {
                SetQualityVisibility(Overall.value);
            });
        SetQualityVisibility(Overall.value);
    }

    void SetQualityVisibility(int value)
    {
        bool show = (value == Overall.options.Count - 1);
        for (int i = 0; i < CustomOptions.Length; i++)
        {
            CustomOptions[i].gameObject.SetActive(show);
        }
    }

    /// <summary>
    /// Fills the scenario list once GameManager's scenario request is finished or absent.
    /// </summary>
    public IEnumerator RefreshScenerios()
    {
        if(_loadScenerioPrefab == null)
        {
            SetScenerioPrefabs();
        }

        // Polled each frame; a null request counts as done, so the list is built from whatever
        // GameManager.Scenerios holds.
        yield return new WaitUntil(() => GameManager._sceneriosRequest == null || GameManager._sceneriosRequest.isDone);

        // First build: clears the list's existing children and clones the hidden template once per
        // scenario.
        if (loadScenerioPrefabs.Count() == 0)
        {
            SceneriosList.transform.RemoveAllChilds();
            
            if (GameManager.Scenerios != null)
            {
                foreach (var t in GameManager.Scenerios)
                {
                    var go = Instantiate(_loadScenerioPrefab);
                    go.SetActive(true);
                    go.transform.SetParent(SceneriosList.transform, false);
                    go.GetComponent<LoadScenerioPrefab>().SetData(t);
                    loadScenerioPrefabs.Add(go.GetComponent<LoadScenerioPrefab>());
                }
            }
        }
        else
        {
            for (var i = 0; i < GameManager.Scenerios.Count(); i++)
            {
                if (i < GameManager.Scenerios.Count())
                {
                    loadScenerioPrefabs[i].GetComponent<LoadScenerioPrefab>().SetData(GameManager.Scenerios[i],
                        loadScenerioPrefabs[i].Icon);
                }
                else
                {
                    var go = Instantiate(_loadGamePrefab);
                    go.SetActive(true);
                    go.transform.SetParent(SceneriosList.transform, false);
                    go.GetComponent<LoadScenerioPrefab>().SetData(GameManager.Scenerios[i]);
                    loadScenerioPrefabs.Add(go.GetComponent<LoadScenerioPrefab>());
                }
            }

            if (GameManager.Scenerios.Count() < GameManager.Scenerios.Count())
            {
                for (var i = loadScenerioPrefabs.Count() - 1; i >= GameManager.Scenerios.Count(); i--)
                {
                    Destroy(loadScenerioPrefabs[i].gameObject);
                    loadScenerioPrefabs.RemoveAt(i);
                }
            }
        }
    }

    private void SetPrefabs()
    {
        if (_loadGamePrefab != null) return;
        
        if (LoadGamesList.GetComponentInChildren<LoadGamePrefab>() == null) return;
        _loadGamePrefab = (LoadGamesList.GetComponentInChildren<LoadGamePrefab>()).gameObject;
        // Templates are deactivated so they never show as a row; each clone is activated
        // explicitly after Instantiate.
        _loadGamePrefab.SetActive(false);
        
        _saveGamePrefab = (SaveGamesList.GetComponentInChildren<SaveGamePrefab>()).gameObject;
        _saveGamePrefab.SetActive(false);
    }
    
    private void SetScenerioPrefabs()
    {
        if (_loadScenerioPrefab != null) return;
        
        _loadScenerioPrefab = (SceneriosList.GetComponentInChildren<LoadScenerioPrefab>()).gameObject;
        _loadScenerioPrefab.SetActive(false);
    }

    /// <summary>
    /// Empties the cached save list in place; a null list (load in progress) is left as is.
    /// </summary>
    public void ClearLoadedSaveData()
    {
        if (loadedSaveData != null)
        {
            loadedSaveData.Clear();
        }
    }

    public void SetLoadedSaveData()
    {
        loadedSaveData = null;
        var processingReadSaves = SavesManager.IsProcessing;
        ThreadPool.QueueUserWorkItem(state => { loadedSaveData = SavesManager.LoadSavedGames(); });
    }

    /// <summary>
    /// Entry point for rebuilding both save lists; when true, clearLoadedSaveData forces a fresh
    /// read from disk and drops the cached row icons.
    /// </summary>
    public void RefreshSaveGames(bool clearLoadedSaveData = false)
    {
        if (loadingData)
            return;
        
        // Prefers UnityDispatcher as the coroutine host so the refresh keeps running even if this
        // menu's GameObject is deactivated.
        if (UnityDispatcher.Instance != null)
        {
            UnityDispatcher.Instance.StartCoroutine(RefreshSaveGamesCoroutine(clearLoadedSaveData));
        }
        else
        {
            StartCoroutine(RefreshSaveGamesCoroutine(clearLoadedSaveData));
        }
    }

    /// <summary>
    /// Disabled groups stay visible at quarter opacity but cannot be clicked; a null group is
    /// ignored.
    /// </summary>
    public void EnableCanvasGroup(CanvasGroup canvasGroup, bool enable)
    {
        if (canvasGroup == null)
            return;
        
        canvasGroup.alpha = enable ? 1 : 0.25f;
        canvasGroup.interactable = enable;
        canvasGroup.blocksRaycasts = enable;
    }
    
    /// <summary>
    /// Locks and dims both list panels, makes sure save data is loaded, syncs the row objects to
    /// the data, then unlocks.
    /// </summary>
    private IEnumerator RefreshSaveGamesCoroutine(bool clearLoadedSaveData = false)
    {
        loadingData = true;

        EnableCanvasGroup(SaveGamesCanvasGroup, false);
        EnableCanvasGroup(LoadScrollCanvasGroup, false);
        EnableCanvasGroup(SaveScrollCanvasGroup, false);
        
        SaveLoadingIcon.gameObject.SetActive(true);
        LoadLoadingIcon.gameObject.SetActive(true);

        if (_loadGamePrefab == null)
        {
            SetPrefabs();
        }

        // Waits one frame so the dimmed panels and loading icons appear before the loading work
        // starts.
        yield return null;

        if (clearLoadedSaveData)
        {
            ClearLoadedSaveData();
        }

        // Reloads from disk when nothing is cached, when the cache is empty, or when a clear was
        // requested.
        if (loadedSaveData == null || loadedSaveData.Count() == 0 || clearLoadedSaveData)
        {
            SetLoadedSaveData();
        }

        yield return new WaitWhile(() => loadedSaveData == null);

        loadedSaveData.OrderBy(item => item.SaveTime);
        // Continue is offered only from the main menu and only when at least one save exists.
        Continue.gameObject.SetActive(!isIngame && loadedSaveData.Count > 0);

        // With no rows yet, the list is rebuilt from scratch with one cloned row per save.
        if (loadGamePrefabs.Count() == 0)
        {
            LoadGamesList.transform.RemoveAllChilds();
            foreach (var t in loadedSaveData)
            {
                var go = Instantiate(_loadGamePrefab);
                go.SetActive(true);
                go.transform.SetParent(LoadGamesList.transform, false);
                go.GetComponent<LoadGamePrefab>().SetData(t);
                loadGamePrefabs.Add(go.GetComponent<LoadGamePrefab>());
            }
        }
        else
        {
            // Otherwise existing rows are reused by index, extra rows are cloned for new saves,
            // and surplus rows are destroyed from the end backwards. For example, 5 rows and 3
            // saves update rows 0 to 2 and destroy rows 4 then 3.
            for (var i = 0; i < loadedSaveData.Count(); i++)
            {
                if (i < loadGamePrefabs.Count())
                {
                    // Passing the row's current Icon keeps already-loaded thumbnails; a forced
                    // clear passes null so icons are loaded again.
                    loadGamePrefabs[i].GetComponent<LoadGamePrefab>().SetData(loadedSaveData[i],
                        clearLoadedSaveData ? null : loadGamePrefabs[i].Icon);
                }
                else
                {
                    var go = Instantiate(_loadGamePrefab);
                    go.SetActive(true);
                    go.transform.SetParent(LoadGamesList.transform, false);
                    go.GetComponent<LoadGamePrefab>().SetData(loadedSaveData[i]);
                    loadGamePrefabs.Add(go.GetComponent<LoadGamePrefab>());
                }
            }

            if (loadedSaveData.Count() < loadGamePrefabs.Count())
            {
                for (var i = loadGamePrefabs.Count() - 1; i >= loadedSaveData.Count(); i--)
                {
                    Destroy(loadGamePrefabs[i].gameObject);
                    loadGamePrefabs.RemoveAt(i);
                }
            }
        }

        // The save list is synced the same way as the load list, against the same loadedSaveData.
        if (saveGammePrefabs.Count() == 0)
        {
            SaveGamesList.transform.RemoveAllChilds();
            foreach (var t in loadedSaveData)
            {
                var go = Instantiate(_saveGamePrefab);
                go.SetActive(true);
                go.transform.SetParent(SaveGamesList.transform, false);
                go.GetComponent<SaveGamePrefab>().SetData(t);
                saveGammePrefabs.Add(go.GetComponent<SaveGamePrefab>());
            }
        }
        else
        {
            for (var i = 0; i < loadedSaveData.Count(); i++)
            {
                if (i < saveGammePrefabs.Count())
                {
                    saveGammePrefabs[i].GetComponent<SaveGamePrefab>().SetData(loadedSaveData[i],
                        clearLoadedSaveData ? null : saveGammePrefabs[i].Icon);
                }
                else
                {
                    var go = Instantiate(_saveGamePrefab);
                    go.SetActive(true);
                    go.transform.SetParent(SaveGamesList.transform, false);
                    go.GetComponent<SaveGamePrefab>().SetData(loadedSaveData[i]);
                    saveGammePrefabs.Add(go.GetComponent<SaveGamePrefab>());
                }
            }

            if (loadedSaveData.Count() < saveGammePrefabs.Count())
            {
                for (var i = saveGammePrefabs.Count() - 1; i >= loadedSaveData.Count(); i--)
                {
                    Destroy(saveGammePrefabs[i].gameObject);
                    saveGammePrefabs.RemoveAt(i);
                }
            }
        }
        
        SaveLoadingIcon.gameObject.SetActive(false);
        LoadLoadingIcon.gameObject.SetActive(false);
        
        EnableCanvasGroup(SaveGamesCanvasGroup, true);
        EnableCanvasGroup(LoadScrollCanvasGroup, true);
        EnableCanvasGroup(SaveScrollCanvasGroup, true);
        
        // Cleared last so a new refresh can start only after the UI is fully unlocked.
        loadingData = false;
    }

    /// <summary>
    /// Puts one just-written save at the top of both lists without rereading disk: every cached
    /// entry with the same SaveName, and the row at the same index, is removed first.
    /// </summary>
    public void RefreshSaveGames(SaveData data)
    {
        if (loadedSaveData == null)
            return;
        
        for (int i = 0; i < loadedSaveData.Count(); i++)
        {
            if (loadedSaveData[i].SaveName == data.SaveName)
            {
                loadedSaveData.RemoveAt(i);

                if (loadGamePrefabs.Count > i)
                {
                    Destroy(loadGamePrefabs[i].gameObject);
                    loadGamePrefabs.RemoveAt(i);
                }

                if (saveGammePrefabs.Count > i)
                {
                    Destroy(saveGammePrefabs[i].gameObject);
                    saveGammePrefabs.RemoveAt(i);
                }

                // Steps back after a removal so the entry that shifted into slot i is checked too.
                i--;
            }
        }

        // The new save becomes index 0 in the data and in both row lists, and its rows are moved
        // to the top of their lists so display order matches.
        loadedSaveData.Insert(0, data);
        var go = Instantiate(_loadGamePrefab);
        go.SetActive(true);
        go.transform.SetParent(LoadGamesList.transform, false);
        go.transform.SetAsFirstSibling();
        go.GetComponent<LoadGamePrefab>().SetData(data);
        loadGamePrefabs.Insert(0, go.GetComponent<LoadGamePrefab>());

        var go2 = Instantiate(_saveGamePrefab);
        go2.SetActive(true);
        go2.transform.SetParent(SaveGamesList.transform, false);
        go2.transform.SetAsFirstSibling();
        go2.GetComponent<SaveGamePrefab>().SetData(data);
        saveGammePrefabs.Insert(0, go2.GetComponent<SaveGamePrefab>());
    }

    /// <summary>
    /// False while a background load is in progress, because loadedSaveData is null then.
    /// </summary>
    public bool CanSave()
    {
        return loadedSaveData != null;
    }

    /// <summary>
    /// Stores, applies and labels the master volume; a slider value of 0.5 shows as "50 %".
    /// </summary>
    private void RefreshMaster(float value)
    {
        PlayerPrefs.SetFloat("MasterVolme", value);
        PlayerPrefs.Save();
        AudioManager.Instance.MasterVolume = value;
        MainVolumeValue.text = Mathf.RoundToInt(value * 100) + " %";
    }

    private void RefreshMusic(float value)
    {
        PlayerPrefs.SetFloat("MusicVolme", value);
        PlayerPrefs.Save();
        AudioManager.Instance.MusicVolume = value;

        MusicVolumeValue.text = Mathf.RoundToInt(value * 100) + " %";
    }

    /// <summary>
    /// Skips saving while SFX is muted, so the stored level survives a mute; the AudioManager and
    /// label still update.
    /// </summary>
    public void RefreshSFX(float value)
    {
        if (AudioManager.Instance != null && !AudioManager.Instance.IsMutedSFX)
        {
            PlayerPrefs.SetFloat("SFXVolme", value);
            PlayerPrefs.Save();
        }

        AudioManager.Instance.SFXVolume = value;

        SFXVolumeValue.text = Mathf.RoundToInt(value * 100) + " %";
    }

    /// <summary>
    /// Chooses how the main canvas scaler matches the screen: wider than about 16:9 matches height,
    /// otherwise width. For example, 1920x1080 gives 1.777, not above 1.78, so it matches width
    /// (0); 2560x1080 gives 2.37 and matches height (1).
    /// </summary>
    void SetCanvasToRes()
    {
        var width = Screen.currentResolution.width;
        var height = Screen.currentResolution.height;
        CanvasScaler canvasScaler = null;
        var scalers = FindObjectsOfType<CanvasScaler>();
        // The scaler is taken from MainMenuUiLogic's object; when no such scaler is found, the
        // method returns without changing anything.
        if (MainMenuUiLogic.Instance != null)
        {
            canvasScaler = MainMenuUiLogic.Instance.GetComponent<CanvasScaler>();
        }
        else
        {
            var parent = transform.GetRootParent();
            var scaler = parent.GetComponent<CanvasScaler>();
        }

        if (canvasScaler == null)
            return;
        var ratio = width / (float) height;
        if (ratio > 1.78)
        {
            canvasScaler.matchWidthOrHeight = 1;
        }
        else
        {
            canvasScaler.matchWidthOrHeight = 0;
        }
    }

    /// <summary>
    /// Fills the video controls from the screen, QualitySettings and PlayerPrefs, then applies them
    /// through RefreshQuality.
    /// </summary>
    IEnumerator RestoreVideoCoroutine(bool withRefresh = true)
    {
        var avResoultions = new List<string>();
        var index = 0;

        // Resolutions 640 pixels high or less are skipped, and entries that differ only in refresh
        // rate collapse into one "W x H" string.
        foreach (var item in Screen.resolutions)
        {
            if (item.height <= 640)
                continue;
            var s = string.Format("{0} x {1}", item.width, item.height);
            if (avResoultions.Contains(s))
                continue;
            avResoultions.Add(s);
            if (item.width == Screen.width && item.height == Screen.height)
            {
                index = avResoultions.Count - 1;
            }
        }

        Resolution.ClearOptions();
        Resolution.options.AddRange(avResoultions.Select(item => new Dropdown.OptionData(item)));

        // Selects the option matching the current window size; if none matches, the first option
        // stays selected.
        for (var i = 0; i < avResoultions.Count; i++)
        {
            var s = avResoultions[i];
            var values = s.Split('x');
            // Splitting "1920 x 1080" on 'x' leaves spaces around the numbers, which int.Parse
            // accepts.
            var width = int.Parse(values[0]);
            var height = int.Parse(values[1]);
            if (width == Screen.width && height == Screen.height)
            {
                index = i;
            }
        }


        Resolution.value = index;
        Resolution.RefreshShownValue();

        // The engine's current quality level is the default; a stored OverallQuality overrides it,
        // with -1 meaning the last (custom) option.
        Overall.value = QualitySettings.GetQualityLevel();

        FullScreen.isOn = Screen.fullScreen;
        SetCanvasToRes();
        if (PlayerPrefs.HasKey("Weather")) WeatherMode.value = PlayerPrefs.GetInt("Weather");
        if (PlayerPrefs.HasKey("Borderless")) BorderlessFullscreen.isOn = PlayerPrefs.GetInt("Borderless") > 0;
        if (PlayerPrefs.HasKey("VSync")) VSync.value = PlayerPrefs.GetInt("VSync");
        if (PlayerPrefs.HasKey("OverallQuality"))
        {
            var isCustom = PlayerPrefs.GetInt("OverallQuality") == -1;
            if (isCustom)
            {
                Overall.value = Overall.options.Count - 1;
            }
            else
            {
                Overall.value = PlayerPrefs.GetInt("OverallQuality");
            }
        }

        if (PlayerPrefs.HasKey("Water")) WaterMode.value = PlayerPrefs.GetInt("Water");
        if (PlayerPrefs.HasKey("FX") && FX != null) FX.value = PlayerPrefs.GetInt("FX");
        if (PlayerPrefs.HasKey("AA") && AntiAliasing != null) AntiAliasing.value = PlayerPrefs.GetInt("AA");
        
        // Each detailed setting without a stored value is derived from the current
        // QualitySettings, using the inverse of the mappings in RefreshQuality.
        if (PlayerPrefs.HasKey("ShadowsQuality") && ShadowsQuality != null) ShadowsQuality.value = PlayerPrefs.GetInt("ShadowsQuality");
        else ShadowsQuality.value = (int)QualitySettings.shadows;
        
        if (PlayerPrefs.HasKey("ShadowsResolution") && ShadowsResolution != null) ShadowsResolution.value = PlayerPrefs.GetInt("ShadowsResolution");
        else ShadowsResolution.value = (int)QualitySettings.shadowResolution;
        
        if (PlayerPrefs.HasKey("ShadowDistance") && ShadowDistance != null) ShadowDistance.value = PlayerPrefs.GetInt("ShadowDistance");
        else ShadowDistance.value = (int)(QualitySettings.shadowDistance / 100f);

        if (PlayerPrefs.HasKey("TexturesQuality") && TexturesQuality != null)
            TexturesQuality.value = PlayerPrefs.GetInt("TexturesQuality");
        else TexturesQuality.value = (1 - QualitySettings.masterTextureLimit);
        
        if (PlayerPrefs.HasKey("LOD") && LOD != null) LOD.value = PlayerPrefs.GetInt("LOD");
        else LOD.value = (int)((QualitySettings.lodBias - 2) * 2f);
        
        // Applying right after restoring keeps the engine and the stored preferences consistent
        // with what the controls now show.
        RefreshQuality();
        
        yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// Wrapper that starts RestoreVideoCoroutine on this object.
    /// </summary>
    void RestoreVideo(bool withRefresh = true)
    {
        StartCoroutine(RestoreVideoCoroutine(withRefresh));
    }

    /// <summary>
    /// Applies the chosen resolution by parsing the option text back into width and height, then
    /// applies and saves the quality settings.
    /// </summary>
    public void ApplyVideo()
    {
        var s = Resolution.options[Resolution.value].text;
        var values = s.Split('x');
        var width = int.Parse(values[0]);
        var height = int.Parse(values[1]);

        Debug.LogFormat("Setting new resoultion {0}x{1} {2}", width, height, FullScreen.isOn);
        Screen.SetResolution(width, height, FullScreen.isOn);
        RefreshQuality();
        
        if (GameManager.UIModelView != null)
        {
            GameManager.UIModelView.RefreshCanvasScalar();
        }
    }

    /// <summary>
    /// Applies the video controls to the engine and stores them. The custom preset uses every
    /// detailed control; the other presets force the secondary effects to fixed values.
    /// </summary>
    public void RefreshQuality()
    {
        bool isCustom = Overall.value == Overall.options.Count - 1;
        SetCanvasToRes();
        // The borderless choice is saved in both branches; it is also used below to set whether
        // the application keeps running in the background.
        PlayerPrefs.SetInt("Borderless", BorderlessFullscreen.isOn ? 1 : 0);
        if (isCustom)
        {
            // Custom mapping examples: LOD index 2 gives lodBias 2 / 2 + 2 = 3, texture index 1
            // gives masterTextureLimit 0 and index 0 gives 1, and shadow distance index 3 gives
            // 300.
            QualitySettings.shadowResolution = (ShadowResolution) ShadowsResolution.value;
            QualitySettings.lodBias = LOD.value / 2f + 2;
            QualitySettings.masterTextureLimit = 1-TexturesQuality.value;
            QualitySettings.shadowDistance = ShadowDistance.value * 100;
            QualitySettings.shadows = (ShadowQuality) ShadowsQuality.value;

            QualitySettings.SetQualityLevel(Overall.value);
            QualitySettings.vSyncCount = VSync.value;

            PlayerPrefs.SetInt("Water", WaterMode.value);
            PlayerPrefs.SetInt("Weather", WeatherMode.value);
            // -1 marks the custom preset so RestoreVideoCoroutine reselects the last option,
            // whatever the option count.
            PlayerPrefs.SetInt("OverallQuality", -1);
            PlayerPrefs.SetInt("FX",  FX.value);
            PlayerPrefs.SetInt("AA",  AntiAliasing.value);
            PlayerPrefs.SetInt("VSync", VSync.value);

            PlayerPrefs.SetInt("ShadowsQuality", ShadowsQuality.value);
            PlayerPrefs.SetInt("ShadowsResolution", ShadowsResolution.value);
            PlayerPrefs.SetInt("ShadowDistance", ShadowDistance.value);
            PlayerPrefs.SetInt("TexturesQuality", TexturesQuality.value);
            PlayerPrefs.SetInt("LOD", LOD.value);

            PlayerPrefs.Save();
        }
        else
        {
            // Presets 0 and 1 turn water, weather, FX and anti-aliasing to their low value, 0;
            // presets 2 and 3 set them to 1. Any other preset leaves them unchanged.
            switch (Overall.value)
            {
                case 0:
                case 1:
                    PlayerPrefs.SetInt("Water", 0);
                    WaterMode.value = 0;
                    PlayerPrefs.SetInt("Weather", 0);
                    WeatherMode.value = 0;
                    PlayerPrefs.SetInt("FX",  0);
                    FX.value =  0;
                    PlayerPrefs.SetInt("AA",  0);
                    AntiAliasing.value =  0;
                    break;
                case 2:
                case 3:
                    PlayerPrefs.SetInt("Water", 1);
                    WaterMode.value = 1;
                    PlayerPrefs.SetInt("Weather", 1);
                    WeatherMode.value = 1;
                    PlayerPrefs.SetInt("FX",  1);
                    FX.value =  1;
                    PlayerPrefs.SetInt("AA",  1);
                    AntiAliasing.value =  1;
                    break;
            }
            
            QualitySettings.SetQualityLevel(Overall.value);
            PlayerPrefs.SetInt("OverallQuality", Overall.value);
            PlayerPrefs.Save();
            QualitySettings.vSyncCount = VSync.value;
            PlayerPrefs.SetInt("VSync", VSync.value);
        }

        Application.runInBackground = BorderlessFullscreen.isOn;

        // Each scene effect below is reached through ComponentManager and is skipped when absent,
        // as in the main menu scene.
        var aqasReflection = ComponentManager.Instance != null ? ComponentManager.Instance.AquasReflection : null;
        if (aqasReflection != null)
        {
            // Water mode 0 disables the reflection component and 1 enables it; other values leave
            // it as it is.
            switch (WaterMode.value)
            {
                case 0:
                    aqasReflection.enabled = false;
                    break;
                case 1:
                    aqasReflection.enabled = true;
                    break;
            }
        }

        var tenkokuSettings = ComponentManager.Instance != null ? ComponentManager.Instance.TenkokuSettings : null;
        if (tenkokuSettings != null)
        {
            tenkokuSettings.SetLevel(WeatherMode.value);
        }
        
        if (TerrainGrid.Instance != null)
        {
            TerrainGrid.Instance.RefreshQuality();
        }

        var beautify = ComponentManager.Instance != null ? ComponentManager.Instance.Beautify : null;
        if (beautify != null)
        {
            // FX 0 turns bloom, sun flares and anamorphic flares off together and FX 1 turns them
            // on; other values leave them unchanged.
            switch (FX.value)
            {
                case 0:
                    beautify.bloom = false;
                    beautify.sunFlares = false;
                    beautify.anamorphicFlares = false;
                    break;
                case 1:
                    beautify.bloom = true;
                    beautify.sunFlares = true;
                    beautify.anamorphicFlares = true;
                    break;
            }
        }

        var aa = ComponentManager.Instance != null ? ComponentManager.Instance.AntiAliasing : null;
        if (aa != null)
        {
            // Any anti-aliasing choice above 0 enables the component.
            aa.enabled = AntiAliasing.value > 0;
        }

        if (SeasonsManager.Instance != null)
        {
            SeasonsManager.Instance.RefreshQuality();
        }
    }

    /// <summary>
    /// Maps the autosave dropdown index to TimeManager.AutoSaveTime: index 0 gives -1, and indices
    /// 1 to 4 give 5, 15, 30 and 60. Other indices leave the value unchanged.
    /// </summary>
    public void AutoSaveChange()
    {
        switch (AutoSave.value)
        {
            case 0:
                TimeManager.AutoSaveTime = -1;
                break;
            case 1:
                TimeManager.AutoSaveTime = 5;
                break;
            case 2:
                TimeManager.AutoSaveTime = 15;
                break;
            case 3:
                TimeManager.AutoSaveTime = 30;
                break;
            case 4:
                TimeManager.AutoSaveTime = 60;
                break;
        }
    }

    /// <summary>
    /// Applies and stores the gameplay controls: language, autosave, camera and input options, and
    /// temperature scale.
    /// </summary>
    public void RefreshGameplay()
    {
        var langCode = "en";

        // Dropdown index to language code; this order must match the dropdown options and the
        // Steam mapping in RestoreGameplay. Unknown indices fall back to "en".
        switch (Language.value)
        {
            case 0:
                langCode = "en";
                break;
            case 1:
                langCode = "pl";
                break;
            case 2:
                langCode = "fr";
                break;
            case 3:
                langCode = "de";
                break;
            case 4:
                langCode = "es";
                break;
            case 5:
                langCode = "ru";
                break;
            case 6:
                langCode = "tr";
                break;
            case 7:
                langCode = "pt-PT";
                break;
            case 8:
                langCode = "it";
                break;
            case 9:
                langCode = "zh-CN";
                break;
            case 10:
                langCode = "uk";
                break;
            case 11:
                langCode = "ko";
                break;

        }
        AutoSaveChange();
        var lang = LocalizationManager.GetLanguageFromCode(langCode);
        LocalizationManager.SetLanguageAndCode(lang, langCode);
        CameraController.MoveOnScreenEdges = EdgeScroll.isOn;
        InputExtension.AxisInvert = InvertY.isOn;
        InputExtension.MiceSensitivity = MouseSensitivity.value;

        PlayerPrefs.SetInt("Lang", Language.value);
        PlayerPrefs.SetInt("Autosave", AutoSave.value);
        PlayerPrefs.SetFloat("MiceSensitivity", MouseSensitivity.value);
        PlayerPrefs.SetInt("MoveOnScreenEdges", EdgeScroll.isOn ? 1 : 0);
        PlayerPrefs.SetInt("AxisInvert", InvertY.isOn ? 1 : 0);
        PlayerPrefs.SetInt("TemperatureScale", TemperatureScale.value);
        // Index 0 of the temperature dropdown means Celsius; any other index means not Celsius.
        GameManager.IsCelsius = TemperatureScale.value == 0;

        
        // Asks the top bar found among this object's children to redraw its day display, so the
        // temperature or language change shows at once.
        var topBar =
            ((TopBar[]) transform.gameObject.GetComponentsInChildren<TopBar>()).FirstOrDefault();
        if (topBar != null)
        {
            topBar.ChangeDay();
        }
        
        // TutorialEnabled defaults to 1 when missing, and it is written only when the toggle
        // differs from that value.
        if (PlayerPrefs.GetInt("TutorialEnabled", 1) != (EnableTutorial.isOn ? 1 : 0))
        {
            PlayerPrefs.SetInt("TutorialEnabled", EnableTutorial.isOn ? 1 : 0);
        }
        
        PlayerPrefs.Save();

        if (Scenerio.Instance != null)
        {
            Scenerio.Instance.RefreshScenarioInfoWindow();
        }
    }

    /// <summary>
    /// Loads the gameplay controls from PlayerPrefs and then applies them through RefreshGameplay,
    /// which also writes them back.
    /// </summary>
    public void RestoreGameplay()
    {
        if (PlayerPrefs.HasKey("Lang"))
        {
            Language.value = PlayerPrefs.GetInt("Lang");
        }
        else
        {
            // With no stored language, the Steam client language chooses one; both Portuguese
            // variants map to 7, both Chinese variants to 9, and anything else to English (0).
            // RefreshGameplay then stores the result.
            switch (SteamApps.GetCurrentGameLanguage())
            {
                case "polish":
                    Language.value = 1;
                    break;
                case "french":
                    Language.value = 2;
                    break;
                case "german":
                    Language.value = 3;
                    break;
                case "spanish":
                    Language.value = 4;
                    break;
                case "russian":
                    Language.value = 5;
                    break;
                case "turkish":
                    Language.value = 6;
                    break;
                case "portuguese":
                case "brazilian":
                    Language.value = 7;
                    break;
                case "italian":
                    Language.value = 8;
                    break;
                case "schinese":
                case "tchinese":
                    Language.value = 9;
                    break;        
                case "ukrainian":
                    Language.value = 10;
                    break;
                case "korean":
                    Language.value = 11;
                    break;
                default:
                    Language.value = 0;
                    break;
            }
        }
        if (PlayerPrefs.HasKey("TemperatureScale")) TemperatureScale.value = PlayerPrefs.GetInt("TemperatureScale");
        if (PlayerPrefs.HasKey("MiceSensitivity"))
            MouseSensitivity.value = PlayerPrefs.GetFloat("MiceSensitivity");
        if (PlayerPrefs.HasKey("MoveOnScreenEdges"))
            EdgeScroll.isOn = PlayerPrefs.GetInt("MoveOnScreenEdges") > 0;
        if (PlayerPrefs.HasKey("AxisInvert"))
            InvertY.isOn = PlayerPrefs.GetInt("AxisInvert") > 0;
        // The tutorial toggle is on when the preference is missing or set to 1.
        EnableTutorial.isOn = PlayerPrefs.GetInt("TutorialEnabled", 1) == 1;
        if (PlayerPrefs.HasKey("Autosave"))
        {
            AutoSave.value = PlayerPrefs.GetInt("Autosave");
        }
        else
        {
            // With no stored choice, autosave defaults to index 2, which AutoSaveChange turns into
            // 15.
            AutoSave.value = 2;
        }

        RefreshGameplay();
    }

    public void Quit()
    {
        Application.Quit();
    }

    /// <summary>
    /// Stores the tutorial preference and reads it back to set the toggle, so 1 turns it on and any
    /// other value turns it off.
    /// </summary>
    public void TutorialEnabled(int value)
    {
        PlayerPrefs.SetInt("TutorialEnabled", value);
        EnableTutorial.isOn = PlayerPrefs.GetInt("TutorialEnabled", 1) == 1;
        PlayerPrefs.Save();
    }
    #region Gamepaly

    /// <summary>
    /// Ignored during a show or hide transition. Without the in-game UI, as in the main menu, it
    /// quits immediately; otherwise it asks for confirmation first.
    /// </summary>
    public void ExitQuestionWindow()
    {
        if (!IsAnimating)
        {
            var uiLogic = GameManager.UIModelView;
            if (uiLogic == null)
            {
                Application.Quit();
            }
            else
            {
                Action yesCallback = Application.Quit;
                MainMenuQuestionModal.Choose("ExitQuestionHeader", "ExitQuestionBody", yesCallback);
            }
        }
    }

    public void ExitToMenuAction()
    {
        Action yesCallback = MainMenuUiLogic.ExitToMenuAction;
        MainMenuQuestionModal.Choose("MainMenuQuestionHeader", "MainMenuQuestionBody", yesCallback);
    }
    #endregion
    /// <summary>
    /// Static open state read by Toggle; set as soon as Show or Hide starts, not when the animation
    /// ends.
    /// </summary>
    public static bool shown = false;
    /// <summary>
    /// Blocks Show, Hide and the exit prompt while a transition coroutine is still running.
    /// </summary>
    bool IsAnimating = false;

    /// <summary>
    /// Whether MessagesManager was active when BuyNewLand hid it, so it is reactivated only in that
    /// case.
    /// </summary>
    bool showMessagesManager;

    /// <summary>
    /// Opens the pause menu: closes every unpinned modal, remembers the time scale, pauses the game
    /// and hides the HUD animators and other canvas children.
    /// </summary>
    public void Show()
    {
        if (IsAnimating)
            return;
        for (var i = 0; i < GameManager.UIModelView.OpenedModals.Count; i++)
        {
            var modal = GameManager.UIModelView.OpenedModals[i];
            if (modal != null && !modal.IsPinned)
                modal.Close();
        }

        IsAnimating = true;
        shown = true;
        // Captured before pausing so HideCoroutine restores the speed the player had, not the
        // paused one.
        speed = Time.timeScale;
        TimeManager.Instance.Pause();
        gameObject.SetActive(true);
        // Moved to the end of its parent so it draws above the other UI.
        gameObject.transform.SetAsLastSibling();

        if (TopBar != null)
            TopBar.SetTrigger("Hide");
        if (ActionsMenu != null)
        {
            // Checks layer 0's current state to know whether the building filter was open, so it
            // can be restored on hide.
            if (ActionsMenu.GetCurrentAnimatorStateInfo(0).IsName("BuildingsFilter"))
            {
                buildActionMenu = true;
            }

            ActionsMenu.SetTrigger("Hide");
            ActionsMenu.gameObject.GetComponent<ActionsMenu>().HideBuildingListVoid();
        }

        if (MiniMap != null)
            MiniMap.SetTrigger("Hide");

        var scenerioInfoWindow = ScenerioInfoWindow.Instance;
        if (scenerioInfoWindow != null)
        {
            scenerioInfoWindow.Hide();
        }

        ShowElementsUI(false);
        StartCoroutine(ShowCoroutine());
         
    }

    /// <summary>
    /// Starts closing; the window itself is deactivated at the end of HideCoroutine.
    /// </summary>
    public void Hide()
    {
        if (IsAnimating)
            return;
        IsAnimating = true;
        shown = false;

        ShowElementsUI(true);
        StartCoroutine(HideCoroutine());
    }

    /// <summary>
    /// Fades every other active child of the UI canvas to alpha 0 or 1, adding a CanvasGroup where
    /// one is missing; objects stay active. Chapter modals also get their raycaster switched so
    /// hidden ones cannot catch clicks.
    /// </summary>
    public void ShowElementsUI(bool visibility)
    {
        if (GameManager.UIModelView != null)
        {
            foreach (Transform transform in GameManager.UIModelView.Canvas.transform)
            {
                if (!transform.gameObject.activeSelf || transform.gameObject == gameObject)
                    continue;

                CanvasGroup canvasGroup = transform.gameObject.GetComponent<CanvasGroup>();
                if (canvasGroup == null)
                    canvasGroup = transform.gameObject.AddComponent<CanvasGroup>();

                canvasGroup.alpha = visibility ? 1 : 0;

                CampaignChapterModal campaignChapterModal = transform.gameObject.GetComponent<CampaignChapterModal>();
                if (campaignChapterModal != null)
                {
                    campaignChapterModal.EnableGraphicRaycaster(visibility);
                }
            }
        }
    }

    public void Toggle()
    {
        if (shown)
        {
            Hide();
        }
        else
        {
            Show();
        }
    }

    public bool BuyNewLandMode;

    /// <summary>
    /// Enters or leaves the land-purchase view: shows the Esc hint under the top bar, hides the
    /// actions menu, minimap, scenario info and messages, and reverses this on exit.
    /// </summary>
    public void BuyNewLand(bool show)
    {
        BuyNewLandMode = show;
        EscInfoShow(show, true, "PressEsc");
        if (show)
        {
            if (ActionsMenu != null)
            {
                ActionsMenu.gameObject.GetComponent<ActionsMenu>().BuildActionChanged(false);
                ActionsMenu.SetTrigger("Hide");
            }

            if (MiniMap != null)
                MiniMap.SetTrigger("Hide");


            var scenerioInfoWindow = ScenerioInfoWindow.Instance;
            if (scenerioInfoWindow != null)
            {
                scenerioInfoWindow.Hide();
            }

            // Records whether messages were visible before hiding them so leaving the mode
            // restores them only if they were.
            showMessagesManager = MessagesManager.Instance.gameObject.activeSelf;
            if (showMessagesManager)
            {
                MessagesManager.Instance.gameObject.SetActive(false);
            }
        }
        else
        {
            if (ActionsMenu != null)
                ActionsMenu.SetTrigger("Show");
            if (MiniMap != null)
                MiniMap.SetTrigger("Show");

            var scenerioInfoWindow = ScenerioInfoWindow.Instance;
            if (scenerioInfoWindow != null)
            {
                scenerioInfoWindow.Show();
            }

            if (showMessagesManager)
            {
                MessagesManager.Instance.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Hides or shows the three HUD animators for photo mode and shows the photo-mode Esc hint.
    /// </summary>
    public void PhotoMode(bool show)
    {
        EscInfoShow(show, false, "PressEscPhotoMode");
        if (show)
        {
            if (TopBar != null)
                TopBar.SetTrigger("Hide");
            if (ActionsMenu != null)
                ActionsMenu.SetTrigger("Hide");
            if (MiniMap != null)
                MiniMap.SetTrigger("Hide");
        }
        else
        {
            if (TopBar != null)
                TopBar.SetTrigger("Show");
            if (ActionsMenu != null)
                ActionsMenu.SetTrigger("Show");
            if (MiniMap != null)
                MiniMap.SetTrigger("Show");
        }
    }

    /// <summary>
    /// Shows or hides the Esc hint with a translated term. The hint object is found lazily by the
    /// canvas name "CanvasEsc", and nothing happens if it cannot be found.
    /// </summary>
    public void EscInfoShow(bool show, bool showUndeTopBar, string sTranslate)
    {
        if (EscInfo == null)
        {
            var canvas = FindObjectsOfType<Canvas>().Where(item => item.name == "CanvasEsc").FirstOrDefault();
            if (canvas != null)
            {
                EscInfo = canvas.gameObject;
            }
        }

        if (EscInfo == null)
            return;

        if (show)
        {
            EscInfo.GetComponentInChildren<Text>(true).text = LocalizationManager.GetTermTranslation(sTranslate);
            EscInfo.SetActive(true);
        }
        else
        {
            EscInfo.SetActive(false);
        }

        // The animation state is chosen by position: under the top bar or in the default place. It
        // is played even when hiding.
        if (showUndeTopBar)
        {
            EscInfo.GetComponentInChildren<Animator>(true).Play("EscSaveInfoShow");
        }
        else
        {
            EscInfo.GetComponentInChildren<Animator>(true).Play("EscInfoShow");
        }
    }

    /// <summary>
    /// Closing sequence: restores time, closes any open settings tabs and then any open top-level
    /// panels, waiting half a second after each group so their close animations can play, then
    /// brings the HUD back.
    /// </summary>
    private IEnumerator HideCoroutine()
    {
        Time.timeScale = speed;
        // Audio is unpaused only when the restored speed is above zero, so a game that was paused
        // before the menu opened stays silent.
        if (speed > 0)
            AudioListener.pause = false;
        if (!shown)
            GetComponent<Animator>().SetBool("InnerMenuVisible", shown);
        var cg = GetComponentInChildren<CanvasGroup>();
        cg.alpha = 0;
        if (VideoTogle.isOn || AudioToggle.isOn || GameplayToggle.isOn || ControlToggle.isOn)
        {
            VideoTogle.isOn = false;
            AudioToggle.isOn = false;
            GameplayToggle.isOn = false;
            ControlToggle.isOn = false;
            // Real-time waits are used because the time scale may still be zero.
            yield return new WaitForSecondsRealtime(.5f);
        }

        if (SettingsToggle.isOn || LoadGame.isOn || SaveGame.isOn)
        {
            SettingsToggle.isOn = false;
            LoadGame.isOn = false;
            SaveGame.isOn = false;
            
            yield return new WaitForSecondsRealtime(.5f);
        }

        if (TopBar != null)
            TopBar.SetTrigger("Show");
        if (ActionsMenu != null)
        {
            ActionsMenu.SetTrigger("Show");
            if (buildActionMenu)
            {
                ActionsMenu.SetTrigger("ShowBuildingsFilter");
            }

            buildActionMenu = false;
            ActionsMenu.gameObject.GetComponent<ActionsMenu>().ShowBuildingListVoid();
        }

        if (MiniMap != null)
            MiniMap.SetTrigger("Show");
        
        var scenerioInfoWindow = ScenerioInfoWindow.Instance;
        if (scenerioInfoWindow != null)
        {
            scenerioInfoWindow.Show();
        }

        // Messages come back one second after the HUD; only then does the transition lock clear
        // and the window deactivate.
        yield return new WaitForSecondsRealtime(1f);
        if (MessagesManager.Instance != null)
            MessagesManager.Instance.Show();

        IsAnimating = false;
        cg.alpha = 1f;
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Keeps the transition lock for one real-time second, then hides the messages panel.
    /// </summary>
    private IEnumerator ShowCoroutine()
    {
        yield return new WaitForSecondsRealtime(1f);
        if (MessagesManager.Instance != null)
            MessagesManager.Instance.gameObject.SetActive(false);
        IsAnimating = false;
    }

    /// <summary>
    /// Set by SetAsIngame and used to hide Continue while a game is running.
    /// </summary>
    bool isIngame = false;

    /// <summary>
    /// Configures the window as the main menu, with new game, campaign, credits and scenarios, and
    /// marks the save scene as not initialized.
    /// </summary>
    public void SetAsMain()
    {
        GameManager.InitializeManagers();
        gameObject.SetActive(true);
        BackToGame.gameObject.SetActive(false);
        NewGame.gameObject.SetActive(true);
        NewCampaign.gameObject.SetActive(true);
        Credits.gameObject.SetActive(true);
        ExitToMenu.gameObject.SetActive(false);
        Scenerios.gameObject.SetActive(true);
        SaveGame.gameObject.SetActive(false);
        SavesManager.InitializedScene = false;
    }

    /// <summary>
    /// Configures the window as the in-game pause menu: hidden at first, with the main-menu-only
    /// buttons hidden and the exit-to-menu button shown.
    /// </summary>
    public void SetAsIngame()
    {
        gameObject.SetActive(false);
        NewGame.gameObject.SetActive(false);
        NewCampaign.gameObject.SetActive(false);
        Continue.gameObject.SetActive(false);
        if (Credits != null)
        {
            Credits.gameObject.SetActive(false);
        }

        Scenerios.gameObject.SetActive(false);
        ExitToMenu.gameObject.SetActive(true);
        isIngame = true;
        SetCanvasToRes();
    }

    #region GameManager
    public void NewGameAction()
    {
        ConfigurationModal.Choose();
    }

    public void NewCampaing()
    {
        MainMenuUiLogic.Instance.LoadCampaing();
    }

    public void ContinueGameAction()
    {
        MainMenuUiLogic.Instance.ContinueGame();
    }

    #endregion

    public void ControlWindow()
    {
        ControlInputModal.Choose();
    }

    /// <summary>
    /// Animator parameter that slides the settings panels in; SettingsFirstLeveMenuInner clears it.
    /// </summary>
    public void SettingsFirstLevelMenuShow()
    {
        GetComponent<Animator>().SetBool("InnerMenuVisible", true);
    }

    /// <summary>
    /// Closes every settings tab, in the animator and in the toggles, before sliding the settings
    /// level out.
    /// </summary>
    public void SettingsFirstLevelMenuHide()
    {
        ResetBools();
        SettingsFirstLeveMenuInner();
    }

    public void SettingsFirstLeveMenuInner()
    {
        GetComponent<Animator>().SetBool("InnerMenuVisible", false);
    }

    public void ResetBools()
    {
        var anim = GetComponent<Animator>();
        anim.SetBool("IsAudioSettingsOn", false);
        anim.SetBool("IsVideoSettingsOn", false);
        anim.SetBool("IsControlOn", false);
        anim.SetBool("IsGameplaySettingsOn", false);
        AudioToggle.isOn = false;
        VideoTogle.isOn = false;
        ControlToggle.isOn = false;
        GameplayToggle.isOn = false;
    }

    /// <summary>
    /// Toggle callback: refreshes the save lists only when the toggle turns on.
    /// </summary>
    public void RefreshSavegames(bool flag)
    {
        if (flag)
        {
            RefreshSaveGames();
        }
    }

    /// <summary>
    /// Scenario rows are built at most once through this toggle path.
    /// </summary>
    private bool initedScenerios = false;
    public void RefreshScenerios(bool flag)
    {
        // The bare call creates an iterator without starting it as a coroutine.
        if (flag && !initedScenerios)
        {
            RefreshScenerios();
            initedScenerios = true;
        }
    }

    public void ResetChildToggles()
    {
        var childs = SettingsToggles.GetComponentsInChildren<ExtendedToggle>().ToList();
        foreach (var child in childs)
        {
            child.Reset();
        }
    }

    /// <summary>
    /// Resets the tab pivots whenever the window is disabled, so it reopens in a consistent layout.
    /// </summary>
    private void OnDisable()
    {
        ResetSettingsTabs();
    }

    /// <summary>
    /// Sets the pivot of every child of the settings toggles' grandparent to the left-middle.
    /// </summary>
    public void ResetSettingsTabs()
    {
        var objs = SettingsToggles.transform.parent.transform.parent;
        foreach (RectTransform obj in objs)
        {
            obj.gameObject.GetComponent<RectTransform>().pivot = new Vector2(0, 0.5f);
        }
    }

    public void OnVolumeChange()
    {
        AudioManager.Instance.Play("ButtonHover");
    }


    /// <summary>
    /// Adjusts the dropdown templates and slider handles in code, then anchors both save scroll
    /// areas to stretch across their parent from the top-left.
    /// </summary>
    public void FixUI()
    {
        FixDropdownUI(Resolution, true);
        FixDropdownUI(VSync);
        FixDropdownUI(ShadowsQuality);
        FixDropdownUI(ShadowsResolution);
        FixDropdownUI(TexturesQuality);
        FixDropdownUI(LOD);
        FixDropdownUI(ShadowDistance);
        FixDropdownUI(AntiAliasing);
        FixDropdownUI(WaterMode);
        FixDropdownUI(WeatherMode);
        FixDropdownUI(Overall);
        FixDropdownUI(FX);
        FixDropdownUI(Language, true);
        FixDropdownUI(AutoSave);
        FixDropdownUI(TemperatureScale);
        FixSliderUI(MainVolume);
        FixSliderUI(MusicVolume);
        FixSliderUI(SFXVolume);

        RectTransform loadList = LoadGamesList.transform.parent as RectTransform;
        loadList.anchorMin = new Vector2(0, 0);
        loadList.anchorMax = new Vector2(1, 1);
        loadList.pivot = new Vector2(0, 1);
        
        RectTransform saveList = SaveGamesList.transform.parent as RectTransform;
        saveList.anchorMin = new Vector2(0, 0);
        saveList.anchorMax = new Vector2(1, 1);
        saveList.pivot = new Vector2(0, 1);
    }

    /// <summary>
    /// Resizes a dropdown's template by finding its children by name; a missing child throws.
    /// Resolution-style dropdowns also get an item offset and a scrollbar layout.
    /// </summary>
    public void FixDropdownUI(Dropdown dropdown, bool resolutionDropdown = false)
    {
        var tpl = dropdown.transform.Find("Template");
        tpl.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 0);
        var viewport = tpl.transform.Find("Viewport");
        // Insets the viewport 5 units from the left and right edges, through SetRect.
        SetRect(viewport.GetComponent<RectTransform>(), 5, 0, 5, 0);
        var content = viewport.transform.Find("Content");
        content.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 0);
        content.GetComponent<RectTransform>().sizeDelta = new Vector2(0, 31);
        var item = content.transform.Find("Item");
        // Items are shifted 5 units right only in resolution-style dropdowns.
        item.GetComponent<RectTransform>().anchoredPosition = new Vector2(resolutionDropdown ? 5 : 0, 0);
        item.GetComponent<RectTransform>().sizeDelta = new Vector2(0, 23);
        var check = item.transform.Find("Item Checkmark");
        check.GetComponent<RectTransform>().anchoredPosition = new Vector2(5, 0);
        check.GetComponent<RectTransform>().sizeDelta = new Vector2(15, 15);
        var label = item.transform.Find("Item Label");
        SetRect(label.GetComponent<RectTransform>(), 30, 0, 20, 0);

        // Only resolution-style dropdowns get the scrollbar adjustment below.
        if (!resolutionDropdown) return;
        var scrollbar = tpl.transform.Find("Scrollbar");
        var scrollbarRT = scrollbar.GetComponent<RectTransform>();
        scrollbarRT.offsetMin = new Vector2(-30, 15);
        scrollbarRT.offsetMax = new Vector2(0, -15);

        var slidingArea = scrollbar.transform.Find("Sliding Area");
        var slidingAreaRT = slidingArea.GetComponent<RectTransform>();
        slidingAreaRT.offsetMin = new Vector2(-1, 0);
        slidingAreaRT.offsetMax = new Vector2(0, 0);
    }

    /// <summary>
    /// Insets the slider handle 2 units from the top and bottom, keeping its horizontal offsets.
    /// </summary>
    public void FixSliderUI(Slider slider)
    {
        var handleRT = slider.handleRect;
        handleRT.anchoredPosition = new Vector2(0, 10f);
        handleRT.offsetMin = new Vector2(handleRT.offsetMin.x, 2);
        handleRT.offsetMax = new Vector2(handleRT.offsetMax.x, -2);
    }

    /// <summary>
    /// Sets margins from each edge of the parent: left and bottom go into offsetMin, while right
    /// and top are negated into offsetMax. For example, (30, 0, 20, 0) gives offsetMin (30, 0) and
    /// offsetMax (-20, 0).
    /// </summary>
    public void SetRect(RectTransform trs, float left, float top, float right, float bottom)
    {
        trs.offsetMin = new Vector2(left, bottom);
        trs.offsetMax = new Vector2(-right, -top);
    }
}
