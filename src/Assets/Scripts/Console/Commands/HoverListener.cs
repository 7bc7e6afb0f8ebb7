// Written for the port (the original class was missing): runs the actions set by its owner when the pointer
// enters or leaves the object.
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class HoverListener : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Action OnHoverEnter;
    public Action OnHoverExit;

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (OnHoverEnter != null)
        {
            OnHoverEnter();
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (OnHoverExit != null)
        {
            OnHoverExit();
        }
    }
}
