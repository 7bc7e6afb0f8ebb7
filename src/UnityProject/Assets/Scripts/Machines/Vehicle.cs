/*
 * Drives a physics vehicle along A* paths by steering toward the first of a list of path points
 * and dropping points as they are reached. A path search fills PathPoints, FixedUpdate removes
 * reached points and calls UpdateMovement, and a half-second coroutine sets the speed and slowdown
 * factors that UpdateMovement reads. The search, RecalculateCurrentPath, Interrupt and
 * FinishPathAfterTeleport share the IsWaitingForPath and vehicleTeleported flags, which end its
 * waiting loop. A rolling window of recent positions marks the vehicle as stuck. External machines
 * that find no path, or that keep flipping heading, are moved straight to their target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Pathfinding;
using RootMotion.FinalIK;
using UnityEngine;

namespace Assets.Scripts.Machines
{
    [AddComponentMenu("Farm Manager/Vehicle")]
    public class Vehicle : Machine
    {
        /// <summary>
        /// Speed scale set by RecalculateDrivingSpeed: 0.49 when the vehicle has no path to follow
        /// or no penalty node is found, otherwise derived from the ground penalty under the
        /// vehicle.
        /// </summary>
        public float DrivingSpeedMultiplier;

        [Header("Visual settings")]
        public GameObject PathFindingPoint;
        public bool IgnoreRays;

        private Vector3 _pathFindingPointOriginalPosition;

        private DateTime _lastClosestPathFindingPointPositionTime;
        private Vector3? _lastClosestPathFindingPointPosition;

        /// <summary>
        /// Remaining waypoints in driving order; index 0 is the current target and is removed once
        /// reached.
        /// </summary>
        public List<Vector3> PathPoints { get; set; }
        public bool PathFinished { get; set; }

        private Seeker _seeker;

        private bool _pathStarted;
        /// <summary>
        /// Graph mask of the last successful search, reused when the path is recalculated.
        /// </summary>
        private int _pathMovementMask;
        /// <summary>
        /// True for searched paths and false for single direct destinations; it decides whether
        /// IsPathMoving holds and whether a sharp turn is done in place.
        /// </summary>
        private bool _pathSought;

        public bool HasDestination { get { return PathPoints.Count > 0; } }

        public Vector3? CurrentDestination { get {
                return HasDestination ? (Vector3?)PathPoints[0] : null;
            } }

        /// <summary>
        /// True while only the final waypoint is left, which makes UpdateMovement slow down for
        /// arrival even on straight runs.
        /// </summary>
        public bool IsLastPoint
        {
            get
            {
                return HasDestination && PathPoints.Count == 1;
            }
        }

        /// <summary>
        /// Counts temporary waypoints pushed by AddTempWaypointIfLooped; it is reset to 0 each time
        /// a waypoint is reached.
        /// </summary>
        private int _tempDestinationIterator;

        /// <summary>
        /// Paint options; SetColors picks one entry at random from each non-empty array.
        /// </summary>
        public Color[] Colors;
        public Color[] Colors2;

        public Vector3 PositionToDestinationVector
        {
            get
            {
                return CurrentDestination.HasValue ? CurrentDestination.Value - PathFindingPoint.transform.position : Vector3.zero;
            }
        }

        public bool RandomizeDestructionOnAwake;
        public InteractionObject SteeringWheel;
        public Quaternion SteeringWheelRotation;

        public float SteeringAngle;

        private bool deliveryVehicle;
        private float carLength;

        /// <summary>
        /// Direct destinations from AddNewDestination leave _pathSought false, so they do not count
        /// here and get the 0.49 speed scale and no turn slowdown.
        /// </summary>
        public bool IsPathMoving
        {
            get
            {
                //czy ma sciezkę do przejechania
                return (HasDestination && _pathSought) || IsWaitingForPath;
            }
        }

        //w którym miejscu kończymy cel i skręcamy na następny
        private float _destinationReachedApproximation = 1f;

        /// <summary>
        /// Layer mask for the forward ray that detects a machine ahead.
        /// </summary>
        private int slowdownMask;

        public float AttachedMachinesMass { get; set; }

        /// <summary>
        /// Pathfinding point's XZ distance to the current target on the previous check, used to
        /// detect a target jumped past within one step.
        /// </summary>
        private float lastDistance;

        /// <summary>
        /// Set when a machine ahead is being followed; UpdateMovement then eases its acceleration
        /// factor toward zero.
        /// </summary>
        public bool beTail;
        /// <summary>
        /// Base speed from engine power, mass and wear, computed every half second.
        /// </summary>
        private float velocity;

        /// <summary>
        /// Engine power fed into the speed formula in RecalculateDrivingSpeed.
        /// </summary>
        public float Power = 650f;

        /// <summary>
        /// Set by FinishPathAfterTeleport so the path search loop exits instead of retrying.
        /// </summary>
        private bool vehicleTeleported;

        private Coroutine _recalculateSpeedCoroutine;

        /// <summary>
        /// The mask is read before base.Awake runs; shop machines stop after colouring and the
        /// center of mass, so they get no path list, pathfinding point or seeker.
        /// </summary>
        private void Awake()
        {
            slowdownMask = LayerMask.GetMask("Machine");
            base.Awake();

            if (RandomizeDestructionOnAwake)
            {
                CurrentDurability = UnityEngine.Random.Range(0f, 1f);
            }

            MeshRenderer[] meshRenderers = null;
            if (Colors.Length > 0 || Colors2.Length > 0)
            {
                meshRenderers = gameObject.GetComponentsInChildren<MeshRenderer>();

            }

            SetColors();

            // Places the center of mass a full collider height below the collider center, half a
            // height below the box's bottom, so the body resists rolling.
            RigidBody.centerOfMass = Collider.center + Vector3.down * Collider.size.y;

            //shop machine
            if (ShopMachine)
            {
                return;
            }

            // Created here rather than at declaration, so every non-shop vehicle starts with an
            // empty path.
            PathPoints = new List<Vector3>();

            if (PathFindingPoint == null)
            {
                PathFindingPoint = new GameObject("pathfindingpoint");
                PathFindingPoint.transform.SetParent(transform);

                //find infront machine socket
                Socket inFrontSocket = null;
                for (int i = 0; i < Sockets.Length; i++)
                {
                    if (Sockets[i].InFrontMachine)
                    {
                        inFrontSocket = Sockets[i];
                        break;
                    }
                }

                // Fallback width of 1 when there is no collider; the point is then 0.9 units
                // ahead, while a width of 2 puts it 1.8 units ahead.
                var carWidth = Collider != null ? Collider.size.x : 1;

                // A socket flagged InFrontMachine takes priority, so steering is measured from the
                // front attachment point.
                if (inFrontSocket != null)
                {
                    PathFindingPoint.transform.position = inFrontSocket.transform.position;
                }
                else
                {
                    PathFindingPoint.transform.position = transform.position + transform.forward.normalized * carWidth * 0.9f;
                }
            }

            // Local offset restored by SetPathFindingPointPosition when it is called without a
            // position.
            _pathFindingPointOriginalPosition = PathFindingPoint.transform.localPosition;

            if (SteeringWheel != null)
            {
                SteeringWheelRotation = SteeringWheel.transform.localRotation;
            }

            // These tags mark delivery vehicles, reported by GetIsDeliveryVehicle.
            if (this.MachineTag == "pickup" || this.MachineTag == "deliverytruck" || this.MachineTag == "buildingmaterialstruck")
            {
                this.deliveryVehicle = true;
                this.carLength = 4.5f;
            }

            // Reuses a Seeker already on the object and adds one only when none exists.
            if (_seeker == null)
            {
                _seeker = GetComponent<Seeker>();
            }

            if (_seeker == null)
            {
                _seeker = gameObject.AddComponent<Seeker>();
            }

            var mod = gameObject.AddComponent<StraightLinesModifier>();
        }

        /// <summary>
        /// Runs the stuck check once per second for external machines, which skip the per-step
        /// check in FixedUpdate, so their ten-sample window spans about ten seconds.
        /// </summary>
        private IEnumerator CheckForStuckCoroutineExternal()
        {
            while(true)
            {
                CheckForStuck();
                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// The position history is cleared so positions from before the vehicle was disabled do not
        /// count as stuck.
        /// </summary>
        private void OnEnable()
        {
            //check if it's stuck
            if(ExternalMachine)
            {
                stuckPositionHelper.Clear();
                StopCoroutine(CheckForStuckCoroutineExternal());
                StartCoroutine(CheckForStuckCoroutineExternal());
            }
        }

        /// <summary>
        /// Picks a random colour from each palette and writes it to every material with a _Mask
        /// property on all child renderers. Renderer.materials returns per-renderer instances, so
        /// vehicles sharing a material can differ.
        /// </summary>
        public void SetColors()
        {
            MeshRenderer[] meshRenderers = null;
            if (Colors.Length > 0 || Colors2.Length > 0)
            {
                meshRenderers = gameObject.GetComponentsInChildren<MeshRenderer>();

            }
            if(Colors.Length > 0)
            {
                var color = Colors[UnityEngine.Random.Range(0, Colors.Length)];
                foreach(var m in meshRenderers)
                {
                    foreach (var material in m.materials)
                    {
                        if (material.HasProperty("_Mask"))
                        {
                            material.SetColor("_Color", color);
                        }
                    }
                }
            }
            if(Colors2.Length > 0)
            {
                var color = Colors2[UnityEngine.Random.Range(0, Colors2.Length)];
                foreach (var m in meshRenderers)
                {
                    foreach (var material in m.materials)
                    {
                        if (material.HasProperty("_Mask"))
                        {
                            material.SetColor("_Color2", color);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Averages the local positions of the non-steering wheels, which are the back wheels
        /// unless SteerWithBackWheels is set, into RotationPivot before starting the speed loop.
        /// </summary>
        void Start ()
        {
            base.Start();

            //set rotation pivot
            int cnt = 0;
            foreach (var wheel in Wheels)
            {
                if ((!wheel.IsFront && !SteerWithBackWheels) || (wheel.IsFront && SteerWithBackWheels))
                {
                    RotationPivot += wheel.transform.localPosition;
                    cnt++;
                }
            }

            if (cnt > 0)
            {
                // The sum is divided by twice the count; two wheels at local z = -1.5 give a sum
                // of -3 and a pivot of -3/4 = -0.75, halfway between the origin and the axle.
                RotationPivot = RotationPivot / (cnt * 2);
            }

            //start recalculate speed
            _recalculateSpeedCoroutine = StartCoroutine(RecalculateDrivingSpeed());
        }

        private void DrawRayAndPosiotns()
        {
            if (CurrentDestination.HasValue)
            {
                ExtendedDebug.DrawPosition(CurrentDestination.Value, Color.yellow, 600);
            }
        }

        /// <summary>
        /// Runs first the reach check, then end-of-path handling, then movement. This order lets
        /// removing the last point finish the path in the same step.
        /// </summary>
        private void FixedUpdate()
        {
            if (ShopMachine)
                return;
            // Kinematic bodies are placed by other code, so no waypoint handling or steering runs.
            if (RigidBody.isKinematic)
                return;
            //check if reached destination
            if (CheckDestinationReachedRaySphere(CurrentDestination, _destinationReachedApproximation))
            {
                PathPoints.Remove(CurrentDestination.Value);
                if(CurrentDestination.HasValue)
                {
                    lastDistance = CurrentDestination.Value.XZDistance(PathFindingPoint.transform.position);
                }
                // Reaching a point resets the temporary-waypoint counter and the heading-flip
                // counter that UpdateMovement uses before teleporting.
                _tempDestinationIterator = 0;
                _stuckHelper = 0;
            }

            //current path finished
            if (_pathStarted && !PathFinished && PathPoints.Count == 0)
            {
                // A strong brake holds the vehicle and front wheels are straightened once the path
                // is used up. PathFinished stops this from running again until a new path begins.
                SetWheelsBrake(1000);
                PathFinished = true;

                foreach (var wheel in Wheels.Where(item => item.IsFront))
                {
                    wheel.TargetYRotation = 0;
                }
            }

            if (ShopMachine)
                return;
            if (Type.IsVehicle == false)
                return;
            // Movement stops while the vehicle or any attached machine is broken.
            if (IsSetBroken)
                return;

            UpdateMovement();
            if(!ExternalMachine)
                CheckForStuck();
        }

        /// <summary>
        /// When within 36 units (3 × 12) of the target, puts a point behind the target along the
        /// flat heading: 12 units, plus 4 more per earlier call. For example, the third call uses
        /// 12 + 2 × 4 = 20. The first call inserts it and later calls overwrite it, so at most one
        /// such point exists.
        /// </summary>
        private void AddTempWaypointIfLooped()
        {
            var fowardVector = transform.forward;
            fowardVector.y = 0;
            fowardVector = fowardVector.normalized;

            var distanceVector = PathFindingPoint.transform.position - CurrentDestination.Value;

            float kDistance = 12f;

            if (distanceVector.magnitude > kDistance * 3)
                return;

            var normalDestination = CurrentDestination.Value - fowardVector * (kDistance + _tempDestinationIterator * 4f);

            if(_tempDestinationIterator > 0)
            {
                PathPoints[0] = normalDestination;
            } else
            {
                PathPoints.Insert(0, normalDestination);
            }

            _tempDestinationIterator += 1;
        }

        /// <summary>
        /// Offsets the target by the vector from the pathfinding point to the vehicle origin, so
        /// placing the vehicle there puts its pathfinding point on the target, facing the flat
        /// heading.
        /// </summary>
        private void RepositionIfLooped()
        {
            var fowardVector = transform.forward;
            fowardVector.y = 0;
            fowardVector = fowardVector.normalized;

            var normalCurrentDestination = CurrentDestination.Value + (transform.position - PathFindingPoint.transform.position);


            GameManager.Place<Vehicle>(this, normalCurrentDestination, fowardVector, 0.3f);
        }

        /// <summary>
        /// Starts the search as a coroutine; callers are not blocked and see IsPathMoving become
        /// true through IsWaitingForPath or the filled path.
        /// </summary>
        public void AddNewPathDestination(Vector3 destination, int mask, float approximation)
        {
            StartCoroutine(AddNewPathDestinationCoroutine(destination, mask, approximation));
        }

        public bool IsWaitingForPath { get; private set; }

        /// <summary>
        /// Clears the old path and releases the brakes, then searches up to three times. Attempt
        /// one uses the raw positions. Attempt two snaps only ends whose nearest node is not
        /// walkable. Attempt three snaps both ends. After that the vehicle waits for
        /// IsWaitingForPath to be cleared and tries again with no snapping.
        /// </summary>
        public IEnumerator AddNewPathDestinationCoroutine(Vector3 destination, int mask, float approximation)
        {
            // _pathStarted stays false until points are loaded, so FixedUpdate does not mark an
            // empty list as a finished path during the search.
            _pathSought = true;
            _pathStarted = false;
            PathFinished = false;

            PathPoints.Clear();

            SetWheelsBrake(0);
            
            _destinationReachedApproximation = approximation;

            // Stored for Teleport, which moves the vehicle here when no path can be found.
            WantedDestination = destination;
            
            bool firstTry = true;
            bool secondTry = true;
            bool changeNodes = false;

            while(true)
            {
                Vector3 start = PathFindingPoint.transform.position;
                // Snapped positions are written back to start and destination. A snapped
                // destination therefore stays in use for later attempts.
                if (changeNodes)//when path not found, start and end are moved to the nearest walkable nodes
                {
                    changeNodes = false;
                    NavGraph navGraph = AstarPath.active.graphs[0];
                    NNConstraint nnConstraint = new NNConstraint()
                    {
                        walkable = true,
                        constrainWalkability = true,
                        constrainDistance = false,
                        graphMask = mask
                    };

                    GraphNode nearestNode = navGraph.GetNearest(start).node;
                    // On the second attempt secondTry is still true, so only an unwalkable end is
                    // moved. On the third it is false, so both ends are moved.
                    if (!nearestNode.Walkable || !secondTry)
                    {
                        // A walkable node matching the mask is tried first; if the plain search
                        // finds none, a forced search is used and its clamped position only when
                        // it returns a node.
                        NNInfo nn = navGraph.GetNearest(start, nnConstraint);
                        if (nn.constrainedNode == null)
                        {
                            nn = navGraph.GetNearestForce(start, nnConstraint);
                            if (nn.node != null)
                                start = nn.clampedPosition;
                        }
                        else
                            start = nn.constClampedPosition;
                    }

                    nearestNode = navGraph.GetNearest(destination).node;
                    if (!nearestNode.Walkable || !secondTry)
                    {
                        NNInfo nn = navGraph.GetNearest(destination, nnConstraint);
                        if (nn.constrainedNode == null)
                        {
                            nn = navGraph.GetNearestForce(destination, nnConstraint);
                            if (nn.node != null)
                                destination = nn.clampedPosition;
                        }
                        else
                            destination = nn.constClampedPosition;
                    }
                }
                // Stored in the path field, so the code after the loop loads whichever search ran
                // last.
                path = _seeker.StartPath(start, destination, null, mask);
                yield return StartCoroutine(path.WaitForPath());

                if (path == null || path.vectorPath.Count == 0)
                {
                    // The first failure moves on to the second attempt. The next one moves on to
                    // the third, since firstTry is then false and secondTry still true.
                    if (firstTry)
                    {
                        changeNodes = true;
                        firstTry = false;
                        continue;
                    }

                    if(secondTry && !firstTry)
                    {
                        changeNodes = true;
                        firstTry = false;
                        secondTry = false;
                        continue;
                    }

                    // From here IsPathMoving stays true, so the vehicle counts as busy while it
                    // waits.
                    IsWaitingForPath = true;

                    MessagesManager.Instance.AddMessage(true,
                            "NoPath",
                            this,
                            gameObject,
                            true);

                    // Finds the building call served by this vehicle so that call can be told no
                    // path exists.
                    var call = LogisticManager.Instance.Calls.Where(item => item is BuildingCall).Cast<BuildingCall>().Where(item => item._vehicle == this).FirstOrDefault();
                    if(call != null && !ExternalMachine)
                        call.NoPathForDelivery(false);

                    this.TooltipAbove.Add("exclamation", false, gameObject, false, "BuildingNoPath");

                    // External machines are moved to the wanted destination at once. Teleport
                    // clears IsWaitingForPath and sets vehicleTeleported, so the wait below passes
                    // at once and the loop then exits.
                    if(ExternalMachine)
                    {
                        //teleport the machine
                        Teleport();
                        if(call != null)
                            call.NoPathForDelivery(true);
                    }

                    // Released by RecalculateCurrentPath, Interrupt or FinishPathAfterTeleport,
                    // each of which clears IsWaitingForPath.
                    yield return new WaitWhile(() => IsWaitingForPath);

                    if (call != null)
                        call.NoPathForDelivery(true);

                    this.TooltipAbove.Remove("exclamation");
                }
                else
                {
                    this.TooltipAbove.Remove("exclamation");
                    break;
                }

                // After a teleport the loop ends even though no path exists, leaving PathPoints
                // empty.
                if (vehicleTeleported)
                {
                    vehicleTeleported = false;
                    break;
                }
            }

            if (path != null)
            {
                for (int i = 0; i < path.vectorPath.Count; i++)
                {
                    PathPoints.Add(path.vectorPath[i]);
                }
            }

            if(CurrentDestination != null)
            {
                // Seeds the reach check with the starting distance, so the first comparison is not
                // against a stale value.
                lastDistance = PathFindingPoint.transform.position.XZDistance(CurrentDestination.Value);
            }

            _pathMovementMask = mask;

            _pathStarted = true;

            // Restarts the speed loop, so values tied to the new path apply without waiting out a
            // stale interval.
            if (_recalculateSpeedCoroutine != null)
                StopCoroutine(_recalculateSpeedCoroutine);
            _recalculateSpeedCoroutine = StartCoroutine(RecalculateDrivingSpeed());
        }

        /// <summary>
        /// Every half second, for non-kinematic bodies only, sets DrivingSpeedMultiplier and beTail
        /// from the ground and the traffic ahead. It computes the base velocity and applies driving
        /// wear while there is a target.
        /// </summary>
        public IEnumerator RecalculateDrivingSpeed()
        {
            float value = 0.5f;
            var yield1 = new WaitForSeconds(value);

            while(true)
            {
                if (RigidBody.isKinematic == false)
                {
                    if (!IsPathMoving)
                    {
                        DrivingSpeedMultiplier = 0.49f;
                        beTail = false;
                    }
                    else if(_pathStarted && !PathFinished)
                    {
                        var node = AstarPath.active.graphs[1].GetNearest(transform.position).node;
                        if(node != null)
                        {
                            // Ground penalty slows the vehicle. A node penalty equal to the first
                            // graph's initial penalty gives 1 - 0.5 = 0.5, and a zero penalty
                            // gives 1.
                            DrivingSpeedMultiplier = 1 - ((float)node.Penalty / (float)AstarPath.active.graphs[0].initialPenalty) * 0.5f;
                        }
                        else
                        {
                            DrivingSpeedMultiplier = 0.49f;
                        }

                        bool be_tail = false;

                        RaycastHit hit;
                        // Looks 10 units ahead from the pathfinding point on the Machine layer
                        // only. Parked, waiting, broken, working or busy machines are ignored, so
                        // the vehicle drives on toward them.
                        if (!IgnoreRays && Physics.Raycast(PathFindingPoint.transform.position, transform.forward, out hit, 10, slowdownMask))
                        {
                            var machine = hit.collider.GetComponentInParent<Machine>();
                            if (machine != null && !machine.IsParked && !machine.IsWaitingForMachine && !machine.IsBroken && !machine.IsWorking && !machine.IsBrokenAsAttachedMachine
                                && !machine.IsBusyExecutingCall)
                            {
                                //check if this vehicle doesn't wait for path
                                var machineVehicle = machine as Vehicle;

                                // A vehicle that is itself waiting for a path is not followed.
                                if (machineVehicle == null || !machineVehicle.IsWaitingForPath)
                                {
                                    var dot = Vector3.Dot(transform.forward, machine.transform.forward);

                                    // A dot product above 0.8 means the two headings differ by
                                    // less than about 37 degrees, so the vehicle follows a machine
                                    // going the same way.
                                    if (dot > 0.8f)
                                    {
                                        be_tail = true;
                                    }

                                    // The vehicle also follows when the machine ahead covers its
                                    // own position, the case where they overlap.
                                    if (machine is Vehicle && (machine as Vehicle).CheckIfColliderContainsDestination(transform.position))
                                    {
                                        be_tail = true;
                                    }
                                }
                            }
                        }
                        beTail = be_tail;
                    }
                    // Durability is averaged over the vehicle and each attached machine's
                    // Destruction value. For example, 0.8 with one attachment at 0.4 gives (0.8 +
                    // 0.4) / 2 = 0.6.
                    var durability = CurrentDurability;
                    int divider = 1;
                    for (int i = 0; i < Sockets.Length; i++)
                    {
                        if (Sockets[i].HasMachineAttached)
                        {
                            durability += Sockets[i].AttachedMachine.Destruction;
                            divider++;
                        }
                    }

                    durability /= divider;

                    // External machines ignore wear. For Power 650, mass 1500 plus 500 attached
                    // and durability 0.64, the next line gives (650/2000)^0.33 ≈ 0.69, times 30 ≈
                    // 20.7, times √0.64 = 0.8 ≈ 16.6.
                    if (ExternalMachine)
                        durability = 1;

                    //przeliczamy od siły silnika i masy pojazdu
                    velocity = (float)(Mathf.Pow(Power / (RigidBody.mass + AttachedMachinesMass), 0.33f) * 30f * Math.Sqrt(durability));

                    var machine2 = AttachedMachine();
                    if (machine2 != null && machine2.IsWorking)
                    {
                        //slow down when doing some work
                        velocity *= 0.85f;
                    }

                    // Wear builds only while driving to a target. Without staff the skill level is
                    // 1, so each tick adds GameTimeYearsMultiplier × 0.5 × 0.5 × 0.2 = 0.05 × the
                    // multiplier, to the vehicle and to each attached machine.
                    if (HasDestination && !IsBroken)
                    {
                        //calculate destoyment
                        var staff = StaffSockets[0].AttachedStaff;

                        float drivingLevel = staff == null ? 1 : staff.GetAbilityLevel("Machines");

                        drivingLevel = TimeManager.GameTimeYearsMultiplier * value * (1.5f - drivingLevel) * 0.2f;

                        UpdateDestruction(drivingLevel);

                        for (int i = 0; i < Sockets.Length; i++)
                        {
                            if (Sockets[i].HasMachineAttached)
                            {
                                Sockets[i].AttachedMachine.UpdateDestruction(drivingLevel);
                            }
                        }
                    }
                }
                yield return yield1;
            }
        }

        /// <summary>
        /// A waiting search is only released, so its loop tries again. Otherwise the path is
        /// rebuilt in the background.
        /// </summary>
        public void RecalculateCurrentPath()
        {
            //gotta cancel waiting loops
            if (IsWaitingForPath)
            {
                IsWaitingForPath = false;
                return;
            }

            //we recalculate the current path because it has changed, externally
            StartCoroutine(RecalculateCurrentPathCoroutine());
        }

        public IEnumerator RecalculateCurrentPathCoroutine()
        {
            if (!HasDestination || !_pathSought)
                yield break;

            //calculate new path starting at the end of the current path
            var destination = PathPoints[PathPoints.Count - 1];

            // Starts from where the vehicle will be after two seconds at its current horizontal
            // velocity. The new path then begins ahead of the vehicle, not behind it.
            Vector3 from = transform.position + RigidBody.velocity.XZVector() * 2; //just to turn

            var newPath = _seeker.StartPath(from, destination, null, _pathMovementMask);

            yield return StartCoroutine(newPath.WaitForPath());

            // On failure the old points are kept, so the vehicle keeps driving its previous route.
            if (newPath == null || newPath.vectorPath.Count == 0)
                yield break;

            PathPoints.Clear();

            for (int i = 0; i < newPath.vectorPath.Count; i++)
            {
                PathPoints.Add(newPath.vectorPath[i]);
            }
        }

        /// <summary>
        /// Sets one direct target with no search. _pathStarted is set at once, so FixedUpdate
        /// finishes the path as soon as the point is reached.
        /// </summary>
        public void AddNewDestination(Vector3 destination, float approximation)
        {
            _pathSought = false;
            _pathStarted = true;
            PathFinished = false;

            PathPoints.Clear();

            SetWheelsBrake(0);
            
            _destinationReachedApproximation = approximation;

            lastDistance = PathFindingPoint.transform.position.XZDistance(destination);
            
            PathPoints.Add(destination);
        }

        /// <summary>
        /// Returns the machine on the first socket that has one attached, or null; later sockets
        /// are ignored.
        /// </summary>
        public Machine AttachedMachine()
        {
            Socket socket = null;
            for (int i = 0; i < Sockets.Length; i++)
            {
                if (Sockets[i].HasMachineAttached)
                {
                    socket = Sockets[i];
                    break;
                }
            }
            if (socket != null)
            {
                return socket.AttachedMachine;
            }
            return null;
        }

        /// <summary>
        /// When non-zero, replaces the computed target speed in UpdateMovement.
        /// </summary>
        public float SpeedOverriden;
        private float lastTimeAngle;

        private float slowDown;
        private float accelerate;
        private float accelerateVelocity;
        private int framesWithoutDestination;
        /// <summary>
        /// Counts the frames spent close to the target, which makes the steering blend toward the
        /// full angle grow each frame.
        /// </summary>
        private int steeringHelper;
        /// <summary>
        /// Counts heading flips of more than 160 degrees; at 100, or once the vehicle is near the
        /// spot, it is moved there.
        /// </summary>
        private int _stuckHelper;

        /// <summary>
        /// Steers the transform directly toward the current target and sets the body's velocity
        /// along the heading. The speed is scaled by the half-second speed values, a turn or
        /// arrival slowdown and a follow-the-leader factor.
        /// </summary>
        private void UpdateMovement()
        {
            //drivespeed from engine/mass
            Vector3 yVelocity = Vector3.Scale(RigidBody.velocity, Vector3.up);

            if (!HasDestination)
            {
                // Braking waits five steps without a target, so a brief gap between one path and
                // the next does not stop the vehicle.
                framesWithoutDestination++;
                if (framesWithoutDestination < 5)
                    return;

                _lastPos = this.transform.position;

                RigidBody.velocity = yVelocity + Vector3.Scale(RigidBody.velocity, Vector3.left + Vector3.forward) * 0.9f;
                Velocity = 0;

                //set wheels to default
                foreach (var wheel in Wheels.Where(item => item.IsFront))
                {
                    wheel.TargetYRotation = 0;
                }

                return;
            }

            framesWithoutDestination = 0;

            Vector3 positionFindingPointPos = new Vector3(PathFindingPoint.transform.position.x, 0, PathFindingPoint.transform.position.z);
            Vector3 destinationPos = new Vector3(CurrentDestination.Value.x, 0, CurrentDestination.Value.z);
            Vector3 currentVelocity = new Vector3(RigidBody.velocity.x, 0, RigidBody.velocity.z);
            Vector3 currentHeading = new Vector3(transform.forward.x, 0, transform.forward.z);

            // Positions, velocity and heading are flattened to y = 0, so slopes do not change the
            // steering angle.
            var vectorA0A2 = destinationPos - positionFindingPointPos;

            //skret
            float angle = currentHeading.AngleWithNegatives(vectorA0A2);

            if (angle != 0)
            {
                bool rotateInsteadOfTurn = false;
                if (CurrentDestination.HasValue)
                {
                    var distancePathfindingOrigin = (PathFindingPoint.transform.position.XZDistance(CurrentDestination.Value));
                    var distanceMachineOrigin = (transform.position.XZDistance(CurrentDestination.Value));

                    // The pathfinding point is farther than the origin and the origin is within
                    // half the collider width. The target then lies beside or behind the front,
                    // where normal steering would circle it.
                    if (distancePathfindingOrigin > distanceMachineOrigin)
                    {
                        //if half of the vector is not in destination!
                        if(MainCollider.size.x * 0.5f > distanceMachineOrigin)
                        {
                            rotateInsteadOfTurn = true;
                        }
                    }
                }

                
                //stand turnaround
                if (_pathSought && Mathf.Abs(angle) > 120 || rotateInsteadOfTurn)
                {
                    // In-place turn when (_pathSought and |angle| > 120) or rotateInsteadOfTurn;
                    // && binds tighter than ||. The whole angle is applied in one step.
                    transform.Rotate(Vector3.up, angle);

                    // The first attached machine is detached and attached again after the instant
                    // rotation.
                    var machine = AttachedMachine();

                    if(machine != null)
                    {
                        Detach(machine, true, false);
                        Attach(machine);
                    }

                    // A target already under the vehicle after the turn is dropped, so the vehicle
                    // does not turn back to it.
                    if(CheckIfColliderContainsDestination(CurrentDestination))
                    {
                        PathPoints.Remove(CurrentDestination.Value);
                        if (CurrentDestination.HasValue)
                        {
                            lastDistance = PathFindingPoint.transform.position.XZDistance(CurrentDestination.Value);
                        }
                    }
                    return;
                }

                //rotated by angle
                SteeringAngle = angle * UnityEngine.Time.deltaTime * 3 * DrivingSpeedMultiplier;
                // Steering is weaker at low speed. At 30 degrees, deltaTime 0.02 and scale 1 the
                // first line gives 1.8 degrees, and at speed 1 this factor is 0.6, giving 1.08
                // degrees.
                SteeringAngle *= Mathf.Min(currentVelocity.magnitude * Time.deltaTime * 30, 1);

                if (CurrentDestination != null)
                {
                    var distancePathfindingOrigin = (PathFindingPoint.transform.position.XZDistance(CurrentDestination.Value));
                    // Applies only when the pathfinding point is closer to the target than both
                    // the collider length and 3 units.
                    if (distancePathfindingOrigin < MainCollider.size.z && distancePathfindingOrigin < 3)
                    {
                        float helper = Mathf.Min(1, Mathf.Abs(MainCollider.size.z - distancePathfindingOrigin));

                        // With length 4 and distance 2 the blend is 4/2 × 0.0005 × steeringHelper
                        // = 0.001 per frame, reaching the 0.25 cap after 250 frames.
                        var lerp = (MainCollider.size.z / Mathf.Abs(MainCollider.size.z - distancePathfindingOrigin)) * 0.0005f * (steeringHelper);

                        lerp = Mathf.Min(lerp, 0.25f);

                        SteeringAngle = Mathf.Lerp(SteeringAngle, angle, lerp);
                        steeringHelper++;
                    }
                    else
                    {
                        steeringHelper = 0;
                    }
                }
                else
                {
                    steeringHelper = 0;
                }


                transform.Rotate(Vector3.up, SteeringAngle);

                if(!GameManager.TrailerScene)
                {
                    if (SteeringWheel != null)
                    {
                        SteeringWheel.transform.localRotation = SteeringWheelRotation * Quaternion.AngleAxis(SteeringAngle, Vector3.up); ;
                    }
                }
                

                //set wheels rotations
                foreach (var wheel in Wheels.Where(item => (!SteerWithBackWheels && item.IsFront) || (SteerWithBackWheels && !item.IsFront)))
                {
                    wheel.TargetYRotation = Mathf.Clamp(SteeringAngle * 15, 0, 60);
                }
            }
            else
            {
                foreach (var wheel in Wheels.Where(item => item.IsFront))
                {
                    wheel.TargetYRotation = 0;
                }
            }

            // SpeedOverriden replaces the computed speed but still goes through the acceleration
            // and slowdown factors below.
            float targetedVelocity2 = DrivingSpeedMultiplier * velocity;

            if (SpeedOverriden != 0)
            {
                targetedVelocity2 = SpeedOverriden;
            }


            float slowdown = 1;

            //reduce velocity on turn
            if (IsPathMoving)
            {
                // Slowdown applies to turns sharper than 10 degrees or to the final point, within
                // 10 units: 4 units left gives 0.4, and 0.5 units gives max(0.1, 0.05) = 0.1.
                if (angle > 10 || angle < -10 || IsLastPoint)
                {
                    var distanceRemaining = PathFindingPoint.transform.position.XZDistance(CurrentDestination.Value);
                    if (distanceRemaining < 10)
                    {
                        slowdown = Mathf.Max(0.1f, distanceRemaining / 10); //function that does not drop to 0 too quick
                    }
                }
            }

            //slow down when machine in front on way
            var targetedVelocity = Vector3.zero;

            // SmoothDamp with a 0.5 s time eases the factor between 0 and 1, so following and
            // resuming are gradual.
            if (beTail)
            {
                this.accelerate = Mathf.SmoothDamp(this.accelerate, 0, ref this.accelerateVelocity, 0.5f);
            }
            else
            {
                this.accelerate = Mathf.SmoothDamp(this.accelerate, 1, ref this.accelerateVelocity, 0.5f);
            }

            Velocity = targetedVelocity2 * accelerate * slowdown;
            LastKnownVelocity = Velocity;
            // The direction mixes current vertical velocity with the heading, then is scaled back
            // to length Velocity. For example, (0, -2, 10) at Velocity 10 becomes about (0, -1.96,
            // 9.81).
            targetedVelocity = yVelocity + currentHeading.normalized * Velocity;

            targetedVelocity.Normalize();

            RigidBody.velocity = targetedVelocity * Velocity;

            Vector3 currentPos = transform.position;
            // Squared displacement per step divided by deltaTime; above 0.1 the engine state
            // switches from Idle to Low.
            float speed = (currentPos - _lastPos).sqrMagnitude;
            _lastPos = currentPos;
            var normSpeed = speed / Time.deltaTime;

            EngineState engineState = EngineState.Idle;
            if (normSpeed > 0.1f)
            {
                engineState = EngineState.Low;
            }

            if(engineState != this._engineState)
            {
                _engineState = engineState;

                string sound = string.Empty;
                switch (_engineState)
                {
                    case EngineState.Low:
                        sound = $"{EngineType.ToString()}_Engine_LowSpeedLoop_01";
                        break;
                    case EngineState.Idle:
                        sound = $"{EngineType.ToString()}_Engine_IdleLoop_01";
                        break;
                }
            }

            var diffAngle = lastTimeAngle - angle;

            // A change above 160 degrees means the target jumped from one side to the other, for
            // example from 170 to -175 degrees.
            if(Mathf.Abs(diffAngle) > 160)
            {
                //sometimes vehicle gets confused by changes between routes with same nodes
                //if it keeps happening we teleport it to destination
                if(CurrentDestination != null)
                {
                    // The target minus the pathfinding point's local offset is roughly where the
                    // vehicle origin would stand with its pathfinding point on the target.
                    var distanceCurToDest = (CurrentDestination.Value - PathFindingPoint.transform.localPosition);
                    var distanceCurToRealObject = distanceCurToDest.XZDistance(this.transform.position);

                    // Counts flips while the vehicle is more than 0.9 collider lengths from that
                    // spot. After 100 flips, or once within that distance, the vehicle is placed
                    // there at terrain height + 0.1.
                    if (distanceCurToRealObject > Collider.size.z * 0.9f && _stuckHelper < 100)
                        _stuckHelper++;
                    else
                    {
                        var teleportHeight = TerrainGenerator.SampleHeight(distanceCurToDest, true) + 0.1f;

                        var target = new Vector3(distanceCurToDest.x, teleportHeight, distanceCurToDest.z);

                        transform.position = target;

                        _stuckHelper = 0;
                    }
                }
            }
            
            lastTimeAngle = angle;
        }
        private Vector3 _lastPos = Vector3.zero;
        private Vector3 _currentVelocity = Vector3.zero;

        /// <summary>
        /// Null restores the offset saved in Awake; otherwise the point moves to a world position.
        /// </summary>
        public void SetPathFindingPointPosition(Vector3? position = null)
        {
            if (PathFindingPoint == null)
                return;

            if(position == null)
            {
                PathFindingPoint.transform.localPosition = _pathFindingPointOriginalPosition;
            }
            else
                PathFindingPoint.transform.position = position.Value;
        }

        public float GetDelayByVelocity(Vector3 position)
        {
            float distance = position.XZDistance(PathFindingPoint.transform.position);
            return GetDelayByVelocity(distance);
        }
        /// <summary>
        /// Seconds to cover a distance at the last applied speed: 20 units at 5 gives 4. With speed
        /// 0 the float division gives infinity.
        /// </summary>
        public float GetDelayByVelocity(float distance)
        {
            float _delay = distance / LastKnownVelocity;
            return _delay;
        }

        /// <summary>
        /// Updates lastDistance on every call except when the target is null or an attached machine
        /// reaches it first, so a call also changes state for the next one.
        /// </summary>
        public bool CheckDestinationReachedRaySphere(Vector3? destination, float distance)
        {
            if (destination == null)
                return false;

            float remainingDistance = PathFindingPoint.transform.position.XZDistance(destination.Value);

            var realDistance = Mathf.Abs(remainingDistance - lastDistance);

            // A target counts as reached within the radius, or when the distance changed by more
            // than what remains but by less than 2. For example, last 1.5 and now 0.6 gives a
            // change of 0.9 > 0.6.
            if (realDistance > remainingDistance && realDistance < 2 || remainingDistance < distance)
            {
                lastDistance = remainingDistance;
                return true;
            }

            lastDistance = remainingDistance;

            //gotta check it if some machine isn't reaching the destination place
            for (int i = 0; i < Sockets.Length; i++)
            {
                // Only the first socket with an attachment is tested; the break skips the rest.
                var socket = Sockets[i];
                if (socket.HasMachineAttached)
                {
                    if (PathFindingPoint.transform.position.XZPointInside(socket.AttachedMachine.transform.position, destination.Value))
                    {
                        return true;
                    }

                    break;
                }
            }

            return false;
        }
        /// <summary>
        /// Lifts the target to the collider's center height before testing the world bounds, so
        /// only X and Z matter. Failing that, it asks the attached machine when that machine is
        /// flagged as in front of the vehicle.
        /// </summary>
        public bool CheckIfColliderContainsDestination(Vector3? destination)
        {
            if (destination != null)
            {
                //check if this vehicle doesn't contain given point
                var collider = MainCollider;

                if (collider == null)
                    return false;

                var point = new Vector3(destination.Value.x, collider.center.y + collider.transform.position.y, destination.Value.z);

                if (collider != null)
                {
                    if (collider.bounds.Contains(point))
                    {
                        return true;
                    }
                }

                //check if this vehicle has attached machine and when it contains destination
                var machine = AttachedMachine();
                if(machine != null && machine.IsInFrontVehicle)
                {
                    return machine.CheckIfColliderContainsDestinationMachine(destination);
                }
                
            }

            return false;
        }

        public bool HasMachineAttached(Machine machine)
        {
            foreach (var socket in Sockets)
            {
                if (socket.HasMachineAttached && socket.AttachedMachine == machine)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when any attachment sits on a socket that is not a Header socket.
        /// </summary>
        public bool HasBackMachine
        {
            get
            {
                foreach (var socket in Sockets)
                {
                    if (socket.HasMachineAttached && socket.Type != MachineSocketBase.SocketType.Header)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Checked in FixedUpdate; a broken attachment stops the whole set from moving.
        /// </summary>
        public bool IsSetBroken
        {
            get
            {
                if (IsBroken)
                    return true;

                foreach (var socket in Sockets)
                {
                    if (socket.HasMachineAttached && socket.AttachedMachine.IsBroken)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool GetIsDeliveryVehicle()
        {
            return deliveryVehicle;
        }

        public override void Maintain()
        {
            base.Maintain();
        }

        /// <summary>
        /// Cancels a pending search, so no path result arrives for a destroyed object.
        /// </summary>
        private void OnDestroy()
        {
            if (_seeker != null)
                _seeker.CancelCurrentPathRequest(true);
            base.OnDestroy();
        }

        /// <summary>
        /// Reach radii for the approximation argument of the destination methods.
        /// </summary>
        public static float APPROXIMATION_DEFAULT = 1f;
        public static float APPROXIMATION_CLOSE = 1.5f;

        /// <summary>
        /// StopAllCoroutines also ends the speed loop and the external stuck check, and they do not
        /// resume until a new path search or OnEnable restarts them. PathFinished keeps FixedUpdate
        /// from braking again.
        /// </summary>
        public void Interrupt()
        {
            //end driving without any path end
            StopAllCoroutines();
            IsWaitingForPath = false;
            PathPoints.Clear();
            PathFinished = true;
        }

        public void RemoveTooltipAbove()
        {
            if (TooltipAbove != null)
            {
                this.TooltipAbove.RemoveAll();

                // Releases the building call served by this vehicle, as the path search does when
                // its wait ends.
                var call = LogisticManager.Instance.Calls.Where(item => item is BuildingCall).Cast<BuildingCall>().Where(item => item._vehicle == this).FirstOrDefault();

                if (call != null)
                {
                    call.NoPathForDelivery(true);
                }
            }
        }

        /// <summary>
        /// Measures from the pathfinding point to the nearest point of the field's bounds in XZ,
        /// against a default tolerance of 0.01.
        /// </summary>
        public bool IsOnField(Field field, float approximation = 0.01f)
        {
            var closestPoint = field.GetBounds().ClosestPoint(PathFindingPoint.transform.position);
            return closestPoint.XZDistance(PathFindingPoint.transform.position) <= approximation;
        }

        public Vector3 RotationPivot;

        private bool IsStuck;

        /// <summary>
        /// Up to ten recent positions; an eleventh sample is needed before IsStuck can become true.
        /// </summary>
        public List<Vector3> stuckPositionHelper = new List<Vector3>();

        /// <summary>
        /// The vehicle is stuck when every pair among the last ten samples lies within 1 unit in
        /// XZ, or 2 for external machines. It is called each physics step for own machines and once
        /// per second for external ones.
        /// </summary>
        public void CheckForStuck()
        {
            float stuckValue = ExternalMachine ? 2.0f : 1.0f;

            // Broken, parked or idle vehicles reset the history. The current position is still
            // added afterwards, so a new window starts.
            if (IsBroken || IsParked || !IsBusyExecutingCall || !IsBusyExecutingCall)
            {
                stuckPositionHelper.Clear();

                IsStuck = false;
            }

            stuckPositionHelper.Add(transform.position);

            // The first ten samples only fill the window. On the eleventh the oldest is dropped,
            // keeping ten for the pairwise test.
            if (stuckPositionHelper.Count() > 10)
                stuckPositionHelper.RemoveAt(0);
            else
            {
                IsStuck = false;
                return;
            }

            for (int i = 0; i < stuckPositionHelper.Count(); i++)
            {
                for (int j = stuckPositionHelper.Count() - 1; j >= 0; j--)
                {
                    if (i == j)
                        continue;

                    var distance = stuckPositionHelper[i].XZDistance(stuckPositionHelper[j]);

                    if (distance > stuckValue)
                    {
                        IsStuck = false;
                        return;
                    }
                }
            }

            IsStuck = true;
        }

        /// <summary>
        /// Only a working vehicle that the last stuck check marked as stuck may be teleported.
        /// </summary>
        public bool CanBeTeleport
        {
            get
            {
                if (IsStuck && !IsBroken)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// An optional destination replaces the stored one. Then the vehicle moves there and its
        /// path ends.
        /// </summary>
        public void Teleport(Vector3? Destination = null)
        {
            if (Destination != null)
            {
                WantedDestination = Destination.Value;
            }

            Debug.Log(Name + "want to be teleporting to position:" + WantedDestination);

            // Zero X and Z is treated as no destination, so nothing moves.
            if (WantedDestination.x == 0 && WantedDestination.z == 0)
                return;

            Debug.Log(Name + "is teleporting to position:" + WantedDestination);

            // Subtracts the pathfinding point's local offset from the target and places the origin
            // there at terrain height + 0.1.
            var distanceCurToDest = WantedDestination - PathFindingPoint.transform.localPosition;

            var teleportHeight = TerrainGenerator.SampleHeight(distanceCurToDest, true) + 0.1f;

            var target = new Vector3(distanceCurToDest.x, teleportHeight, distanceCurToDest.z);

            transform.position = target;

            FinishPathAfterTeleport();
        }

        Vector3 WantedDestination;

        private Path path;

        /// <summary>
        /// Clearing IsWaitingForPath releases a waiting search, and vehicleTeleported makes it
        /// leave its loop. PathFinished stops FixedUpdate from braking for this empty path.
        /// </summary>
        public void FinishPathAfterTeleport()
        {
            vehicleTeleported = true;
            IsWaitingForPath = false;
            PathPoints.Clear();
            stuckPositionHelper.Clear();
            PathFinished = true;
        }
    }
}
