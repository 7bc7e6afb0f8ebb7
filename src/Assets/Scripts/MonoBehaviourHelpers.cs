// Written for the port: small helpers for scene objects.
using System;
using System.Collections;
using UnityEngine;

public static class MonoBehaviourHelpers
{
    // Destroys every child of the transform, at once if immediate, else at the end of the frame.
    public static void RemoveAllChilds(this Transform transform, bool immediate = false)
    {
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            var child = transform.GetChild(i).gameObject;
            if (immediate)
            {
                UnityEngine.Object.DestroyImmediate(child);
            }
            else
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
