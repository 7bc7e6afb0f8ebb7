/*
 * Eases a camera's GameObject towards a destination, in both position and view direction, each
 * frame. Focus targets a GameObject and Move targets a fixed position and forward; both reset the
 * position velocity, arm both axes and enable the component. Update applies SmoothDamp to position
 * and to the camera's forward separately, finishing each axis when it is close unless pinned, and
 * disables the component once neither destination is set. Interrupt switches axes off without
 * clearing the destination. Start must run first to fetch the Camera that Update rotates.
 */
using UnityEngine;

/// <summary>
/// This class can smoothly focus camera on target
/// </summary>
[AddComponentMenu("Scripts/Camera/FocusCameraMovement")]
public class FocusCameraMovement : MonoBehaviour
{
    private const float MIN_DISTANCE = 10f;
    private const float SMOOTH_TIME = 0.3f;

    private Camera _camera;
    // Current camera velocity
    private Vector3 _velocity;
    private Vector3 _forwardVelocity;
    private bool _movement;
    private bool _rotation;

    // Focus fields:
    private GameObject _focusedObject;
    private bool _pinToObject;
    private float _minDistance;
    // Shared
    private float _smoothTime;

    // Move fields:
    private Vector3? _destinationPos;
    private Vector3? _destinationForward;

   
    /// <summary>
    /// The destination is the object's x and z at the camera's current height, looking at the
    /// object. A focused object takes priority over any stored Move destination. With pinToObject
    /// the axes never finish, so the camera keeps tracking a moving object.
    /// </summary>
    public void Focus(GameObject focusedObject, float minDistance = MIN_DISTANCE, bool pinToObject = false, float smoothTime = SMOOTH_TIME)
    {
        _focusedObject = focusedObject;
        _minDistance = minDistance;
        _pinToObject = pinToObject;
        _smoothTime = smoothTime;
        _velocity = Vector3.zero;
        _movement = true;
        _rotation = true;

        enabled = true;
    }

    public void Move(Vector3 targetPos, Vector3 targetForward, float smoothTime = SMOOTH_TIME)
    {
        _destinationPos = targetPos;
        _destinationForward = targetForward;
        _focusedObject = null;
        _smoothTime = smoothTime;
        _velocity = Vector3.zero;
        _movement = true;
        _rotation = true;

        _pinToObject = false;
        _minDistance = 0f;

        enabled = true;
    }

    /// <summary>
    /// Sets each axis to the given flag, so calling with the defaults stops both.
    /// </summary>
    public void Interrupt(bool movement = false, bool rotation = false)
    {
        _movement = movement;
        _rotation = rotation;
    }

    // Use this for initialization
    public void Start()
    {
        _camera = GetComponent<Camera>();
    }
    
    // Update is called once per frame
    void Update()
    {
        Vector3 destinationPos = transform.position;
        Vector3 destinationForward = _camera.transform.forward;
        if (_focusedObject != null)
        {
            destinationPos = _focusedObject.transform.position;
            destinationPos.y = transform.position.y;
            destinationForward = (_focusedObject.transform.position - destinationPos).normalized;
        }
        else if (_destinationPos != null && _destinationForward != null)
        {
            destinationPos = (Vector3) _destinationPos;
            destinationForward = ((Vector3) _destinationForward).normalized;
        }
        else
        {
            enabled = false;
            return;
        }

        if (_movement)
        {
            float dist = Vector3.Distance(transform.position, destinationPos);

            // Stops minDistance short of the destination: 25 away with a minimum of 10 moves 15.
            // When closer than the minimum, the delta is negative and MoveTowards backs away.
            destinationPos = Vector3.MoveTowards(transform.position, destinationPos, dist - _minDistance);
            Vector3 interp = Vector3.SmoothDamp(transform.position, destinationPos, ref _velocity, _smoothTime);
            // Snaps and stops the axis within 0.01 units; rotation below finishes within 0.1
            // degrees.
            if (!_pinToObject && Vector3.Distance(destinationPos, interp) < 0.01f)
            {
                transform.position = destinationPos;
                _movement = false;
            }
            else
            {
                transform.position = interp;
            }
        }
        
        if (_rotation)
        {
            Vector3 interp = Vector3.SmoothDamp(_camera.transform.forward, destinationForward, ref _forwardVelocity, _smoothTime);
            if (!_pinToObject && Vector3.Angle(destinationForward, interp) < 0.1f)
            {
                _camera.transform.forward = destinationForward;
                _rotation = false;
            }
            else
            {
                _camera.transform.forward = interp;
            }
        }
    }
}
