/*
 * Plays interface sounds for a toggle: a hover sound on pointer enter and a click sound on clicks.
 * Each sound can be switched off by its own flag.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(Toggle))]
[DisallowMultipleComponent]
public class ToggleSound : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
{
    public bool OnHover = true;

    public bool OnClick = true;
    
    public void OnPointerEnter(PointerEventData eventData)
    {
        if (OnHover)
        {
            UnitySingleton<AudioManager>.Instance.Play("ButtonHover");
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (OnClick)
        {
            // Right and middle clicks stay silent.
            if (eventData.button != PointerEventData.InputButton.Left)
                return;

            UnitySingleton<AudioManager>.Instance.Play("ButtonClick");
        }
    }

    /// <summary>
    /// Reuses the ButtonSounds component on obj or adds one, then sets its click and hover flags
    /// and returns it.
    /// </summary>
    public static ButtonSounds Add(GameObject obj, bool onClick, bool onHover)
    {
        ButtonSounds s = obj.GetComponent<ButtonSounds>();
        if (s == null)
        {
            s = obj.AddComponent<ButtonSounds>();
        }
        s.OnClick = onClick;
        s.OnHover = onHover;

        return s;
    }
}
