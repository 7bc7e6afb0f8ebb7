/*
 * Delivers a bought machine to a garage parking spot. A vehicle is spawned and drives itself in.
 * Any other machine is attached to a spawned carrier vehicle, which drops it at the parking spot,
 * drives off and is destroyed. A call loaded from a saved Model skips the drive and puts the
 * machine into parking directly. The coroutine runs on the garage, which lets CancelImmediate stop
 * it, destroy the spawned objects and call Sell on the market machine.
 */
using System;
using Assets.Scripts.Machines;
using UnityEngine;
using System.Collections;
using System.Linq;

public class DeliveringMachineCall : BuildingCall
{
    public Staff Staff;
    public Assets.Scripts.Machines.Vehicle Vehicle;
    public Machine Machine;
    public Parking Parking;
    /// <summary>
    /// Set once the drive to parking ends, before any carrier leaves.
    /// </summary>
    public bool IsDelivered { get; private set; }
    
    private MarketMachine marketMachine;
    /// <summary>
    /// Seconds the coroutine waits before spawning anything.
    /// </summary>
    private float _offset;
    /// <summary>
    /// Kept so CancelImmediate can stop the coroutine on the garage.
    /// </summary>
    private UnityEngine.Coroutine _routine;
    Model m;

    /// <summary>
    /// The garage becomes Building. Only one of Vehicle and Machine is set here: Vehicle when the
    /// market machine is a Vehicle, otherwise Machine.
    /// </summary>
    protected DeliveringMachineCall(Parking parking, MarketMachine machine, float offset = 0f) : base(parking.Garage)
    {
        marketMachine = machine;
        Vehicle = machine.Machine as Assets.Scripts.Machines.Vehicle;
        
        if (Vehicle == null)
        {
            Machine = machine.Machine;
        }
        
        Parking = parking;
        _offset = offset;
    }

    public DeliveringMachineCall(Model model) : base(model)
    {
        m = model;
    }

    /// <summary>
    /// Returns null when either the parking or the machine is missing.
    /// </summary>
    public static DeliveringMachineCall Create(Parking parking, MarketMachine machine, float offset = 0f)
    {
        if (parking == null || machine == null)
        {
            return null;
        }
        
        return new DeliveringMachineCall(parking, machine, offset);
    }

    public override void Execute()
    {
        base.Execute();
        
        if (Building == null)
        {
            LogisticManager.Instance.Unregister(this);
            return;
        }

        // A loaded call looks the machine up by saved id and places it straight into parking. It
        // unregisters whether or not the machine is found.
        if (m != null)
        {
            var machine = LogisticManager.Instance.Machines.FirstOrDefault(item => item.Id == m.MachineId);
            if (machine != null)
            {
                machine.PutMachineToParking();
            }
            LogisticManager.Instance.Unregister(this);
            return;
        }
        
        _routine = Parking.Garage.StartCoroutine(Coroutine());
        IsExecuted = true;
    }
    
    IEnumerator Coroutine()
    {
        yield return new WaitForSeconds(_offset);

        Vector3 startPosition = new Vector3(10, 0, 10);
        Vector3? spawnForward = null;
        
        if (GameManager.MasterRoad != null)
        {
            GameManager.MasterRoad.GetStartPosition(Building.transform.position, out startPosition, out spawnForward);
        }
        
        // While a downward ray hits the Machine layer, the spawn point moves 15 units along
        // spawnForward, or world forward when that is null.
        while (true)
        {
            var spawnAllowed = true;
            var rayOrigin = startPosition + new Vector3(0f, 4f, 0f); 
            var hits = Physics.RaycastAll(rayOrigin, Vector3.down, 20f, LayerMask.GetMask("Machine"));
            Debug.DrawRay(rayOrigin, Vector3.down, Color.red, 100000);
            for (var index = 0; index < hits.Length; index++)
            {
                var hit = hits[index];
                startPosition += (spawnForward ?? Vector3.forward) * 15f;
                spawnAllowed = false;
                break;
            }
             
            if (spawnAllowed)
            {
                break;
            }
        }
        
        Staff = GameManager.Spawn<Staff>(GameManager.Staff, startPosition);
        Staff.ExternalStaff = true;

        // The carrier is the GameManager.Machines entry whose tag matches the first
        // comma-separated part of the machine's VehicleTag, ignoring case. For example,
        // "Tractor,Truck" selects the machine tagged "tractor".
        if (Vehicle == null)
        {
            //Spawns the vehicle and places it onto the position
            Vehicle = GameManager.Spawn<Machine>(GameManager.Machines.FirstOrDefault(m => m.MachineTag.ToLower() == Machine.VehicleTag.ToLower().Split(',').First()), startPosition, spawnForward) as Assets.Scripts.Machines.Vehicle;
            Machine = GameManager.Spawn(Machine, startPosition, spawnForward);

            // Both branches take durability from the market machine's OverridenDurability, not
            // from the prefab.
            Machine.CurrentDurability = marketMachine.OverridenDurability;
            Vehicle.ExternalMachine = true;
            Machine.IsBusyExecutingCall = true;
            // Reserves the parking spot and links the machine back to it.
            Parking.Machine = Machine;
            Machine.GarageParking = Parking;

            Vehicle.Attach(Machine, true);
        } else
        {
            Vehicle = GameManager.Spawn(Vehicle, startPosition, spawnForward);
            Vehicle.CurrentDurability = marketMachine.OverridenDurability;
            Parking.Machine = Vehicle;
            Vehicle.GarageParking = Parking;
        }
        Vehicle.IsBusyExecutingCall = true;

        Staff.EnterVehicle(Vehicle);
        Staff.IsBusy = true;
        yield return new WaitForEndOfFrame();

        // The delivered machine is the one driven to parking, whether it is towed or is the
        // vehicle itself.
        if (Machine != null)
        {
            yield return Staff.DriveMachinesBackToParkings(new []{Machine});
        } else
        {
            yield return Staff.DriveMachinesBackToParkings(new Machine[]{Vehicle});
        }

        IsDelivered = true;
        // Only a carrier leaves for the road end and is destroyed; a delivered vehicle stays
        // parked with its busy flag cleared.
        if (Machine != null)
        {
            Machine.IsBusyExecutingCall = false;

            Vehicle.Detach(Machine, true, true);
            
            Vector3 endPosition = new Vector3(10f, 0f, 10f);
            if (GameManager.MasterRoad != null)
            {
                GameManager.MasterRoad.GetEndPosition(Vehicle.transform.position, out endPosition);
            }
            yield return Staff.MachineMovementCoroutine(endPosition, true, GraphMaskExt.Vehicles);
            UnityEngine.Object.Destroy(Vehicle.gameObject);
        }
        else
        {
            Vehicle.IsBusyExecutingCall = false;
        }

        UnityEngine.Object.Destroy(Staff.gameObject);
        
        LogisticManager.Instance.Unregister(this);
    }

    /// <summary>
    /// Works at any stage, because each object is checked for null first. Sell is called once,
    /// through Machine when a machine is being towed and otherwise through Vehicle.
    /// </summary>
    public void CancelImmediate()
    {
        if (_routine != null && Parking != null && Parking.Garage != null)
        {
            Parking.Garage.StopCoroutine(_routine);
            _routine = null;
        }

        if (Staff != null)
        {
            UnityEngine.Object.Destroy(Staff.gameObject);
        }

        if (Machine != null)
        {
            marketMachine.Sell();
            UnityEngine.Object.Destroy(Machine.gameObject);
        }

        if (Vehicle != null)
        {
            if (Machine == null)
            {
                marketMachine.Sell();
            }
            UnityEngine.Object.Destroy(Vehicle.gameObject);
        }
        
        LogisticManager.Instance.Unregister(this);
    }

    [Serializable]
    public class Model : BuildingCall.Model
    {
        public Guid MachineId;

        public Model()
        {
            
        }
        
        public Model(DeliveringMachineCall call)
        {
            // Saves the garage id and the id of the delivered object: Machine when set, otherwise
            // Vehicle.
            BuildingId = call.Parking.Garage.Id;
            if (call.Machine != null)
            {
                MachineId = call.Machine.Id;
            }
            else
            {
                MachineId = call.Vehicle.Id;
            }
        }
    }
}
