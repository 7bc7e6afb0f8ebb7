/*
 * Splits the terrain area into 256-unit square cells, each a ForestRendererBounds on a child of
 * the terrain cell there. Tree operations are routed to whichever cell contains the given
 * position. Initiate must run after TerrainGenerator.Bounds is known and before any tree is added.
 */
using System.Collections.Generic;
using Assets.Scripts.Foliage;
using UnityEngine;

public struct ForestRendererObjectData
{
    public GameObject GameObject;
    public int Id;
    public Bounds Bounds;
}

public class ForestRenderer : MonoBehaviour
{
    public static ForestRenderer Instance;

    private List<ForestRendererBounds> Bounds;

    /// <summary>
    /// Its shared mesh is used as the billboard mesh by ForestRendererPrototypeData.
    /// </summary>
    public GameObject QuadObject;

    private bool _initiated = false;

    public Dictionary<EnviroTree, ForestRendererPrototypeData> dataDictionary;

    private void Awake()
    {
        Instance = this;

        Bounds = new List<ForestRendererBounds>();
        dataDictionary = new Dictionary<EnviroTree, ForestRendererPrototypeData>();
    }

    private void Start()
    {

    }

    public void Initiate()
    {
        var boundsStep = 256;

        _initiated = true;

        Vector3 min = TerrainGenerator.Bounds.min;
        // Cells cover 0 to the terrain size on x and z, and -30 to 30 on y. A size of 1000 gives
        // starts 0, 256, 512 and 768, the last cell reaching 1024.
        for (int x = 0; x < TerrainGenerator.Bounds.size.x; x += boundsStep)
        {
            for (int z = 0; z < TerrainGenerator.Bounds.size.z; z += boundsStep)
            {
                var b = new Bounds();
                b.SetMinMax(new Vector3(x, -30, z), new Vector3(x + boundsStep, 30, z + boundsStep));

                // Sampled one unit inside the cell's corner, so the point lies within this cell
                // rather than on its edge.
                var tCell = TerrainGenerator.GetCell(new Vector3(x + 1, 0, z + 1));

                var obj = new GameObject("Forest");
                obj.transform.SetParent(tCell.Container.gameObject.transform, false);

                var frb = obj.gameObject.AddComponent<ForestRendererBounds>();
                frb.Bounds = b;

                Bounds.Add(frb);
            }
        }
    }

    /// <summary>
    /// A point on a shared edge goes to the earlier cell, since Bounds.Contains includes faces. A
    /// point outside every box, including y above 30 or below -30, gives null.
    /// </summary>
    private ForestRendererBounds getBound(Vector3 pos)
    {
        for (var i = 0; i < Bounds.Count; i++)
        {
            if (Bounds[i].Bounds.Contains(pos))
            {
                return Bounds[i];
            }
        }

        return null;
    }

    public EnviroTree Add(EnviroTree tree, EnviroTreeInfo info)
    {
        return getBound(info.position).Add(tree, info);
    }

    public void Remove(int id, Vector3 pos)
    {
        var bounds = this.getBound(pos);
        if (bounds == null)
            return;
        bounds.Remove(id);
    }

    public void SetOutline(int id, Vector3 pos)
    {
        this.getBound(pos).SetOutline(id);
    }

    public void ClearOutline(int id, Vector3 pos)
    {
        this.getBound(pos).ClearOutline(id);
    }

    public void SetMatrix(int id, Matrix4x4 m, Vector3 pos)
    {
        this.getBound(pos).SetMatrix(id, m);
    }

    /// <summary>
    /// Gathers the EnviroTree of every stored object in every cell; destroyed objects test null and
    /// are skipped.
    /// </summary>
    public List<EnviroTree> GetTrees()
    {
        var list = new List<EnviroTree>();
        foreach (var b in this.Bounds)
        {
            foreach (var d in b.data)
            {
                if(d.Value != null)
                    list.Add(d.Value.GetComponent<EnviroTree>());
            }
        }
        return list;
    }
}
