using UnityEngine;

/// <summary>
/// Able to move and rotate. Either with a wheelcollider, or just a collider directly
/// </summary>
public class Wheel : MonoBehaviour
{
	/// <summary>
	/// The parent machine of this wheel
	/// </summary>
	private Machine _parent;

	/// <summary>
	/// If parent machine and is a Vehicle, this is set
	/// </summary>
	private Assets.Scripts.Machines.Vehicle _parentAsVehicle;

	/// <summary>
	/// Last position for lerping in cases where the wheel has no support
	/// </summary>
	public Vector3? _lastPosition;

	/// <summary>
	/// Transform doing the actual rotation and traveling with the wheelcollider
	/// </summary>
	public Transform MeshTransform;

	/// <summary>
	/// Wheel collider driving this wheel, if any
	/// </summary>
	public WheelCollider Collider;

	/// <summary>
	/// The optional mesh on the forward wheels, for actually rotating
	/// </summary>
	public GameObject WheelCoverMesh;

	/// <summary>
	/// Is the wheel part of the front set (visually offset on wheel axis)
	/// </summary>
	public bool IsFront; //is the wheel part of the front axis
	public WheelCollider wheelRefCollider;

	/// <summary>
	/// Collider used when there is no wheel collider
	/// </summary>
	public CapsuleCollider SimpleCollider;

	/// <summary>
	/// Original position of the meesh
	/// </summary>
	private Vector3 _initialMeshPosition;

	/// <summary>
	/// Yaw angle multiplier, related to the wheel size
	/// </summary>
	private float L;

	/// <summary>
	/// Angle for visual mesh to rotate at (forward wheels)
	/// </summary>
	public float TargetYRotation;

	/// <summary>
	/// Unprocessed yaw rotation rate
	/// </summary>
	private float yRotation;

	/// <summary>
	/// Velocity used by the yaw smoothing
	/// </summary>
	private float yRotationVelocity;

	private void Awake()
	{
		// Captured before the mesh is reparented, while localPosition is still relative to its
		// original parent.
		_initialMeshPosition = MeshTransform.localPosition;
		_parent = GetComponentInParent<Machine>();
		_parentAsVehicle = _parent as Assets.Scripts.Machines.Vehicle;

		if (Collider != null)
			Collider.ConfigureVehicleSubsteps(5, 12, 15);
		if (Collider != null)
		{
			// The mesh follows the collider's transform, so the zero localPosition set below puts
			// it at the collider's centre.
			MeshTransform.SetParent(Collider.transform);
			// L is degrees of spin per unit of travel, 360 over the circumference. With radius 0.5
			// the circumference is about 3.14, so L is about 114.6. The radius must not be zero.
			L = 360 / (2 * Mathf.PI * Collider.radius);
		}
		else
		{
			// Without a WheelCollider, SimpleCollider must be assigned or this throws.
			MeshTransform.SetParent(SimpleCollider.transform);
			L = 360 / (2 * Mathf.PI * SimpleCollider.radius);
		}

		MeshTransform.localPosition = Vector3.zero;
	}

	/// <summary>
	/// Each frame, move and rotate
	/// </summary>
	private void LateUpdate()
	{
		// If this is not connected to a vehicle or is not moving, we don't need any logic here
		if (_parent == null || _parent.RigidBody.isKinematic)
			return;

		// If the parent moves, then rotate
		if (_parent.LastDistance > Mathf.Epsilon)
		{
			// With L = 114.6, moving 0.1 units turns the mesh about 11.5 degrees around its local
			// X axis.
			MeshTransform.Rotate(_parent.LastDistance * L, 0, 0);
		}

		if (Collider != null)
		{
			if (Collider.GetGroundHit(out WheelHit hit))
			{
				// The wheel centre sits one radius above the contact point. X and Z stay where the
				// collider put them.
				float yPos = hit.point.y + Collider.radius;
				MeshTransform.position = new Vector3(MeshTransform.position.x, yPos, MeshTransform.position.z);
				// Stored in local space so the fallback below can lerp toward the collider centre.
				_lastPosition = MeshTransform.localPosition;
			}
			else if(_lastPosition.HasValue)
			{
				// Bumped too high from collision, lerp back to the center
				MeshTransform.localPosition = Vector3.Lerp(_lastPosition.Value, Vector3.zero, Time.deltaTime);
				// The lerp starts from the stored value each frame, so it eases toward zero by a
				// deltaTime fraction per frame.
				_lastPosition = MeshTransform.localPosition;
			}
		}
	}

	public void Update()
	{
		if (TargetYRotation == 0)
			return;

		yRotation = Mathf.SmoothDamp(yRotation, TargetYRotation, ref yRotationVelocity, 0.2f);
		// Yaw is relative to the parent's forward, not world space. _parent must be set here.
		transform.forward = Quaternion.AngleAxis(yRotation, Vector3.up) * _parent.transform.forward;

		// Optionally rotate the wheel visual cover - only have support for front wheels of a vehicle
		if (WheelCoverMesh != null)
		{
			WheelCoverMesh.transform.forward = transform.forward;
		}
	}

	/// <summary>
	/// Set brake for this wheel only
	/// </summary>
	/// <param name="brakeTorque"></param>
	public void SetBrake(int brakeTorque = 1000)
	{
		if (Collider != null)
		{
			// Drive torque is cleared so it does not work against the brake.
			Collider.motorTorque = 0;
			Collider.brakeTorque = brakeTorque;
		}
	}

	/// <summary>
	/// Signed yaw between two vectors, from -180 to 180. The sign comes from the Y of the cross
	/// product.
	/// </summary>
	private float AngleWithNegatives(Vector3 from, Vector3 to)
	{
		var angle = Vector3.Angle(from, to);
		var cross = Vector3.Cross(from, to);

		if (cross.y < 0)
			angle = -angle;

		return angle;
	}
}
