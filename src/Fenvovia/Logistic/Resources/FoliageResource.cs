// Written for the port: the crop resource (harvested from fields, sold on the market).
using UnityEngine;

public class FoliageResource : Resource
{
    public Material HarvestMaterial;
    public GameObject HarvestChestTrailerPlane;
    public bool UseHarvestMaterialOnMesh;

    public void OnEnable()
    {
        Type = ResourceModType.FoliageResources;
    }
}
