// Jobs B and C (settings, time, camera, HUD, tutorials): started as the player starts them, checked on their result.
using System;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Buildings;
using Assets.Scripts.Loans;
using Assets.Scripts.Models;
using FarmHost;
using UnityEngine;
using Xunit;

namespace FarmManager.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsApplyAndComeBackOnTheNextStart()
        {
            Game.Start();
            MenuWindow menu = GameManager.UIModelView.Menu;
            menu.MainVolume.value = 0.45f;
            menu.MusicVolume.value = 0.8f;
            // The sliders reach the AudioManager at once, without Apply.
            menu.SFXVolume.value = 0f;
            Assert.Equal(0.45f, AudioManager.Instance.MasterVolume);
            Assert.Equal(0.8f, AudioManager.Instance.MusicVolume);
            Assert.Equal(0f, AudioManager.Instance.SFXVolume);

            // Custom quality: FX on, anti-aliasing, water and weather low (the presets set all four alike), borderless.
            menu.Overall.value = menu.Overall.options.Count - 1;
            menu.VSync.value = 1;
            // Index 2 gives a shadow distance of 200.
            menu.ShadowDistance.value = 2;
            menu.FX.value = 1;
            menu.AntiAliasing.value = 0;
            menu.WaterMode.value = 0;
            menu.WeatherMode.value = 0;
            menu.BorderlessFullscreen.isOn = true;
            SessionTests.Click(menu, "Apply");
            Assert.Equal(1, QualitySettings.vSyncCount);
            Assert.Equal(200f, QualitySettings.shadowDistance);
            // FX at 1 is on; the three choices at 0 are off.
            VideoEffectsAre(true, false, false, false);

            menu.TemperatureScale.value = 1;
            menu.EdgeScroll.isOn = false;
            menu.InvertY.isOn = true;
            // AutoSave option 1 gives an autosave time of 5.
            menu.AutoSave.value = 1;
            menu.EnableTutorial.isOn = false;
            SessionTests.Click(menu, "ApplyGameplay");
            // TemperatureScale 1 is not Celsius.
            Assert.False(GameManager.IsCelsius);
            Assert.False(Assets.Scripts.CameraController.MoveOnScreenEdges);
            Assert.True(InputExtension.AxisInvert);
            Assert.Equal(5, TimeManager.AutoSaveTime);

            // Then an overall choice, VSync off: MenuWindow stores its VSync after the choice's Save; the program's end writes it.
            menu.Overall.value = 2;
            menu.VSync.value = 0;
            SessionTests.Click(menu, "Apply");
            // Ends the program, so the stored VSync is written before the next start.
            Host.End();

            // true: this start finds the settings stored by the first.
            Game.Start(true);
            menu = GameManager.UIModelView.Menu;
            Assert.Equal(0.45f, AudioManager.Instance.MasterVolume);
            Assert.Equal(0.8f, AudioManager.Instance.MusicVolume);
            Assert.Equal(0f, AudioManager.Instance.SFXVolume);
            // The sliders must show the stored values as well, not only the AudioManager.
            Assert.Equal(new[] { 0.45f, 0.8f, 0f }, new[] { menu.MainVolume.value, menu.MusicVolume.value, menu.SFXVolume.value });
            Assert.Equal(2, menu.Overall.value);
            Assert.Equal(new[] { 1, 1, 1, 1 }, new[] { menu.FX.value, menu.AntiAliasing.value, menu.WaterMode.value, menu.WeatherMode.value });
            Assert.True(menu.BorderlessFullscreen.isOn);
            VideoEffectsAre(true, true, true, true);
            Assert.Equal(0, QualitySettings.vSyncCount);
            Assert.False(GameManager.IsCelsius);
            Assert.True(InputExtension.AxisInvert);
            Assert.Equal(5, TimeManager.AutoSaveTime);
            Assert.False(menu.EnableTutorial.isOn);

            // The controls view, from the pause menu: a row for each key, and its button closes it.
            Host.Key("Escape");
            Game.Frames(60);
            SessionTests.Click(menu, "Controls");
            Game.Frames(60);
            // The controls view is a SaveGameQuestionModal.
            Transform controls = Game.Find<SaveGameQuestionModal>().transform;
            Assert.Contains(controls.Find("Rows").GetComponentsInChildren<UnityEngine.UI.Text>(), t => t.text == "F5");
            // No row may be left with an empty text.
            Assert.All(controls.Find("Rows").GetComponentsInChildren<UnityEngine.UI.Text>(), t => Assert.NotEmpty(t.text));
            controls.Find("ButtonNo").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Game.Frames(5);
            Assert.Null(Game.Find<SaveGameQuestionModal>());
            SessionTests.Click(menu, "Quit");
            // Quit asks first; only its yes requests the quit.
            SessionTests.Click(Game.Find<MainMenuQuestionModal>(), "ButtonYes");
            Assert.True(Application.quitRequested);
        }

        // The Main scene's effects that the video choices switch, as MenuWindow.RefreshQuality finds them.
        static void VideoEffectsAre(bool fx, bool antiAliasing, bool water, bool weather)
        {
            ComponentManager effects = ComponentManager.Instance;
            Assert.Equal(fx, effects.Beautify.bloom);
            Assert.Equal(antiAliasing, effects.AntiAliasing.enabled);
            Assert.Equal(water, effects.AquasReflection.enabled);
            // Weather on means legacy clouds off and the fog object active; off is the reverse.
            Assert.Equal(!weather, effects.TenkokuSettings.Module.useLegacyClouds);
            Assert.Equal(weather, effects.TenkokuSettings.FxFog.gameObject.activeSelf);
        }

    }

    /// <summary>
    /// xUnit makes one instance for the class that uses it, before that class's first test, so all
    /// of its tests share this game.
    /// </summary>
    public class NewFreeGame
    {
        public NewFreeGame()
        {
            Game.Start();
        }
    }

    // One free game for the time and HUD jobs; each works on its own objects.
    public class TimeAndHudTests : IClassFixture<NewFreeGame>
    {
        // The month's end, reached in TimeManager.Update: the buildings' running costs, the staff's wages and the
        // loan's instalment are paid, the wind turbine's energy and the trees on the owned land are sold.
        [Fact]
        public void MonthEndSettlesCostsWagesLoanWindAndTrees()
        {
            // Found rather than built if an earlier test of the shared game built it.
            var house = Owned<OwnersBuilding>("OwnersHouse", new Vector3(700, 0, 740));
            var staffHouse = Owned<StaffBuilding>("StaffHouse", new Vector3(780, 0, 740));
            Assert.NotNull(Owned<WindTurbineBuilding>("WindTurbine", new Vector3(840, 0, 820)));
            house.Hire(StaffHeader.Randomize(), staffHouse);
            // Hiring takes time; up to 30 s is allowed for the staff to arrive.
            Assert.True(Game.RunUntil(() => staffHouse.Staff.Count > 0, 30f));
            Loan loan = GameManager.Wallet.AllAvailableLoans.First();
            GameManager.UIModelView.OnTakeLoan(loan);

            DateTime date = TimeManager.Instance.Date;
            // Moves to the month's last day: on the 12th of a 31-day month, "days 19" gives the
            // 31st. The month must not change yet.
            Game.Console("days " + (DateTime.DaysInMonth(date.Year, date.Month) - date.Day));
            Assert.Equal(date.Month, TimeManager.Instance.Date.Month);
            // The expected amounts and the history's length are taken before the month ends, so
            // only the new entries are checked.
            float monthly = LogisticManager.Instance.GetAllBuildings<Building>().Sum(b => b.GetMonthly);
            float wages = staffHouse.Staff.Sum(s => s.Wage);
            float grants = TimeManager.Instance.TreeBonus();
            int before = Wallet.Instance.GetHistory().Count;
            // Twenty times faster, so the month turns within 20 s; set back to 1 afterwards.
            Time.timeScale = 20f;
            Assert.True(Game.RunUntil(() => TimeManager.Instance.Date.Month != date.Month, 20f));
            Time.timeScale = 1f;

            var paid = Wallet.Instance.GetHistory().Skip(before).ToList();
            // Each payment is a negative entry, within 1 of the expected amount.
            Assert.Equal(-monthly, paid.Single(h => h.Name == "BuildingMonthlyCost").Amount, 1f);
            Assert.Equal(-wages, paid.Single(h => h.Name == "Wages").Amount, 1f);
            Assert.Equal(-loan.OneRate, paid.Single(h => h.Name == "WALLET.Pay.LoanInstallment").Amount, 1f);
            Assert.True(paid.Single(h => h.Name == "WindTurbineEnergy").Amount > 0f);
            // The tree grants may come as several entries; their sum is compared.
            Assert.Equal(grants, paid.Where(h => h.Name == "TreeGrants").Sum(h => h.Amount), 1f);
            Assert.True(grants > 0f);
        }

        // The farm's building of that name, built if it is not there yet (one owners house only): at the position or,
        // where this game's terrain refuses it there, at another point of the owned plot.
        internal static T Owned<T>(string name, Vector3 position) where T : Building
        {
            T built = LogisticManager.Instance.GetAllBuildings<T>().FirstOrDefault(b => b.Name == name) ?? (T)Farm.Build(name, position);
            // Up to 12 other points: four columns 50 apart from x 690 and three rows 70 apart from
            // z 700, so i = 5 tries (740, 0, 770). The result is null if all are refused.
            for (int i = 0; i < 12 && built == null; i++)
            {
                built = (T)Farm.Build(name, new Vector3(690 + i % 4 * 50, 0, 700 + i / 4 * 70));
            }
            return built;
        }

        [Fact]
        public void SpeedKeysAndPause()
        {
            Host.Key("3");
            // Key 3 gives a speed of 7, key 2 a speed of 4.
            Assert.Equal(7f, Time.timeScale);
            Host.Key("2");
            Assert.Equal(4f, Time.timeScale);
            Host.Key("Space");
            Assert.True(TimeManager.Instance.IsPaused);
            float paused = TimeManager.Instance.GameTime;
            Game.Frames(30);
            // While paused, the game time must not move over 30 frames.
            Assert.Equal(paused, TimeManager.Instance.GameTime);
            Host.Key("Space");
            Game.Frames(2);
            // Space again resumes at the speed before the pause, 4.
            Assert.Equal(4f, Time.timeScale);
            Game.Frames(30);
            Assert.True(TimeManager.Instance.GameTime > paused);
            TopBar.Instance.Time1.isOn = true;
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void CameraMapWatchedResourceAndTutorial()
        {
            var camera = GameManager.CameraController;
            camera.DefaultCameraPosition();
            Vector3 center = camera.LookingPoint;
            // Moved to the centre first, so the 20 units below are measured from a settled
            // position.
            camera.MoveCamera(center);
            Game.Frames(90);
            Vector3 first = camera.transform.position;
            camera.MoveCamera(center + new Vector3(20f, 0f, 20f));
            Game.Frames(90);
            Vector3 moved = camera.transform.position - first;
            // The camera must move by as much as its look point, within 1 unit.
            Assert.True(Mathf.Abs(moved.x - 20f) < 1f && Mathf.Abs(moved.z - 20f) < 1f);

            // The wheel, the mouse at the screen's middle: a notch forward brings the camera down, one back takes it up.
            camera.DefaultCameraPosition();
            Input.mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            Game.Frames(5);
            float height = camera.transform.position.y;
            Input.Scroll(0.1f);
            Game.Frames(60);
            // Each notch must change the height by more than 5 units.
            Assert.True(camera.transform.position.y < height - 5f, "wheel forward: " + height + " -> " + camera.transform.position.y);
            height = camera.transform.position.y;
            Input.Scroll(-0.1f);
            Game.Frames(60);
            Assert.True(camera.transform.position.y > height + 5f, "wheel back: " + height + " -> " + camera.transform.position.y);

            // Two clicks on the minimap (its 256 pixel map of the owned land from the screen's 0, 0), as the event system
            // sends them: the camera turns to look at the two places of the land under the clicks.
            MiniMap map = Game.Find<MiniMap>();
            Bounds land = TerrainGrid.Instance.UserField.OwnedBounds;
            foreach (Vector2 click in new[] { new Vector2(60f, 60f), new Vector2(200f, 180f) })
            {
                Input.mousePosition = click;
                ((UnityEngine.EventSystems.IPointerClickHandler)map).OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null) { position = click });
                Game.Frames(90);
                Transform view = camera.transform;
                // The point where the view's axis meets height 0: from a height of 100 with
                // forward.y at -0.5, it lies 200 units along the view.
                Vector3 aimed = view.position - view.forward * (view.position.y / view.forward.y);
                // The click's pixel times the land's size over 256: a click at 60, 60 on land 512
                // wide gives min plus 120, 120.
                Vector3 place = land.min + new Vector3(click.x * land.size.x, 0f, click.y * land.size.z) / 256f;
                Assert.True(Mathf.Abs(aimed.x - place.x) < 1.5f && Mathf.Abs(aimed.z - place.z) < 1.5f, "click " + click + ": looks at " + aimed + ", not " + place);
            }

            bool visible = map.Visible;
            map.transform.Find("ToggleMapButton").GetComponent<UnityEngine.UI.Button>().OnPointerClick(null);
            Assert.NotEqual(visible, map.Visible);
            map.transform.Find("PhotoModeButton").GetComponent<UnityEngine.UI.Button>().OnPointerClick(null);
            Assert.True(camera.FreeCamera);

            // The top bar's cash follows each change (each one's animation ends with the effect's animation event).
            foreach (int money in new[] { 5000, 3000, 100 })
            {
                Game.Console("money " + money);
                // Read with no frame in between, so the command itself must set the text.
                Assert.Equal(Wallet.Instance.Cash.ToString("#,0", GameManager.NumberFormatter), TopBar.Instance.Money.text);
            }

            TopBar.Instance.WatchedResourceAdd.GetComponent<UnityEngine.UI.Button>().OnPointerClick(null);
            Game.Frames(30);
            var item = Game.Find<ResourceListItem>();
            Assert.NotNull(item);
            string name = item.Resource.Resource.name;
            item.Click();
            Game.Frames(2);
            Assert.Contains(name, GameManager.Wallet.WatchedResourcesList);
            Assert.Contains(TopBar.Instance.WatchedResources, w => w.Resource.name == name);

            // The welcome tutorial that the free game shows while TutorialEnabled is on (the default). Its Start begins the
            // tour of the HUD, whose first part is stepped through with Start and Next; the next parts are cancelled, the
            // last closed with its Finish.
            var tutorial = Game.Find<TutorialCampaign>();
            Assert.NotNull(tutorial);
            Assert.True(TutorialCampaign.isActive);
            // The first Start opens the tour's panel; a second Start on that panel begins the
            // steps and keeps the same panel.
            tutorial = PressTutorial(tutorial, "Start");
            Assert.NotNull(tutorial);
            Assert.Same(tutorial, PressTutorial(tutorial, "Start"));
            Assert.True(Game.RunUntil(() => tutorial.tutoriaInfoText.text.Length > 0, 60f), "no first step");
            string step = tutorial.tutoriaInfoText.text;
            Assert.Same(tutorial, PressTutorial(tutorial, "Next"));
            Assert.True(Game.RunUntil(() => tutorial.tutoriaInfoText.text.Length > 0 && tutorial.tutoriaInfoText.text != step, 60f), "no second step");
            var next = PressTutorial(tutorial, "Next");
            // A destroyed Unity object compares equal to null, so the stepped panel must be gone
            // and another in its place.
            Assert.True(tutorial == null && next != null, "the stepped tutorial is not followed by the next part");
            // Three parts are cancelled, each of which opens the next.
            for (int i = 0; i < 3; i++)
            {
                next = PressTutorial(next, "Cancel");
                Assert.NotNull(next);
            }
            Assert.Null(PressTutorial(next, "Finish"));
            Assert.False(TutorialCampaign.isActive);
        }

        // A button of the tutorial panel clicked; the tutorial panel then open (null if none).
        static TutorialCampaign PressTutorial(TutorialCampaign panel, string button)
        {
            Transform found = panel.headerButton.transform.Find(button);
            UnityEngine.UI.Button control = found != null ? found.GetComponent<UnityEngine.UI.Button>() : null;
            // Only the buttons the panel shows for its current state may be pressed.
            Assert.True(control != null && control.isActiveAndEnabled, "the tutorial panel shows no " + button + " button");
            control.OnPointerClick(null);
            Game.Frames(30);
            return Game.Find<TutorialCampaign>();
        }

        // The building modal's and then a message's "show on map": the camera moves to look at the building.
        [Fact]
        public void ShowOnMapMovesTheCameraToTheObject()
        {
            var house = Owned<OwnersBuilding>("OwnersHouse", new Vector3(700, 0, 740));
            var camera = GameManager.CameraController;
            camera.MoveCamera(house.transform.position + new Vector3(60f, 0f, 60f));
            Game.Frames(90);
            house.ShowModal();
            Game.Frames(5);
            Game.Find<OwnersBuildingModal>().ShowOnMap();
            Game.Frames(90);
            Modal.CloseAll();
            // Aimed as CameraController.MoveCamera aims: the view's axis meets the height 0 under the building.
            Transform view = camera.transform;
            // Computed anew at each call, as the camera moves between the checks.
            Func<Vector3> off = () => view.position - view.forward * (view.position.y / view.forward.y) - house.transform.position;
            Assert.True(Mathf.Abs(off().x) < 1f && Mathf.Abs(off().z) < 1f, "aimed off by " + off());

            // Moved away again, so the message's show on map has to bring the camera back.
            camera.MoveCamera(house.transform.position + new Vector3(60f, 0f, 60f));
            Game.Frames(90);
            // A message about the house, shown once the messages before it (contract offers) are closed with their OK.
            MessagesManager messages = MessagesManager.Instance;
            messages.AddMessage(true, "BuildingNoPath", false, house.gameObject);
            // Up to 10 OKs to reach the message about the house.
            for (int i = 0; i < 10 && !messages.ButtonShowOnMap.gameObject.activeSelf; i++)
            {
                messages.ButtonOk.OnPointerClick(null);
            }
            messages.ButtonShowOnMap.OnPointerClick(null);
            Game.Frames(90);
            Assert.True(Mathf.Abs(off().x) < 1f && Mathf.Abs(off().z) < 1f, "message: aimed off by " + off());
        }

        // Tab shows the tooltips above the fields (a sown field's shows its crop), Tab again hides them.
        [Fact]
        public void TabTogglesTheFieldTooltips()
        {
            GameManager.CameraController.DefaultCameraPosition();
            // The first of three places where a 10 by 10 field can be made; a later place is tried
            // only if the earlier ones fail.
            Field field = new[] { new Vector3(830, 0, 700), new Vector3(700, 0, 690), new Vector3(760, 0, 850) }.Select(c => Farm.NewField(c, 10, 10)).FirstOrDefault(f => f != null);
            field.ShowModal();
            Game.Frames(5);
            // Sown through the console while the field's modal is open.
            Game.Console("sow wheatseeds");
            Assert.True(Game.RunUntil(() => field.State == FieldState.Growth, 60f), "not sown: " + field.State);
            Modal.CloseAll();
            Game.Frames(2);
            TooltipAboveField tooltip = field.TooltipAboveField;
            bool visible = GameManager.UIModelView.FieldTooltipsVisible;
            Assert.Equal(visible, tooltip.gameObject.activeSelf);
            Host.Key("Tab");
            // Checked right after the key, with no extra frames.
            Assert.Equal(!visible, tooltip.gameObject.activeSelf);
            Host.Key("Tab");
            Assert.Equal(visible, tooltip.gameObject.activeSelf);
            Assert.Equal(field.Resource.Plant.Product.Sprite, tooltip.InfoIcon.sprite);
        }
    }

    public class ViewsTests
    {
        // The views the jobs open, each from the code that opens it, one after another, log no error. A game of its own:
        // a closed market modal leaves destroyed items in the resource list pool (see the report).
        [Fact]
        public void ViewsOpenFromTheirOpenersWithoutErrors()
        {
            Game.Start();
            // Exceptions only, but those of the trees that a new building cuts (TreeCutter: reported, not a view's).
            var errors = Game.Exceptions(() =>
            {
                Field field = Farm.NewField(new Vector3(740, 0, 700), 20, 20);
                Open<OwnersBuildingModal>(() => TimeAndHudTests.Owned<OwnersBuilding>("OwnersHouse", new Vector3(700, 0, 740)).ShowModal());
                Open<StaffBuildingModal>(() => TimeAndHudTests.Owned<StaffBuilding>("StaffHouse", new Vector3(780, 0, 740)).ShowModal());
                Open<WarehouseBuildingModal>(() => TimeAndHudTests.Owned<WarehouseBuilding>("Warehouse", new Vector3(700, 0, 810)).ShowModal());
                Open<ProductionBuildingModal>(() => TimeAndHudTests.Owned<ProductionBuilding>("Mill", new Vector3(760, 0, 820)).ShowModal());
                Open<AnimalsBuildingModal>(() => TimeAndHudTests.Owned<AnimalsBuilding>("Cowshed", new Vector3(700, 0, 850)).ShowModal());
                Open<ApiaryBuildingModal>(() => TimeAndHudTests.Owned<ApiaryBuilding>("Apiary", new Vector3(800, 0, 850)).ShowModal());
                Open<WindTurbineBuildingModal>(() => TimeAndHudTests.Owned<WindTurbineBuilding>("WindTurbine", new Vector3(840, 0, 820)).ShowModal());
                Open<MarketModal>(() => Farm.Press("MarketActionButton"));
                Open<MachinesMarketModal>(() => GameManager.UIModelView.ShowMachinesMarketModal());
                field.ShowModal();
                Game.Frames(30);
                // The sow button opens the field action modal.
                Game.Find<FieldModal>().SowBtn.onClick.Invoke();
                Game.Frames(30);
                Assert.NotNull(Game.Find<FieldActionModal>());
                Modal.CloseAll();
                Game.Frames(5);
                // CloseAll leaves the scenario info window open.
                Assert.NotNull(Game.Find<ScenerioInfoWindow>());
            });
            Assert.Empty(errors.Where(text => !text.Contains("TreeCutter")));
        }

        static void Open<T>(Action opener) where T : Component
        {
            opener();
            Game.Frames(30);
            Assert.NotNull(Game.Find<T>());
            Modal.CloseAll();
            Game.Frames(5);
        }
    }
}
