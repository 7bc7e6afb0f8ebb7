/*
 * Marks points on a machine where a staff member stands or sits, adding a socket component to each
 * matching child object. Attach stores the staff and runs a coroutine that snaps them to the
 * socket and links them to the parent machine, and to it as a vehicle when it is one. After a
 * two-frame wait the coroutine may switch them to sitting. Update keeps them at the socket until
 * their machine and vehicle both stop matching the parent, and Detach unlinks them and moves them
 * beside the machine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class StaffSocket : MonoBehaviour
{
    public StaffSocketType Type;
    public Staff AttachedStaff;

    private Machine _parent;

    public enum StaffSocketType
    {
        Standing,
        Sitting
    }

    public bool HasStaffAttached => AttachedStaff != null;

    public static StaffSocket[] CreateAllTypes(Machine parentMachine)
    {
        var objects = parentMachine.gameObject.FindChildrenWithNameContains(false, true, "staffsocketstanding", "staffsocketsitting");
        // An empty search gives an empty array, never null.
        var sockets = new StaffSocket[objects.Count];
        if (objects.Count > 0)
        {
            for (int i = 0; i < objects.Count; i++)
            {
                sockets[i] = Create(parentMachine, objects[i]);
            }
        }
        return sockets;
    }


    public static StaffSocket Create(Machine parent, GameObject gameObject)
    {
        if (gameObject == null) return null;
        var socket = gameObject.AddComponent<StaffSocket>();
        socket._parent = parent;
        // Standing is the default; only names containing "socketsitting" in any letter case become
        // Sitting.
        socket.Type = StaffSocketType.Standing;
        if (gameObject.name.ToLower().Contains("socketsitting"))
        {
            socket.Type = StaffSocketType.Sitting;
        }
        return socket;
    }

    private void Update()
    {
        if (AttachedStaff == null) return;
        // The reference is dropped once neither link still points to the parent.
        if (AttachedStaff.CurrentMachine != _parent && AttachedStaff.CurrentVehicle != _parent)
        {
            AttachedStaff = null;
            return;
        }
        AttachedStaff.transform.position = transform.position;
        AttachedStaff.transform.forward = transform.forward;
        AttachedStaff.StaffMesh.transform.position = transform.position;
        AttachedStaff.StaffMesh.transform.forward = transform.forward;
    }

    public bool Attach(Staff staff, bool setSitting = true)
    {
        if (staff == null) return false;
        // Returns true before the sitting state is applied, which happens frames later in the
        // coroutine.
        AttachedStaff = staff;
        StartCoroutine(AttachCoroutine(staff, setSitting));
        return true;
    }

    IEnumerator AttachCoroutine(Staff staff, bool setSitting = true)
    {
        AttachedStaff.transform.forward = transform.forward;
        AttachedStaff.transform.position = transform.position;
        AttachedStaff.StaffMesh.transform.position = transform.position;
        staff.CurrentMachine = _parent;
        if (staff.CurrentMachine is Assets.Scripts.Machines.Vehicle)
        {
            staff.CurrentVehicle = _parent as Assets.Scripts.Machines.Vehicle;
        }
        yield return null;
        yield return null;
        // Stops if Update or Detach cleared the staff during the wait.
        if(!HasStaffAttached) yield break;
        if (Type == StaffSocketType.Sitting && setSitting)
        {
            AttachedStaff.SetState(StaffMeshState.Sitting);
        }
        yield return null;
        yield return null;
        if (!HasStaffAttached) yield break;
        // Snaps the staff to the socket again after the state change.
        AttachedStaff.transform.forward = transform.forward;
        AttachedStaff.transform.position = transform.position;
        AttachedStaff.StaffMesh.transform.position = transform.position;

    }



    public bool Detach()
    {
        if (HasStaffAttached == false) return false;
        AttachedStaff.SetState(StaffMeshState.Idle);
        GameManager.Place(AttachedStaff, AttachedStaff.transform.position);
        var comp = AttachedStaff.GetComponent<RootMotion.FinalIK.GrounderFBBIK>();
        if (comp != null)
        {
            comp.enabled = true;
        }
        AttachedStaff.CurrentVehicle = null;
        AttachedStaff.CurrentMachine = null;
        // Places the staff 1.5 times the parent's offset to its collider's minimum corner, e.g.
        // parent (0,0,0), minimum (-2,0,-1) gives (-3,0,-1.5).
        AttachedStaff.transform.position = _parent.transform.position + (_parent.Collider.bounds.min - _parent.transform.position) * 1.5f;
        AttachedStaff = null;
        return true;
    }
}
