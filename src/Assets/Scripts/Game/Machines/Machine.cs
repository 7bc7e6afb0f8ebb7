/*
 * Holds the settings and runtime state of one farm machine or vehicle as a MonoBehaviour. Awake
 * builds the sockets, entrances, audio sources and stored resources from the object hierarchy.
 * Start then lifts the machine onto terrain or bridges, hooks itself to the animator's
 * StateMachine, registers with LogisticManager, applies any loaded save data and numbers
 * same-named machines. During play, Update wears the machine down while it serves a call, and
 * Broke, Repair and VehicleRepaired pass breakdown and recovery through the sockets to attached
 * machines. Static and instance helpers match machines to vehicles by comma-separated MachineTag
 * and VehicleTag lists and work out stand points around the collider.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using I2.Loc;
using cakeslice;

/// <summary>
/// Base class for market machines
/// </summary>
[AddComponentMenu("Farm Manager/Machine")]
public class Machine : MonoBehaviour, StateMachine.Listener
{
    /// <summary>
    /// Set in Awake to the first BoxCollider among children, inactive ones included. It is exposed
    /// through Collider and is the box used for the WorkingWidth fallback, the center of mass,
    /// height settling and corner positions.
    /// </summary>
    private BoxCollider _collider;
    /// <summary>
    /// Cached once in Awake, inactive renderers included. SetVisible toggles only these, so skinned
    /// meshes are not affected by it.
    /// </summary>
    private MeshRenderer[] _meshRenderers;
    /// <summary>
    /// Excluded from Colliders in Awake. PutMachineToParking activates it and MakeMovable
    /// deactivates it.
    /// </summary>
    public GameObject StandCollider;
    /// <summary>
    /// Set by Sell. For non-external machines Update destroys the object on the first frame the
    /// machine is both sold and parked.
    /// </summary>
    private bool _sold;
    /// <summary>
    /// Filled only by MakeFromMod. When it is non-empty it replaces the localized text in
    /// LocalizedDescription.
    /// </summary>
    string DescriptionMod;

    /// <summary>
    /// Name is also the suffix of the localization keys "MACHINE." + Name and
    /// "MACHINE.DESCRIPTION." + Name, and the key Start uses to number machines that share it.
    /// </summary>
    [Header("Main settings")]
    /// <summary>
    /// User-defined name of machine
    /// </summary>
    public string Name;

    /// <summary>
    /// Type of machine (Combine, tractor etc)
    /// </summary>
    public MachineType Type;

    /// <summary>
    /// Preview image for UI
    /// </summary>
    public Sprite Image;

    /// <summary>
    /// Machine Price
    /// </summary>
    public float Price;

    /// <summary>
    /// Type of machine engine (Diesel or Gasoline)
    /// </summary>
    public EngineType EngineType;

    /// <summary>
    /// The amount of power needed to enable this machine.
    /// </summary>
    public float RequirePower;

    public bool CanWorkWithOrchard;

    /// <summary>
    /// Id
    /// </summary>
    public Guid Id;

    /// <summary>
    /// Capacity in each storage for this machine
    /// </summary>
    public float Capacity;

    /// <summary>
    /// A single tag that other machines list in their VehicleTag. It is compared in the
    /// compatibility and purpose helpers, and the values "trailerforbales", "selfloadingtrailer",
    /// "sprinkler", "watering" and "sprayer" switch on special cases in GetPurposes and StopWork.
    /// </summary>
    public string MachineTag;

    /// <summary>
    /// Comma-separated MachineTag values of the machines this one pairs with. When it is empty,
    /// GetPurposes also gathers the purposes of every compatible machine.
    /// </summary>
    public string VehicleTag;

    /// <summary>
    /// Comma-separated tags that GetAdditionalMachines collects for the machines it matches.
    /// </summary>
    public string AdditionalMachineTag;

    /// <summary>
    /// Machine center of mass (for proper staying) positioned at center of collider center minus half of collider height
    /// </summary>
    public Vector3 CenterOfMass;

    /// <summary>
    /// Size of the machine to create a building in garage for it (tractors) and machine to fit in particular type of socket (cultivators)
    /// </summary>
    public BuildingSize Size;

    /// <summary>
    /// Binded machine refers to another machine that shoud currently be in a socket.
    /// It is not a tractor and other single machines; another types are combine and other
    /// bindings should be "cultivator -> tractor", "header -> combine", "sprayer -> tractor"
    /// </summary>
    public bool _externalMachine;

    /// <summary>
    /// Width of the machine working part (used by cultivator to set it's width)
    /// </summary>
    public float WorkingWidth;

    /// <summary>
    /// If set to true machine will use back wheels to navigate instead of front.
    /// </summary>
    public bool SteerWithBackWheels;

    /// <summary>
    /// Head light
    /// </summary>
    public MeshRenderer Lights;

    /// <summary>
    /// Exhausted gases from exhausted pipe
    /// </summary>
    public ParticleSystem ExhaustedParticleSystem;

    /// <summary>
    /// Set by Broke and cleared only by a non-renovation Repair. While it is true, CanWork is false
    /// and RemoveOutline puts outline colour 0 back.
    /// </summary>
    public bool IsBroken;

    /// <summary>
    /// Set by CallMechanic and CallMechanicRenovation and cleared at the end of Repair. It also
    /// makes CanWork false.
    /// </summary>
    public bool IsWaitingForMechanic;

    /// <summary>
    /// When true, RemoveOutline reapplies outline colour 2 after clearing outlines.
    /// </summary>
    public bool ModalActive;

    /// <summary>
    /// Physical colliders of machine
    /// </summary>
    public BoxCollider[] Colliders;

    public string Resource;

    /// <summary>
    /// Braked in Awake. Its colliders are disabled once parking freezes the body, toggled by
    /// MakeMovable and re-enabled by Repair. Start calls Any on it, so it must be assigned; a
    /// non-empty list also loads the tyre loop sound.
    /// </summary>
    public List<Wheel> Wheels;

    public float JointMaxAngle = 65f;

    public float RenovationMinDestruction = 0.3f;

    public bool VisibleInMarket = true;

    /// <summary>
    /// Moves Starting in EngineStart, Idle in EngineStarted, Stopping in EngineStop, and Off in the
    /// engine-off clip callback; Low, Medium and High are not set here.
    /// </summary>
    protected EngineState _engineState;

    /// <summary>
    /// Fetched in Start. When present, Animate uses its triggers; otherwise Animate falls back to
    /// the legacy Animation component.
    /// </summary>
    protected Animator Animator;

    /// <summary>
    /// The StateMachine behaviour on the animator. Start registers this machine as its listener so
    /// OnStateEnter and OnStateExit get called.
    /// </summary>
    protected StateMachine AnimatorStateMachine;

    /// <summary>
    /// Maps animator state hashes to MachineAnimatorState values. It is built once in Start and
    /// read through GetAnimatorState.
    /// </summary>
    protected Dictionary<int, MachineAnimatorState> AnimatorStates;

    protected Animation Animation;

    /// <summary>
    /// Particle emitters that should be enabled while machine is working (harvesting, sowing etc)
    /// </summary>
    public List<ParticleSystem> ParticleSystems;

    /// <summary>
    /// If PathFinding target is provided as entity instead of coordinates it will adjust target position
    /// by this offset to fit route inside proper area
    /// </summary>
    public Vector3 PathFindingPointOffset;

    /// <summary>
    /// Sounds that machine makes while working
    /// </summary>
    public string[] WorkingSounds;

    /// <summary>
    /// All three sources come from CreateAudioClip in Awake. The engine source plays ignition, idle
    /// and off clips, the wheels source plays the tyre loop with speed-scaled volume, and the
    /// working source plays a random WorkingSounds entry.
    /// </summary>
    protected AudioSource AudioSourceEngine;
    protected AudioSource AudioSourceWheels;
    protected AudioSource AudioSourceWorking;

    public float LastKnownVelocity = 0f;
    public float Velocity = 0f;
    /// <summary>
    /// Recomputed every non-kinematic frame in Update from Velocity. Velocity and LastKnownVelocity
    /// are not written in this class.
    /// </summary>
    public float LastDistance = 0f;

    /// <summary>
    /// Set on attached machines when the vehicle they hang on breaks, and cleared by
    /// VehicleRepaired. It makes SetIsBroken report true.
    /// </summary>
    public bool IsBrokenAsAttachedMachine = false;

    private static int MOTOR_TORQUE = 5000;
    /// <summary>
    /// Applied to the wheels in Awake, and in Broke to the machine and everything attached to it.
    /// VehicleRepaired releases the brakes by passing 0.
    /// </summary>
    public static int BRAKE_TORQUE = 3000;

    /// <summary>
    /// Wear countdown. It starts at 180 × CurrentDurability, Update subtracts
    /// TimeManager.DeltaTimeInDays while a call runs, Maintain adds to it and Repair resets it.
    /// Once it reaches zero, Balancer is asked every frame whether the machine breaks.
    /// </summary>
    private float _lastRepaired;

    /// <summary>
    /// Holds only the freeze coroutine started by PutMachineToParking, so MakeMovable(true) can
    /// cancel it before it makes the body kinematic. The coroutines started by Broke are not stored
    /// here.
    /// </summary>
    private Coroutine disableRigidBody;

    /// <summary>
    /// Created under the smoke child in EngineStarted and destroyed in EngineStop.
    /// </summary>
    private ParticleSystem _smokeParticles;

    #region StoredResource

    /// <summary>
    /// Wear level. CurrentDurability reads it as 1 − Clamp01(Destruction), UpdateDestruction caps
    /// it at 1, and UpdateDestructionVisual shows it as Clamp01(Destruction × 2).
    /// </summary>
    public float Destruction { get; set; }

    /// <summary>
    /// Starts at 0 and is set in Start to one more than the highest counter among registered
    /// machines with the same Name. DisplayName appends it whenever it is above 0.
    /// </summary>
    private int Counter { get; set; }
    /// <summary>
    /// Price scaled by the negotiation factor. For example, a Price of 10000 with a factor of 0.9
    /// gives 9000.
    /// </summary>
    public float GetPrice { get => Price * TrainingFactor.NegotiationMachineFactor; }

    /// <summary>
    /// When true, Start returns right after setting the center of mass and starting the wear visual
    /// loop. Terrain settling, registration, animator hookup, load data and numbering are all
    /// skipped.
    /// </summary>
    public bool ShopMachine { get; set; }

    public bool ExternalMachine
    {
        get { return _externalMachine; }
        set
        {
            _externalMachine = value;
        }
    }

    /// <summary>
    /// Saved state assigned before Start runs. Start moves its stored resources into the machine,
    /// replays breakage if it was broken, and then clears it.
    /// </summary>
    public Model LoadModel { get; set; }


    /// <summary>
    /// Serializable snapshot of a machine used for saving and loading. Of its fields, only
    /// StoredResources and IsBroken are applied back by Start in this class.
    /// </summary>
    [Serializable]
    public class Model
    {
        public string Name;
        public Guid Id;
        public float Durability;
        public bool IsBroken;
        public Vector3 Position;
        public Vector3 Forward;
        public StoredResources.Model StoredResources;
        public Guid[] AttachedStaffIds;
        public Guid[] AttachedMachinesIds;

        public Model()
        {

        }

        /// <summary>
        /// Captures the live machine. Only sockets that currently hold staff or a machine
        /// contribute ids, so the two id arrays can be shorter than the socket arrays or empty.
        /// </summary>
        public Model(Machine machine)
        {
            Name = machine.Name;
            Id = machine.Id;
            Durability = machine.CurrentDurability;
            Position = machine.transform.position;
            Forward = machine.transform.forward;
            StoredResources = new StoredResources.Model(machine.StoredResources);
            AttachedStaffIds = machine.StaffSockets.Where(s => s.HasStaffAttached).Select(s => s.AttachedStaff.Id).ToArray();
            AttachedMachinesIds = machine.Sockets.Where(s => s.HasMachineAttached).Select(s => s.AttachedMachine.Id).ToArray();
            IsBroken = machine.IsBroken;
        }
    }

    #endregion

    #region Model

    /// <summary>
    /// Rigid body component for physics
    /// </summary>
    public Rigidbody RigidBody { get; private set; }

    /// <summary>
    /// Positions of tool attachment with orientation so that staff could stay there to ride it
    /// </summary>
    public Entrance[] Entrances { get; private set; }

    /// <summary>
    /// Types of machines for binding (it's like a tractor with plugs that adjust cultivator, header etc. to it)
    /// </summary>
    public Socket[] Sockets { get; private set; }

    /// <summary>
    /// Staff attachment sockets (workers -> machine, machine -> worker, machine -> machine)
    /// </summary>
    public StaffSocket[] StaffSockets { get; private set; }

    /// <summary>
    /// Type of the first socket of the machine
    /// </summary>
    public MachineSocketBase.SocketType MainSocket
    {
        // Attach uses this type to pick the matching socket on the host. A machine with no sockets
        // reports SocketType.None.
        get
        {
            if (Sockets.Any())
            {
                return Sockets.First().Type;
            }
            return MachineSocketBase.SocketType.None;
        }
    }

    /// <summary>
    /// Point where machine is dropping resources
    /// </summary>
    public WorkPoint WorkPoint { get; private set; }

    /// <summary>
    /// Harvest particle systems
    /// </summary>
    public Harvest Harvest { get; private set; }

    /// <summary>
    /// In which garage parking this machine is parked
    /// </summary>
    public Parking GarageParking { get; set; }

    /// <summary>
    /// In which garage this machine is parked
    /// </summary>
    public GarageBuilding Garage => GarageParking == null ? null : GarageParking.Garage;

    /// <summary>
    /// Machine's current active animation state
    /// </summary>
    public MachineAnimatorState CurrentAnimatorState { get; private set; }

    /// <summary>
    /// The length of the machine (the width of its bounding box projected on xz)
    /// </summary>
    public float Length => Collider.bounds.size.z;

    /// <summary>
    /// Amount of resources of each storage (Solid, straw etc) that is currently stored in the machine
    /// </summary>
    public StoredResources StoredResources { get; protected set; }

    /// <summary>
    /// Is machine parked in the garage
    /// </summary>
    public bool IsParked
    {
        // The `this == null` test uses Unity's overloaded equality, which is true for a destroyed
        // component. Parked means a parking is assigned and the machine stands within 0.5 of it on
        // the XZ plane; for example, 0.3 away counts, 0.6 away does not.
        get
        {
            if (this == null || gameObject == null)
            {
                return false;
            }

            return GarageParking != null && transform.position.XZDistance(GarageParking.transform.position) < 0.5f;
        }
    }

    public bool IsWaitingForMachine { get; set; }

    public string DisplayName
    {
        // The translation of "MACHINE." + Name is used, or Name itself when there is none, and
        // Counter is appended. After Start has run Counter is at least 1, so for example a second
        // tractor shows "<translation> 2".
        get
        {
            string displayName = LocalizationManager.GetTermTranslation("MACHINE." + Name);
            if (displayName == null)
            {
                displayName = Name;
            }

            if (displayName != null && Counter > 0)
            {
                displayName = displayName + " " + Counter;
            }

            return displayName ?? Name;
        }
    }

    public string LocalizedDescription
    {
        get
        {
            // A mod-supplied description takes priority. Otherwise the translation of
            // "MACHINE.DESCRIPTION." + Name is used, falling back to Name.
            if (!string.IsNullOrEmpty(DescriptionMod))
            {
                return DescriptionMod;
            }

            return LocalizationManager.GetTermTranslation("MACHINE.DESCRIPTION." + Name) ?? Name;
        }
    }
    #endregion Model
    /// <summary>
    /// Null until Awake has run.
    /// </summary>
    public BoxCollider Collider
    {
        get { return _collider; }
    }

    /// <summary>
    /// Machine condition from 0% to 100% (broke => repair)
    /// </summary>
    public float CurrentDurability
    {
        // The setter scales by MachineStrengthFactor, so reading back may differ from what was
        // set. For example, setting 0.6 with a factor of 0.5 stores Destruction 0.2, which reads
        // back as 0.8.
        get { return 1f - Mathf.Clamp01(Destruction); }

        set { Destruction = Mathf.Clamp01(1f - value) * TrainingFactor.MachineStrengthFactor; }
    }

    /// <summary>
    /// Mirrors RigidBody.isKinematic. It turns true when the parking freeze coroutine finishes,
    /// after Broke's freeze, or through MakeMovable(false).
    /// </summary>
    public bool IsParkedAndReadyToWork
    {
        get
        {
            return RigidBody.isKinematic;
        }
    }

    /// <summary>
    /// Only while this is true does Update run the _lastRepaired countdown and the breakdown check.
    /// </summary>
    public bool IsBusyExecutingCall { get; set; }

    public static string[] GameManage { get; private set; }

    /// <summary>
    /// Is current machine using in MachinePicker
    /// </summary>

    public bool ReservedByMachinePicker { get; set; }

    /// <summary>
    /// False while the machine is broken or waiting for a mechanic, true otherwise.
    /// </summary>
    public bool CanWork
    {
        get
        {
            if (IsBroken || IsWaitingForMechanic)
            {
                return false;
            }
            return true;

        }
    }

    public bool IsInFrontVehicle
    {
        // True when any socket reports InFrontMachine.
        get { return Sockets.Any(item => item.InFrontMachine); }
    }

    /// <summary>
    /// Gets socket attached to the machine
    /// </summary>
    public Socket GetSocket(MachineSocketBase.SocketType type)
    {
        // Returns the first socket of the requested type, or null when there is none.
        return Sockets.FirstOrDefault(item => item.Type == type);
    }

    /// <summary>
    /// Adds a Vehicle or plain Machine component to baseObject and copies the mod data onto it;
    /// only a vehicle receives Power. On an active object Unity runs Awake inside AddComponent, so
    /// values Awake derives, such as StoredResources from Capacity, are computed before these
    /// assignments. Type is looked up by name and stays null when no catalogue type matches.
    /// </summary>
    public static void MakeFromMod(MachineMod mod, GameObject baseObject)
    {
        Machine machine = null;
        if (mod.IsVehicle)
        {
            var vehicle = baseObject.AddComponent<Assets.Scripts.Machines.Vehicle>();
            machine = vehicle;
            vehicle.Power = mod.Power;
        }
        else
        {
            machine = baseObject.AddComponent<Machine>();
        }

        if (machine != null)
        {
            machine.Type = GameManager.MachinesTypes.FirstOrDefault(item => item.Name == mod.Type);
            machine.MachineTag = mod.MachineTag;
            machine.VehicleTag = mod.VehicleTag;
            machine.MachineTag = mod.MachineTag;
            machine.Name = mod.Name;
            machine.DescriptionMod = mod.Description;
            machine.Price = mod.Price;
            machine.CenterOfMass = mod.CenterOfMass;
            machine.Size = mod.Size;
            machine.WorkingWidth = mod.Width;
            machine.Image = mod.Image;
            machine.EngineType = mod.EngineType;

            // Drains mod.Wheels. Each entry's object gets a new Wheel component that copies the
            // mesh transform, collider and front flag, and then the entry is removed, so the list
            // is empty afterwards.
            while (mod.Wheels.Any())
            {
                Wheel wheel = mod.Wheels[0].gameObject.AddComponent<Wheel>();
                wheel.MeshTransform = mod.Wheels[0].MeshTransform;
                wheel.Collider = mod.Wheels[0].Collider;
                wheel.IsFront = mod.Wheels[0].IsFront;

                mod.Wheels.RemoveAt(0);
            }

            // Hands the finished machine to GameManager.
            GameManager.Add(machine);
        }
    }

    /// <summary>
    /// Remove outline from all renderers mesh
    /// </summary>
    public void RemoveOutline()
    {

        // Destroys every Outline in the hierarchy, then adds new ones: colour 2 if the modal is
        // open and colour 0 if the machine is broken. When both apply, both sets are added.
        // Destroy is deferred to the end of the frame, but the new components are separate from
        // the removed ones.
        Outline[] foundOutlines = GetComponentsInChildren<Outline>();

        foreach (var item in foundOutlines)
        {
            Destroy(item);
        }

        if (ModalActive)
        {
            SetOutline(2);
        }

        if (IsBroken)
        {
            SetOutline(0);
        }

    }

    /// <summary>
    /// Adds a fresh Outline with the given colour to each mesh renderer that has a MeshFilter with
    /// a mesh, and to each skinned renderer. Repeated calls stack components until RemoveOutline
    /// clears them.
    /// </summary>
    public void SetOutline(int color)
    {
        foreach (var child in GetComponentsInChildren<Renderer>())
        {
            if (child is SkinnedMeshRenderer || child is MeshRenderer)
            {

                MeshFilter meshfilter = child.GetComponent<MeshFilter>();
                if (meshfilter != null && meshfilter.sharedMesh != null)
                {
                    Outline outiline = child.gameObject.AddComponent<Outline>();
                    outiline.color = color;
                }

                var skinnedMesh = child as SkinnedMeshRenderer;
                if (skinnedMesh != null)
                {
                    Outline outiline = child.gameObject.AddComponent<Outline>();
                    outiline.color = color;
                }
            }
        }
    }

    /// <summary>
    /// Read-only despite its name. It is true when this machine is flagged as a broken attachment,
    /// or when any machine held in its sockets is broken.
    /// </summary>
    public bool SetIsBroken
    {
        get
        {
            if (IsBrokenAsAttachedMachine)
            {
                return true;
            }
            bool broken = false;
            foreach (var socket in Sockets)
            {
                if (socket.HasMachineAttached)
                {
                    if (socket.AttachedMachine != null && socket.AttachedMachine.IsBroken)
                    {
                        broken = true;
                    }
                }
            }

            return broken;
        }

    }





    #region Unity Methods

    /// <summary>
    /// Runs before Start. It caches components and builds every helper that later code reads, so
    /// none of Sockets, StaffSockets, Entrances, StoredResources or the audio sources exist before
    /// it runs.
    /// </summary>
    protected void Awake()
    {
        ///disaply emission map. Fix unity bug
        var rendererContainer = GetComponentsInChildren<MeshRenderer>();
        // Reading renderer.materials makes per-renderer material instances, so blacking out
        // emission here does not change the shared assets. The machine starts with its lights off
        // until EngineStart brightens them.
        foreach (var renderer in rendererContainer)
        {
            for (int i = 0; i < renderer.sharedMaterials.Length; ++i)
            {
                renderer.materials[i].SetColor("_EmissionColor", Color.black);
            }
        }
        var rendererContainerSkinned = GetComponentsInChildren<SkinnedMeshRenderer>();
        foreach (var renderer in rendererContainerSkinned)
        {
            for (int i = 0; i < renderer.sharedMaterials.Length; ++i)
            {
                renderer.materials[i].SetColor("_EmissionColor", Color.black);
            }
        }



        _collider = GetComponentInChildren<BoxCollider>(true);



        // A zero WorkingWidth falls back to the collider's world width on x. For example, a
        // collider 3.2 units wide gives a working width of 3.2.
        if (Math.Abs(WorkingWidth) < float.Epsilon)
        {
            WorkingWidth = Collider.bounds.size.x;
        }



        _meshRenderers = GetComponentsInChildren<MeshRenderer>(true);

        RigidBody = GetComponentInChildren<Rigidbody>(true);

        // Wheels start braked, so a new machine does not roll.
        SetWheelsBrake(BRAKE_TORQUE);

        // The loop draws ids until none of LogisticManager's registered machines other than this
        // one carries the same id, which overwrites the first draw. LogisticManager.Instance must
        // already exist during Awake.
        Id = Guid.NewGuid();

        while (true)
        {
            // new Guid generated on collision with another machine
            Id = Guid.NewGuid();
            if (!LogisticManager.Instance.Machines.Any(item => item != this && item.Id == Id))
            {
                break;
            }
        }

        // Each storage gets the Capacity value present at Awake time.
        StoredResources = new StoredResources(Capacity);

        // Entrances and Harvest are scanned from the object hierarchy, while Sockets, StaffSockets
        // and WorkPoint receive this machine.
        Entrances = Entrance.CreateAllTypes(gameObject);
        Sockets = Socket.CreateAllTypes(this);
        StaffSockets = StaffSocket.CreateAllTypes(this);
        WorkPoint = WorkPoint.TryCreate(this);
        Harvest = Harvest.CreateAllTypes(gameObject);



        AudioSourceEngine = CreateAudioClip(0.2f, 1f, 40f, 1f, AudioRolloffMode.Logarithmic);
        AudioSourceWheels = CreateAudioClip(0.2f, 1f, 10f, 1f, AudioRolloffMode.Logarithmic, true);
        AudioSourceWorking = CreateAudioClip(0.2f, 1f, 20f, 1f, AudioRolloffMode.Logarithmic, true);

        // A fully intact machine starts the countdown at 180; one at durability 0.5 starts at 90.
        _lastRepaired = 180f * CurrentDurability;
        // Physical colliders are all non-trigger BoxColliders in the hierarchy, minus any that sit
        // on StandCollider itself.
        Colliders = GetComponentsInChildren<BoxCollider>(true).Where(item => !item.isTrigger && item.gameObject != StandCollider).ToArray();

    }

    /// <summary>
    /// Setup references and start coroutines etc.
    /// </summary>
    public void Start()
    {
        // With no CenterOfMass set, the center of mass is the collider center moved down by the
        // collider's full height. For example, center (0,1,0) and size.y 2 give (0,-1,0).
        RigidBody.centerOfMass = CenterOfMass == Vector3.zero ? Collider.center + Vector3.down * (Collider.size.y) : CenterOfMass;

        // The wear visual loop starts even for shop machines, before the early return below.
        StartCoroutine(UpdateDestructionVisual());




        if (ShopMachine)
        {
            return;
        }




        //Fix machine position if it's started inside the ground
        Collider[] bridgesColliders = Physics.OverlapBox(Collider.bounds.center, Collider.bounds.extents + Vector3.up * 30, Quaternion.identity, LayerMask.GetMask("Bridges"));

        // The bridge colliders gathered above come from a box over the machine extended 30 units
        // upward. If the machine is not external and its ground position lies outside the player
        // area, it is sent to parking unless it stands inside the road band built below.
        if (!ExternalMachine && TerrainGrid.Instance.UserField.ClosestPointInsidePlayerArea(new Vector3(transform.position.x, 0, transform.position.z)) != new Vector3(transform.position.x, 0, transform.position.z))
        {
            // The corners come from the master road ends with vertical and z offsets. Depending on
            // which end is larger the size can come out negative, so it is made positive around
            // the same center.
            var mapNoGoIce = new Bounds
            {
                max = GameManager.MasterRoad.From + new Vector3(0, -50f, -15),
                min = GameManager.MasterRoad.To + new Vector3(0, 50f, 15)
            };

            mapNoGoIce.size = new Vector3(Math.Abs(mapNoGoIce.size.x), Math.Abs(mapNoGoIce.size.y), Math.Abs(mapNoGoIce.size.z));

            if (!mapNoGoIce.Contains(new Vector3(transform.position.x, 0, transform.position.z)))
            {
                StartCoroutine(TeleportToParking());
            }
        }

        // Height settling takes a candidate base of current y minus collider height, raises it to
        // the terrain, then lifts it 2 above any bridge higher than candidate − 2, and restores
        // the height. Example: y 10 and height 3 give 7; terrain 8 gives 8; a bridge at 9 gives
        // 11; the final y is 14.
        float maxHeight = transform.position.y - Collider.bounds.size.y;

        var surface = TerrainGenerator.SampleHeight(transform.position);

        if (surface > maxHeight)
        {
            maxHeight = surface;
        }

        foreach (var bridgesCollider in bridgesColliders)
        {
            if (bridgesCollider.transform.position.y > maxHeight - 2)
            {
                maxHeight = bridgesCollider.transform.position.y + 2;
            }
        }

        transform.position = new Vector3(transform.position.x, maxHeight + Collider.bounds.size.y, transform.position.z);

        Animator = GetComponent<Animator>();

        Animation = GetComponent<Animation>();

        if (Animator != null)
        {
            AnimatorStateMachine = Animator.GetBehaviour<StateMachine>();
        }

        if (AnimatorStateMachine != null)
        {
            AnimatorStateMachine.SetListener(this);
            if (AnimatorStates == null)
            {
                // The hash table is generated once and reused if Start runs on a machine that
                // already has one.
                AnimatorStates = StateMachine.GenerateStatesHashes<MachineAnimatorState>();
            }
        }

        // Every child particle system is stopped and collected, replacing whatever list was set in
        // the inspector.
        var particleSystem = GetComponentsInChildren<ParticleSystem>();
        ParticleSystems = new List<ParticleSystem>();

        foreach (var emitter in particleSystem)
        {
            emitter.Stop();

            ParticleSystems.Add(emitter);
        }

        if (Wheels.Any())
        {
            // Streams the tyre loop into the wheels source with loop on; its volume is driven by
            // speed in Update.
            UnitySingleton<AudioManager>.Instance
                .GetClipStreaminAssets("Tractor_Tires_Dirt_Loop_01", AudioSourceWheels, false, true);
        }

        // External machines are not registered here, although OnDestroy unregisters every machine.
        if (!ExternalMachine)
        {
            LogisticManager.Instance.Register(this);
        }

        ClosestMachineCornerWorkingNumber(Vector3.zero, -1, true);

        // Resources saved with the machine are moved into the fresh storage, and a saved breakdown
        // is replayed through Broke. The model is cleared afterwards so this runs once.
        if (LoadModel != null)
        {
            if (LoadModel.StoredResources != null)
            {
                StoredResources storedRes = LoadModel.StoredResources.GetObject();
                if (storedRes != null && StoredResources != null)
                {
                    storedRes.MoveAll(this.StoredResources);
                }
            }

            if (LoadModel.IsBroken)
            {
                Broke();
            }

            LoadModel = null;
        }

        // Counter becomes one more than the highest counter among registered same-name machines.
        // For example, others with counters 1 then 2 give 2 then 3; seen as 2 then 1 they still
        // give 3. A machine that has not run Start yet still has 0.
        Counter = 1;
        var machines = LogisticManager.Instance.Machines;
        foreach (Machine machine in machines)
        {
            if (machine != this && machine.Name == this.Name && machine.Counter >= this.Counter)
            {
                this.Counter = machine.Counter + 1;
            }
        }
    }

    /// <summary>
    /// Waits frame by frame until a parking is assigned, parks the machine, and lets a Vehicle
    /// finish its path afterwards.
    /// </summary>
    IEnumerator TeleportToParking()
    {
        Debug.Log("Teleport machine to parking");
        yield return new WaitUntil(() => GarageParking != null);
        PutMachineToParking();



        if (this is Assets.Scripts.Machines.Vehicle)
        {
            (this as Assets.Scripts.Machines.Vehicle).FinishPathAfterTeleport();
        }
    }
    /// <summary>
    /// Perform any necessary operations in response to current machine if it is current
    /// </summary>
    public void Update()
    {
        // The sold check runs every frame, so a sold machine driving home is destroyed once it
        // arrives.
        if (!ExternalMachine)
        {
            if (IsParked && _sold)
            {
                Destroy(gameObject);
            }
        }

        // Frozen machines, whether parked or broken, skip the wear countdown and the wheel sound.
        if (RigidBody.isKinematic)
        {
            return;
        }

        // Example: Velocity 0.5, fixedDeltaTime 0.02 and deltaTime 0.02 give 0.5 / 0.02 × 0.0004 =
        // 0.01.
        LastDistance = Velocity / Time.fixedDeltaTime * Time.deltaTime * Time.deltaTime;

        // Wear only counts down while the machine serves a call and is out of the garage. Once the
        // countdown is at or below zero, Balancer decides every frame whether Broke runs.
        if (IsBusyExecutingCall)
        {
            if (!ExternalMachine && !IsParked)
            {
                _lastRepaired -= TimeManager.DeltaTimeInDays;
                if (_lastRepaired <= 0)
                {
                    if (Balancer.IsMachineBroke(this))
                    {
                        Broke();
                    }
                }
            }
        }

        // A paused frame leaves the wheel volume unchanged.
        if (Time.deltaTime == 0)
        {
            return;
        }

        if (AudioSourceWheels != null && AudioSourceWheels.clip != null)
        {
            // The volume is speed / 10 times the master and SFX volumes, so 5 units per second
            // gives half. AudioSource clamps volume to 1, so 10 or more plays at full level.
            float speed = RigidBody.velocity.magnitude / 10f;
            AudioSourceWheels.volume = UnitySingleton<AudioManager>.Instance.MasterVolume * UnitySingleton<AudioManager>.Instance.SFXVolume * speed;
        }
    }

    /// <summary>
    /// Destroys at once when the machine is parked; otherwise Update destroys it once it parks.
    /// External machines are only marked as sold.
    /// </summary>
    public void Sell()
    {
        _sold = true;
        if (!ExternalMachine)
        {
            if (IsParked)
            {
                Destroy(gameObject);
            }
        }
    }


    /// <summary>
    /// Unregisters the machine if the logistic manager still exists, and removes its floating
    /// tooltip object.
    /// </summary>
    protected void OnDestroy()
    {
        if (LogisticManager.Instance != null)
        {
            LogisticManager.Instance.Unregister(this);
        }



        if (this.TooltipAbove != null)
        {
            Destroy(this.TooltipAbove.gameObject);
        }
    }

    /// <summary>
    /// Only the mesh renderers cached in Awake are toggled; an empty cache does nothing.
    /// </summary>
    public void SetVisible(bool visible)
    {
        if (_meshRenderers == null || _meshRenderers.Length == 0)
        {
            return;
        }
        for (var i = 0; i < _meshRenderers.Length; i++)
        {
            _meshRenderers[i].enabled = visible;
        }
    }
    #region Methods
    /// <summary>
    /// Detaches anything in the sockets, raises the stand collider and places the machine on
    /// GarageParking, which must be set. A collider wider on x than on z faces the parking's right
    /// instead of its forward. The body freezes after the coroutine's wait, and the engine is
    /// stopped.
    /// </summary>
    public void PutMachineToParking()
    {
        foreach (var socket in Sockets)
        {
            if (socket != null)
            {
                if (socket.HasMachineAttached)
                {
                    socket.Detach(true);
                }
            }
        }

        if (StandCollider != null)
        {
            StandCollider.SetActive(true);
        }

        var forward = GarageParking.transform.forward;
        if (Collider.size.x > Collider.size.z)
        {
            forward = GarageParking.transform.right;
        }

        GameManager.Place(this, GarageParking.transform.position, forward);

        disableRigidBody = StartCoroutine(DisableRigidBodyCoroutine());
        EngineStop();
    }

    /// <summary>
    /// Raises drag to 2 for 5 seconds so the machine settles. It then makes the body kinematic,
    /// restores the saved drag and disables every wheel collider. Broke starts it too, for itself
    /// and for attached machines.
    /// </summary>
    IEnumerator DisableRigidBodyCoroutine()
    {
        float drag = RigidBody.drag;
        RigidBody.drag = 2f;
        yield return new WaitForSeconds(5);

        RigidBody.isKinematic = true;

        disableRigidBody = null;

        RigidBody.drag = drag;

        if(Wheels != null)
        {
            foreach (var wheel in Wheels)
            {
                if(wheel != null)
                {
                    if(wheel.Collider != null)
                    wheel.Collider.enabled = false;
                }
            }
        }
       
    }

    /// <summary>
    /// Attaches a machine to the socket (or vehicle)
    /// </summary>
    public void Attach(Machine machine, bool animatorTriggerAttach = true)
    {
        // A null machine is ignored. The attach animation plays on the incoming machine even when
        // this host has no socket of its MainSocket type, in which case nothing is attached.
        if (machine == null)
        {
            return;
        }


        machine.Animate("Attach");

        var socket = GetSocket(machine.MainSocket);

        if (socket != null)
        {
            socket.Attach(machine);
        }
    }

    /// <summary>
    /// Finds the socket holding the machine and does nothing if there is none. Otherwise it plays
    /// "Detach" on that machine and lets the socket detach it, sending it to parking when
    /// putToParking is true.
    /// </summary>
    public void Detach(Machine machine, bool animatorTriggerDetach = true, bool putToParking = true)
    {
        var socket = Sockets.FirstOrDefault(socket => socket.AttachedMachine == machine);

        if (socket == null)
        {
            return;
        }



        machine.Animate("Detach");

        socket.Detach(putToParking);
    }

    /// <summary>
    /// Change if machine is in payload mode then machine is in fixed position
    /// and does not move even if something tryes to pull it.
    /// </summary>
    public void MakeMovable(bool movable, float delay = 0)
    {
        // Making the machine movable cancels a pending parking freeze, so that coroutine cannot
        // later make a moving machine kinematic. A positive delay defers the changes through
        // MonoBehaviourHelpers.DelayedActionCoroutine; otherwise they apply at once.
        if (movable && disableRigidBody != null)
        {
            StopCoroutine(disableRigidBody);
            disableRigidBody = null;
        }

        if (delay > 0)
        {
            StartCoroutine(MonoBehaviourHelpers.DelayedActionCoroutine(() =>
            {
                if (StandCollider != null)
                {
                    StandCollider.SetActive(false);
                }
                RigidBody.isKinematic = !movable;
                foreach (var wheel in Wheels)
                {
                    wheel.Collider.enabled = movable;
                }
            }
                    , 3));

        }
        else
        {
            if (StandCollider != null)
            {
                StandCollider.SetActive(false);
            }
            RigidBody.isKinematic = !movable;

            foreach (var wheel in Wheels)
            {
                if (wheel.Collider != null)
                {
                    wheel.Collider.enabled = movable;
                }
            }
        }

    }

    /// <summary>
    /// Null wheel entries are skipped. A torque of 0 releases the brakes.
    /// </summary>
    public void SetWheelsBrake(int brakeTorque)
    {
        for (int i = 0; i < Wheels.Count; i++)
        {
            if (Wheels[i] != null)
            {
                Wheels[i].SetBrake(brakeTorque);
            }
        }
    }

    /// <summary>
    /// Adds amount × MachineSpoilageFactor and caps the result at 1. Non-external machines break
    /// once durability drops below 0.01; for example, 0.95 plus 0.05 at factor 1 reaches 1,
    /// durability 0, and Broke runs. A negative amount lowers wear, and the getter clamps it to 0.
    /// </summary>
    public void UpdateDestruction(float amount)
    {
        Destruction += amount * TrainingFactor.MachineSpoilageFactor;

        if (Destruction > 1f)
        {
            Destruction = 1f;
        }
        if (!ExternalMachine)
        {
            if (CurrentDurability < 0.01f)
            {
                Broke(true);
            }
        }
    }

    /// <summary>
    /// Once per TimeManager.WaitTimeDay seconds, read once when the loop starts, it sets
    /// _BlendAmount to Clamp01(Destruction × 2) on every material that has that property. For
    /// example, Destruction 0.25 gives 0.5, and 0.5 or more gives 1.
    /// </summary>
    private IEnumerator UpdateDestructionVisual()
    {
        var delay = new WaitForSeconds(TimeManager.WaitTimeDay);

        while (true)
        {
            if (Destruction <= 1f)
            {
                var renderers = GetComponentsInChildren<Renderer>();
                foreach (var renderer in renderers)
                {
                    for (int i = 0; i < renderer.sharedMaterials.Length; ++i)
                    {
                        if (renderer != null && renderer.sharedMaterials[i] != null)
                        {
                            if (renderer.sharedMaterials[i].HasProperty("_BlendAmount"))
                            {
                                renderer.materials[i].SetFloat("_BlendAmount", Mathf.Clamp01(Destruction * 2f));
                            }
                        }
                    }
                }
            }

            yield return delay;
        }
    }

    /// <summary>
    /// Linear scan by 3D distance; on a tie the earlier entrance is kept. Returns null when there
    /// are no entrances.
    /// </summary>
    public Entrance GetClosestEntrance(Vector3 position)
    {
        Entrance closest = null;
        if (Entrances != null)
        {
            for (int i = 0; i < Entrances.Length; i++)
            {
                if (closest == null || Vector3.Distance(Entrances[i].transform.position, position) < Vector3.Distance(closest.transform.position, position))
                {
                    closest = Entrances[i];
                }
            }
        }
        return closest;
    }

    /// <summary>
    /// Returns the closest entrance first, followed by the others in array order. Returns null when
    /// the machine has no entrances.
    /// </summary>
    public List<Vector3> GetAllowedEntrances(Vector3 position)
    {
        Entrance closest = GetClosestEntrance(position);

        if (closest == null)
        {
            return null;
        }

        List<Vector3> allowed = new List<Vector3>();
        allowed.Add(closest.transform.position);
        for (int i = 0; i < Entrances.Length; i++)
        {
            if (Entrances[i] == closest)
            {
                continue;
            }

            allowed.Add(Entrances[i].transform.position);
        }

        return allowed;
    }

    /// <summary>
    /// Streams the "&lt;EngineType&gt;_Engine_Ignition_01" clip without looping and passes
    /// EngineStarted as its callback. Emission is set to (2,2,2) only on materials whose shared
    /// version has an _Emission texture, and the StartEngine trigger is fired.
    /// </summary>
    public void EngineStart()
    {
        _engineState = EngineState.Starting;

        UnitySingleton<AudioManager>.Instance.GetClipStreaminAssets(EngineType.ToString() + "_Engine_Ignition_01", AudioSourceEngine, true, false, () => { EngineStarted(); });
        var rendererContainer = GetComponentsInChildren<MeshRenderer>();
        foreach (var renderer in rendererContainer)
        {
            for (int i = 0; i < renderer.sharedMaterials.Length; ++i)
            {
                if (renderer.sharedMaterials[i].HasProperty("_Emission") && renderer.sharedMaterials[i].GetTexture("_Emission") != null) { renderer.materials[i].SetColor("_EmissionColor", new Color(2f, 2f, 2f)); }
            }
        }
        var rendererContainerSkinned = GetComponentsInChildren<SkinnedMeshRenderer>();
        foreach (var renderer in rendererContainerSkinned)
        {
            for (int i = 0; i < renderer.sharedMaterials.Length; ++i)
            {
                if (renderer.sharedMaterials[i].HasProperty("_Emission") && renderer.sharedMaterials[i].GetTexture("_Emission") != null) { renderer.materials[i].SetColor("_EmissionColor", new Color(2f, 2f, 2f)); }
            }
        }

        Animate("StartEngine");
    }

    /// <summary>
    /// Does nothing if either audio source is missing. Otherwise it switches to the looping idle
    /// clip and starts the wheels source. Smoke is spawned under the first child whose name
    /// contains "smoke", only while that child has no children.
    /// </summary>
    private void EngineStarted()
    {
        if (AudioSourceEngine == null || AudioSourceWheels == null)
        {
            return;
        }
        _engineState = EngineState.Idle;
        UnitySingleton<AudioManager>.Instance.GetClipStreaminAssets(EngineType.ToString() + "_Engine_IdleLoop_01", AudioSourceEngine, true, true);

        AudioSourceWheels.Play();

        GameObject smokeObj = gameObject
            .FindChildrenWithNameContains(false, true, "smoke")
            .FirstOrDefault();
        if (smokeObj != null && smokeObj.transform.childCount == 0)
        {
            _smokeParticles = Instantiate(Resources.Load<ParticleSystem>("Particles/VehicleSmoke"), smokeObj.transform);
            _smokeParticles.transform.localPosition = Vector3.zero;
        }

    }

    /// <summary>
    /// Emission is cleared first, so the lights go out even when the audio sources are missing and
    /// the method returns early. Otherwise the engine state reaches Off only in the callback of the
    /// off clip.
    /// </summary>
    public void EngineStop()
    {
        var rendererContainer = GetComponentsInChildren<MeshRenderer>();
        foreach (var renderer in rendererContainer)
        {
            for (int i = 0; i < renderer.sharedMaterials.Length; ++i)
            {
                if (renderer.sharedMaterials[i].HasProperty("_Emission") && renderer.sharedMaterials[i].GetTexture("_Emission") != null) { renderer.materials[i].SetColor("_EmissionColor", Color.black); }
            }
        }
        var rendererContainerSkinned = GetComponentsInChildren<SkinnedMeshRenderer>();
        foreach (var renderer in rendererContainerSkinned)
        {
            for (int i = 0; i < renderer.sharedMaterials.Length; ++i)
            {
                if (renderer.sharedMaterials[i].HasProperty("_Emission") && renderer.sharedMaterials[i].GetTexture("_Emission") != null) { renderer.materials[i].SetColor("_EmissionColor", Color.black); }
            }
        }
        if (AudioSourceEngine == null || AudioSourceWheels == null)
        {
            return;
        }
        _engineState = EngineState.Stopping;
        AudioSourceWheels.Stop();
        if (_smokeParticles != null)
        {
            Destroy(_smokeParticles);
            _smokeParticles = null;
        }
        UnitySingleton<AudioManager>.Instance.GetClipStreaminAssets(EngineType.ToString() + "_Engine_Off_01", AudioSourceEngine, true, false, () => { _engineState = EngineState.Off; });
        Animate("StopEngine");
    }

    /// <summary>
    /// Example: tags "plow,seeder", with a plow whose VehicleTag is "tractor" and a seeder whose
    /// VehicleTag is "tractor,bigtractor", gives "tractor,bigtractor". No match gives an empty
    /// string.
    /// </summary>
    public static string GetVehicleByMachine(string tags)
    {
        var allowedVehiclesTags = string.Empty;

        var allowedVehiclesTagsList = new List<string>();

        var us = tags.Split(',');

        for (int i = 0; i < us.Length; i++)
        {
            var t = us[i];
            allowedVehiclesTagsList.AddRange(
                 GameManager.Machines.Where(item => t == item.MachineTag).SelectMany(item => item.VehicleTag.Split(','))
                 .Where(item => !string.IsNullOrEmpty(item)));
        }

        foreach (var item in allowedVehiclesTagsList.Distinct())
        {
            allowedVehiclesTags += item + ",";
        }

        allowedVehiclesTags = allowedVehiclesTags.Trim(',');

        return allowedVehiclesTags;
    }

    /// <summary>
    /// Uses string.Contains on VehicleTag, so a vehicle "tractor" also matches "bigtractor". The
    /// collected MachineTag parts are filtered to allowedTags and deduplicated.
    /// </summary>
    public static string[] GetMachinesByVehicle(string vehicle, string allowedTags)
    {




        var allowedMachinesTags = GameManager.Machines
            .Where(item => item.VehicleTag.Contains(vehicle))
            .SelectMany(item => item.MachineTag.Split(','))
            .ToList();

        var allowed = allowedTags.Split(',');

        allowedMachinesTags = allowedMachinesTags.Where(item => allowed.Contains(item)).Distinct().ToList();

        return allowedMachinesTags.ToArray();
    }

    /// <summary>
    /// Collects the non-empty AdditionalMachineTag parts of machines whose MachineTag is among
    /// tags, deduplicated and comma-joined. tags is split again for each catalogue machine.
    /// </summary>
    public static string GetAdditionalMachines(string tags)
    {
        var allowedAdditionalMachinesTags = GameManager.Machines
             .Where(item => tags.Split(',').Contains(item.MachineTag))
             .SelectMany(item => item.AdditionalMachineTag.Split(','))
             .Where(item => !string.IsNullOrEmpty(item)).Distinct()
             .Select(item => item + ',');

        var tag = string.Empty;
        foreach (var item in allowedAdditionalMachinesTags)tag += item;
        tag = tag.Trim(',');
        return tag;
    }

    /// <summary>
    /// The tag set is this machine's MachineTag plus the MachineTag of each catalogue machine whose
    /// VehicleTag contains it as a substring. Resources are then gathered for each role: sowing,
    /// harvesting, fertilizing, spraying, baling and the special tags. Duplicates are removed at
    /// the end with default equality.
    /// </summary>
    public List<Resource> GetPurposes(bool checkCompatible = true)
    {



        var tags = new List<string>();
        var purposes = new List<Resource>();

        tags.Add(MachineTag);
        tags.AddRange(GameManager.Machines
            .Where(item => item.VehicleTag.Contains(MachineTag))
            .Select(item => item.MachineTag));

        foreach (var item in GameManager.SeedResources)
        {
            if (tags.Contains(item.SowingMachine))
            {
                purposes.Add(item);
            }
            // HarvestingMachine1 is a comma-separated list. The first listed machine found in the
            // tag set adds the plant's product once.
            var machines = item.Plant.HarvestingMachine1.Split(',');
            foreach (var machine in machines)
            {
                if (tags.Contains(machine))
                {
                    purposes.Add(item.Plant.Product);
                    break;
                }
            }
        }

        foreach (var item in GameManager.FertilizingResources)
        {
            if (tags.Contains(item.FertilizingMachine))
            {
                purposes.Add(item);
            }
        }

        foreach (var item in GameManager.ChemicalResources)
        {

            var machines = item.SpryingMachine.Split(',');
            foreach (var machine in machines)
            {
                if (tags.Contains(machine))
                {
                    purposes.Add(item);
                    break;
                }
            }
        }

        foreach (var item in GameManager.SeedResources)
        {
            var machine = item.Plant.BalingMachine;
            if (tags.Contains(machine))
            {
                purposes.Add(item.Plant.Product);
            }

            // A round baler also gets every plant that leaves hay after the crop, except the one
            // whose product is named "Grass".
            if (tags.Contains("roundbaler") && item.Plant.LeaveHayAfterCrop && item.Plant.Product.DisplayName != "Grass")
            {
                purposes.Add(item.Plant.Product);
            }
        }


        if (MachineTag == "trailerforbales")
        {
            foreach (var item in GameManager.OtherResources)
            {
                if (item.StorageType == ResourceType.HayAndStraw && item.DisplayName == "Hay" && item.VisibleInMarket)
                {
                    purposes.Add(item);
                }
            }
        }
        if (MachineTag == "selfloadingtrailer")
        {
            foreach (var item in GameManager.FoliageResources)
            {
                if (item.DisplayName == "Grass" && item.VisibleInMarket)
                {
                    purposes.Add(item);
                }
            }
        }
        if (MachineTag == "sprinkler" || MachineTag == "watering")
        {
            foreach (var item in GameManager.SeedResources)
            {
                // Watering machines skip tree plants; sprinklers take every seed plant's product.
                if (item.Plant.IsTree && MachineTag == "watering")
                {
                    continue;
                }
                purposes.Add(item.Plant.Product);
            }
        }



        // Only a machine without a VehicleTag folds in its compatible machines' purposes. Those
        // are asked with checkCompatible false, so the recursion stops after one level.
        if (checkCompatible && string.IsNullOrEmpty(VehicleTag))
        {
            var compatible = GetCompatibleMachines();
            foreach (var machine in compatible)
            {
                purposes.AddRange(machine.GetPurposes(false));
            }
        }

        purposes = purposes.Distinct().ToList();
        return purposes;
    }

    /// <summary>
    /// Keeps catalogue machines that are tag-compatible and pass IsValid, which needs exactly one
    /// of the pair to be a Vehicle with enough power.
    /// </summary>
    public List<Machine> GetCompatibleMachines()
    {
        var machines = new List<Machine>();

        foreach (var machine in GameManager.Machines)
        {
            if (this.IsCompatibleWith(machine) && this.IsValid(machine))
            {
                machines.Add(machine);
            }
        }

        return machines;
    }



    /// <summary>
    /// Example: a plow with VehicleTag "tractor" and a tractor with MachineTag "tractor".
    /// tractor.IsCompatibleWith(plow) matches through the plow's list, and
    /// plow.IsCompatibleWith(tractor) matches through its own.
    /// </summary>
    public bool IsCompatibleWith(Machine m)
    {
        var mvt = m.VehicleTag.Split(',');
        if (mvt.Contains(MachineTag))
        {
            return true;
        }

        var vt = VehicleTag.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (vt.Length > 0 && vt.Contains(m.MachineTag))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Fires the Working trigger and restarts every particle system except the grain one.
    /// </summary>
    public void Working()
    {
        Animate("Working");
        PlayParticleSystems(true);
    }

    protected enum EngineState
    {
        Off,
        Starting,
        Idle,
        Stopping,
        Low,
        Medium,
        High
    }

    public bool IsWorking;

    /// <summary>
    /// The animator state hash recorded when work or piping starts, so the coroutines can wait
    /// until the state changes. It is -1 without an animator.
    /// </summary>
    private int prevAnimation;

    private TooltipAbove _tooltipAbove;

    /// <summary>
    /// Sets the flag only; animation, particles and sound are left as they are.
    /// </summary>
    public void SetIsWorking(bool bIsWorking)
    {
        IsWorking = bIsWorking;
    }

    /// <summary>
    /// Start harvesting
    /// </summary>
    public void StartWork()
    {
        // Records the current state, fires StartWork and marks the machine working. StartWorkCo
        // calls Working once the start animation has played.
        if (Animator != null)
        {
            var animInfo = Animator.GetCurrentAnimatorStateInfo(0);
            prevAnimation = animInfo.fullPathHash;
        }
        else
        {
            prevAnimation = -1;
        }
        Animate("StartWork");

        IsWorking = true;
        StartCoroutine(StartWorkCo());
    }

    /// <summary>
    /// Returns a fixed semi-transparent tint for a few foliage display names and a default tint for
    /// null or any other resource. It also logs its argument.
    /// </summary>
    public Color32 ParticleCornColor(FoliageResource foliageResource)
    {
        Debug.Log(foliageResource);
        if (foliageResource != null)
        {
            if (foliageResource.DisplayName == "Buckwheat")
            {
                return new Color32(136, 82, 48, 130);
            }

            if (foliageResource.DisplayName == "Colza")
            {
                return new Color32(111, 119, 123, 130);
            }

            if (foliageResource.DisplayName == "Grass")
            {
                return new Color32(151, 148, 97, 130);
            }

            if (foliageResource.DisplayName == "BlueLupine")
            {
                return new Color32(111, 119, 123, 130);
            }
        }

        return new Color32(198, 150, 96, 130);
    }

    /// <summary>
    /// Start
    /// </summary>
    public void StartPipe(FoliageResource foliage)
    {
        // When the machine holds a resource, the grain system gets a new additive material. Its
        // texture is the last loaded texture named "vehicleDustPebbles", and its tint comes from
        // the foliage argument. StartPipeCo then starts the grain particles after the pipe
        // animation.
        if (Animator != null)
        {
            var animInfo = Animator.GetCurrentAnimatorStateInfo(0);
            prevAnimation = animInfo.fullPathHash;
        }
        else
        {
            prevAnimation = -1;
        }

        if (ParticleSystems != null)
        {
            foreach (var a in ParticleSystems)
            {
                if (a.name == "VehicleParticlesGrain" && StoredResources != null && StoredResources.Resource != null)
                {
                    FoliageResource foliageLocal = StoredResources.Resource as FoliageResource;
                    Shader shader = Shader.Find("Particles/Additive");
                    Material mat = new Material(shader);

                    Texture texture = null;

                    foreach (Texture item in Resources.FindObjectsOfTypeAll(typeof(Texture)))
                    {
                        if (item.name == "vehicleDustPebbles")
                        {
                            texture = item;
                        }
                    }
                    mat.mainTexture = texture;

                    mat.SetColor("_TintColor", ParticleCornColor(foliage));
                    a.GetComponent<Renderer>().material = mat;
                    
                }
            }
        }

        Animate("StartPipe");

        IsWorking = true;
        StartCoroutine(StartPipeCo());
    }

    /// <summary>
    /// Stop
    /// </summary>
    public void StopPipe()
    {
        // The other particle systems are stopped by PlayParticleSystems, and the grain system is
        // stopped separately here.
        Animate("StopPipe");
        PlayParticleSystems(false);
        IsWorking = false;

        if (ParticleSystems != null)
        {
            foreach (var a in ParticleSystems)
            {
                if (a.name == "VehicleParticlesGrain" && a.isPlaying)
                {
                    a.Stop();
                }
            }
        }
    }

    /// <summary>
    /// Coroutine for machine work start (wait till start animation stops)
    /// </summary>
    /// <returns></returns>
    private IEnumerator StartPipeCo()
    {
        // Waits until the animator leaves the recorded state, then until the new state's
        // normalizedTime reaches 1, one more frame, and then Piping. If the trigger never changes
        // the state, it keeps waiting. Without an animator it waits a single frame.
        if (Animator != null)
        {
            yield return new WaitWhile(() => Animator.GetCurrentAnimatorStateInfo(0).fullPathHash == prevAnimation);
            prevAnimation = 0;
            yield return new WaitWhile(() => Animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1);
        }
        yield return null;

        Piping();
    }

    /// <summary>
    /// Restarts only the grain particle system from the beginning.
    /// </summary>
    public void Piping()
    {
        if (ParticleSystems != null)
        {
            foreach (var a in ParticleSystems)
            {
                if (a.name == "VehicleParticlesGrain")
                {
                    if (a.isPlaying)
                    {
                        a.Stop();
                    }
                    a.Play();
                }
            }
        }
    }

    /// <summary>
    /// Coroutine for machine work start (wait till start animation stops)
    /// </summary>
    /// <returns></returns>
    private IEnumerator StartWorkCo()
    {
        // Same wait as StartPipeCo, ending in Working instead of Piping.
        if (Animator != null)
        {
            yield return new WaitWhile(() => Animator.GetCurrentAnimatorStateInfo(0).fullPathHash == prevAnimation);
            prevAnimation = 0;
            yield return new WaitWhile(() => Animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1);
        }
        yield return null;

        Working();
    }

    public void SetAttached()
    {

    }

    /// <summary>
    /// Stop harvesting
    /// </summary>
    public void StopWork()
    {
        // GameObject.Find looks up the first active object named "armcollider" anywhere in the
        // scene.
        Animate("StopWork");
        PlayParticleSystems(false);
        IsWorking = false;
        if (MachineTag == "sprayer")
        {
            GameObject spryercollider;
            spryercollider = GameObject.Find("armcollider");
            if (spryercollider != null)
            {
                spryercollider.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Stop all vehicle particle systems
    /// </summary>
    /// <param name="play">Play/Stop</param>
    public void PlayParticleSystems(bool play)
    {
        // Applies to every system except the grain one, which the pipe methods drive. Playing
        // restarts from the start, because a running system is stopped first.
        if (ParticleSystems != null)
        {
            foreach (var a in ParticleSystems)
            {
                if (a.name != "VehicleParticlesGrain")
                {
                    if (a.isPlaying)
                    {
                        a.Stop();
                    }
                    if (play)
                    {
                        a.Play();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Trigger animation
    /// </summary>
    /// <param name="animationName"></param>
    public void Animate(string animationName)
    {
        // With an Animator, the trigger fires only if a parameter of that name exists. Otherwise a
        // legacy clip of that name plays if the Animation object is active. In every other case
        // nothing happens.
        if (Animator != null)
        {
            if (Animator.HasParameter(animationName))
            {
                Animator.SetTrigger(animationName);
            }
        }
        else if (Animation != null && Animation.gameObject.activeSelf)
        {
            if (Animation.GetClip(animationName) != null)
            {
                Animation.Play(animationName);
            }
        }
    }

    // Pause/play audioSource
    public void PlayAudioSource(bool play)
    {
        // Enables or disables the audio source components, so a disabled source stops rather than
        // holding its position.
        if (AudioSourceEngine != null)
        {
            AudioSourceEngine.enabled = play;
        }
        if (AudioSourceWheels != null)
        {
            AudioSourceWheels.enabled = play;
        }
        if (AudioSourceWorking != null)
        {
            AudioSourceWorking.enabled = play;
        }
    }

    /// <summary>
    /// Called by the StateMachine listener. Unknown hashes are ignored; any known state becomes
    /// CurrentAnimatorState. Entering Working restarts the particles and loops one randomly chosen
    /// WorkingSounds clip, since Random.Range with ints excludes the upper bound.
    /// </summary>
    public void OnStateEnter(int stateHash)
    {
        MachineAnimatorState? state = GetAnimatorState(stateHash);
        if (state == null)
        {
            return;
        }

        switch (CurrentAnimatorState = (MachineAnimatorState) state)
        {
            case MachineAnimatorState.Working:
                {
                    PlayParticleSystems(true);
                    if (WorkingSounds != null && WorkingSounds.Length > 0)
                    {
                        string sound = WorkingSounds[UnityEngine.Random.Range(0, WorkingSounds.Length)];
                        UnitySingleton<AudioManager>.Instance
                            .GetClipStreaminAssets(sound, AudioSourceWorking, true, true);
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// Leaving Working stops the particles and the working sound. CurrentAnimatorState keeps its
    /// last value.
    /// </summary>
    public void OnStateExit(int stateHash)
    {
        MachineAnimatorState? state = GetAnimatorState(stateHash);
        if (state == null)
        {
            return;
        }

        switch ((MachineAnimatorState) state)
        {
            case MachineAnimatorState.Working:
                {
                    PlayParticleSystems(false);
                    AudioSourceWorking.Stop();
                    break;
                }
        }
    }

    /// <summary>
    /// Returns null when no state table exists or the hash is not in it.
    /// </summary>
    private MachineAnimatorState? GetAnimatorState(int stateHash)
    {
        if (AnimatorStates == null || !AnimatorStates.ContainsKey(stateHash))
        {
            return null;
        }

        return AnimatorStates[stateHash];
    }

    /// <summary>
    /// Returns true if provided bounds contains position of this machine
    /// </summary>
    /// <returns></returns>
    public bool IsOnBounds(Bounds bounds, float approximation = 0)
    {
        // The machine's height is replaced by the bounds center height, so only the XZ position
        // decides.
        var pos = new Vector3(transform.position.x, bounds.center.y, transform.position.z);
        return bounds.Contains(pos);
    }

    /// <summary>
    /// The icon is drawn at the CenterOfMass offset in world axes, without applying the machine's
    /// rotation.
    /// </summary>
    private void OnDrawGizmos()
    {
        Gizmos.DrawIcon(transform.position + CenterOfMass, "ic_mass-32.png");
    }
    #endregion Methods

    /// <summary>
    /// Only the loop argument is read. Each source gets Doppler 0, distance 5 to 60, full 3D blend
    /// and linear rolloff, and is registered with the AudioManager.
    /// </summary>
    public AudioSource CreateAudioClip(float dopplerLevel, float minDistance, float maxDistance, float spatialBlend, AudioRolloffMode rolloffMode, bool loop = false)
    {
        AudioSource _audioSource= gameObject.AddComponent<AudioSource>();
        _audioSource.dopplerLevel = 0f;
        _audioSource.minDistance = 5f;
        _audioSource.maxDistance = 60f;
        _audioSource.spatialBlend = 1f;
        _audioSource.loop = loop;
           _audioSource.rolloffMode = AudioRolloffMode.Linear;


        UnitySingleton<AudioManager>.Instance.RegisterAudioSource(_audioSource, 1);
        return _audioSource;
    }

    /// <summary>
    /// Created on first access. OnDestroy reads it, which creates one if none exists yet.
    /// </summary>
    public TooltipAbove TooltipAbove
    {
        get
        {
            if (_tooltipAbove == null)
            {
                _tooltipAbove = TooltipAbove.Create(gameObject);
            }

            return _tooltipAbove;
        }
    }

    /// <summary>
    /// Set machine on sell
    /// </summary>
    public void Broke(bool scrap = false)
    {
        // Brakes the machine and freezes it after the settle delay. Attached machines are frozen,
        // flagged, silenced and stopped too. The tooltip, outline, flag and message mark the
        // breakdown, and a Vehicle also stops its engine.
        SetWheelsBrake(BRAKE_TORQUE);

        StartCoroutine(DisableRigidBodyCoroutine());

        foreach (var socket in Sockets)
        {
            if (socket.HasMachineAttached)
            {
                socket.AttachedMachine.SetWheelsBrake(BRAKE_TORQUE);
                StartCoroutine(socket.AttachedMachine.DisableRigidBodyCoroutine());
                socket.AttachedMachine.IsBrokenAsAttachedMachine = true;
                socket.AttachedMachine.PlayParticleSystems(false);
                socket.AttachedMachine.PlayAudioSource(false);
                socket.AttachedMachine.Animate("StopWork");
            }
        }

        TooltipAbove.Add("machinebroken", true, gameObject, false, "MESSAGE.MachineBroken");
        SetOutline(0);
        IsBroken = true;
        MessagesManager.Instance.AddMessage(true, LocalizationManager.GetTermTranslation("MESSAGE.MachineBroken"), false, gameObject);

        PlayAudioSource(false);
        Animate("StopWork");
        PlayParticleSystems(false);

        if (this is Assets.Scripts.Machines.Vehicle)
        {
            (this as Assets.Scripts.Machines.Vehicle).EngineStop();
        }
    }

    /// <summary>
    /// Calls the mechanic.
    /// </summary>
    public void CallMechanic()
    {
        // Registers a plain repair call; the flag stays set until Repair runs.
        IsWaitingForMechanic = true;

        LogisticManager.Instance.Register(RepairMachineCall.Create(this, false));
    }

    /// <summary>
    /// Calls the mechanic renovation.
    /// </summary>
    public void CallMechanicRenovation()
    {
        // Same as CallMechanic but registers the call with renovation set.
        IsWaitingForMechanic = true;
        LogisticManager.Instance.Register(RepairMachineCall.Create(this, true));
    }

    /// <summary>
    /// Repair the machine
    /// </summary>
    /// <param name="renovation">If set to <c>true</c> renovation.</param>
    public virtual void Repair(bool renovation)
    {
        // The plain repair resets wear, clears the breakdown, pays the mechanic and restarts
        // through VehicleRepaired. In this class a renovation only charges RenovationCost. Both
        // paths re-enable the wheel colliders, clear the waiting flag and rebuild outlines.
        if (!renovation)
        {
            // Uses the durability before the 0.15 floor below. For example, 0.05 gives a countdown
            // of 9.
            _lastRepaired = 180f * CurrentDurability;
            // Cleared when any attached machine is still broken or the machine is parked;
            // VehicleRepaired then does not run, so the machine stays frozen.
            var anyAttached = true;
            foreach (var socket in Sockets)
            {
                if (socket.HasMachineAttached && socket.AttachedMachine.IsBroken)
                {
                    anyAttached = false;
                }
            }
            if (IsParked)
            {
                anyAttached = false;
            }

            TooltipAbove.Remove("machinebroken");
            // Durability is raised to at least 0.15. At strength factor 1, 0.05 becomes 0.15,
            // which is Destruction 0.85.
            CurrentDurability = Mathf.Max(CurrentDurability, 0.15f);
            IsBroken = false;
            GameManager.Wallet.Pay("WALLET.Pay.Mechanic", Assets.Scripts.Models.Wallet.MechanicPrice(this), 1f);
            if (anyAttached)
            {
                VehicleRepaired();
            }

            // An implement repaired on its own restarts the bodies it is jointed to through
            // VehicleRepaired.
            if (!(this is Assets.Scripts.Machines.Vehicle))
            {
                FixedJoint fixedJoint = GetComponent<FixedJoint>();
                ConfigurableJoint configJoint = GetComponent<ConfigurableJoint>();
                if (fixedJoint != null && fixedJoint.connectedBody)
                {
                    fixedJoint.connectedBody.GetComponent<Machine>().VehicleRepaired();
                }
                if (configJoint != null && configJoint.connectedBody)
                {
                    configJoint.connectedBody.GetComponent<Machine>().VehicleRepaired();
                }
            }
        }
        else
        {
            GameManager.Wallet.Pay("WALLET.Pay.Mechanic", RenovationCost(), 1f);
        }

        if (Wheels != null)
        {
            foreach (var wheel in Wheels)
            {
                if (wheel != null)
                {
                    if (wheel.Collider != null)
                        wheel.Collider.enabled = true;
                }
            }
        }


        IsWaitingForMechanic = false;
        RemoveOutline();
    }

    /// <summary>
    /// Raises the repair required event.
    /// </summary>
    public void VehicleRepaired()
    {
        // Does nothing while this machine is broken. Otherwise it restarts every attached machine
        // and re-seats its socket. It stops there if a Vehicle on this object or a parent is
        // broken, and otherwise releases its own brakes, makes the body dynamic and, for a
        // Vehicle, starts the engine.
        if (IsBroken)
        {
            return;
        }
        foreach (var socket in Sockets)
        {
            if (socket.HasMachineAttached)
            {
                socket.AttachedMachine.SetWheelsBrake(0);
                socket.AttachedMachine.RigidBody.isKinematic = false;
                socket.AttachedMachine.IsBrokenAsAttachedMachine = false;
                socket.AttachedMachine.PlayParticleSystems(true);
                socket.AttachedMachine.PlayAudioSource(true);
                socket.AttachedMachine.Animate("StartWork");
                socket.Reatach(); // fix "fixedJoint" property of machine
            }
        }

        Assets.Scripts.Machines.Vehicle brokenVehicle = GetComponentInParent<Assets.Scripts.Machines.Vehicle>();
        if (brokenVehicle != null && brokenVehicle.IsBroken)
        {
            return;
        }



        PlayAudioSource(true);
        Animate("StartWork");
        PlayParticleSystems(true);
        SetWheelsBrake(0);
        RigidBody.isKinematic = false;
        if(this is Assets.Scripts.Machines.Vehicle)
        {
            (this as Assets.Scripts.Machines.Vehicle).EngineStart();
        }
    }

    public virtual void Maintain()
    {
        // Adds Clamp(durability × 50, 5, 30) to the countdown. For example, durability 1 adds 30,
        // 0.4 adds 20, and 0.05 adds 5.
        _lastRepaired += Mathf.Clamp(CurrentDurability * 50f, 5f, 30f);
    }

    /// <summary>
    /// Overwrites the wear countdown directly, as when restoring saved progress.
    /// </summary>
    public void SetLastRepaired(float lastRepaired)
    {
        _lastRepaired = lastRepaired;
    }

    /// <summary>
    /// Show machine modal window
    /// </summary>
    public void ShowModal()
    {
        // Opens the machine's modal window.
        MachineModal.Instantiate(this);
    }

    /// <summary>
    /// The price comes from Wallet.MachineRenovationPrice for this machine.
    /// </summary>
    public int RenovationCost()
    {
        return Assets.Scripts.Models.Wallet.MachineRenovationPrice(this);
    }

    /// <summary>
    /// The same mechanic price that Repair charges.
    /// </summary>
    public int FixCost()
    {
        return Assets.Scripts.Models.Wallet.MechanicPrice(this);
    }

    /// <summary>
    /// Exact match of the vehicle's MachineTag in this machine's VehicleTag list, with no power
    /// check.
    /// </summary>
    public bool MachineCompatibleWithVehicleExactly(Assets.Scripts.Machines.Vehicle vehicle)
    {
        bool compatible = false;
        string[] vehicleTags = VehicleTag.Split(',');

        foreach (var tag in vehicleTags)
        {
            if (tag == vehicle.MachineTag)
                compatible = true;
        }
        return compatible;
    }

    /// <summary>
    /// A Vehicle must first have at least the machine's RequirePower. Then this MachineTag must
    /// appear exactly in the machine's VehicleTag list.
    /// </summary>
    public bool VehicleCompatibleWithMachineExactly(Machine machine)
    {
        if (this is Assets.Scripts.Machines.Vehicle)
            if ((this as Assets.Scripts.Machines.Vehicle).Power < machine.RequirePower)
                return false;

        bool compatible = false;
        string[] machineVehicleTags = machine.VehicleTag.Split(',');
        foreach (var machineTag in machineVehicleTags)
        {
            if (machineTag == MachineTag)
                compatible = true;
        }
        return compatible;
    }

    /// <summary>
    /// Gets the position to drop resources.
    /// </summary>
    public Vector3 MachinePositionToDropResources(Vector3 staffPosition, Vector3 machinePosition, float tolerance = 1.1f)
    {
        // Builds three candidates: ahead of and behind the machine on world x by collider size.z ×
        // tolerance, and on −z by size.x × tolerance. ClosestPoint is then applied to pairs of
        // candidates and finally to the two results.
        Vector3 mp2 = machinePosition + new Vector3(Collider.size.z * tolerance, 0, 0);
        Vector3 mp3 = machinePosition + new Vector3(-Collider.size.z * tolerance, 0, 0);
        Vector3 mp1 = machinePosition + new Vector3(0, 0, -Collider.size.x * tolerance);

        float distanceToP1 = staffPosition.XZDistance(mp2);
        float distanceToP2 = staffPosition.XZDistance(mp3);
        float distanceToP3 = staffPosition.XZDistance(mp1);

        Vector3 closestToWorker12 = staffPosition.ClosestPoint(mp2, mp3);
        Vector3 closestToWorker23 = staffPosition.ClosestPoint(mp3, mp1);
        Vector3 closestToWorker13 = staffPosition.ClosestPoint(closestToWorker12, closestToWorker23);
        return closestToWorker13;
    }

    /// <summary>
    /// Check if the main collider of the machine contains the destination point
    /// </summary>
    /// <param name="destination">Position to test against the main collider.</param>
    public bool CheckIfColliderContainsDestinationMachine(Vector3? destination)
    {
        // Returns false for a null destination or a missing main collider. Otherwise the
        // destination's height is set to the collider's center height plus its transform height,
        // so the test runs at the collider's level.
        if (destination != null)
        {
            var mainCollider = MainCollider;
            if (mainCollider == null)
            {
                return false;
            }
            var newPos = new Vector3(destination.Value.x, mainCollider.center.y + mainCollider.transform.position.y, destination.Value.z);
            if (mainCollider != null)
            {
                if (mainCollider.bounds.Contains(newPos))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Prefers a BoxCollider on the root, then a child BoxCollider named "MeshCollider". A found
    /// collider is cached; when neither exists, the lookup repeats on each call.
    /// </summary>
    public BoxCollider MainCollider
    {
        get
        {
            if (_mainCollider != null)
            {
                return _mainCollider;
            }

            var machineMainCollider = GetComponent<BoxCollider>();
            if (machineMainCollider == null)
            {
                var meshCollider = GetComponentsInChildren<BoxCollider>().Where(item => item.gameObject.name == "MeshCollider").FirstOrDefault();
                if (meshCollider != null)
                {
                    machineMainCollider = meshCollider;
                }
            }

            _mainCollider =  machineMainCollider;
            return _mainCollider;
           
        }
    }
    BoxCollider _mainCollider;
    /// <summary>
    /// Machine side working position.
    /// </summary>
    /// <returns>The side working position.</returns>
    public Vector3? MachineSideWorkingPosition(int cornerNumber, float tolerance = 1.1f)
    {
        // Midpoint of two neighbouring corners: 0 is the front edge, 1 the right, 2 the rear and 3
        // the left. Any other number returns null.
        if (cornerNumber == 0)
        {
            return Vector3.Lerp(MachineCornerWorkingPosition(0, tolerance).Value, MachineCornerWorkingPosition(1, tolerance).Value, 0.5f);
        }
        else if (cornerNumber == 1)
        {
            Vector3 mWP1 = MachineCornerWorkingPosition(1, tolerance).Value;
            Vector3 mWP2 = MachineCornerWorkingPosition(2, tolerance).Value;
            return Vector3.Lerp(mWP1, mWP2, 0.5f);
        }
        else if (cornerNumber == 2)
        {
            return Vector3.Lerp(MachineCornerWorkingPosition(2, tolerance).Value, MachineCornerWorkingPosition(3, tolerance).Value, 0.5f);
        }
        else if (cornerNumber == 3)
        {
            return Vector3.Lerp(MachineCornerWorkingPosition(3, tolerance).Value, MachineCornerWorkingPosition(0, tolerance).Value, 0.5f);
        }
        return null;
    }

    /// <summary>
    /// Machine corner working position.
    /// </summary>
    /// <returns>The corner working position.</returns>
    public Vector3? MachineCornerWorkingPosition(int cornerNumber, float tolerance = 1.1f)
    {
        // Uses the child "MeshCollider" box if present, else Collider. Half sizes are scaled by
        // tolerance, offset by the collider center, flattened, rotated with the machine and raised
        // to height 2. Example: size x 2 and z 4, center 0, unrotated at origin, corner 0 gives
        // (-1.1, 2, 2.2). Numbers other than 0 to 3 leave point null, and .Value then throws.
        Vector3? point = null;

        var mainCollider = Collider;
        var worldSpaceRotation = transform.rotation;

        var meshCollider = GetComponentsInChildren<BoxCollider>().Where(item => item.gameObject.name == "MeshCollider").FirstOrDefault();
        if (meshCollider != null)
            mainCollider = meshCollider;

        if (cornerNumber == 0)
        {
            point = new Vector3((mainCollider.size.x * 0.5f) * -tolerance, 0f, (mainCollider.size.z * 0.5f) * tolerance); //front left relative to local position and rotation
        }
        else if (cornerNumber == 1)
        {
            point = new Vector3((mainCollider.size.x * 0.5f) * tolerance, 0f, (mainCollider.size.z * 0.5f) * tolerance); //front right relative to local position and rotation
        }
        else if (cornerNumber == 2)
        {
            point = new Vector3((mainCollider.size.x * 0.5f) * tolerance, 0f, (mainCollider.size.z * 0.5f) * -tolerance); //rear right relative to local position and rotation
        }
        else if (cornerNumber == 3)
        {
            point = new Vector3((mainCollider.size.x * 0.5f) * -tolerance, 0f, (mainCollider.size.z * 0.5f) * -tolerance); //rear left relative to local position and rotation
        }
        point = point + (transform.position + mainCollider.center); //apply local position relative to world space position
        point = new Vector3(point.Value.x, 0f, point.Value.z);
        var flatPos = new Vector3(transform.position.x, 0f, transform.position.z);
        var worldDifference = point.Value - flatPos;
        worldDifference = Quaternion.Euler(worldSpaceRotation.eulerAngles) * worldDifference;
        point = worldDifference + flatPos + Vector3.up * 2;

        return point;

    }



    /// <summary>
    /// Picks the corner nearest on XZ, skipping excludeCorner. On equal distances the lower index
    /// wins.
    /// </summary>
    public int ClosestMachineCornerWorkingNumber(Vector3 staffPosition, int excludeCorner = -1, bool createHelpers = false)
    {


        Vector3[] points = new Vector3[] { MachineCornerWorkingPosition(0).Value, MachineCornerWorkingPosition(1).Value, MachineCornerWorkingPosition(2).Value, MachineCornerWorkingPosition(3).Value };

        int pointWorkingNumber = -1;
        float distance = float.MaxValue;
        for (int i = 0; i < points.Count(); i++)
        {
            if (excludeCorner == i)
            {
                continue;
            }

            var dist = staffPosition.XZDistance(MachineCornerWorkingPosition(i).Value);
            if (dist < distance)
            {
                distance = dist;
                pointWorkingNumber = i;
            }
        }
        return pointWorkingNumber;
    }

    #endregion

    #region Isvalid Method and CompativeType
    /// <summary>
    /// If this vehicle, then can this one consider another machine
    /// If another machine, then this one must be a vehicle in check
    /// </summary>
    /// <param name="machine">Machine.</param>
    public bool IsValid(Machine machine)
    {
        // Exactly one of the pair must be a Vehicle, and its Power must cover the other's
        // RequirePower. For example, a tractor with power 100 and a plow that requires 120 gives
        // false.
        if ((machine is Assets.Scripts.Machines.Vehicle && this is Assets.Scripts.Machines.Vehicle) || (!(machine is Assets.Scripts.Machines.Vehicle) && !(this is Assets.Scripts.Machines.Vehicle)))
        { return false; }



        if (machine is Assets.Scripts.Machines.Vehicle)
        {
            if ((machine as Assets.Scripts.Machines.Vehicle).Power >= this.RequirePower)
            {
                return true;
            }
            else return false;
        }
        else
        {
            if ((this as Assets.Scripts.Machines.Vehicle).Power >= machine.RequirePower)
            {
                return true;
            }
            else return false;
        }
    }

    /// <summary>
    /// Check compatible type for MachinesP page to fix bug VehiclesForCompatible
    /// </summary>
    /// <param name="machine">Machine.</param>
    public bool CompatibleType(Machine machine)
    {
        // && binds tighter than ||, so each test accepts its pair in either order. Headers pair
        // with combines, and tractors pair with sprayers, sowers, plows, fertilizers, cultivators,
        // trailers and mowers. Both machines need a Type.
        if (Type.Name == "Headers" && machine.Type.Name == "CombinesAndChoppers" || machine.Type.Name == "Headers" && Type.Name == "CombinesAndChoppers")
        {
            return true;
        }

        if (Type.Name == "Tractors" && machine.Type.Name == "SprayersAndWateringMachines" || machine.Type.Name == "Tractors" && Type.Name == "SprayersAndWateringMachines")
        {
            return true;
        }

        if (Type.Name == "Tractors" && machine.Type.Name == "SowersAndPlanters" || machine.Type.Name == "Tractors" && Type.Name == "SowersAndPlanters")
        {
            return true;
        }

        if (Type.Name == "Tractors" && machine.Type.Name == "Plows" || machine.Type.Name == "Tractors" && Type.Name == "Plows")
        {
            return true;
        }

        if (Type.Name == "Tractors" && machine.Type.Name == "Fertilizers" || machine.Type.Name == "Tractors" && Type.Name == "Fertilizers")
        {
            return true;
        }

        if (Type.Name == "Tractors" && machine.Type.Name == "Cultivators" || machine.Type.Name == "Tractors" && Type.Name == "Cultivators")
        {
            return true;

        }

        if (Type.Name == "Tractors" && machine.Type.Name == "Trailers" || machine.Type.Name == "Tractors" && Type.Name == "Trailers")
        {
            return true;
        }

        if (Type.Name == "Tractors" && machine.Type.Name == "MowersAndBalers" || machine.Type.Name == "Tractors" && Type.Name == "MowersAndBalers")
        {
            return true;
        }

        return false;
    }
    #endregion Isvalid Method and CompativeType
}
