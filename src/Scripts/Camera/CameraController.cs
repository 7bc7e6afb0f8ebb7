/*
 * Drives the main game camera from player input and scripted targets in two passes per frame.
 * Update reads mouse, keyboard and scroll input, moves and rotates the transform directly, and
 * records a requested zoom distance. LateUpdate then runs CameraUpdate, which eases the position
 * and forward vector towards any follow or head-camera target, animates the pending zoom, and
 * pushes the result above terrain, buildings and the edges of the playable area. Three modes share
 * these paths: the normal orbiting view, FreeCamera (photo mode), and a head camera that rides a
 * Staff's socket until BreakFollow or RestoreCam ends it. DisableCam and EnableCam save and
 * restore the pose around an orthographic view, while GetModel and LoadModel carry position and
 * rotation through saves.
 */
using Assets.Scripts.Models;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Assets.Scripts
{
    /// <summary>
    /// Main game camera
    /// </summary>
    public class CameraController : MonoBehaviour
    {
        private const float MIN_DISTANCE = 10f;
        private const float SMOOTH_TIME = 0.3f;
        /// <summary>
        /// Static, so the screen-edge setting is shared by every CameraController and Unity does
        /// not serialize it as a component field.
        /// </summary>
        [Header("Cam settings")]
        public static bool MoveOnScreenEdges = false;

        //Camera inverted 
        public static bool YInvert;

        // Is photomode camera
        public bool FreeCamera;

        /// <summary>
        /// Pose captured in Awake after the pitch is forced to 10 degrees; ResetCam puts both back.
        /// </summary>
        private Vector3 _initPos;

        private Quaternion _initRotation;

        /// <summary>
        /// Box collider on the same GameObject; CameraUpdate uses its extents as the box tested
        /// against buildings and machines, so the camera needs one.
        /// </summary>
        private BoxCollider _collider;

        /// <summary>
        /// Reset cam pivot to original position
        /// </summary>
        public void ResetCam()
        {
            transform.position = _initPos;
            transform.rotation = _initRotation;
        }

        /// <summary>
        /// time1 and time2 hold unscaled click times for SkipTextDouble; zero marks an empty slot.
        /// </summary>
        private float time1;

        private float time2;

        public float ScrollSpeed = 40f;

        /// <summary>
        /// Width in pixels of the screen border that triggers edge scrolling.
        /// </summary>
        public int ScrollArea = 100;

        /// <summary>
        /// MinHeight and MaxHeight normalise height: Height and the pitch lower limit divide by
        /// MaxHeight - MinHeight, and the zoom floor never goes below MinHeight.
        /// </summary>
        public int MaxHeight = 100;

        public int MinHeight = 100;

        //Camera min height when in photo mode
        public int PhotoModeMinHeight = 1;

        //How high above ground does camera hovers
        public int GroundSnapHeight = 10;

        /// <summary>
        /// Ground clearance used instead of GroundSnapHeight while FreeCamera or the head camera is
        /// active.
        /// </summary>
        public int GroundSnapHeightPhotoMode = 10;

        public float CamMovementSpeed = 1f; //Adjust camera movement speed multiplier
        public float CamRoationSpeed = 1f; //Adjust camera rotation speed multiplier

        public bool IsCamEnabled = true;
        public bool zoomToMouse = true;

        //If player manually was rotating camera to max angle
        private bool _wasMaxAngle = false;

        /// <summary>
        /// The sign of _scrollLength gives the zoom direction along forward; the zoom ends when
        /// _scrollCurrentLength reaches it or a bound is hit.
        /// </summary>
        private float _scrollLength = 0; //How much player requested zoom change
        private float _scrollCurrentLength = 0; //How much have we moved camera along z axis (relative coords)

        /// <summary>
        /// SmoothDamp velocity for moving towards _targetPosition, kept across frames so the easing
        /// stays continuous.
        /// </summary>
        private Vector3 smoothDampSpeed = Vector3.zero;
        private float _scrollAnimationVelocity = 0; //SmoothDamp(ref) variables for scroll
        /// <summary>
        /// Set in CameraUpdate when the terrain floor lifted the camera this frame, and cleared at
        /// the start of every CameraUpdate.
        /// </summary>
        private bool lastFrameFixed = false;

        /// <summary>
        /// Latches once the in-building viewpoint has been computed, so it is worked out only on
        /// entering a building, not every frame.
        /// </summary>
        private bool _headCamBuilding;
        /// <summary>
        /// While useTargetPosition is true, CameraUpdate moves towards _targetPosition until it is
        /// within 1 unit.
        /// </summary>
        private Vector3 _targetPosition = new Vector3();
        private bool useTargetPosition;
        /// <summary>
        /// Null means no rotation animation; otherwise CameraUpdate eases forward towards this
        /// vector.
        /// </summary>
        private Vector3? _targetForward;
        private Transform _followTarget; //Camera follows target
        private Vector3 _rotationAnimationVelocity; //SmoothDamp(ref) variables for rotating

        /// <summary>
        /// Non-null exactly while the head camera is active; IsHeadCam reads it.
        /// </summary>
        private Staff _headCameraStaff;

        /// <summary>
        /// _savedRotation is written by both SetHeadCam and DisableCam, so RestoreCam and EnableCam
        /// read whichever of those ran last.
        /// </summary>
        private Quaternion _savedRotation;
        private Vector3 _savedPosition;
        private float _savedHeight;
        private bool _follow;

        /// <summary>
        /// Bounding camera frustum
        /// </summary>
        public Plane[] FrustruPlanes { get; private set; }

        /// <summary>
        /// Returns false when GameManager.CameraController is null or Update has not yet computed
        /// the planes; otherwise it tests the box against the planes from the latest Update.
        /// </summary>
        public static bool IsInsideFrustum(Bounds b)
        {
            return GameManager.CameraController != null && GameManager.CameraController.FrustruPlanes != null &&
                   GeometryUtility.TestPlanesAABB(GameManager.CameraController.FrustruPlanes, b);
        }

        public Transform TransformCached;

        /// <summary>
        /// Cache some data
        /// </summary>
        public void Awake()
        {
            // Pitch is forced to 10 degrees before the initial pose is captured, so ResetCam
            // returns to that pitch rather than the scene's.
            TransformCached = transform;
            _collider = GetComponent<BoxCollider>();
            TransformCached.localEulerAngles = new Vector3(10, 0, 0);
            _initPos = transform.position;
            _initRotation = transform.rotation;
        }

        /// <summary>
        /// Main camera logic
        /// </summary>
        public void Update()
        {
            // Computed before the enable check so that IsInsideFrustum stays current while input
            // is disabled or a menu is open.
            FrustruPlanes = GeometryUtility.CalculateFrustumPlanes(Camera.main);

            if (!IsCamEnabled || MenuWindow.shown)
            {
                return;
            }

            // Cancel in head cam goes through BreakFollow, which leaves head cam via RestoreCam.
            if (IsHeadCam && InputExtension.IsCancel)
            {
                BreakFollow();
            }
            //Snap to terrain
            float terrainHeight = TerrainGenerator.SampleHeight(transform.position, true);
            // Terrain height plus clearance, but never below the clearance itself: terrain at -4
            // with clearance 10 gives 6, which is raised to 10.
            float clampRealHeight = terrainHeight + (FreeCamera ? GroundSnapHeightPhotoMode : GroundSnapHeight);

            if (clampRealHeight < (FreeCamera ? GroundSnapHeightPhotoMode : GroundSnapHeight))
            {
                clampRealHeight = FreeCamera ? GroundSnapHeightPhotoMode : GroundSnapHeight;
            }


            if (!IsHeadCam 
                && !FreeCamera 
                && !TerrainGenerator.IsPointInScrollBounds(transform.position, true))
            {
                SetCamToUserTerrain();
            }

            // desired collects this frame's movement in camera-local units. camSpeedHeight below
            // scales it by the square root of height above the floor over MaxHeight, clamped to
            // 0.01..1. For example, 25 above the floor with MaxHeight 100 gives sqrt(0.25) = 0.5,
            // and near the ground the factor never drops below 0.1.
            Vector3 desired = Vector3.zero;

            // Height based slower camera-speed
            float camSpeedHeight = Mathf.Sqrt(Mathf.Clamp((transform.position.y - clampRealHeight) / MaxHeight, 0.01f, 1));

            //Moving camera over screen edge
            if (!IsHeadCam
                && MoveOnScreenEdges
                && !Input.GetMouseButton(2)) //camera drag, take higher priority
            {
                // Edge scrolling works only while the pointer is inside the window. A pointer
                // within ScrollArea pixels of two edges adds both directions, and opposite edges
                // cancel when ScrollArea exceeds half the screen size.
                if (Input.mousePosition.x >= 0 && Input.mousePosition.y >= 0 && Input.mousePosition.x <= Screen.width - 1 && Input.mousePosition.y <= Screen.height - 1)
                {
                    if (Input.mousePosition.x >= Screen.width - ScrollArea)
                    {
                        desired += Vector3.right;
                    }

                    if (Input.mousePosition.x <= ScrollArea)
                    {
                        desired += Vector3.left;
                    }

                    if (Input.mousePosition.y >= Screen.height - ScrollArea)
                    {
                        desired += Vector3.forward;
                    }

                    if (Input.mousePosition.y <= ScrollArea)
                    {
                        desired += Vector3.back;
                    }

                    // 0.015 scales the unit directions to a step that Translate later multiplies
                    // by unscaled frame time.
                    desired *= CamMovementSpeed * 0.015f * camSpeedHeight;
                }
            }

            //Moving camera via input axis
            if (!IsHeadCam && !Console.IsVisible)
            {
                Vector3 axis = InputExtension.Axis;
                // Keyboard axes are dropped while a UI input has focus, so typing does not move
                // the camera.
                if (axis.magnitude > 0f && UiManager.Instance.IsAnyInputFocused)
                {
                    axis = Vector3.zero;
                }
                // Left Shift quadruples the step, 0.02 against 0.005.
                if (FreeCamera)
                {
                    desired += axis * CamMovementSpeed * (Input.GetKey(KeyCode.LeftShift) ? 0.02f : 0.005f) * camSpeedHeight;
                }
                else
                {
                    desired += axis * CamMovementSpeed * (Input.GetKey(KeyCode.LeftShift) ? 0.02f : 0.005f) * camSpeedHeight;
                }
            }


            //Calculate camera movement

            var initalPosition = transform.position;

            // Rotate movement relative to camera pitch
            desired = Quaternion.AngleAxis(transform.localEulerAngles.x, Vector3.left) * desired;

            // Rotate relative to camera yaw
            desired = transform.localRotation * desired * CamMovementSpeed;

            //Alter camera height according to mouse scroll wheel

            if (FreeCamera || IsHeadCam)
            {
                // Free camera only; the head camera's height comes from its target in
                // CameraUpdate. The wheel gives a ±1 step per frame and keypad keys override it;
                // scrolling up lowers the camera.
                if (!IsHeadCam)
                {
                    float heightIncrement = InputExtension.MouseScroll == 0 ? 0 : -Mathf.Sign(InputExtension.MouseScroll);
                    if (Input.GetKey(KeyCode.KeypadPlus))
                    {
                        heightIncrement = -0.1f;
                    }
                    else if (Input.GetKey(KeyCode.KeypadMinus))
                    {
                        heightIncrement = 0.1f;
                    }
                    
                    // The step uses fixedDeltaTime rather than frame time, so it is the same per
                    // frame whatever the frame rate. Left Shift raises the factor from SMOOTH_TIME
                    // (0.3) to 1.
                    var heightIncLen = CamMovementSpeed * (Input.GetKey(KeyCode.LeftShift) ? 1f : SMOOTH_TIME) * Time.fixedDeltaTime;
                    transform.position += Vector3.up * (heightIncrement * heightIncLen);
                }
                

                // when in photo mode, rotation is different

                float rot_y=0, rot_x=0;

                // Middle-mouse or Alt+right drag rotates with the mouse. Otherwise Q and E yaw,
                // ignored while UI input or the console is active. In this branch Q is checked
                // before E, so holding both yaws left.
                if (Input.GetMouseButton(2) || (Input.GetKey(KeyCode.LeftAlt) && Input.GetMouseButton(1)))
                {
                    rot_y = InputExtension.MouseHorizontalAxis * CamRoationSpeed;
                    rot_x = InputExtension.MouseVerticalAxis * CamRoationSpeed;
                }
                else if (!UiManager.Instance.IsAnyInputFocused && Input.GetKey(KeyCode.Q) && !Console.IsVisible)
                {
                    rot_y = -CamRoationSpeed * 0.5f * (Input.GetKey(KeyCode.LeftShift) ? 1f : 0.5f);
                }
                else if (!UiManager.Instance.IsAnyInputFocused && Input.GetKey(KeyCode.E) && !Console.IsVisible)
                {
                    rot_y = CamRoationSpeed * 0.5f * (Input.GetKey(KeyCode.LeftShift) ? 1f : 0.5f);
                }
                
                // Yaw turns around world up so the horizon stays level; pitch is applied in local
                // space.
                this.transform.Rotate(Vector3.up, rot_y * Time.fixedDeltaTime * 30f, Space.World);
                this.transform.Rotate(Vector3.left, rot_x * Time.fixedDeltaTime * 50);

            }
            else
            {
                // stops rotation jump when reached 90 x rotation

            float rot_y = 0, rot_x = 0;

            // In the normal view E is checked before Q, so holding both yaws right.
            if (Input.GetMouseButton(2) || (Input.GetKey(KeyCode.LeftAlt) && Input.GetMouseButton(1)))
            {
                rot_y = InputExtension.MouseHorizontalAxis * CamRoationSpeed;
                rot_x = InputExtension.MouseVerticalAxis * CamRoationSpeed;
            }
            else if (!UiManager.Instance.IsAnyInputFocused && Input.GetKey(KeyCode.E) && !Console.IsVisible)
            {
                rot_y = CamRoationSpeed * 0.5f * (Input.GetKey(KeyCode.LeftShift) ? 1f : 0.5f);
            }
            else if (!UiManager.Instance.IsAnyInputFocused && Input.GetKey(KeyCode.Q) && !Console.IsVisible)
            {
                rot_y = -CamRoationSpeed * 0.5f * (Input.GetKey(KeyCode.LeftShift) ? 1f : 0.5f);
            }
            
            

            if (rot_y != 0)
                {
                    // Orbit pivot distance: (y - MinHeight) / sin(pitch), since cos(90 - x) =
                    // sin(x), is how far along forward the view reaches the MinHeight plane,
                    // clamped to 0..MaxHeight. At y 60, MinHeight 10 and pitch 30 this is 50 / 0.5
                    // = 100, so the camera swings around the point 100 units ahead.
                    float currentHeight =  Mathf.Clamp( (transform.position.y - MinHeight) / Mathf.Cos((90 - transform.rotation.eulerAngles.x) * Mathf.Deg2Rad),0,MaxHeight);

                    var targetPoint = transform.forward * currentHeight + transform.position;

                    transform.RotateAround(targetPoint, Vector3.up, rot_y);
                    // Manual yaw or pitch ends any follow and releases the pitch lock that zooming
                    // out at the lower angle limit sets.
                    BreakFollow();
                    _wasMaxAngle = false;
                }
                else if(rot_x != 0)
                {
                    BreakFollow();
                    _wasMaxAngle = false;
                }
                
                float eAngles = transform.localEulerAngles.x;
                float eAnglesY = transform.localEulerAngles.y;
                float eAnglesZ = transform.localEulerAngles.z;

                // The lowest allowed pitch grows with height. With MinHeight 10, MaxHeight 110 and
                // y 35, smoothHeight is sqrt(0.25) = 0.5 and MinAngle is 5 + 30 = 35 degrees,
                // rising to 65 at MaxHeight.
                float smoothHeight = Mathf.Sqrt((transform.position.y - MinHeight) / (MaxHeight - MinHeight));
                eAngles -= rot_x;

                float MinAngle = 5 + 60 * smoothHeight;

                //Skipping if mouse is over GUI element
                if (!EventSystem.current.IsPointerOverGameObject())
                {
                    // Zoom input is read only when the pointer is not over UI, so using the wheel
                    // on panels does not zoom.
                    float curScroll = InputExtension.MouseScroll;

                    // Keypad keys give a fixed ±0.1 and skip the lock check below; wheel values
                    // are reduced to their sign.
                    if (Input.GetKey(KeyCode.KeypadMinus))
                    {
                        curScroll = -0.1f;
                    }
                    else if (Input.GetKey(KeyCode.KeypadPlus))
                    {
                        curScroll = 0.1f;
                    }
                    else
                    {
                        // Zooming out while already at the lowest pitch latches _wasMaxAngle. This
                        // pins the pitch to the current MinAngle on this and later frames, so the
                        // view stays at its lower limit as height changes, until manual rotation
                        // clears it.
                        if (curScroll < 0 && eAngles <= MinAngle)
                        {
                            //Skip when we are at max angle
                            _wasMaxAngle = true;
                        }
                    
                        if (Mathf.Abs(curScroll) > Mathf.Epsilon)
                        {
                            curScroll = Mathf.Sign(curScroll);
                        }
                    }


                    float finalScroll = curScroll * ScrollSpeed;

                    // Input in the same direction as a pending zoom extends its target by twice
                    // the step without restarting the animation. Input in the other direction, or
                    // with nothing pending, starts a new zoom from zero, tripled with Left Shift.
                    // With ScrollSpeed 40, two forward ticks give 40, then 40 + 80 = 120.
                    if (finalScroll * _scrollLength > 0)
                    {
                        _scrollLength += finalScroll * 2;
                    }
                    else if (finalScroll != 0)
                    {
                        _scrollLength = finalScroll * (Input.GetKey(KeyCode.LeftShift) ? 3f : 1f);
                        _scrollCurrentLength = 0;
                        _scrollAnimationVelocity = 0;
                    }
                    
                    if (_wasMaxAngle)
                    {
                        eAngles = MinAngle;
                    }
                }

                // Pitch stays between MinAngle and straight down, and roll is always zeroed.
                eAngles = Mathf.Clamp(eAngles, MinAngle, 90); //Can't look lower or higher
                eAnglesZ = 0;
                transform.localEulerAngles = new Vector3(eAngles, eAnglesY, eAnglesZ);
            }

            // desired has been counter-rotated by the pitch and then by the full local rotation;
            // with roll at zero these reduce to yaw only, so forward input moves along the ground
            // rather than into it. Any movement ends a follow.
            if (desired.magnitude != 0)
            {
                BreakFollow();
            }

            // Translate uses unscaled time, so the camera still moves when the time scale is zero.
            // In head cam, left clicks go to SkipTextDouble instead.
            if (!IsHeadCam)
            { 
                // Move (desired) relative to trasform.pos
                transform.Translate(desired * Time.unscaledDeltaTime, Space.World);
            }else if (Input.GetMouseButtonDown(0))
            {
                SkipTextDouble();
            }
            //If we somehow got out of playing space
            if (!IsHeadCam && !TerrainGenerator.IsPointInScrollBounds(transform.position, false))
            {
                // Leaving the scroll bounds drops any follow and snaps to the nearest point inside
                // the player area. A result within 1 unit of the world origin is not applied.
                _follow = false;
                _followTarget = null;
                Vector3 p = TerrainGrid.Instance.UserField.ClosestPointInsidePlayerArea(transform.position, false);
                if(p.magnitude > 1)
                    transform.position = p;
            }
        }

        /// <summary>
        /// Treats two left clicks less than a second apart as a double click that ends the head
        /// camera through BreakFollow. The first click fills time1, the second fills time2 and is
        /// tested, and a third clears both. Clicks at 10.0 and 10.4 differ by 0.4 and exit; clicks
        /// at 10.0 and 11.5 do not, and the next click resets.
        /// </summary>
        public void SkipTextDouble()
        {
            if (time1 < Mathf.Epsilon && time2 < Mathf.Epsilon)
            {
                time1 = Time.unscaledTime;
            }
            else if (time1 > Mathf.Epsilon && time2 < Mathf.Epsilon)
            {
                time2 = Time.unscaledTime;
            }
            else
            {
                time1 = 0;
                time2 = 0;
            }

            if (Mathf.Abs(time1 - time2) < 1.0f && Mathf.Abs(time1 - time2) > Mathf.Epsilon)
            {
                BreakFollow();
            }
        }

        /// <summary>
        /// Saves position and rotation; EulerAngles is not set here.
        /// </summary>
        public CameraSaveData GetModel()
        {
            return new CameraSaveData
            {
                Position = transform.position,
                Rotation = transform.rotation
            };
        }

        public void LoadModel(CameraSaveData model)
        {
            transform.position = model.Position;
            // A non-zero EulerAngles takes precedence over Rotation; an all-zero vector falls back
            // to Rotation.
            if (model.EulerAngles != Vector3.zero)
            {
                transform.eulerAngles = model.EulerAngles;
            }
            else
            {
                transform.rotation = model.Rotation;
            }
        }

        /// <summary>
        /// LateUpdate runs after every Update, so follow and head-camera targets moved in Update
        /// are read at their final positions for the frame.
        /// </summary>
        public void LateUpdate()
        {
            CameraUpdate();
        }

        /// <summary>
        /// Returns Vector3.zero when the ray misses the Terrain layer. The zoom code treats zero as
        /// no hit, so a real hit exactly at the origin is ignored as well.
        /// </summary>
        public Vector3 MouseGroundPosition()
        {
            RaycastHit hit;
            var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            if (Physics.Raycast(ray, out hit, Mathf.Infinity, LayerMask.GetMask("Terrain")))
            {
                var curPos = hit.point;
                return curPos;
            }
            return Vector3.zero;
        }
       
        /// <summary>
        /// Camera update on LateUpdate
        /// </summary>
        private void CameraUpdate()
        {
            // Works on a copy of the position and writes it once at the end, so each later step
            // (targets, zoom, building floor, terrain floor) builds on the previous step's result.
            lastFrameFixed = false;
            Vector3 localPosition = transform.position;

            if (!IsCamEnabled)
            {
                return;
            }

            // While following, the target position is recomputed from the followed transform every
            // frame.
            if (_follow && _followTarget != null)
            {
                MoveCameraInner();
            }

            if (IsHeadCam)
            {
                if (!_headCameraStaff.IsInBuilding)
                {
                    // Outside a building the camera sits 0.15 units in front of the staff's head
                    // socket and looks along it. Holding the middle mouse keeps the current
                    // forward, so the mouse can look around.
                    _targetForward = _headCameraStaff.StaffMesh.HeadCameraSocket.transform.forward;
                    _targetPosition = _headCameraStaff.StaffMesh.HeadCameraSocket.transform.position +
                                      _headCameraStaff.StaffMesh.HeadCameraSocket.transform.forward * 0.15f;
                    useTargetPosition = true;

                    //Set head cam like normal in mouse 3 is pressed
                    if (Input.GetMouseButton(2))
                    {
                        _targetForward = transform.forward;
                    }

                    _headCamBuilding = false;
                }
                else
                {
                    // On entering a building the viewpoint is computed once. It starts above the
                    // first road connector at the top of the main bounds, pulls back against the
                    // direction to the entrance by 20 horizontally and 15 vertically per unit of
                    // that direction, then aims at the entrance again from the new spot.
                    if (!_headCamBuilding)
                    {
                        _follow = false;
                        _scrollAnimationVelocity = 0;
                        _targetForward = null;

                        var connector = _headCameraStaff.CurrentBuilding.RoadConnectors[0];
                        _targetPosition = connector.transform.position; 
                        _targetPosition.y = _headCameraStaff.CurrentBuilding.MainBounds.max.y; 
                        _targetPosition = _headCameraStaff.CurrentBuilding.MainBounds.ClosestPoint(_targetPosition);
                        _targetForward =
                            (connector.Entrance.transform.position - _targetPosition).normalized;

                        _targetPosition -= Vector3.Scale(_targetForward.Value, new Vector3(20, 15, 20));
                        _targetForward = (connector.Entrance.transform.position - _targetPosition).normalized;
                    }

                    _headCamBuilding = true;
                }
            }

            if (useTargetPosition)
            {
                // Within 1 unit the target is finished with one lerp and dropped; a height gap
                // under 0.05 is ignored, so only x and z close. The factor is deltaTime times the
                // xz gap times 8: a 0.5 gap at 60 fps gives about 0.067.
                if (Vector3.Distance(_targetPosition, localPosition) < 1f)
                {
                    float deltaH = Mathf.Abs(_targetPosition.y - localPosition.y);
                    if (deltaH < 0.05f)
                    {
                        _targetPosition = new Vector3(_targetPosition.x, localPosition.y, _targetPosition.z);
                    }

                    float diff = Mathf.Abs(Extensions.XZDistance(localPosition, _targetPosition));
                    float speed = Time.deltaTime * diff * 8;
                    localPosition = Vector3.Lerp(localPosition, _targetPosition, speed);
                    useTargetPosition = false;
                }
                else
                {
                    // Farther away, SmoothDamp runs in unscaled time with 0.5 s smoothing for the
                    // head camera and 0.25 s otherwise.
                    if (IsHeadCam)
                    {
                        localPosition = Vector3.SmoothDamp(localPosition, _targetPosition, ref smoothDampSpeed, 0.5f,
                            Mathf.Infinity, Time.unscaledDeltaTime);
                    }
                    else
                    {
                        localPosition = Vector3.SmoothDamp(localPosition, _targetPosition, ref smoothDampSpeed, 0.25f,
                            Mathf.Infinity, Time.unscaledDeltaTime);
                    }
                }
            }

            if (_targetForward != null)
            {
                if (Vector3.Distance(_targetForward.Value, transform.forward) > float.Epsilon)
                {
                    // For the walking head camera, forward eases with a maximum speed of 2 and
                    // pitch is then zeroed, so only yaw follows the socket.
                    if (IsHeadCam && !_headCameraStaff.IsInBuilding)
                    {
                        transform.forward = Vector3.SmoothDamp(transform.forward,
                            _targetForward.Value,
                            ref _rotationAnimationVelocity,
                            0.5f,
                            2f,
                            Time.unscaledDeltaTime);
                        transform.rotation = Quaternion.Euler(0,
                            transform.rotation.eulerAngles.y,
                            transform.rotation.eulerAngles.z);
                    }
                    else
                    {

                        transform.forward = Vector3.SmoothDamp(transform.forward,
                            _targetForward.Value,
                            ref _rotationAnimationVelocity,
                            0.2f,
                            1e7f,
                            Time.unscaledDeltaTime);
                    }
                }
                else
                {
                    // Exact arrival clears the target, so later frames skip the rotation work.
                    _targetForward = null;
                }
            }

            // SmoothDamp moves the travelled length towards the requested one, and the camera
            // moves by this frame's difference.
            if (Mathf.Abs(_scrollLength) > 0.0001f)
            {
                float nextScrollValue = Mathf.SmoothDamp(
                    _scrollCurrentLength,
                    _scrollLength,
                    ref _scrollAnimationVelocity,
                    SMOOTH_TIME,
                    100000F,
                    Time.unscaledDeltaTime);
                var translateSpeed = transform.forward * (nextScrollValue - _scrollCurrentLength);

                // With zoomToMouse and a terrain hit, the direction is blended 80% towards the
                // point under the cursor and the step is scaled by 0.6.
                if (zoomToMouse)
                {
                    var mPos = MouseGroundPosition();
                    if (mPos != Vector3.zero)
                    {
                        Vector3 toZoom = (mPos - transform.position).normalized;
                        translateSpeed = Vector3.Lerp(transform.forward, toZoom, 0.8f) *
                                         (nextScrollValue - _scrollCurrentLength) * 0.6f; ;
                    }
                }

                Vector3 nextPosition = localPosition + translateSpeed;


                //If we are too close to terrain
                float terrainHeight = TerrainGenerator.SampleHeight(nextPosition, true);
                // The zoom floor is the higher of terrain plus GroundSnapHeight and MinHeight:
                // terrain 5, clearance 10 and MinHeight 20 give 20.
                float clampHeight = terrainHeight + GroundSnapHeight;
                float clamReshHeight = Mathf.Max(clampHeight, MinHeight);

                // Hitting any bound, or arriving at the requested length, cancels the whole
                // pending zoom; otherwise the step is committed and the travelled length advanced.
                bool nullifyScroll = false;
                if (!TerrainGenerator.IsPointInScrollBounds(nextPosition, false))
                {
                    nullifyScroll = true;
                    // We can't go out of bounds
                    Vector3 p = TerrainGrid.Instance.UserField.ClosestPointInsidePlayerArea(nextPosition, false);
                    if (p.magnitude > 1)
                    {
                        localPosition = p;
                    }
                    BreakFollow();
                }
                else if (nextPosition.y < clamReshHeight)
                {
                    //Too close
                    nullifyScroll = true;
                    localPosition = new Vector3(nextPosition.x, clamReshHeight, nextPosition.z);
                }
                else if (Mathf.Abs(_scrollCurrentLength - _scrollLength) < 0.0001f)
                {
                    //We already passed
                    nullifyScroll = true;
                }
                else
                {
                    localPosition = nextPosition;
                    _scrollCurrentLength = nextScrollValue;
                }

                if (nullifyScroll)
                {
                    _scrollLength = 0;
                    _scrollCurrentLength = 0;
                    _scrollAnimationVelocity = 0;
                }
            }

            //Look for building height
            Collider[] cols = Physics.OverlapBox(localPosition, _collider.bounds.extents, transform.rotation,
                LayerMask.GetMask("Building", "Machine"));
            float lowestSideHeight = _collider.bounds.min.y;
            // The overlap box uses the camera collider's extents and rotation at the new position.
            // Each building or machine collider in it, except those tagged animalsBuilding and a
            // Building's MainCollider outside head cam, lifts the camera to 0.5 above its top.
            for (var i = 0; i < cols.Length; i++)
            {
                var col = cols[i];
                if (col.gameObject.tag == "animalsBuilding") { continue; }

                var component = col.gameObject.GetComponentInParent<Building>();
                //Get rid of main collider.
                //Buildings away from yards must be ignored
                if (component != null && !IsHeadCam && component.MainCollider == col)
                {
                    continue;
                }

                if (localPosition.y < col.bounds.max.y + .5f)
                {
                    localPosition = new Vector3(localPosition.x, col.bounds.max.y + .5f, localPosition.z);
                }
            }

            float terrainHeightReal = TerrainGenerator.SampleHeight(localPosition, true);
            // Head cam always uses the photo-mode clearance; other modes use their own clearance
            // above terrain, never less than the clearance itself.
            float boundHeight = IsHeadCam
                ? Mathf.Max(terrainHeightReal + GroundSnapHeightPhotoMode, GroundSnapHeightPhotoMode)
                : Mathf.Max(terrainHeightReal + (FreeCamera ? GroundSnapHeightPhotoMode : GroundSnapHeight),
                    (FreeCamera ? GroundSnapHeightPhotoMode : GroundSnapHeight));

            // Below the floor, FreeCamera snaps at once, while other modes close 5% of the gap per
            // frame.
            if (localPosition.y < boundHeight)
            {
                lastFrameFixed = true;
                localPosition = Vector3.Lerp(localPosition, new Vector3(localPosition.x, boundHeight, localPosition.z),
                    FreeCamera ? 1f : 0.05f);
            }

            transform.position = localPosition;
        }

        /// <summary>
        /// Break camera follow
        /// </summary>
        public void BreakFollow()
        {
            // Clears every movement target. In head cam it also leaves head cam through
            // RestoreCam, so movement input, manual rotation or an out-of-bounds zoom all end the
            // head view.
            useTargetPosition = false;
            _targetForward = null;
            _follow = false;
            _followTarget = null;
            if (IsHeadCam)
            {
                RestoreCam();
            }
        }

        private void MoveCameraInner(Vector3? target = null)
        {
            float y = transform.position.y;
            // hypLen is the horizontal distance from the camera to where its view meets the y = 0
            // plane, y / tan(pitch). The offset places the camera that far behind the target along
            // its yaw, at its current height; at y 50 and pitch 45 it lands 50 units behind.
            float hypLen = y / Mathf.Tan(transform.rotation.eulerAngles.x * Mathf.Deg2Rad);

            var offset = new Vector3(0, 0, -hypLen);
            offset = Quaternion.AngleAxis(transform.rotation.eulerAngles.y, Vector3.up) * offset;

            Vector3 tPos;

            if (target != null)
            {
                tPos = new Vector3(target.Value.x, y, target.Value.z) + offset;
            }
            else
            {
                // Without a target argument, _followTarget must be set.
                tPos = new Vector3(_followTarget.position.x, y, _followTarget.position.z) + offset;
            }


            _targetPosition = tPos;
            useTargetPosition = true;
        }

        public void MoveCamera(Transform target, bool follow = false)
        {
            // With follow true, the target is recomputed each LateUpdate until BreakFollow;
            // otherwise this is a one-shot move.
            _follow = follow;
            _followTarget = target;
            _scrollAnimationVelocity = 0;
            MoveCameraInner();
        }

        public void MoveCamera(Vector3 target)
        {
            // One-shot move; _followTarget is left as it was but is no longer followed.
            _follow = false;
            MoveCameraInner(target);
        }

        public void MoveCameraForce(Vector3 target)
        {
            // Jumps at once; the building and terrain floors in the next CameraUpdate can still
            // lift it.
            transform.position = target;
        }

        /// <summary>
        /// Point where camera is looking
        /// </summary>
        public Vector3 LookingPoint
        {
            get
            {
                // Same reach formula as the orbit pivot, but measured from y = 0 instead of
                // MinHeight, and clamped to 0..MaxHeight.
                float currentHeight = Mathf.Clamp((transform.position.y) / Mathf.Cos((90 - transform.rotation.eulerAngles.x) * Mathf.Deg2Rad), 0, MaxHeight);

                return transform.forward * currentHeight + transform.position;
            }
        }

        public void SetHeadCam(Staff staff)
        {
            _headCamBuilding = false;
            // Switching straight from one staff to another restores the previous one first, so its
            // head camera is switched off and the saved rotation and height come from the normal
            // view. Only rotation and height are saved; x and z stay wherever the head camera
            // leaves them.
            if (!IsHeadCam)
            {
                time1 = 0;
                time2 = 0;
            }
            else
            {
                RestoreCam();
            }
            _savedRotation = transform.rotation;
            _savedHeight = transform.position.y;
            _headCameraStaff = staff;
            _headCameraStaff.SetHeadCamera(true);
            GameManager.UIModelView.Menu.EscInfoShow(true, true, "PressEscPhotoMode");
        }

        public bool IsHeadCam
        {
            get { return _headCameraStaff != null; }
        }

        public void RestoreCam()
        {
            if (_headCameraStaff != null)
            {
                _headCameraStaff.SetHeadCamera(false);
                GameManager.UIModelView.Menu.EscInfoShow(false, true, "PressEscPhotoMode");
            }

            // Without an active head camera, this only reapplies the saved rotation and height.
            _headCameraStaff = null;
            transform.rotation = _savedRotation;
            transform.position = new Vector3(transform.position.x, _savedHeight, transform.position.z);
        }

        public float Height
        {
            // 0 at MinHeight and 1 at MaxHeight; the value falls outside that range when the
            // camera is lower or higher.
            get { return (transform.position.y - MinHeight) / (MaxHeight - MinHeight); }
        }

        public void SetCamToUserTerrain(bool y = false)
        {
        }

        private int cullMask;

        public void DisableCam(Vector3 pos, Quaternion rot, float ortoSize)
        {
            // Saving only while enabled keeps a second DisableCam from overwriting the pose to
            // return to. The view switches to orthographic with every layer rendered, and the old
            // mask is kept in cullMask.
            if (IsCamEnabled)
            {
                _savedPosition = transform.position;
                _savedRotation = transform.rotation;
                IsCamEnabled = false;
                transform.position = pos;
                transform.rotation = rot;
                Camera.main.orthographic = true;
                Camera.main.orthographicSize = ortoSize;
                cullMask = Camera.main.cullingMask;
                Camera.main.cullingMask = int.MaxValue;
            }
        }

        public void EnableCam()
        {
            // Restores without checking, so it expects a prior DisableCam; orthographicSize stays
            // as DisableCam set it.
            transform.position = _savedPosition;
            transform.rotation = _savedRotation;
            IsCamEnabled = true;
            Camera.main.orthographic = false;
            Camera.main.cullingMask = cullMask;
        }

        public void TakeScreenshot(SaveData data)
        {
            // The thumbnail is 120 pixels wide and keeps the screen's aspect: at 1920x1080 the
            // height is 1080 × 0.0625 = 67.5, rounded to 68.
            int resWidth = 120;
            var downscaling = (float)resWidth / Screen.width;
            int resHeight = Mathf.RoundToInt(Screen.height * downscaling);
            var tmpImage = new Texture2D(resWidth, resHeight, TextureFormat.RGB24, false);
            // Renders the main camera once into a temporary target and reads it back. It then
            // resets the camera target and the active texture before encoding to JPG and releasing
            // the temporary texture.
            var renderTarget = RenderTexture.GetTemporary(tmpImage.width, tmpImage.height, 24);
            Camera.main.targetTexture = renderTarget;
            Camera.main.Render();
            RenderTexture.active = renderTarget;
            tmpImage.ReadPixels(new Rect(0, 0, renderTarget.width, renderTarget.height), 0, 0);
            Camera.main.targetTexture = null;
            RenderTexture.active = null;
            data.Screen = tmpImage.EncodeToJPG();
            RenderTexture.ReleaseTemporary(renderTarget);
        }

        public float DistanceToPoint(Vector3 pos, bool xz = false)
        {
            if (xz)
            {
                // Reads TransformCached, which Awake sets.
                return TransformCached.position.XZDistance(pos);
            }
            return TransformCached.position.Distance(pos);
        }

        public void DefaultCameraPosition()
        {
            // Looks at the first owned user field's collider centre from height 75, pitched 35
            // degrees with yaw -90.
            var center = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Where(TerrainGrid.Instance.UserField.UserFields,
                item => item.Owned)).Collider.bounds.center;
            transform.localEulerAngles = new Vector3(35f, -90f, 0f);
            transform.position = new Vector3(center.x, 75, center.z);
        }
    }
}
