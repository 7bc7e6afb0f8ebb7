// Written for the port: extension methods on Unity types used all over the game.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class Extensions
{
    // Distance on the ground plane (y ignored).
    public static float XZDistance(this Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static float Distance(this Vector3 a, Vector3 b)
    {
        return Vector3.Distance(a, b);
    }

    // The vector on the ground plane (y = 0).
    public static Vector3 XZVector(this Vector3 v)
    {
        return new Vector3(v.x, 0f, v.z);
    }

    // The vector from this point to the target on the ground plane (not normalized).
    public static Vector3 XZVector(this Vector3 from, Vector3 to)
    {
        return new Vector3(to.x - from.x, 0f, to.z - from.z);
    }

    // Component-wise product, returned (Vector3.Scale changes the vector in place).
    public static Vector3 ScaleR(this Vector3 v, Vector3 scale)
    {
        return new Vector3(v.x * scale.x, v.y * scale.y, v.z * scale.z);
    }

    // A random value between range.x and range.y.
    public static float RandomFromRange(this Vector2 range)
    {
        return UnityEngine.Random.Range(range.x, range.y);
    }

    // All descendants (not the object itself) whose name contains one of the parts.
    public static List<GameObject> FindChildrenWithNameContains(this GameObject parent, bool includeInactive, bool ignoreCase, params string[] nameParts)
    {
        var result = new List<GameObject>();
        var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        foreach (var child in parent.transform.GetComponentsInChildren<Transform>(includeInactive))
        {
            if (child == parent.transform)
            {
                continue;
            }
            foreach (var part in nameParts)
            {
                if (child.name.IndexOf(part, comparison) >= 0)
                {
                    result.Add(child.gameObject);
                    break;
                }
            }
        }
        return result;
    }

    // Manhattan distance on the ground plane with a weight per axis (the field calls weigh the
    // step across rows more than the step along a row).
    public static float XZManhattanDistance(this Vector3 a, Vector3 b, float xWeight, float zWeight)
    {
        return Mathf.Abs(a.x - b.x) * xWeight + Mathf.Abs(a.z - b.z) * zWeight;
    }

    // True if the point lies in the box min..max on the ground plane (y ignored).
    public static bool NoAllocContains2(this Vector3 p, Vector3 min, Vector3 max)
    {
        return p.x >= min.x && p.x <= max.x && p.z >= min.z && p.z <= max.z;
    }

    // True if the point b lies in the rectangle with the corners p and a on the ground plane (its caller: a vehicle's
    // destination lying between the vehicle and the machine it tows, i.e. driven over).
    public static bool XZPointInside(this Vector3 p, Vector3 a, Vector3 b)
    {
        return b.x >= Mathf.Min(p.x, a.x) && b.x <= Mathf.Max(p.x, a.x)
            && b.z >= Mathf.Min(p.z, a.z) && b.z <= Mathf.Max(p.z, a.z);
    }

    // The point of the segment a-b closest to p.
    public static Vector3 ClosestPoint(this Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float lengthSq = ab.sqrMagnitude;
        if (lengthSq == 0f)
        {
            return a;
        }
        float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / lengthSq);
        return a + ab * t;
    }

    // The angle in degrees from this heading to the other around the up axis: positive turns
    // right (as Transform.Rotate(Vector3.up, angle) turns), negative left.
    public static float AngleWithNegatives(this Vector3 from, Vector3 to)
    {
        float angle = Vector3.Angle(from, to);
        return Vector3.Cross(from, to).y < 0f ? -angle : angle;
    }

    public static Vector2 Abs(this Vector2 v)
    {
        return new Vector2(Mathf.Abs(v.x), Mathf.Abs(v.y));
    }

    // The topmost ancestor (the transform itself if it has no parent).
    public static Transform GetRootParent(this Transform transform)
    {
        while (transform.parent != null)
        {
            transform = transform.parent;
        }
        return transform;
    }

    // The number of children, only the active ones if activeOnly.
    public static int GetChildCount(this Transform transform, bool activeOnly)
    {
        int count = 0;
        for (int i = 0; i < transform.childCount; i++)
        {
            if (!activeOnly || transform.GetChild(i).gameObject.activeSelf)
            {
                count++;
            }
        }
        return count;
    }

    public static bool HasParameter(this Animator animator, string name)
    {
        foreach (var parameter in animator.parameters)
        {
            if (parameter.name == name)
            {
                return true;
            }
        }
        return false;
    }
}
