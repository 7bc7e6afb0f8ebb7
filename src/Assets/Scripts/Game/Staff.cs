/*
 * Controls one worker character: its identity, abilities, energy, tools and building assignment,
 * and how it moves. Start runs a once-a-second decision loop. That loop sends an idle worker to
 * its assigned production, animal or apiary building, lets it wander, or sends it home to rest.
 * Movement coroutines do not move anything themselves. They only set shared state (_path,
 * _pathWaypointIndex, _simpleMovementDestination and the two running flags) and then wait, while
 * NoMBUpdate, called each frame, advances waypoints, turns the worker and syncs the root transform
 * with the animated StaffMesh child. Vehicle, building and field trips are forwarded to a
 * StaffCoroutines component added in Awake, and BreakCoroutines stops both components and restarts
 * the loops.
 */
using Assets.Scripts;
using Assets.Scripts.Buildings;
using Assets.Scripts.Contracts;
using Assets.Scripts.Machines;
using Assets.Scripts.Models;
using Assets.Scripts.Tasks;
using Pathfinding;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class Staff : MonoBehaviour
{
    /// <summary>
    /// Default XZ reach distance for each waypoint when PathMovementCoroutine receives an
    /// approximation of zero or less.
    /// </summary>
    private float DESTINATION_REACH_MAX_DISTANCE_FOR_PATH_MOVEMENT = 1f;
    /// <summary>
    /// Default reach distance for SimpleMovementCoroutine when its approximation argument is zero
    /// or negative.
    /// </summary>
    private float DESTINATION_REACH_MAX_DISTANCE = .5f;
    public const float MAX_ENERGY = 1f;
    public const float MIN_ENERGY = 0f;
    /// <summary>
    /// Scales the energy that UpdateMeshPosition charges per unit of mesh displacement; the worked
    /// number is there.
    /// </summary>
    private const float ENERGY_MULTIP = 0.0002f;
    public float WalkingSpeed = 1.0f;
    private bool IsStuck = true;
    /// <summary>
    /// Rolling history of positions sampled every two seconds by CheckForStuck; it never holds more
    /// than ten entries after a pass.
    /// </summary>
    public List<Vector3> stuckPositionHelper = new List<Vector3>();
    /// <summary>
    /// Helper component created in Awake. Every Drive/Go wrapper below delegates to it, and
    /// BreakCoroutines stops all coroutines running on it.
    /// </summary>
    private StaffCoroutines _coroutines;
    /// <summary>
    /// Reach distance for the movement in progress. SimpleMovementCoroutine or
    /// PathMovementCoroutine sets it, and DestinationReached and MovementFinished read it.
    /// </summary>
    private float _movementDestinationReachedApproximation;
    /// <summary>
    /// True while a straight-line move is armed; SimpleMovementCoroutine waits until
    /// MovementFinished clears it.
    /// </summary>
    private bool _simpleMovementCoroutine;
    /// <summary>
    /// Target point of the straight-line mover. During path movement it also holds the current
    /// waypoint, because MovementCheckDestinationReached copies each waypoint here. Null means no
    /// movement target.
    /// </summary>
    private Vector3? _simpleMovementDestination;
    private Seeker _pathSeeker;
    /// <summary>
    /// True while _path is being followed by the frame step; cleared on reaching the last waypoint
    /// or by MovementFinished.
    /// </summary>
    private bool _pathMovementCoroutine;

    public Seeker GetSeeker()
    {
        return _pathSeeker;
    }

    private int _pathMovementMask;
    private Path _path;
    /// <summary>
    /// Index into _path.vectorPath of the waypoint being walked toward; reset to 0 when a path
    /// starts and when movement ends.
    /// </summary>
    private int _pathWaypointIndex;
    private bool _isBusy;

    /// <summary>
    /// Static, so it is shared by every Staff. While true, the main loop stops requesting wander
    /// calls and sends rested, unassigned workers home instead.
    /// </summary>
    public static bool DisableWandering = false;

    public bool HasDeliveryPackage { get; private set; }
    public bool IsWaitingForMachine;
    /// <summary>
    /// While true, RemoveOutline returns without removing anything.
    /// </summary>
    public bool ModalActive;
    public bool WaiteInHouse;
    public bool IsReturningHome;

    #region Visual settings
    [Header("Visual settings")]
    public GameObject MeshContainer;
    /// <summary>
    /// Kind last applied by SetMesh. It starts as None, so the first SetMesh call with any other
    /// kind rebuilds the model.
    /// </summary>
    public Mesh currentMesh = Mesh.None;
    /// <summary>
    /// Variant index stored by GetMeshWithName after a random pick. The Default case passes it
    /// back, so the same default variant can be picked again on a rebuild.
    /// </summary>
    private int MeshIndex = -1;
    #endregion

    #region Sound settings
    [Header("Sound settings")]
    public string[] StateSoundFX;
    #endregion

    /// <summary>
    /// Building shown as the current workplace; StaffCurrentAction fills it and SetStaffAction
    /// clears it when switching to idling.
    /// </summary>
    public Building ActionBuilding;
    public Field ActionField;
    /// <summary>
    /// Last action set through SetStaffAction; StaffCurrentAction recomputes it from the logistic
    /// calls.
    /// </summary>
    public StaffAction staffAction;

    public StaffHeader Header { get; private set; }

    private TooltipAbove _tooltipAbove;
    public CapsuleCollider staffCollider;
    /// <summary>
    /// End time for seasonal workers, in TimeManager.GameTime units, set by SetStatistics.
    /// </summary>
    public float SeasonsWorkingTo { get; set; }

    public Guid Id { get; private set; }
    public bool Female { get; private set; }
    public string Name { get; private set; }
    public string Surname { get; private set; }
    public StaffHead Head { get; private set; }
    public Color[] Colors { get; private set; }
    /// <summary>
    /// First entry of Colors, or white while SetStatistics has not yet supplied colors.
    /// </summary>
    public Color ShirtColor => Colors == null ? Color.white : Colors[0];
    /// <summary>
    /// Ability levels keyed by Ability object. Train raises them and caps them at 1. The dictionary
    /// is the same instance as the header's, so changes here are visible through the header too.
    /// </summary>
    public Dictionary<Ability, float> Abilities { get; private set; }
    /// <summary>
    /// This class keeps it within MIN_ENERGY..MAX_ENERGY. Movement and DrainEnergy lower it, and
    /// resting at home raises it.
    /// </summary>
    public float Energy { get; set; }

    /// <summary>
    /// SetTool clears it to the new carrying tool's capacity, or to 0 for other tools.
    /// </summary>
    public StoredResources StoredResources { get; private set; }
    /// <summary>
    /// IsHome, IsResting and every trip home depend on this. BackToHomeCo, RelocateStaff and Rest
    /// each check for a null home.
    /// </summary>
    public StaffBuilding Home { get; set; }
    public Building CurrentBuilding { get; set; }
    public Field CurrentField
    {
        // Computed on every read with a physics overlap of radius 1 around the mesh on the Field
        // layer. It returns the first hit's Field, or null when nothing overlaps.
        get
        {
            var col = Physics.OverlapSphere(StaffMesh.transform.position, 1f, LayerMask.GetMask("Field"));
            return col.Length > 0 ? col[0].GetComponent<Field>() : null;
        }
    }
    public Assets.Scripts.Machines.Vehicle CurrentVehicle { get; set; }
    public Machine CurrentMachine { get; set; }
    public Tool CurrentTool { get; set; }

    /// <summary>
    /// At most one of these three slots is set, because AssignBuilding refuses while any of them is
    /// non-null.
    /// </summary>
    public ProductionBuilding AssignedProductionBuilding { get; private set; }
    public AnimalsBuilding AssignedAnimalsBuilding { get; private set; }
    public ApiaryBuilding AssignedApiaryBuilding { get; private set; }

    /// <summary>
    /// Setting it to true while wandering interrupts the WanderingCall and clears both movement
    /// flags, so the frame step stops advancing the wander route.
    /// </summary>
    public bool IsBusy
    {
        get { return _isBusy; }
        set
        {
            // An unchanged value returns early, so the wander interruption runs only on a change
            // from false to true.
            if (_isBusy == value) return;
            _isBusy = value;
            if (_isBusy)
            {
                if (IsWandering)
                {
                    WanderingCall.Interrupt();
                    _pathMovementCoroutine = false;
                    _simpleMovementCoroutine = false;
                }
            }
            else
            {
            }
        }
    }

    /// <summary>
    /// An external worker registers with LogisticManager as external, skips the main loop and the
    /// off-map check in Start, and is destroyed when BackToHomeCo runs.
    /// </summary>
    public bool ExternalStaff { get; set; }
    public StaffMesh StaffMesh { get; set; }
    /// <summary>
    /// FullName and Wage fall back to an empty string and zero until SetStatistics has stored a
    /// header.
    /// </summary>
    public string FullName => Header == null ? string.Empty : Header.FullName;
    public float Wage => Header == null ? 0 : Header.Wage;
    #region States properties

    /// <summary>
    /// Exact float comparison. It can become true because resting clamps Energy to exactly
    /// MAX_ENERGY.
    /// </summary>
    public bool HasFullEnergy => Energy == MAX_ENERGY;
    public bool HasEnergy => Energy > MIN_ENERGY;
    public bool IsVisible => StaffMesh.IsVisible;
    public bool IsHome => Home != null && CurrentBuilding == Home;
    /// <summary>
    /// Resting means being inside Home with less than full energy; RecalculateWalkingSpeed adds
    /// energy only in this state.
    /// </summary>
    public bool IsResting => IsHome && !HasFullEnergy;
    public bool IsInBuilding => CurrentBuilding != null;
    public bool IsInVehicle => CurrentVehicle != null;
    public bool IsInMachine => CurrentMachine != null;
    /// <summary>
    /// True whenever a target is set, which covers straight-line moves and the current waypoint of
    /// a path move.
    /// </summary>
    public bool IsInMovement => _simpleMovementDestination.HasValue;
    /// <summary>
    /// While true, CanBePicked is false; Awake resets it to false.
    /// </summary>
    public bool ReservedByStaffPicker { get; set; }
    /// <summary>
    /// Seasonal workers are those holding an ability named Seasons, matched case-insensitively.
    /// They use a different recovery factor and get a SeasonsWorkingTo end time.
    /// </summary>
    public bool IsSeason => HasAbility("Seasons");
    public bool IsPathMoving => _pathMovementCoroutine && _path != null && _path.vectorPath != null && _path.vectorPath.Count > 0;
    public bool IsVehiclePathMoving => IsInVehicle && CurrentVehicle.IsPathMoving;
    /// <summary>
    /// True while either movement kind is armed, which is exactly when Teleport has something to
    /// end.
    /// </summary>
    public bool CanBeTeleport => IsPathMoving || IsInMovement;

    /// <summary>
    /// Every two seconds it adds the current position to the history. Once more than ten samples
    /// exist, it drops the oldest and compares the remaining pairs on the XZ plane against a 0.5
    /// range.
    /// </summary>
    public IEnumerator CheckForStuck()
    {
        while (true)
        {
            yield return new WaitForSeconds(2f);
            // Unity overloads == for destroyed objects, so the loop ends once this component is
            // gone.
            if (this == null)
            {
                yield break;
            }

            float range = .5f;
            // Outside any building the history is emptied, so the ten-sample window starts over.
            if (CurrentBuilding == null)
            {
                stuckPositionHelper.Clear();
                IsStuck = false;
            }
            stuckPositionHelper.Add(this.transform.position);
            // After the eleventh sample the oldest is removed and the comparison runs on the
            // latest ten; with ten or fewer samples the pass stops here.
            if (stuckPositionHelper.Count() > 10)
            {
                stuckPositionHelper.RemoveAt(0);
            }
            else
            {
                IsStuck = false;
                continue;
            }
            bool tmpIsStuck = true;
            for (int i = 0; i < stuckPositionHelper.Count(); i++)
            {
                for (int j = stuckPositionHelper.Count() - 1; j >= 0; j--)
                {
                    if (i == j)
                    {
                        continue;
                    }
                    // Two samples more than 0.5 apart on the XZ plane show that the worker moved
                    // during the window.
                    if (stuckPositionHelper[i].XZDistance(stuckPositionHelper[j]) > range)
                    {
                        IsStuck = false;
                        tmpIsStuck = IsStuck;
                        if (!tmpIsStuck)
                            break;
                    }
                    if (!tmpIsStuck)
                        break;
                }
            }
            IsStuck = true;
        }
    }

    public TooltipAbove TooltipAbove
    {
        // The first read creates the tooltip on this GameObject, and later reads return the same
        // instance. Code that must not create one, such as RecalculateWalkingSpeed, reads
        // _tooltipAbove directly.
        get
        {
            if (_tooltipAbove == null)
            {
                _tooltipAbove = TooltipAbove.Create(gameObject, false, 3f);
            }
            return _tooltipAbove;
        }
    }
    public bool HasHeadCamera { get; private set; }

    #endregion

    #region Unity Event

    private void Awake()
    {
        // Awake gives full energy, empty storage, the child StaffMesh and a new StaffCoroutines
        // helper. Head and Colors are whatever is set at this point; SetStatistics pushes them to
        // the mesh again.
        Energy = MAX_ENERGY;
        StoredResources = new StoredResources(0, false);

        StaffMesh = GetComponentInChildren<StaffMesh>();
        StaffMesh.SetHead(Head);
        StaffMesh.SetColors(Colors);
        StaffMesh.SetStaff(this);
        _coroutines = gameObject.AddComponent<StaffCoroutines>();

        _pathSeeker = GetComponent<Seeker>();
        // Layer 11 is set to ignore collisions with layer 9 and with itself. This is a global
        // physics setting, so every Staff repeats the same call.
        Physics.IgnoreLayerCollision(11, 9, true);
        Physics.IgnoreLayerCollision(11, 11, true);

        ReservedByStaffPicker = false;

        // Keeps an Id that was already assigned and otherwise creates one; SetStatistics replaces
        // it when the header carries a saved Id.
        if (Id == Guid.Empty)
        {
            Id = Guid.NewGuid();
        }
    }

    /// <summary>
    /// Countdown before the next wander request. It starts between 0.8 and 2 and is reset to
    /// between 15 and 60 after each request.
    /// </summary>
    float toWander;
    /// <summary>
    /// Result slot written by CheckIfCanDrive and read by MachineMovementCoroutine as soon as that
    /// check finishes.
    /// </summary>
    bool CanDriveToBuilding;
    Vector3 currentDestination;
    /// <summary>
    /// Only non-external workers get the main loop, the wander timer and the off-map teleport
    /// check; every worker gets the once-a-second speed and energy loop.
    /// </summary>
    private void Start()
    {
        if (!ExternalStaff)
        {
            LogisticManager.Instance.Register(this);
            toWander = UnityEngine.Random.Range(.8f, 2f);

            staffCollider = GetComponent<CapsuleCollider>();
            StartCoroutine(Coroutine());

            // Teleport staff home if he is outside the user field and off the road
            var posNoY = new Vector3(transform.position.x, 0, transform.position.z);
            // If the position differs from its closest point inside the player area, the position
            // lies outside that area.
            if (TerrainGrid.Instance.UserField.ClosestPointInsidePlayerArea(posNoY) != posNoY)
            {
                // Builds a box around the master road from its From and To points, offset by 15 on
                // z and 50 on y. Setting max and then min can leave negative extents; for example,
                // with From and To at the same height the y extent comes out as -50. The next line
                // turns this into a positive size of 100.
                Bounds roadBounds = new Bounds
                {
                    max = GameManager.MasterRoad.From + new Vector3(0, -50, -15),
                    min = GameManager.MasterRoad.To + new Vector3(0, 50, 15)
                };
                roadBounds.size = new Vector3(Mathf.Abs(roadBounds.size.x), Mathf.Abs(roadBounds.size.y), Mathf.Abs(roadBounds.size.z));

                // Only positions outside both the player area and this road box start the teleport
                // home.
                if (!roadBounds.Contains(posNoY))
                {
                    StartCoroutine(TeleportToHome());
                }
            }
        }
        else
        {
            LogisticManager.Instance.RegisterExternal(this);
        }
        // This also runs for external workers, so their walking speed and resting energy are
        // updated as well.
        StartCoroutine(RecalculateWalkingSpeed());
    }

    private IEnumerator TeleportToHome()
    {
        // Waits for a Home to be assigned, places the worker on the terrain at the home's
        // position, marks it as inside Home, and ends any movement.
        Debug.Log("Teleport staff to home");
        yield return new WaitUntil(() => Home != null);

        var pos = Home.transform.position;
        pos.y = TerrainGenerator.SampleHeight(pos);
        this.transform.position = pos;
        UpdateMeshPosition();

        CurrentBuilding = Home;
        // MovementFinished also drops any path in progress and sets the mesh to Idle.
        MovementFinished();
        yield return null;
    }

    #region No Mono

    public void NoMBUpdate()
    {
        // This is not a Unity message, so it runs only when a caller invokes it each frame. The
        // order matters: sync the transform to the mesh and charge energy, advance waypoints, then
        // turn toward the target unless a vehicle carries the worker. lastPosition is stored last,
        // so the next DestinationReached measures this frame's step.
        UpdateMeshPosition();
        MovementCheckDestinationReached();
        if (!IsInVehicle) MovementFixedUpdate();
        lastPosition = transform.position;
    }

    #endregion

    /// <summary>
    /// Wandering means holding a WanderingCall; BreakCoroutines unregisters the call and clears it.
    /// </summary>
    public bool IsWandering {  get { return WanderingCall != null; } }

    public WanderingCall WanderingCall { get; set; }

    IEnumerator Coroutine()
    {
        // Main decision loop, started in Start and restarted by BreakCoroutines. After a
        // two-second delay and the scene-initialized flag, it sends a non-busy worker home. Then,
        // once per real second, an idle worker with full energy works its single assignment or
        // counts down to a wander request. A tired worker that is not wandering heads home to
        // rest.
        yield return new WaitForSeconds(2);
        yield return new WaitUntil(() => SavesManager.InitializedScene == true);
        if (!ExternalStaff)
        {
            StartCoroutine(MoveUpCoroutine());
            if (!IsBusy && !IsHome)
            {
                // BackToHome starts BackToHomeCo separately and yields null, so the loop goes on
                // after one frame while the walk continues.
                yield return BackToHome(removeTootlipBefore: true);
            }

            while (true)
            {
                if (!IsBusy)
                {
                    if (HasFullEnergy)
                    {
                        // Only one assignment kind is served, checked in this order. The building
                        // method is called on every pass in which the worker is idle with full
                        // energy.
                        if (AssignedProductionBuilding != null)
                        {
                            AssignedProductionBuilding.Producing(this);
                        }
                        else if (AssignedAnimalsBuilding != null)
                        {
                            AssignedAnimalsBuilding.AnimalCarying(this);
                        }
                        else if (AssignedApiaryBuilding != null)
                        {
                            AssignedApiaryBuilding.Beekeeping(this);
                        }
                        else if (!IsWandering && !DisableWandering)
                        {
                            // Each pass subtracts TimeManager.GameTimeDaysMultiplier. For example,
                            // with 0.1, a starting value of 1.5 drops below zero on about the
                            // sixteenth pass.
                            toWander -= TimeManager.GameTimeDaysMultiplier;
                            if (toWander < 0)
                            {
                                // The request goes through LogisticManager, and the next countdown
                                // starts between 15 and 60 in the same units.
                                LogisticManager.Instance.Register<WanderingCall>(new WanderingCall(this));
                                toWander = UnityEngine.Random.Range(15f, 60f);
                            }
                        }
                        else if (DisableWandering && !IsHome && !IsReturningHome)
                        {
                            // yield return BackToHome waits only one frame. The IsReturningHome
                            // flag set by BackToHomeCo keeps this branch from firing again during
                            // the walk.
                            yield return BackToHome();
                        }
                    }
                    else if (!IsWandering)
                    {
                        if (!IsHome && !IsReturningHome)
                        {
                            yield return BackToHome(removeTootlipBefore: true);
                        }
                    }
                }
                // A realtime wait, so the loop keeps its one-second pace regardless of
                // Time.timeScale.
                yield return new WaitForSecondsRealtime(1);
            }
        }
    }

    private IEnumerator MoveUpCoroutine()
    {
        var time = new WaitForSeconds(10);
        yield return time;
    }

    #endregion

    #region Movement

    public void UpdateMeshPosition()
    {
        // Charges energy for the distance the animated mesh has moved away from the root. For
        // example, a 2-unit step at WalkingSpeed 0.49 costs 2 × 0.51 × 0.0002 = 0.000204, while at
        // WalkingSpeed 1 walking costs nothing. The result is clamped at MIN_ENERGY.
        float movmentSpeed = (StaffMesh.transform.position - transform.position).magnitude * (1 - WalkingSpeed);
        Energy -= movmentSpeed * ENERGY_MULTIP;
        if (Energy < MIN_ENERGY)
            Energy = MIN_ENERGY;
        // The distance must be measured before this line. Afterwards the root sits where the mesh
        // was and the mesh returns to local zero, so the next frame measures only new motion.
        transform.position = StaffMesh.transform.position;
        StaffMesh.transform.localPosition = Vector3.zero;
    }

    public void Dismiss()
    {
        // A busy worker cannot be dismissed. Otherwise the worker leaves its assigned building's
        // staff list and its home's list, is paid for the month so far, and the object is
        // destroyed, with OnDestroy handling unregistration.
        if (IsBusy)
        {
            return;
        }
        if (this.AssignedAnimalsBuilding != null)
        {
            AssignedAnimalsBuilding.AssignedStaff.Remove(this);
        }
        if (this.AssignedApiaryBuilding != null)
        {
            AssignedApiaryBuilding.AssignedStaff.Remove(this);
        }
        if (this.AssignedProductionBuilding != null)
        {
            AssignedProductionBuilding.AssignedStaff.Remove(this);
        }
        if (Home != null)
        {
            Home.Staff.Remove(this);
        }
        // Pro-rata wage on a 31-day basis. For example, a wage of 310 on day 10 pays 310 × 10 / 31
        // = 100.
        GameManager.Wallet.Pay("Wages", Wage * TimeManager.Instance.Date.Day / 31);
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        // Undoes whichever registration Start made, normal or external, then cancels any pending
        // Seeker request and removes the tooltip object.
        if (LogisticManager.Instance != null)
        {
            if (!ExternalStaff)
            {
                LogisticManager.Instance.Unregister(this);
            }
            else
            {
                LogisticManager.Instance.UnregisterExternal(this);
            }
        }
        if (_pathSeeker != null)
        {
            _pathSeeker.CancelCurrentPathRequest();
        }
        if (TooltipAbove != null)
        {
            Destroy(TooltipAbove.gameObject);
        }
    }
    #endregion


    #region Statistics

    public void SetStatistics(StaffHeader header, bool randomizeColors = true)
    {
        // Copies identity, abilities, energy, head and colors from the header and applies head and
        // sex to the mesh. The header is kept as Header, which supplies FullName and Wage. Passing
        // randomizeColors false leaves the mesh colors unchanged.
        Header = header;
        Female = header.Female;
        Name = header.Name;
        Surname = header.Surname;
        Abilities = header.Abilities;
        Energy = header.Energy;
        Head = header.Head;
        Colors = header.Colors;
        this.StaffMesh.SetHead(Head, Female);
        if (randomizeColors)
        {
            this.StaffMesh.SetColors(Colors);
        }
        // A seasonal worker keeps the saved end time if the header has one. Otherwise the end is
        // GameTime plus 90 divided by GameTimeDaysMultiplier; for example, with a multiplier of
        // 0.5, 180 is added.
        if (IsSeason)
        {
            if (header.SeasonsWorkingTo > 0)
            {
                SeasonsWorkingTo = header.SeasonsWorkingTo;
            }
            else
            {
                SeasonsWorkingTo = (float)TimeManager.Instance.GameTime + 90 / TimeManager.GameTimeDaysMultiplier;
            }
        }
        // The header's Id is nullable; a saved value overrides the Id that Awake generated.
        if (header.Id != null)
        {
            Id = header.Id.Value;
        }
        this.gameObject.name = this.FullName;
    }

    public float TrainPrice(Ability ability)
    {
        // Returns -1 as a marker when an unfinished TrainStaffTask already covers this worker and
        // ability. Train treats that marker as free training and closes the task. Otherwise the
        // price comes from Wallet.TrainPrice for the current level.
        var TrainStaffTasks = TaskManager.Instance.CurrentTasks.Where(item => item.IsDone == false && item is TrainStaffTask).Cast<TrainStaffTask>().ToList();
        if (TrainStaffTasks != null && TrainStaffTasks.Any(item => item.Staff == this && item.AbilityToTrain == ability))
        {
            return -1f;
        }
        return Wallet.TrainPrice(Abilities[ability]);
    }

    /// <summary>
    /// Check the cost for training the specified ability
    /// Returns false if there is no enough money in the player's wallet
    /// </summary>
    public bool CanTrain(Ability ability)
    {
        // A level of 1 or more cannot be trained further. A positive price needs at least that
        // much cash, while a zero or negative (task) price always passes.
        if (Abilities[ability] >= 1)
            return false;

        return TrainPrice(ability) > 0 ? GameManager.Wallet.Cash >= TrainPrice(ability) : true;
    }

    /// <summary>
    /// Train the specified ability with the specified value for the staff member
    /// if nothing specified will train by 20%
    /// </summary>
    public void Train(Ability ability, float by = 0.2f)
    {
        // The price is read before the level changes, so it reflects the old level. For example,
        // 0.9 trained by the default 0.2 becomes min(1.1, 1) = 1, which also notifies
        // ContractsManager.
        if (!CanTrain(ability))
            return;
        if (Abilities == null)
            return;
        float trainPrice = TrainPrice(ability);
        Abilities[ability] = Math.Min(Abilities[ability] + by, 1);
        if (Abilities[ability] == 1)
            ContractsManager.Instance.OnTrainAStaff();
        // A negative price marks a pending training task: the training costs nothing and that task
        // is marked done.
        if (trainPrice < 0)
        {
            trainPrice = 0;
            var trainStaffTask = TaskManager.Instance.CurrentTasks.Where(item => item.IsDone == false && item is TrainStaffTask).Cast<TrainStaffTask>().ToList().FirstOrDefault(item => item.Staff == this && item.AbilityToTrain == ability);
            if (trainStaffTask != null)
            {
                trainStaffTask.SetIsDone(true);
            }
        }
        // Pay runs even for free training, with an amount of 0.
        GameManager.Wallet.Pay("WALLET.Pay.StaffTrained", trainPrice, formatP: new string[]
        {
            this.FullName,
            ability.name,
            trainPrice.ToString()
        });
        UnitySingleton<AudioManager>.Instance.Play("ButtonSell");

        // Unlocks a platform achievement once the level is above 0.9.
        if (Abilities[ability] > 0.9f)
            SteamHelper.AchievementSet("achievement7");
    }
    /// <summary>
    /// Check whether the staff member has the specified ability or not
    /// </summary>
    public bool HasAbility(Ability ability)
    {
        // Matches by equality of the Ability key itself; the string overload below matches by
        // name, ignoring case.
        return Abilities.Keys.Contains(ability);
    }

    /// <summary>
    /// Check whether the staff member has the specified ability or not
    /// </summary>
    /// <returns></returns>
    public bool HasAbility(string abilityName)
    {
        if (abilityName == null || Abilities == null)
            return false;
        // Both names are lower-cased before comparing, so "seasons" and "Seasons" match.
        return Abilities.Keys.Any(a => a.Name.ToLower() == abilityName.ToLower());
    }

    /// <summary>
    /// Return staff's level in the specified ability
    /// returns 0 if the staff doesn't have the ability
    /// </summary>
    public float GetAbilityLevel(Ability ability)
    {

        if (!HasAbility(ability))
        {
            // A missing ability reads as level 0, which DrainEnergy relies on for Endurance.
            return 0;
        }
        return Abilities[ability];
    }

    /// <summary>
    /// Return staff's level in the specified ability
    /// returns 0 if the staff doesn't have the ability
    /// </summary>
    public float GetAbilityLevel(string abilityName)
    {
        if (!HasAbility(abilityName))
        {
            return 0;
        }
        // Takes the first key whose name matches, ignoring case. HasAbility has already confirmed
        // that one exists, so the key found is a real entry.
        var ability = Abilities.FirstOrDefault(item => item.Key.Name.ToLower() == abilityName.ToLower()).Key;
        return Abilities[ability];
    }

    /// <summary>
    /// How many of the ability in the list does the staff have?
    /// </summary>
    /// <param name="abilities"></param>
    /// <returns></returns>
    public int CountMatchingAbilities(IEnumerable<Ability> abilities)
    {
        if (abilities == null || Abilities == null)
            return 0;

        if(abilities.Count() == 0 || Abilities.Count == 0)
            return 0;

        // Counts the entries of the argument that are keys of Abilities; a duplicate in the
        // argument is counted once per occurrence.
        return abilities.Where(ability => Abilities.Keys.Contains(ability)).Count();
    }

    #endregion

    #region Building

    /// <summary>
    /// Assign staff member to the specified building
    /// </summary>
    public bool AssignBuilding(Building building)
    {
        // A null building is rejected without changing anything.
        if(building == null)
        {
            return false;
        }
        // A worker holds one assignment at a time, so any existing production, animal or apiary
        // assignment makes this return false.
        if (AssignedProductionBuilding != null
            || AssignedAnimalsBuilding != null
            || AssignedApiaryBuilding != null)
        {
            return false;
        }
        // The building goes into the slot matching its type. A building of none of the three types
        // still returns true but assigns nothing.
        var productionBuilding = building as ProductionBuilding;
        if(productionBuilding != null)
        {
            this.AssignedProductionBuilding = productionBuilding;
        }
        var animalsBuilding = building as AnimalsBuilding;
        if(animalsBuilding != null)
        {
            this.AssignedAnimalsBuilding = animalsBuilding;
        }
        var apiaryBuilding = building as ApiaryBuilding;
        if (apiaryBuilding != null)
        {
            this.AssignedApiaryBuilding = apiaryBuilding;
        }
        return true;
    }

    /// <summary>
    /// Unassign this staff member from the specified building.
    /// Stops the animal feeding coroutine
    /// </summary>
    public bool UnassignBuilding(Building building)
    {
        // If this worker is the production building's transporter, UnassignedProductionBuilding
        // returns false and the whole call fails. Any other match clears the matching slot.
        if(AssignedProductionBuilding == building && !UnassignedProductionBuilding())
        {
            return false;
        }
        if(AssignedAnimalsBuilding == building)
        {
            UnassignedAnimalsBuilding();
        }
        if(AssignedApiaryBuilding == building)
        {
            UnassignedApiaryBuilding();
        }
        // Runs on UnityDispatcher rather than on this worker, so the coroutine survives the
        // StopAllCoroutines that BreakCoroutines calls inside it.
        UnityDispatcher.Instance.StartCoroutine(UnasignedBuildingCo(building));

        return true;
    }

    private IEnumerator UnasignedBuildingCo(Building building)
    {
        // Stops the worker's coroutines and restarts its loops without ending the current move,
        // waits five seconds, then clears busy and movement state and sends the worker home.
        BreakCoroutines(false);

        yield return new WaitForSeconds(5);

        IsBusy = false;

        MovementFinished();
        IsReturningHome = false;

        // BackToHome starts the walk on this worker's own component; its return value is not
        // needed here.
        BackToHome(true);
        yield return null;
    }

    #endregion

    #region Entering and exituing Machines and vehicles

    /// <summary>
    /// Enter specified vehicle
    /// </summary>
    public void EnterMachine(Machine machine)
    {
        if (machine == null)
        {
            return;
        }
        // Takes the first free staff socket. The tool is dropped in every case, even when no
        // socket is free and the worker stays unattached.
        var socket = machine.StaffSockets.FirstOrDefault(s => !s.HasStaffAttached);
        if (socket != null)
        {
            socket.Attach(this);
        }
        RemoveTool();
    }

    /// <summary>
    /// Exits out of the vehicle
    /// </summary>
    public void ExitMachine()
    {
        if (IsInMachine == false)
        {
            return;
        }
        // Finds the socket holding this worker and detaches it; nothing happens when no socket
        // holds it.
        var socket = CurrentMachine.StaffSockets.FirstOrDefault(s => s.AttachedStaff == this);
        if (socket != null)
        {
            socket.Detach();
        }
    }

    /// <summary>
    /// Enter and drive the vehicle
    /// </summary>
    public void EnterVehicle(Assets.Scripts.Machines.Vehicle vehicle)
    {
        // EnterMachine handles the null check and the socket. The vehicle is then made movable and
        // its engine started, even if no free socket was found.
        EnterMachine(vehicle);
        if (vehicle != null)
        {
            vehicle.MakeMovable(true);
            vehicle.EngineStart();
        }
    }

    /// <summary>
    /// Exits out of the vehicle and cease controlling it
    /// </summary>
    public void ExitVehicle()
    {
        if (IsInVehicle == false)
        {
            return;
        }
        // Same lookup as ExitMachine, but through CurrentVehicle's sockets.
        var socket = CurrentVehicle.StaffSockets.FirstOrDefault(s => s.AttachedStaff == this);
        if (socket != null)
        {
            socket.Detach();
        }
    }

    #endregion


    #region Tools

    public void SetTool(Tool toolPrefab, bool cleaStoredResources = true)
    {
        // A tool with the same tag as the current one is kept as is. Otherwise the old tool object
        // is destroyed and a new one is built from the prefab through Tool.Create; a null prefab
        // only removes the tool.
        if (this.CurrentTool != null && toolPrefab != null && this.CurrentTool.Tag == toolPrefab.Tag)
        {
            return;
        }
        this.StaffMesh.ResetToolMasks();
        if (CurrentTool != null)
        {
            // When clearing is on, stored resources are reset to the capacity of the incoming
            // transport tool, or to 0 for any other tool.
            if (cleaStoredResources)
            {
                if (toolPrefab is TransportTool transportTool)
                {
                    this.StoredResources.Clear(transportTool.Capacity);
                }
                else
                {
                    this.StoredResources.Clear(0);
                }
            }
            // DestroyImmediate removes the old tool in this frame, before the new tool is created.
            DestroyImmediate(CurrentTool.gameObject);
            this.CurrentTool = null;
            this.StaffMesh.HasKisten = false;
        }
        this.CurrentTool = Tool.Create(this, toolPrefab);
        if (this.CurrentTool != null)
        {
            // Handles the case with no previous tool, where the clear above did not run.
            if (this.CurrentTool is TransportTool transportTool && cleaStoredResources)
            {
                this.StoredResources.Clear(transportTool.Capacity);
            }
            if (this.CurrentTool.KistenWidth > 0)
            {
                this.StaffMesh.HasKisten = true;
                // Scales a crate-carrying tool to the hands. For example, HandsWidth 0.4 with
                // KistenWidth 0.8 gives a scale of 0.5 on every axis.
                this.CurrentTool.transform.localScale = Vector3.one * (this.StaffMesh.HandsWidth / CurrentTool.KistenWidth);
            }
        }
    }

    public bool HasTool => this.CurrentTool != null;

    public void RemoveTool()
    {
        SetTool(null);
    }

    #endregion

    #region Methods

    public bool IsOnField(Field field, float approximation = .01f)
    {
        // Delegates to IsOnBounds with the field's bounds.
        return IsOnBounds(field.GetBounds(), approximation);
    }

    public bool IsOnBounds(Bounds bounds, float approximation = .01f)
    {
        // Only the XZ distance to the closest point of the bounds is compared, so height is
        // ignored and any point inside gives 0.
        var closest = bounds.ClosestPoint(this.transform.position);
        return closest.XZDistance(this.transform.position) <= approximation;
    }

    public void RelocateStaffVoid()
    {
        // Fire-and-forget: RelocateStaff runs on this component, and no caller can wait for it.
        StartCoroutine(RelocateStaff());
    }

    public bool IsWaitingForOtherStaff { get; private set; }

    #endregion

    #region Coroutines

    /// <summary>
    /// Current vehicle drives staff to linked parking but if machine has linked machiens and staff is in the same parking then they will be detached in order to be driven back
    /// </summary>
    public IEnumerator DriveCurrentMachineToParkingCoroutine(List<Machine> sameGarageMachinesToDetach)
    {
        // Like every wrapper below, it returns the helper's enumerator without starting it. The
        // work runs only when the caller yields it inside a coroutine or passes it to
        // StartCoroutine.
        return _coroutines.DriveCurrentMachineToParkingCoroutine(this, sameGarageMachinesToDetach);
    }

    /// <summary>
    /// Current vehicle drives staff to the exit door to be taken out to the field
    /// </summary>
    public IEnumerator DriveOutOfCurrentBuildingCoroutine(List<Machine> machinesToCollectFromTheSameBuilding)
    {
        return _coroutines.DriveOutOfCurrentBuildingCoroutine(this, machinesToCollectFromTheSameBuilding);
    }

    /// <summary>
    /// Current vehicle drives staff to the entrance door of specified building
    /// </summary>
    public IEnumerator DriveToBuildingCoroutine(Building building, bool checkIfStuck = false)
    {
        return _coroutines.DriveToBuildingCoroutine(this, building);
    }

    /// <summary>
    /// Current vehicle drives staff through entrane door of current building and drives to field
    /// </summary>
    public IEnumerator DriveToFieldCoroutine(Field field, Vector3? destinationOnField = null, Vector3? positionAfter = null)
    {
        return _coroutines.DriveToFieldCoroutine(this, field, destinationOnField, positionAfter);
    }

    /// <summary>
    /// Current vehicle drives staff through entrance door of current field and drives to building
    /// </summary>
    public IEnumerator DriveOutOfFieldCoroutine(Field field, Vector3 positionOnField, Vector3 driveDirection)
    {
        return _coroutines.DriveOutOfFieldCoroutine(this, field, positionOnField, driveDirection);
    }

    /// <summary>
    /// Current vehicle drives staff to the position paarm then getout of the vehicle and collects the reserved resource
    /// </summary>
    public IEnumerator DriveCollectReservedResource(ReservedResource reservedResource)
    {
        return _coroutines.DriveCollectReservedResource(this, reservedResource);
    }

    public IEnumerator GoCollectReservedResource(ReservedResource reservedResource)
    {
        return _coroutines.GoCollectReservedResource(this, reservedResource);
    }

    public IEnumerator DriveThroughEntranceCoroutine(Entrance entrance, bool goInside, bool closeGateAfter)
    {
        return _coroutines.DriveThroughEntranceCoroutine(this, entrance, goInside, closeGateAfter);
    }

    /// <summary>
    /// Staff drives vehicle and attaches machine then staff goes out of the vehicle and moves to the machine
    /// </summary>
    public IEnumerator TakeMachineOutCoroutine(Assets.Scripts.Machines.Vehicle vehicle, List<Machine> sameGarageMachinesToAttach)
    {
        return _coroutines.TakeMachineOutCoroutine(this, vehicle, sameGarageMachinesToAttach);
    }

    /// <summary>
    ///  Staff drives a vehicle and drives back all the specified machines
    /// </summary>
    public IEnumerator DriveMachinesBackToParkings(List<Machine> machinesToDriveBack)
    {
        return _coroutines.DriveMachinesBackToParkings(this, machinesToDriveBack);
    }

    /// <summary>
    ///  Staff drives a vehicle and drives back all the specified machines
    /// </summary>
    public IEnumerator DriveMachinesBackToParkings(params Machine[] machinesToDriveBack)
    {
        // The params overload copies the array into a list and forwards it to the same helper
        // method.
        return _coroutines.DriveMachinesBackToParkings(this, machinesToDriveBack.ToList());
    }

    /// <summary>
    /// Staff drives to the field and attaches all the marked machine if possible
    /// </summary>
    public IEnumerator GoCollectMachinesCoroutine(List<Machine> machinesToCollect)
    {
        return _coroutines.GoCollectMachinesCoroutine(this, machinesToCollect);
    }

    public IEnumerator GoCollectMachinesCoroutine(params Machine[] machinesToCollect)
    {
        return _coroutines.GoCollectMachinesCoroutine(this, machinesToCollect.ToList());
    }
    /// <summary>
    /// Entering the specified buiding on foot
    /// </summary>
    public IEnumerator EnterBuildingCoroutine(Building building, bool hideAfterEnter = true, Entrance entrance = null, bool entranceEnable = true)
    {
        return _coroutines.EnterBuildingCoroutine(this, building, hideAfterEnter, entrance, entranceEnable);
    }

    /// <summary>
    /// Staff exits out of the building and is showed on the navmesh
    /// </summary>
    public IEnumerator ExitCurrentBuildingCoroutine(Transform targetPos = null, bool excludeFalseExit = false)
    {
        // This height fix runs at call time, before the returned enumerator is stepped. A worker
        // more than 1 unit below the terrain is raised to terrain height minus 1; for example,
        // with terrain at 5 and the worker at 3, the worker moves to 4.
        var height = TerrainGenerator.SampleHeight(transform.position) - 1;
        if (transform.position.y < height)
        {
            transform.position = new Vector3(transform.position.x, height, transform.position.z);
            UpdateMeshPosition();
        }
        return _coroutines.ExitCurrentBuildingCoroutine(this, targetPos, excludeFalseExit);
    }

    /// <summary>
    /// Staff walks on the navmesh to the specified building
    /// </summary>
    public IEnumerator GoToBuildingCoroutine(Building building)
    {
        return _coroutines.GoToBuildingCoroutine(this, building);
    }

    public IEnumerator GoThroughDoorStaff(Building building)
    {
        return _coroutines.EnterDoorBuildingCoroutine(this, building);
    }

    /// <summary>
    /// Staff walks on the navmesh to the specified building
    /// </summary>
    public IEnumerator GoToBoundsCoroutine(Bounds bounds, bool inside = false, int toleranceNumber = 0)
    {
        return _coroutines.GoToBoundsCoroutine(this, bounds, inside, toleranceNumber);
    }

    public IEnumerator ExitFromBoundsCoroutine(Bounds bounds, Vector3 destination)
    {
        return _coroutines.ExitFromBoundsCoroutine(this, bounds, destination);
    }

    /// <summary>
    ///  Staff walks on the navmesh to the specified position
    /// </summary>
    public IEnumerator GoToPositionCoroutine(Vector3 pos)
    {
        return _coroutines.GoPositionCoroutine(this, pos);
    }

    public IEnumerator GoThroughEntranceCoroutine(Entrance entrance, bool goInside)
    {
        return _coroutines.GoThroughEntranceCoroutine(this, entrance, goInside);
    }

    public IEnumerator GoToFieldForHarvest(Staff staff, Field field, Machine machine)
    {
        return _coroutines.GoToFieldForHarvest(staff, field, machine);
    }

    /// <summary>
    /// Breaks all staff's coroutines and gets him back to doing his default tasks
    /// </summary>
    /// <param name="breakMovement"></param>
    public void BreakCoroutines(bool breakMovement = true)
    {
        // Hard reset. It stops every coroutine on the helper and on this component, drops the
        // wander call, optionally ends the current move on the spot, then restarts the speed loop
        // and the main loop. The restarted main loop again waits two seconds and may send the
        // worker home.
        this.IsReturningHome = false;
        // StopAllCoroutines affects only coroutines started on that component, so both components
        // are stopped.
        _coroutines.StopAllCoroutines();
        this.StopAllCoroutines();
        if (WanderingCall != null)
        {
            LogisticManager.Instance.Unregister(WanderingCall);
            WanderingCall = null;
        }
        if (breakMovement)
        {
            this.MovementFinished();
            this.IsReturningHome = false;
        }
        StartCoroutine(RecalculateWalkingSpeed());
        StartCoroutine(this.Coroutine());
    }

    public IEnumerator GetTool(string name)
    {
        // Resolves the prefab by tag and runs the other overload inline.
        yield return GetTool(GameManager.GetToolByTag(name));
    }

    public IEnumerator GetTool(Assets.Scripts.Tool tool)
    {
        // Asking for no tool while holding none returns at once.
        if (!HasTool && tool == null)
        {
            yield break;
        }
        // The worker walks home before changing tools, unless it already holds a tool with the
        // same tag.
        if (tool == null || CurrentTool == null || HasTool && CurrentTool.Tag != tool.Tag)
        {
            yield return BackToHomeCo();
        }
        SetTool(tool);
    }

    public IEnumerator ClearTool()
    {
        // The worker walks home only if it holds a tool; SetTool(null) then removes it.
        if (HasTool)
        {
            yield return BackToHomeCo();
        }
        SetTool(null);
    }

    #endregion

    #region Helpers for pathing

    /// <summary>
    /// Removes this staff member from the first call that lists him
    /// </summary>
    public void ReleaseFromCall()
    {
        for (int i = 0; i < LogisticManager.Instance.Calls.Count; i++)
        {
            var call = LogisticManager.Instance.Calls[i];
            // Null calls and calls without a StaffList are skipped.
            if (call != null && call.StaffList != null && call.StaffList.Contains(this))
            {
                call.StaffList.Remove(this);
                return;
            }
        }
    }

    /// <summary>
    /// Walks the staff back home and enters the home building
    /// </summary>
    public System.Collections.IEnumerator BackToHomeCo(bool removeTootlipBefore = false, bool removeTool = false, bool allowHide = true)
    {
        if (ExternalStaff)
            Destroy(gameObject);
        // While this flag is set, the main loop does not queue another trip home.
        IsReturningHome = true;
        // With removeTootlipBefore, the worker also leaves its logistic call and stops being busy,
        // so the trip counts as idle time.
        if (removeTootlipBefore)
        {
            ReleaseFromCall();
            IsBusy = false;
        }
        // A worker already at home has nothing to walk; the flag is cleared at the end.
        if (!IsHome)
        {
            if (removeTootlipBefore)
            {
                this.TooltipAbove.RemoveProgress();
                this.TooltipAbove.RemoveAll();
            }

            // Leaves the current building first; ExitCurrentBuildingCoroutine also applies its
            // below-terrain height fix.
            yield return ExitCurrentBuildingCoroutine();

            if (Home == null && removeTootlipBefore)
            {
                // added possibility stuff is released when home-building was destroyed
                if (OwnersBuilding.ReleaseStaff(this, true))
                {
                    yield break;
                }
            }

            yield return GoToBuildingCoroutine(Home);

            // Without removeTootlipBefore, the tooltip stays up during the walk and is cleared
            // only on arrival.
            if (!removeTootlipBefore)
            {
                this.TooltipAbove.RemoveProgress();
                this.TooltipAbove.RemoveAll();
            }

            // Checked again after the walk, because the home can disappear while the worker is on
            // the way.
            if (Home == null && removeTootlipBefore)
            {
                // added possibility stuff is released when home-building was destroyed
                if (OwnersBuilding.ReleaseStaff(this, true))
                {
                    yield break;
                }
            }

            // Entered without hiding; whether to hide is decided below by allowHide, after the
            // tool is put away.
            yield return EnterBuildingCoroutine(Home, false);

            if (removeTootlipBefore || removeTool)
            {
                RemoveTool();
                // A one-second pause after putting the tool away, before the worker is hidden.
                yield return new WaitForSeconds(1);
            }
            if (allowHide)
            {
                this.SetVisible(false);
            }
            // Re-syncs the root and the mesh after entering the building.
            UpdateMeshPosition();
            IsReturningHome = false;

        }
        IsReturningHome = false;

    }

    public IEnumerator RelocateStaff()
    {
        // Walks out, to Home, and in, stopping at either null check if Home is lost. Unlike
        // BackToHomeCo it leaves tooltips, tools, calls and IsReturningHome untouched.
        yield return ExitCurrentBuildingCoroutine();

        if (Home == null)
        {
            yield break;
        }

        yield return GoToBuildingCoroutine(Home);

        if (Home == null)
        {
            yield break;
        }

        yield return EnterBuildingCoroutine(Home);
    }

    public IEnumerator Rest()
    {
        // A worker without a home gets full energy at once.
        if (Home == null)
        {
            Energy = MAX_ENERGY;
            yield break;
        }
        // After reaching home, the worker waits until RecalculateWalkingSpeed has refilled its
        // energy, which happens only while IsResting holds.
        yield return BackToHomeCo();

        yield return new WaitWhile(() => !HasFullEnergy);
    }

    /// <summary>
    /// Non blocking methode for back to home coroutine. Use this for events
    /// </summary>
    public IEnumerator BackToHome(bool removeTootlipBefore = false, bool removeTool = false)
    {
        // Returning null makes a caller's yield return wait only one frame. The walk belongs to
        // this component, so BreakCoroutines stops it.
        StartCoroutine(this.BackToHomeCo(removeTootlipBefore, removeTool));
        return null;
    }

    /// <summary>
    /// Specified destination has to be reachable by path (no blocking force)
    /// specified destinationReachedApproximation will override default for path movement, use positive number only
    /// </summary>
    public void MachineMovement(Vector3 destination, bool pathMovement, int mask, float approximation)
    {
        // Fire-and-forget wrapper; the vehicle move runs on this component.
        StartCoroutine(MachineMovementCoroutine(destination, pathMovement, mask, approximation));
    }

    public IEnumerator MachineMovementCoroutine(Vector3 destination, bool pathMovement = false, int mask = GraphMaskExt.Vehicles, float approximation = 1f, bool checkIfStuck = false)
    {
        // Moves the current vehicle, and the worker copies the vehicle's position each physics
        // step until the vehicle reports PathFinished. An external vehicle on a path move is
        // teleported and the move ends if the target is not walkable. For other vehicles, a
        // straight move to the nearest walkable node on graph 0 is inserted before or after the
        // path move when the start or end is off that graph.
        if (CurrentVehicle == null)
            yield break;

        // Checking machine
        if (CurrentVehicle.ExternalMachine && pathMovement)
        {
            CanDriveToBuilding = true;

            // CheckIfCanDrive writes its answer to CanDriveToBuilding instead of returning it.
            yield return CheckIfCanDrive(destination, mask);

            if (!CanDriveToBuilding)
            {
                Debug.Log("Cannot drive to postion, teleport vehicle!");
                yield break;
            }
        }

        if (CurrentVehicle == null) yield break;
        // The vehicle stands off the walkable graph, so it first drives straight to the nearest
        // walkable node and starts the path from there.
        if (!CheckIfCanReachePathPosition(CurrentVehicle.transform.position, mask, false) && pathMovement &&
            !CurrentVehicle.ExternalMachine)
        {
            var graph = AstarPath.active.graphs[0];
            var constrain = new NNConstraint()
            {
                walkable = true,
                constrainWalkability = true,
                constrainDistance = false,
                graphMask = mask
            };

            var endNode = graph.GetNearestForce(CurrentVehicle.transform.position, constrain).node;
            Vector3 newPostion = (Vector3)endNode.position;
            yield return MachineMovementCoroutine(newPostion, false, mask, approximation, checkIfStuck);
        }

        if (CurrentVehicle == null)
            yield break;
        bool destinationReached = false;
        if (pathMovement)
        {
            CurrentVehicle.AddNewPathDestination(destination, mask, approximation);
        }
        else
        {
            CurrentVehicle.AddNewDestination(destination, approximation);
        }
        // Start time for the timeout on a stuck vehicle below.
        float startMovementTime = Time.time;
        while (!destinationReached)
        {
            yield return new WaitForFixedUpdate();
            if (this == null || CurrentVehicle == null)
                yield break;
            // The worker rides along by copying the vehicle's position every physics step.
            transform.position = CurrentVehicle.transform.position;
            if (CurrentVehicle.PathFinished)
            {
                destinationReached = true;
            }
            // With checkIfStuck, a vehicle showing the exclamation tooltip counts as arrived once
            // more than TimeManager.WaitTimeDay has passed since the move began. The tooltip is
            // removed on every check in which it is present.
            if (checkIfStuck)
            {
                if (CurrentVehicle.TooltipAbove.HasTooltipAbove("exclamation"))
                {
                    if (Mathf.Abs(startMovementTime - Time.time) > TimeManager.WaitTimeDay)
                    {
                        CurrentVehicle.PathFinished = true;
                        destinationReached = true;
                    }
                    CurrentVehicle.TooltipAbove.Remove("exclamation");
                }
            }
        }

        if (CurrentVehicle == null)
            yield break;
        // After the path move, a destination off the walkable graph is completed with a straight
        // move to its nearest walkable node.
        if (!CheckIfCanReachePathPosition(destination, mask, false) && pathMovement && !CurrentVehicle.ExternalMachine)
        {
            var graph = AstarPath.active.graphs[0];
            var constrain = new NNConstraint()
            {
                walkable = true,
                constrainWalkability = true,
                constrainDistance = false,
                graphMask = mask
            };

            var endNode = graph.GetNearestForce(destination, constrain).node;
            Vector3 newPostion = (Vector3)endNode.position;
            yield return MachineMovementCoroutine(newPostion, false, mask, approximation, checkIfStuck);
        }
    }

    public bool CheckIfCanReachePathPosition(Vector3 position, int mask, bool force)
    {
        // Looks on graph 0 under the mask, using GetNearestForce when force is true and GetNearest
        // otherwise; the answer is whether the node found is walkable.
        var graph = AstarPath.active.graphs[0];

        var constrain = new NNConstraint()
        {
            walkable = true,
            constrainWalkability = true,
            constrainDistance = false,
            graphMask = mask
        };
        if (force)
        {
            var endNode = graph.GetNearestForce(position, constrain).node;
            return endNode.Walkable;
        }
        else
        {
            var endNode = graph.GetNearest(position, constrain).node;
            return endNode.Walkable;
        }
    }

    public IEnumerator CheckIfCanDrive(Vector3 position, int mask)
    {
        // If the node found for the target is not walkable, the vehicle is teleported there.
        // Success goes out through CanDriveToBuilding, and the method then waits one physics step
        // before returning.
        bool teleport = true;
        var graph = AstarPath.active.graphs[0];
        var constrain = new NNConstraint()
        {
            walkable = true,
            constrainWalkability = true,
            constrainDistance = false,
            graphMask = mask
        };
        var positionToDrive = position;
        var endNode = graph.GetNearestForce(positionToDrive, constrain).node;
        if (endNode.Walkable)
        {
            teleport = false;
        }
        if (teleport)
        {
            CurrentVehicle.Teleport(positionToDrive);
        }
        CanDriveToBuilding = !teleport;
        yield return new WaitForFixedUpdate();
    }

    /// <summary>
    /// Set when a path search fails again after its retry. PathMovementCoroutine then blocks until
    /// RecalulateCurrentPath clears the flag.
    /// </summary>
    public bool IsWaitingForPath { get; set; }

    // <summary>
    // Specified destination has to be reachable by path (no blocking force)
    // specified destinationReachedApproximation will override default for path movement, use positive number only
    // </summary>
    public IEnumerator PathMovementCoroutine(Vector3 destination, int mask, float destinationReachedApproximation = 0)
    {
        // Requests a Seeker path, hands it to the per-frame mover and waits until the move ends.
        // On the first failure it retries once with start and end clamped to walkable nodes of
        // graph 1. After that retry, an error ends quietly; an empty path either cancels a
        // delivering-machine call tied to the vehicle or shows a NoPath message and waits. Nothing
        // is requested until TerrainGrid reports the A* scan done.
        yield return new WaitUntil(() => TerrainGrid.Instance.AstarScaned);
        _pathSeeker.CancelCurrentPathRequest();
        currentDestination = destination;
        bool firstTry = true;
        bool changeNodes = false;
        while (true)
        {

            Vector3 start = transform.position;
            // Runs only on the retry. A start or end that is not on a walkable node is replaced by
            // the closest point on a node meeting the constraint, or, if no node is found that
            // way, by the clamped point of the forced nearest node.
            if (changeNodes)
            {
                changeNodes = false;

                var roadGraph = AstarPath.active.graphs[1];

                var constrain = new NNConstraint()
                {
                    walkable = true,
                    constrainWalkability = true,
                    constrainDistance = false,
                    graphMask = mask
                };

                var startNode = roadGraph.GetNearest(start).node;
                if (!startNode.Walkable)
                {
                    var startNodeRule = roadGraph.GetNearest(start, constrain);
                    if (startNodeRule.constrainedNode == null)
                    {
                        startNodeRule = roadGraph.GetNearestForce(start, constrain);
                        if (startNodeRule.node != null)
                        {
                            start = startNodeRule.clampedPosition;
                        }
                    }
                    else
                    {
                        start = startNodeRule.constClampedPosition;
                    }
                }

                var endNode = roadGraph.GetNearest(destination).node;
                if (!endNode.Walkable)
                {

                    var endNodeRule = roadGraph.GetNearest(destination, constrain);
                    if (endNodeRule.constrainedNode == null)
                    {
                        endNodeRule = roadGraph.GetNearestForce(destination, constrain);
                        if (endNodeRule.node != null)
                        {
                            destination = endNodeRule.clampedPosition;
                        }
                    }
                    else
                    {
                        destination = endNodeRule.constClampedPosition;
                    }
                }
            }

            _path = _pathSeeker.StartPath(start, destination, null, mask);

            // Waits until the Seeker has returned or failed this request.
            yield return StartCoroutine(_path.WaitForPath());

            if (_path == null || _path.CompleteState == PathCompleteState.Error)
            {
                if (firstTry)
                {
                    changeNodes = true;
                    firstTry = false;
                    continue;
                }
                yield break;
            }



            if (_path == null || _path.vectorPath == null || _path.vectorPath.Count == 0)
            {
                if (firstTry)
                {
                    changeNodes = true;
                    firstTry = false;
                    continue;
                }

                if (IsInVehicle)
                {
                    // For a worker in a vehicle, a DeliveringMachineCall for this vehicle, or for
                    // a machine attached to one of its sockets, is cancelled, and the movement
                    // ends.
                    foreach (var call in LogisticManager.Instance.Calls.Where(item => item is DeliveringMachineCall).Cast<DeliveringMachineCall>())
                    {
                        if (call.Vehicle == CurrentVehicle)
                        {
                            call.CancelImmediate();
                            yield break;
                        }

                        foreach (var socket in CurrentVehicle.Sockets)
                        {
                            if (socket.HasMachineAttached == true && socket.AttachedMachine == call.Machine)
                            {
                                call.CancelImmediate();
                                yield break;
                            }
                        }
                    }
                }

                IsWaitingForPath = true;
                MessagesManager.Instance.AddMessage(true, "NoPath", this, gameObject, true);
                TooltipAbove.Add("exclamation", false, gameObject, false, "NoPath");
                // Blocks until RecalulateCurrentPath clears the flag. The loop then searches again
                // from the current position, this time without clamping.
                yield return new WaitWhile(() => IsWaitingForPath == true);
                TooltipAbove.Remove("exclamation");
            }
            else
            {
                break;
            }
        }
        // Hand-off to the frame step: setting _pathMovementCoroutine makes
        // MovementCheckDestinationReached and MovementFixedUpdate follow _path from waypoint 0.
        _pathMovementMask = mask;
        _pathMovementCoroutine = true;
        // For example, passing 0 uses the 1-unit default, while passing 2 lets each waypoint count
        // as reached within 2 units.
        if (destinationReachedApproximation <= 0)
        {
            _movementDestinationReachedApproximation = DESTINATION_REACH_MAX_DISTANCE_FOR_PATH_MOVEMENT;
        }
        else
        {
            _movementDestinationReachedApproximation = destinationReachedApproximation;
        }
        _pathWaypointIndex = 0;

        yield return null; // wait for position updates

        if (_path == null)
            yield break;

        // Ends when the frame step passes the last waypoint or when MovementFinished is called
        // from elsewhere.
        yield return new WaitWhile(() => _pathMovementCoroutine == true);
    }

    public IEnumerator PathMovementCoroutine(List<Vector3> destinations, int mask, float destinationReachedApproximation = 0)
    {
        // Searches for a path starting with the first destination and follows the first non-empty
        // path found. Unlike the single-target version, a search error ends the coroutine at once
        // without a retry, and an empty result after the clamped retry waits one second and
        // searches again.
        yield return new WaitUntil(() => TerrainGrid.Instance.AstarScaned);

        for (int i = 0; i < destinations.Count; i++)
        {
            var destination = destinations[i];

            _pathSeeker.CancelCurrentPathRequest();
            currentDestination = destination;
            bool firstTry = true;
            bool changeNodes = false;
            while (true)
            {
                var start = transform.position;
                if (changeNodes)
                {
                    changeNodes = false;
                    var roadGraph = AstarPath.active.graphs[1];

                    var constrain = new NNConstraint()
                    {
                        walkable = true,
                        constrainWalkability = true,
                        constrainDistance = false,
                        graphMask = mask
                    };

                    var startNode = roadGraph.GetNearest(start).node;
                    if (!startNode.Walkable)
                    {
                        var startNodeRule = roadGraph.GetNearest(start, constrain);
                        if (startNodeRule.constrainedNode == null)
                        {
                            startNodeRule = roadGraph.GetNearestForce(start, constrain);
                            if (startNodeRule.node != null)
                            {
                                start = startNodeRule.clampedPosition;
                            }
                        }
                        else
                        {
                            start = startNodeRule.constClampedPosition;
                        }
                    }

                    var endNode = roadGraph.GetNearest(destination).node;
                    if (!endNode.Walkable)
                    {

                        var endNodeRule = roadGraph.GetNearest(destination, constrain);
                        if (endNodeRule.constrainedNode == null)
                        {
                            endNodeRule = roadGraph.GetNearestForce(destination, constrain);
                            if (endNodeRule.node != null)
                            {
                                destination = endNodeRule.clampedPosition;
                            }
                        }
                        else
                        {
                            destination = endNodeRule.constClampedPosition;
                        }
                    }
                }
                _path = _pathSeeker.StartPath(start, destination, null, mask);

                yield return StartCoroutine(_path.WaitForPath());
                if (_path == null || _path.CompleteState == PathCompleteState.Error)
                {
                    yield break;
                }

                if (_path == null || _path.vectorPath.Count == 0)
                {
                    if (firstTry)
                    {
                        changeNodes = true;
                        firstTry = false;
                        continue;
                    }

                    if (IsInVehicle)
                    {
                        foreach (var call in LogisticManager.Instance.Calls.Where(item => item is DeliveringMachineCall).Cast<DeliveringMachineCall>())
                        {
                            if (call.Vehicle == CurrentVehicle)
                            {
                                call.CancelImmediate();
                                yield break;
                            }

                            foreach (var socket in CurrentVehicle.Sockets)
                            {
                                if (socket.HasMachineAttached == true && socket.AttachedMachine == call.Machine)
                                {
                                    call.CancelImmediate();
                                    yield break;
                                }
                            }
                        }
                    }

                    // Later empty results retry every second for the same destination, without
                    // clamping.
                    yield return new WaitForSeconds(1);
                }
                else
                {
                    break;
                }
            }
            if (_path != null && _path.vectorPath.Count > 0)
                break;
        }
        _pathMovementMask = mask;
        _pathMovementCoroutine = true;
        if (destinationReachedApproximation <= 0)
        {
            _movementDestinationReachedApproximation = DESTINATION_REACH_MAX_DISTANCE_FOR_PATH_MOVEMENT;
        }
        else
        {
            _movementDestinationReachedApproximation = destinationReachedApproximation;
        }
        _pathWaypointIndex = 0;
        yield return null; // wait for position updates

        if (_path == null)
            yield break;

        if (_path == null || _path.vectorPath.Count == 0)
        {
            Teleport();
        }
        yield return new WaitWhile(() => _pathMovementCoroutine == true);
    }


    public IEnumerator RecalculateWalkingSpeed()
    {
        // Once-per-second loop for walking speed, the busy progress bar and resting recovery. Off
        // a path the speed is 0.49. On a path it falls with the penalty of the nearest graph-1
        // node: a penalty equal to initialPenalty gives 1 - 1 × 0.5 = 0.5, and twice that gives 0.
        // UpdateMeshPosition charges energy in proportion to 1 - WalkingSpeed.
        var delay = new WaitForSeconds(1);
        while (true)
        {
            if (!_pathMovementCoroutine)
            {
                WalkingSpeed = .49f;
            }
            else
            {
                GraphNode currentNodeInfo = null;
                currentNodeInfo = AstarPath.active.graphs[1].GetNearest(StaffMesh.transform.position).node;
                if (currentNodeInfo != null)
                {
                    WalkingSpeed = 1 - ((float)currentNodeInfo.Penalty / (float)AstarPath.active.graphs[1].initialPenalty) * .5f;
                }
                else
                {
                    WalkingSpeed = .49f;
                }

                IsWaitingForOtherStaff = false;
                if (IsWaitingForOtherStaff)
                {
                    WalkingSpeed = 0.0f;
                }
            }

            // Reads the backing field, so this loop never creates a tooltip; the bar shows Energy
            // while the worker is busy.
            if (_tooltipAbove != null && IsBusy && _tooltipAbove.IsVisible)
                _tooltipAbove.UpdateProgress(Energy);
            if (IsResting)
            {
                // For example, with a GameTimeDaysMultiplier of 0.01 and a recovery factor of 5,
                // each second at home adds 0.05, so an empty worker is full after 20 seconds. The
                // result is clamped at MAX_ENERGY.
                Energy += TimeManager.GameTimeDaysMultiplier * (IsSeason ? TrainingFactor.SeasonalStaffRecoveryFactor : TrainingFactor.PermanentStaffRecoveryFactor);
                if (Energy > MAX_ENERGY)
                {
                    Energy = MAX_ENERGY;
                }
            }
            yield return delay;
        }
    }

    public void RecalulateCurrentPath()
    {
        // When a path search is parked on IsWaitingForPath, clearing the flag lets that search run
        // again.
        if (IsWaitingForPath)
        {
            IsWaitingForPath = false;
            return;
        }
        StartCoroutine(RecalulateCurrentPathCoroutine());
    }

    private IEnumerator RecalulateCurrentPathCoroutine()
    {
        yield break;
    }

    /// <summary>
    /// Simple raycast movement. Specified destination has to be reachable
    /// </summary>
    public void SimpleMovement(Vector3 destination)
    {
        // Fire-and-forget wrapper; the straight-line move runs on this component.
        StartCoroutine(SimpleMovementCoroutine(destination));
    }

    /// <summary>
    /// Simple raycast movement. Specified destination has to be reachable
    /// specified destinationReachedApproximation will override default for simple movement, use positive number only
    /// </summary>
    public IEnumerator SimpleMovementCoroutine(Vector3 destination, float destinationReachedApproximation = -1)
    {
        // SetNewDestination also records the mesh position as prevDestination and switches to the
        // walking state when not in a vehicle.
        SetNewDestination(destination);
        if (destinationReachedApproximation <= 0)
        {
            _movementDestinationReachedApproximation = DESTINATION_REACH_MAX_DISTANCE;
        }
        else
        {
            _movementDestinationReachedApproximation = destinationReachedApproximation;
        }
        // Arms the frame step; the coroutine then waits until MovementFinished clears the flag.
        _simpleMovementCoroutine = true;
        SetState(StaffMeshState.Walking);

        yield return new WaitWhile(() => _simpleMovementCoroutine == true);
    }

    private void MovementFixedUpdate()
    {
        // Only turns the worker to face the current waypoint, or the straight-line target; the
        // position is not changed here.
        if (_pathMovementCoroutine || _simpleMovementCoroutine)
        {
            Vector3 direction;

            if (_pathMovementCoroutine && _path.vectorPath.Count > _pathWaypointIndex)
            {
                direction = _path.vectorPath[_pathWaypointIndex] - transform.position;
            }
            else
            {
                direction = _simpleMovementDestination.Value - transform.position;
            }
            // Dropping y keeps the worker upright when the target is higher or lower.
            direction.y = 0;
            transform.forward = direction.normalized;
        }
    }

    public void Teleport()
    {
        // Moves nothing itself. It ends the active movement, and MovementFinished places the
        // worker on the final target if it is farther away than the reach distance.
        if (_pathMovementCoroutine || _simpleMovementCoroutine)
        {
            MovementFinished();
        }
    }

    private void MovementCheckDestinationReached()
    {
        // In path mode, every waypoint already within reach is skipped in the same frame. For
        // example, with five waypoints and the worker within reach of waypoints 0 and 1, the index
        // ends at 2 this frame. The current waypoint is copied into _simpleMovementDestination
        // each frame without touching prevDestination.
        if (_pathMovementCoroutine)
        {
            while (_path.vectorPath.Count > _pathWaypointIndex && DestinationReached())
            {

                _pathWaypointIndex++;
                if (_pathWaypointIndex == _path.vectorPath.Count)
                {
                    // The flag is cleared first, so MovementFinished takes its straight-line
                    // branch and uses the last waypoint, which is still in
                    // _simpleMovementDestination.
                    _pathMovementCoroutine = false;
                    MovementFinished();
                    return;
                }
                SetNewDestination(_path.vectorPath[_pathWaypointIndex], false);

            }
            // Covers an empty vectorPath, where the loop above never runs.
            if (_pathWaypointIndex >= _path.vectorPath.Count)
            {
                _pathMovementCoroutine = false;
                MovementFinished();
                return;
            }
            SetNewDestination(_path.vectorPath[_pathWaypointIndex], false);
        }
        else if (_simpleMovementCoroutine)
        {
            // A straight move ends when its target is reached or was cleared.
            if (_simpleMovementDestination == null || DestinationReached())
            {
                MovementFinished();
            }
        }
    }

    /// <summary>
    /// setPrev - is default true for simple movement - means the destination is set in a straight line - override to false only for path movement
    /// </summary>
    /// <param name="dest"></param>
    private void SetNewDestination(Vector3 dest, bool setPrev = true)
    {
        // Inside a vehicle the mesh state is left as is; on foot every new target switches to
        // walking.
        if (CurrentVehicle == null)
        {
            SetState(StaffMeshState.Walking);
        }
        _simpleMovementDestination = dest;
        if (setPrev)
        {
            prevDestination = StaffMesh.transform.position;
        }
    }

    Vector3 prevDestination;
    /// <summary>
    /// Position at the end of the previous NoMBUpdate; DestinationReached uses it to measure the
    /// last frame's step.
    /// </summary>
    Vector3 lastPosition;

    /// <summary>
    /// Custom destination reaching is required because Unity navmeshagent is too sensitive for timing
    /// Custom is more stable and sunstains various projects for our puproses
    /// </summary>
    private bool DestinationReached()
    {
        if (!_simpleMovementDestination.HasValue)
        {
            return false;
        }
        var destReached = _simpleMovementDestination.Value.XZDistance(transform.position);
        // First test: within the reach distance on the XZ plane.
        if (destReached < _movementDestinationReachedApproximation)
        {
            return true;
        }
        // Second test: overshoot. If the last step was longer than the distance from the previous
        // position to the target, the worker has passed it. For example, starting 0.3 short and
        // stepping 0.5 counts as reached.
        var direction = transform.position.XZDistance(lastPosition);
        var destDirection = lastPosition.XZDistance(_simpleMovementDestination.Value);
        if (direction > destDirection)
        {
            return true;
        }

        // Third test, used only for targets within 1.1 units and only while the worker is no more
        // than 1 unit above the water level.
        float distance = destDirection;
        if (destReached > distance)
            distance = destReached;

        if (distance > 1.1)
            return false;

        if (transform.position.y > TerrainGrid.Instance.WaterLevel + 1)
        {
            return false;
        }

        // Caches a missing collider and reports not reached for this frame.
        if (staffCollider == null)
        {
            staffCollider = this.GetComponent<CapsuleCollider>();
            return false;
        }


        RaycastHit hit;

        Vector3 pos = staffCollider.transform.position + new Vector3(0, staffCollider.center.y, 0);
        if (!_simpleMovementDestination.HasValue)
        {
            return false;
        }
        Vector3 castDirection = new Vector3(_simpleMovementDestination.Value.x, pos.y, _simpleMovementDestination.Value.z) - pos;
        Ray ray = new Ray(pos, castDirection.normalized);
        Debug.DrawRay(ray.origin, ray.direction, Color.red);
        // A ray at collider-centre height toward the target that hits Terrain within the distance
        // snaps the worker onto the target.
        if (Physics.Raycast(ray, out hit, distance, LayerMask.GetMask("Terrain")))
        {
            if (hit.collider != null)
            {
                // The root and the mesh both move to the target raised by 0.1, so the next
                // UpdateMeshPosition measures no step and charges no energy.
                transform.position = _simpleMovementDestination.Value + new Vector3(0, .1f, 0);
                StaffMesh.transform.position = transform.position;
                return true;
            }
        }
        return false;
    }

    private void MovementFinished()
    {
        // Ends any movement. A worker farther than the reach distance from the path's last
        // waypoint, or from the straight-line target, is placed there at terrain height. Then the
        // root and mesh are synced, all movement state is reset and the mesh goes Idle. Coroutines
        // waiting on the flags resume.
        if (StaffMesh != null && _pathMovementCoroutine && _path.vectorPath.Count > 0)
        {
            var destination = _path.vectorPath[_path.vectorPath.Count - 1];
            if (StaffMesh.transform.position.XZDistance(destination) > _movementDestinationReachedApproximation)
            {
                var dest = destination;
                dest.y = TerrainGenerator.SampleHeight(dest);
                transform.position = dest;
            }

        }
        else if (StaffMesh != null && _simpleMovementDestination != null && StaffMesh.transform.position.XZDistance(_simpleMovementDestination.Value) > _movementDestinationReachedApproximation)
        {
            var dest = _simpleMovementDestination.Value;
            dest.y = TerrainGenerator.SampleHeight(dest);
            transform.position = dest;
        }
        UpdateMeshPosition();
        _simpleMovementDestination = null;
        _simpleMovementCoroutine = false;
        _pathMovementCoroutine = false;
        _path = null;
        _pathWaypointIndex = 0;
        SetState(StaffMeshState.Idle);
    }

    private Entrance GetClosestEntrance(List<Entrance> entrances)
    {
        if ((entrances == null || entrances.Count == 0))
        {
            return null;
        }
        var closest = entrances[0];
        for (int i = 1; i < entrances.Count; i++)
        {
            if (Vector3.Distance(entrances[i].transform.position, this.transform.position) < Vector3.Distance(closest.transform.position, this.transform.position))
            {
                closest = entrances[i];
            }
        }
        return closest;
    }

    #endregion

    #region Draining
    /// <summary>
    /// Drains staff's energy every second by the specified value
    /// </summary>
    /// <param name="amount"></param>
    public void DrainEnergy(float amount)
    {
        // A missing Endurance ability counts as level 0.
        var stamina = GetAbilityLevel("Endurance");

        // Higher Endurance reduces the drain. For example, an amount of 0.01 with Endurance 0.5
        // and both factors at 1 removes 0.01, while Endurance 0 removes 0.015. The result is
        // clamped to 0..1.
        Energy -= amount * (1.5f - stamina) * TrainingFactor.StaffSrengthFactor * TrainingFactor.StaffBaseStrengthFactor;
        Energy = Mathf.Clamp01(Energy);
    }
    #endregion

    /// <summary>
    /// add or remove camera
    /// </summary>
    /// <param name="headCamera"></param>
    public void SetHeadCamera(bool headCamera)
    {
        // With a head camera, the opposite flag is passed to SetAnimatorCulling and the Tooltips
        // object under the UI canvas is hidden; turning the camera off restores both.
        this.HasHeadCamera = headCamera;
        StaffMesh.SetAnimatorCulling(!headCamera);
        var tooltips = GameManager.UIModelView.Canvas.transform.Find("Tooltips");
        if (tooltips != null)
        {
            tooltips.gameObject.SetActive(!headCamera);
        }
    }

    public void OnDisable()
    {
    }

    /// <summary>
    /// Working on the field
    /// </summary>
    public void WorkingOnField()
    {
        if (IsBusy)
        {

        }
        else
        {
        }
    }

    /// <summary>
    /// Called when the staff is unasigned from the AnimalsBuilding in InspectStaffModal
    /// </summary>
    public void UnassignedAnimalsBuilding()
    {
        // Stops the feeding coroutine stored under this worker's Id in every FeedingCall, on that
        // call's building, and removes the entry, then clears the animal assignment.
        foreach (var item in LogisticManager.Instance.Calls)
        {
            if (item is FeedingCall)
            {
                var call = item as FeedingCall;
                if (call.coroutines != null && call.coroutines.ContainsKey(this.Id))
                {
                    if (call.Building != null)
                    {
                        call.Building.StopCoroutine(call.coroutines[this.Id]);
                    }
                    call.coroutines.Remove(this.Id);
                }
            }
        }
        AssignedAnimalsBuilding = null;
    }

    /// <summary>
    /// Called when the staff is unasigned from the APIARYBuilding in InspectStaffModal
    /// </summary>
    public void UnassignedApiaryBuilding()
    {
        AssignedApiaryBuilding = null;
    }

    /// <summary>
    /// Called when the staff is unasigned from the ProductionBuilding in InspectStaffModal
    /// </summary>
    public bool UnassignedProductionBuilding()
    {
        // Refused while this worker is the building's transporter.
        if (AssignedProductionBuilding.Transporter != null && AssignedProductionBuilding.Transporter == this)
        {
            return false;
        }
        // Only the first call whose listener is the assigned building is considered, and its
        // coroutine is stopped only if it is a ProducingCall with a running coroutine.
        var call = LogisticManager.Instance.Calls.FirstOrDefault(item => item.ListenerObject != null && item.ListenerObject.GetMonoBehaviour() == AssignedProductionBuilding);
        if (call != null && call is ProducingCall producingCall && producingCall.co != null)
        {
            AssignedProductionBuilding.StopCoroutine(producingCall.co);
        }
        if (AssignedProductionBuilding != null && AssignedProductionBuilding.Transporter == this)
        {
            if (CurrentVehicle != null)
            {
                CurrentVehicle.PutMachineToParking();

            }
            this.TeleportToHome();
            IsBusy = false;
            AssignedProductionBuilding.Transporter = null;
            AssignedProductionBuilding.IsTransporting = false;
            AssignedProductionBuilding.TransportingInResourcesCall = null;
            AssignedProductionBuilding.TransportingOutResourcesCall = null;
        }
        AssignedProductionBuilding = null;
        return true;
    }

    public void SetVisible(bool visible)
    {
        StaffMesh.SetVisible(visible);
    }

    public void AddOutline()
    {
        // Adds an outline with color index 2 to the first skinned mesh and, if a tool is held, to
        // its first MeshRenderer. Each call adds new components, so repeated calls stack outlines.
        var curentMesh = GetComponentInChildren<SkinnedMeshRenderer>();
        var outline = curentMesh.gameObject.AddComponent<cakeslice.Outline>();
        outline.color = 2;
        if (CurrentTool != null)
        {
            var toolMesh = CurrentTool.GetComponentInChildren<MeshRenderer>();
            if (toolMesh != null)
            {
                var toolOutline = toolMesh.gameObject.AddComponent<cakeslice.Outline>();
                toolOutline.color = 2;
            }
        }
    }
    public void RemoveOutline()
    {
        // While the worker's modal is open, outlines stay.
        if (ModalActive)
        {
            return;
        }

        if (CurrentTool != null)
        {
            var outlines = CurrentTool.GetComponentsInChildren<cakeslice.Outline>();
            foreach (var item in outlines)
            {
                Destroy(item);
            }
        }
        // Destroys every outline under this worker, which also covers tool outlines that live in
        // its hierarchy.
        var mainOutlines = this.GetComponentsInChildren<cakeslice.Outline>();
        if (mainOutlines != null)
        {
            foreach (var outline in mainOutlines)
            {
                Destroy(outline);
            }
        }
    }

    public void SetState(StaffMeshState state)
    {
        this.StaffMesh.SetState(state, null);
    }

    public IEnumerator SetStateCoroutine(StaffMeshState state, string finishingStateName = null)
    {
        // Waits until the mesh's completion callback fires for this state; if the callback never
        // fires, the wait never ends.
        bool animationFinished = false;
        this.StaffMesh.SetState(state, s => animationFinished = true, finishingStateName);
        yield return new WaitUntil(() => animationFinished == true);
    }

    public void SetMesh(Mesh mesh, int index = -1)
    {
        // Repeating the current kind does nothing while a mesh exists.
        if (mesh == currentMesh && this.StaffMesh != null)
        {
            return;
        }
        currentMesh = mesh;
        // The prefab set is chosen by sex, so SetStatistics should run first for Female to be
        // correct.
        StaffMesh[] allStaffPrefabs = this.Female ? GameManager.StaffMeshesFemale : GameManager.StaffMeshesMale;
        StaffMesh mainMesh = null;
        switch (mesh)
        {
            case Mesh.Default:
                {
                    // Default passes MeshIndex, so the same default variant can be chosen again on
                    // a rebuild.
                    mainMesh = GetMeshWithName(allStaffPrefabs, "default", MeshIndex);
                    break;
                }
            case Mesh.Beekeeper:
                {
                    mainMesh = GetMeshWithName(allStaffPrefabs, "beekeeper");
                    break;
                }
            case Mesh.Sprayer:
                {
                    mainMesh = GetMeshWithName(allStaffPrefabs, "sprayer");
                    break;
                }
            case Mesh.Vet:
                {
                    mainMesh = GetMeshWithName(allStaffPrefabs, "vet");
                    break;
                }
            case Mesh.Delivery:
                {
                    mainMesh = GetMeshWithName(allStaffPrefabs, "delivery");
                    break;
                }
            case Mesh.Trader:
                {
                    mainMesh = GetMeshWithName(allStaffPrefabs, "trader");
                    break;
                }
        }
        // Kinds without a case, such as None and Bob, and names with no matching prefab fall back
        // to the first prefab.
        if (mainMesh == null)
        {
            mainMesh = allStaffPrefabs[0];
        }
        foreach (Transform child in MeshContainer.transform)
        {
            // Every child of MeshContainer is destroyed before the new model is parented there.
            Destroy(child.gameObject);
        }
        this.StaffMesh = Instantiate(mainMesh);
        this.StaffMesh.transform.SetParent(MeshContainer.transform);
        this.StaffMesh.transform.localPosition = Vector3.zero;
        this.StaffMesh.transform.localRotation = UnityEngine.Quaternion.identity;
        // The new model needs the worker, head and, if the prefab asks for it, colors applied
        // again, since these live on the mesh instance.
        this.StaffMesh.SetStaff(this);
        this.StaffMesh.SetHead(Head);
        if (this.StaffMesh.RandomizeColorsOnStart == true)
        {
            this.StaffMesh.SetColors(Colors);
        }
    }

    private StaffMesh GetMeshWithName(StaffMesh[] allMeshes, string name, int index = -1)
    {
        // Prefix match on lower-cased prefab names, so the name argument must be lower case. An
        // in-range index selects that variant. Otherwise a random one is picked and remembered in
        // MeshIndex; for example, with three matches and index -1, the pick is 0, 1 or 2.
        var meshes = allMeshes.Where(m => m.name.ToLower().StartsWith(name)).ToList();
        if (meshes == null || meshes.Count == 0)
        {
            return null;
        }
        if (index >= 0 && index < meshes.Count)
        {
            return meshes[index];
        }
        MeshIndex = UnityEngine.Random.Range(0, meshes.Count);
        return meshes[MeshIndex];
    }

    /// <summary>
    /// Available to a picker only when the worker is not busy, has no building assignment of any
    /// kind and is not already reserved.
    /// </summary>
    public bool CanBePicked { get { return !(IsBusy || AssignedAnimalsBuilding != null || AssignedApiaryBuilding != null || AssignedProductionBuilding != null || ReservedByStaffPicker); } }

    private void OnDrawGizmos()
    {
    }

    /// <summary>
    /// type of current task staff is doing
    /// </summary>
    /// <param name="_staffAction"></param>
    public void SetStaffAction(StaffAction _staffAction)
    {
        // Switching to idling also forgets the building and field shown for the last action.
        if (_staffAction == StaffAction.StaffIdling)
        {
            ActionBuilding = null;
            ActionField = null;
        }
        staffAction = _staffAction;
    }

    /// <summary>
    /// Staff has delivery package in his hands
    /// </summary>
    /// <param name="delivery"></param>
    public void SetDeliveryPackage(bool delivery, bool success = false)
    {

        // On success, the first unfinished DeliverStaffTask for this worker is marked done; the
        // package flag is set either way.
        if (success)
        {
            var deliverStaffTask = TaskManager.Instance.CurrentTasks.Where(item => item.IsDone == false && item is DeliverStaffTask).Cast<DeliverStaffTask>().ToList().FirstOrDefault(item => item.Staff == this);
            if (deliverStaffTask != null)
            {
                deliverStaffTask.SetIsDone(true);
            }
        }
        HasDeliveryPackage = delivery;
    }

    /// <summary>
    /// show staff's modal
    /// </summary>
    public void ShowModal()
    {
        StaffModal.Instantiate(this);
    }

    /// <summary>
    /// shows in the staff modal what staff is currently doing
    /// </summary>
    /// <returns></returns>
    public bool StaffCurrentAction()
    {
        // Works out the current activity by checking sources in a fixed order and stopping at the
        // first match. The fields of PositionsCall, FieldPositionsCall and FieldCall entries mark
        // field work. The buildings of AnimalsBuildingCall, ApiaryBuildingCall and ProducingCall
        // entries, then any animal, production or apiary building listing the worker, mark
        // building work. With no match, the action becomes wandering or idling and false is
        // returned.
        bool itemFinded = false;

        var fields1 = LogisticManager.Instance._calls.Where(i => i is PositionsCall).Cast<PositionsCall>();
        foreach (var item in fields1)
        {
            if (itemFinded) break;
            List<Staff> test = item.GetField().GetStaff();
            foreach (Staff staff in test)
            {
                // Workers are matched by Id, and the action is written to the matched list entry.
                if (staff.Id == this.Id)
                {
                    staff.ActionBuilding = null;
                    staff.ActionField = item.GetField();
                    staff.SetStaffAction(StaffAction.StaffWorkingField);
                    itemFinded = true;
                    break;
                }
            }

        }
        if (!itemFinded)
        {
            var fields2 = LogisticManager.Instance._calls.Where(i => i is FieldPositionsCall).Cast<FieldPositionsCall>();

            foreach (var item in fields2)
            {
                if (itemFinded) break;
                Field field = item.GetField();
                if (field == null) continue;
                List<Staff> test = field.GetStaff();
                foreach (Staff staff in test)
                {
                    if (staff.Id == this.Id)
                    {
                        staff.ActionBuilding = null;
                        staff.ActionField = item.GetField();
                        staff.SetStaffAction(StaffAction.StaffWorkingField);
                        itemFinded = true;
                        break;
                    }
                }
            }
        }

        if (!itemFinded)
        {
            var fields3 = LogisticManager.Instance._calls.Where(i => i is FieldCall).Cast<FieldCall>();

            foreach (var item in fields3)
            {
                if (itemFinded) break;
                Field field = item.GetField();
                if (field != null)
                {
                    List<Staff> test = field.GetStaff();
                    foreach (Staff staff in test)
                    {
                        if (staff.Id == this.Id)
                        {
                            staff.ActionBuilding = null;
                            staff.ActionField = item.GetField();
                            staff.SetStaffAction(StaffAction.StaffWorkingField);
                            itemFinded = true;
                            break;
                        }
                    }
                }
            }
        }

        if (!itemFinded)
        {
            var ani = LogisticManager.Instance._calls.Where(i => i is AnimalsBuildingCall).Cast<AnimalsBuildingCall>();

            foreach (var item in ani)
            {
                if (itemFinded) break;
                List<Staff> test = item.Building.AssignedStaff;
                foreach (Staff staff in test)
                {
                    if (staff.Id == this.Id)
                    {
                        staff.ActionField = null;
                        staff.ActionBuilding = item.Building;
                        staff.SetStaffAction(StaffAction.StaffWorkingAtBuilding);
                        itemFinded = true;
                        break;
                    }
                }
            }

        }

        if (!itemFinded)
        {
            var ani = LogisticManager.Instance._calls.Where(i => i is ApiaryBuildingCall).Cast<ApiaryBuildingCall>();

            foreach (var item in ani)
            {
                if (itemFinded) break;
                List<Staff> test = (item).Building.AssignedStaff;
                foreach (Staff staff in test)
                {
                    if (staff.Id == this.Id)
                    {
                        staff.ActionField = null;
                        staff.ActionBuilding = item.Building;
                        staff.SetStaffAction(StaffAction.StaffWorkingAtBuilding);
                        itemFinded = true;
                        break;
                    }
                }
            }

        }

        if (!itemFinded)
        {
            var producing = LogisticManager.Instance._calls.Where(i => i is ProducingCall).Cast<ProducingCall>();

            foreach (var item in producing)
            {
                if (itemFinded) break;
                List<Staff> test = item.Building.AssignedStaff;
                foreach (Staff staff in test)
                {
                    if (staff.Id == this.Id)
                    {
                        staff.ActionField = null;
                        staff.ActionBuilding = item.Building;
                        staff.SetStaffAction(StaffAction.StaffWorkingAtBuilding);
                        itemFinded = true;
                        break;
                    }
                }
            }
        }

        if (!itemFinded)
        {
            var lista = LogisticManager.Instance.Buildings.Where(item => item is AnimalsBuilding || item is ProductionBuilding || item is ApiaryBuilding);

            foreach (var item in lista)
            {
                if (itemFinded) break;
                List<Staff> test = item.AssignedStaff;
                foreach (Staff staff in test)
                {
                    if (staff.Id == this.Id)
                    {
                        staff.ActionField = null;
                        staff.ActionBuilding = item;
                        staff.SetStaffAction(StaffAction.StaffWorkingAtBuilding);
                        itemFinded = true;
                        break;
                    }
                }
            }
        }
        if (!itemFinded)
        {
            // Fallback when no call or building lists this worker.
            SetStaffAction(this.IsWandering ? StaffAction.StaffWandering : StaffAction.StaffIdling);
        }

        return itemFinded;
    }


    /// <summary>
    /// Model kinds for SetMesh; None is the initial value of currentMesh and has no prefab case.
    /// </summary>
    public enum Mesh { Default, Beekeeper, Sprayer, Vet, Delivery, Trader, None, Bob }

    public UnityEngine.Sprite GetStaffWorkingFieldIcon()
    {
        // Maps ActionField's state to an icon name; cultivating, plowing and fertilizing share one
        // icon with their finished states. Other states get the generic field icon. ActionField
        // must be set, as StaffCurrentAction does for field work.
        switch (ActionField.State)
        {
            case FieldState.Cultivating:
            case FieldState.Cultivated: return GameManager.GetStaffWorkingFieldIcon("cultivate_icon");

            case FieldState.Plowing:
            case FieldState.Plowed: return GameManager.GetStaffWorkingFieldIcon("plow_icon");

            case FieldState.Fertilizing:
            case FieldState.Fertilized: return GameManager.GetStaffWorkingFieldIcon("fertillize_icon");

            case FieldState.Seeding: return GameManager.GetStaffWorkingFieldIcon("seeding_icon");

            case FieldState.Spraying: return GameManager.GetStaffWorkingFieldIcon("sprayer_icon");

            case FieldState.CollectingBales: return GameManager.GetStaffWorkingFieldIcon("trailerforbale_icon");

            case FieldState.Baling: return GameManager.GetStaffWorkingFieldIcon("baler_icon");

            case FieldState.Harvesting: return GameManager.GetStaffWorkingFieldIcon("harvest_icon");

            case FieldState.Raking: return GameManager.GetStaffWorkingFieldIcon("raking_icon");

            case FieldState.Watering: return GameManager.GetStaffWorkingFieldIcon("watering_icon");
        }
        return GameManager.GetStaffWorkingFieldIcon("field_icon");
    }

    public void OnCollisionStay(UnityEngine.Collision collision)
    {
        foreach (var item in collision.contacts)
        {
            // Only contacts with colliders on layer 21 or 15 are considered.
            if (item.otherCollider.gameObject.layer == 21 || item.otherCollider.gameObject.layer == 15)
            {
                // A contact normal whose |y| is below 0.5 and smaller than |x| or |z| marks a
                // mostly vertical surface. The worker is raised by the height gap to the contact
                // point; for example, at y 2.0 touching at 2.3, it rises by 0.3, and the mesh is
                // then re-synced.
                if (Mathf.Abs(item.normal.y) < 0.5 && (Mathf.Abs(item.normal.y) < Mathf.Abs(item.normal.x) || Mathf.Abs(item.normal.y) < Mathf.Abs(item.normal.z)))
                {
                    transform.position += new Vector3(0, Mathf.Abs(transform.position.y - item.point.y), 0);
                    UpdateMeshPosition();
                }
            }
        }
    }

    /// <summary>
    /// if staff goes up and the path is not valid anymore for naviageting he will be looking for a new one and waiting
    /// we need to teleport him in this case
    /// </summary>
    public bool CanBeteleported => IsWaitingForPath;
}
