// Jobs A (session and main menu): started as the player starts them, checked on their result.
using System.Linq;
using Assets.Scripts.Models;
using FarmHost;
using UnityEngine;
using Xunit;

namespace FarmManager.Tests
{
    public class SessionTests
    {
        // A new free game with the chosen name, seed and cash: the demo keeps the campaign off; a console save, F5,
        // a named save written and deleted through the question modals' buttons; the default cash-lost condition
        // loses, `win` wins; F9, the in-game menu's load question and F8 load back; autosave writes; the menu's
        // list loads a save on the next start.
        [Fact]
        public void FreeGameSavesLosesAndLoadsBack()
        {
            // Started with false; the start at the end passes true and finds the save written
            // here.
            Game.Start(false, "--name", "Test Farm", "--seed", "1234", "--cash", "250000");
            Assert.Equal("Test Farm", LogisticManager.Instance.FarmName);
            Assert.Equal(1234, Game.Find<TerrainGrid>().Seed);
            Assert.Equal(250000f, Wallet.Instance.Cash);

            MenuWindow menu = GameManager.UIModelView.Menu;
            Assert.False(menu.NewCampaign.interactable);
            // Clicked although it is not interactable; LoadingGame must still be false five frames
            // later.
            menu.NewCampaign.OnPointerClick(null);
            Game.Frames(5);
            Assert.False(MainMenuUiLogic.LoadingGame);

            // F8 before any quick-save: the load finds no file, and the game goes on with its saves and loads allowed.
            Host.Key("F8");
            Assert.True(Host.Await(() => !SavesManager.IsProcessing));
            Assert.True(SavesManager.InitializedScene);

            // Each save follows a different cash change, so the loads below tell by the cash which
            // save came back.
            Game.Console("money 5000");
            // The "saved" line shows and hides after 2.5 s (its Animator is on the switched-off line itself).
            Assert.Empty(Game.Exceptions(() =>
            {
                Game.Console("save first");
                // A save writes a pair of files, the .save and the .savedata, and both are
                // checked.
                Assert.True(Host.Await(() => !SavesManager.IsProcessing && Game.Saves.Contains("first.save")));
                Assert.Contains("first.savedata", Game.Saves);
                Assert.True(menu.EscInfo.activeSelf);
                // Five seconds are allowed for the 2.5 s the line stays shown.
                Assert.True(Game.RunUntil(() => !menu.EscInfo.activeSelf, 5f));
                Game.Frames(5);
            }));
            // Cash, date and savable object count at the first save, compared after each load of
            // it.
            float first = Wallet.Instance.Cash;
            var date = TimeManager.Instance.Date.Date;
            int objects = GameManager.UserObjectsRoot.GetComponentsInChildren<ISavable>().Length;

            Game.Console("money 1000");
            Host.Key("F5");
            Assert.True(Host.Await(() => !SavesManager.IsProcessing && Game.Saves.Contains("Quicksave.save")));
            Assert.Contains("Quicksave.savedata", Game.Saves);
            float quick = Wallet.Instance.Cash;

            // A save by a new name, from the pause menu's new-save item; then its item's delete button.
            Host.Key("Escape");
            Game.Frames(60);
            var newSave = menu.transform.Find("SaveGamesListScroll/NewSave").GetComponent<SaveGamePrefab>();
            newSave.NameInput.text = "named";
            Click(newSave, "Save");
            Assert.True(Host.Await(() => !SavesManager.IsProcessing && Game.Saves.Contains("named.save")));
            Assert.Contains("named.savedata", Game.Saves);
            SaveGamePrefab item = null;
            // The list fills after the menu opens, hence the wait of up to 10 s. LoadGamePrefab
            // items, which are SaveGamePrefab too, and the new-save item with no Data are skipped;
            // true takes in inactive items.
            Assert.True(Game.RunUntil(() => (item = menu.SaveGamesList.GetComponentsInChildren<SaveGamePrefab>(true)
                .FirstOrDefault(i => !(i is LoadGamePrefab) && i.Data != null && i.Data.SaveName == "named")) != null, 10));
            Click(item, "Delete");
            Game.Frames(2);
            // The delete asks first; only its yes removes both files.
            Click(Game.Find<MainMenuQuestionModal>(), "ButtonYes");
            Game.Frames(2);
            Assert.DoesNotContain("named.save", Game.Saves);
            Assert.DoesNotContain("named.savedata", Game.Saves);

            Game.Console("money -3000000");
            // The lost window counts as shown once its play time ends in "min".
            Assert.True(Game.RunUntil(() => Game.Find<ScenerioLostModal>()?.GameTime.text.EndsWith("min") == true, 10));

            Game.Console("win");
            Assert.NotNull(Game.Find<ScenerioWinModal>());

            Host.Key("F9");
            // F9 loads through the main menu scene, hence Loaded; F8 below does not.
            Loaded();
            Assert.Equal(quick, Wallet.Instance.Cash);
            Assert.Null(Game.Find<ScenerioLostModal>());

            Click(LoadGameQuestionModal.Choose(SavesManager.LoadSavedGames().Single(d => d.SaveName == "first")), "ButtonYes");
            Loaded();
            Assert.Equal(first, Wallet.Instance.Cash);

            // F8 (debug builds, as this one) loads the quick-save in place, without the menu scene.
            Assert.True(Debug.isDebugBuild);
            Host.Key("F8");
            // The in-place load shows as InitializedScene going false and then true again.
            Assert.True(Game.RunUntil(() => !SavesManager.InitializedScene, 10));
            Assert.True(Host.Await(() => SavesManager.InitializedScene));
            Game.Frames(Host.FramesPerLine);
            Assert.Equal(quick, Wallet.Instance.Cash);

            // The console's "load <name>" loads that save in place.
            Game.Console("load first");
            Assert.True(Host.Await(() => Wallet.Instance.Cash == first));
            Game.Frames(Host.FramesPerLine);
            // An in-place load must not leave the savable objects twice.
            Assert.Equal(objects, GameManager.UserObjectsRoot.GetComponentsInChildren<ISavable>().Length);

            TimeManager.AutoSaveTime = 1;
            // A write still in progress counts too, so an autosave that ends between two checks is
            // not missed.
            Assert.True(Game.RunUntil(() => SavesManager.IsProcessing || Game.Saves.Contains("Autosave.save"), 90));
            Assert.True(Host.Await(() => !SavesManager.IsProcessing && Game.Saves.Contains("Autosave.save")));
            TimeManager.AutoSaveTime = -1;

            Game.Start(true, "--load", "first");
            Assert.Equal(first, Wallet.Instance.Cash);
            // The date may differ by up to a day from the one read at the first save.
            Assert.InRange((TimeManager.Instance.Date.Date - date).TotalDays, 0, 1);
            Assert.Equal(objects, GameManager.UserObjectsRoot.GetComponentsInChildren<ISavable>().Length);
        }

        // A button of a view, clicked: it reaches the handler its persistent call names.
        internal static void Click(Component view, string button)
        {
            // onClick.Invoke calls the listeners without the button's active and interactable
            // checks.
            view.transform.Find(button).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        }

        // A load through the main menu scene, to its end.
        static void Loaded()
        {
            // The flag must be seen true first; waiting only for false could pass before the load
            // begins.
            Assert.True(Game.RunUntil(() => MainMenuUiLogic.LoadingGame, 10));
            Assert.True(Host.Await(() => !MainMenuUiLogic.LoadingGame));
            Game.Frames(Host.FramesPerLine);
        }

        // The SmallFarm scenario from the menu's list starts from its own save; its chapter window's button closes it;
        // reaching its cash wins it, and the win window's continue goes on as a free game. Then the pause menu (Esc),
        // the way back to the main menu, the campaign's start (behind the demo's check), Continue with no save (a new free
        // game), and quit.
        [Fact]
        public void ScenarioFromTheListIsWonByItsCashThenExitContinueAndQuit()
        {
            Game.Start(false, "--scenario", "SmallFarm");
            Assert.False(GameManager.IsFreeGameMode);
            Assert.Equal("SmallFarm", Scenerio.Instance.Name);
            Assert.Equal("Small Farm", LogisticManager.Instance.FarmName);
            CampaignChapterModal chapter = null;
            Assert.True(Game.RunUntil(() => (chapter = Game.Find<CampaignChapterModal>()) != null, 10));
            Click(chapter, "ButtonsCanvasGroup/ButtonClose");
            Game.Frames(60);
            Assert.Null(Game.Find<CampaignChapterModal>());
            Assert.Null(Game.Find<ScenerioWinModal>());

            // Won: its window's continue goes on with the free game's scenario.
            Game.Console("money 1500000");
            Assert.True(Game.RunUntil(() => Game.Find<ScenerioWinModal>()?.GameTime.text.EndsWith("min") == true, 10));
            Click(Game.Find<ScenerioWinModal>(), "ButtonContinue");
            Game.Frames(5);
            Assert.Null(Game.Find<ScenerioWinModal>());
            Assert.Equal("FreeGame", Scenerio.Instance.Name);

            Host.Key("Escape");
            Game.Frames(60);
            Assert.True(MenuWindow.shown);
            Assert.True(TimeManager.Instance.IsPaused);
            Host.Key("Escape");
            Game.Frames(60);
            Assert.False(MenuWindow.shown);

            GameManager.UIModelView.Menu.ExitToMenuAction();
            Game.Frames(2);
            Game.Find<MainMenuQuestionModal>().ButtonYesOnClick();
            // The main menu counts as reached once the game's UI is gone and the menu's logic is
            // there; the same wait follows each exit.
            Assert.True(Game.RunUntil(() => GameManager.UIModelView == null && MainMenuUiLogic.Instance != null, 30));
            Game.Frames(30);
            // The campaign stays behind the demo's check (its button off), but its start loads from its shipped save:
            // the first step, the starting cash and the owned plot.
            Assert.False(MainMenuUiLogic.Instance.Menu.NewCampaign.interactable);
            // Called directly, as its button is not interactable.
            MainMenuUiLogic.Instance.LoadCampaing();
            Loaded();
            Assert.True(Scenerio.Instance.IsCampaign);
            Assert.Equal(0, Scenerio.Instance.currentStepNumber);
            Assert.Equal(250000f, Wallet.Instance.Cash);
            Assert.Contains(Game.Find<TerrainGrid>().UserField.UserFields, f => f.Owned && f.Position == new Vector3(768, 0, 768));
            GameManager.UIModelView.Menu.ExitToMenuAction();
            Game.Frames(2);
            Game.Find<MainMenuQuestionModal>().ButtonYesOnClick();
            Assert.True(Game.RunUntil(() => GameManager.UIModelView == null && MainMenuUiLogic.Instance != null, 30));
            Game.Frames(30);

            // The menu's save data must be read before Continue; with no saves, Continue starts a
            // new free game.
            Assert.True(Host.Await(() => MainMenuUiLogic.Instance.Menu.loadedSaveData != null));
            Assert.Empty(Game.Saves);
            MainMenuUiLogic.Instance.Menu.ContinueGameAction();
            Assert.True(Game.RunUntil(() => MainMenuUiLogic.LoadingGame, 10));
            Assert.True(Host.Await(() => !MainMenuUiLogic.LoadingGame));
            Assert.True(GameManager.IsFreeGameMode);
            Assert.Equal("FreeGame", Scenerio.Instance.Name);

            // With saves, Continue loads the newest.
            Game.Console("money 4321");
            Game.Console("save older");
            Assert.True(Host.Await(() => !SavesManager.IsProcessing && Game.Saves.Contains("older.save")));
            Game.Console("money 1000");
            Game.Console("save newer");
            Assert.True(Host.Await(() => !SavesManager.IsProcessing && Game.Saves.Contains("newer.save")));
            // The cash after the newer save; Continue must bring back this one, not the older
            // save's.
            float cash = Wallet.Instance.Cash;
            GameManager.UIModelView.Menu.ExitToMenuAction();
            Game.Frames(2);
            Game.Find<MainMenuQuestionModal>().ButtonYesOnClick();
            Assert.True(Game.RunUntil(() => GameManager.UIModelView == null && MainMenuUiLogic.Instance != null, 30));
            // The Continue button shows once the saves are listed.
            Assert.True(Host.Await(() => MainMenuUiLogic.Instance.Menu.Continue.gameObject.activeSelf));
            MainMenuUiLogic.Instance.Menu.ContinueGameAction();
            Loaded();
            Assert.Equal(cash, Wallet.Instance.Cash);

            GameManager.UIModelView.Menu.ExitToMenuAction();
            Game.Frames(2);
            Game.Find<MainMenuQuestionModal>().ButtonYesOnClick();
            Assert.True(Game.RunUntil(() => GameManager.UIModelView == null && MainMenuUiLogic.Instance != null, 30));
            Game.Frames(30);
            Click(MainMenuUiLogic.Instance.Menu, "Quit");
            Assert.True(Application.quitRequested);
        }
    }
}
