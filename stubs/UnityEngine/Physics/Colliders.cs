// Stand-in for Unity's colliders, rigidbody and joints: they keep their values; a collider's world bounds
// (from its transform) are what Physics queries test. Rigidbodies move in the physics step; after it a joint holds
// its body at the connected body's anchor.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isTrigger { get { return m_IsTrigger; } set { m_IsTrigger = value; } }

        // The world axis-aligned bounds; a collider without a shape is a point at its position.
        public virtual Bounds bounds
        {
            get { return new Bounds(transform.position, Vector3.zero); }
        }

        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            return bounds.ClosestPoint(position);
        }

        // Distance along the ray to this collider, if it is hit within maxDistance. As in Unity, a ray that
        // starts inside a collider does not hit it.
        internal virtual bool Raycast(Ray ray, float maxDistance, out float distance)
        {
            var b = bounds;
            distance = 0f;
            return !b.Contains(ray.origin) && b.IntersectRay(ray, out distance) && distance <= maxDistance;
        }

        // Whether this collider meets a world box (by its bounds).
        internal virtual bool Overlaps(Bounds box)
        {
            return bounds.Intersects(box);
        }

        // The world bounds of a local box (center, size) under this collider's transform: the transform is affine,
        // so the box's half axes in the world give the extents.
        protected Bounds LocalBoxToWorld(Vector3 center, Vector3 size)
        {
            var half = size * 0.5f;
            Vector3 c = transform.TransformPoint(center);
            Vector3 x = transform.TransformPoint(center + new Vector3(half.x, 0f, 0f)) - c;
            Vector3 y = transform.TransformPoint(center + new Vector3(0f, half.y, 0f)) - c;
            Vector3 z = transform.TransformPoint(center + new Vector3(0f, 0f, half.z)) - c;
            var extents = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            return new Bounds(c, extents * 2f);
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private Vector3 m_Size = Vector3.one;

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public Vector3 size { get { return m_Size; } set { m_Size = value; } }

        public override Bounds bounds
        {
            get { return LocalBoxToWorld(m_Center, m_Size); }
        }
    }

    public class SphereCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public float radius { get { return m_Radius; } set { m_Radius = value; } }

        public override Bounds bounds
        {
            get
            {
                var s = transform.lossyScale;
                var r = m_Radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                return new Bounds(transform.TransformPoint(m_Center), Vector3.one * (2f * r));
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private float m_Height = 2f;
        [SerializeField] private int m_Direction = 1;

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public float radius { get { return m_Radius; } set { m_Radius = value; } }

        public override Bounds bounds
        {
            get
            {
                var size = Vector3.one * (2f * m_Radius);
                size[m_Direction] = Mathf.Max(m_Height, 2f * m_Radius);
                return LocalBoxToWorld(m_Center, size);
            }
        }
    }

    public struct WheelHit
    {
        public Vector3 point;
        public Vector3 normal;
        public Collider collider;
    }

    public class WheelCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private float m_SuspensionDistance = 0.3f;

        public float radius { get { return m_Radius; } set { m_Radius = value; } }
        public float motorTorque { get; set; }
        public float brakeTorque { get; set; }

        public override Bounds bounds
        {
            get { return new Bounds(transform.TransformPoint(m_Center), Vector3.one * (2f * m_Radius)); }
        }

        private static Transform Root(Transform t)
        {
            while (t.parent != null)
            {
                t = t.parent;
            }
            return t;
        }

        public void ConfigureVehicleSubsteps(float speedThreshold, int stepsBelowThreshold, int stepsAboveThreshold)
        {
        }

        // The ground under the wheel: a ray down from its centre, as long as the radius plus the suspension.
        public bool GetGroundHit(out WheelHit hit)
        {
            hit = default;
            var origin = transform.TransformPoint(m_Center);
            foreach (var h in Physics.RaycastAll(origin, Vector3.down, m_Radius + m_SuspensionDistance, Physics.DefaultRaycastLayers))
            {
                if (h.collider != this && Root(h.collider.transform) != Root(transform) && (hit.collider == null || h.distance < Vector3.Distance(origin, hit.point)))
                {
                    hit = new WheelHit { point = h.point, normal = h.normal, collider = h.collider };
                }
            }
            return hit.collider != null;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 centerOfMass;
        public float mass = 1f;
        public float drag;
        public bool isKinematic;
        public bool detectCollisions = true;

        static readonly System.Collections.Generic.List<Rigidbody> bodies = new System.Collections.Generic.List<Rigidbody>();
        bool resting;

        public Rigidbody()
        {
            bodies.Add(this);
        }

        // The physics step: a non-kinematic body falls by gravity, moves by its velocity and rests on the terrain;
        // a body at rest on the ground sleeps until it is given a velocity.
        internal static void Simulate(float dt)
        {
            bodies.RemoveAll(b => b.destroyed);
            int terrain = LayerMask.GetMask("Terrain");
            foreach (Rigidbody b in bodies.ToArray())
            {
                if (b.isKinematic || b.m_GameObject == null || !b.m_GameObject.Live || b.resting && b.velocity == Vector3.zero)
                {
                    continue;
                }
                b.velocity += new Vector3(0f, -9.81f, 0f) * dt;
                Vector3 p = b.transform.position + b.velocity * dt;
                b.resting = false;
                if (Physics.Raycast(p + Vector3.up * 100f, Vector3.down, out RaycastHit hit, 200f, terrain) && hit.point.y >= p.y)
                {
                    p.y = hit.point.y;
                    b.velocity.y = 0f;
                    b.resting = true;
                }
                b.transform.position = p;
            }
            Joint.Hold();
        }

        // ForceMode.Force over one physics step.
        public void AddForce(Vector3 force)
        {
            velocity += force * (Time.fixedDeltaTime / Mathf.Max(mass, 1e-6f));
        }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 anchor;
        public Vector3 axis = Vector3.right;
        public Vector3 connectedAnchor;
        public bool autoConfigureConnectedAnchor = true;
        public bool enablePreprocessing = true;
        public float massScale = 1f;

        static readonly System.Collections.Generic.List<Joint> joints = new System.Collections.Generic.List<Joint>();
        Quaternion? relative;

        public Joint()
        {
            joints.Add(this);
        }

        // After the bodies moved: a joint's non-kinematic body keeps the rotation it had to the connected body when
        // first held, and its anchor on the connected body's anchor (the locked motions the game's joints use).
        internal static void Hold()
        {
            joints.RemoveAll(j => j.destroyed);
            foreach (Joint j in joints)
            {
                Rigidbody body = j.GetComponent<Rigidbody>();
                if (j.connectedBody == null || j.connectedBody.destroyed || body == null || body.isKinematic || !j.m_GameObject.Live)
                {
                    continue;
                }
                Transform t = j.transform, other = j.connectedBody.transform;
                j.relative ??= Quaternion.Inverse(other.rotation) * t.rotation;
                t.rotation = other.rotation * j.relative.Value;
                t.position += other.TransformPoint(j.connectedAnchor) - t.TransformPoint(j.anchor);
                body.velocity = j.connectedBody.velocity;
            }
        }
    }

    public class FixedJoint : Joint
    {
    }

    public enum ConfigurableJointMotion
    {
        Locked = 0,
        Limited = 1,
        Free = 2
    }

    public enum RotationDriveMode
    {
        XYAndZ = 0,
        Slerp = 1
    }

    [Serializable]
    public struct SoftJointLimit
    {
        public float limit;
    }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis = Vector3.up;
        public ConfigurableJointMotion xMotion;
        public ConfigurableJointMotion yMotion;
        public ConfigurableJointMotion zMotion;
        public ConfigurableJointMotion angularXMotion;
        public ConfigurableJointMotion angularYMotion;
        public ConfigurableJointMotion angularZMotion;
        public SoftJointLimit angularYLimit;
        public SoftJointLimit angularZLimit;
        public RotationDriveMode rotationDriveMode;
    }

    public struct ContactPoint
    {
        public Vector3 point;
        public Vector3 normal;
        public Collider otherCollider;
    }

    public class Collision
    {
        public ContactPoint[] contacts = new ContactPoint[0];
    }
}
