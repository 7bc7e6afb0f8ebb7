/*
 * Coroutines that move a staff member on foot or in a vehicle. They cover collecting machines from
 * garages, driving to buildings and fields, passing through entrances, parking machines, entering
 * and leaving buildings, and picking up reserved resources. Larger routines run smaller ones
 * through StartCoroutine or by yielding the enumerator directly, so each step finishes before the
 * next one starts. staff.CurrentBuilding, CurrentVehicle and attached machines are updated as each
 * move completes, and later steps read them. Two instance fields carry results back from the
 * entrance-check coroutines to the caller that just awaited them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Pathfinding;
using UnityEngine;
using Assets.Scripts.Machines;

public class StaffCoroutines : MonoBehaviour
{
    #region TEST_EXTERNAL_STAFF
    /// <summary>
    /// Result slot for CheckEntranceCoroutine: callers set it to null, await the check, then read
    /// it; a non-null value is a destination a path search reached.
    /// </summary>
    private Vector3? EntrancePosition = null;
    /// <summary>
    /// Result of CheckBuildingEntrances, read by DriveToBuildingCoroutine right after awaiting it;
    /// false means the vehicle was teleported and the drive should stop.
    /// </summary>
    private bool CanDriveToBuilding = true;
    #endregion

    #region DRIVE MACHINE TO PARKING

    /// <summary>
    /// Takes the machines the staff gathered back to their garages. Machines from other garages are
    /// dropped at their parking entrances first. The current vehicle then parks together with
    /// machines from its own garage. Non-external staff finally leave the garage building.
    /// staff.CurrentVehicle must be set, because its Garage is read when splitting the list.
    /// </summary>
    public IEnumerator DriveMachinesBackToParkings(Staff staff, List<Machine> machinesToDriveBack)
    {
        // Null or empty input ends at once, so nothing is parked and the staff does not exit.
        if (machinesToDriveBack == null || machinesToDriveBack.Count == 0)
            yield break;

        // The nine fixed-update waits happen only when more than one machine is given; a single
        // machine starts immediately.
        if (machinesToDriveBack != null && machinesToDriveBack.Count > 1)
        {
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
        }

        // Machines sharing the current vehicle's garage are parked along with it. Every remaining
        // machine, except the vehicle itself, is grouped by its own garage below.
        List<Machine> machinesFromTheSameGarageAsCurrentVehicle = machinesToDriveBack.Where(machine => machine != staff.CurrentVehicle && machine.Garage == staff.CurrentVehicle.Garage).ToList();
        // Lazy query: it is re-evaluated against the list on each enumeration, including inside
        // the per-garage loop.
        IEnumerable<Machine> otherMachines = machinesToDriveBack.Where(machine => machine != staff.CurrentVehicle && !machinesFromTheSameGarageAsCurrentVehicle.Contains(machine));
        IEnumerable<GarageBuilding> otherMachinesGarages = otherMachines.Select(machine => machine.Garage).Distinct();

        // Drive other machines to parking
        foreach (var garage in otherMachinesGarages)
        {
            // Visits the machines garage by garage, so the vehicle handles all drops for one
            // garage before moving to the next.
            IEnumerable<Machine> machinesInGarage = otherMachines.Where(machine => machine.Garage == garage);
            foreach (Machine otherMachine in machinesInGarage)
            {
                // An already parked machine needs no trip, and it is not detached either.
                if (otherMachine.IsParked)
                    continue;

                // Waits until the vehicle reaches the outside waypoint of the machine's parking
                // entrance, then releases the machine there rather than driving it inside.
                yield return StartCoroutine(DriveToMachineParkingEntranceCoroutine(staff, otherMachine));
                staff.CurrentVehicle.Detach(otherMachine);
            }
        }

        // Drive current machine and machines colleced of the same garage to parking
        yield return StartCoroutine(DriveCurrentMachineToParkingCoroutine(staff, machinesFromTheSameGarageAsCurrentVehicle));

        // External staff stay where the parking ends; other staff walk out of the garage they were
        // left in.
        if (!staff.ExternalStaff)
            yield return StartCoroutine(ExitCurrentBuildingCoroutine(staff));
    }

    #endregion

    #region COLLECT RESERVED RESOURCE
    /// <summary>
    /// Drives the vehicle to the reservation's building, pauses two seconds, and loads the reserved
    /// resource. The goods go into the first attached machine if there is one, otherwise into the
    /// vehicle itself.
    /// </summary>
    public IEnumerator DriveCollectReservedResource(Staff staff, ReservedResource reservedResource)
    {
        yield return DriveToBuildingCoroutine(staff, reservedResource.Building);
        yield return new WaitForSeconds(2f);

        Vehicle vehicle = staff.CurrentVehicle;
        // The first socket with a machine attached decides the receiver, so only one trailer is
        // ever filled per call.
        Socket machineAttachedSoket = vehicle.Sockets.FirstOrDefault(item => item.HasMachineAttached);
        Machine machine;
        if (machineAttachedSoket != null)
            machine = machineAttachedSoket.AttachedMachine;
        else
            machine = vehicle;

        // Asks for at most the receiver's free capacity. For example, with 30 free and 50
        // reserved, up to 30 is requested.
        StoredResource r = reservedResource.TakeReserved(machine.StoredResources.AvailableCapacity);

        // When TakeReserved yields nothing, the remaining Rest is loaded anyway and the
        // reservation is marked fully taken, so the same reservation is not collected again.
        if (r == null)
        {
            r = new StoredResource(reservedResource.ResourceReserved, reservedResource.Rest);
            reservedResource.AmountTaken = reservedResource.AmountReserved;
        }

        machine.StoredResources.Add(r);
    }

    /// <summary>
    /// Walks the staff into the reservation's building, swaps in the resource's transport tool,
    /// fills the staff's own storage up to its free capacity, and walks out again. A missing
    /// reservation or building ends the coroutine without moving.
    /// </summary>
    public IEnumerator GoCollectReservedResource(Staff staff, ReservedResource reservedResource)
    {
        if (reservedResource == null || reservedResource.Building == null)
            yield break;

        // The false argument keeps the staff mesh visible inside the building; entranceEnable is
        // passed on to entrance selection.
        yield return EnterBuildingCoroutine(staff, reservedResource.Building, false, entranceEnable: true);
        yield return new WaitForSeconds(2f);

        float previousAmount = staff.StoredResources.Amount(reservedResource.ResourceReserved);

        // Any held tool is removed first, and the one-second wait separates the removal from
        // equipping the transport tool.
        if (staff.HasTool)
            staff.RemoveTool();

        yield return new WaitForSeconds(1f);

        staff.SetTool(reservedResource.ResourceReserved.TransportTool, true);
        // Amount taken is capped by the staff's available capacity, not by the reserved total.
        staff.StoredResources.Add(reservedResource.TakeReserved(staff.StoredResources.AvailableCapacity));

        yield return ExitCurrentBuildingCoroutine(staff);
    }
    #endregion

    #region GO COLLECT MACHINES
    /// <summary>
    /// Gathers a list of machines into one driven convoy. The first Vehicle in the list becomes the
    /// tractor, so the list must contain one: its Garage is read at once. Machines sharing the
    /// tractor's garage are hitched on the way out. Machines from other garages are fetched
    /// afterwards, garage by garage.
    /// </summary>
    public IEnumerator GoCollectMachinesCoroutine(Staff staff, List<Machine> machinesToCollect)
    {
        Vehicle vehicle = machinesToCollect.FirstOrDefault(machine => machine is Vehicle) as Vehicle;
        List<Machine> machinesFromTheSameGarageAsVehicle = machinesToCollect.Where(machine => machine != vehicle && machine.Garage == vehicle.Garage).ToList();

        // A parked vehicle means walking to its garage, boarding it inside and driving out. An
        // unparked one is boarded on the spot, and same-garage machines are attached directly.
        if (vehicle.IsParked)
        {
            Entrance entrance;
            // With no garage, the entrance comes from the vehicle itself; otherwise the garage's
            // entrance nearest the vehicle is used. That same entrance is used both to reach the
            // building and to enter it.
            if (vehicle.Garage == null)
                entrance = vehicle.GetClosestEntrance(vehicle.transform.position);
            else
                entrance = vehicle.Garage.GetNearestEntrance(vehicle.transform.position);

            yield return StartCoroutine(GoToBuildingCoroutine(staff, vehicle.Garage, entrance));
            yield return StartCoroutine(TakeMachineOutCoroutine(staff, vehicle, machinesFromTheSameGarageAsVehicle, entrance));
        }
        else
        {
            staff.EnterVehicle(vehicle);

            foreach (Machine machine in machinesFromTheSameGarageAsVehicle)
            {
                // The vehicle is already excluded from this list when it is built, so this check
                // only guards against self-attachment.
                if (machine == vehicle)
                    continue;

                vehicle.Attach(machine);
            }
        }

        IEnumerable<Machine> otherMachines = machinesToCollect.Where(machine => machine != vehicle && !machinesFromTheSameGarageAsVehicle.Contains(machine));
        IEnumerable<GarageBuilding> otherMachinesGarages = otherMachines.Select(machine => machine.Garage).Distinct();

        foreach (GarageBuilding garage in otherMachinesGarages)
        {
            IEnumerable<Machine> machinesInGarage = otherMachines.Where(machine => machine.Garage == garage);
            foreach (Machine machine in machinesInGarage)
            {
                // Machines standing outside a garage are attached where they are without driving
                // to them.
                if (!machine.IsParked)
                {
                    vehicle.Attach(machine);
                    continue;
                }

                // For parked machines the convoy first drives to the machine's parking entrance,
                // then attaches it.
                yield return StartCoroutine(DriveToMachineParkingEntranceCoroutine(staff, machine));
                vehicle.Attach(machine);
            }
        }
    }
    #endregion

    #region DRIVE TO MACHINE PARKING ENTRANCE

    /// <summary>
    /// Drives the staff's current vehicle to the outside waypoint of the parking entrance closest
    /// to the machine. It logs and stops on a null machine or a parking without an entrance.
    /// </summary>
    public IEnumerator DriveToMachineParkingEntranceCoroutine(Staff staff, Machine machine)
    {
        if (machine == null)
        {
            Log(staff, "Cannot drive to garage of null machine");
            yield break;
        }

        // machine.GarageParking is dereferenced without a check, so the machine must have a
        // parking assigned.
        Entrance machineParkingEntrance = machine.GarageParking.ClosestMachineEntrance;
        if (machineParkingEntrance == null)
        {
            Log(staff, $"Cannot drive to garage of machine {machine.DisplayName} - garage has no entrances");
            yield break;
        }

        // Go to machine entrance
        yield return StartCoroutine(staff.MachineMovementCoroutine(machineParkingEntrance.WaypointOutside, true, GraphMaskExt.Vehicles, Assets.Scripts.Machines.Vehicle.APPROXIMATION_CLOSE));
    }

    #endregion

    #region DRIVE CURRENT MACHINE TO PARKING
    /// <summary>
    /// Parks the staff's current vehicle. It approaches the parking entrance if that helps,
    /// detaches same-garage machines, drives through the entrance to the parking spot, parks, and
    /// leaves the vehicle. It stops early without exiting if there is no vehicle, no parking or no
    /// parking entrance.
    /// </summary>
    public IEnumerator DriveCurrentMachineToParkingCoroutine(Staff staff, List<Machine> sameGarageMachinesToDetach)
    {
        // Go to machine parking entrance
        if(staff.CurrentVehicle == null)
            yield break;

        Parking parking = staff.CurrentVehicle.GarageParking;
        if (parking == null)
            yield break;

        if (parking.ClosestMachineEntrance == null)
            yield break;

        Vector3 waypoint = parking.ClosestMachineEntrance.GetWaypoint(false);
        Vector3 parkingPosition = staff.CurrentVehicle.GarageParking.transform.position;
        // The approach leg is driven only when the entrance waypoint is nearer the parking spot
        // than the vehicle is. For example, with the waypoint 5 from the spot and the vehicle 20
        // away, it drives to the waypoint; with the vehicle 3 away, it skips it.
        bool driveToWayPoint = waypoint.XZDistance(parkingPosition) < staff.CurrentVehicle.PathFindingPoint.transform.position.XZDistance(parkingPosition);
        if (driveToWayPoint)
        {
            yield return StartCoroutine(staff.MachineMovementCoroutine(waypoint, true, GraphMaskExt.Vehicles, Assets.Scripts.Machines.Vehicle.APPROXIMATION_CLOSE));
        }

        // Detach attached machines from same garage
        if (sameGarageMachinesToDetach != null && sameGarageMachinesToDetach.Count > 0 && !staff.CurrentVehicle.GarageParking.Garage.GarageInsideBuilding)
        {
            for (int i = 0; i < sameGarageMachinesToDetach.Count; i++)
            {
                staff.CurrentVehicle.Detach(sameGarageMachinesToDetach[i]);
            }
        }

        // Drive through entrance
        yield return StartCoroutine(DriveThroughEntranceCoroutine(staff, parking.ClosestMachineEntrance, true, true, parking, waypoint));

        // Detach attached machines from same garage
        if (sameGarageMachinesToDetach != null && sameGarageMachinesToDetach.Count > 0 && staff != null && staff.CurrentVehicle != null && staff.CurrentVehicle.GarageParking.Garage.GarageInsideBuilding)
        {
            for (int i = 0; i < sameGarageMachinesToDetach.Count; i++)
            {
                staff.CurrentVehicle.Detach(sameGarageMachinesToDetach[i]);
            }

        }

        // Put machine to parking
        if (staff.CurrentVehicle != null) {
            // PutMachineToParking runs before ExitVehicle, while the staff still owns the vehicle.
            staff.CurrentVehicle.PutMachineToParking();
        }


        // Exit machine
        staff.ExitVehicle();
        // After parking, the staff counts as inside the garage, so a later
        // ExitCurrentBuildingCoroutine starts from there.
        staff.CurrentBuilding = parking.Garage;
    }

    #endregion

    #region DRIVE OUT OF BUILDING

    /// <summary>
    /// Drives the current vehicle out of the garage through its entrance closest to the vehicle. If
    /// a list is given, it moves to the attaching waypoint outside and hitches those machines. It
    /// then closes the gate and clears CurrentBuilding.
    /// </summary>
    public IEnumerator DriveOutOfCurrentBuildingCoroutine(Staff staff, List<Machine> machinesToCollectFromTheSameBuilding)
    {
        if (staff.CurrentBuilding == null)
        {
            Log(staff, $"Staff cannot drive out of the building because currently he is not in the building");
            yield break;
        }

        // The exit is looked up on the vehicle's garage, not on staff.CurrentBuilding; the
        // CurrentBuilding check above only gates the call.
        Entrance entrance = staff.CurrentVehicle.Garage.GetClosestEntranceForMachine(staff.CurrentVehicle.transform.position);
        if (entrance == null)
        {
            Log(staff, $"Staff cannot drive out of the building because current building has no gates");
            yield break;
        }

        yield return staff.StartCoroutine(entrance.Open());
        // The wait ends when the gate reports open, or when the entrance object has been
        // destroyed, since Unity's null comparison covers destroyed objects.
        yield return new WaitUntil(() => entrance == null || entrance.isOpen);
        yield return StartCoroutine(DriveThroughEntranceCoroutine(staff, entrance, false, false));

        if (machinesToCollectFromTheSameBuilding != null && machinesToCollectFromTheSameBuilding.Count > 0)
        {
            // Hitching happens at a dedicated waypoint outside, not at the gate, so the convoy
            // assembles clear of the entrance.
            yield return StartCoroutine(staff.MachineMovementCoroutine(entrance.WaypointOutsideForAttaching, false, GraphMaskExt.Vehicles, Assets.Scripts.Machines.Vehicle.APPROXIMATION_DEFAULT));
            for (int i = 0; i < machinesToCollectFromTheSameBuilding.Count; i++)
            {
                staff.CurrentVehicle.Attach(machinesToCollectFromTheSameBuilding[i]);
            }
        }

        entrance.Close();
        staff.CurrentBuilding = null;
    }

    #endregion

    #region DRIVE TO OTHER STAFF BUILDINGS
    /// <summary>
    /// Drives the current vehicle up to a building. It targets, in order of preference, a road
    /// point next to the building, the outside waypoint of an entrance, or a point in front of the
    /// building. External vehicles are first checked for reachability and may be teleported
    /// instead.
    /// </summary>
    public IEnumerator DriveToBuildingCoroutine(Staff staff, Building building)
    {
        if (building == null)
        {
            Log(staff, "Cannot drive to null building");
            yield break;
        }

        #region TEST EXTERNAL STAFF
        // CanDriveToBuilding is reset before the check so a result from an earlier building does
        // not leak in.
        if (staff.CurrentVehicle.ExternalMachine)
        {
            CanDriveToBuilding = true;
            yield return CheckBuildingEntrances(staff, building);
            if (!CanDriveToBuilding)
            {
                Log(staff, "Cannot drive to any entrace building, teleport vehicle!");
                yield break;
            }
        }
        #endregion

        // A machine entrance is preferred; a staff entrance is the fallback when the building has
        // none for machines.
        Entrance targetEntrance = building.GetClosestEntranceForMachine(staff.CurrentVehicle.transform.position);
        if (targetEntrance == null)
        {
            targetEntrance = building.GetClosestEntranceForStuff(staff.CurrentVehicle.transform.position);
        }

        if (targetEntrance != null)
        {
            if (building.RoadConnectors != null && building.RoadConnectors.Count > 0)
            {
                RoadConnector roadConnector = null;
                // Among road connectors, those connected to the road win. Within them, the
                // connector whose road point is nearest the chosen entrance is picked. If none is
                // connected, the nearest connector overall is used.
                roadConnector = building.RoadConnectors.Where(rc => rc.IsConnectedToRoad()).OrderBy(rc => rc.RoadPoint.XZDistance(targetEntrance.transform.position)).FirstOrDefault();
                if (roadConnector == null)
                {
                    roadConnector = building.RoadConnectors.OrderBy(rc => rc.RoadPoint.XZDistance(targetEntrance.transform.position)).FirstOrDefault();
                }

                if (roadConnector != null)
                {
                    yield return staff.MachineMovementCoroutine(roadConnector.RoadPoint, true, GraphMaskExt.Vehicles, Assets.Scripts.Machines.Vehicle.APPROXIMATION_DEFAULT);
                }
            }
            else
            {
                yield return StartCoroutine(staff.MachineMovementCoroutine(targetEntrance.WaypointOutside, true, GraphMaskExt.Vehicles, Assets.Scripts.Machines.Vehicle.APPROXIMATION_DEFAULT));
            }
        }
        else
        {
            // Without any entrance, the target is the building centre pushed along its forward
            // axis by the X half-extent. For example, a centre at (0,0,0), forward +Z and
            // extents.x 10 give (0,0,10).
            UnityEngine.Vector3 transformDeliveryPoint = building.transform.position + building.MainBounds.extents.x * building.transform.forward;
            yield return StartCoroutine(staff.MachineMovementCoroutine(transformDeliveryPoint, true, GraphMaskExt.Vehicles, Assets.Scripts.Machines.Vehicle.APPROXIMATION_DEFAULT));
        }
    }
    #region TEST

    /// <summary>
    /// Decides whether the vehicle can reach the building. It tests each entrance's road point, or
    /// the entrance position if there is no connector, against the nearest node of graph 0. The
    /// first walkable node ends the search. If none is walkable, it runs a full path search toward
    /// the first entrance with a road connector. If that fails too, the vehicle is teleported
    /// there. The outcome is stored in CanDriveToBuilding.
    /// </summary>
    public IEnumerator CheckBuildingEntrances(Staff staff, Building building)
    {
        Entrance[] entracesBuilding = building.Entrances;
        bool teleport = true;
        NavGraph graph = AstarPath.active.graphs[0];
        Vector3 positionToDrive = building.transform.position;

        foreach (var entrace in entracesBuilding)
        {
            positionToDrive = entrace.transform.position;
            if (entrace.RoadConnector != null)
                positionToDrive = entrace.RoadConnector.RoadPoint;

            GraphNode endNode = graph.GetNearest(positionToDrive).node;

            // One frame passes after each entrance whose nearest node is not walkable, spreading
            // the lookups over frames.
            if (endNode.Walkable)
            {
                teleport = false;
                break;
            }

            yield return new WaitForEndOfFrame();
        }

        yield return new WaitForEndOfFrame();

        if (teleport)
        {
            // When no entrance has a road connector, positionToDrive keeps its last value: the
            // last entrance's position, or the building centre if there are no entrances.
            Entrance tmpPositionToDrive = entracesBuilding.Where(item => item != null && item.RoadConnector != null).FirstOrDefault();

            if (tmpPositionToDrive != null)
                positionToDrive = tmpPositionToDrive.transform.position;

            if (tmpPositionToDrive != null && tmpPositionToDrive.RoadConnector != null)
                positionToDrive = tmpPositionToDrive.RoadConnector.RoadPoint;

            // The shared result is cleared before awaiting so only this search's answer is read
            // afterwards.
            EntrancePosition = null;
            yield return CheckEntranceCoroutine(staff, building, positionToDrive);
            // A position found by the path search clears the teleport; otherwise teleport stays
            // true.
            if (EntrancePosition != null)
                teleport = EntrancePosition == null ? true : false;

            if (teleport)
            {
                staff.CurrentVehicle.Teleport(positionToDrive);
            }
        }

        CanDriveToBuilding = !teleport;
    }
    #endregion

    #endregion

    #region DRIVE TO FIELD
    /// <summary>
    /// Drives the current vehicle onto a field unless it or the staff is already on it. The target
    /// is the field-bounds point closest to the vehicle's pathfinding point. When positionOnField
    /// is given, the field's own entry position for that spot and the following target is used
    /// instead.
    /// </summary>
    public IEnumerator DriveToFieldCoroutine(Staff staff, Assets.Scripts.Field field, Vector3? positionOnField, Vector3? positionAfter)
    {
        if (field == null)
        {
            Log(staff, "Cannot drive to null field");
            yield break;
        }

        if (staff == null || staff.CurrentVehicle == null)
            yield break;

        if (staff.CurrentVehicle.IsOnField(field) || staff.IsOnField(field))
            yield break;
        #region Test
        Vector3 targetEntrancePosition = field.Bounds.ClosestPoint(staff.CurrentVehicle.PathFindingPoint.transform.position);
        if (positionOnField.HasValue)
        {
            targetEntrancePosition = field.GetEntrancePosition(positionOnField.Value, positionAfter);
        }
        #endregion

        // The same target is driven to twice: first with the second argument true, then with it
        // false.
        yield return StartCoroutine(staff.MachineMovementCoroutine(targetEntrancePosition, true, GraphMaskExt.Vehicles, Assets.Scripts.Machines.Vehicle.APPROXIMATION_DEFAULT));
        yield return StartCoroutine(staff.MachineMovementCoroutine(targetEntrancePosition, false, GraphMaskExt.Vehicles, Assets.Scripts.Machines.Vehicle.APPROXIMATION_DEFAULT));

    }

    /// <summary>
    /// Drives the vehicle off the field to the departure point the field computes from the current
    /// position and driving direction.
    /// </summary>
    public IEnumerator DriveOutOfFieldCoroutine(Staff staff, Assets.Scripts.Field field, Vector3 positionOnField, Vector3 driveDirection)
    {
        if (field == null)
        {
            Log(staff, "Cannot drive out of null field!");
            yield break;
        }
        Vector3 targetDeparturePosition = field.GetDeparturePosition(positionOnField, driveDirection);
        yield return StartCoroutine(staff.MachineMovementCoroutine(targetDeparturePosition, false, GraphMaskExt.Vehicles, Assets.Scripts.Machines.Vehicle.APPROXIMATION_DEFAULT));
    }
    #endregion

    #region DRIVE THROUGH ENTRANCE
    /// <summary>
    /// Moves the current vehicle through an entrance. When going in, it may first drive to the
    /// outside waypoint or road connector. It optionally opens the gate and waits for it, drives to
    /// the far point, then closes the gate if it opened it. The far point is the inner or outer
    /// waypoint, the given parking's position, or the road connector, checked in that order.
    /// </summary>
    public IEnumerator DriveThroughEntranceCoroutine(Staff staff, Entrance entrance, bool goInside, bool doOpenCoroutine, Parking p = null, Vector3? wayPoint = null)
    {
        if (goInside)
        {
            UnityEngine.Vector3 position = Vector3.zero;
            if (entrance.RoadConnector == null)
            {
                position = entrance.GetWaypoint(!goInside);
            }
            else
            {
                position = entrance.RoadConnector.transform.position;
            }
            UnityEngine.Vector3 pointInside = entrance.GetWaypoint(goInside);
            // The approach leg is driven only when the vehicle is farther from the approach point
            // than the inner waypoint is. A vehicle already closer goes straight through.
            bool driveToRoadConnector = pointInside.XZDistance(position) < staff.CurrentVehicle.PathFindingPoint.transform.position.XZDistance(position);
            if (driveToRoadConnector)
            {
                yield return StartCoroutine(staff.MachineMovementCoroutine(position, true, GraphMaskExt.Vehicles, Assets.Scripts.Machines.Vehicle.APPROXIMATION_DEFAULT));

                yield return StartCoroutine(staff.MachineMovementCoroutine(position, false, GraphMaskExt.Vehicles, Assets.Scripts.Machines.Vehicle.APPROXIMATION_CLOSE));
            }
        }

        if (doOpenCoroutine)
        {
            yield return staff.StartCoroutine(entrance.Open());
            yield return new WaitUntil(() => entrance == null || entrance.isOpen);
        }

        // With no road connector, the vehicle stops at the entrance's waypoint on the target side.
        // With one, it stops at the parking if given, otherwise at the connector. The last case
        // applies even when driving out.
        if (entrance.RoadConnector == null)
        {
            yield return StartCoroutine(staff.MachineMovementCoroutine(entrance.GetWaypoint(goInside), false, GraphMaskExt.Vehicles, Assets.Scripts.Machines.Vehicle.APPROXIMATION_CLOSE));
        }
        else if (p != null)
        {
            yield return StartCoroutine(staff.MachineMovementCoroutine(p.transform.position, false, GraphMaskExt.Vehicles, Assets.Scripts.Machines.Vehicle.APPROXIMATION_CLOSE));
        }
        else
        {
            yield return StartCoroutine(staff.MachineMovementCoroutine(entrance.RoadConnector.transform.position, false, GraphMaskExt.Vehicles, Assets.Scripts.Machines.Vehicle.APPROXIMATION_CLOSE));
        }

        // The gate is closed only by the call that opened it, so callers that opened it themselves
        // must close it.
        if (doOpenCoroutine)
        {
            entrance.Close();
        }
    }
    #endregion

    #region TAKE MACHINE OUT
    /// <summary>
    /// Walks the staff into the vehicle's garage, up to the vehicle and into it, then drives out
    /// attaching same-garage machines. It only acts on a parked vehicle. Without a given entrance,
    /// it uses the garage's staff entrance closest to this component's position.
    /// </summary>
    public IEnumerator TakeMachineOutCoroutine(Staff staff, Vehicle vehicle, List<Machine> sameGarageMachinesToAttach, Entrance entrance = null)
    {
        if (vehicle == null) yield break;
        if (vehicle.IsParked == false) yield break;

        if (entrance == null)
        {
            entrance = vehicle.Garage.GetClosestEntranceForStuff(transform.position);
        }

        if (entrance == null) yield break;

        yield return StartCoroutine(GoThroughEntranceCoroutine(staff, entrance, true));

        // CurrentBuilding must be set before DriveOutOfCurrentBuildingCoroutine, which stops at
        // once when it is null.
        staff.CurrentBuilding = vehicle.Garage;

        Vector3 enterVehiclePosition = vehicle.transform.position;
        // Staff walk to the vehicle's closest entrance (its door) if it has one, otherwise to the
        // vehicle's own position.
        Entrance vehicleEntrance = vehicle.GetClosestEntrance(staff.transform.position);
        if (vehicleEntrance != null)
        {
            enterVehiclePosition = vehicleEntrance.transform.position;
        }
        yield return StartCoroutine(staff.SimpleMovementCoroutine(enterVehiclePosition));

        // A frame passes on each side of EnterVehicle, so the boarding state settles before and
        // after the change.
        yield return new WaitForEndOfFrame();
        staff.EnterVehicle(vehicle);
        yield return new WaitForEndOfFrame();

        yield return StartCoroutine(DriveOutOfCurrentBuildingCoroutine(staff, sameGarageMachinesToAttach));
    }
    #endregion

    #region GO TO BUILDING

    /// <summary>
    /// Walks the staff into a building. It does nothing if the staff is already in it. Only a
    /// non-Normal entrance or door is walked through; otherwise the staff just walks up to the
    /// building and stays outside. After entering, it raises the staff to terrain level if needed,
    /// and hides the mesh when both the caller and the building ask for it.
    /// </summary>
    public IEnumerator EnterBuildingCoroutine(Staff staff, Building building, bool hideAfterEntering = true, Entrance entrance = null, bool entranceEnable = true)
    {
        if (building == null) yield break;
        if (staff.CurrentBuilding == building)
            yield break;
        if (entrance == null)
        {
            entrance = building.GetClosestEntranceForStuff(transform.position, entranceEnable: entranceEnable);
        }

        // A missing or Normal entrance falls back to the closest staff door. If that is also
        // missing or Normal, the staff only approaches and CurrentBuilding stays null.
        if (entrance == null || entrance.Type == EntranceType.Normal)
        {
            Entrance door = building.GetClosestDoorForStaff(transform.position);
            if (door == null || door.Type == EntranceType.Normal)
            {
                yield return StartCoroutine(GoToBuildingCoroutine(staff, building));

                staff.CurrentBuilding = null;
                yield break;
            }
            else
            {
                entrance = door;
            }
        }

        yield return StartCoroutine(GoToBuildingCoroutine(staff, building, entrance));

        if (building == null)
            yield break;

        // The entrance is re-picked from where the staff actually arrived, since the first choice
        // was made from this component's position.
        Entrance closestEntrance = building.GetClosestEntranceForStuff(staff.transform.position, entranceEnable: entranceEnable);
        if (closestEntrance != null)
            entrance = closestEntrance;
        yield return StartCoroutine(GoThroughEntranceCoroutine(staff, entrance, true, building));

        staff.CurrentBuilding = building;

        // Keeps the staff no lower than one unit under the sampled terrain height. For example,
        // terrain at 12 gives a floor of 11, and a staff at y 9 is lifted to 11.
        float h = TerrainGenerator.SampleHeight(transform.position, true) - 1;
        if (transform.position.y < h)
        {
            transform.position = new Vector3(transform.position.x, h, transform.position.z);
            staff.UpdateMeshPosition();
        }

        if (hideAfterEntering && building != null && building.HideStaffMesh)
        {
            staff.SetVisible(false);
            staff.UpdateMeshPosition();
        }
    }

    /// <summary>
    /// Walks the staff through the building's closest staff door, but only when the staff is in no
    /// building at all. The entrance argument is replaced by that door, and a missing or Normal
    /// door ends the coroutine without moving.
    /// </summary>
    public IEnumerator EnterDoorBuildingCoroutine(Staff staff, Building building, bool hideAfterEntering = true, Entrance entrance = null, bool entranceEnable = true)
    {
        if (building == null) yield break;
        if (staff.CurrentBuilding != null) yield break;

        entrance = building.GetClosestDoorForStaff(transform.position);
        if (entrance == null || entrance.Type == EntranceType.Normal)
        {
            yield break;
        }

        yield return StartCoroutine(GoThroughEntranceCoroutine(staff, entrance, true, building));

        staff.CurrentBuilding = building;

        if (hideAfterEntering && building.HideStaffMesh)
        {
            staff.SetVisible(false);
            staff.UpdateMeshPosition();
        }
    }

    /// <summary>
    /// Takes the staff out of the current building through its closest staff entrance, then to the
    /// nearest road connector. With no building but a field, it walks the staff out of the field's
    /// bounds instead. CurrentBuilding is null at the end of every path that gets past the field
    /// branch.
    /// </summary>
    public IEnumerator ExitCurrentBuildingCoroutine(Staff staff, Transform targetPos = null, bool excludeFalseExit = false)
    {
        if (staff.CurrentBuilding == null)
        {
            Assets.Scripts.Field field = staff.CurrentField;
            if (field != null)
            {
                Vector3 position = Vector3.zero;

                // The exit target is targetPos if given; otherwise the nearest road, or the
                // staff's home when no road is found.
                if (targetPos == null)
                {
                    Assets.Scripts.Road road = RoadsManager.Instance.GetNearest(staff.transform.position);
                    if (road == null)
                    {
                        position = staff.Home.transform.position;
                    }
                    else
                    {
                        position = road.transform.position;
                    }
                }
                else
                {
                    position = targetPos.transform.position;
                }
                yield return staff.ExitFromBoundsCoroutine(field.GetBounds(), position);
            }

            staff.SetVisible(true);

            yield break;
        }

        Building building = staff.CurrentBuilding;
        // A garage inside another building is left through the enclosing building's entrances.
        if (staff.CurrentBuilding is GarageBuilding && (staff.CurrentBuilding as GarageBuilding).GarageInsideBuilding)
        {
            building = (staff.CurrentBuilding as GarageBuilding).transform.parent.GetComponentInParent<Building>();
        }

        Entrance entrance = building.GetClosestEntranceForStuff(transform.position, excludeFalseExit: excludeFalseExit);
        // With no usable entrance, the staff is marked outside without moving.
        if (entrance == null)
        {
            staff.CurrentBuilding = null;
            yield break;
        }

        // The mesh is shown before walking out, so a staff hidden on entry becomes visible at the
        // entrance.
        staff.SetVisible(true);

        yield return StartCoroutine(GoThroughEntranceCoroutine(staff, entrance, false, building));

        if (staff != null && building != null && building.RoadConnectors != null && building.RoadConnectors.Count > 0)
        {
            RoadConnector roadConnector = building.RoadConnectors.OrderBy(rc => rc.transform.position.XZDistance(entrance.transform.position)).FirstOrDefault();
            if (roadConnector != null)
            {
                // The final walk to the road connector is skipped when the staff is within 2 units
                // of it.
                if (staff.transform.position.XZDistance(roadConnector.transform.position) > 2)
                {
                    yield return staff.SimpleMovementCoroutine(roadConnector.transform.position, GraphMaskExt.Staff);
                }
                else
                {
                    staff.CurrentBuilding = null;
                    yield break;
                }
            }
        }

        staff.CurrentBuilding = null;
    }

    /// <summary>
    /// Walks the staff up to a building, stopping outside. With road connectors, the target is the
    /// connector nearest the entrance, checked for reachability and replaced by a teleport if
    /// unreachable. Without connectors, the target is the entrance's outside waypoint. The staff
    /// does not pass through the entrance here.
    /// </summary>
    public IEnumerator GoToBuildingCoroutine(Staff staff, Building building, Entrance entrance = null)
    {
        if (building == null)
            yield break;

        if (entrance == null)
        {
            entrance = building.GetClosestEntranceForStuff(transform.position);
        }

        if (entrance == null)
        {
            Log(staff, $"Building {building.DisplayName} has no entrance!");
            yield break;
        }
        if (building != null && building.RoadConnectors != null && building.RoadConnectors.Count > 0)
        {
            // Null connectors are filtered out before ranking by distance to the entrance.
            RoadConnector roadConnector = building.RoadConnectors.Where(item => item != null).OrderBy(rc => rc.transform.position.XZDistance(entrance.transform.position)).FirstOrDefault();
            if (roadConnector != null)
            {
                if (staff.transform.position.XZDistance(roadConnector.transform.position) > 2)
                {
                    // A quick walkability check on the connector position comes first. The
                    // asynchronous path search toward its road point overrides it when it finds a
                    // route.
                    Vector3? tmpEntrance = CheckEntrance(staff, building, roadConnector.transform.position);
                    EntrancePosition = null;
                    yield return CheckEntranceCoroutine(staff, building, roadConnector.RoadPoint);
                    if (EntrancePosition != null)
                        tmpEntrance = EntrancePosition;
                    if (tmpEntrance != null)
                        yield return staff.PathMovementCoroutine(tmpEntrance.Value, GraphMaskExt.Staff);
                    else
                    {
                        // Neither check found a reachable target, so the staff is teleported.
                        staff.Teleport();
                    }
                }
                else
                {
                    // A staff already within 2 units of the connector needs no walk.
                    yield break;
                }
            }
        }
        else
        {
            yield return staff.PathMovementCoroutine(entrance.WaypointOutside, GraphMaskExt.Staff);
        }
    }
    /// <summary>
    /// Finds a destination the staff can reach by path search. It waits for the terrain scan, tries
    /// the given destination, then each entrance's road point in turn, pausing one second after
    /// each failure. The first reachable point is written to EntrancePosition; if all fail, the
    /// field keeps whatever value the caller set.
    /// </summary>
    private IEnumerator CheckEntranceCoroutine(Staff staff, Building building, Vector3 destination)
    {
        NavGraph graph = AstarPath.active.graphs[1];
        Vector3 positionToDrive = destination;
        Path _path;

        yield return new WaitUntil(() => TerrainGrid.Instance.AstarScaned);
        // Any pending path request on the staff's seeker is cancelled before each new search so
        // the awaited path is the one just started.
        staff.GetSeeker().CancelCurrentPathRequest(true);
        _path = staff.GetSeeker().StartPath(staff.transform.position, positionToDrive, null, GraphMaskExt.Staff);
        yield return StartCoroutine(_path.WaitForPath());

        if (_path == null || _path.CompleteState == PathCompleteState.Error)
        {
            Entrance[] entracesBuilding = building.Entrances;
            foreach (var entrace in entracesBuilding)
            {
                if (entrace.RoadConnector == null)
                    continue;

                positionToDrive = entrace.RoadConnector.RoadPoint;
                staff.GetSeeker().CancelCurrentPathRequest(true);
                _path = staff.GetSeeker().StartPath(staff.transform.position, positionToDrive, null, GraphMaskExt.Staff);
                yield return StartCoroutine(_path.WaitForPath());
                if (_path != null && _path.CompleteState != Pathfinding.PathCompleteState.Error)
                {
                    EntrancePosition = positionToDrive;
                    yield break;
                }
                
                yield return new WaitForSeconds(1f);
            }
        }
        else
        {
            EntrancePosition = positionToDrive;
        }
    }
    /// <summary>
    /// Synchronous check against graph 1. It returns the destination if its nearest node is
    /// walkable, else the first entrance road point whose nearest node is walkable, else null.
    /// </summary>
    public Vector3? CheckEntrance(Staff staff, Building building, Vector3 destination)
    {
        NavGraph graph = AstarPath.active.graphs[1];
        Vector3 positionToDrive = destination;
        GraphNode endNode = graph.GetNearest(positionToDrive).node;

        if (endNode.Walkable)
        {
            return destination;
        }

        Entrance[] entracesBuilding = building.Entrances;
        foreach (var entrace in entracesBuilding)
        {
            if (entrace.RoadConnector == null)
                continue;

            positionToDrive = entrace.RoadConnector.RoadPoint;
            endNode = graph.GetNearest(positionToDrive).node;

            if (endNode.Walkable)
            {
                return positionToDrive;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks the staff by path to the bounds point nearest its position. When inside is set, it
    /// then steps straight to that point shifted along +X by toleranceNumber. For example, (5,0,3)
    /// with tolerance 2 gives (7,0,3).
    /// </summary>
    public IEnumerator GoToBoundsCoroutine(Staff staff, Bounds bounds, bool inside = false, int toleranceNumber = 0)
    {
        Vector3 entrancePosition = bounds.ClosestPoint(staff.transform.position);

        yield return StartCoroutine(staff.PathMovementCoroutine(entrancePosition, GraphMaskExt.Staff));

        if (inside)
        {
            entrancePosition = bounds.ClosestPoint(staff.transform.position) + Vector3.right * toleranceNumber;
            yield return StartCoroutine(staff.SimpleMovementCoroutine(entrancePosition));
        }
    }

    /// <summary>
    /// Only acts when the staff stands inside the bounds. It walks straight to the bounds point
    /// nearest the destination, which for an outside destination lies on the bounds surface.
    /// </summary>
    public IEnumerator ExitFromBoundsCoroutine(Staff staff, Bounds bounds, Vector3 destination)
    {
        if (!bounds.Contains(staff.transform.position))
            yield break;

        Vector3 entrancePosition = bounds.ClosestPoint(destination);

        yield return StartCoroutine(staff.SimpleMovementCoroutine(entrancePosition));
    }

    public IEnumerator GoPositionCoroutine(Staff staff, Vector3 pos)
    {
        yield return StartCoroutine(staff.PathMovementCoroutine(pos, GraphMaskExt.Staff));
    }

    /// <summary>
    /// Walks the staff to the waypoint on the side it starts from, opens the entrance and waits
    /// until it is open, walks to the waypoint on the other side, and closes it. Every step after
    /// the first is skipped once the entrance has been destroyed.
    /// </summary>
    public IEnumerator GoThroughEntranceCoroutine(Staff staff, Entrance entrance, bool goInside, Building b = null)
    {
        if (entrance == null)
            yield break;

        Vector3 waypont = entrance.GetWaypoint(!goInside, 0f);

        yield return StartCoroutine(staff.SimpleMovementCoroutine(waypont));

        if (entrance != null)
        {
            // Open runs as a separate coroutine on the staff; only the isOpen wait below holds
            // this one.
            staff.StartCoroutine(entrance.Open());
            yield return new WaitUntil(() => entrance == null || entrance.isOpen);
        }

        if (entrance != null)
        {
            waypont = entrance.GetWaypoint(goInside, 0f);
            yield return StartCoroutine(staff.SimpleMovementCoroutine(waypont));
        }
        if (entrance != null)
        {
            entrance.Close();
        }
    }

    /// <summary>
    /// Picks whichever of the field bounds' min and max corners is nearer the machine. It drives to
    /// the road nearest that corner, then to the road nearest the other corner.
    /// </summary>
    public IEnumerator GoToFieldForHarvest(Staff staff, Assets.Scripts.Field field, Machine machine)
    {
        Vector3 closestEntrance = field.Bounds.min.XZDistance(machine.transform.position) < field.Bounds.max.XZDistance(machine.transform.position) ? field.Bounds.min : field.Bounds.max;
        Vector3 secondClosestEntrance = field.Bounds.min.XZDistance(machine.transform.position) < field.Bounds.max.XZDistance(machine.transform.position) ? field.Bounds.max : field.Bounds.min;

        Assets.Scripts.Road closestRoad = RoadsManager.Instance.GetNearest(closestEntrance);
        yield return staff.MachineMovementCoroutine(closestRoad.transform.position, true, GraphMaskExt.Vehicles, Assets.Scripts.Machines.Vehicle.APPROXIMATION_CLOSE);

        closestRoad = RoadsManager.Instance.GetNearest(secondClosestEntrance);
        yield return staff.MachineMovementCoroutine(closestRoad.transform.position, true, GraphMaskExt.Vehicles, Assets.Scripts.Machines.Vehicle.APPROXIMATION_CLOSE);

    }

    #endregion

    #region HELPER

    /// <summary>
    /// Writes a debug line prefixed with the staff's full name; staff must not be null.
    /// </summary>
    public static void Log(Staff staff, string message)
    {
        UnityEngine.Debug.Log($"Staff {staff.FullName} - {message}");
    }

    #endregion
}
