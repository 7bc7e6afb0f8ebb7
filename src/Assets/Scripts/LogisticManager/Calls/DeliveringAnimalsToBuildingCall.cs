/*
 * Brings animals to an animals building on an external vehicle. Execute spawns a driver, a
 * transport machine and the vehicle that tows it near the road start, then puts one animal into
 * the machine for each queued stage. A coroutine on the driver drives to the building and unloads
 * the animals one at a time. It then drives to the road end, destroys the spawned objects and
 * unregisters the call. The nested Model saves the stages, the vehicle's pose and the animal name,
 * and a loaded call restores these inside Execute. Add spawns an extra animal only after Execute
 * has created the spawn point.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.AI;
using Assets.Scripts.Machines;
using UnityEngine;
using System.Collections;
using System.Linq;

/// <summary>
/// Delivers animals to an animals building
/// </summary>
public class DeliveringAnimalsCall : AnimalsBuildingCall
{
    [Serializable]
    public class Model : AnimalsBuildingCall.Model
    {
        /// <summary>
        /// Each entry becomes one animal, passed in list order to AnimalsBuilding.SpawnAnimal.
        /// </summary>
        public int[] DeliverAnimalsStages;
        /// <summary>
        /// Execute treats Vector3.zero as "no saved position" and then uses the road start instead.
        /// </summary>
        public Vector3 VehiclePos;
        public Vector3 VehicleForward;
        /// <summary>
        /// Matched against GameManager.Animals by Name when a loaded call executes.
        /// </summary>
        public string Animal;

        public Model()
        {
            
        }

        /// <summary>
        /// The vehicle's pose stays zero when no vehicle exists yet, as before Execute.
        /// </summary>
        public Model(DeliveringAnimalsCall call)
        {
            Animal = call._animalPrefab.Name;
            if (call._vehicle != null)
            {
                VehiclePos = call._vehicle.transform.position;
                VehicleForward = call._vehicle.transform.forward;
            }
            DeliverAnimalsStages = call.DeliverAnimalsStages.ToArray();
            AnimalsBuildingId = call.AnimalsBuilding.Id;
            BuildingId = call.Building.Id;
            IsExecuted = call.IsExecuted;
            IsInterrupted = call.IsInterrupted;
        }
    }
    
    private Staff _staff;
    private Assets.Scripts.Machines.Vehicle _vehicle;
    private Machine _machine;
    private Animal _animalPrefab;
    private AnimalsSpawn _animalsSpawn;
    /// <summary>
    /// The coroutine removes stages from the front as each animal is unloaded, and Add appends new
    /// ones.
    /// </summary>
    public List<int> DeliverAnimalsStages = new List<int>();
    /// <summary>
    /// Set only by the loading constructor; when it is non-null, Execute restores the prefab and
    /// stages from it.
    /// </summary>
    Model m;

    protected DeliveringAnimalsCall(AnimalsBuilding building, Animal animalPrefab) : base(building)
    {
        _animalPrefab = animalPrefab;
    }

    public DeliveringAnimalsCall(Model model) : base(model)
    {
        m = model;
    }

    public AnimalsBuilding AnimalsBuilding => (AnimalsBuilding)base.AnimalsBuilding;

    /// <summary>
    /// Returns null instead of a call when there is no building, so callers must check the result.
    /// </summary>
    public static DeliveringAnimalsCall Create(AnimalsBuilding animalsBuilding, Animal animalPrefab)
    {
        if (animalsBuilding == null)
        {
            return null;
        }
        
        return new DeliveringAnimalsCall(animalsBuilding, animalPrefab);
    }

    public override void Execute()
    {
        base.Execute();
        
        if (Building == null)
        {
            LogisticManager.Instance.Unregister(this);
            return;
        }

        if (m != null)
        {
            // A saved animal name with no matching prefab drops the call, since no animal could be
            // spawned.
            _animalPrefab = GameManager.Animals.FirstOrDefault(item => item.Name == m.Animal);
            if (_animalPrefab == null)
            {
                LogisticManager.Instance.Unregister(this);
                return;
            }
            DeliverAnimalsStages = m.DeliverAnimalsStages.ToList();
        }
        IsExecuted = true;
        
        // Default spawn point used without a master road; GetStartPosition overwrites both
        // position and forward otherwise.
        Vector3 startPosition = new Vector3(10, 0, 10);
        Vector3? spawnForward = null;
        if (GameManager.MasterRoad != null)
        {
            GameManager.MasterRoad.GetStartPosition(Building.transform.position, out startPosition, out spawnForward);
        }

        // The machine type comes from the building's current animal prefab, not from
        // _animalPrefab.
        _machine = PoolManager.Instance.GetMachine(AnimalsBuilding.CurrentAnimalPrefab.TransportMachineTag) as Machine;
        
        // A saved pose takes precedence over the road start, so a loaded delivery reappears where
        // its vehicle was.
        if (m != null && m.VehiclePos != Vector3.zero)
        {
            startPosition = m.VehiclePos;
            spawnForward = m.VehicleForward;
        }
        
        // While a 20-unit downward ray cast from 4 units above the spot hits the Machine layer,
        // the spot moves 15 units along spawnForward, or world forward when that is null. For
        // example, with one machine parked there, (0,0,0) becomes (0,0,15).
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
        
        GameManager.Place(_machine, startPosition, spawnForward);
        _machine.ExternalMachine = true;
        
        _staff = GameManager.Spawn<Staff>(GameManager.Staff, startPosition);
        _staff.ExternalStaff = true;

        _vehicle = PoolManager.Instance.GetMachine(_machine.VehicleTag) as Assets.Scripts.Machines.Vehicle;
        GameManager.Place(_vehicle, startPosition, spawnForward);
        _vehicle.ExternalMachine = true;

        // Animals spawn only if the machine has a child whose name contains "spawn", and the first
        // match is used. One animal is spawned per queued stage.
        List<GameObject> animalSpawns = _machine.gameObject.FindChildrenWithNameContains(false, true, "spawn");
        if (animalSpawns.Count > 0)
        {
            _animalsSpawn = AnimalsSpawn.Create(animalSpawns[0], null);
            for (int i = 0; i < DeliverAnimalsStages.Count; i++)
            {
                _animalsSpawn.Spawn(_animalPrefab, newInstance:true);
            }
        }
        
        _vehicle.Attach(_machine, true);
        _staff.EnterVehicle(_vehicle);
        // The coroutine runs on the driver, so it lives only as long as the driver object.
        _staff.StartCoroutine(Coroutine());
    }
    
    IEnumerator Coroutine()
    {
        yield return new WaitForEndOfFrame();

        // With no stages the vehicle skips the building and goes straight to the road end.
        if (DeliverAnimalsStages.Count > 0)
        {
            yield return _staff.DriveToBuildingCoroutine(AnimalsBuilding, checkIfStuck: true);
        }

        // The machine is held in place while animals unload and is released afterwards.
        _machine.MakeMovable(false);
        
        // Every 2 seconds the front stage goes to the building and one animal is taken out of the
        // machine. If the building disappears, the loop stops and the remaining stages stay
        // queued.
        while (DeliverAnimalsStages.Count > 0)
        {
            yield return new WaitForSeconds(2f);
            
            var stage = DeliverAnimalsStages[0];
            if (AnimalsBuilding == null)
            {
                break;
            }
            AnimalsBuilding.SpawnAnimal(stage, true);
            DeliverAnimalsStages.RemoveAt(0);
            _animalsSpawn.Take();
        }
        
        _machine.MakeMovable(true);

        yield return null;
        
        yield return new WaitForSeconds(1f);

        if (AnimalsBuilding != null)
        {
            AnimalsBuilding.DeliveringCall = null;
        }

        Vector3 endPosition = new Vector3(10f, 0f, 10f);
        if (GameManager.MasterRoad != null)
        {
            GameManager.MasterRoad.GetEndPosition(_vehicle.transform.position, out endPosition);
        }

        yield return _staff.MachineMovementCoroutine(endPosition, true, GraphMaskExt.Vehicles);
        
        _staff.IsBusy = false;
        
        // Cleanup runs only after the vehicle reaches the road end, and the call unregisters last.
        UnityEngine.Object.Destroy(_staff.gameObject);
        UnityEngine.Object.Destroy(_vehicle.gameObject);

        if (_machine.gameObject != null)
        {
            UnityEngine.Object.Destroy(_machine.gameObject);
        }
        
        PoolManager.Instance.ReturnMachine(_vehicle);
        PoolManager.Instance.ReturnMachine(_machine);
        
        LogisticManager.Instance.Unregister(this);
    }

    /// <summary>
    /// This needs Execute to have found a spawn child in the machine, because _animalsSpawn is only
    /// created then.
    /// </summary>
    public void Add(int stage)
    {
        DeliverAnimalsStages.Add(stage);
        
        //Before execution Execute spawns all animals, otherwise spawn the additional one
        if (IsExecuted)
        {
            _animalsSpawn.Spawn(_animalPrefab, newInstance:true);
        }
    }
}
