/*
 * One forest cell. It instantiates tree copies under its own transform and keeps them keyed by
 * instance ID. Using that ID, it adds or clears outline components and removes trees when
 * ForestRenderer asks.
 */
using UnityEngine;
using System.Collections.Generic;
using Assets.Scripts.Foliage;
using cakeslice;
using Object = UnityEngine.Object;

public class ForestRendererBounds : MonoBehaviour
{
    public Bounds Bounds;

    /// <summary>
    /// Tree objects keyed by the copy's instance ID, which is the id the other methods take.
    /// </summary>
    public Dictionary<int, GameObject> data;

    public void Awake()
    {
        data = new Dictionary<int, GameObject>();
    }

    private void Start()
    {

    }

    /// <summary>
    /// Places a copy at the info position with its height taken from the terrain, turned
    /// info.rotation degrees about y and scaled from the prefab's local scale. For example, prefab
    /// scale (1,1,1) with widthScale 1.2 and heightScale 0.8 gives (1.2, 0.8, 1.2).
    /// </summary>
    public EnviroTree Add(EnviroTree tree, EnviroTreeInfo info)
    {
        var newTree = Object.Instantiate(tree);
        var position = new Vector3(info.position.x, TerrainGenerator.SampleHeight(info.position, true), info.position.z);
        var rotation = Quaternion.Euler(0, info.rotation, 0);
        var scale = Vector3.Scale(tree.gameObject.transform.localScale, new Vector3(info.widthScale, info.heightScale, info.widthScale));
        // SetPositionAndRotation sets world values after parenting, so the parent's transform does
        // not shift the tree.
        newTree.transform.SetParent(this.transform);
        newTree.gameObject.transform.SetPositionAndRotation(position, rotation);
        newTree.gameObject.transform.localScale = scale;
        data.Add(newTree.GetInstanceID(), newTree.gameObject);
        return newTree;
    }

    private GameObject GetObject(int id)
    {
        if (!data.ContainsKey(id))
            return null;
        return data[id];
    }

    public void SetOutline(int id, int color = 0)
    {
        var g = GetObject(id);
        // Existing outlines are reused; otherwise one is added per child MeshRenderer, with color
        // 0 in both cases.
        var outlines = g.GetComponentsInChildren<Outline>();
        if (outlines.Length > 0)
        {
            foreach (var o in outlines)
            {
                o.color = 0;
            }
        }
        else
        {
            foreach (var mr in g.GetComponentsInChildren<MeshRenderer>())
            {
                var outline = mr.gameObject.AddComponent<Outline>();
                outline.color = 0;
            }
        }

    }

    public void ClearOutline(int id, int color = 0)
    {
        var g = GetObject(id);
        var outlines = g.GetComponentsInChildren<Outline>();
        if (outlines != null)
        {
            foreach (var o in outlines)
            {
                // Destroy takes effect at the end of the frame, so these components are still
                // found until then.
                Destroy(o);
            }
        }
    }

    /// <summary>
    /// Unknown ids are ignored.
    /// </summary>
    public void Remove(int id)
    {
        var g = GetObject(id);
        if (g == null)
            return;
        Destroy(g);
        data.Remove(id);
    }

    public void SetMatrix(int id, Matrix4x4 m)
    {
    }

}
