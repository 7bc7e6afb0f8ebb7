// Written for the port: the component on the first object of each game-data asset bundle
// (resources, buildings, machines, animals, scenarios); GameManager reads the list of its bundle.
using UnityEngine;

public class AssetBundleDevLoader : MonoBehaviour
{
    public Resource[] Resources;
    public Building[] Buildings;
    public Machine[] Machines;
    public Assets.Scripts.AI.Animal[] Animals;
    public Scenerio[] Scenarios;
}
