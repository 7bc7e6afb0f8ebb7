/*
 * Marks a stop on a staff route: the action state to play there, a tool tag, a loop flag, and an
 * optional building that StaffDrivingScript starts when a vehicle arrives.
 */
using Assets.Scripts;
using UnityEngine;

public class StaffWaypointScript : MonoBehaviour
{
    public StaffMeshState State;
    public string ToolTag;
    public bool Loop;
    public TrailerBuildingScript TrailerBuilding;

    /// <summary>
    /// Maps each work state to a fixed tool tag through GameManager; every other state yields null.
    /// </summary>
    public Tool Tool
    {
        get
        {
            switch (State)
            {
                case StaffMeshState.Digging:
                    return GameManager.GetToolByTag("shovel");
                case StaffMeshState.Hoeing:
                    return GameManager.GetToolByTag("hoe");
                case StaffMeshState.Planting:
                    return GameManager.GetToolByTag("kisten");
                case StaffMeshState.Raking:
                    return GameManager.GetToolByTag("rake");
                case StaffMeshState.Scything:
                    return GameManager.GetToolByTag("scythe");
                case StaffMeshState.Sowing:
                    return GameManager.GetToolByTag("bag");
                case StaffMeshState.Watering:
                    return GameManager.GetToolByTag("wateringcan");
                default:
                    return null;
            }
        }
    }
}
