// Written for the port: small helpers for scene objects.
using System;
using System.Collections;
using UnityEngine;

public static class MonoBehaviourHelpers
{
    // Destroys the children of the transform; with activeOnly, the inactive ones (the list templates that the
    // callers deactivate before the call) stay.
    public static void RemoveAllChilds(this Transform transform, bool activeOnly = true)
    {
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            var child = transform.GetChild(i).gameObject;
            if (!activeOnly || child.activeSelf)
            {
                UnityEngine.Object.Destroy(child);
            }
        }
    }

    // Runs the action after the delay in seconds (game time); start it with StartCoroutine.
    public static IEnumerator DelayedActionCoroutine(Action action, float delay)
    {
        yield return new WaitForSeconds(delay);
        action();
    }
}
