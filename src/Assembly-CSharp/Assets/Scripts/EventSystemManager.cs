/*
 * Singleton that adds an EventSystem and a StandaloneInputModule to its own GameObject on Awake,
 * so UI input works.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class EventSystemManager : UnitySingleton<EventSystemManager>
{
    void Awake()
    {
        EventSystem eventSystem = gameObject.AddComponent<EventSystem>();
        StandaloneInputModule inputModule = gameObject.AddComponent<StandaloneInputModule>();
    }
}
