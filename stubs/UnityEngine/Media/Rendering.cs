// Stand-in for Unity's rendering objects (renderers, meshes, materials, shaders, compute, Graphics):
// they keep the values the code sets and return them; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        BlendProbesAndSkybox = 2,
        Simple = 3
    }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector2[] m_UV = new Vector2[0];
        private Vector2[] m_UV2 = new Vector2[0];
        private Color[] m_Colors = new Color[0];
        private int[] m_Triangles = new int[0];

        public Bounds bounds { get; set; }
        public int vertexCount { get { return m_Vertices.Length; } }

        // Setting the vertices recalculates the bounds, as in Unity.
        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set { m_Vertices = (Vector3[])value.Clone(); RecalculateBounds(); }
        }

        public Vector3[] normals { get { return (Vector3[])m_Normals.Clone(); } set { m_Normals = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])m_UV.Clone(); } set { m_UV = (Vector2[])value.Clone(); } }
        public Vector2[] uv2 { get { return (Vector2[])m_UV2.Clone(); } set { m_UV2 = (Vector2[])value.Clone(); } }
        public Color[] colors { get { return (Color[])m_Colors.Clone(); } set { m_Colors = (Color[])value.Clone(); } }
        public int[] triangles { get { return (int[])m_Triangles.Clone(); } set { m_Triangles = (int[])value.Clone(); } }

        public Color32[] colors32
        {
            get { return Array.ConvertAll(m_Colors, c => (Color32)c); }
            set { m_Colors = Array.ConvertAll(value, c => (Color)c); }
        }

        /// <summary>
        /// The submesh argument is ignored and the count is of every triangle index in the mesh,
        /// whereas Unity counts only the given submesh's indices.
        /// </summary>
        public uint GetIndexCount(int submesh)
        {
            return (uint)m_Triangles.Length;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }

        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            var result = new Vector3[m_Vertices.Length];
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                var n = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                result[a] += n;
                result[b] += n;
                result[c] += n;
            }
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = result[i].normalized;
            }
            m_Normals = result;
        }

        /// <summary>
        /// This body is empty, so no tangents are computed or kept here, unlike Unity, which fills
        /// the mesh's tangents from its normals and UVs.
        /// </summary>
        public void RecalculateTangents()
        {
        }

        internal Mesh Copy()
        {
            var copy = new Mesh();
            CopyTo(copy);
            return copy;
        }

        internal void CopyTo(Mesh target)
        {
            target.name = name;
            target.m_Vertices = m_Vertices;
            target.m_Normals = m_Normals;
            target.m_UV = m_UV;
            target.m_UV2 = m_UV2;
            target.m_Colors = m_Colors;
            target.m_Triangles = m_Triangles;
            target.bounds = bounds;
        }
    }

    public class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;
        private bool instanced;

        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; instanced = false; } }

        // As in Unity: the first use of mesh gives this filter its own copy.
        public Mesh mesh
        {
            get
            {
                if (!instanced)
                {
                    m_Mesh = m_Mesh != null ? m_Mesh.Copy() : new Mesh();
                    instanced = true;
                }
                return m_Mesh;
            }
            set { m_Mesh = value; instanced = true; }
        }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetColor(string name, Color value) { values[name] = value; }
        public void SetFloat(string name, float value) { values[name] = value; }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        private bool instanced;
        private MaterialPropertyBlock block;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        /// <summary>
        /// This is true when the renderer is enabled and its object is active in the hierarchy;
        /// Unity's isVisible instead asks whether any camera sees the renderer, so here it holds
        /// even with no camera.
        /// </summary>
        public bool isVisible { get { return m_Enabled && gameObject.activeInHierarchy; } }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set { SetFirst(value); }
        }

        public Material[] sharedMaterials { get { return (Material[])m_Materials.Clone(); } set { m_Materials = (Material[])value.Clone(); } }

        // As in Unity: the first use of material(s) gives this renderer its own copies.
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set { SetFirst(value); }
        }

        public Material[] materials
        {
            get { Instance(); return sharedMaterials; }
            set { sharedMaterials = value; instanced = true; }
        }

        private void SetFirst(Material value)
        {
            if (m_Materials.Length == 0)
            {
                m_Materials = new Material[1];
            }
            m_Materials[0] = value;
        }

        private void Instance()
        {
            if (!instanced)
            {
                for (int i = 0; i < m_Materials.Length; i++)
                {
                    m_Materials[i] = m_Materials[i] != null ? new Material(m_Materials[i]) : null;
                }
                instanced = true;
            }
        }

        protected virtual Mesh BoundsMesh { get { return GetComponent<MeshFilter>()?.sharedMesh; } }

        // The mesh's bounds under the transform (a point at the position without a mesh).
        public Bounds bounds
        {
            get
            {
                var mesh = BoundsMesh;
                if (mesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                var local = mesh.bounds;
                var result = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                var e = local.extents;
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    result.Encapsulate(transform.TransformPoint(local.center + corner));
                }
                return result;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new MaterialPropertyBlock();
            foreach (var pair in properties.values)
            {
                block.values[pair.Key] = pair.Value;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.values.Clear();
            if (block != null)
            {
                foreach (var pair in block.values)
                {
                    dest.values[pair.Key] = pair.Value;
                }
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; } }

        protected override Mesh BoundsMesh { get { return m_Mesh; } }

        // No skinning here: the baked mesh is the shared mesh as it is.
        public void BakeMesh(Mesh mesh)
        {
            if (m_Mesh != null && mesh != null)
            {
                m_Mesh.CopyTo(mesh);
            }
        }
    }

    public class BillboardAsset : Object
    {
        public float width = 1f;
        public float height = 1f;
        public float bottom;
        [SerializeField] private Vector4[] m_ImageTexCoords = new Vector4[0];

        public Vector4[] GetImageTexCoords()
        {
            return (Vector4[])m_ImageTexCoords.Clone();
        }
    }

    public class BillboardRenderer : Renderer
    {
        public BillboardAsset billboard;
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        internal static readonly Dictionary<string, float> globalFloats = new Dictionary<string, float>();

        // Shaders are not here: Find gives one shader object per name.
        public static Shader Find(string name)
        {
            lock (shaders)
            {
                if (!shaders.TryGetValue(name, out var shader))
                {
                    shader = new Shader { name = name };
                    shaders[name] = shader;
                }
                return shader;
            }
        }

        public static void SetGlobalFloat(string name, float value)
        {
            globalFloats[name] = value;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader;
        public bool enableInstancing;

        public Material()
        {
        }

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            enableInstancing = source.enableInstancing;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Color color { get { return GetValue("_Color", Color.white); } set { values["_Color"] = value; } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { values["_MainTex"] = value; } }

        private T GetValue<T>(string name, T fallback)
        {
            return values.TryGetValue(name, out var v) && v is T t ? t : fallback;
        }

        // The shader's properties are unknown here: every property is taken to exist.
        public bool HasProperty(string name) { return true; }
        public void SetColor(string name, Color value) { values[name] = value; }
        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetVector(string name, Vector4 value) { values[name] = value; }
        public void SetVectorArray(string name, Vector4[] value) { values[name] = value.Clone(); }
        public void SetTexture(string name, Texture value) { values[name] = value; }
        public Texture GetTexture(string name) { return GetValue<Texture>(name, null); }
        public void SetTextureOffset(string name, Vector2 value) { values[name + "_ST_Offset"] = value; }
        public void SetBuffer(string name, ComputeBuffer value) { values[name] = value; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
    }

    public enum ComputeBufferType
    {
        Default = 0,
        Raw = 1,
        Append = 2,
        Counter = 4,
        IndirectArguments = 256
    }

    public class ComputeBuffer
    {
        private Array data;

        public int count { get; private set; }
        public int stride { get; private set; }

        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default)
        {
        }

        /// <summary>
        /// The type argument is ignored, so Append, Counter or IndirectArguments buffers behave
        /// like plain ones, and no memory is sized by count and stride.
        /// </summary>
        public ComputeBuffer(int count, int stride, ComputeBufferType type)
        {
            this.count = count;
            this.stride = stride;
        }

        public void SetData(Array values)
        {
            data = (Array)values.Clone();
        }

        // Gives back what was set (no kernel runs here).
        public void GetData(Array values)
        {
            if (data != null)
            {
                Array.Copy(data, values, Math.Min(data.Length, values.Length));
            }
        }

        public void Release()
        {
            data = null;
        }
    }

    public class ComputeShader : Object
    {
        private readonly List<string> kernels = new List<string>();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>
        /// Any name is accepted: a new name is added and gets the next index (the first gives 0, a
        /// second gives 1, a repeat gives the same number), unlike Unity, which reports an error
        /// for a kernel the shader does not have.
        /// </summary>
        public int FindKernel(string name)
        {
            if (!kernels.Contains(name))
            {
                kernels.Add(name);
            }
            return kernels.IndexOf(name);
        }

        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetInt(string name, int value) { values[name] = value; }
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) { values[kernelIndex + "/" + name] = buffer; }

        // SystemInfo.supportsComputeShaders is false; the game takes its CPU path, so nothing runs here.
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
        }
    }

    public static class Graphics
    {
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer)
        {
        }

        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, ComputeBuffer bufferWithArgs,
            int argsOffset, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer)
        {
        }
    }
}
