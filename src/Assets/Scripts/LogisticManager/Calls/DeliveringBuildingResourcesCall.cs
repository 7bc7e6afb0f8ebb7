/*
 * Sends an external construction-materials truck with a driver to a building. The truck fills the
 * building's construction sockets one per second, then construction starts and the truck leaves.
 * Execute places the driver and truck clear of other machines and starts the coroutine on the
 * driver. The coroutine unregisters the call once the truck reaches the road end. An interrupted
 * call skips unloading but still drives away.
 */
using System.Linq;
using UnityEngine;
using System.Collections;
using Assets.Scripts.Machines;

public class DeliveringBuildingResourcesCall : BuildingCall
{
    private Staff _staff;
    
    public DeliveringBuildingResourcesCall(Building building) : base(building)
    {
    }

    public override void Execute()
    {
        base.Execute();
        
        if (Building == null)
        {
            LogisticManager.Instance.Unregister(this);
            return;
        }
        
        IsExecuted = true;
        
        Vector3 startPosition = new Vector3(10, 0, 10);
        Vector3? spawnForward = null;

        if (Building == null)
        {
            LogisticManager.Instance.Unregister(this);
            return;
        }
        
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
        
        _staff = GameManager.Spawn<Staff>(GameManager.Staff, startPosition);
        _staff.ExternalStaff = true;

        // The truck comes from the pool by tag and is returned there at the end of the coroutine.
        _vehicle = PoolManager.Instance.GetMachine("buildingmaterialstruck") as Assets.Scripts.Machines.Vehicle;
        GameManager.Place(_vehicle, startPosition, spawnForward);
        _vehicle.ExternalMachine = true;
        
        _staff.EnterVehicle(_vehicle);
        _staff.StartCoroutine(Coroutine());
    }
    
    IEnumerator Coroutine()
    {
        // The driver stays busy for the whole trip, since the flag is set here and never reset
        // before it is destroyed.
        _staff.IsBusy = true;
        
        yield return new WaitForEndOfFrame();

        if (Building != null)
        {
            yield return _staff.DriveToBuildingCoroutine(Building, checkIfStuck: false);
        }

        if (!IsInterrupted && Building != null)
        {
            // Sockets are filled in reverse order, one per second. The reversed sequence is copied
            // to a list first, so the loop does not read the building's collection while sockets
            // are being filled. If the building disappears, the loop stops early.
            foreach (var socket in Building.ConstructionSockets.AsEnumerable().Reverse().ToList())
            {
                yield return new WaitForSeconds(1f);
                if (Building != null)
                {
                    Building.FillConstructionSocket(socket);
                }
                else
                {
                    break;
                }
            }
            
            // Hides the truck's load so it leaves empty; it is shown again before the truck goes
            // back to the pool, so the next delivery starts loaded.
            var cm = _vehicle.transform.Find("ConstructionMaterials");
            if (cm != null)
            {
                cm.gameObject.SetActive(false);
            }
            if (Building != null)
            {
                Building.StartBuilding();
            }
        }
        
        Vector3 endPosition = new Vector3(10f, 0f, 10f);
        if (GameManager.MasterRoad != null)
        {
            GameManager.MasterRoad.GetEndPosition(_vehicle.transform.position, out endPosition);
        }

        yield return _staff.MachineMovementCoroutine(endPosition, true, GraphMaskExt.Vehicles);
        
        UnityEngine.Object.Destroy(_staff.gameObject);
        var cm2 = _vehicle.transform.Find("ConstructionMaterials");
        if (cm2 != null)
        {
            cm2.gameObject.SetActive(true);
        }
        _vehicle.RemoveTooltipAbove();
        PoolManager.Instance.ReturnMachine(_vehicle);
        LogisticManager.Instance.Unregister(this);
    }

    /// <summary>
    /// The vehicle is interrupted before the base behaviour runs. The coroutine checks
    /// IsInterrupted only after the drive to the building.
    /// </summary>
    public override void Interrupt()
    {
        _vehicle.Interrupt();
        base.Interrupt();
    }
}
