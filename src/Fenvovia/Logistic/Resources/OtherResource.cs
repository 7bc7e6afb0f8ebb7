// Written for the port: any other resource (building materials, packaging...).
using UnityEngine;

public class OtherResource : Resource
{
    public GameObject ChestTrailerPlane;
    public Material StorageMaterial;

    public void OnEnable()
    {
        Type = ResourceModType.OtherResource;
    }
}
