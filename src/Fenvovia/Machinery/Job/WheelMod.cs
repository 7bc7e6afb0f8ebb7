/*
 * Holds one wheel's mesh, collider, cover mesh and right/front position flags.
 */
using UnityEngine;

public class WheelMod : MonoBehaviour
{
    public Transform MeshTransform;
    public WheelCollider Collider;
    public GameObject WheelCoverMesh;
    public bool IsRight = false;
    public bool IsFront = false;
}
