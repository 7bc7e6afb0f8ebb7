/*
 * Relays pointer press and release on this UI element to two inspector-assigned UnityEvents,
 * raising one per event.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class ButtonPointer : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    public UnityEvent PointerDown;
    public UnityEvent PointerUp;

    public void OnPointerDown(PointerEventData eventData)
    {
        PointerDown.Invoke();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        PointerUp.Invoke();
    }
}
