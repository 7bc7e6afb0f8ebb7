// Jobs B and C (settings, time, camera, HUD, tutorials): started as the player starts them, checked on their result.
using Assets.Scripts.Models;
using FarmHost;
using UnityEngine;
using Xunit;

namespace FarmManager.Tests
{
    public class SettingsAndTimeTests
    {
        [Fact]
        public void SettingsApplyAndComeBackOnTheNextStart()
        {
            Game.Start();
            MenuWindow menu = GameManager.UIModelView.Menu;
            menu.MainVolume.value = 0.3f;
            menu.MusicVolume.value = 0.2f;
            menu.SFXVolume.value = 0.6f;
            Assert.Equal(0.3f, AudioManager.Instance.MasterVolume);
            Assert.Equal(0.2f, AudioManager.Instance.MusicVolume);
            Assert.Equal(0.6f, AudioManager.Instance.SFXVolume);

            menu.Overall.value = menu.Overall.options.Count - 1;
            menu.VSync.value = 1;
            menu.ShadowDistance.value = 2;
            menu.FX.value = 0;
            menu.ApplyVideo();
            Assert.Equal(1, QualitySettings.vSyncCount);
            Assert.Equal(200f, QualitySettings.shadowDistance);

            menu.TemperatureScale.value = 1;
            menu.EdgeScroll.isOn = false;
            menu.InvertY.isOn = true;
            menu.AutoSave.value = 1;
            menu.EnableTutorial.isOn = false;
            menu.RefreshGameplay();
            Assert.False(GameManager.IsCelsius);
            Assert.False(Assets.Scripts.CameraController.MoveOnScreenEdges);
            Assert.True(InputExtension.AxisInvert);
            Assert.Equal(5, TimeManager.AutoSaveTime);

            Game.Start(true);
            menu = GameManager.UIModelView.Menu;
            Assert.Equal(0.3f, AudioManager.Instance.MasterVolume);
            Assert.Equal(0.2f, AudioManager.Instance.MusicVolume);
            Assert.Equal(menu.Overall.options.Count - 1, menu.Overall.value);
            Assert.Equal(1, QualitySettings.vSyncCount);
            Assert.Equal(200f, QualitySettings.shadowDistance);
            Assert.False(GameManager.IsCelsius);
            Assert.True(InputExtension.AxisInvert);
            Assert.Equal(5, TimeManager.AutoSaveTime);
            Assert.False(menu.EnableTutorial.isOn);
        }

        [Fact]
        public void SpeedKeysAndPause()
        {
            Game.Start();
            Host.Key("3");
            Assert.Equal(7f, Time.timeScale);
            Host.Key("2");
            Assert.Equal(4f, Time.timeScale);
            Host.Key("Space");
            Assert.True(TimeManager.Instance.IsPaused);
            float paused = TimeManager.Instance.GameTime;
            Game.Frames(30);
            Assert.Equal(paused, TimeManager.Instance.GameTime);
            Host.Key("Space");
            Game.Frames(2);
            Assert.Equal(4f, Time.timeScale);
            Game.Frames(30);
            Assert.True(TimeManager.Instance.GameTime > paused);
            TopBar.Instance.Time1.isOn = true;
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void CameraMapWatchedResourceAndTutorial()
        {
            Game.Start();
            var camera = GameManager.CameraController;
            camera.DefaultCameraPosition();
            Vector3 center = camera.LookingPoint;
            camera.MoveCamera(center);
            Game.Frames(90);
            Vector3 first = camera.transform.position;
            camera.MoveCamera(center + new Vector3(20f, 0f, 20f));
            Game.Frames(90);
            Vector3 moved = camera.transform.position - first;
            Assert.True(Mathf.Abs(moved.x - 20f) < 1f && Mathf.Abs(moved.z - 20f) < 1f);

            MiniMap map = Game.Find<MiniMap>();
            bool visible = map.Visible;
            map.ToggleMap();
            Assert.NotEqual(visible, map.Visible);
            map.EnablePhotoMode();
            Assert.True(camera.FreeCamera);

            TopBar.Instance.ChooseResource2();
            Game.Frames(30);
            var item = Game.Find<ResourceListItem>();
            Assert.NotNull(item);
            string name = item.Resource.Resource.name;
            item.Click();
            Game.Frames(2);
            Assert.Contains(name, GameManager.Wallet.WatchedResourcesList);
            Assert.Contains(TopBar.Instance.WatchedResources, w => w.Resource.name == name);

            // The welcome tutorial that the free game shows while TutorialEnabled is on (the default).
            var tutorial = Game.Find<TutorialCampaign>();
            Assert.NotNull(tutorial);
            Assert.True(TutorialCampaign.isActive);
        }
    }
}
