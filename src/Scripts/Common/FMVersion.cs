/*
 * Holds a version string in a public field that Unity serializes with the component.
 */
using UnityEngine;

public class FMVersion : MonoBehaviour
{
    public string VersionValue;
}
