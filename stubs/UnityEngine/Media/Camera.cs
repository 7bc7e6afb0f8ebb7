// Stand-in for UnityEngine.Camera and GeometryUtility: a simple perspective (or orthographic) projection
// from the camera's transform, so that ScreenPointToRay and WorldToScreenPoint are inverse of each other.
using System;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public int cullingMask = -1;
        public RenderTexture targetTexture;
        private float fixedAspect;

        // The first enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var camera in FindObjectsOfType<Camera>())
                {
                    if (camera.isActiveAndEnabled && camera.tag == "MainCamera")
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Uses the whole screen or the whole target texture; Unity narrows this to the camera's
        /// viewport rect.
        /// </summary>
        public int pixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        public int pixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }

        public float aspect
        {
            get { return fixedAspect > 0f ? fixedAspect : pixelWidth / (float)Math.Max(pixelHeight, 1); }
            set { fixedAspect = value; }
        }

        /// <summary>
        /// Draws nothing here; Unity renders the camera's view once into its target.
        /// </summary>
        public void Render()
        {
        }

        // Half the view's height and width at distance 1 (perspective) or in world units (orthographic).
        private Vector2 HalfExtent()
        {
            float h = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(h * aspect, h);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var half = HalfExtent();
            float depth = orthographic ? 1f : local.z;
            float nx = local.x / (half.x * depth), ny = local.y / (half.y * depth);
            return new Vector3((nx + 1f) * 0.5f * pixelWidth, (ny + 1f) * 0.5f * pixelHeight, local.z);
        }

        // The ray starts on the near plane, as in Unity.
        public Ray ScreenPointToRay(Vector3 position)
        {
            var half = HalfExtent();
            float nx = position.x / pixelWidth * 2f - 1f, ny = position.y / pixelHeight * 2f - 1f;
            var rotation = transform.rotation;
            if (orthographic)
            {
                var origin = transform.position + rotation * new Vector3(nx * half.x, ny * half.y, nearClipPlane);
                return new Ray(origin, rotation * Vector3.forward);
            }
            var direction = rotation * new Vector3(nx * half.x, ny * half.y, 1f);
            return new Ray(transform.position + direction * nearClipPlane, direction);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            return new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
        }

        // The frustum's corners: near plane (i = 0..3) and far plane (i = 4..7), each going round the view.
        internal Vector3[] FrustumCorners()
        {
            var half = HalfExtent();
            var corners = new Vector3[8];
            float[] sx = { -1f, -1f, 1f, 1f }, sy = { -1f, 1f, 1f, -1f };
            for (int i = 0; i < 8; i++)
            {
                float d = i < 4 ? nearClipPlane : farClipPlane, scale = orthographic ? 1f : d;
                var local = new Vector3(sx[i % 4] * half.x * scale, sy[i % 4] * half.y * scale, d);
                corners[i] = transform.position + transform.rotation * local;
            }
            return corners;
        }
    }

    public static class GeometryUtility
    {
        // Left, right, bottom, top, near, far; normals point into the frustum.
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            var c = camera.FrustumCorners();
            var center = Vector3.zero;
            foreach (var p in c)
            {
                center += p / 8f;
            }
            return new[]
            {
                Inward(c[0], c[1], c[5], center), Inward(c[2], c[3], c[7], center),
                Inward(c[3], c[0], c[4], center), Inward(c[1], c[2], c[6], center),
                Inward(c[0], c[1], c[2], center), Inward(c[4], c[5], c[6], center)
            };
        }

        private static Plane Inward(Vector3 a, Vector3 b, Vector3 c, Vector3 inside)
        {
            var normal = Vector3.Cross(b - a, c - a).normalized;
            if (Vector3.Dot(normal, inside - a) < 0f)
            {
                normal = -normal;
            }
            return new Plane(normal, a);
        }

        // The box is outside when its corner furthest along a plane's normal is behind that plane.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var plane in planes)
            {
                var n = plane.normal;
                var far = new Vector3(n.x >= 0f ? bounds.max.x : bounds.min.x, n.y >= 0f ? bounds.max.y : bounds.min.y, n.z >= 0f ? bounds.max.z : bounds.min.z);
                if (plane.GetDistanceToPoint(far) < 0f)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
