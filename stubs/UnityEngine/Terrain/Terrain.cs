// Stand-in for Unity's terrain: TerrainData keeps its heights, alphamaps and detail layers for real;
// Terrain samples heights (bilinear) and TerrainCollider is hit by rays that march over the heights.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Serializable]
    public class SplatPrototype
    {
        public Texture2D texture;
    }

    [Serializable]
    public class DetailPrototype
    {
        public GameObject prototype;
        public Texture2D prototypeTexture;
    }

    [Serializable]
    public struct TreeInstance
    {
        public Vector3 position;
        public float widthScale;
        public float heightScale;
        public float rotation;
        public Color32 color;
        public Color32 lightmapColor;
        public int prototypeIndex;
    }

    public class TerrainData : Object
    {
        [SerializeField] private int m_HeightmapResolution = 33;
        [SerializeField] private Vector3 m_Size = new Vector3(1000f, 600f, 1000f);
        [SerializeField] private int m_AlphamapResolution = 16;
        [SerializeField] private int m_DetailResolution = 16;
        [SerializeField] private int m_BaseMapResolution = 512;
        [SerializeField] private SplatPrototype[] m_SplatPrototypes = new SplatPrototype[0];
        [SerializeField] private DetailPrototype[] m_DetailPrototypes = new DetailPrototype[0];

        // heights[z, x] in 0..1 of size.y; alphamaps[z, x, layer]; details[layer][z, x].
        private float[,] heights;
        private float[,,] alphamaps;
        private int[][,] details;

        public int heightmapResolution
        {
            get { return m_HeightmapResolution; }
            // Any value of at least 2 is kept as given, unlike Unity, which clamps the resolution
            // to 33..4097 and rounds it to a power of two plus one; here the old heights are
            // dropped too, so the heightmap reads all zeros until set again.
            set { m_HeightmapResolution = Math.Max(value, 2); heights = null; }
        }

        public int heightmapWidth { get { return m_HeightmapResolution; } }
        public int heightmapHeight { get { return m_HeightmapResolution; } }
        public Vector3 size { get { return m_Size; } set { m_Size = value; } }
        public int baseMapResolution { get { return m_BaseMapResolution; } set { m_BaseMapResolution = value; } }

        public int alphamapResolution
        {
            get { return m_AlphamapResolution; }
            set { m_AlphamapResolution = Math.Max(value, 1); alphamaps = null; }
        }

        public int alphamapWidth { get { return m_AlphamapResolution; } }
        public int alphamapHeight { get { return m_AlphamapResolution; } }
        public int alphamapLayers { get { return m_SplatPrototypes.Length; } }

        public int detailResolution { get { return m_DetailResolution; } set { m_DetailResolution = Math.Max(value, 1); details = null; } }
        public int detailWidth { get { return m_DetailResolution; } }
        public int detailHeight { get { return m_DetailResolution; } }
        public DetailPrototype[] detailPrototypes { get { return m_DetailPrototypes; } set { m_DetailPrototypes = value ?? new DetailPrototype[0]; details = null; } }

        // Changing the layers keeps the weights of the layers that stay.
        public SplatPrototype[] splatPrototypes
        {
            get { return m_SplatPrototypes; }
            set
            {
                var old = Alphamaps();
                m_SplatPrototypes = value ?? new SplatPrototype[0];
                alphamaps = null;
                var maps = Alphamaps();
                int res = m_AlphamapResolution, layers = Math.Min(old.GetLength(2), maps.GetLength(2));
                for (int z = 0; z < res; z++)
                {
                    for (int x = 0; x < res; x++)
                    {
                        for (int l = 0; l < layers; l++)
                        {
                            maps[z, x, l] = old[z, x, l];
                        }
                    }
                }
            }
        }

        private float[,] Heights()
        {
            return heights ??= new float[m_HeightmapResolution, m_HeightmapResolution];
        }

        // A new alphamap is all first layer, as in Unity.
        private float[,,] Alphamaps()
        {
            if (alphamaps == null)
            {
                alphamaps = new float[m_AlphamapResolution, m_AlphamapResolution, m_SplatPrototypes.Length];
                if (m_SplatPrototypes.Length > 0)
                {
                    for (int z = 0; z < m_AlphamapResolution; z++)
                    {
                        for (int x = 0; x < m_AlphamapResolution; x++)
                        {
                            alphamaps[z, x, 0] = 1f;
                        }
                    }
                }
            }
            return alphamaps;
        }

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var source = Heights();
            var result = new float[height, width];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    result[y, x] = source[yBase + y, xBase + x];
                }
            }
            return result;
        }

        public void SetHeights(int xBase, int yBase, float[,] values)
        {
            var target = Heights();
            for (int y = 0; y < values.GetLength(0); y++)
            {
                for (int x = 0; x < values.GetLength(1); x++)
                {
                    target[yBase + y, xBase + x] = Mathf.Clamp01(values[y, x]);
                }
            }
        }

        // The normalized height at a normalized position, bilinear between the samples.
        public float GetInterpolatedHeight01(float u, float v)
        {
            var h = Heights();
            int last = m_HeightmapResolution - 1;
            float fx = Mathf.Clamp01(u) * last, fz = Mathf.Clamp01(v) * last;
            int x0 = Math.Min((int)fx, last - 1), z0 = Math.Min((int)fz, last - 1);
            float tx = fx - x0, tz = fz - z0;
            float a = h[z0, x0] + (h[z0, x0 + 1] - h[z0, x0]) * tx;
            float b = h[z0 + 1, x0] + (h[z0 + 1, x0 + 1] - h[z0 + 1, x0]) * tx;
            return a + (b - a) * tz;
        }

        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            var source = Alphamaps();
            int layers = source.GetLength(2);
            var result = new float[height, width, layers];
            for (int j = 0; j < height; j++)
            {
                for (int i = 0; i < width; i++)
                {
                    for (int l = 0; l < layers; l++)
                    {
                        result[j, i, l] = source[y + j, x + i, l];
                    }
                }
            }
            return result;
        }

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            var target = Alphamaps();
            int layers = Math.Min(map.GetLength(2), target.GetLength(2));
            for (int j = 0; j < map.GetLength(0); j++)
            {
                for (int i = 0; i < map.GetLength(1); i++)
                {
                    for (int l = 0; l < layers; l++)
                    {
                        target[y + j, x + i, l] = map[j, i, l];
                    }
                }
            }
        }

        public void SetDetailLayer(int xBase, int yBase, int layer, int[,] values)
        {
            details ??= new int[m_DetailPrototypes.Length][,];
            var target = details[layer] ??= new int[m_DetailResolution, m_DetailResolution];
            for (int y = 0; y < values.GetLength(0); y++)
            {
                for (int x = 0; x < values.GetLength(1); x++)
                {
                    target[yBase + y, xBase + x] = values[y, x];
                }
            }
        }
    }

    public class Terrain : Behaviour
    {
        public enum MaterialType
        {
            BuiltInStandard = 0,
            BuiltInLegacyDiffuse = 1,
            BuiltInLegacySpecular = 2,
            Custom = 3
        }

        [SerializeField] private TerrainData m_TerrainData;

        public TerrainData terrainData { get { return m_TerrainData; } set { m_TerrainData = value; } }
        public Material materialTemplate;
        public MaterialType materialType;
        public ReflectionProbeUsage reflectionProbeUsage;
        public float basemapDistance = 1000f;
        public float detailObjectDensity = 1f;
        public float detailObjectDistance = 80f;
        public bool castShadows = true;
        public bool collectDetailPatches = true;
        public bool drawHeightmap = true;
        public bool drawTreesAndFoliage = true;
        public Terrain leftNeighbor, topNeighbor, rightNeighbor, bottomNeighbor;

        public void SetNeighbors(Terrain left, Terrain top, Terrain right, Terrain bottom)
        {
            leftNeighbor = left;
            topNeighbor = top;
            rightNeighbor = right;
            bottomNeighbor = bottom;
        }

        /// <summary>
        /// Empty here, unlike Unity, where Flush pushes pending terrain changes to rendering;
        /// nothing is drawn in this stub.
        /// </summary>
        public void Flush()
        {
        }

        // The height at the world position's x/z, relative to the terrain's position, as in Unity.
        public float SampleHeight(Vector3 worldPosition)
        {
            if (m_TerrainData == null)
            {
                return 0f;
            }
            var local = worldPosition - transform.position;
            var size = m_TerrainData.size;
            return m_TerrainData.GetInterpolatedHeight01(local.x / size.x, local.z / size.z) * size.y;
        }
    }

    public class TerrainCollider : Collider
    {
        private Terrain Terrain { get { return GetComponent<Terrain>(); } }

        public override Bounds bounds
        {
            get
            {
                var terrain = Terrain;
                if (terrain == null || terrain.terrainData == null)
                {
                    return base.bounds;
                }
                var size = terrain.terrainData.size;
                return new Bounds(terrain.transform.position + size * 0.5f, size);
            }
        }

        // A box meets the terrain where its bottom is below the ground somewhere in its footprint
        // (sampled at the heightmap's spacing, at most 64 x 64 samples).
        internal override bool Overlaps(Bounds box)
        {
            var terrain = Terrain;
            if (terrain == null || terrain.terrainData == null || !bounds.Intersects(box))
            {
                return false;
            }
            var data = terrain.terrainData;
            float baseY = terrain.transform.position.y;
            var min = Vector3.Max(box.min, bounds.min);
            var max = Vector3.Min(box.max, bounds.max);
            float cell = data.size.x / (data.heightmapResolution - 1);
            int nx = Math.Min(64, (int)((max.x - min.x) / cell) + 1), nz = Math.Min(64, (int)((max.z - min.z) / cell) + 1);
            for (int i = 0; i <= nx; i++)
            {
                for (int j = 0; j <= nz; j++)
                {
                    var p = new Vector3(min.x + (max.x - min.x) * i / nx, 0f, min.z + (max.z - min.z) * j / nz);
                    if (box.min.y <= terrain.SampleHeight(p) + baseY)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // Marches along the ray over the terrain box in half-cell steps, then refines the crossing by bisection.
        internal override bool Raycast(Ray ray, float maxDistance, out float distance)
        {
            distance = 0f;
            var terrain = Terrain;
            if (terrain == null || terrain.terrainData == null)
            {
                return false;
            }
            var box = bounds;
            float t0 = 0f, t1 = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i];
                if (Math.Abs(d) < 1e-9f)
                {
                    if (o < box.min[i] || o > box.max[i])
                    {
                        return false;
                    }
                    continue;
                }
                float a = (box.min[i] - o) / d, b = (box.max[i] - o) / d;
                t0 = Math.Max(t0, Math.Min(a, b));
                t1 = Math.Min(t1, Math.Max(a, b));
            }
            if (t0 > t1)
            {
                return false;
            }
            var data = terrain.terrainData;
            float step = 0.5f * Math.Min(data.size.x, data.size.z) / (data.heightmapResolution - 1);
            float baseY = terrain.transform.position.y;
            float previous = t0;
            bool wasAbove = Above(terrain, ray.GetPoint(t0), baseY);
            for (float t = t0 + step; ; t += step)
            {
                t = Math.Min(t, t1);
                bool above = Above(terrain, ray.GetPoint(t), baseY);
                if (wasAbove && !above)
                {
                    float lo = previous, hi = t;
                    for (int i = 0; i < 20; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (Above(terrain, ray.GetPoint(mid), baseY))
                        {
                            lo = mid;
                        }
                        else
                        {
                            hi = mid;
                        }
                    }
                    distance = hi;
                    return true;
                }
                if (t >= t1)
                {
                    return false;
                }
                wasAbove = above;
                previous = t;
            }
        }

        private static bool Above(Terrain terrain, Vector3 point, float baseY)
        {
            return point.y > terrain.SampleHeight(point) + baseY;
        }
    }
}
