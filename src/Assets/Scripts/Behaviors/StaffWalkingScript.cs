/*
 * Spawns a staff figure and moves it along its child waypoints when ActionStart is ticked.
 * CreateStaffCoroutine creates the staff once with random statistics, optionally with a fixed
 * gender and colours, and parents it here. It applies the chosen mesh and optional random head or
 * colours, and lets a StaffDrivingScript on the same object create and enter a vehicle. One frame
 * later it starts Coroutine on the staff. Coroutine drives or walks to each waypoint and, when on
 * foot, plays that waypoint's state and equips its tool.
 */
using Assets.Scripts;
using UnityEngine;
using System.Collections;
using Assets.Scripts.Models;

public class StaffWalkingScript : MonoBehaviour
{
    /// <summary>
    /// One-shot trigger; Update clears it after starting the coroutine.
    /// </summary>
    public bool ActionStart = false;

    public int MeshIndex = -1;
    public float Speed = 1.0f;
    public Staff.Mesh MeshType = Staff.Mesh.Bob;

    public bool Female = false;
    
    public bool SetColors = false;
    public Color Color1;
    public Color Color2;
    public Color Color3;
    public Color Color4;

    public bool ActionRandomizeHead = false;
    public bool ActionRandomizeColors = false;

    private int _currentWaypointIndex = 0;
    private Staff _staff;
    private bool meshSet = false;

    public Staff Staff
    {
        get { return _staff; }
    }

    // Use this for initialization
    protected void Start ()
    {
        GameManager.TrailerScene = true;
    }
	
    // Update is called once per frame
    protected void Update ()
    {
        if (ActionStart)
        {
            StartCoroutine(CreateStaffCoroutine());
            ActionStart = false;
        }
    }
    
    private IEnumerator CreateStaffCoroutine()
    {
        // An existing staff is reused on later starts; only placement, mesh and optional
        // randomisation are applied again.
        if (_staff == null)
        {
            _staff = Instantiate(GameManager.Staff);
            
            StaffHeader header = StaffHeader.Randomize(false);
            
            header.Female = Female;

            if (SetColors)
            {
                header.Colors = new Color[4] {Color1, Color2, Color3, Color4};
            }

            _staff.SetStatistics(header, true);
        }

        _staff.transform.SetParent(transform);
        _staff.transform.localPosition = Vector3.zero;
        _staff.transform.forward = transform.forward;
        _staff.SetMesh(MeshType, MeshIndex);

        if (ActionRandomizeHead)
        {
            // The head is drawn from the male heads even when Female is set.
            _staff.StaffMesh.SetHead(GameManager.StaffHeadsMale[Random.Range(0, GameManager.StaffHeadsMale.Length)]);
            ActionRandomizeHead = false;
        }

        if (ActionRandomizeColors)
        {
            _staff.StaffMesh.SetColors(UnitySingleton<Randomizer>.Instance.GetRandomColors(4, null, null, Vector2.one));
            ActionRandomizeColors = false;
        }

        // The vehicle is created and entered before the yield, so Coroutine already sees
        // IsInVehicle.
        var m = GetComponent<StaffDrivingScript>();
        if (m != null)
        {
           m.CreateVehicle();
           m.EnterVehicle();
        }

        yield return null;
        
        _currentWaypointIndex = 0;
        if (_staff != null && transform.childCount > 0)
        {
            // Runs on the staff's own behaviour and needs at least one child.
            _staff.StartCoroutine(Coroutine());
        }
        // E.g. Speed 0.7 drains 0.3, and Speed 1 drains nothing.
        _staff.DrainEnergy(1.0f - Speed);
    }

    private IEnumerator Coroutine()
    {
        var waypoints = transform.GetComponentsInChildren<StaffWaypointScript>();
        // Waypoints are read once when the walk starts.
        while (_currentWaypointIndex >= 0 && _currentWaypointIndex < waypoints.Length)
        {
            var waypoint = waypoints[_currentWaypointIndex];

            if (_staff.IsInVehicle)
            {
                yield return _staff.MachineMovementCoroutine(waypoint.transform.position, false, 0, 1.0f, false);
            }
            else
            {
                yield return _staff.SimpleMovementCoroutine(waypoint.transform.position);
            }
            
            if (!_staff.IsInVehicle)
            {
                if (waypoint != null && waypoint.State != StaffMeshState.Nothing)
                {
                    // The state plays at least once and repeats for as long as the waypoint's Loop
                    // stays set, holding the walk at this waypoint.
                    do
                    {
                        yield return _staff.SetStateCoroutine(waypoint.State);
                    }
                    while (waypoint.Loop);
                }

                // The tool comes from ToolTag, not from the waypoint's Tool property.
                _staff.SetTool(GameManager.GetToolByTag(waypoint.ToolTag), true);
            }

            _currentWaypointIndex++;
        }

        // Reset so the next start begins at the first waypoint.
        _currentWaypointIndex = 0;
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        var waypoints = GetComponentsInChildren<StaffWaypointScript>();
        foreach (var waypoint in waypoints)
        {
            // Draws a vertical line from 1 unit below to 2 units above each waypoint.
            Gizmos.DrawLine(new Vector3(waypoint.transform.position.x, waypoint.transform.position.y - 1.0f, waypoint.transform.position.z), 
                new Vector3(waypoint.transform.position.x, waypoint.transform.position.y + 2.0f, waypoint.transform.position.z));

        }
    }
}
