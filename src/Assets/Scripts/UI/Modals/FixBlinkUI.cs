// Written for the port (the original class was missing): the marker OwnersBuildingModal puts on dropdown templates
// against their flicker in the Unity player. Nothing is drawn here, so it has nothing to do.
using UnityEngine;

public class FixBlinkUI : MonoBehaviour
{
}
