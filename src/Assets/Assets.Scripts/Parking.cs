/*
 * Describes a parking slot attached to a garage or production building: its size class from S to
 * XL, the box it covers, the entrance nearest to it, and the machine currently parked in it.
 * Create adds the component to a scene object, reads the size from the object's name, and records
 * the owning building. SpawnMachine then instantiates a machine into the slot if Fits allows it.
 */
using UnityEngine;

public class Parking : MonoBehaviour
{
    public Machine Machine;

    /// <summary>
    /// Edge length of the bounds box for one size step.
    /// </summary>
    private const float SIZE_S = 3f;

    /// <summary>
    /// Starts at 1. If Create matches no name, LocalBounds keeps its default value, because only
    /// the Size setter assigns it.
    /// </summary>
    private int _size = 1;

    public Bounds LocalBounds { get; private set; }

    public GarageBuilding Garage { get; private set; }
    
    public ProductionBuilding ProductionB { get; private set; }
    
    public Entrance ClosestMachineEntrance { get; private set; }

    public int Size
    {
        get
        {
            return _size;
        }
        set
        {
            // Values are clamped to 1–4. The bounds are a cube centred on the origin with sides of
            // 3 × size, so Size 3 gives 9 units.
            _size = Mathf.Clamp(value, 1, 4);
            LocalBounds = new Bounds(Vector3.zero, Vector3.one * SIZE_S * _size);
        }
    }

    public bool IsTaken {
        // A slot counts as taken for as long as the Machine reference is set, including after
        // SpawnMachine fills it.
        get { return Machine != null; }
    }

    public static Parking Create(GameObject parkingGameObject, GarageBuilding garage)
    {
        if (parkingGameObject == null)
        {
            return null;
        }
        // Only the garage overload resets the local rotation. The production overload keeps the
        // object's rotation.
        parkingGameObject.transform.localRotation = Quaternion.identity;
        var parking = parkingGameObject.AddComponent<Parking>();
        // The name is lower-cased, so the matching ignores case. The checks run in order s, m, l,
        // xl, and the first match wins.
        var name = parkingGameObject.name.ToLower();
        if (name.Contains("parking_s"))
        {
            parking.Size = 1;
        }
        else if (name.Contains("parking_m"))
        {
            parking.Size = 2;
        }
        else if (name.Contains("parking_l"))
        {
            parking.Size = 3;
        }
        else if (name.Contains("parking_xl"))
        {
            parking.Size = 4;
        }
        parking.Garage = garage;
        parking.ClosestMachineEntrance = garage.GetClosestEntranceForMachine(parking.transform.position);
        return parking;
    }

    public static Parking Create(GameObject parkingGameObject, ProductionBuilding productionBuilding)
    {
        if (parkingGameObject == null)
        {
            return null;
        }
        var parking = parkingGameObject.AddComponent<Parking>();
        var name = parkingGameObject.name.ToLower();
        if (name.Contains("parking_s"))
        {
            parking.Size = 1;
        }
        else if (name.Contains("parking_m"))
        {
            parking.Size = 2;
        }
        else if (name.Contains("parking_l"))
        {
            parking.Size = 3;
        }
        else if (name.Contains("parking_xl"))
        {
            parking.Size = 4;
        }
        parking.ProductionB = productionBuilding;
        parking.ClosestMachineEntrance = productionBuilding.GetClosestEntranceForMachine(parking.transform.position);
        return parking;
    }

    public Machine SpawnMachine(Machine machinePrefab, Vector3? position = null, Vector3? forward = null, Machine.Model model = null)
    {
        if (machinePrefab == null)
        {
            return null;
        }
        if (!Fits(machinePrefab))
        {
            return null;
        }
        // A position more than 1 unit away on the XZ plane places the machine there, lifted 0.2
        // units. In that case forward must be non-null, because its Value is read. Otherwise the
        // machine is snapped onto the parking.
        if (position != null && transform.position.XZDistance(position.Value) > 1f)
        {
            Machine = Instantiate(machinePrefab, position.Value + Vector3.up * 0.2f, Quaternion.LookRotation(forward.Value, Vector3.up), GameManager.UserObjectsRoot.transform);
            Machine.GarageParking = this;
        }
        else
        {
            Machine = Instantiate(machinePrefab, GameManager.UserObjectsRoot.transform);
            Machine.GarageParking = this;
            Machine.PutMachineToParking();
        }
        // The returned machine is also stored in Machine, which marks the slot as taken.
        Machine.LoadModel = model;
        return Machine;
    }

    public bool Fits(Machine machine)
    {
        if (machine == null)
        {
            // A null machine is treated as fitting.
            return true;
        }
        // Compares the integer value of the machine's size with the slot size. For example, a
        // size-3 machine does not fit a slot of size 2.
        return (int)machine.Size <= this.Size;
    }

    public string DisplaySize
    {
        get
        {
            switch (Size)
            {
                // The letters mirror the parking_s/m/l/xl name suffixes read in Create.
                case 1:
                    {
                        return "S";
                    }
                case 2:
                    {
                        return "M";
                    }
                case 3:
                    {
                        return "L";
                    }
                case 4:
                    {
                        return "XL";
                    }
                default:
                    {
                        return string.Empty;
                    }
            }
        }
    }
}
