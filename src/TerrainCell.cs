/*
 * Keeps editable copies of one Unity terrain tile's height, splat (texture weight) and detail
 * maps, lets callers change them in memory, and uploads them back to the TerrainData. Writers
 * record each touched cell through the AddChanged methods, which grow a bounding rectangle.
 * UpdateHeightMap, RepaintImmediate and RedrawDetails then upload only that rectangle or the whole
 * map, and clear the rectangle. Procedural painting and tree placement sample PerlinHelper at
 * world coordinates, so neighbouring tiles join without seams. Each frame, Update hides the tile's
 * rendering while it is outside the camera frustum, using bounds computed on a full height upload.
 */
using System;
using Assets.Scripts;
using UnityEngine;

public class TerrainCell : MonoBehaviour
{
    /// <summary>
    /// Filled from GetAlphamaps and indexed [row, column, layer], where the second index runs along
    /// the terrain's X direction.
    /// </summary>
    public float[,,] SplatMaps;
    /// <summary>
    /// Starts all zero rather than read from the terrain; indexed [row, column, layer] like the
    /// other maps.
    /// </summary>
    public int[,,] Details;
    public float[,] Heights;
    /// <summary>
    /// Splat layer count, cached so the per-point loops need not query TerrainData.
    /// </summary>
    int _splatPrototypes;
    bool _isSurrounding;
    public static int MudLayer = 3;

    public int Row, Column;

    /// <summary>
    /// Same setup as SetData, except that Row and Column are not set.
    /// </summary>
    public TerrainCell(Terrain terrain, int x, int y, bool isSurrounding)
    {
        _isSurrounding = isSurrounding;
        Terrain = terrain;
        Data = terrain.terrainData;
        Size = Data.size;
        SplatMaps = Data.GetAlphamaps(0, 0, Data.alphamapWidth, Data.alphamapHeight);
        Heights = Data.GetHeights(0, 0, Data.heightmapWidth, Data.heightmapHeight);
        Details = new int[Data.detailWidth, Data.detailHeight, Data.detailPrototypes.Length];

        _splatPrototypes = Data.splatPrototypes.Length;
        X = x;
        Y = y;
        // x2 and y2 close the world-space rectangle that HasPoint tests.
        x2 = x + Data.size.x;
        y2 = y + Data.size.z;
    }

    public Terrain Terrain { get; private set; }
    public TerrainData Data { get; private set; }
    public Vector3 Size { get; private set; }
    public int X { get; private set; }
    public int Y { get; private set; }
    public Transform Container { get; private set; }

    private float x2, y2;
    Bounds _bounds;
    Vector4? changedSplatBounds;
    Vector4? changedBounds;
    Vector4? changedDetailsBounds;

    /// <summary>
    /// Does nothing until both SavesManager flags are set. _bounds is only assigned by a full
    /// UpdateHeightMap upload, so before that the frustum test sees default bounds. The heightmap
    /// keeps drawing off-screen while the minimap is visible; trees and foliage need both the
    /// frustum and the season setting.
    /// </summary>
    public void Update()
    {
        if (SavesManager.InitializedScene && SavesManager.MasterRoadCreated)
        {
            bool isInside = CameraController.IsInsideFrustum(_bounds);
            Terrain.drawHeightmap = isInside || UnitySingleton<MiniMap>.Instance.Visible;
            Terrain.drawTreesAndFoliage = SeasonsManager.Instance.DrawTreesAndFoliage && isInside;
            Container.gameObject.SetActive(isInside);
        }
    }

    /// <summary>
    /// Creates an empty child at the terrain's origin and stores it as Container, which Update
    /// switches on and off with frustum visibility.
    /// </summary>
    void Start()
    {
        var go = new GameObject("Container");
        go.transform.SetParent(Terrain.transform);
        go.transform.localPosition = Vector3.zero;
        Container = go.transform;
    }

    /// <summary>
    /// Re-reads all maps from the terrain, replacing any in-memory edits.
    /// </summary>
    public void SetData(Terrain terrain, int x, int y, bool isSurrounding, int row, int column)
    {
        _isSurrounding = isSurrounding;
        Terrain = terrain;
        Data = terrain.terrainData;
        Size = Data.size;
        SplatMaps = Data.GetAlphamaps(0, 0, Data.alphamapWidth, Data.alphamapHeight);
        Heights = Data.GetHeights(0, 0, Data.heightmapWidth, Data.heightmapHeight);
        Details = new int[Data.detailWidth, Data.detailHeight, Data.detailPrototypes.Length];

        _splatPrototypes = Data.splatPrototypes.Length;
        X = x;
        Y = y;
        Row = row;
        Column = column;
        x2 = x + Data.size.x;
        y2 = y + Data.size.z;
    }

    /// <summary>
    /// Offsets local indices by the tile origin so the same world point gives the same value in any
    /// tile. With inverse, the value is flipped before scaling: 0.3 with multip 2 gives 1.4.
    /// </summary>
    public float GetNoise(int x, int z, PerlinHelper.PerlinOctave[] octaves, bool inverse = false, float multip = 1f)
    {
        float noise = PerlinHelper.Get(x + X, z + Y, octaves);
        if (inverse)
        {
            noise = 1 - noise;
        }
        noise *= multip;

        return noise;
    }

    /// <summary>
    /// Overwrites only layer text; no normalization happens here. The map's second index is the
    /// terrain X direction, hence the call GetNoise(z, x).
    /// </summary>
    public void PaintSplats(int text, PerlinHelper.PerlinOctave[] octaves, bool inverse = false, float multip = 1)
    {
        for (var z = 0; z < SplatMaps.GetLength(1); z++)
        {
            for (var x = 0; x < SplatMaps.GetLength(0); x++)
            {
                SplatMaps[x, z, text] = GetNoise(z, x, octaves, inverse, multip);
            }
        }
    }

    /// <summary>
    /// Raises the bottom layer below height 0.26 while keeping each point's total weight unchanged.
    /// </summary>
    public void PaintRiver(int bottom)
    {
        for (var z = 0; z < SplatMaps.GetLength(1); z++)
        {
            for (var x = 0; x < SplatMaps.GetLength(0); x++)
            {
                var h = Heights[x, z];
                if (h <= 0.26f)
                {
                    // Weight 0.75 up to height 0.24, then a linear ramp down to 0 at 0.26: height
                    // 0.25 gives 0.375.
                    var noise = h <= 0.24f ? 0.75f : 0.75f - (h - 0.24f) * 37.5f;
                    // Never lowers a bottom weight that is already higher.
                    if (noise < SplatMaps[x, z, bottom])
                    {
                        continue;
                    }
                    // The other layers shared 1 - old bottom weight; scaling by this factor makes
                    // them share 1 - noise. Example: old 0.2 and noise 0.75 give a factor of
                    // 0.3125, so the others' 0.8 becomes 0.25 and the point still sums to 1.
                    var invNoise = (1f - noise) / (1f - SplatMaps[x, z, bottom]);

                    for (var i = 0; i < _splatPrototypes; i++)
                    {
                        if (i != bottom)
                        {
                            SplatMaps[x, z, i] = SplatMaps[x, z, i] * invNoise;
                        }
                        else
                        {
                            SplatMaps[x, z, bottom] = noise;
                        }
                    }
                }
            }
        }
    }

    public void ClearSplats()
    {
        for (var z = 0; z < SplatMaps.GetLength(1); z++)
        {
            for (var x = 0; x < SplatMaps.GetLength(0); x++)
            {
                for (var i = 0; i < _splatPrototypes; i++)
                {
                    SplatMaps[x, z, i] = 0;
                }
            }
        }
    }

    /// <summary>
    /// Rescales each point's layer weights so they add up to 1; a point that already sums to
    /// exactly 1 is skipped.
    /// </summary>
    public void NormalizeSplats()
    {
        for (var x = 0; x < SplatMaps.GetLength(0); x++)
        {
            for (var y = 0; y < SplatMaps.GetLength(0); y++)
            {
                // Get sum of all textures
                var total = 0.0f;
                for (var i = 0; i < _splatPrototypes; i++)
                {
                    total += SplatMaps[x, y, i];
                }

                if (total != 1)
                {
                    // Normalize so that sum of all texture weights = 1
                    var nTotal = 1.0f/total;
                    for (var i = 0; i < _splatPrototypes; i++)
                    {
                        SplatMaps[x, y, i] *= nTotal;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Recording the point lets RepaintImmediate upload just the changed rectangle.
    /// </summary>
    public void SetSplat(int x, int z, int layer, float value)
    {
        SplatMaps[x, z, layer] = value;
        AddChangedSplatPos(new Vector2(x, z));
    }

    /// <summary>
    /// Without force, uploads only the recorded rectangle; with force, or when nothing is recorded,
    /// uploads the whole map. The record is cleared either way.
    /// </summary>
    public void RepaintImmediate(bool force = false)
    {
        if (!force && changedSplatBounds != null)
        {
            // Vector x and z hold the min and max of the first array index, y and w those of the
            // second. Both ends are inclusive, so bounds (10, 20, 12, 25) copy a 3 by 6 block.
            var fromX = (int)changedSplatBounds.Value.x;
            var toX = (int)changedSplatBounds.Value.z;
            var fromY = (int)changedSplatBounds.Value.y;
            var toY = (int)changedSplatBounds.Value.w;

            var subArray = new float[toX - fromX + 1, toY - fromY + 1, SplatMaps.GetLength(2)];
            for (var x = 0; x < subArray.GetLength(0); x++)
            {
                for (var y = 0; y < subArray.GetLength(1); y++)
                {
                    for (var z = 0; z < subArray.GetLength(2); z++)
                    {
                        subArray[x, y, z] = SplatMaps[x + fromX, y + fromY, z];
                    }
                }
            }
            // Unity's first offset argument corresponds to the map's second index, so the offsets
            // are passed in swapped order.
            Data.SetAlphamaps(fromY, fromX, subArray);
        }
        else
        {
            Data.SetAlphamaps(0, 0, SplatMaps);
        }
        changedSplatBounds = null;
    }

    /// <summary>
    /// Writes the edited Heights back; returns at once when there is no terrain.
    /// </summary>
    public void UpdateHeightMap()
    {
        if (Terrain == null)
        {
            return;
        }
        // Falls back to a full upload when nothing is recorded or the rectangle covers more than
        // half the map; on a 513 by 513 map that limit is 131584 cells. The area here leaves out
        // the +1 of the inclusive ends.
        if (changedBounds == null || (changedBounds.Value.z - changedBounds.Value.x) * (changedBounds.Value.w - changedBounds.Value.y) > Heights.GetLength(0) * Heights.GetLength(1) / 2)
        {
            Data.SetHeights(0, 0, Heights);

            var terrainCollider = Terrain.gameObject.GetComponent<TerrainCollider>();
            // Toggles the collider off and on, then takes its bounds, raised 5 units above the
            // top, as the box Update tests against the camera frustum. Only the full upload
            // refreshes _bounds.
            terrainCollider.enabled = false;
            terrainCollider.enabled = true;
            Bounds bounds = Terrain.GetComponent<TerrainCollider>().bounds;
            bounds.Encapsulate(bounds.max + Vector3.up * 5f);
            _bounds = bounds;
        }
        else
        {
            var fromX = (int)changedBounds.Value.x;
            var toX = (int)changedBounds.Value.z;
            var fromY = (int)changedBounds.Value.y;
            var toY = (int)changedBounds.Value.w;

            var subArray = new float[toX - fromX + 1, toY - fromY + 1];
            for (var x = 0; x < subArray.GetLength(0); x++)
            {
                for (var y = 0; y < subArray.GetLength(1); y++)
                {
                    subArray[x, y] = Heights[x + fromX, y + fromY];
                }
            }
            // Offsets are swapped as in RepaintImmediate.
            Data.SetHeights(fromY, fromX, subArray);
        }
        changedBounds = null;
    }

    /// <summary>
    /// Grows the height change rectangle to include v; the first point makes a zero-size rectangle.
    /// AddChangedSplatPos and AddChangedDetailPos do the same for their maps.
    /// </summary>
    public void AddChangedPos(Vector2 v)
    {
        if (changedBounds == null)
        {
            changedBounds = new Vector4(v.x, v.y, v.x, v.y);
        }
        else
        {
            var cb = changedBounds.Value;
            if (v.x < cb.x) cb.x = v.x;
            if (v.x > cb.z) cb.z = v.x;
            if (v.y < cb.y) cb.y = v.y;
            if (v.y > cb.w) cb.w = v.y;
            changedBounds = cb;
        }
    }

    public void AddChangedSplatPos(Vector2 v)
    {
        if (changedSplatBounds == null)
        {
            changedSplatBounds = new Vector4(v.x, v.y, v.x, v.y);
        }
        else
        {
            var cb = changedSplatBounds.Value;
            if (v.x < cb.x) cb.x = v.x;
            if (v.x > cb.z) cb.z = v.x;
            if (v.y < cb.y) cb.y = v.y;
            if (v.y > cb.w) cb.w = v.y;
            changedSplatBounds = cb;
        }
    }

    public void AddChangedDetailPos(Vector2 v)
    {
        if (changedDetailsBounds == null)
        {
            changedDetailsBounds = new Vector4(v.x, v.y, v.x, v.y);
        }
        else
        {
            var cb = changedDetailsBounds.Value;
            if (v.x < cb.x) cb.x = v.x;
            if (v.x > cb.z) cb.z = v.x;
            if (v.y < cb.y) cb.y = v.y;
            if (v.y > cb.w) cb.w = v.y;
            changedDetailsBounds = cb;
        }
    }

    /// <summary>
    /// SetDetailLayer takes one layer at a time, so each layer is copied into a 2D array and
    /// uploaded on its own. The upload covers the whole map or just the recorded rectangle, by the
    /// same half-area rule as UpdateHeightMap.
    /// </summary>
    public void RedrawDetails()
    {
        int[,] subArray = null;
        if (changedDetailsBounds == null || (changedDetailsBounds.Value.z - changedDetailsBounds.Value.x) * (changedDetailsBounds.Value.w - changedDetailsBounds.Value.y) > Details.GetLength(0) * Details.GetLength(1) / 2)
        {
            for (int i = 0; i < Details.GetLength(2); i++)
            {
                subArray = new int[Details.GetLength(0), Details.GetLength(1)];
                for (var x = 0; x < subArray.GetLength(0); x++)
                {
                    for (var y = 0; y < subArray.GetLength(1); y++)
                    {
                        subArray[x, y] = Details[x, y, i];
                    }
                }
                Data.SetDetailLayer(0, 0, i, subArray);
            }
        }
        else
        {
            var fromX = (int)changedDetailsBounds.Value.x;
            var toX = (int)changedDetailsBounds.Value.z;
            var fromY = (int)changedDetailsBounds.Value.y;
            var toY = (int)changedDetailsBounds.Value.w;

            subArray = new int[toX - fromX + 1, toY - fromY + 1];

            for (var z = 0; z < Details.GetLength(2); z++)
            {
                for (var x = 0; x < subArray.GetLength(0); x++)
                {
                    for (var y = 0; y < subArray.GetLength(1); y++)
                    {
                        subArray[x, y] = Details[x + fromX, y + fromY, z];
                    }
                }
                Data.SetDetailLayer(fromY, fromX, z, subArray);
            }
        }
        changedDetailsBounds = null;
    }

    /// <summary>
    /// Inclusive on every edge, so a point on a shared border belongs to both neighbouring tiles.
    /// </summary>
    public bool HasPoint(Vector3 v)
    {
        return v.x >= X && v.x <= x2 && v.z >= Y && v.z <= y2;
    }

    /// <summary>
    /// Walks the heightmap on a coarse grid and places spruce, fir or birch trees through
    /// SeasonsManager, placing more trees where the octave noise is low. The Random restarts from
    /// PerlinHelper.Seed on every call, so the same heights and seed give the same trees.
    /// </summary>
    public void GneerateNewTrees(PerlinHelper.PerlinOctave[] octaves)
    {
        var random = new System.Random(PerlinHelper.Seed);

        var deltaX = 4;
        var deltaY = 10;
        var deltaZ = 10;

        // i, the second heightmap index, steps by deltaY after each row, and j steps by deltaZ;
        // both use the value last set in the body. A margin of deltaX is kept at every edge.
        for (var i = deltaX; i < Heights.GetLength(1) - deltaX; )
        {
            for (var j = deltaX; j < Heights.GetLength(0) - deltaX; j += deltaZ)
            {
                var height = Heights[j, i];
                // Underwater points place nothing and skip the spacing update and the doubling
                // below, so j advances by the previous step.
                if (height <= TerrainGenerator.WaterHeight)
                {
                    continue;
                }
                var noise = PerlinHelper.Get(i + X, j + Y, octaves);
                // The jitter lies in [0, 8); subtracting deltaX later puts a tree up to 4 units
                // either side of the grid point.
                var offset = new Vector2((float)random.NextDouble(), (float)random.NextDouble()) * deltaX * 2;
                // Default spacing is 12. A fir shrinks it to 5, and surrounding tiles double
                // whatever was chosen: a fir on a surrounding tile gives 10.
                deltaY = 12;
                deltaZ = 12;
                // Each branch draws a fresh number, so the checks are independent. With noise 0.3
                // a spruce needs a draw above 0.69 (plus a flat 3% chance), a fir above 0.75 and a
                // birch above 0.9. From noise of about 0.44 upward only the 3% spruce chance
                // remains, since NextDouble stays below 1.
                if (random.NextDouble() > noise * 2.3f || random.NextDouble() < 0.03f)
                {
                    var heighScale = (float)random.NextDouble() * 0.5f + 0.7f;
                    var widthScale = (float)random.NextDouble() * heighScale * 0.4f + 0.7f;
                    // Only this branch sets ignorePhysics, taken from _isSurrounding.
                    EnviroTreeInfo info = new EnviroTreeInfo()
                    {
                        heightScale = heighScale,
                        widthScale = widthScale,
                        rotation = (float)random.NextDouble() * 360,
                        ignorePhysics = _isSurrounding,
                        position = new Vector3(i + offset.x - deltaX + X, 0, j + offset.y - deltaX + Y)
                    };

                    SeasonsManager.Instance.AddTree(info, random, (byte)EnviroTreeType.Spruce);
                }
                else if (random.NextDouble() > noise * 2.5f)
                {
                    var heighScale = (float)random.NextDouble() * 0.5f + 0.7f;
                    var widthScale = (float)random.NextDouble() * heighScale * 0.4f + 0.7f;

                    EnviroTreeInfo info = new EnviroTreeInfo()
                    {
                        heightScale = heighScale,
                        widthScale = widthScale,
                        rotation = (float)random.NextDouble() * 360,
                        position = new Vector3(i + offset.x - deltaX + X, 0, j + offset.y - deltaX + Y),
                        Type = (int)EnviroTreeType.Fir
                    };

                    SeasonsManager.Instance.AddTree(info, random, (byte)EnviroTreeType.Fir);

                    deltaY = 5;
                    deltaZ = 5;
                }
                else if (random.NextDouble() > noise * 3)
                {
                    var heighScale = (float)random.NextDouble() * 0.5f + 0.7f;
                    var widthScale = (float)random.NextDouble() * heighScale * 0.4f + 0.7f;

                    EnviroTreeInfo info = new EnviroTreeInfo()
                    {
                        heightScale = heighScale,
                        widthScale = widthScale,
                        rotation = (float)random.NextDouble() * 360,
                        position = new Vector3(i + offset.x - deltaX + X, 0, j + offset.y - deltaX + Y),
                        Type = (int)EnviroTreeType.Birch
                    };

                    SeasonsManager.Instance.AddTree(info, random, (byte)EnviroTreeType.Birch);
                }
                if (_isSurrounding)
                {
                    deltaY *= 2;
                    deltaZ *= 2;
                }
            }
            i += deltaY;
        }
    }

    public override string ToString()
    {
        return Terrain.gameObject.name + ", X: " + X + ", Y:" + Y;
    }

    public float[,] HeightBackup;
    /// <summary>
    /// Array.Copy treats both arrays as flat sequences of equal length, so the whole grid is
    /// copied.
    /// </summary>
    public void BackupHeights()
    {
        HeightBackup = new float[Heights.GetLength(0), Heights.GetLength(1)];
        Array.Copy(Heights, 0, HeightBackup, 0, Heights.Length);
    }

    public float[,,] SplatBackups;

    /// <summary>
    /// Stores an independent copy, so later painting leaves the backup unchanged.
    /// </summary>
    public void BackupSplats()
    {
        SplatBackups = CopySplatArray();
    }

    /// <summary>
    /// Copies every element of all three dimensions into a new array of the same shape.
    /// </summary>
    private float[,,] CopySplatArray()
    {
        var mass = new float[SplatMaps.GetLength(0), SplatMaps.GetLength(1), SplatMaps.GetLength(2)];

        for (var i = 0; i < SplatMaps.GetLength(0); i++)
        {
            for (var j = 0; j < SplatMaps.GetLength(1); j++)
            {
                for (var k = 0; k < SplatMaps.GetLength(2); k++)
                {
                    mass[i, j, k] = SplatMaps[i, j, k];
                }
            }
        }

        return mass;
    }
}
