// Stand-in for UnityEngine.Physics: raycasts and overlaps tested against the world bounds of the scene's
// enabled colliders (terrain colliders against the terrain's heights).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;

        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;

        private static readonly HashSet<long> ignoredLayerPairs = new HashSet<long>();

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            long key = Math.Min(layer1, layer2) * 32L + Math.Max(layer1, layer2);
            if (ignore)
            {
                ignoredLayerPairs.Add(key);
            }
            else
            {
                ignoredLayerPairs.Remove(key);
            }
        }

        // The scene's enabled colliders on active objects whose layer is in the mask.
        private static List<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
        {
            List<Collider> result = PlayerLoop.SceneComponents<Collider>(typeof(Collider));
            // With UseGlobal, triggers are kept, as in Unity under its default queriesHitTriggers
            // of true; this stub has no such switch, so UseGlobal never drops them.
            result.RemoveAll(c => (layerMask & (1 << c.gameObject.layer)) == 0 || !c.enabled
                || (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) || !c.gameObject.activeInHierarchy);
            result.Sort(PlayerLoop.SceneOrder);
            return result;
        }

        private static List<RaycastHit> Hits(Ray ray, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, QueryTriggerInteraction.UseGlobal))
            {
                if (c.Raycast(ray, maxDistance, out float distance))
                {
                    // The normal is always the reversed ray direction, unlike Unity, which gives
                    // the collider's surface normal at the hit point.
                    hits.Add(new RaycastHit { collider = c, distance = distance, point = ray.GetPoint(distance), normal = -ray.direction });
                }
            }
            return hits;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default;
            bool found = false;
            foreach (var hit in Hits(ray, maxDistance, layerMask))
            {
                if (!found || hit.distance < hitInfo.distance)
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            return Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            return Raycast(new Ray(origin, direction), out _, maxDistance, layerMask);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            return Hits(new Ray(origin, direction), maxDistance, layerMask).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var sphereBox = new Bounds(position, Vector3.one * (2f * radius));
            var result = new List<Collider>();
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            {
                if ((c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius && c.Overlaps(sphereBox))
                {
                    result.Add(c);
                }
            }
            return result.ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers)
        {
            return OverlapSphere(position, radius, layerMask).Length > 0;
        }

        // The rotated box is tested by its axis-aligned bounds.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers)
        {
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z);
                box.Encapsulate(center + orientation * corner);
            }
            var result = new List<Collider>();
            foreach (var c in Colliders(layerMask, QueryTriggerInteraction.UseGlobal))
            {
                if (c.Overlaps(box))
                {
                    result.Add(c);
                }
            }
            return result.ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents)
        {
            return OverlapBox(center, halfExtents, Quaternion.identity, AllLayers);
        }

        // Points along the capsule's axis, spaced by its radius, each tested as a sphere.
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(point0, point1) / Mathf.Max(radius, 0.01f)));
            var result = new List<Collider>();
            foreach (var c in Colliders(layerMask, QueryTriggerInteraction.UseGlobal))
            {
                var b = c.bounds;
                for (int i = 0; i <= steps; i++)
                {
                    var p = Vector3.Lerp(point0, point1, i / (float)steps);
                    if ((b.ClosestPoint(p) - p).sqrMagnitude <= radius * radius && c.Overlaps(new Bounds(p, Vector3.one * (2f * radius))))
                    {
                        result.Add(c);
                        break;
                    }
                }
            }
            return result.ToArray();
        }
    }
}
