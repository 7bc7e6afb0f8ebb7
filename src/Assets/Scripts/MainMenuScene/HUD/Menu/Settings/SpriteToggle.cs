/*
 * Toggle whose on and off images share one sprite, with the background and glow shown only while
 * it is on.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Toggle))]
public class SpriteToggle : MonoBehaviour
{
    public Image ImageOff;
    public Image ImageOn;
    public Toggle Toggle;
    public Image Background;
    public Image Glow;
    
    public void SetData(Sprite image, Action<bool> onChange = null)
    {
        ImageOff.sprite = image;
        ImageOn.sprite = image;
        // Listeners added by earlier calls stay registered, so every onChange passed in so far
        // runs on each change.
        if (onChange != null)
            Toggle.onValueChanged.AddListener(val => onChange(val));
    }

    public void SetToggle(bool isOn)
    {
        Toggle.isOn = isOn;
    }
    
    public void SetGlow() {
        Background.enabled = IsOn;
        Glow.enabled = IsOn;
    }

    /// <summary>
    /// Meant to be hooked to the toggle's change event so the glow follows the state.
    /// </summary>
    public void onChange() {
        SetGlow();
    }

    public bool IsOn => Toggle.isOn;
}
