/*
 * Turns marker child objects whose names contain "seedlingsbox" into boxes that show stored
 * seedlings on a sowing machine or transport tool. Each Create reads the marker's mesh bounds,
 * removes its mesh, moves the object to the bounds center and keeps the bounds around the object's
 * own origin; the side comes from an "l" or "r" name suffix. A coroutine then polls the parent's
 * stored seedling resources, shares them across a machine's boxes, caps them at 25 and calls
 * SetSeedlings, which removes children or has AddSeedlings lay out new prefab instances. Both
 * prefabs are loaded once from Resources and shared by every box.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Machines;
using UnityEngine;

public class SeedlingsBox : MonoBehaviour
{
    public enum SeedlingsBoxType
    {
        BothSides = 0,
        Right = 1,
        Left = 2
    }

    private static GameObject _seedlingPrefab;
    private static GameObject _seedlingTreePrefab;

    private Machine _parentMachine;
    private TransportTool _parentTransportTool;

    /// <summary>
    /// Applied to each new seedling's renderer, so a SetVisible call also covers seedlings added
    /// later.
    /// </summary>
    private bool _visible = true;

    private Bounds _bounds;

    private SeedlingsBoxType _type;

    private List<MeshRenderer> _meshRenderers;

    /// <summary>
    /// Makes AddSeedlings use the SeedlingTree prefab instead of Seedling.
    /// </summary>
    private bool isTree = false;

    public SeedlingsBox()
    {
    }
    
    private bool IsParentAMachine => _parentMachine != null;
    private bool IsParentATransportTool => _parentTransportTool != null;
    
    public static List<SeedlingsBox> CreateAll(TransportTool parentTransportTool)
    {
        var seedlingsBoxes = new List<SeedlingsBox>();
        var transportToolSeedlingBoxes =
            parentTransportTool.gameObject.FindChildrenWithNameContains(false, true, "seedlingsbox");
        if (transportToolSeedlingBoxes.Count > 0)
        {
            for (var i = 0; i < transportToolSeedlingBoxes.Count; i++)
            {
                // Any casing of "tree" in the marker name selects the tree prefab.
                bool isTree = transportToolSeedlingBoxes[i].name.ToLower().Contains("tree");
                seedlingsBoxes.Add(Create(parentTransportTool, transportToolSeedlingBoxes[i], isTree));
            }
        }

        return seedlingsBoxes;
    }

    public static List<SeedlingsBox> CreateAll(Machine parentMachine)
    {
        var seedlingsBoxes = new List<SeedlingsBox>();
        var sowingMachineSeedlingBoxes =
            parentMachine.gameObject.FindChildrenWithNameContains(false, true, "seedlingsbox");
        if (sowingMachineSeedlingBoxes.Count > 0)
        {
            for (var i = 0; i < sowingMachineSeedlingBoxes.Count; i++)
            {
                bool isTree = sowingMachineSeedlingBoxes[i].name.ToLower().Contains("tree");
                seedlingsBoxes.Add(Create(parentMachine, sowingMachineSeedlingBoxes[i], isTree));
            }
        }

        return seedlingsBoxes;
    }

    /// <summary>
    /// Returns null when the object is missing or has no MeshRenderer; only a created box gets its
    /// parent link.
    /// </summary>
    public static SeedlingsBox Create(Machine parentMachine, GameObject gameObject, bool isTree = false)
    {
        if (gameObject == null)
            return null;

        var seedlingsBoxComponent = Create(gameObject, isTree);
        if (seedlingsBoxComponent != null)
            seedlingsBoxComponent._parentMachine = parentMachine;

        return seedlingsBoxComponent;
    }

    public static SeedlingsBox Create(TransportTool transportTool, GameObject gameObject, bool isTree = false)
    {
        if (gameObject == null)
            return null;

        var seedlingsBoxComponent = Create(gameObject, isTree);
        if (seedlingsBoxComponent != null)
            seedlingsBoxComponent._parentTransportTool = transportTool;

        return seedlingsBoxComponent;
    }

    /// <summary>
    /// A marker without a MeshRenderer is skipped with a log, because the box size comes only from
    /// the renderer bounds.
    /// </summary>
    private static SeedlingsBox Create(GameObject gameObject, bool isTree = false)
    {
        if (gameObject == null)
            return null;

        var meshRenderer = gameObject.GetComponent<MeshRenderer>();
        if (meshRenderer == null)
        {
            Debug.Log(
                "There is no MeshRenderer for seedlingsbox - without mesh renderer there is no possibility to determine size");
            return null;
        }

        if (_seedlingPrefab == null)
            _seedlingPrefab = Resources.Load<GameObject>("Seedling");
        if (_seedlingTreePrefab == null)
            _seedlingTreePrefab = Resources.Load<GameObject>("SeedlingTree");

        var seedlingsBoxComponent = gameObject.AddComponent<SeedlingsBox>();
        seedlingsBoxComponent.isTree = isTree;
        // Rotation is cleared before the bounds are read, because renderer bounds are aligned to
        // world axes and would grow if the marker were turned.
        gameObject.transform.rotation = Quaternion.identity;
        seedlingsBoxComponent._bounds = meshRenderer.bounds;

        seedlingsBoxComponent._type = SeedlingsBoxType.BothSides;
        // The name check is case-sensitive: "seedlingsboxl" gives Left, "seedlingsboxr" gives
        // Right, and any other name gives BothSides.
        if (gameObject.name.Contains("seedlingsboxl"))
            seedlingsBoxComponent._type = SeedlingsBoxType.Left;
        else if (gameObject.name.Contains("seedlingsboxr"))
            seedlingsBoxComponent._type = SeedlingsBoxType.Right;

        Destroy(meshRenderer);
        Destroy(gameObject.GetComponent<MeshFilter>());

        // Moving the object to the bounds center and zeroing the center leaves bounds that
        // AddSeedlings can use directly as local positions.
        gameObject.transform.position = seedlingsBoxComponent._bounds.center;
        seedlingsBoxComponent._bounds.center = Vector3.zero;

        return seedlingsBoxComponent;
    }

    /// <summary>
    /// Same setup as the private Create, except isTree stays false and no parent is linked, so its
    /// polling coroutine keeps waiting and the count changes only through direct SetSeedlings or
    /// AddSeedlings calls.
    /// </summary>
    public static SeedlingsBox CreateHarvest(GameObject gameObject)
    {
        if (gameObject == null)
            return null;

        var meshRenderer = gameObject.GetComponent<MeshRenderer>();
        if (meshRenderer == null)
        {
            Debug.Log("There is no MeshRenderer for seedlingsbox :(");
            return null;
        }

        if (_seedlingPrefab == null)
            _seedlingPrefab = Resources.Load<GameObject>("Seedling");
        if (_seedlingTreePrefab == null)
            _seedlingTreePrefab = Resources.Load<GameObject>("SeedlingTree");

        var seedlingsBoxComponent = gameObject.AddComponent<SeedlingsBox>();
        gameObject.transform.rotation = Quaternion.identity;
        seedlingsBoxComponent._bounds = meshRenderer.bounds;

        seedlingsBoxComponent._type = SeedlingsBoxType.BothSides;
        if (gameObject.name.Contains("seedlingsboxl"))
            seedlingsBoxComponent._type = SeedlingsBoxType.Left;
        else if (gameObject.name.Contains("seedlingsboxr"))
            seedlingsBoxComponent._type = SeedlingsBoxType.Right;

        Destroy(meshRenderer);
        Destroy(gameObject.GetComponent<MeshFilter>());

        gameObject.transform.position = seedlingsBoxComponent._bounds.center;
        seedlingsBoxComponent._bounds.center = Vector3.zero;

        return seedlingsBoxComponent;
    }

    // Use this for initialization
    private void Start()
    {
        StartCoroutine(Coroutine());
    }

    /// <summary>
    /// Each pass ends by starting a fresh copy of itself, so polling continues while the object is
    /// active: every 2 s without a parent, every 4 s with one.
    /// </summary>
    private IEnumerator Coroutine()
    {
        yield return new WaitForSeconds(2f);

        if (_parentTransportTool == null && _parentMachine == null)
        {
            StartCoroutine(Coroutine());
            yield break;
        }

        yield return new WaitForSeconds(2f);

        StoredResources storedResources = null;
        if (_parentMachine != null)
            storedResources = _parentMachine.StoredResources;
        else if (_parentTransportTool != null)
            storedResources = _parentTransportTool.ParentStaff.StoredResources;

        if (storedResources == null)
        {
            StartCoroutine(Coroutine());
            yield break;
        }

        if (!storedResources.HasAny)
        {
            StartCoroutine(Coroutine());
            yield break;
        }

        // Only seed resources flagged IsSeedling count; without any, the box keeps its current
        // seedlings.
        var storedSeedlingResources = storedResources.StoredResourcesList.Where(sr =>
            (sr.Resource is SeedResource) && (sr.Resource as SeedResource).IsSeedling).ToList();
        if (storedSeedlingResources == null || storedSeedlingResources.Count() == 0)
        {
            StartCoroutine(Coroutine());
            yield break;
        }

        var seedlingsAmount = 0f;
        foreach (var storedSeedlingResource in storedSeedlingResources)
            seedlingsAmount += storedSeedlingResource.Amount;

        // A machine's total is split evenly over its boxes, and this cast expects a SowingMachine.
        // Example: 60 seedlings over 2 boxes gives 30, which is capped to 25.
        if (_parentMachine != null)
            seedlingsAmount /= (_parentMachine as SowingMachine).SeedlingsBoxes.Count;

        seedlingsAmount = Mathf.Min(seedlingsAmount, 25);

        // Fractional amounts round down, so 7.9 shows 7 seedlings.
        SetSeedlings(Mathf.FloorToInt(seedlingsAmount));

        StartCoroutine(Coroutine());
    }

    public void SetSeedlings(int count)
    {
        // The child count is taken as the current seedling count: a surplus removes that many
        // children from the front, and a shortfall adds the difference.
        var change = gameObject.transform.childCount - count;
        if (change == 0)
            return;

        if (change > 0)
        {
            for (var i = 0; i < change; i++)
            {
                var seedlingChild = gameObject.transform.GetChild(i);
                // The renderer also leaves the list, so SetVisible does not touch the removed
                // seedling.
                _meshRenderers.Remove(seedlingChild.GetComponentInChildren<MeshRenderer>());

                Destroy(seedlingChild.gameObject);
            }

            return;
        }

        AddSeedlings(-change);
    }

    public void AddSeedlings(int count)
    {
        GameObject prefab = isTree == true ? _seedlingTreePrefab : _seedlingPrefab;

        var boxCollider = prefab.GetComponent<BoxCollider>();

        // Seedlings lean 40 degrees; angleX is the sideways reach of a tilted seedling, cos 40°
        // times the collider height, and it is held back from the spacing.
        var angle = 40f;

        var angleX = Mathf.Cos(Mathf.Deg2Rad * angle) * boxCollider.size.y;

        // The remaining width is split into count equal slots, with each seedling centered in its
        // slot. Example: width 2 and collider height 0.5 give angleX ≈ 0.38; with 4 seedlings
        // xStep ≈ 0.40, so seedling 1 on the right sits at x ≈ -1 + 0.38 + 0.40 + 0.20 ≈ -0.01.
        var xStep = (_bounds.size.x - angleX) / count;

        for (var i = 0; i < count; i++)
        {
            var newSeedling = Instantiate(prefab);

            var meshRenderder = newSeedling.GetComponent<MeshRenderer>();
            if (meshRenderder == null)
                meshRenderder = newSeedling.GetComponentInChildren<MeshRenderer>();

            meshRenderder.enabled = _visible;

            if (_meshRenderers == null)
                _meshRenderers = new List<MeshRenderer>();
            _meshRenderers.Add(meshRenderder);

            newSeedling.transform.SetParent(transform);

            // In a BothSides box even indexes go left and odd ones right; Left and Right boxes put
            // every seedling on one side.
            var right = i % 2;
            if (_type == SeedlingsBoxType.Left)
                right = 0;
            else if (_type == SeedlingsBoxType.Right)
                right = 1;

            // -1 if left
            // 1 if right
            var sign = right * 2 - 1;

            // Tilting around the forward axis leans left and right seedlings in opposite
            // directions.
            newSeedling.transform.localRotation = Quaternion.AngleAxis(angle * sign, Vector3.forward);
            // Height sits halfway down the box; depth is random but kept within the box extents
            // minus the seedling collider's depth.
            newSeedling.transform.localPosition =
                new Vector3(
                    -_bounds.extents.x + angleX * right + i * xStep + xStep / 2,
                    -_bounds.extents.y / 2,
                    (Random.value * 2 - 1) * (_bounds.extents.z - boxCollider.size.z));

            // Each seedling gets a random uniform scale between 1 and 2.
            newSeedling.transform.localScale = Vector3.one * (Random.value + 1);

            newSeedling.transform.localScale.Scale(Vector3.forward * Mathf.Ceil(Random.value - 0.5f));
        }
    }

    public void SetVisible(bool visible)
    {
        // Stores the flag for seedlings added later, then applies it to every current renderer.
        _visible = visible;
        if (_meshRenderers == null)
            return;
        for (var i = 0; i < _meshRenderers.Count; i++)
            _meshRenderers[i].enabled = visible;
    }
}
