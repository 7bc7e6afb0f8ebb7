/*
 * Builds and edits procedural terrain held as a grid of TerrainCell objects, filling each cell's
 * height, splat (texture blend) and detail arrays and then changing rectangular world regions of
 * them. Init must run first: it caches the terrain data resolutions, a texture-name-to-layer map
 * and the world bounds, loads the compute shader, and seeds both PerlinHelper and the shader
 * through SetSeed. Height and splat generation use compute kernels when the platform supports them
 * and otherwise fall back to CPU noise, often on a thread-pool worker. Most passes queue finished
 * cells on TerrainGrid's heightmap, repaint or detail queues rather than applying them to the
 * engine terrain. Region edits turn world x/z into array indices, walk across cell borders, and
 * queue the cells they touch; analysis methods read heights back through GetHeightValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using Random = UnityEngine.Random;

public static class TerrainGenerator
{
    /// <summary>
    /// Normalized threshold compared with cell.Heights values in generation, detail painting and
    /// the water-coverage retry test.
    /// </summary>
    public static float WaterHeight = 0.3f; //normalized
    /// <summary>
    /// World-space threshold; only IsWater(Bounds) uses it, against heights already scaled by
    /// CellSize.y and offset by _y.
    /// </summary>
    public static float WaterHeightAbsolute = -0.3f;

    /// <summary>
    /// Indexed [k, j] as passed to Init; every whole-grid pass walks both dimensions in that order.
    /// </summary>
    private static TerrainCell[,] _cells;
    /// <summary>
    /// Size of the grid's terrain data, so every cell is taken to share it; x and z turn world
    /// positions into array indices, y turns normalized heights into world heights.
    /// </summary>
    public static Vector3 CellSize; 
    private static int _alphamapResolution;
    private static int _heightmapResolution;
    private static int _detailResolution;
    public static int AlphamapLayers;
    /// <summary>
    /// Vertical world offset added to scaled heights and subtracted again when ChangeTerrainInner
    /// works in absolute units.
    /// </summary>
    private static float _y;
    /// <summary>
    /// Maps a splat texture name to the first layer index carrying it.
    /// </summary>
    private static Dictionary<string, int> _splatTextureIndexes;
    private static TerrainGrid _grid;

    /// <summary>
    /// Edge length of a height-kernel thread group; GeneratingHeight pads the buffer resolution up
    /// to a multiple of it.
    /// </summary>
    public static int HeightThreadGroupSize = 8;
    /// <summary>
    /// World rectangle spanning the inner cells; its y range is 0 to 1,000,000, so Contains
    /// effectively tests x and z only for points at or above zero.
    /// </summary>
    public static Bounds Bounds;

    private static Bounds _scrollBounds;

    //shader
    private static ComputeShader shader;

    public static int _cellsGenerated = 0;

    public static int TerrainSeed = -1;
    /// <summary>
    /// Starts at 1 so GetNumberOfTerrains returns 1 before Init runs.
    /// </summary>
    private static int _gridSize = 1;

    /// <summary>
    /// Squares the grid size passed to Init, e.g. 3 gives 9; it does not read the dimensions of the
    /// cell array.
    /// </summary>
    public static int GetNumberOfTerrains()
    {
        return _gridSize * _gridSize;
    }

    /// <summary>
    /// Every other member reads the static state set here, so this must run before them.
    /// Resolutions come from the grid's single Terrain, so all cells are taken to share them.
    /// </summary>
    public static void Init(TerrainCell[,] cells, int seed, int gridSize, float y, TerrainGrid grid, bool fake = false)
    {
        var td = grid.Terrain.terrainData;
        _cells = cells;
        _gridSize = gridSize;
        CellSize = td.size;
        _alphamapResolution = td.alphamapResolution;
        AlphamapLayers = td.alphamapLayers;
        _heightmapResolution = td.heightmapResolution;
        _detailResolution = td.detailResolution;
        _y = y;
        _splatTextureIndexes = new Dictionary<string, int>();
        // Duplicate texture names keep the first index, so GetSplatTextureIndex resolves a shared
        // name to its lowest layer.
        for (var i = 0; i < td.splatPrototypes.Length; i++)
        {
            if (!_splatTextureIndexes.ContainsKey(td.splatPrototypes[i].texture.name))
            {
                _splatTextureIndexes.Add(td.splatPrototypes[i].texture.name, i);
            }
        }

        _grid = grid;

        // Starts with a tall zero-width box that SetMinMax then overwrites with the real extent.
        Bounds = new Bounds(Vector3.zero, new Vector3(0, 1000000, 0));
        // With GenerateSurrounding the outer ring of cells is left out, e.g. on a 5 by 5 grid the
        // bounds run from cell [1,1] to cell [3,3] plus that cell's size; otherwise from [0,0] to
        // [4,4].
        var cLast = cells[cells.GetLength(0) - (grid.GenerateSurrounding ? 2 : 1),
            cells.GetLength(1) - (grid.GenerateSurrounding ? 2 : 1)];
        var cFirst = cells[grid.GenerateSurrounding ? 1 : 0, grid.GenerateSurrounding ? 1 : 0];
        // Cell X maps to world x and cell Y to world z; the far corner adds the last cell's Size
        // so the bounds cover that whole cell.
        Bounds.SetMinMax(new Vector3(cFirst.X, 0, cFirst.Y), new Vector3(cLast.X, 1000000, cLast.Y) + cLast.Size);

        _scrollBounds = Bounds;
        _scrollBounds.size = _scrollBounds.size - new Vector3(0, 0, 0); //customizes scroll area

        //shader
        shader = (ComputeShader) Resources.Load("ComputeShader");
        // Gives the kernels the unpadded heightmap resolution; GeneratingHeight later sets a
        // separate padded "width".
        shader.SetFloat("realWidth", _heightmapResolution);
        // Called last because SetSeed writes to the shader loaded just above.
        SetSeed(seed);
    }

    /// <summary>
    /// Seeds PerlinHelper for the CPU paths and gives the shader two 14-bit offsets taken from the
    /// low and high halves of the seed. Example: seed 0x12345678 gives 0x5678 &amp; 0x3fff = 5752
    /// and 0x1234 &amp; 0x3fff = 4660. The mask keeps both in 0 to 16383 even for negative seeds.
    /// </summary>
    public static void SetSeed(int seed)
    {
        PerlinHelper.Init(seed);
        var int1 = seed & 0x3fff;
        var int2 = (seed >> 16) & 0x3fff;
        shader.SetInt("perlinMapX", int1);
        shader.SetInt("perlinMapY", int2);
    }

    /// <summary>
    /// onEnd is not invoked here; it is stored on TerrainGrid.Instance.TreesGeneratedAction. The
    /// worker sets BlockAddingTrees for the whole pass and clears it only after every cell has
    /// generated its trees.
    /// </summary>
    public static void GeneratingTrees(Action onEnd = null)
    {
        TerrainGrid.Instance.TreesGeneratedAction = onEnd;
        ThreadPool.QueueUserWorkItem((state) =>
        {
            _grid.BlockAddingTrees = true;
            TerrainCell cell;
            for (var k = 0; k < _cells.GetLength(0); k++)
            {
                for (var j = 0; j < _cells.GetLength(1); j++)
                {
                    cell = _cells[k, j];
                    cell.GneerateNewTrees(PerlinHelper.OctavesFoliage);
                }
            }

            _grid.BlockAddingTrees = false;
        });
    }

    /// <summary>
    /// The compute path runs synchronously on the calling thread and calls onEnd before returning;
    /// useThread only affects the CPU fallback. One height buffer and one splat buffer are reused
    /// for every cell and released at the end.
    /// </summary>
    public static void GeneratingSplats(Action onEnd = null, bool useThread = true)
    {
        if (SystemInfo.supportsComputeShaders)
        {
            var kernel = shader.FindKernel("SplatMapCSMain");

            var resolution = _alphamapResolution;

            var resolution2 = resolution * resolution;
            // The kernel writes four layers as consecutive planes of resolution squared floats,
            // e.g. alphamap 512 gives 262,144 per plane and 1,048,576 in all, each 4 bytes wide.
            var length = resolution2 * 4;
            var stride = 4;

            float[] result = new float[length];
            // Sized to the unpadded heightmap resolution squared, unlike the padded buffer in
            // GeneratingHeight.
            var bufferHeight = new ComputeBuffer(_heightmapResolution * _heightmapResolution, stride);
            var arrayHeight = new float[bufferHeight.count];
            var bufferSplats = new ComputeBuffer(length, stride);

            TerrainCell cell;
            for (var k = 0; k < _cells.GetLength(0); k++)
            {
                for (var j = 0; j < _cells.GetLength(1); j++)
                {
                    cell = _cells[k, j];

                    // Uploads result before each dispatch; for the first cell it holds zeros, for
                    // later cells whatever the previous readback left.
                    bufferSplats.SetData(result);

                    //fill height array
                    for (int y = 0; y < _heightmapResolution; y++)
                    {
                        for (int x = 0; x < _heightmapResolution; x++)
                        {
                            // Heights is indexed [y, x], flattened row by row as x + y *
                            // resolution.
                            arrayHeight[x + y * _heightmapResolution] = cell.Heights[y, x];
                        }
                    }

                    //set
                    bufferHeight.SetData(arrayHeight);
                    shader.SetBuffer(kernel, "height", bufferHeight);
                    shader.SetFloat("width", resolution);
                    shader.SetFloat("X", cell.X);
                    shader.SetFloat("Y", cell.Y);
                    shader.SetBuffer(kernel, "splats", bufferSplats);

                    // Group counts use integer division, e.g. resolution 512 gives 16 by 16
                    // groups.
                    shader.Dispatch(kernel, resolution / 32, resolution / 32, 1);

                    bufferSplats.GetData(result);

                    // Layer n of texel (x, y) sits at x + y * resolution + n * resolution squared,
                    // e.g. with 512, x 3, y 2, layer 2: 3 + 1024 + 524288 = 525315.
                    var g1 = 0;
                    var g2 = 1;
                    var g3 = 2;
                    var g4 = 3;

                    var g2p = resolution2 * 1;
                    var g3p = resolution2 * 2;
                    var g4p = resolution2 * 3;

                    // Only layers 0 to 3 are written below; any further layers keep what
                    // ClearSplats leaves.
                    cell.ClearSplats();

                    // Together with the last-row, last-column and corner blocks below, this copies
                    // every [y, x] from 0 to resolution - 1 with the same index formula, giving
                    // the same result as one full loop.
                    for (var y = 0; y < resolution - 1; y++)
                    {
                        for (var x = 0; x < resolution - 1; x++)
                        {
                            cell.SplatMaps[y, x, g1] = result[x + y * resolution];
                            cell.SplatMaps[y, x, g2] = result[x + y * resolution + g2p];
                            cell.SplatMaps[y, x, g3] = result[x + y * resolution + g3p];
                            cell.SplatMaps[y, x, g4] = result[x + y * resolution + g4p];
                        }
                    }

                    for (var x = 0; x < resolution - 1; x++)
                    {
                        cell.SplatMaps[resolution - 1, x, g1] = result[x + (resolution - 1) * resolution];
                        cell.SplatMaps[resolution - 1, x, g2] = result[x + (resolution - 1) * resolution + g2p];
                        cell.SplatMaps[resolution - 1, x, g3] = result[x + (resolution - 1) * resolution + g3p];
                        cell.SplatMaps[resolution - 1, x, g4] = result[x + (resolution - 1) * resolution + g4p];
                    }

                    for (var y = 0; y < resolution - 1; y++)
                    {
                        cell.SplatMaps[y, resolution - 1, g1] = result[(resolution - 1) + y * resolution];
                        cell.SplatMaps[y, resolution - 1, g2] = result[(resolution - 1) + y * resolution + g2p];
                        cell.SplatMaps[y, resolution - 1, g3] = result[(resolution - 1) + y * resolution + g3p];
                        cell.SplatMaps[y, resolution - 1, g4] = result[(resolution - 1) + y * resolution + g4p];
                    }

                    cell.SplatMaps[resolution - 1, resolution - 1, g1] =
                        result[(resolution - 1) + (resolution - 1) * resolution];
                    cell.SplatMaps[resolution - 1, resolution - 1, g2] =
                        result[(resolution - 1) + (resolution - 1) * resolution + g2p];
                    cell.SplatMaps[resolution - 1, resolution - 1, g3] =
                        result[(resolution - 1) + (resolution - 1) * resolution + g3p];
                    cell.SplatMaps[resolution - 1, resolution - 1, g4] =
                        result[(resolution - 1) + (resolution - 1) * resolution + g4p];

                    // Snapshot read by RestoreTextureOnSelection and GetBackupSplatMapValue to
                    // undo later painting.
                    cell.BackupSplats();

                    // The Contains check keeps a cell from being queued twice; the CPU path below
                    // queues without that check.
                    if (_grid != null && _grid.CellsToRepaintForced != null)
                    {
                        if (!_grid.CellsToRepaintForced.Contains(cell))
                        {
                            _grid.CellsToRepaintForced.Enqueue(cell);
                        }
                    }
                }
            }

            bufferSplats.Release();
            bufferHeight.Release();

            if (onEnd != null)
            {
                onEnd();
            }
        }
        else
        {
            // CPU fallback; with useThread the whole pass and onEnd run on a thread-pool worker.
            if (useThread)
            {
                ThreadPool.QueueUserWorkItem((state) => GeneratingSplatsFunction(onEnd));
            }
            else
            {
                GeneratingSplatsFunction(onEnd);
            }
        }
    }

    /// <summary>
    /// Paints four noise-driven layers and normalizes, then paints the river with the mud layer and
    /// normalizes again, so the river drawn after the first normalization is renormalized too. A
    /// texture name missing from the map yields -1 for its layer.
    /// </summary>
    private static void GeneratingSplatsFunction(Action onEnd = null)
    {
        TerrainCell cell;
        for (var k = 0; k < _cells.GetLength(0); k++)
        {
            for (var j = 0; j < _cells.GetLength(1); j++)
            {
                cell = _cells[k, j];
                cell.ClearSplats();
                cell.PaintSplats(GetSplatTextureIndex("Grass"), PerlinHelper.OctavesSplat);
                cell.PaintSplats(GetSplatTextureIndex("Grass 2"), PerlinHelper.OctavesSplat, true);
                cell.PaintSplats(GetSplatTextureIndex("Mud"), PerlinHelper.OctavesSplat2, false, 0.4f);
                cell.PaintSplats(GetSplatTextureIndex("GrassFlowers"), PerlinHelper.OctavesSplat2, true);
                cell.NormalizeSplats();
                cell.PaintRiver(GetSplatTextureIndex("Mud"));
                cell.NormalizeSplats();
                cell.BackupSplats();
                // Only the queue is null-checked here, so _grid must be set by Init before this
                // runs.
                if (_grid.CellsToRepaintForced != null)
                {
                    _grid.CellsToRepaintForced.Enqueue(cell);
                }
            }
        }

        if (onEnd != null)
        {
            onEnd();
        }
    }

    /// <summary>
    /// Regenerates the whole grid, drawing new seeds until owned user fields are less than 40%
    /// below water, or runs once when checkWater is false. The compute path is synchronous; the CPU
    /// path may run on a worker.
    /// </summary>
    public static void GeneratingHeight(Action onEnd = null, bool useThread = true, bool ignoreSurrounding = false,
        bool checkWater = true)
    {
        if (SystemInfo.supportsComputeShaders)
        {
            var kernelHeightMap = shader.FindKernel("HeightMapCSMain");
            var kernelHeightMapsurr = shader.FindKernel("HeightMapCSMainSurr");
            var kernelSplatMap = shader.FindKernel("SplatMapCSMain");

            var resolution = _heightmapResolution;
            // Pads the buffer edge up to a multiple of the group size, e.g. heightmap 513 with
            // groups of 8: 513 % 8 = 1, so 7 is added to give 520 and 65 by 65 groups.
            var resMod = resolution % HeightThreadGroupSize;
            if (resMod > 0)
            {
                resolution += HeightThreadGroupSize - resMod;
            }

            var numPoints = resolution * resolution;
            float[] tempHeightArray = new float[numPoints];
            var bufferHeight = new ComputeBuffer(numPoints, 4);
            TerrainCell cellR;

            do
            {
                for (var k = 0; k < _cells.GetLength(0); k++)
                {
                    for (var j = 0; j < _cells.GetLength(1); j++)
                    {
                        cellR = _cells[k, j];

                        // Uploads the scratch array, which after the first cell still holds the
                        // previous cell's readback.
                        bufferHeight.SetData(tempHeightArray);

                        shader.SetFloat("width", resolution);
                        shader.SetFloat("X", cellR.X);
                        shader.SetFloat("Y", cellR.Y);
                        shader.SetBuffer(kernelHeightMap, "height", bufferHeight);

                        shader.Dispatch(kernelHeightMap, resolution / HeightThreadGroupSize,
                            resolution / HeightThreadGroupSize, 1);

                        // Border cells get the second kernel, with flags naming which sides touch
                        // the grid edge; corner [0,0] sets left and bottom. The top and right
                        // tests both compare with GetLength(0), which matches the other dimension
                        // when the grid is square.
                        if (j == 0 || k == 0 || j == _cells.GetLength(0) - 1 || k == _cells.GetLength(0) - 1)
                        {
                            shader.SetInt("lerpMultipLeft", k == 0 ? 1 : 0);
                            shader.SetInt("lerpMultipRight", k == _cells.GetLength(0) - 1 ? 1 : 0);
                            shader.SetInt("lerpMultipBottom", j == 0 ? 1 : 0);
                            shader.SetInt("lerpMultipTop", j == _cells.GetLength(0) - 1 ? 1 : 0);
                            shader.SetBuffer(kernelHeightMapsurr, "height", bufferHeight);
                            shader.Dispatch(kernelHeightMapsurr, resolution / HeightThreadGroupSize,
                                resolution / HeightThreadGroupSize, 1);
                        }

                        bufferHeight.GetData(tempHeightArray);

                        for (int i = 0; i < _heightmapResolution; i++)
                        {
                            for (int l = 0; l < _heightmapResolution; l++)
                            {
                                // Reads at the padded stride but keeps only the first
                                // _heightmapResolution samples of each row.
                                var height = tempHeightArray[l + i * resolution];
                                // Compresses land above water to half its height above the line,
                                // e.g. 0.7 becomes (0.7 - 0.3) * 0.5 + 0.3 = 0.5; values at or
                                // below WaterHeight stay as they are.
                                if (height > WaterHeight)
                                {
                                    height = (float) ((height - WaterHeight) * 0.5 + WaterHeight);
                                }

                                cellR.Heights[i, l] = height;
                            }
                        }

                        // Snapshot that RestoreTerrain copies back after edits.
                        cellR.BackupHeights();

                        // Each pass queues every cell, so a pass later rejected by the water test
                        // has queued its cells as well.
                        if (_grid != null && _grid.CellsToUpdateHeightmap != null)
                        {
                            _grid.CellsToUpdateHeightmap.Enqueue(cellR);
                        }
                    }
                }

                if (!checkWater) break;

                // Samples every integer x/z step inside each owned field's collider bounds and
                // counts samples whose normalized height is below WaterHeight.
                float pointsDone = 0;
                float pointsWater = 0;
                foreach (var item in TerrainGrid.Instance.UserField.UserFields)
                {
                    if (item.Owned)
                    {
                        for (var i = (int) item.Collider.bounds.min.x; i < item.Collider.bounds.max.x; i++)
                        {
                            for (var j = (int) item.Collider.bounds.min.z; j < item.Collider.bounds.max.z; j++)
                            {
                                pointsDone++;
                                if (GetHeightValue(i, j) < WaterHeight) pointsWater++;
                            }
                        }
                    }
                }

                // Accepts when nothing was sampled or water is under 40%, e.g. 350 of 1000 samples
                // (0.35) passes, while 450 (0.45) triggers another seed and a full regeneration.
                // The loop has no retry limit.
                if (pointsDone == 0 || pointsWater / pointsDone < 0.4f) break;

                // The new seed is stored on the grid, reseeds Unity's generator and goes to
                // PerlinHelper and the shader, so callers see the seed that was actually used.
                TerrainGrid.Instance.Seed = (int) (Random.value * int.MaxValue);
                Random.InitState(TerrainGrid.Instance.Seed);
                SetSeed(TerrainGrid.Instance.Seed);
            } while (true);

            bufferHeight.Release();
            if (onEnd != null)
            {
                onEnd();
            }
        }
        else
        {
            // the owned fields' bounds are read here: the engine's colliders are main-thread only
            var ownedFields = TerrainGrid.Instance.UserField.UserFields.Where(item => item.Owned).Select(item => item.Collider.bounds).ToList();
            // Same choice of thread as in GeneratingSplats; with useThread onEnd runs on the
            // worker.
            if (useThread)
            {
                ThreadPool.QueueUserWorkItem((state) => GeneratingHeightFunction(onEnd, ownedFields, checkWater));
            }
            else
            {
                GeneratingHeightFunction(onEnd, ownedFields, checkWater);
            }
        }
    }

    /// <summary>
    /// Reseeds Unity's generator with the value it returns, so later Random draws follow from that
    /// seed.
    /// </summary>
    public static int GetRandomSeed()
    {
        int seed = (int)(Random.value * int.MaxValue);
        UnityEngine.Random.InitState(seed);
        return seed;
    }

    /// <summary>
    /// Builds heights from PerlinHelper noise; retry seeds come from a System.Random seeded with
    /// the current grid seed, so a given start seed always leads to the same retry sequence. Unlike
    /// the compute path, heights above water are not compressed.
    /// </summary>
    private static void GeneratingHeightFunction(Action onEnd, List<Bounds> ownedFields, bool checkWater)
    {
        var random = new System.Random(TerrainGrid.Instance.Seed);
        do
        {
            for (var k = 0; k < _cells.GetLength(0); k++)
            {
                for (var j = 0; j < _cells.GetLength(1); j++)
                {
                    var cell = _cells[k, j];

                    for (var y = 0; y < cell.Heights.GetLength(1); y++)
                    {
                        for (var x = 0; x < cell.Heights.GetLength(0); x++)
                        {
                            // Noise is sampled at (cell.X + y, cell.Y + x) and stored in
                            // Heights[x, y], with x running over the first dimension.
                            var h = PerlinHelper.Get(cell.X + y, cell.Y + x, PerlinHelper.OctavesHeightMap);
                            float hx = 0;
                            float hy = 0;
                            // Cells on the first or last row or column ramp toward a flat 0.5 at
                            // the outer edge. Example: for k == 0, x = 0 gives hy = 1 and a height
                            // of exactly 0.5, and x near the middle gives roughly half noise and
                            // half 0.5. Interior cells keep hx = hy = 0 and pure noise. On a
                            // one-row grid both k tests hold and the later assignment wins.
                            if (k == 0)
                            {
                                hy = 1 - x / (float) cell.Heights.GetLength(0);
                            }

                            if (j == 0)
                            {
                                hx = 1 - y / (float) cell.Heights.GetLength(1);
                            }

                            if (k == _cells.GetLength(0) - 1)
                            {
                                hy = x / (float) cell.Heights.GetLength(0);
                            }

                            if (j == _cells.GetLength(1) - 1)
                            {
                                hx = y / (float) cell.Heights.GetLength(1);
                            }

                            // At corners hx + hy can exceed 1, so Clamp01 caps the blend at fully
                            // flat.
                            cell.Heights[x, y] = Mathf.Lerp(h, 0.5f, Mathf.Clamp01(hx + hy));
                        }
                    }

                    cell.BackupHeights();

                    if (_grid.CellsToUpdateHeightmap != null)
                    {
                        _grid.CellsToUpdateHeightmap.Enqueue(cell);
                    }
                }
            }

            if (!checkWater) break;

            float pointsDone = 0;
            float pointsWater = 0;
            // Uses bounds captured on the calling thread, not live colliders.
            foreach (var bounds in ownedFields)
            {
                // Float steps of 1 from min to below max, truncated to int when sampled.
                for (var i = bounds.min.x; i < bounds.max.x; i++)
                {
                    for (var j = bounds.min.z; j < bounds.max.z; j++)
                    {
                        pointsDone++;
                        if (GetHeightValue((int) i, (int) j) < WaterHeight) pointsWater++;
                    }
                }
            }

            if (pointsDone == 0 || pointsWater / pointsDone < 0.4f) break;

            // NextDouble lies in [0, 1), so the new seed is non-negative.
            TerrainGrid.Instance.Seed = (int) (random.NextDouble() * int.MaxValue);
            SetSeed(TerrainGrid.Instance.Seed);
        } while (true);

        if (onEnd != null)
        {
            onEnd();
        }
    }

    /// <summary>
    /// With useThread the pass and onEnd run on a thread-pool worker; otherwise both run on the
    /// caller's thread.
    /// </summary>
    public static void GenerateDetails(Action onEnd = null, bool useThread = true)
    {
        if (useThread)
        {
            ThreadPool.QueueUserWorkItem((state) => GenerateDetailsFunction(onEnd));
        }
        else
        {
            GenerateDetailsFunction(onEnd);
        }
    }

    /// <summary>
    /// Calls PaintDetail with x from dimension 1 and y from dimension 0, while PaintDetail indexes
    /// [x, y] into both Details and Heights, so it expects square detail arrays no larger than the
    /// heights array.
    /// </summary>
    private static void GenerateDetailsFunction(Action onEnd = null)
    {
        TerrainCell cell;
        for (var k = 0; k < _cells.GetLength(0); k++)
        {
            for (var j = 0; j < _cells.GetLength(1); j++)
            {
                cell = _cells[k, j];

                for (var y = 0; y < cell.Details.GetLength(0); y++)
                {
                    for (var x = 0; x < cell.Details.GetLength(1); x++)
                    {
                        PaintDetail(cell, x, y);
                    }
                }

                if (_grid.CellsToRedrawDetails != null)
                {
                    _grid.CellsToRedrawDetails.Enqueue(cell);
                }
            }
        }

        if (onEnd != null)
        {
            onEnd();
        }
    }

    /// <summary>
    /// Writes three detail layers for one texel. The generator is rebuilt from PerlinHelper.Seed on
    /// every call, so rnd.Next(1, 3) returns the same value, 1 or 2, at every texel for a given
    /// seed.
    /// </summary>
    public static void PaintDetail(TerrainCell terrainCell, int x, int y)
    {
        var height = terrainCell.Heights[x, y];
        System.Random rnd = new System.Random(PerlinHelper.Seed);

        // A thin shoreline band from WaterHeight up to 0.001 above it gets only layer 0 (2 or 3);
        // texels below water are left untouched. Both return before the land layers are written.
        if (height < WaterHeight + 0.001f)
        {
            if (height >= WaterHeight)
            {
                terrainCell.Details[x, y, 0] = rnd.Next(1, 3) + 1;
            }

            return;
        }

        // Example: noise 0.9 gives a bump of 0.72, so layer 1 rounds to 1, layer 2 rounds 0.08 to
        // 0, and layer 0 becomes r + 2 - 1.
        var forestBump = terrainCell.GetNoise(x, y, PerlinHelper.OctavesSplat) * 0.8f;

        terrainCell.Details[x, y, 1] = Mathf.RoundToInt(forestBump);
        terrainCell.Details[x, y, 2] = Mathf.RoundToInt(0.8f - forestBump);
        terrainCell.Details[x, y, 0] = rnd.Next(1, 3) + 2 - terrainCell.Details[x, y, 1] - terrainCell.Details[x, y, 2];
    }

    /// <summary>
    /// Runs on a thread-pool worker. It adds append to one layer over a rectangle of alphamap
    /// texels, renormalizes each texel and queues the touched cells for repaint.
    /// </summary>
    public static void PaintSelection(Vector3 from, Vector3 to, string tex, float append, bool withBlend = true)
    {
        ThreadPool.QueueUserWorkItem((state) =>
        {
            // Converts world x/z to alphamap indices, e.g. CellSize.x 1000 with alphamap 512 turns
            // x = 250 into 128. Both ends are included, so 128 to 130 paints three texels.
            var xi = (int) Math.Round(from.x / CellSize.x * _alphamapResolution);
            var zi = (int) Math.Round(from.z / CellSize.z * _alphamapResolution);
            var xit = (int) Math.Round(to.x / CellSize.x * _alphamapResolution);
            var zit = (int) Math.Round(to.z / CellSize.z * _alphamapResolution);

            // Swapping puts the start before the end so the loops below can count upward.
            if (xi > xit)
            {
                var t = xit;
                xit = xi;
                xi = t;
            }

            if (zi > zit)
            {
                var t = zit;
                zit = zi;
                zi = t;
            }

            // The first cell index comes from z and the second from x; integer division already
            // floors for non-negative values, and the clamps only pull the starting cell into the
            // grid.
            var splatMapsPosInX = (int) Mathf.Floor(zi / _alphamapResolution);
            var splatMapsPosInY = (int) Mathf.Floor(xi / _alphamapResolution);

            if (splatMapsPosInX >= _cells.GetLength(0)) splatMapsPosInX--;
            if (splatMapsPosInY >= _cells.GetLength(1)) splatMapsPosInY--;
            if (splatMapsPosInX < 0) splatMapsPosInX = 0;
            if (splatMapsPosInY < 0) splatMapsPosInY = 0;

            // Offset of the start inside its cell, e.g. zi 700 with resolution 512 gives cell 1
            // and j = 188.
            var j = zi - splatMapsPosInX * _alphamapResolution;
            var i = xi - splatMapsPosInY * _alphamapResolution;

            // From here xit and zit are extents counted from the start, not end indices.
            zit -= zi;
            xit -= xi;

            if (j >= _alphamapResolution) j--;
            if (i >= _alphamapResolution) i--;
            if (j < 0) j = 0;
            if (i < 0) i = 0;

            List<TerrainCell> cellsToUpdate = null;
            cellsToUpdate = new List<TerrainCell>();

            var texInd = GetSplatTextureIndex(tex);
            // Outer loop steps along x, inner along z; each column starts again from the starting
            // cell and texel row.
            for (var l = 0; l <= xit; l++)
            {
                var jInit = j;
                var rightCellX = splatMapsPosInX;

                var cell = _cells[rightCellX, splatMapsPosInY];
                if (cellsToUpdate != null)
                {
                    cellsToUpdate.Add(cell);
                }

                for (var k = 0; k <= zit; k++)
                {
                    // Crossing a z edge restarts the texel index at 0 in the next cell along the
                    // first index.
                    if (jInit >= _alphamapResolution)
                    {
                        jInit = 0;
                        rightCellX++;
                        cell = _cells[rightCellX, splatMapsPosInY];
                        if (cellsToUpdate != null)
                        {
                            cellsToUpdate.Add(cell);
                        }
                    }

                    // Adds to the chosen layer and clamps it to 0..1 before renormalizing.
                    cell.SplatMaps[jInit, i, texInd] = Mathf.Clamp01(cell.SplatMaps[jInit, i, texInd] + append);

                    // Divides every layer by the sum so they total 1, e.g. [0.6, 0.4, 0, 0] plus
                    // 0.5 on layer 2 gives [0.6, 0.4, 0.5, 0], sum 1.5, then [0.4, 0.267, 0.333,
                    // 0].
                    float splatSum = 0;
                    for (var cInd = 0; cInd < AlphamapLayers; cInd++)
                    {
                        splatSum += cell.SplatMaps[jInit, i, cInd];
                    }

                    //normalize
                    for (var rInd = 0; rInd < AlphamapLayers; rInd++)
                    {
                        cell.SplatMaps[jInit, i, rInd] /= splatSum;
                    }

                    // Records the texel on the cell, which tracks changed positions for the next
                    // repaint.
                    cell.AddChangedSplatPos(new Vector2(jInit, i));

                    jInit++;
                }

                // Crossing an x edge moves to the next cell along the second index and restarts at
                // texel 0.
                i++;
                if (i >= _alphamapResolution)
                {
                    i = 0;
                    splatMapsPosInY++;
                }
            }

            // A cell is added once per column, so the Contains check keeps repeats out of the
            // repaint queue.
            foreach (var tCell in cellsToUpdate)
            {
                if (!_grid.CellsToRepaint.Contains(tCell))
                {
                    TerrainGrid.Instance.CellsToRepaint.Enqueue(tCell);
                }
            }
        });
    }

    //backup
    public static void RestoreTextureOnSelection(Vector3 from, Vector3 to, bool restore = true,
        Action<TerrainCell, int, int> action = null)
    {
        // Walks the same rectangle as PaintSelection on a worker thread, but both loops stop
        // before the end, so 128 to 130 covers two texels. With restore, layers 0 to 4 come back
        // from SplatBackups and higher layers are zeroed; the optional action then runs for each
        // texel with the cell and its local indices.
        ThreadPool.QueueUserWorkItem((state) =>
        {
            var xi = (int) Math.Round(from.x / CellSize.x * _alphamapResolution);
            var zi = (int) Math.Round(from.z / CellSize.z * _alphamapResolution);
            var xit = (int) Math.Round(to.x / CellSize.x * _alphamapResolution);
            var zit = (int) Math.Round(to.z / CellSize.z * _alphamapResolution);

            if (xi > xit)
            {
                var t = xit;
                xit = xi;
                xi = t;
            }

            if (zi > zit)
            {
                var t = zit;
                zit = zi;
                zi = t;
            }

            var splatMapsPosInX = (int) Mathf.Floor(zi / _alphamapResolution);
            var splatMapsPosInY = (int) Mathf.Floor(xi / _alphamapResolution);

            if (splatMapsPosInX >= _cells.GetLength(0)) splatMapsPosInX--;
            if (splatMapsPosInY >= _cells.GetLength(1)) splatMapsPosInY--;
            if (splatMapsPosInX < 0) splatMapsPosInX = 0;
            if (splatMapsPosInY < 0) splatMapsPosInY = 0;

            var j = zi - splatMapsPosInX * _alphamapResolution;
            var i = xi - splatMapsPosInY * _alphamapResolution;

            zit -= zi;
            xit -= xi;

            if (j >= _alphamapResolution) j--;
            if (i >= _alphamapResolution) i--;
            if (j < 0) j = 0;
            if (i < 0) i = 0;

            List<TerrainCell> cellsToUpdate = null;
            cellsToUpdate = new List<TerrainCell>();

            for (var l = 0; l < xit; l++)
            {
                var jInit = j;
                var rightCellX = splatMapsPosInX;

                var cell = _cells[rightCellX, splatMapsPosInY];
                if (cellsToUpdate != null)
                {
                    cellsToUpdate.Add(cell);
                }

                for (var k = 0; k < zit; k++)
                {
                    if (jInit >= _alphamapResolution)
                    {
                        jInit = 0;
                        rightCellX++;
                        cell = _cells[rightCellX, splatMapsPosInY];
                        if (cellsToUpdate != null)
                        {
                            cellsToUpdate.Add(cell);
                        }
                    }

                    if (restore)
                    {
                        for (var ind = 0; ind < 5; ind++)
                        {
                            cell.SplatMaps[jInit, i, ind] = cell.SplatBackups[jInit, i, ind];
                        }

                        // Higher layers have no backup here and are reset to zero rather than
                        // restored.
                        for (var ind = 5; ind < AlphamapLayers; ind++)
                        {
                            cell.SplatMaps[jInit, i, ind] = 0f;
                        }
                    }

                    // Runs after any restore, so the callback sees restored values and can
                    // overwrite them.
                    if (action != null)
                    {
                        action(cell, jInit, i);
                    }

                    cell.AddChangedSplatPos(new Vector2(jInit, i));

                    jInit++;
                }

                i++;
                if (i >= _alphamapResolution)
                {
                    i = 0;
                    splatMapsPosInY++;
                }
            }

            foreach (var tCell in cellsToUpdate)
            {
                if (!_grid.CellsToRepaint.Contains(tCell))
                {
                    TerrainGrid.Instance.CellsToRepaint.Enqueue(tCell);
                }
            }
        });
    }


    /// <summary>
    /// Passes force on to every cell's own repaint.
    /// </summary>
    public static void RepaintImmediate(bool force = true)
    {
        TerrainCell cell;
        for (var k = 0; k < _cells.GetLength(0); k++)
        {
            for (var j = 0; j < _cells.GetLength(1); j++)
            {
                cell = _cells[k, j];
                cell.RepaintImmediate(force);
            }
        }
    }


    /// <summary>
    /// Only the threaded path passes autoUpdate as true, so synchronous callers must queue or
    /// refresh the changed cells themselves.
    /// </summary>
    public static void ChangeTerrain(Vector3 from, Vector3 to, Func<Vector3, float> func, bool relative = true,
        bool useThread = false)
    {
        if (useThread)
        {
            ThreadPool.QueueUserWorkItem((state) => ChangeTerrainInner(from, to, func, relative, true));
        }
        else
        {
            ChangeTerrainInner(from, to, func, relative, false);
        }
    }

    /// <summary>
    /// Applies func to every heightmap sample in a world rectangle, with both ends included.
    /// </summary>
    private static void ChangeTerrainInner(Vector3 from, Vector3 to, Func<Vector3, float> func, bool relative = true,
        bool autoUpdate = false)
    {
        // Scales by resolution - 1 because neighbouring cells share their border sample, e.g.
        // resolution 513 with CellSize.x 1000 maps x = 1500 to index 768.
        var xi = (int) Math.Round(from.x / CellSize.x * (_heightmapResolution - 1));
        var zi = (int) Math.Round(from.z / CellSize.z * (_heightmapResolution - 1));
        var xit = (int) Math.Round(to.x / CellSize.x * (_heightmapResolution - 1));
        var zit = (int) Math.Round(to.z / CellSize.z * (_heightmapResolution - 1));

        if (xi > xit)
        {
            var t = xit;
            xit = xi;
            xi = t;
        }

        if (zi > zit)
        {
            var t = zit;
            zit = zi;
            zi = t;
        }

        // The cell is chosen by dividing by the full resolution but the offset uses resolution -
        // 1: 768 / 513 gives cell 1 and 768 - 512 = 256, while 512 stays in cell 0 at its last
        // sample.
        var splatMapsPosInX = (int) Mathf.Floor(zi / _heightmapResolution);
        var splatMapsPosInY = (int) Mathf.Floor(xi / _heightmapResolution);

        if (splatMapsPosInX >= _cells.GetLength(0)) splatMapsPosInX--;
        if (splatMapsPosInY >= _cells.GetLength(1)) splatMapsPosInY--;
        if (splatMapsPosInX < 0) splatMapsPosInX = 0;
        if (splatMapsPosInY < 0) splatMapsPosInY = 0;

        var j = zi - splatMapsPosInX * (_heightmapResolution - 1);
        var i = xi - splatMapsPosInY * (_heightmapResolution - 1);

        zit -= zi;
        xit -= xi;

        if (j >= _heightmapResolution) j--;
        if (i >= _heightmapResolution) i--;
        if (j < 0) j = 0;
        if (i < 0) i = 0;

        List<TerrainCell> cellsToUpdate = null;
        // Without autoUpdate no list is built and no cell is queued.
        if (autoUpdate)
        {
            cellsToUpdate = new List<TerrainCell>();
        }

        for (var l = 0; l <= xit; l++)
        {
            var jInit = j;
            var rightCellX = splatMapsPosInX;

            var cell = _cells[rightCellX, splatMapsPosInY];
            if (cellsToUpdate != null)
            {
                cellsToUpdate.Add(cell);
            }

            for (var k = 0; k <= zit; k++)
            {
                // Steps past sample 512 of a 513 heightmap into sample 0 of the next cell.
                if (jInit >= _heightmapResolution)
                {
                    jInit = 0;
                    rightCellX++;

                    cell = _cells[rightCellX, splatMapsPosInY];
                    if (cellsToUpdate != null)
                    {
                        cellsToUpdate.Add(cell);
                    }
                }

                // Marked before the write, so the cell records the position whether or not func
                // changes the value.
                cell.AddChangedPos(new Vector2(jInit, i));
                var h = cell.Heights[jInit, i];

                // Absolute mode hands func world heights and converts back, e.g. CellSize.y 600
                // and _y -180: 0.5 becomes 120, and a result of 150 becomes (150 + 180) / 600 =
                // 0.55.
                if (!relative)
                {
                    h = h * CellSize.y + _y;
                }

                // x and z are passed as progress through the rectangle from 0 to 1, e.g. column 5
                // of 10 gives 0.5.
                h = func(new Vector3(l / (float) xit, h, k / (float) zit));

                if (!relative)
                {
                    h = h - _y;
                    h /= CellSize.y;
                }

                cell.Heights[jInit, i] = h;

                jInit++;
            }

            i++;
            if (i >= _heightmapResolution)
            {
                i = 0;
                splatMapsPosInY++;
            }
        }

        if (cellsToUpdate != null)
        {
            // Distinct drops the repeats added once per column.
            foreach (var tCell in cellsToUpdate.Distinct())
            {
                TerrainGrid.Instance.CellsToUpdateHeightmap.Enqueue(tCell);
            }
        }
    }

    /// <summary>
    /// Builds a grid mesh from heightmap samples over a world rectangle, with vertices relative to
    /// refPos. Unlike ChangeTerrainInner it wraps to the next cell at resolution - 1, so a shared
    /// border sample is used once. func, when given, reshapes normalized heights before they are
    /// scaled to world units.
    /// </summary>
    public static Mesh GetMesh(Vector3 from, Vector3 to, Vector3 refPos, Func<Vector3, float> func = null,
        bool flipUV = false)
    {
        var xi = (int) Math.Round(from.x / CellSize.x * (_heightmapResolution - 1));
        var zi = (int) Math.Round(from.z / CellSize.z * (_heightmapResolution - 1));
        var xit = (int) Math.Round(to.x / CellSize.x * (_heightmapResolution - 1));
        var zit = (int) Math.Round(to.z / CellSize.z * (_heightmapResolution - 1));

        if (xi > xit)
        {
            var t = xit;
            xit = xi;
            xi = t;
        }

        if (zi > zit)
        {
            var t = zit;
            zit = zi;
            zi = t;
        }

        var splatMapsPosInX = (int) Mathf.Floor(zi / _heightmapResolution);
        var splatMapsPosInY = (int) Mathf.Floor(xi / _heightmapResolution);

        if (splatMapsPosInX >= _cells.GetLength(0)) splatMapsPosInX--;
        if (splatMapsPosInY >= _cells.GetLength(1)) splatMapsPosInY--;
        if (splatMapsPosInX < 0) splatMapsPosInX = 0;
        if (splatMapsPosInY < 0) splatMapsPosInY = 0;

        var i = zi - splatMapsPosInX * (_heightmapResolution - 1);
        var j = xi - splatMapsPosInY * (_heightmapResolution - 1);
        // jInitSkip is the x sample index that advances per column; it is clamped below and wraps
        // into the next cell in the outer loop.
        int jInitSkip = j;

        zit -= zi;
        xit -= xi;

        if (i >= _heightmapResolution) i--;
        if (jInitSkip >= _heightmapResolution) jInitSkip--;
        if (i < 0) i = 0;
        if (jInitSkip < 0) jInitSkip = 0;

        //new mesh
        Mesh mesh = new Mesh();

        // One vertex per sample with both ends included, e.g. extents of 10 and 20 give 11 by 21 =
        // 231 vertices. Unity's default 16-bit index format limits a mesh to 65,535 vertices.
        int rows = zit + 1;
        int cols = xit + 1;

        var vertices = new Vector3[cols * rows];
        var uvs = new Vector2[cols * rows];

        // Six indices per quad, two triangles each.
        var indices = new int[(cols - 1) * (rows - 1) * 6];

        float aspect = xit / zit;

        float xx = 0;
        float yy = 0;
        for (var l = 0; l <= xit; l++)
        {
            var jInit = j;
            var rightCellX = splatMapsPosInX;

            var cell = _cells[rightCellX, splatMapsPosInY];

            yy = 0;
            for (var k = 0; k <= zit; k++)
            {
                // Wrapping here moves into the next cell along the first index without repeating
                // the shared edge sample.
                if (jInit >= _heightmapResolution - 1)
                {
                    jInit = 0;
                    rightCellX++;

                    cell = _cells[rightCellX, splatMapsPosInY];
                }

                // Also records every sampled position as changed on its cell, even though heights
                // are only read here.
                cell.AddChangedPos(new Vector2(jInit, jInitSkip));
                var h = cell.Heights[jInit, jInitSkip];
                if (func != null)
                {
                    h = func(new Vector3(l / (float) xit, h, k / (float) zit));
                }

                // Scales to world height and adds the vertical offset before the vertex is placed.
                h *= CellSize.y;
                h += _y;

                // Vertices are stored row by row along z, so index = k * cols + l.
                int index = k * cols + l;
                // Positions are the cell origin plus the raw sample indices.
                var xp = jInitSkip + cell.X;
                var zp = jInit + cell.Y;
                vertices[index] = new Vector3(xp, h, zp) - refPos;
                // UVs count whole samples, so they run from 0 to cols - 1 and 0 to rows - 1;
                // flipUV swaps the two axes.
                var uv = new Vector2(xx, yy);
                if (flipUV)
                {
                    uv = new Vector2(yy, xx);
                } 
                uvs[index] = uv;

                jInit++;
                yy++;
            }

            jInitSkip++;
            xx++;
            if (jInitSkip >= _heightmapResolution - 1)
            {
                jInitSkip = 0;
                splatMapsPosInY++;
            }
        }

        // Each quad gives two triangles, e.g. with cols 3 the first quad uses (0, 3, 1) and (3, 4,
        // 1).
        int tris = 0;
        for (var row = 0; row < rows - 1; row++)
        {
            for (var col = 0; col < cols - 1; col++)
            {
                indices[tris++] = row * cols + col;
                indices[tris++] = (row + 1) * cols + col;
                indices[tris++] = row * cols + col + 1;

                indices[tris++] = (row + 1) * cols + col;
                indices[tris++] = (row + 1) * cols + col + 1;
                indices[tris++] = row * cols + col + 1;
            }
        }

        //finish mesh
        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.triangles = indices;
        // Normals come from the finished triangles, and tangents need both normals and UVs, so
        // this order follows the assignments above.
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();

        // Every vertex gets colour (0, 0, 0, 1) in byte units and a zero second UV set.
        var cols32 = new Color32[mesh.vertexCount];
        for (int n = 0; n < cols32.Length; n++)
        {
            cols32[n] = new Color32(0, 0, 0, 1);
        }

        var uv2s = new Vector2[mesh.vertexCount];
        for (int n = 0; n < uv2s.Length; n++)
        {
            uv2s[n] = new Vector2(0f, 0f);
        }

        mesh.colors32 = cols32;
        mesh.uv2 = uv2s;

        return mesh;
    }

    /// <summary>
    /// Copies HeightBackup, the snapshot from the last generation pass, back into Heights over a
    /// world rectangle, walking it exactly as ChangeTerrainInner does. It runs synchronously and
    /// always queues the touched cells that are not queued yet.
    /// </summary>
    public static void RestoreTerrain(Vector3 from, Vector3 to)
    {
        var xi = (int) Math.Round(from.x / CellSize.x * (_heightmapResolution - 1));
        var zi = (int) Math.Round(from.z / CellSize.z * (_heightmapResolution - 1));
        var xit = (int) Math.Round(to.x / CellSize.x * (_heightmapResolution - 1));
        var zit = (int) Math.Round(to.z / CellSize.z * (_heightmapResolution - 1));

        if (xi > xit)
        {
            var t = xit;
            xit = xi;
            xi = t;
        }

        if (zi > zit)
        {
            var t = zit;
            zit = zi;
            zi = t;
        }

        var splatMapsPosInX = (int) Mathf.Floor(zi / _heightmapResolution);
        var splatMapsPosInY = (int) Mathf.Floor(xi / _heightmapResolution);

        if (splatMapsPosInX >= _cells.GetLength(0)) splatMapsPosInX--;
        if (splatMapsPosInY >= _cells.GetLength(1)) splatMapsPosInY--;
        if (splatMapsPosInX < 0) splatMapsPosInX = 0;
        if (splatMapsPosInY < 0) splatMapsPosInY = 0;

        var j = zi - splatMapsPosInX * (_heightmapResolution - 1);
        var i = xi - splatMapsPosInY * (_heightmapResolution - 1);

        zit -= zi;
        xit -= xi;

        if (j >= _heightmapResolution) j--;
        if (i >= _heightmapResolution) i--;
        if (j < 0) j = 0;
        if (i < 0) i = 0;

        List<TerrainCell> cellsToUpdate = new List<TerrainCell>();

        for (var l = 0; l <= xit; l++)
        {
            var jInit = j;
            var rightCellX = splatMapsPosInX;

            var cell = _cells[rightCellX, splatMapsPosInY];
            if (cellsToUpdate != null)
            {
                cellsToUpdate.Add(cell);
            }

            for (var k = 0; k <= zit; k++)
            {
                if (jInit >= _heightmapResolution)
                {
                    jInit = 0;
                    rightCellX++;

                    cell = _cells[rightCellX, splatMapsPosInY];
                    if (cellsToUpdate != null)
                    {
                        cellsToUpdate.Add(cell);
                    }
                }

                cell.AddChangedPos(new Vector2(jInit, i));
                cell.Heights[jInit, i] = cell.HeightBackup[jInit, i];

                jInit++;
            }

            i++;
            if (i >= _heightmapResolution)
            {
                i = 0;
                splatMapsPosInY++;
            }
        }

        foreach (var tCell in cellsToUpdate.Distinct())
        {
            if (!TerrainGrid.Instance.CellsToUpdateHeightmap.Contains(tCell))
            {
                TerrainGrid.Instance.CellsToUpdateHeightmap.Enqueue(tCell);
            }
        }
    }


    /// <summary>
    /// Zeroes detail layers 0 to 2 over a world rectangle and queues the touched cells for a detail
    /// redraw; other layers keep their values. Unlike ResetDetails, it first moves the inputs into
    /// grid space by subtracting MasterOffset.
    /// </summary>
    public static void ClearDetails(Vector3 from, Vector3 to, bool redraw = true)
    {
        // A detail resolution below 1 returns at once, before resolution - 1 scaling is used.
        if (_detailResolution < 1) return;

        from = from - TerrainGrid.Instance.MasterOffset;
        to = to - TerrainGrid.Instance.MasterOffset;

        // Uses the same scheme as the height edits: cell index by the full detail resolution,
        // offset by resolution - 1.
        var xi = (int) Math.Round(from.x / CellSize.x * (_detailResolution - 1));
        var zi = (int) Math.Round(from.z / CellSize.z * (_detailResolution - 1));
        var xit = (int) Math.Round(to.x / CellSize.x * (_detailResolution - 1));
        var zit = (int) Math.Round(to.z / CellSize.z * (_detailResolution - 1));

        if (xi > xit)
        {
            var t = xit;
            xit = xi;
            xi = t;
        }

        if (zi > zit)
        {
            var t = zit;
            zit = zi;
            zi = t;
        }

        var splatMapsPosInX = (int) Mathf.Floor(zi / _detailResolution);
        var splatMapsPosInY = (int) Mathf.Floor(xi / _detailResolution);

        if (splatMapsPosInX >= _cells.GetLength(0)) splatMapsPosInX--;
        if (splatMapsPosInY >= _cells.GetLength(1)) splatMapsPosInY--;
        if (splatMapsPosInX < 0) splatMapsPosInX = 0;
        if (splatMapsPosInY < 0) splatMapsPosInY = 0;

        var j = zi - splatMapsPosInX * (_detailResolution - 1);
        var i = xi - splatMapsPosInY * (_detailResolution - 1);

        zit -= zi;
        xit -= xi;

        if (j >= _detailResolution) j--;
        if (i >= _detailResolution) i--;
        if (j < 0) j = 0;
        if (i < 0) i = 0;

        List<TerrainCell> cellsToUpdate = new List<TerrainCell>();

        for (var l = 0; l <= xit; l++)
        {
            var jInit = j;
            var rightCellX = splatMapsPosInX;

            // A column whose starting cell lies past the grid is skipped, but i keeps its value
            // for the next column.
            if (rightCellX >= _cells.GetLength(0) || splatMapsPosInY >= _cells.GetLength(1))
            {
                continue;
            }

            var cell = _cells[rightCellX, splatMapsPosInY];
            if (cellsToUpdate != null)
            {
                cellsToUpdate.Add(cell);
            }

            for (var k = 0; k <= zit; k++)
            {
                if (jInit >= _detailResolution)
                {
                    jInit = 0;
                    rightCellX++;

                    cell = _cells[rightCellX, splatMapsPosInY];
                    if (cellsToUpdate != null)
                    {
                        cellsToUpdate.Add(cell);
                    }
                }

                cell.AddChangedDetailPos(new Vector2(jInit, i));
                cell.Details[jInit, i, 1] = 0;
                cell.Details[jInit, i, 2] = 0;
                cell.Details[jInit, i, 0] = 0;

                jInit++;
            }

            i++;
            if (i >= _detailResolution)
            {
                i = 0;
                splatMapsPosInY++;
            }
        }

        for (int k = 0; k < cellsToUpdate.Count; k++)
        {
            if (!_grid.CellsToRedrawDetails.Contains(cellsToUpdate[k]))
            {
                _grid.CellsToRedrawDetails.Enqueue(cellsToUpdate[k]);
            }
        }
    }

    /// <summary>
    /// Recomputes details with PaintDetail over a world rectangle and queues the touched cells; the
    /// coordinates are used without removing MasterOffset.
    /// </summary>
    public static void ResetDetails(Vector3 from, Vector3 to)
    {
        var xi = (int) Math.Round(from.x / CellSize.x * (_detailResolution - 1));
        var zi = (int) Math.Round(from.z / CellSize.z * (_detailResolution - 1));
        var xit = (int) Math.Round(to.x / CellSize.x * (_detailResolution - 1));
        var zit = (int) Math.Round(to.z / CellSize.z * (_detailResolution - 1));

        if (xi > xit)
        {
            var t = xit;
            xit = xi;
            xi = t;
        }

        if (zi > zit)
        {
            var t = zit;
            zit = zi;
            zi = t;
        }

        var splatMapsPosInX = (int) Mathf.Floor(zi / _detailResolution);
        var splatMapsPosInY = (int) Mathf.Floor(xi / _detailResolution);

        if (splatMapsPosInX >= _cells.GetLength(0)) splatMapsPosInX--;
        if (splatMapsPosInY >= _cells.GetLength(1)) splatMapsPosInY--;
        if (splatMapsPosInX < 0) splatMapsPosInX = 0;
        if (splatMapsPosInY < 0) splatMapsPosInY = 0;

        var j = zi - splatMapsPosInX * (_detailResolution - 1);
        var i = xi - splatMapsPosInY * (_detailResolution - 1);

        zit -= zi;
        xit -= xi;

        if (j >= _detailResolution) j--;
        if (i >= _detailResolution) i--;
        if (j < 0) j = 0;
        if (i < 0) i = 0;

        List<TerrainCell> cellsToUpdate = new List<TerrainCell>();

        for (var l = 0; l <= xit; l++)
        {
            var jInit = j;
            var rightCellX = splatMapsPosInX;

            var cell = _cells[rightCellX, splatMapsPosInY];
            if (cellsToUpdate != null)
            {
                cellsToUpdate.Add(cell);
            }

            for (var k = 0; k <= zit; k++)
            {
                if (jInit >= _detailResolution)
                {
                    jInit = 0;
                    rightCellX++;

                    cell = _cells[rightCellX, splatMapsPosInY];
                    if (cellsToUpdate != null)
                    {
                        cellsToUpdate.Add(cell);
                    }
                }

                PaintDetail(cell, jInit, i);

                cell.AddChangedDetailPos(new Vector2(jInit, i));

                jInit++;
            }

            i++;
            if (i >= _detailResolution)
            {
                i = 0;
                splatMapsPosInY++;
            }
        }

        for (int k = 0; k < cellsToUpdate.Count; k++)
        {
            if (!_grid.CellsToRedrawDetails.Contains(cellsToUpdate[k]))
            {
                _grid.CellsToRedrawDetails.Enqueue(cellsToUpdate[k]);
            }
        }
    }

    /// <summary>
    /// Does nothing before Init has set the cells.
    /// </summary>
    public static void RedrawDetails()
    {
        if (_cells != null)
        {
            TerrainCell cell;
            for (var k = 0; k < _cells.GetLength(0); k++)
            {
                for (var j = 0; j < _cells.GetLength(1); j++)
                {
                    cell = _cells[k, j];
                    cell.RedrawDetails();
                }
            }
        }
    }


    /// <summary>
    /// Has no null check, so it needs Init to have run first; LoadModel calls it after swapping
    /// arrays.
    /// </summary>
    public static void UpdateHeightMap()
    {
        TerrainCell cell;
        for (var k = 0; k < _cells.GetLength(0); k++)
        {
            for (var j = 0; j < _cells.GetLength(1); j++)
            {
                cell = _cells[k, j];
                cell.UpdateHeightMap();
            }
        }
    }

    /// <summary>
    /// Returns -1 for names that no splat prototype's texture carries.
    /// </summary>
    public static int GetSplatTextureIndex(string name)
    {
        if (_splatTextureIndexes.ContainsKey(name))
        {
            return _splatTextureIndexes[name];
        }

        return -1;
    }

    #region TerrainAnalysis

    /// <summary>
    /// Asks the engine terrain of the first cell containing pos, adding _y when relative. With no
    /// such cell it returns the normalized WaterHeight (0.3 by default) as is, not a world height.
    /// </summary>
    public static float SampleHeight(Vector3 pos, bool relative = true)
    {
        var c = GetCell(pos);
        if (c == null)
        {
            return WaterHeight;
        }

        return c.Terrain.SampleHeight(pos) + (relative ? _y : 0);
    }

    /// <summary>
    /// A missing collider counts as water.
    /// </summary>
    public static bool IsWater(Collider collider)
    {
        if (collider == null)
        {
            return true;
        }

        return IsWater(collider.bounds);
    }

    /// <summary>
    /// Samples one point per unit step across the bounds and reports water when the lowest world
    /// height is below WaterHeightAbsolute. Bounds with no width or depth give an empty list, and
    /// Enumerable.Min throws on it.
    /// </summary>
    public static bool IsWater(Bounds bounds)
    {
        var pos = new List<Vector3>();

        for (var i = bounds.min.x; i < bounds.max.x; i++)
        {
            for (var j = bounds.min.z; j < bounds.max.z; j++)
            {
                pos.Add(new Vector3(i, 0, j));
            }
        }

        return MinHeight(pos) < WaterHeightAbsolute;
    }

    /// <summary>
    /// Compares the relative sampled height with the grid's WaterLevel, raised or lowered by
    /// offset.
    /// </summary>
    public static bool IsWater(Vector3 pos, float offset = 0)
    {
        return SampleHeight(pos) < TerrainGrid.Instance.WaterLevel + offset;
    }

    /// <summary>
    /// Adds the terrain's own y position to the engine's local sample.
    /// </summary>
    public static float SampleHeight(Vector3 pos, Terrain t)
    {
        return t.SampleHeight(pos) + t.transform.position.y;
    }

    /// <summary>
    /// Enumerable.Average throws on an empty sequence.
    /// </summary>
    public static float AvarageHeight(IEnumerable<Vector3> pos)
    {
        var res = GetHeights(pos).ToList();
        return res.Average();
    }

    public static float MaxHeight(IEnumerable<Vector3> pos)
    {
        var res = GetHeights(pos).ToList();

        return res.Max();
    }

    /// <summary>
    /// Scans integer steps from the truncated minimum and returns the highest sample in world
    /// units.
    /// </summary>
    public static float MaxHeight(Bounds bounds)
    {
        float max = float.MinValue;
        for (var x = (int) bounds.min.x; x < bounds.max.x; x++)
        {
            for (var y = (int) bounds.min.z; y < bounds.max.z; y++)
            {
                var v = GetHeightValue(x, y);
                max = Mathf.Max(max, v);
            }
        }

        return max * CellSize.y + _y;
    }

    public static float MinHeight(IEnumerable<Vector3> pos)
    {
        var res = GetHeights(pos).ToList();

        return res.Min();
    }

    /// <summary>
    /// Samples below threshhold, on the normalized scale, are ignored; the result is in world
    /// units.
    /// </summary>
    public static float MinHeight(Bounds bounds, float threshhold = 0)
    {
        float min = float.MaxValue;
        for (var x = (int) bounds.min.x; x < bounds.max.x; x++)
        {
            for (var y = (int) bounds.min.z; y < bounds.max.z; y++)
            {
                var v = GetHeightValue(x, y);
                if (v >= threshhold)
                {
                    min = Mathf.Min(min, v);
                }
            }
        }

        return min * CellSize.y + _y;
    }

    /// <summary>
    /// Deferred: heights are read only when the caller enumerates, each turned to world units as h
    /// * CellSize.y + _y.
    /// </summary>
    private static IEnumerable<float> GetHeights(IEnumerable<Vector3> pos)
    {
        return pos.Select(item =>
        {
            float h = GetHeightValue((int) item.x, (int) item.z);
            h = h * CellSize.y + _y;
            return h;
        });
    }

    #endregion

    #region TerrainValues

    /// <summary>
    /// Linear scan returning the first cell whose HasPoint accepts v, or null when none does or
    /// Init has not run.
    /// </summary>
    public static TerrainCell GetCell(Vector3 v)
    {
        if (_cells != null)
        {
            TerrainCell cell;
            for (var k = 0; k < _cells.GetLength(0); k++)
            {
                for (var j = 0; j < _cells.GetLength(1); j++)
                {
                    cell = _cells[k, j];
                    if (cell.HasPoint(v))
                    {
                        return cell;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Picks the cell [x-based, z-based] and the texel [x % res, z % res], e.g. res 512 with x 700
    /// and z 100 gives cell [1, 0] and texel [188, 100]; there is no range clamping.
    /// </summary>
    private static float GetSplatMapValue(int x, int z, int layer)
    {
        var splatMapsPosInX = (int) Mathf.Floor(z / _alphamapResolution);
        var splatMapsPosInY = (int) Mathf.Floor(x / _alphamapResolution);

        var j = z % _alphamapResolution;
        var i = x % _alphamapResolution;

        return _cells[splatMapsPosInY, splatMapsPosInX].SplatMaps[i, j, layer];
    }

    /// <summary>
    /// Layers 0 to 4 read the backup, higher layers the live map, the same split
    /// RestoreTextureOnSelection uses.
    /// </summary>
    private static float GetBackupSplatMapValue(int x, int z, int layer)
    {
        var splatMapsPosInX = (int) Mathf.Floor(z / _alphamapResolution);
        var splatMapsPosInY = (int) Mathf.Floor(x / _alphamapResolution);

        var j = z % _alphamapResolution;
        var i = x % _alphamapResolution;

        if (layer < 5)
        {
            return _cells[splatMapsPosInY, splatMapsPosInX].SplatBackups[i, j, layer];
        }

        return _cells[splatMapsPosInY, splatMapsPosInX].SplatMaps[i, j, layer];
    }

    /// <summary>
    /// Maps indices as GetSplatMapValue does and leaves the write to the cell's SetSplat.
    /// </summary>
    private static void SetSplatMapValue(int x, int z, int layer, float value)
    {
        var splatMapsPosInX = (int) Mathf.Floor(z / _alphamapResolution);
        var splatMapsPosInY = (int) Mathf.Floor(x / _alphamapResolution);

        var j = z % _alphamapResolution;
        var i = x % _alphamapResolution;

        _cells[splatMapsPosInY, splatMapsPosInX].SetSplat(i, j, layer, value);
    }

    /// <summary>
    /// Maps indices as GetSplatMapValue does and lets the cell compute the noise.
    /// </summary>
    private static float GetNoise(int x, int z, PerlinHelper.PerlinOctave[] octaves, bool inverse = false,
        float multip = 1f)
    {
        var splatMapsPosInX = (int) Mathf.Floor(z / _alphamapResolution);
        var splatMapsPosInY = (int) Mathf.Floor(x / _alphamapResolution);

        var j = z % _alphamapResolution;
        var i = x % _alphamapResolution;

        return _cells[splatMapsPosInY, splatMapsPosInX].GetNoise(i, j, octaves, inverse, multip);
    }

    /// <summary>
    /// Maps a global heightmap index to a cell and a local sample, then clamps both into range.
    /// Example with resolution 513: x 600 gives cell column 1 and local 600 - 512 = 88, z 100 gives
    /// cell row 0 and local 100, so it reads Heights[100, 88]. Negative input such as x -5 divides
    /// to cell 0 and clamps local -5 to 0.
    /// </summary>
    public static float GetHeightValue(int x, int z)
    {
        var splatMapsPosInX = (int) Mathf.Floor((z) / _heightmapResolution);
        var splatMapsPosInY = (int) Mathf.Floor((x) / _heightmapResolution);

        // Local offsets are computed from the unclamped cell index, before the cell clamps below.
        var j = z - splatMapsPosInX * (_heightmapResolution - 1);
        var i = x - splatMapsPosInY * (_heightmapResolution - 1);

        if (splatMapsPosInX >= _cells.GetLength(0)) splatMapsPosInX--;
        if (splatMapsPosInY >= _cells.GetLength(1)) splatMapsPosInY--;
        if (splatMapsPosInX < 0) splatMapsPosInX = 0;
        if (splatMapsPosInY < 0) splatMapsPosInY = 0;

        var cell = _cells[splatMapsPosInX, splatMapsPosInY];
        if (j >= cell.Heights.GetLength(0)) j = cell.Heights.GetLength(0) - 1;
        if (i >= cell.Heights.GetLength(1)) i = cell.Heights.GetLength(1) - 1;
        if (j < 0) j = 0;
        if (i < 0) i = 0;

        return cell.Heights[j, i];
    }

    /// <summary>
    /// Same mapping as GetHeightValue but reads HeightBackup; an overlarge local index is reduced
    /// by one rather than clamped to the last sample.
    /// </summary>
    private static float GetBackupHeightValue(int x, int z)
    {
        var splatMapsPosInX = (int) Mathf.Floor((z) / _heightmapResolution);
        var splatMapsPosInY = (int) Mathf.Floor((x) / _heightmapResolution);

        var j = z - splatMapsPosInX * (_heightmapResolution - 1);
        var i = x - splatMapsPosInY * (_heightmapResolution - 1);

        if (splatMapsPosInX >= _cells.GetLength(0)) splatMapsPosInX--;
        if (splatMapsPosInY >= _cells.GetLength(1)) splatMapsPosInY--;
        if (splatMapsPosInX < 0) splatMapsPosInX = 0;
        if (splatMapsPosInY < 0) splatMapsPosInY = 0;

        var cell = _cells[splatMapsPosInX, splatMapsPosInY];
        if (j >= cell.Heights.GetLength(0)) j--;
        if (i >= cell.Heights.GetLength(1)) i--;

        if (j < 0) j = 0;
        if (i < 0) i = 0;
        return cell.HeightBackup[j, i];
    }

    /// <summary>
    /// Writes one sample and marks it changed. When the local index lands on the last sample it
    /// also writes index 0 of the next cell along that axis, so the shared border holds the same
    /// value.
    /// </summary>
    private static void SetHeightValue(int x, int z, float value)
    {
        var splatMapsPosInX = (int) Mathf.Floor((z) / _heightmapResolution);
        var splatMapsPosInY = (int) Mathf.Floor((x) / _heightmapResolution);

        var j = z - splatMapsPosInX * (_heightmapResolution - 1);
        var i = x - splatMapsPosInY * (_heightmapResolution - 1);

        var cell = _cells[splatMapsPosInX, splatMapsPosInY];
        if (j >= cell.Heights.GetLength(0)) j = cell.Heights.GetLength(0);
        if (i >= cell.Heights.GetLength(1)) i = cell.Heights.GetLength(1);

        cell.Heights[j, i] = value;
        cell.AddChangedPos(new Vector2(j, i));

        if (i == _heightmapResolution - 1 && splatMapsPosInY < _cells.GetLength(1))
        {
            _cells[splatMapsPosInX, splatMapsPosInY + 1].Heights[j, 0] = value;
            _cells[splatMapsPosInX, splatMapsPosInY + 1].AddChangedPos(new Vector2(j, 0));
        }

        if (j == _heightmapResolution - 1 && splatMapsPosInX < _cells.GetLength(0))
        {
            _cells[splatMapsPosInX + 1, splatMapsPosInY].Heights[0, i] = value;
            _cells[splatMapsPosInX + 1, splatMapsPosInY].AddChangedPos(new Vector2(0, i));
        }
    }

    /// <summary>
    /// Uses modulo for the local index, so the grid is split at multiples of the detail resolution.
    /// Example: resolution 256 with x 300 gives cell column 1 and local 44. Returns null without
    /// writing when layer is past the cell's layer count, otherwise the changed cell.
    /// </summary>
    private static TerrainCell SetDetailValue(int x, int z, int layer, int value)
    {
        var splatMapsPosInX = (int) Mathf.Floor(z / _detailResolution);
        var splatMapsPosInY = (int) Mathf.Floor(x / _detailResolution);

        var j = z % _detailResolution;
        var i = x % _detailResolution;

        if (splatMapsPosInX >= _cells.GetLength(0)) splatMapsPosInX--;
        if (splatMapsPosInY >= _cells.GetLength(1)) splatMapsPosInY--;

        var cell = _cells[splatMapsPosInX, splatMapsPosInY];

        if (j >= cell.Details.GetLength(0)) j--;
        if (i >= cell.Details.GetLength(1)) i--;

        if (j >= cell.Details.GetLength(0)) j--;
        if (i >= cell.Details.GetLength(1)) i--;

        if (cell.Details.GetLength(2) <= layer)
        {
            return null;
        }

        cell.Details[j, i, layer] = value;
        cell.AddChangedDetailPos(new Vector2(j, i));

        return cell;
    }

    #endregion

    #region Utils

    /// <summary>
    /// Scales without adding _y, so the result is a height difference, e.g. 0.1 with CellSize.y 600
    /// gives 60.
    /// </summary>
    public static float LocalToWorldHeight(float h)
    {
        return h * CellSize.y;
    }

    #endregion

    #region Serialization

    /// <summary>
    /// Stores each cell's own arrays by reference, since assigning an array in C# does not copy it;
    /// later edits to the cells show up in the model.
    /// </summary>
    public static TerrainCellSerializeModel[,] GetSaveModel()
    {
        var a = new TerrainCellSerializeModel[_cells.GetLength(0), _cells.GetLength(1)];
        for (var k = 0; k < _cells.GetLength(0); k++)
        {
            for (var j = 0; j < _cells.GetLength(1); j++)
            {
                a[k, j] = new TerrainCellSerializeModel()
                {
                    SplatMaps = _cells[k, j].SplatMaps,
                    Heights = _cells[k, j].Heights
                };
            }
        }

        return a;
    }

    /// <summary>
    /// Expects a model at least as large as the grid in both dimensions. It assigns the arrays by
    /// reference and then calls UpdateHeightMap on every cell; splat maps are only assigned here,
    /// with no repaint queued.
    /// </summary>
    public static void LoadModel(TerrainCellSerializeModel[,] model)
    {
        for (var k = 0; k < _cells.GetLength(0); k++)
        {
            for (var j = 0; j < _cells.GetLength(1); j++)
            {
                _cells[k, j].SplatMaps = model[k, j].SplatMaps;
                _cells[k, j].Heights = model[k, j].Heights;
            }
        }

        UpdateHeightMap();
    }

    #endregion

    /// <summary>
    /// Points below y = 0 fall outside because the bounds' vertical range starts at zero.
    /// </summary>
    public static bool IsPointOverTerrain(Vector3 point)
    {
        return Bounds.Contains(point);
    }

    /// <summary>
    /// Leaves the test to the grid's user-field area rather than _scrollBounds.
    /// </summary>
    public static bool IsPointInScrollBounds(Vector3 point, bool onlyAllowed = false)
    {
        return TerrainGrid.Instance.UserField.IsPointInsidePlayerArea(point, onlyAllowed);
    }
}
