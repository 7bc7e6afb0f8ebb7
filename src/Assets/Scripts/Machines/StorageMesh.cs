/*
 * Scales a mesh to show how full a storage is. Start finds the StoredResources of the nearest
 * parent warehouse, production building or machine, plus a production building's products, and
 * removes itself if none is found. A coroutine sets a target scale once at once and then every
 * second, while Update eases the mesh toward that target and hides the renderer when it is nearly
 * flat. With AllowAutoManage and no fixed resource, the coroutine takes on the mesh and material
 * of the resource the storage holds. Update releases that resource again once the mesh is hidden,
 * so the display can switch resources.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class StorageMesh : MonoBehaviour
{
    public GameObject MeshGameObject;
    /// <summary>
    /// Scale when the storage is empty; MeshMaxScale is the scale when it is full.
    /// </summary>
    public Vector3 MeshMinScale = Vector3.zero;
    public Vector3 MeshMaxScale = Vector3.one;
    /// <summary>
    /// When set, only this resource's amount drives the scale; when null, the total fill of
    /// resources and products does.
    /// </summary>
    public Resource ResourceToCheck;
    public bool AllowAutoManage;

    private StoredResources _storedResources;
    private StoredResources _storedProducts;

    private Vector3 _currentDesiredScale;

    private MeshRenderer meshRenderer;

    void Start()
    {
        _storedResources = GetStoredResources();
        _storedProducts = GetStoredProducts();
        if (_storedResources == null)
        {
            // Without a storage, the component removes itself and never starts its coroutine.
            Destroy(this);
            return;
        }
        if (MeshGameObject == null)
        {
            MeshGameObject = gameObject;
        }

        meshRenderer = GetComponentInChildren<MeshRenderer>();

        StartCoroutine(Coroutine());
    }

    StoredResources GetStoredResources()
    {
        // Lookup order is warehouse, then production building, then machine; the first one found
        // wins.
        var warehouse = GetComponentInParent<WarehouseBuilding>();
        if (warehouse != null)
        {
            return (warehouse as WarehouseBuilding).StoredResources;
        }

        var building = GetComponentInParent<ProductionBuilding>();
        if (building != null)
        {
            return (building as ProductionBuilding).StoredResources;
        }

        var machine = GetComponentInParent<Machine>();
        if (machine != null)
        {
            return machine.StoredResources;
        }


        return null;
    }

    StoredResources GetStoredProducts()
    {
        var warehouse = GetComponentInParent<WarehouseBuilding>();

        var building = GetComponentInParent<ProductionBuilding>();
        if (building != null)
        {
            return (building as ProductionBuilding).StoredProducts;
        }


        return null;
    }


    IEnumerator Coroutine()
    {
        var delay = new WaitForSeconds(1);
        if (ResourceToCheck != null)
        {
            var amount = _storedResources.Amount(ResourceToCheck);
            // Fill fraction plus a 0.05 bump for any nonzero amount, so a little stock stays
            // visible: 10 of 200 gives 0.05 + 0.05 = 0.1 along the min-max range.
            _currentDesiredScale = Vector3.Lerp(MeshMinScale, MeshMaxScale, amount / _storedResources.Capacity + (amount > 0f ? 0.05f : 0f));
        }
        else
        {
            _currentDesiredScale = MeshMinScale;
        }

        // Keeps each axis within the per-axis min and max bounds.
        _currentDesiredScale = new Vector3(
            Mathf.Clamp(_currentDesiredScale.x, MeshMinScale.x, MeshMaxScale.x),
            Mathf.Clamp(_currentDesiredScale.y, MeshMinScale.y, MeshMaxScale.y),
            Mathf.Clamp(_currentDesiredScale.z, MeshMinScale.z, MeshMaxScale.z));

        // The first value is applied at once, without easing, so the mesh starts at the right
        // size.
        MeshGameObject.transform.localScale = _currentDesiredScale;

        // Loops until the component is destroyed.
        while (this != null)
        {
            yield return delay;

            if (AllowAutoManage && ResourceToCheck == null && _storedResources.HasAny)
            {
                
                var foliageResource = _storedResources.Resource as FoliageResource;
                if (foliageResource != null)
                {
                    GameObject asset = foliageResource.HarvestChestTrailerPlane;

                    var assetMeshFilter = asset.GetComponentInChildren<MeshFilter>();

                    if (assetMeshFilter != null)
                    {
                        // Mesh and material are swapped only if the harvest plane asset has a
                        // MeshFilter; ResourceToCheck is set either way.
                        GetComponentInChildren<MeshFilter>().sharedMesh = assetMeshFilter.sharedMesh;
                        if (foliageResource.UseHarvestMaterialOnMesh)
                        {
                            GetComponentInChildren<MeshRenderer>().sharedMaterial = foliageResource.HarvestMaterial;
                        }
                        else
                        {
                            GetComponentInChildren<MeshRenderer>().sharedMaterial = asset.GetComponentInChildren<MeshRenderer>().sharedMaterial;
                        }
                    }
                    ResourceToCheck = foliageResource;
                }
                else
                {
                    var otherResource = _storedResources.Resource as OtherResource;
                    if (otherResource != null)
                    {
                        GameObject asset = otherResource.ChestTrailerPlane;

                        GetComponentInChildren<MeshFilter>().sharedMesh = asset.GetComponentInChildren<MeshFilter>().sharedMesh;
                        GetComponentInChildren<MeshRenderer>().sharedMaterial = otherResource.StorageMaterial;


                        ResourceToCheck = otherResource;
                    }
                }
            }

            if(ResourceToCheck != null)
            {
                var amount = _storedResources.Amount(ResourceToCheck);
                _currentDesiredScale = Vector3.Lerp(MeshMinScale, MeshMaxScale, amount / _storedResources.Capacity + (amount > 0f ? 0.05f : 0f));
            }
            else
            {
                var storedCapacity = _storedResources.StoredCapacity;
                var capacity = _storedResources.Capacity;
                if(_storedProducts != null)
                {
                    storedCapacity += _storedProducts.StoredCapacity;
                    capacity += _storedProducts.Capacity;
                }
                // Products are included when present: 30 of 100 in resources plus 20 of 100 in
                // products gives 50/200 + 0.05 = 0.3.
                _currentDesiredScale = Vector3.Lerp(MeshMinScale, MeshMaxScale, storedCapacity / capacity + (storedCapacity > 0f ? 0.05f : 0f));
            }
            
        }
    }

    void Update()
    {
        if (Vector3.Distance(_currentDesiredScale, MeshGameObject.transform.localScale) > 0.02f)
        {
            // Moves deltaTime/5 of the remaining distance each frame, then snaps to the target
            // once within 0.02.
            MeshGameObject.transform.localScale = Vector3.Lerp(MeshGameObject.transform.localScale, _currentDesiredScale, Time.deltaTime / 5f);
        }
        else
        {
            MeshGameObject.transform.localScale = _currentDesiredScale;
        }

        // The renderer is hidden below a Y scale of 0.05; with auto-manage this also releases
        // ResourceToCheck, so the next coroutine tick can adopt whatever the storage now holds.
        meshRenderer.enabled = MeshGameObject.transform.localScale.y >= 0.05f;
        if(!meshRenderer.enabled && AllowAutoManage)
        {
            ResourceToCheck = null;
        }
    }
}
