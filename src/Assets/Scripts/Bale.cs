// Written for the port: a hay bale lying on a field (prefab Resources/Bale) and the resource it holds.
using UnityEngine;

public class Bale : MonoBehaviour
{
    public Resource Resource;
}
