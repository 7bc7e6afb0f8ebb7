/*
 * Runs the main menu scene: an optional intro video and splash, then a looping background video,
 * and it turns every menu choice (continue, new game, scenario, campaign, load) into one loading
 * path. That path loads the "Main" scene additively and then runs a callback chain of terrain
 * heights, splats, details, trees, the A* scan and the master road, where each step starts the
 * next. Late callbacks don't touch the UI or start the final stage themselves; they set nextText
 * or SecondStep, and Update acts on them. UnloadMainMenuScene then preloads assets, handles mods,
 * restores the save and scenario, destroys the menu canvas and camera, and creates the Scenerio.
 * The static LoadingSave, LoadingGame and introPlayed fields carry state across reloads of the
 * menu scene.
 */
using Assets.Scripts;
using BeautifyEffect;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;

public class MainMenuUiLogic : MonoBehaviour
{
	/// <summary>
	/// Static so it survives the reload done by ExitToMenuAction, and Start loads it at once. While
	/// it is non-null, terrain and trees come from the save instead of being generated.
	/// UnloadMainMenuScene sets it back to null at the end.
	/// </summary>
	public static SaveData LoadingSave;

	public Canvas Canvas;
	public Camera Camera;

	public MenuWindow Menu;

	public Text LoadingState;

	public VideoPlayer vPlayer;
	public VideoClip WelsaliaSoftwareIntro;
	public VideoClip IntroBackground;
    public Image BackgroundImage;

    public GameObject Splash;

    private AsyncOperation _loadingOperation;

    public GameObject LoadingInfo;
    public AudioSource welsaliaAudioSource;
    /// <summary>
    /// Loading-text key suffix set by generation callbacks; Update applies it on the next frame and
    /// clears it.
    /// </summary>
    private string nextText;
	/// <summary>
	/// Set by RoadCreated; Update clears it and starts UnloadMainMenuScene a single time.
	/// </summary>
	private bool SecondStep;
	/// <summary>
	/// True when a scenario's embedded save is loaded, so UnloadMainMenuScene keeps that scenario
	/// instead of reading one from the save.
	/// </summary>
	private bool loadScenerioGame;
    /// <summary>
    /// True for a fresh free game, which asks for the default camera position once loading ends.
    /// </summary>
    private bool resetCamera;


    public static MainMenuUiLogic Instance;
    /// <summary>
    /// Static, so the intro and splash play only on the first visit; later visits go straight to
    /// the background video.
    /// </summary>
    private static bool introPlayed = false;
    private Coroutine showSplashCo;
    private Coroutine playBackgroundCo;



    /// <summary>
    /// Set to false by WelsaliaEndReached, so intros are skipped on later menu loads.
    /// </summary>
    public static bool showIntros = true;

    private void Awake()
    {
        Splash.gameObject.SetActive(false);
        Instance = this;
        // Stops the player loop while the window is unfocused.
        Application.runInBackground = false;
        GameManager.InitializeManagers();
        // Kept disabled while in the menu; SceneLoaded enables it once "Main" has loaded.
        if (SeasonsManager.Instance!=null)
            SeasonsManager.Instance.enabled = false;
        if (LoadingInfo != null)
            LoadingInfo.SetActive(false);

        // FindObjectsOfTypeAll also returns inactive buttons, so hidden menu pages get hover and
        // click sounds too.
        UnityEngine.Object[] buttonObjects = UnityEngine.Object.FindObjectsOfTypeAll(typeof( UnityEngine.UI.Button ));
        for (int i = 0; i < buttonObjects.Length; i++)
        {
            UnityEngine.UI.Button button = buttonObjects[i] as UnityEngine.UI.Button;

            EventTrigger.Entry entry = new EventTrigger.Entry();
            entry.eventID = EventTriggerType.PointerEnter;
            entry.callback.AddListener((data) => { AudioManager.Instance.Play("ButtonHover"); });

            EventTrigger.Entry entry2 = new EventTrigger.Entry();
            entry2.eventID = EventTriggerType.PointerClick;
            entry2.callback.AddListener((data) => { AudioManager.Instance.Play("ButtonClick"); });

            EventTrigger trigger = button.gameObject.AddComponent<EventTrigger>();
            trigger.triggers.Add(entry);
            trigger.triggers.Add(entry2);
        }


        SteamHelper.RestartSteamIfNeccessary();
    }

	private void Start()
	{
        // The still image shows only when intros are skipped; otherwise PlayBackground hides it
        // once the looping video is ready.
        BackgroundImage.gameObject.SetActive(!showIntros);
        if (Menu == null)
            Menu = MenuWindow.Instance;

        if (Menu != null)
            Menu.SetAsMain();

        // A save handed over through ExitToMenuAction starts loading right away, while the intro
        // logic below still runs.
        if (LoadingSave != null)
        {
            LoadGame(LoadingSave);
        }
        if (showIntros)
        {
            if (!introPlayed)
            {
                // The canvas stays hidden during the intro and is re-enabled by the splash or
                // background steps, or when the player disappears.
                Canvas.enabled = false;
                StartCoroutine(PlayWelsalia(1f));
            }
            else
            {
                // WelsaliaEndReached ignores its argument; vPlayer is passed only to match the
                // signature.
                WelsaliaEndReached(vPlayer);
            }
        }
        else
        {
            WelsaliaEndReached(vPlayer);
        }
        

        // Started early so that UnloadMainMenuScene can later wait on AreAssetBundlesPreloaded.
        if (!GameManager.AreAssetBundlesPreloaded)
            GameManager.PreloadAssetBundles();
    }

    /// <summary>
    /// Waits `time` real seconds, unaffected by timeScale, then prepares the intro clip and plays
    /// it with its audio routed through welsaliaAudioSource. vPlayer is checked after each wait
    /// because the component may be destroyed meanwhile. Both the end of the clip and any playback
    /// error lead to WelsaliaEndReached.
    /// </summary>
    private IEnumerator PlayWelsalia(float time)
    {
        if (vPlayer == null)
            yield break;
        vPlayer.isLooping = false;
        yield return new WaitForSecondsRealtime(time);
        if (vPlayer == null)
        {
			Canvas.enabled = true;
			yield break;
        }
        vPlayer.errorReceived += VPlayer_errorReceived;
        vPlayer.clip = WelsaliaSoftwareIntro;
        vPlayer.EnableAudioTrack(0, true);
        vPlayer.Prepare();
        yield return new WaitUntil(() => vPlayer == null || vPlayer.isPrepared);
        if (vPlayer == null)
        {
            Canvas.enabled = true;
            yield break;
        }
        vPlayer.loopPointReached += WelsaliaEndReached;
        vPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
        vPlayer.EnableAudioTrack(0, true);
        vPlayer.SetTargetAudioSource(0, welsaliaAudioSource);
        vPlayer.Play();
        // The intro audio follows the master volume instead of the SFX or music channels.
        welsaliaAudioSource.volume = AudioManager.Instance.MasterVolume;
        welsaliaAudioSource.Play();
    }
	
	/// <summary>
	/// An error during the intro is treated as the end of the intro, so the menu still continues to
	/// the splash and background.
	/// </summary>
	private void VPlayer_errorReceived(VideoPlayer source, string message)
	{
		WelsaliaEndReached(null);
	}
	
	/// <summary>
	/// An error in the background video stops PlayBackground and shows the menu without video; the
	/// handler removes itself, so it acts only once.
	/// </summary>
	private void VPlayer_errorReceived2(VideoPlayer source, string message)
	{
		if (playBackgroundCo != null)
			StopCoroutine(playBackgroundCo);
		playBackgroundCo = null;
        vPlayer.errorReceived -= VPlayer_errorReceived2;
        Canvas.enabled = true;
	}

    /// <summary>
    /// Clearing showIntros makes the delay in PlayBackground zero.
    /// </summary>
    private void WelsaliaEndReached(VideoPlayer vPlayer)
    {
        showIntros = false;
        showSplashCo = StartCoroutine(ShowSplash());
    }
    
    /// <summary>
    /// The splash appears only on the first visit and only when the system language is Polish:
    /// after five frames it shows for 3 real seconds, then the canvas is hidden again until the
    /// background video is ready. Update can cancel this coroutine through showSplashCo.
    /// </summary>
    private IEnumerator ShowSplash()
    {
        if (!introPlayed && Application.systemLanguage == SystemLanguage.Polish)
        {
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            Canvas.enabled = true;
            Splash.gameObject.SetActive(true);
            yield return new WaitForSecondsRealtime(3f);
            Canvas.enabled = false;
        }
        Splash.gameObject.SetActive(false);
        showSplashCo = null;
        playBackgroundCo = StartCoroutine(PlayBackground(1f));
    }
    
    private IEnumerator PlayBackground(float time = 1f)
    {
        // Set first, so it also holds when vPlayer is missing and the method returns early.
        introPlayed = true;
        if (vPlayer == null)
            yield break;
        // Both intro handlers are detached so that a late end or error from the intro clip can't
        // restart the splash chain.
        vPlayer.loopPointReached -= WelsaliaEndReached;
        vPlayer.errorReceived -= VPlayer_errorReceived;
        vPlayer.errorReceived += VPlayer_errorReceived2;
        yield return new WaitForSecondsRealtime(showIntros ? time : 0f);

        // Music starts here, one frame before the intro audio is stopped.
        AudioManager.Instance.StartFirstTrack();

        yield return new WaitForEndOfFrame();
        if (welsaliaAudioSource.isPlaying)
            welsaliaAudioSource.Stop();
        if (vPlayer != null)
        {
            vPlayer.isLooping = true;
            vPlayer.clip = IntroBackground;
            vPlayer.Prepare();
            yield return new WaitUntil(() => vPlayer != null && vPlayer.isPrepared);
            // The still image is hidden only once the looping clip is prepared.
            BackgroundImage.gameObject.SetActive(false);
            vPlayer.Play();
            Canvas.enabled = true;
        }
        yield return new WaitForEndOfFrame();
    }

	/// <summary>
	/// Picks the save with the largest SaveTime from the menu's loaded list; an empty list gives
	/// null, and a new free game starts instead.
	/// </summary>
	public void ContinueGame()
	{
		List<SaveData> datas = Menu.loadedSaveData;
		SaveData data = datas.OrderByDescending(item => item.SaveTime).FirstOrDefault();
		if (data != null)
		{
			LoadGame(data);
		}
		else
		{
			LoadNewGame();
		}
	}

	private void SetText(string key)
	{
		// The term key gets a "LOADING." prefix, for example "PreloadResources" becomes
		// "LOADING.PreloadResources".
		LoadingState.text = I2.Loc.LocalizationManager.GetTermTranslation("LOADING." + key);
    }

    private IEnumerator SetTextCoroutine(string key)
    {
        // Waits one frame before changing the text.
        yield return null;
        LoadingState.text = I2.Loc.LocalizationManager.GetTermTranslation("LOADING." + key);
    }

    public void LoadNewGame() { LoadNewGameInner(); }
	public void LoadNewGame(string name, int seed, int difficultyLevel, int cash) { LoadNewGameInner(name: name, seed: seed, difficultyLevel: difficultyLevel, cash: cash); }
	/// <summary>
	/// The static LoadingGame flag makes repeated clicks during a load do nothing. clearScenerio is
	/// true for fresh games and false from LoadGame; a non-null name also applies the free-mode
	/// settings.
	/// </summary>
	private void LoadNewGameInner(bool clearScenerio = true, string name = null, int seed = 0, int difficultyLevel = 0, int cash = 0)
	{
		if (LoadingGame)
			return;
        StartCoroutine(LoadNewGameInnerCo(clearScenerio, name, seed, difficultyLevel, cash));
    }

    public static bool LoadingGame = false;
    float m_fSFXVolume = 1.0f;

    /// <summary>
    /// Hides the menu, swaps the video for the still image, mutes SFX and starts loading "Main"
    /// additively. The work is spread over frames with yield return null.
    /// </summary>
    private IEnumerator LoadNewGameInnerCo(bool clearScenerio = true, string name = null, int seed = 0, int difficultyLevel = 0, int cash = 0)
	{
        LoadingGame = true;
        if (!Canvas.isActiveAndEnabled)
        {
            Canvas.enabled = true;
        }
        yield return null;
		Menu.Hide();
		yield return null;
        
        BackgroundImage.gameObject.SetActive(true);
        if (vPlayer != null)
        {
            vPlayer.Stop();
            // Destroys only the VideoPlayer component; later vPlayer checks then treat it as null.
            Destroy(vPlayer);
        }

        yield return null;
        AudioManager.Instance.IsMutedSFX = true;
        // Remembered so UnloadMainMenuScene can restore it at the end of loading.
        m_fSFXVolume = AudioManager.Instance.SFXVolume;

        LoadingInfo.SetActive(true);
        StartCoroutine(SetTextCoroutine("PreloadingAssets"));
        yield return null;
        // Subscribed before LoadSceneAsync so the load event can't be missed.
        SceneManager.sceneLoaded += SceneLoaded;
		_loadingOperation = SceneManager.LoadSceneAsync("Main", LoadSceneMode.Additive);
		_loadingOperation.allowSceneActivation = true;
        if (clearScenerio)
		{
			_loadingScenerio = null;
			GameManager.IsFreeGameMode = true;
            resetCamera = true;
        }
		if (name != null)
		{
			StartCoroutine(FreeModeConfiguration(name, seed, difficultyLevel, cash));
		}
	}

	/// <summary>
	/// The seed is set at once, before SceneLoadedCoroutine generates terrain; the other values
	/// wait until LogisticManager and the Wallet exist in the loaded scene.
	/// </summary>
	private IEnumerator FreeModeConfiguration(string name = null, int seed = 0, int difficultyLevel = 0, int cash = 0)
	{
		TerrainGenerator.TerrainSeed = seed;
		yield return new WaitUntil(() => LogisticManager.Instance != null);
		LogisticManager.Instance.FarmName = name;
		LogisticManager.Instance.DifficultyLevel = difficultyLevel;
		LogisticManager.Instance.CashOnStart = cash;
		yield return new WaitUntil(() => GameManager.Wallet != null);
		GameManager.Wallet.Cash = cash;
	}

	private Scenerio _loadingScenerio;
	private TerrainGrid _grid;
    /// <summary>
    /// Deserializes the scenario's embedded save bytes with the SavesManager formatter and loads
    /// them like a normal save. resetCamera stays false, so the camera position comes from that
    /// save.
    /// </summary>
    public void LoadScenerioGame(Scenerio scenerio)
	{
        resetCamera = false;
        _loadingScenerio = scenerio;
		TextAsset ta = scenerio.SaveData;
		GameManager.IsFreeGameMode = false;
		loadScenerioGame = true;
		_loadingScenerio.ShowCampaignModal = true;
		using (Stream s = new MemoryStream(ta.bytes))
		{
			LoadGame((SaveData)SavesManager.GetFormatter().Deserialize(s));
		}
	}

	public void LoadCampaing()
	{
        resetCamera = false;
        // Loads the campaign scenario asset from Resources and goes through the scenario path.
        _loadingScenerio = Resources.Load<Scenerio>("Scenerios/Campaign/CampaignNew");
		LoadScenerioGame(_loadingScenerio);
	}

	public void LoadGame(SaveData data)
	{
		// Expanded with GetFullSave and stored in the static field, which the generation steps and
		// UnloadMainMenuScene read.
		LoadingSave = SavesManager.GetFullSave(data);
		LoadNewGameInner(false);
	}

    public void SceneLoaded(Scene s, LoadSceneMode mode)
    {
        // Unsubscribes straight away, so this handler runs for a single scene load.
        SceneManager.sceneLoaded -= SceneLoaded;
        Camera.GetComponent<AudioListener>().enabled = false;
        SeasonsManager.Instance.enabled = true;
        StartCoroutine(SceneLoadedCoroutine());
    }

    private IEnumerator SceneLoadedCoroutine()
    {
        // Marks any DevelopementHelper to skip, then initialises the terrain grid before the frame
        // waits.
        DevelopementHelper dev = FindObjectOfType<DevelopementHelper>();
        if (dev != null)
            dev.Skip = true;
        _grid = FindObjectOfType<TerrainGrid>();
        _grid.InitTerrain(3);

        yield return new WaitForEndOfFrame();
        ForestRenderer.Instance.Initiate();
        yield return new WaitForEndOfFrame();
        yield return new WaitWhile(() => SeasonsManager.Instance.Tenkoku == null);
        // Tenkoku stays inactive during loading and is re-enabled in UnloadMainMenuScene.
        SeasonsManager.Instance.Tenkoku.gameObject.SetActive(false);

        SetText("GeneratingHeightmap");
        if (LoadingSave != null)
        {
            // With a save, the terrain model is loaded first, and GenerateHeights gets false for
            // its second argument; a new game passes true.
            yield return _grid.LoadModel(LoadingSave.Terrain);
        }
        _grid.GenerateHeights(HeightGenrated, LoadingSave == null);
    }

    private void Update()
	{
		if (!string.IsNullOrEmpty(nextText))
		{
			SetText(nextText);
			nextText = null;
		}
		if (SecondStep)
		{
			SecondStep = false;
			StartCoroutine(UnloadMainMenuScene());
		}
        // A click, Escape or Space skips the intro: the video jumps to its end, the intro audio
        // stops, and a pending splash is cancelled in favour of the background video.
        if (Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Space))
        {
            if (vPlayer != null && vPlayer.clip != IntroBackground && vPlayer.clip != null && vPlayer.isPlaying)
            {
                // Seeks to the last frame instead of stopping, for example to frame 299 of a
                // 300-frame clip.
                vPlayer.frame = (long)vPlayer.clip.frameCount - 1;
            }
            if (welsaliaAudioSource != null && welsaliaAudioSource.isPlaying)
            {
                welsaliaAudioSource.Stop();
            }
            if (showSplashCo != null)
            {
                StopCoroutine(showSplashCo);
                showSplashCo = null;
                Canvas.enabled = true;
                Splash.gameObject.SetActive(false);
                StartCoroutine(PlayBackground());
            }
        }
    }
	
	private void HeightGenrated()
	{
		nextText = "SplatsGenerating";
		// Each generation step hands its completion callback to the next one.
		_grid.GenerateSplats(SplatsGenerated);
	}

	private void SplatsGenerated()
	{
		_grid.GenerateDetails(DetailsGenerated);
	}

	private void DetailsGenerated()
	{
		nextText = "TreesGenerating";
		// With a save, trees are loaded from the saved terrain and the chain continues at once;
		// otherwise they are generated with a callback.
		if (LoadingSave != null)
		{
            SeasonsManager.Instance.LoadModel(LoadingSave.Terrain.Trees);
			TreesGenerated();
		}
		else
		{
            _grid.GenerateTrees(TreesGenerated);
		}
	}

	private void TreesGenerated()
	{
		// Subscribed before the scan is started; the scan runs through UnityDispatcher.
		AstarPath.OnGraphPostScan += AstarScaned;
        UnityDispatcher.Invoke(() =>
        {
            _grid.ScanAstar();
        });
    }

	private void AstarScaned(Pathfinding.NavGraph path)
	{
		// Detached at once, so later graph scans don't rerun road creation.
		AstarPath.OnGraphPostScan -= AstarScaned;
		
		// Reset before the road step, for either a saved or a new terrain.
		SavesManager.MasterRoadCreated = false;
		if (LoadingSave != null)
		{
            UnityDispatcher.Invoke(() =>
            {
                UnitySingleton<RoadsManager>.Instance.ChangeTerrainOfMasterRoad(RoadCreated);
            });
		}
		else
		{
            UnityDispatcher.Invoke(() =>
            {
                _grid.CreateMasterRoad(RoadCreated);
            });
        }
	}

	private void RoadCreated()
	{
		// Only sets the flag; Update starts UnloadMainMenuScene on its next frame.
		SecondStep = true;
		SavesManager.InitializedScene = true;
        LogisticManager.Instance.WaitAfterMasterRoad();
	}

	private IEnumerator UnloadMainMenuScene()
	{
		yield return new WaitForEndOfFrame();
		bool bIsFreeGame = true;
		// A save counts as a free game when its scenario is missing, has an empty name, or is
		// named "FreeGame".
		if(_loadingScenerio != null)
		{
			bIsFreeGame = false;
		} else if ( LoadingSave != null && LoadingSave.Scenerio != null && LoadingSave.Scenerio.Name != String.Empty && LoadingSave.Scenerio.Name != "FreeGame" )
		{
			bIsFreeGame = false;
		}

        // Assets are preloaded again for a free game, or when the mode differs from the last load;
        // for example scenario after scenario gives false. On the first load this is always turned
        // off.
        bool preload = (bIsFreeGame || bIsFreeGame != ModsManager.bIsFreeGame) ;
        if (ModsManager.bIsFirstTime)
        {
            ModsManager.bIsFirstTime = false;
            preload = false;
        }

        if (preload )
		{
			yield return new WaitForEndOfFrame();
			// Waits until mod loading is done before clearing and reloading the asset bundles.
			yield return new WaitUntil(() => !SteamHelper.bWaitingForLoadingMods);

			GameManager.ClearAllAssets();
			GameManager.AreAssetBundlesPreloaded = false;
			GameManager.PreloadAssetBundles();

			MarketManager.Instance.AddResourcesVoid();
        }

        yield return new WaitForEndOfFrame();
        yield return new WaitUntil(() => GameManager.AreAssetBundlesPreloaded);

        SetText("PreloadResources");
        yield return new WaitForEndOfFrame();
        GameManager.PreloadResources();
        yield return new WaitForEndOfFrame();

        SetText("PreloadBuildings");
        yield return new WaitForEndOfFrame();
        GameManager.PreloadBuildings();
        yield return new WaitForEndOfFrame();

        SetText("PreloadMachines");
        yield return new WaitForEndOfFrame();
        GameManager.PreloadMachines();
        yield return new WaitForEndOfFrame();

        SetText("PreloadAnimals");
        yield return new WaitForEndOfFrame();
        GameManager.PreloadAnimals();
        yield return new WaitForEndOfFrame();

        // Modding stuff
        ModsManager.bIsFreeGame = bIsFreeGame;
        if (bIsFreeGame)
        {
            UnitySingleton<ModsManager>.Instance.Init();
            yield return new WaitForEndOfFrame();
            yield return new WaitUntil(() => !SteamHelper.bWaitingForLoadingMods);

            yield return new WaitForEndOfFrame();
            UnitySingleton<ModsManager>.Instance.LoadModsToAssetsBundles();
            yield return new WaitUntil(() => !ModsManager.bModsLoading);
        }        
        
        // Stored so the next load can compare its mode against this one.
        ModsManager.bIsFreeGame = bIsFreeGame;

        yield return new WaitForEndOfFrame();
        GameManager.UnloadAssetBundles();
        yield return new WaitForEndOfFrame();
        if (preload && ActionsMenu.Instance != null)
            ActionsMenu.Instance.Refresh();

        if (LoadingSave != null)
		{
			SetText("LoadingSave");
			yield return new WaitForEndOfFrame();
			yield return SavesManager.LoadObjectsMB(LoadingSave);
			if (!loadScenerioGame)
			{
				// Assigns the scenario read from the save and yields it, which Unity treats as
				// waiting one frame.
				yield return _loadingScenerio = SavesManager.LoadScenerio(LoadingSave);
				if (_loadingScenerio != null)
					_loadingScenerio.ShowTutorial = false;
			}
			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();
		}

		SetText("LoadingCamera");
		
		// Re-enables Tenkoku, which was hidden during SceneLoadedCoroutine.
		SeasonsManager.Instance.Tenkoku.gameObject.SetActive(true);
		CameraController camControler = FindObjectOfType<CameraController>();
		if (camControler != null)
		{
			Beautify b = camControler.GetComponent<Beautify>();
			if (b != null)
			{
				b.enabled = true;
			}
		}
		yield return new WaitForEndOfFrame();
		if (LoadingSave != null)
		{
			camControler.LoadModel(LoadingSave.Camera);
		}
		yield return new WaitForEndOfFrame();
		// The menu's own canvas and camera are removed once the game scene is ready.
		Destroy(Canvas.gameObject);
		Destroy(Camera.gameObject);

		// An explicit scenario (campaign, bundled, or read from the save) comes first; the next
		// branch looks up a named scenario in GameManager.Scenerios; otherwise the FreeGame
		// scenario is used, without a tutorial when loading a save.
		if (_loadingScenerio != null)
		{
			Scenerio scenerio = Instantiate(_loadingScenerio);
			scenerio.LoadModel(LoadingSave);
			scenerio.StartManualy = true;
			GameManager.IsFreeGameMode = false;
			_loadingScenerio = null;
		}
		else if(LoadingSave != null && LoadingSave.Scenerio != null && LoadingSave.Scenerio.Name != String.Empty && LoadingSave.Scenerio.Name != "FreeGame")
		{
			Scenerio scenerio = Instantiate(GameManager.Scenerios.FirstOrDefault(item => item.Name == LoadingSave.Scenerio.Name));
			scenerio.LoadModel(LoadingSave);
			scenerio.StartManualy = true;
			GameManager.IsFreeGameMode = false;
			_loadingScenerio = null;
		}
		else
		{
			Scenerio scenerio = Instantiate(Resources.Load<Scenerio>("Scenerios/FreeGame/FreeGame"));
			scenerio.StartManualy = true;
			if (LoadingSave != null)
			{
				scenerio.ShowTutorial = false;
			}
		}

		if (resetCamera)
		{
			Camera.main.GetComponent<CameraController>().DefaultCameraPosition();
		}
        if (UnitySingleton<RoadsManager>.Instance.bridgeContainer != null)
            UnitySingleton<RoadsManager>.Instance.bridgeContainer.FinalizeBridge();

        // The statics are reset so the next menu visit starts clean, and SFX is unmuted at the
        // remembered volume.
        LoadingSave = null;
        LoadingGame = false;

        AudioManager.Instance.SFXVolume = m_fSFXVolume;
        AudioManager.Instance.IsMutedSFX = false;
    }

    public void Quit()
	{
		Application.Quit();
	}

	public static void ExitToMenuAction()
	{
		// The cast to SaveData picks the overload that takes a save.
		ExitToMenuAction((SaveData)null);
	}

	/// <summary>
	/// Resets a zero timeScale. From inside a game, it shows an overlay and reloads MainMenuScene a
	/// frame later, and Start then picks up any save kept in LoadingSave. With no game UI, it loads
	/// the menu scene, or loads the save in the existing menu.
	/// </summary>
	public static void ExitToMenuAction(SaveData data = null)
	{
		if(data != null)
			LoadingSave = data;

		if(Time.timeScale == 0)
		{
			Time.timeScale = 1;
		}

		if (GameManager.UIModelView != null)
		{
			GameObject prefab = Instantiate(Resources.Load<GameObject>("HUD/BackToMenuOverlay"), GameManager.UIModelView.Canvas.transform);
			UnityDispatcher.Instance.StartCoroutine(ChangeSceneCO("MainMenuScene"));
        }
        else
		{
			MainMenuUiLogic mm = MainMenuUiLogic.Instance;

			if (mm == null)
				SceneManager.LoadScene("MainMenuScene");
			else
			{
				if (data != null)
					mm.LoadGame(data);
			}
		}
    }

    public static IEnumerator ChangeSceneCO(string sceneName)
    {
        // Waits one frame before the scene switch.
        yield return null;
        SceneManager.LoadScene(sceneName);
        yield break;
    }
}
