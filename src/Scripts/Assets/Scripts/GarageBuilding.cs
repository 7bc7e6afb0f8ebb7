/*
 * Manages a garage building that holds the parking slots found among its children. It finds a free
 * slot that fits a machine, respawns saved machines, and records which machine sits in each slot.
 * A garage can sit inside another building. In that case Awake resizes its box collider to cover
 * the parent's collider, the garage skips its own construction, the collider moves to the default
 * layer, and road connector projectors are removed on completion. Saved machines from LoadModel
 * are respawned in Start, one per frame, and matched to parkings by their position in the array.
 * Destroying the garage is refused while any parking holds a machine.
 */
using I2.Loc;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[AddComponentMenu("Farm Manager/Garage")]
public class GarageBuilding : Building
{
    public BuildingSize MaxGarageSize = BuildingSize.S;

    public bool GarageInsideBuilding;
    public bool HasRoof = true;

    public List<Parking> Parkings { get; private set; }
    
    private Bounds boundsCached;
    private Machine.Model[] _modelMachines;

    private void Awake()
    {
        // A garage inside another building is not constructed on its own.
        ShouldBuild = !GarageInsideBuilding;
        MainCollider = gameObject.GetComponent<BoxCollider>();
        MainCollider.enabled = true;
        if (GarageInsideBuilding)
        {
            // This needs a parent with a Building at or above it.
            var parentbc = transform.parent.GetComponentInParent<Building>().MainCollider;

            var oneOverScale = new Vector3(1f / transform.lossyScale.x, 1f / transform.lossyScale.y, 1f / transform.lossyScale.z);

            var realScale = Vector3.Scale(oneOverScale, parentbc.transform.localScale);
            var parentSize = parentbc.size;
              
            // The parent's collider size is rescaled into this object's space by dividing by its
            // own scale and multiplying by the parent's local scale. It is then rotated back by
            // this object's Y rotation. A size of (10, 4, 6) under a 90-degree turn becomes (-6,
            // 4, 10).
            var parentBcSize = Quaternion.AngleAxis(-transform.localRotation.eulerAngles.y, Vector3.up) * Vector3.Scale(parentSize, realScale);
             
            // The absolute value removes signs flipped by the rotation, so (-6, 4, 10) becomes (6,
            // 4, 10).
            MainCollider.size = new Vector3(Mathf.Abs(parentBcSize.x), Mathf.Abs(parentBcSize.y), Mathf.Abs(parentBcSize.z)); 

            // The center is the parent collider's center minus this object's scaled local offset,
            // rotated the same way.
            MainCollider.center = Quaternion.AngleAxis(-transform.localRotation.eulerAngles.y, Vector3.up) * ((-Vector3.Scale(transform.localPosition , realScale)) + parentbc.center);

        }

        // The collider is sized before base.Awake runs.
        base.Awake();
        Parkings = new List<Parking>();
        // Each child named with "parking" becomes one slot, in the order found. Save and load
        // index slots by this order.
        var parkingChildren = gameObject.FindChildrenWithNameContains(false, true, "parking");
        if (parkingChildren.Count > 0)
        {
            for (int i = 0; i < parkingChildren.Count; i++)
            {
                Parkings.Add(Parking.Create(parkingChildren[i], this));
            }
        }
        BuildingType = BuildingType.Garage;

        if (GarageInsideBuilding)
        {
            // Layer 0 is Unity's default layer.
            MainCollider.gameObject.layer = 0;
        }
    }

    private void Start()
    {
        // A copy of the world bounds is kept for placing respawned machines.
        boundsCached = new Bounds(MainCollider.bounds.center, MainCollider.bounds.size);
        if (GarageInsideBuilding)
        {
            var parentProductionBuilding = GetComponentInParent<ProductionBuilding>();
            // A selector preview stops before base.Start and respawns nothing.
            if (parentProductionBuilding != null && parentProductionBuilding.IsSelector)
            {
                return;
            }
        }

        base.Start();
        if (_modelMachines != null)
        {
            StartCoroutine(LoadCo());
        }
    }

    private IEnumerator LoadCo()
    {
        for (int i = 0; i < _modelMachines.Length; i++)
        {
            // Null entries are parkings that were empty when saved.
            if (_modelMachines[i] != null && !string.IsNullOrEmpty(_modelMachines[i].Name))
            {
                yield return null;
                //init name
                var saveMachine = GameManager.Machines.FirstOrDefault(item => item.Name == _modelMachines[i].Name);
                if (saveMachine != null)
                {
                    Machine machine;
                    // Containment is tested at the bounds' center height, so only x and z count. A
                    // machine saved inside the garage gets the parking's own placement, and one
                    // saved outside keeps its saved position and facing.
                    if (boundsCached.Contains(new Vector3(_modelMachines[i].Position.x, boundsCached.center.y, _modelMachines[i].Position.z)))
                    {
                        // This assumes there are at least as many parkings as saved entries.
                        machine = Parkings[i].SpawnMachine(saveMachine, null, null, _modelMachines[i]);    				        
                    }
                    else
                    {
                        machine = Parkings[i].SpawnMachine(saveMachine, _modelMachines[i].Position, _modelMachines[i].Forward, _modelMachines[i]);
                    }
                    machine.Id = _modelMachines[i].Id;
                    machine.CurrentDurability = _modelMachines[i].Durability;
                }
            }
        }
    }

    private void Update()
    {
        base.Update();
    }

    /// <summary>
    /// Despite the name, this only returns the first parking that is not taken and fits the prefab,
    /// or null. It spawns nothing itself.
    /// </summary>
    public Parking SpawnMachine(Machine machinePrefab)
    {
        if (machinePrefab == null)
        {
            return null;
        }

        Parking parking = null;
        for (int i = 0; i < Parkings.Count; i++)
        {
            if (Parkings[i].IsTaken || Parkings[i].Fits(machinePrefab) == false)
            {
                continue;
            }

            parking = Parkings[i];
            break;
        }

        if (parking == null)
        {
            return null;
        }

        return parking;     
    }

    public Parking GetMachinesParking(Machine machine)
    {
        for (int i = 0; i < Parkings.Count; i++)
        {
            // The match is by reference to the machine instance.
            if (Parkings[i].Machine == machine)
            {
                return Parkings[i];
            }
        }
        return null;
    }

    public override void ShowModal()
    {
        // At most one modal is opened at a time.
        if (ModalActive)
        {
            return;
        }

        var modal = Instantiate(Resources.Load<GarageModal>("HUD/GarageModal"));
        modal.transform.SetParent(GameManager.UIModelView.Modals);
        modal.Show(this);
    }

    public override void Destroy()
    {
        foreach (var parking in Parkings)
        {
            if (parking.Machine != null)
            {
                // The first occupied parking posts a message and returns, so the building stays.
                MessagesManager.Instance.AddMessage(true, LocalizationManager.GetTermTranslation("MESSAGE.Garage.MachinesInsideGarage"));
                return;
            }
        }

        base.Destroy();
    }

    /// <summary>
    /// Check if there is free parking slot for the given machine. "Machine" parameter is optional 
    /// </summary>
    public bool HasFreeSlot(Machine machine = null)
    {
        foreach (var p in Parkings)
        {
            // Free here means no machine assigned, while SpawnMachine checks IsTaken instead.
            if (p.Machine == null && p.Fits(machine))
            {
                return true;
            }
        }
        return false;
    }

    protected override void BuildCompleted()
    {
        base.BuildCompleted();

        if (GarageInsideBuilding)
        {
            RemoveRoadConnectorProjector();
        }
    }

    public void RemoveRoadConnectorProjector()
    {
        var connectories = GetComponentsInChildren<RoadConnector>();
        foreach (var rc in connectories)
        {
            if (rc.Projector != null)
            {
                Destroy(rc.Projector.gameObject);
            }
        }
    }

    public override SerializableModel GetModel()
    {
        // Garages inside another building are flagged not to be saved as objects. Machines has one
        // entry per parking, null for empty ones, so the indexes line up with Parkings on load.
        return new GarageBuildingSerializableModel(base.GetModel() as BuildingSerializableModel)
        {
            saveObject = !GarageInsideBuilding,
            Machines = Parkings.Select((item) => item.Machine != null ? new Machine.Model(item.Machine) : null).ToArray()
        };
    }

    public override void LoadModel(SerializableModel model)
    {
        var castModel = model as GarageBuildingSerializableModel;
        _modelMachines = castModel.Machines;

        base.LoadModel(castModel);
    }
}
