// Written for the port: a piece of building material (prefabs in Resources/ConstructionMaterials),
// stacked in construction sockets and used for fences; PoolManager keeps the free pieces.
using UnityEngine;

public class ConstructionMaterial : MonoBehaviour
{
    public ConstructionMaterialType Material;
    // The size of one piece; pieces are stacked at this spacing.
    public Vector3 Size = Vector3.one;
}
