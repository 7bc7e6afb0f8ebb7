/*
 * Gives a staff figure a vehicle and an optional attached machine, then drives them through the
 * child waypoints. CreateVehicle spawns both as children, records the vehicle's base power and
 * starts engine and work after a short delay. EnterVehicle seats the staff from StaffWalkingScript
 * and starts DriveCoroutine, so it must follow CreateVehicle. Each frame, Update rescales power
 * and, during harvesting, clips field renderers inside the machine collider. It also hands the
 * vehicle to a waypoint's TrailerBuilding once it comes within 2 units of that waypoint.
 */
using System;
using System.Collections;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Machines;
using Pathfinding;
using UnityEngine;


public class StaffDrivingScript : MonoBehaviour 
{
    /// <summary>
    /// The spawned machine, read by FieldScript for its collider; Machine is only the prefab.
    /// </summary>
    public Machine MachineInstance { get; set; }

    public Vehicle Vehicle;
    public Machine Machine;
    public Transform WorkField;
    public FieldState TypeOfWork;
    public float PowerMultiplier = 1.0f;
    public float Delay = 0.0f;
    
    private Staff _staffInstance;
    private Vehicle _vehicleInstance;
    private int _currentWaypointIndex = 0;
    /// <summary>
    /// Base power captured at creation, so PowerMultiplier scales from it instead of compounding
    /// each frame.
    /// </summary>
    private float initPower;
    public float MachineVelocityOverride = 0;

    private Collider machineCollider;
    private StaffWaypointScript[] waypoints;
    
    // Use this for initialization
    void Start () 
    {
        waypoints = GetComponentsInChildren<StaffWaypointScript>();
    }
	
    // Update is called once per frame
    void Update()
    {
        // Nothing runs until CreateVehicle has spawned a vehicle.
        if (_vehicleInstance == null)
            return;
        
        if (_vehicleInstance != null)
        {
            // E.g. base power 100 and multiplier 1.5 give 150 every frame.
            _vehicleInstance.Power = initPower * PowerMultiplier;
        }

        if (WorkField != null 
            && machineCollider != null
            && TypeOfWork == FieldState.Harvesting)
        {
            // Renderers are tested by their pivot position, not their bounds.
            var fruitingPlants = WorkField.GetComponentsInChildren<MeshRenderer>();
            foreach (var fp in fruitingPlants)
            {
                if (machineCollider.bounds.Contains(fp.transform.position))
                {
                    // Restarts on every frame the renderer stays inside; each run writes the same
                    // value.
                    StartCoroutine(DestroyWithTimer(fp));
                }
            }
        }

        
        // Only the first waypoint within 2 units is handled; StartBuilding is called again each
        // frame the vehicle stays there.
        foreach (var waypoint in waypoints)
        {
            if (_vehicleInstance.PathFindingPoint.transform.position.XZDistance(waypoint.transform.position) < 2.0f)
            {
                if (waypoint.TrailerBuilding != null)
                {
                    waypoint.TrailerBuilding.StartBuilding(_vehicleInstance);
                }

                break;
            }
        }
    }

    /// <summary>
    /// After Delay, sets _ClipY to 0.3, the same cut height TrailerAnimationEvents.SetFieldCut
    /// uses.
    /// </summary>
    private IEnumerator DestroyWithTimer(MeshRenderer go)
    {
        yield return new WaitForSeconds(Delay);
        var propertyBlock = new MaterialPropertyBlock();

        go.GetPropertyBlock(propertyBlock);
        propertyBlock.SetFloat("_ClipY", 0.3f);
        go.SetPropertyBlock(propertyBlock);
    }

    public void EnterVehicle()
    {
        if (_vehicleInstance != null)
        {
            var ws = GetComponent<StaffWalkingScript>();
            ws.Staff.EnterVehicle(_vehicleInstance);
            StartCoroutine(DriveCoroutine());
            ws.Staff.SetState(StaffMeshState.Sitting);
        }
    }
    
    public void CreateVehicle()
    {
        if (Vehicle != null)
        {
            _vehicleInstance = Instantiate(Vehicle, transform);
            _vehicleInstance.ExternalMachine = true;
            GameManager.Place(_vehicleInstance, transform.position, transform.forward);
            // The speed override applies only when positive.
            if (MachineVelocityOverride > 0)
            {
                _vehicleInstance.SpeedOverriden = MachineVelocityOverride;
            }
            initPower = _vehicleInstance.Power;
        }

        if (_vehicleInstance != null && Machine != null)
        {
            MachineInstance = Instantiate(Machine, transform);
            MachineInstance.ExternalMachine = true;
            _vehicleInstance.Attach(MachineInstance, true);

            machineCollider = MachineInstance.Collider;
        }

        StartCoroutine(AfterStart());
    }

    /// <summary>
    /// The current waypoint is re-added as the destination each frame, and the index advances only
    /// once the vehicle reports no destination. The index is never reset, so a second call resumes
    /// where the last one stopped.
    /// </summary>
    public IEnumerator DriveCoroutine()
    {
        _vehicleInstance.MakeMovable(true, 0);

        while (_currentWaypointIndex < GetComponentsInChildren<StaffWaypointScript>().Length)
        {
            _vehicleInstance.AddNewDestination(
                GetComponentsInChildren<StaffWaypointScript>()[_currentWaypointIndex].transform.position,
                Vehicle.APPROXIMATION_DEFAULT);
            
            yield return new WaitForEndOfFrame();

            if (! _vehicleInstance.HasDestination)
            {
                _currentWaypointIndex++;
            }
        }
    }

    /// <summary>
    /// Waits an end of frame, one second, then another end of frame before starting the engine and
    /// work.
    /// </summary>
    public IEnumerator AfterStart()
    {
        yield return new WaitForEndOfFrame();
        
        yield return new WaitForSeconds(1.0f);
        
        yield return new WaitForEndOfFrame();
        
        if (_vehicleInstance != null)
        {
            _vehicleInstance.EngineStart();
            _vehicleInstance.StartWork();

            if (MachineInstance != null)
            {
                MachineInstance.StartWork();
                MachineInstance.Working();
            }
        }
    }
}
