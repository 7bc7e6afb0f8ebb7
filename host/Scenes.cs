// The two scenes the game loads, as the Unity editor would have saved them: the objects, their components and
// the inspector references the code reads (shared/analysis/startup.md, section 2).
using System.Collections.Generic;
using Assets.Scripts;
using Assets.Scripts.Contracts;
using Assets.Scripts.Models;
using Assets.Scripts.Tasks;
using Tenkoku.Core;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using static FarmHost.Build;

namespace FarmHost
{
    /// <summary>
    /// Builds each scene in code, object by object, then calls Finish so that the game scripts'
    /// remaining UI references point to named children.
    /// </summary>
    internal static class Scenes
    {
        // Terrain cells: one heightmap sample per metre, as TerrainGenerator reads them.
        const int CellSize = 512;
        /// <summary>
        /// Resolution of the alpha and detail maps: 256 samples over a 512 m cell, so one sample
        /// per 2 m.
        /// </summary>
        const int MapResolution = 256;
        /// <summary>
        /// Splat layers in index order, 0 to 10; each one gets a 1x1 texture carrying its name.
        /// </summary>
        static readonly string[] Splats = { "Grass", "Grass 2", "GrassFlowers", "Mud", "FieldCracks1", "FieldCultivated1",
            "FieldHorizontal1", "FieldVertical1", "Asphalt", "Paved", "Dirt" };

        /// <summary>
        /// Registers each builder under the scene name it answers: "MainMenuScene" and "Main".
        /// </summary>
        public static void Register()
        {
            UnityEngine.SceneManagement.SceneManager.RegisterBuilder("MainMenuScene", MainMenuScene);
            UnityEngine.SceneManagement.SceneManager.RegisterBuilder("Main", MainScene);
        }

        static void MainMenuScene()
        {
            // The menu camera also carries the video player and audio source that MainMenuUiLogic
            // reads; they are wired below from the same object.
            GameObject camera = Go("MenuCamera", null, typeof(Camera), typeof(AudioListener), typeof(VideoPlayer), typeof(AudioSource));
            GameObject canvas = Ui("MainMenuCanvas", null, typeof(Canvas), typeof(CanvasScaler));
            var logic = Add<MainMenuUiLogic>(canvas);
            logic.Canvas = canvas.GetComponent<Canvas>();
            logic.Camera = camera.GetComponent<Camera>();
            logic.vPlayer = camera.GetComponent<VideoPlayer>();
            logic.welsaliaAudioSource = camera.GetComponent<AudioSource>();
            logic.BackgroundImage = Ui<Image>("BackgroundImage", canvas.transform);
            logic.Menu = Menu(canvas.transform);
            logic.LoadingInfo = Ui("LoadingInfo", canvas.transform);
            // LoadingState is a child of the LoadingInfo object, so deactivating that object hides
            // the text too.
            logic.LoadingState = Ui<Text>("LoadingState", logic.LoadingInfo.transform);
            // Finish comes after the explicit wiring because it fills only references that are
            // still empty, so anything set above is left as is.
            Finish();
        }

        // The menu window: the main menu's and the in-game one (UiLogic.Menu).
        static MenuWindow Menu(Transform canvas)
        {
            // Shared by both scenes: the main menu and the in-game canvas each get their own copy.
            GameObject go = Ui("MenuWindow", canvas, typeof(Animator));
            var menu = Add<MenuWindow>(go);
            menu.LoadGamesList = List<LoadGamePrefab>("LoadGamesList", go.transform, "LoadGame");
            menu.SaveGamesList = List<SaveGamePrefab>("SaveGamesList", go.transform, "SaveGame");
            // The template item's SaveGamePrefab, found under the list. Its Delete button calls
            // "RenoveSave" on that item.
            var save = menu.SaveGamesList.GetComponentInChildren<SaveGamePrefab>();
            Click(Ui<Button>("Delete", save.transform), save, "RenoveSave");
            // The new save: a name and its button, beside the list (whose refresh removes the items it holds).
            var newSave = Add<SaveGamePrefab>(Ui("NewSave", menu.SaveGamesList.transform.parent));
            newSave.NameInput = Ui<InputField>("NameInput", newSave.transform);
            Click(Ui<Button>("Save", newSave.transform), newSave, "SaveGameAsNew");
            menu.SceneriosList = List<LoadScenerioPrefab>("SceneriosList", go.transform, "LoadScenerio");
            // SettingsToggles is nested as Settings/Tabs/SettingsToggles under the window.
            menu.SettingsToggles = Ui("SettingsToggles", Ui("Tabs", Ui("Settings", go.transform).transform).transform);
            // Each dropdown gets its options in the order given, so a value of 0 selects the first
            // string; Control has already made the template the options use.
            menu.Language = Options("Language", go.transform, "English", "Polski", "Français", "Deutsch", "Español", "Русский",
                "Türkçe", "Português", "Italiano", "中文", "Українська", "한국어");
            menu.AutoSave = Options("AutoSave", go.transform, "Off", "5 min", "15 min", "30 min", "60 min");
            menu.TemperatureScale = Options("TemperatureScale", go.transform, "Celsius", "Fahrenheit");
            menu.Overall = Options("Overall", go.transform, "Low", "Medium", "High", "Ultra", "Custom");
            menu.VSync = Options("VSync", go.transform, "Off", "On");
            menu.ShadowsQuality = Options("ShadowsQuality", go.transform, "Off", "Hard", "Soft");
            menu.ShadowsResolution = Options("ShadowsResolution", go.transform, "Low", "Medium", "High", "Very high");
            menu.ShadowDistance = Options("ShadowDistance", go.transform, "0 m", "100 m", "200 m", "300 m");
            menu.TexturesQuality = Options("TexturesQuality", go.transform, "Half", "Full");
            menu.LOD = Options("LOD", go.transform, "Low", "Medium", "High");
            menu.AntiAliasing = Options("AntiAliasing", go.transform, "Off", "On");
            menu.WaterMode = Options("WaterMode", go.transform, "Low", "High");
            menu.WeatherMode = Options("WeatherMode", go.transform, "Low", "High");
            menu.FX = Options("FX", go.transform, "Off", "On");
            // Apply calls ApplyVideo; no listener is added here to the dropdowns themselves.
            Click(Ui<Button>("Apply", go.transform), menu, "ApplyVideo");
            // The gameplay choices are applied as the video ones: a call on each change would store, while RestoreGameplay sets
            // the controls one by one, the scene's values of the controls that it has not set yet.
            Click(Ui<Button>("ApplyGameplay", go.transform), menu, "RefreshGameplay");
            // Marking the field keeps Finish from making an EscInfo child for it.
            Unset(menu, "EscInfo"); // EscInfoShow finds the "CanvasEsc" canvas
            menu.NewGame = Ui<Button>("NewGame", go.transform);
            menu.NewCampaign = Ui<Button>("NewCampaign", go.transform);
            menu.Continue = Ui<Button>("Continue", go.transform);
            menu.Continue.gameObject.SetActive(false);
            menu.BackToGame = Ui<Button>("BackToGame", go.transform);
            menu.ExitToMenu = Ui<Button>("ExitToMenu", go.transform);
            menu.LoadGame = Ui<Toggle>("LoadGame", go.transform);
            menu.Scenerios = Ui<Toggle>("Scenerios", go.transform);
            // Each button's persistent call names a MenuWindow method on the same window;
            // BackToGame calls Hide.
            Click(menu.NewGame, menu, "NewGameAction");
            Click(menu.NewCampaign, menu, "NewCampaing");
            Click(menu.Continue, menu, "ContinueGameAction");
            Click(menu.BackToGame, menu, "Hide");
            Click(menu.ExitToMenu, menu, "ExitToMenuAction");
            Click(Ui<Button>("Quit", go.transform), menu, "ExitQuestionWindow");
            Click(Ui<Button>("Controls", go.transform), menu, "ControlWindow");
            // The two tab toggles refresh their list whenever their value changes, on as well as
            // off.
            menu.LoadGame.onValueChanged.AddPersistentListener(menu, "RefreshSavegames");
            menu.Scenerios.onValueChanged.AddPersistentListener(menu, "RefreshScenerios");
            return menu;
        }

        // A scroll list with its item template, whose button calls the item's method.
        static GameObject List<T>(string name, Transform parent, string click) where T : Component
        {
            // Each list is a "<name>" object inside "<name>Scroll", for example "LoadGamesList"
            // inside "LoadGamesListScroll". It holds one "Item" template whose button calls the
            // named method on the item's script.
            GameObject list = Ui(name, Ui(name + "Scroll", parent).transform);
            GameObject item = Ui("Item", list.transform, typeof(Button));
            // Add<T> returns the new script on the item, which becomes the button's call target.
            Click(item.GetComponent<Button>(), Add<T>(item), click);
            return list;
        }

        static Dropdown Options(string name, Transform parent, params string[] options)
        {
            var dropdown = Ui<Dropdown>(name, parent);
            dropdown.AddOptions(new List<string>(options));
            return dropdown;
        }

        static void MainScene()
        {
            // An empty root object; nothing here keeps a reference to it.
            Go("UserObjectesRoot", null);

            GameObject camera = Go("Main Camera", null, typeof(Camera), typeof(AudioListener), typeof(BoxCollider), typeof(CameraController));
            // The MainCamera tag is what Camera.main looks for.
            camera.tag = "MainCamera";
            // The zoom's range (the code divides by MaxHeight - MinHeight), about the camera's start, 35 degrees down at
            // 75 m (DefaultCameraPosition), which the least angle that the range gives at that height (MinAngle) keeps.
            var controller = camera.GetComponent<CameraController>();
            // The two limits are 230 m apart, so that divisor is never zero.
            controller.MinHeight = 20;
            controller.MaxHeight = 250;

            // The pathfinding object exists before the grid, which gets a reference to it just
            // below.
            var astar = Add<AstarPath>(Go("A*", null));
            TenkokuModule sky = Add<TenkokuModule>(Go("Tenkoku DynamicSky", null));

            GameObject world = Go("Terrain", null);
            // The terrain root sits 12 m down, while the water is a separate root placed at
            // WaterHeightAbsolute.
            world.transform.position = new Vector3(0, -12, 0);
            var grid = Add<TerrainGrid>(world);
            Add<DevelopementHelper>(world);
            grid.AstarPath = astar;
            grid.FaunaContainer = Go("Fauna", world.transform);
            grid.Water = Go("Water", null).transform;
            grid.Water.position = new Vector3(0, TerrainGenerator.WaterHeightAbsolute, 0);
            grid.Horizon = Go("Horizon", null).transform;
            // Nine cells in a 3 by 3 grid: i / 3 is x and i % 3 is z. So i = 5 gives the cell at x
            // 1, z 2, placed at 512 m, 1024 m, and the cells span 1536 m each way.
            for (int i = 0; i < 9; i++)
            {
                grid._terrains.Add(Terrain(world.transform, i / 3, i % 3));
            }
            // The first cell, at 0,0, is also the grid's single Terrain reference.
            grid.Terrain = grid._terrains[0];
            grid.TerrainMaterial = new Material(Shader.Find("Nature/Terrain/Custom"));

            GameObject userField = Go("UserField", world.transform);
            grid.UserField = Add<UserField>(userField);
            // The two prefabs are separate instances of the same resource, each with its own
            // material.
            grid.UserField.Prefab = Projector("UserfieldSelectorProjector", userField.transform);
            grid.UserField.StraightLinePrefab = Projector("UserfieldSelectorProjector", userField.transform);

            GameObject managers = Go("Managers", null);
            foreach (System.Type type in new[] { typeof(LogisticManager), typeof(TimeManager), typeof(SeasonsManager),
                typeof(ContractsManager), typeof(MarketManager), typeof(TrainingsManager), typeof(TaskManager), typeof(Wallet),
                typeof(ForestRenderer), typeof(PoolManager) })
            {
                // Each manager gets its own child object under Managers, named after its type; Add
                // records it for Finish.
                Add(Go(type.Name, managers.transform), type);
            }
            // The farm trainings, ids 1..55 as TrainingInfo.Benefit reads them; a next level of a factor follows the one before.
            int[] nextLevels = { 2, 3, 5, 6, 9, 10, 12, 13, 15, 16, 18, 19, 21, 22, 29, 33, 34, 44, 45 };
            var trainings = new TrainingInfo[55];
            for (int i = 0; i < trainings.Length; i++)
            {
                // A training listed in nextLevels takes the id before it as its parent; all others
                // have parent 0.
                int parent = System.Array.IndexOf(nextLevels, i + 1) >= 0 ? i : 0;
                // Level counts the chain. Id 2 has parent 1, which has none, so level 2, price
                // 20000 and 20 days; id 3 has parent 2, so level 3, 30000 and 30 days. The
                // parent's entry is always filled already, since its index is lower.
                int level = parent == 0 ? 1 : trainings[parent - 1].Parent == 0 ? 2 : 3;
                trainings[i] = new TrainingInfo { Id = i + 1, Parent = parent, Price = 10000f * level, TimeInDays = 10f * level };
            }
            // GetComponentInChildren searches the Managers object's children, where the loop put
            // each manager.
            managers.GetComponentInChildren<TrainingsManager>().Trainings = trainings;
            ForestRenderer forest = managers.GetComponentInChildren<ForestRenderer>();
            // The quad template is a child of the forest renderer and starts inactive.
            forest.QuadObject = Go("Quad", forest.transform, typeof(MeshFilter), typeof(MeshRenderer));
            forest.QuadObject.SetActive(false);

            // Effects and the HUD come before Finish so that their components are filled too.
            Effects(camera, grid.Water.gameObject, sky);
            Hud(controller);
            Finish();
        }

        // What the video settings switch (MenuWindow.RefreshQuality), gathered by the ComponentManager: the camera's
        // image effects, the water's reflection and the sky's weather effects (TenkokuSettings.SetLevel).
        static void Effects(GameObject camera, GameObject water, TenkokuModule sky)
        {
            // The weather settings sit on the sky's object and point back to its module; the three
            // particle systems are children of the sky.
            var weather = Add<TenkokuSettings>(sky.gameObject);
            weather.Module = sky;
            weather.FxRainFog = Go("FxRainFog", sky.transform, typeof(ParticleSystem)).GetComponent<ParticleSystem>();
            weather.FxRainSplash = Go("FxRainSplash", sky.transform, typeof(ParticleSystem)).GetComponent<ParticleSystem>();
            weather.FxFog = Go("FxFog", sky.transform, typeof(ParticleSystem)).GetComponent<ParticleSystem>();
            var manager = Add<ComponentManager>(Go("ComponentManager", null));
            manager.TenkokuSettings = weather;
            manager.AquasReflection = Add<AQUAS_Reflection>(water);
            manager.Beautify = Add<BeautifyEffect.Beautify>(camera);
            manager.AntiAliasing = Add<UnityStandardAssets.CinematicEffects.AntiAliasing>(camera);
        }

        static Projector Projector(string path, Transform parent)
        {
            // Each projector is a fresh instance of the resource under the parent and gets its own
            // new Multiply material, so changing one instance's material leaves the others alone.
            Projector projector = Object.Instantiate(Resources.Load<Projector>(path), parent);
            projector.material = new Material(Shader.Find("Projector/Multiply"));
            return projector;
        }

        static RawImage Layer(string name, Transform parent)
        {
            var layer = Ui<RawImage>(name, parent);
            // Each minimap layer gets its own 256 x 256 texture.
            layer.texture = new Texture2D(256, 256);
            return layer;
        }

        static Terrain Terrain(Transform parent, int x, int z)
        {
            var data = new TerrainData();
            // One more sample than the cell has metres: 513 samples span 512 intervals.
            data.heightmapResolution = CellSize + 1;
            data.alphamapResolution = MapResolution;
            data.detailResolution = MapResolution;
            data.size = new Vector3(CellSize, 40, CellSize);
            var splats = new SplatPrototype[Splats.Length];
            for (int i = 0; i < splats.Length; i++)
            {
                splats[i] = new SplatPrototype { texture = new Texture2D(1, 1) { name = Splats[i] } };
            }
            data.splatPrototypes = splats;
            // Eleven splat layers and three detail layers; the detail prototypes are left at their
            // defaults.
            data.detailPrototypes = new[] { new DetailPrototype(), new DetailPrototype(), new DetailPrototype() };

            GameObject go = Go("Terrain " + x + "," + z, parent, typeof(Terrain), typeof(TerrainCollider));
            // Each cell is named by its x and z, for example "Terrain 1,2", and is put on the
            // Terrain layer.
            go.layer = LayerMask.NameToLayer("Terrain");
            // 40 m high and 12 m down with their parent (MainScene): TerrainGenerator's water line, 0.3 of the height (WaterHeight),
            // is at 0 m, by -0.3 m (WaterHeightAbsolute); the top at 28 m, within the -30..30 m that ForestRenderer's bounds hold.
            go.transform.localPosition = new Vector3(x * CellSize, 0, z * CellSize);
            var terrain = go.GetComponent<Terrain>();
            terrain.terrainData = data;
            return terrain;
        }

        static void Hud(CameraController camera)
        {
            // The in-game canvas; the menu window built on it is the same kind as the main menu's.
            GameObject canvas = Ui("Canvas", null, typeof(Canvas), typeof(CanvasScaler));
            MenuWindow menuWindow = Menu(canvas.transform);
            Ui<Text>("Info", Ui("CanvasEsc", null, typeof(Canvas), typeof(Animator)).transform); // the "saved" line
            var ui = Add<UiLogic>(canvas);
            ui.Menu = menuWindow;
            ui.Canvas = canvas.GetComponent<Canvas>();
            // The modal container and its CanvasGroup are on the same object.
            ui.Modals = Ui("Modals", canvas.transform, typeof(CanvasGroup)).transform;
            ui.ModalCanvasGroup = ui.Modals.GetComponent<CanvasGroup>();
            ui.AnimalsBuildingModalPrefab = Resources.Load<AnimalsBuildingModal>("HUD/AnimalsBuildingModal");
            ui.BlueProjector = Resources.Load<Projector>("SelectorProjector");
            // Each cursor field gets its own 32 x 32 texture named after the field.
            ui.cursorDemolish = new Texture2D(32, 32) { name = "cursorDemolish" };
            ui.cursorRenovation = new Texture2D(32, 32) { name = "cursorRenovation" };
            ui.cursorDefault = new Texture2D(32, 32) { name = "cursorDefault" };
            // The instance is parented without keeping its world placement, so it lays out inside
            // the canvas.
            Object.Instantiate(Resources.Load<TooltipsPanel>("HUD/TooltipsPanel")).transform.SetParent(canvas.transform, false);

            GameObject topBar = Ui("TopBar", canvas.transform, typeof(Animator));
            var bar = Add<TopBar>(topBar);
            bar.Animator = topBar.GetComponent<Animator>();
            bar.Money = Ui<Text>("Money", Ui("MoneyBox", Ui("MoneyPanel", topBar.transform).transform).transform);
            // MoneyChangeEffect holds a Text, an Animator and the MoneyEffect, which gets a
            // reference back to the bar.
            bar.MoneyChangeEffect = Ui("MoneyChangeEffect", topBar.transform, typeof(Text), typeof(Animator));
            // The effect's clip ends with the animation event that calls MoneyEffect.AfterAnimation (TopBar.MoneyEffect).
            Add<MoneyEffect>(bar.MoneyChangeEffect).topBar = bar;
            var effect = bar.MoneyChangeEffect.GetComponent<Animator>();
            effect.States = new[] { "MoneyChange" };
            effect.Events = new[] { new Animator.StateEvent { State = "MoneyChange", Function = "AfterAnimation" } };
            bar.TrainingsManagment = Ui("TrainingsManagment", topBar.transform);
            // The add button first in the row where WatchedResource.Create puts the watched resources (SetChooseResource clears the rest).
            bar.WatchedResourceAdd = Ui("WatchedResourceAdd", Ui("WatchedResources", topBar.transform).transform, typeof(Button));
            Click(bar.WatchedResourceAdd.GetComponent<Button>(), bar, "ChooseResource2");
            // The resource display's parts sit under its Wrap child.
            bar.DynamicWatchedResource = Ui<DynamicWatchedResource>("DynamicWatchedResource", topBar.transform);
            bar.DynamicWatchedResource.Wrap = Ui("Wrap", bar.DynamicWatchedResource.transform);
            bar.DynamicWatchedResource.Icon = Ui<Image>("Icon", bar.DynamicWatchedResource.Wrap.transform);
            bar.DynamicWatchedResource.Amount = Ui<Text>("Amount", bar.DynamicWatchedResource.Wrap.transform);
            // The pause and speed toggles: one group, the normal speed on.
            var speed = Add<ToggleGroup>(Ui("Speed", topBar.transform));
            bar.Resume = Ui<Toggle>("Resume", speed.transform);
            bar.Time1 = Ui<Toggle>("Time1", speed.transform);
            bar.Time2 = Ui<Toggle>("Time2", speed.transform);
            bar.Time3 = Ui<Toggle>("Time3", speed.transform);
            foreach (Toggle toggle in new[] { bar.Resume, bar.Time1, bar.Time2, bar.Time3 })
            {
                // One ToggleGroup covers all four toggles, so turning one on turns the others off.
                toggle.group = speed;
            }
            bar.Time1.isOn = true;
            // A TrainingItem under the training panel; Add records it, so Finish fills its empty
            // references.
            Ui("TrainingItem", bar.TrainingsManagment.transform, typeof(TrainingItem));

            GameObject actions = Ui("ActionsMenu", canvas.transform, typeof(Animator));
            var menu = Add<ActionsMenu>(actions);
            menu.UI = ui;
            menu.Animator = actions.GetComponent<Animator>();
            var groups = new[] { "animals", "garage", "people", "production", "warehouse", "misc" };
            // One BuildingGroup for each group name, in order. The hover sprite array matches its
            // length, with empty entries.
            menu.BuildingGroups = System.Array.ConvertAll(groups, g => new BuildingGroup { Type = g });
            menu.BuildingGroupsHover = new Sprite[groups.Length];
            menu.buldingsFilter = Ui("buldingsFilter", actions.transform).transform;
            // The filter template: a Toggle named Filter with an Icon image, under buldingsFilter.
            Ui<Image>("Icon", Ui("Filter", menu.buldingsFilter, typeof(Toggle)).transform);
            menu.BuildingsList = Ui("BuildingsList", actions.transform).transform;
            // The item template: what SetBuildingButton and the list fill in (icon, price, size) and the hover listener.
            GameObject item = Ui("Item", menu.BuildingsList, typeof(Button), typeof(HoverListener));
            Ui<Image>("Icon", item.transform);
            Ui<Text>("Price", item.transform);
            Ui<Text>("Size", item.transform);
            menu.BuildingDescriptionPanel = Add<BuildingDescriptionPanel>(Ui("BuildingDescriptionPanel", actions.transform));
            menu.RoadDescription = Add<RoadDescription>(Ui("RoadDescription", actions.transform));
            menu.road1 = Ui("road1", actions.transform, typeof(HoverListener), typeof(Button));
            menu.road2 = Ui("road2", actions.transform, typeof(HoverListener), typeof(Button));
            // These persistent calls pass a string argument: both buttons call Road, one with
            // "Paved" and one with "Dirt".
            menu.road1.GetComponent<Button>().onClick.AddPersistentListener(menu, "Road", "Paved");
            menu.road2.GetComponent<Button>().onClick.AddPersistentListener(menu, "Road", "Dirt");
            Click(Ui<Button>("MarketActionButton", actions.transform), menu, "ShowMarketModal");
            menu.MachinesMarketActionButton = Ui<Button>("MachinesMarketActionButton", actions.transform);
            Click(menu.MachinesMarketActionButton, menu, "ShowMachinesMarketModal");
            // ShowOwnersBuildingView gets the string "0" as its argument.
            Ui<Button>("OwnersBuildingActionButton", actions.transform).onClick.AddPersistentListener(menu, "ShowOwnersBuildingView", "0");
            Click(Ui<Button>("DemolishActionButton", actions.transform), menu, "Demolish");
            menu.RenovateButton = Ui("RenovateButton", actions.transform, typeof(Button));
            Click(menu.RenovateButton.GetComponent<Button>(), menu, "RenovateAction");

            GameObject mini = Ui("MiniMap", canvas.transform, typeof(Animator));
            var map = Add<MiniMap>(mini);
            map.BaseLayer = Layer("BaseLayer", mini.transform);
            map.BuildingsLayer = Layer("BuildingsLayer", mini.transform);
            map.FieldsLayer = Layer("FieldsLayer", mini.transform);
            map.RoadsLayer = Layer("RoadsLayer", mini.transform);
            // The minimap camera is its own root object and renders orthographically.
            map.ScreenCamera = Go("MiniMapCamera", null, typeof(Camera)).GetComponent<Camera>();
            map.ScreenCamera.orthographic = true;
            Click(Ui<Button>("ToggleMapButton", mini.transform), map, "ToggleMap");
            Click(Ui<Button>("PhotoModeButton", mini.transform), map, "EnablePhotoMode");

            var messages = Add<MessagesManager>(Ui("MessagesManager", canvas.transform));
            messages.ButtonOk = Ui<Button>("ButtonOk", messages.transform);
            Click(messages.ButtonOk, messages, "Ok");
            messages.ButtonBuild = Ui<Button>("ButtonBuild", messages.transform);
            Click(messages.ButtonBuild, messages, "Build");
            messages.ButtonShowOnMap = Ui<Button>("ButtonShowOnMap", messages.transform);
            Click(messages.ButtonShowOnMap, messages, "ShowOnMap");

            var console = Add<Assets.Scripts.Console>(Ui("Console", canvas.transform));
            // The console gets the main camera's controller, passed in from MainScene.
            console._camera = camera;
        }
    }
}
