/*
 * On Start, destroys every EventTrigger component on this object so it no longer handles those
 * events.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class RemoveEventTrigger : MonoBehaviour
{
    #region Properties
    void Start()
    {
        EventTrigger[] comps = GetComponents<EventTrigger>();
        foreach (EventTrigger comp in comps)
        {
            if (comp != null)
                Destroy(comp);
        }
    }
    #endregion
}
