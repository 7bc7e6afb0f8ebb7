/*
 * Stages a building's construction and an animal delivery for trailer shots. Ticking
 * ActionBuildingStart spawns the building prefab here with a scaled build time. StartBuilding,
 * called when a driving staff reaches a waypoint, fills construction sockets one by one, clears
 * the vehicle's carried materials and starts construction. Ticking ActionAnimalsStart runs
 * Execute2: a vehicle towing a transport loaded with animals drives to the building, unloads,
 * drives to CarEndPosition and is destroyed. The delivery and socket filling both use _building,
 * so the building must be spawned first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Assets.Scripts;
using Assets.Scripts.AI;
using Pathfinding;
using UnityEngine;
using Debug = UnityEngine.Debug;

public partial class TrailerBuildingScript : MonoBehaviour 
{
    public GameObject CarStartPosition;
    public GameObject CarEndPosition;

    public float AddBuildingResourceTime = 0.1f;

    public Building BuildingPrefab;

    public bool BuildImmediate;
    public bool ActionBuildingStart = false;
    public float BuildingTruckOverridenSpeed = 0;
    public float BuildTimeMultiplier = 0.1f;

    public Animal AnimalPrefab;
    public float AnimalsCount;
    public float AnimalsSpawnTime = 0.1f;
    public bool SpawnImmediate;
    public bool ActionAnimalsStart = false;

    private bool _actionAnimalsStarted = false;
    private bool _actionBuildingStarted = false;
    
    private Building _building;
    private Staff _staff;
    private Assets.Scripts.Machines.Vehicle _vehicle;
    
    private Staff _staff2;
    private Assets.Scripts.Machines.Vehicle _vehicle2;
    private Machine _machine;

    private bool bCoroutine;

    private void Start()
    {
        GameManager.TrailerScene = true;
    }

    private void Update()
    {
        // With both flags ticked in one frame, the building starts first and the animals follow
        // next frame.
        if (ActionBuildingStart && !_actionBuildingStarted)
        {
            _actionBuildingStarted = true;

            if (_building == null && BuildingPrefab != null)
            {
                _building = Instantiate(BuildingPrefab);
                _building.transform.parent = transform;
                _building.transform.localPosition = Vector3.zero;
                _building.transform.forward = transform.forward;
                _building.BuildImmediate = BuildImmediate;
                // E.g. a build time of 60 with multiplier 0.1 becomes 6.
                _building.BuildTime = _building.BuildTime * BuildTimeMultiplier;
            }
        }
        else if (ActionAnimalsStart && !_actionAnimalsStarted)
        {
            _actionAnimalsStarted = true;
            Execute2();
        }
    }

    public void Execute()
    {
        _staff = Instantiate(GameManager.Staff);
        _staff.transform.SetParent(transform);
        _staff.transform.position = CarStartPosition.transform.position;
        _staff.ExternalStaff = true;
        // The truck is matched by tag, ignoring case.
        _vehicle = Instantiate(GameManager.Machines.FirstOrDefault(m => m.MachineTag.ToLower() == "buildingmaterialstruck")) as Assets.Scripts.Machines.Vehicle;
        _vehicle.transform.position = CarStartPosition.transform.position;
        _vehicle.transform.forward = CarStartPosition.transform.forward;
        _vehicle.ExternalMachine = true;
        _staff.EnterVehicle(_vehicle);

        _staff.StartCoroutine(Coroutine());
    }

    // Animals truck: staff drives a vehicle with the animals' transport machine to the building (see Coroutine2)
    public void Execute2()
    {
        _staff2 = Instantiate(GameManager.Staff);
        _staff2.transform.SetParent(transform);
        _staff2.transform.position = CarStartPosition.transform.position;
        _staff2.ExternalStaff = true;
        // The transport is chosen by the animal's tag, and its vehicle by the transport's
        // VehicleTag.
        _machine = Instantiate(GameManager.Machines.FirstOrDefault(m => m.MachineTag == AnimalPrefab.TransportMachineTag));
        _vehicle2 = Instantiate(GameManager.Machines.FirstOrDefault(m => m.MachineTag == _machine.VehicleTag)) as Assets.Scripts.Machines.Vehicle;
        foreach (Machine m in new Machine[] { _machine, _vehicle2 })
        {
            m.transform.position = CarStartPosition.transform.position;
            m.transform.forward = CarStartPosition.transform.forward;
            m.ExternalMachine = true;
        }
        // Animals are placed at the transport's first child whose name contains "spawn".
        AnimalsSpawn animalsSpawn = AnimalsSpawn.Create(_machine.gameObject.FindChildrenWithNameContains(false, true, "spawn").FirstOrDefault(), null);
        // AnimalsCount is a float, so 2.5 spawns three animals (i = 0, 1, 2).
        for (int i = 0; i < AnimalsCount; i++)
        {
            animalsSpawn.Spawn(AnimalPrefab);
        }
        _vehicle2.Attach(_machine, true);
        _staff2.EnterVehicle(_vehicle2);
        _staff2.StartCoroutine(Coroutine2(animalsSpawn));
    }

    public void StartBuilding(Assets.Scripts.Machines.Vehicle v)
    {
        _vehicle = v;
        // bCoroutine is never reset, so only the first call starts construction; later calls still
        // replace _vehicle, whose materials are cleared at the end.
        if (bCoroutine)
            return;
        
        bCoroutine = true;
        StartCoroutine(Coroutine());
    }

    private IEnumerator Coroutine()
    {
        // Sockets are filled in reverse order, AddBuildingResourceTime apart.
        foreach (var cs in _building.ConstructionSockets.Reverse().ToList())
        {
            yield return new WaitForSeconds(AddBuildingResourceTime);
            _building.FillConstructionSocket(cs);
        }

        var t = _vehicle.transform.Find("ConstructionMaterials");
        if (t != null)
            t.RemoveAllChilds( false);
        
        _building.StartBuilding();
    }

    private IEnumerator Coroutine2(AnimalsSpawn animalsSpawn)
    {
        yield return new WaitForEndOfFrame();
        yield return _staff2.DriveToBuildingCoroutine(_building);

        var animalsBuilding = _building as AnimalsBuilding;
        // Consumes AnimalsCount: 2.5 runs three times (2.5, 1.5, 0.5), matching the number loaded.
        while (AnimalsCount > 0)
        {
            yield return new WaitForSeconds(AnimalsSpawnTime);
            animalsBuilding.SpawnAnimal(0, true);
            AnimalsCount--;
        }

        // Removes the loaded animals from the transport once they are in the building.
        animalsSpawn.transform.RemoveAllChilds(false);

        yield return _staff2.MachineMovementCoroutine(CarEndPosition.transform.position, true, GraphMaskExt.Vehicles,
            Assets.Scripts.Machines.Vehicle.APPROXIMATION_DEFAULT);

        // The staff is released from busy before the whole convoy is destroyed.
        _staff2.IsBusy = false;
        Destroy(_staff2.gameObject);
        Destroy(_machine.gameObject);
        Destroy(_vehicle2.gameObject);
    }
}
