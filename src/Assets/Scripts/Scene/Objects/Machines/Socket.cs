/*
 * Runtime socket added to the GameObject of each MachineSocketBase under a machine, copying its
 * Type, that couples another machine to the parent through a physics joint. Attach only checks for
 * a matching socket and starts AttachCoroutine; after three physics steps that coroutine lines the
 * machine up, adds a FixedJoint for stiff sockets or a ConfigurableJoint otherwise, and records
 * AttachedMachine, the partner socket and the joint. Detach and Reatach undo that state and the
 * vehicle's attached mass, and Reatach then runs Attach again. While a machine is attached,
 * LateUpdate copies the parent's Velocity onto it each frame.
 */
using System;
using System.Collections;
using Assets.Scripts;
using Assets.Scripts.Machines;
using UnityEngine;

public class Socket : MachineSocketBase
{
    private Machine _parent;

    private Socket _attachedMachineSocket;

    private Joint joint;

    public Machine AttachedMachine { get; private set; }

    /// <summary>
    /// Offset from the partner socket to this one; adding it to the attached machine's position
    /// brings the two sockets together.
    /// </summary>
    private Vector3 _socketsVector => HasMachineAttached
        ? transform.position - _attachedMachineSocket.transform.position
        : Vector3.zero;

    public bool HasMachineAttached => AttachedMachine != null;

    private void LateUpdate()
    {
        if (!HasMachineAttached)
            return;

        AttachedMachine.Velocity = _parent.Velocity;
    }

    public static Socket[] CreateAllTypes(Machine parentMachine)
    {
        var baseSockets = parentMachine.gameObject.GetComponentsInChildren<MachineSocketBase>();
        var sockets = new Socket[baseSockets.Length];
        for (var i = 0; i < sockets.Length; i++)
            sockets[i] = Create(parentMachine, baseSockets[i]);

        return sockets;
    }

    public static Socket Create(Machine parent, MachineSocketBase baseSocket)
    {
        if (baseSocket == null)
            return null;

        baseSocket.transform.localRotation = Quaternion.identity;

        var component = baseSocket.gameObject.AddComponent<Socket>();
        component._parent = parent;

        component.Type = baseSocket.Type;

        return component;
    }

    public bool Attach(Machine machine)
    {
        // Fails only when the machine has no socket of this Type; otherwise it returns true at
        // once, even though AttachedMachine stays null until AttachCoroutine finishes three fixed
        // updates later.
        var machineSocket = machine.GetSocket(Type);
        if (machineSocket == null)
            return false;

        // A broken parent marks the machine as broken while it is attached.
        if (_parent != null && _parent.IsBroken)
            machine.IsBrokenAsAttachedMachine = true;

        StartCoroutine(AttachCoroutine(machine));

        return true;
    }

    public IEnumerator AttachCoroutine(Machine machine)
    {
        yield return new WaitForFixedUpdate();
        yield return new WaitForFixedUpdate();
        yield return new WaitForFixedUpdate();

        var machineSocket = machine.GetSocket(Type);
        _attachedMachineSocket = machineSocket;

        AttachedMachine = machine;

        AttachedMachine.RigidBody.isKinematic = false;

        if (AttachedMachine.Wheels != null)
            foreach (var wheel in AttachedMachine.Wheels)
                if (wheel != null && wheel.Collider != null)
                    wheel.Collider.enabled = true;

        // A stiff partner socket removes all joint swing.
        if (machineSocket.IsStiff)
            AttachedMachine.JointMaxAngle = 0;

        // Adds the machine's mass to the vehicle's total; Detach and Reatach subtract it again.
        if (_parent is Vehicle)
            (_parent as Vehicle).AttachedMachinesMass += AttachedMachine.RigidBody.mass;

        // Rotation must be aligned before the offset is applied, since _socketsVector is read from
        // the sockets' current world positions.
        AttachedMachine.transform.rotation = _parent.transform.rotation;
        AttachedMachine.transform.position += _socketsVector;

        // A header in front pushes the parent's path-finding point forward by the machine's
        // length.
        if (AttachedMachine.IsInFrontVehicle)
            _parent.PathFindingPointOffset = Vector3.forward * AttachedMachine.Length;

        // Stiff sockets weld the machine rigidly, turn off its main and stand colliders, and end
        // the coroutine here.
        if (_attachedMachineSocket.IsStiff)
        {
            var fixedJoint = AttachedMachine.gameObject.AddComponent<FixedJoint>();
            joint = fixedJoint;

            fixedJoint.connectedBody = _parent.RigidBody;

            // Anchors are set by hand to each socket's local position, so automatic anchor
            // configuration does not move them.
            fixedJoint.autoConfigureConnectedAnchor = false;
            fixedJoint.anchor = _attachedMachineSocket.transform.localPosition;
            fixedJoint.connectedAnchor = transform.localPosition;
            fixedJoint.axis = Vector3.zero;
            fixedJoint.massScale = 20;

            fixedJoint.enablePreprocessing = false;

            AttachedMachine.Collider.enabled = false;
            AttachedMachine.Collider.isTrigger = false;
            if (AttachedMachine != null && AttachedMachine.StandCollider != null)
                AttachedMachine.StandCollider.SetActive(false);

            yield break;
        }

        var configurableJoint = AttachedMachine.gameObject.AddComponent<ConfigurableJoint>();
        joint = configurableJoint;

        configurableJoint.connectedBody = _parent.RigidBody;

        configurableJoint.axis = Vector3.zero;
        configurableJoint.secondaryAxis = Vector3.zero;
        configurableJoint.autoConfigureConnectedAnchor = false;
        configurableJoint.anchor = _attachedMachineSocket.transform.localPosition;
        configurableJoint.connectedAnchor = transform.localPosition;
        configurableJoint.rotationDriveMode = RotationDriveMode.Slerp;

        // Position is locked at the anchors, and only rotation about the joint's primary axis is
        // free.
        configurableJoint.xMotion = ConfigurableJointMotion.Locked;
        configurableJoint.zMotion = ConfigurableJointMotion.Locked;
        configurableJoint.yMotion = ConfigurableJointMotion.Locked;

        configurableJoint.angularXMotion = ConfigurableJointMotion.Free;
        configurableJoint.angularZMotion = ConfigurableJointMotion.Locked;
        configurableJoint.angularYMotion = ConfigurableJointMotion.Locked;

        configurableJoint.angularZLimit = new SoftJointLimit
        {
            limit = 0
        };

        configurableJoint.angularYLimit = new SoftJointLimit
        {
            limit = machine.JointMaxAngle
        };

        // Mass scale grows with the parent-to-machine mass ratio: masses 4000 and 1000 give 4000 /
        // 1000 × 2 = 8.
        configurableJoint.massScale = _parent.RigidBody.mass / AttachedMachine.RigidBody.mass * 2;

        configurableJoint.enablePreprocessing = false;
    }

    public void Detach(bool putToParking = true)
    {
        if (AttachedMachine != null)
            StartCoroutine(DetachCoroutine(putToParking));
    }

    public void Reatach()
    {
        // Runs synchronously despite the name and relinks the machine through Attach.
        if (AttachedMachine != null)
            ReatachCoroutine();
    }

    private void ReatachCoroutine()
    {
        var machine = AttachedMachine;
        var attached = AttachedMachine;
        // Cleared first so LateUpdate stops driving the machine's velocity during the relink.
        AttachedMachine = null;


        if (joint != null)
        {
            DestroyImmediate(joint);
            joint = null;
            attached.Collider.enabled = true;
            // Unlike DetachCoroutine, this also reactivates every object in the machine's
            // Colliders.
            foreach (var sCollider in attached.Colliders)
                sCollider.gameObject.SetActive(true);
        }

        attached.RigidBody.detectCollisions = true;
        _parent.PathFindingPointOffset = Vector3.forward * attached.Length;

        // Stiff links, or machines with no swing, move under UserObjectsRoot and keep their world
        // pose.
        if (IsStiff || attached.JointMaxAngle == 0)
            attached.transform.SetParent(GameManager.UserObjectsRoot.transform, true);

        attached.RigidBody.velocity = Vector3.zero;

        if (_parent is Vehicle)
            (_parent as Vehicle).AttachedMachinesMass -= attached.RigidBody.mass;

        // AttachedMachine is set again only when the new AttachCoroutine completes.
        Attach(machine);
    }

    private IEnumerator DetachCoroutine(bool putToParking = true)
    {
        var attached = AttachedMachine;
        // Cleared at once, so HasMachineAttached is false and LateUpdate stops before the
        // coroutine's waits.
        AttachedMachine = null;


        if (joint != null)
        {
            DestroyImmediate(joint);
            joint = null;
            attached.Collider.enabled = true;
        }


        // When parking, any joint left on the machine is also removed and the partner socket is
        // forgotten; otherwise the partner socket is kept.
        if (putToParking)
        {
            var prevFixedJoint = attached.gameObject.GetComponent<FixedJoint>();
            if (prevFixedJoint != null)
                Destroy(prevFixedJoint);

            var prevConfigurableJoint = attached.gameObject.GetComponent<ConfigurableJoint>();
            if (prevConfigurableJoint != null)
                Destroy(prevConfigurableJoint);

            _attachedMachineSocket = null;
        }

        // Waits one physics step after the joint removal before resetting collisions, parenting
        // and velocity, and another before parking and braking.
        yield return new WaitForFixedUpdate();

        attached.RigidBody.detectCollisions = true;
        _parent.PathFindingPointOffset = Vector3.forward * attached.Length;

        if (IsStiff || attached.JointMaxAngle == 0)
            attached.transform.SetParent(GameManager.UserObjectsRoot.transform, true);

        attached.RigidBody.velocity = Vector3.zero;

        yield return new WaitForFixedUpdate();

        if (putToParking)
            attached.PutMachineToParking();

        // Brakes the wheels with the standard torque and zeroes Velocity, so the machine stays
        // where it was left.
        attached.SetWheelsBrake(Machine.BRAKE_TORQUE);

        if (_parent is Vehicle)
            (_parent as Vehicle).AttachedMachinesMass -= attached.RigidBody.mass;

        attached.Velocity = 0;
    }
}
