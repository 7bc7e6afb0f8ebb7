/*
 * Settings dialog for sound, resolution, full screen and input options. Start copies the current
 * values from AudioManager, Screen, InputExtension and the camera controller into the controls. It
 * then selects the resolution option that matches the screen and calls ApplyChanges, which writes
 * the control values back through the Apply helpers. ShowModal loads a fresh copy, parents it
 * under a Canvas found in the scene and shows it.
 */
using Assets.Scripts.Models;
using System;
using UnityEngine;
using UnityEngine.UI;
using Resolution = UnityEngine.Resolution;

public class SettingsModal : Modal
{
    public Slider SfxSlider;
    public Slider MusicSlider;
    public Slider MasterSlider;
    public Slider MiceSensitivity;

    public Dropdown Resolutions;

    public Toggle FullScreen;

    public Toggle InvertAxis;

    public Toggle EdgeScroll;

    // Use this for initialization
    void Start()
    {
        SfxSlider.value = AudioManager.Instance.SFXVolume;
        MusicSlider.value = AudioManager.Instance.MusicVolume;
        MasterSlider.value = AudioManager.Instance.MasterVolume;
        FullScreen.isOn = Screen.fullScreen;

        MiceSensitivity.value = InputExtension.MiceSensitivity;
        EdgeScroll.isOn = Assets.Scripts.CameraController.MoveOnScreenEdges;
        InvertAxis.isOn = InputExtension.AxisInvert;
        for (int i = 0; i < Resolutions.options.Count; i++)
        {
            // Options are read as width 'x' height. Only an option whose two trimmed parts equal
            // the current screen size is selected; if none matches, the dropdown keeps its value.
            var size = Resolutions.options[i].text.Split('x');
            if (size.Length == 2 && size[0].Trim() == Screen.width.ToString() && size[1].Trim() == Screen.height.ToString())
                Resolutions.value = i;
        }

        ApplyChanges();
    }
    // Update is called once per frame
    void Update()
    {

    }

    void ApplyResolution(int width, int height, bool fullScreen)
    {
        Screen.SetResolution(width, height, fullScreen);
    }

    /// <summary>
    /// Sets all four quality options before calling Refresh, so they are applied together.
    /// </summary>
    void ApplyGraphics(AntialiasingMode aliasing, WaterMode water, bool postProcess, bool smoke)
    {
        QualityManager.Instance.Antialiasing = aliasing;
        QualityManager.Instance.WaterMode = water;
        QualityManager.Instance.PostProcessing = postProcess;
        QualityManager.Instance.Smoke = smoke;

        QualityManager.Instance.Refresh();
    }

    void ApplyBindings(bool axisInvert, float miceSensitivity, bool edgeScrolling)
    {
        Assets.Scripts.CameraController.MoveOnScreenEdges = edgeScrolling;
        InputExtension.AxisInvert = axisInvert;
        InputExtension.MiceSensitivity = miceSensitivity;
    }

    void ApplySound(float sfx, float music, float master)
    {
        AudioManager.Instance.SFXVolume = sfx;
        AudioManager.Instance.MusicVolume = music;
        AudioManager.Instance.MasterVolume = master;
    }

    public void ApplyChanges()
    {
        ApplySound(
            sfx: SfxSlider.value,
            music: MusicSlider.value,
            master: MasterSlider.value);
        // int.Parse accepts surrounding spaces, so an option like "1920 x 1080" splits into "1920
        // " and " 1080" and both parts still parse.
        var widthHeight = Resolutions.options[Resolutions.value].text.Split('x');
        ApplyResolution(
            width: int.Parse(widthHeight[0]),
            height: int.Parse(widthHeight[1]),
            fullScreen: FullScreen.isOn);

        ApplyBindings(
            axisInvert: InvertAxis.isOn,
            miceSensitivity: MiceSensitivity.value,
            edgeScrolling: EdgeScroll.isOn);

    }

    public void Show()
    {
        base.Show(null, true, true);
    }

    public static void ShowModal()
    {
        var modal = Instantiate(Resources.Load<SettingsModal>("HUD/SettingsModal"));
        // Without the false argument, SetParent keeps the new copy's world position instead of its
        // local layout.
        modal.transform.SetParent(FindObjectOfType<Canvas>().transform);
        modal.Show();
    }
}
