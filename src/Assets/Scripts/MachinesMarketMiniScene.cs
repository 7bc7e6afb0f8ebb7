/*
 * Shows one market machine on a turning ground, seen by a camera that draws into RenderTexture.
 * SpawnMachine replaces the container's child with a copy of the offered machine, centers it over
 * its box collider, tints it by durability and sets a camera target sized to that collider. Update
 * then turns the ground, eases the camera toward the target and freezes the machine's rigidbody
 * once it has settled. SetCameraNewPosition sets the same kind of target from a plain size instead
 * of a collider.
 */
using Assets.Scripts.Machines;
using UnityEngine;

/// <summary>
///     Used to visualizing marketMachines in VehiclesMarket
/// </summary>
public class MachinesMarketMiniScene : MonoBehaviour
{
    [Header("Scene objects")] public Camera Camera;

    public GameObject VehicleContainer;
    public GameObject Ground;

    [Header("Project objects")] public RenderTexture RenderTexture;

    [Header("Settings")] public float GroundRotationTime = 60;

    private bool _groundRotation;

    private float _time;

    private Vector3 _cameraInitialPosition;
    private Vector3? _cameraNewPosition;
    private Bounds _bounds;

    // Use this for initialization
    private void Start()
    {
        _time = 0;

        // Removes the container's first child at start, so the view stays empty until SpawnMachine
        // runs.
        if (VehicleContainer.transform.childCount > 0) Destroy(VehicleContainer.transform.GetChild(0).gameObject);

        Camera.targetTexture = RenderTexture;
        _cameraInitialPosition = Camera.transform.position;

        _groundRotation = true;
    }

    // Update is called once per frame
    private void Update()
    {
        // Unscaled time keeps the turntable moving even when Time.timeScale is zero.
        _time += Time.unscaledDeltaTime;

        // One full turn every GroundRotationTime seconds: with 60 and _time 75, 75 % 60 / 60 =
        // 0.25, which gives 90 degrees.
        if (_groundRotation)
            Ground.transform.localRotation =
                Quaternion.AngleAxis(360 * (_time % GroundRotationTime / GroundRotationTime), Vector3.up);

        DrawBounds(_bounds);

        if (_cameraNewPosition != null)
        {
            // Covers 30% of the remaining distance each frame, then snaps and clears the target
            // once within 0.05, so the easing ends.
            Camera.transform.position = Vector3.Lerp(Camera.transform.position, _cameraNewPosition.Value, 0.3f);
            if (Vector3.Distance(Camera.transform.position, _cameraNewPosition.Value) < 0.05f)
            {
                Camera.transform.position = _cameraNewPosition.Value;
                _cameraNewPosition = null;
            }
        }

        if (VehicleContainer.transform.childCount == 0)
            return;

        var rigidBody = VehicleContainer.transform.GetChild(0).GetComponent<Rigidbody>();
        if (rigidBody == null)
            return;

        // Once the spawned machine has practically stopped, with speed under 0.01, making it
        // kinematic means physics no longer moves it.
        var distance = rigidBody.velocity.Distance(Vector3.zero);
        if (distance < 0.01f)
            rigidBody.isKinematic = true;
    }

    private void DrawBounds(Bounds bounds)
    {
        var frontBottomLeftCorner = bounds.min;
        var backTopRightCorner = bounds.max;

        Debug.DrawLine(frontBottomLeftCorner, frontBottomLeftCorner + new Vector3(bounds.size.x, 0, 0));
        Debug.DrawLine(frontBottomLeftCorner + new Vector3(bounds.size.x, 0, 0),
            frontBottomLeftCorner + new Vector3(bounds.size.x, bounds.size.y, 0));
        Debug.DrawLine(frontBottomLeftCorner, frontBottomLeftCorner + new Vector3(0, bounds.size.y, 0));
        Debug.DrawLine(frontBottomLeftCorner + new Vector3(0, bounds.size.y, 0),
            frontBottomLeftCorner + new Vector3(bounds.size.x, bounds.size.y, 0));

        Debug.DrawLine(backTopRightCorner, backTopRightCorner - new Vector3(bounds.size.x, 0, 0));
        Debug.DrawLine(backTopRightCorner - new Vector3(bounds.size.x, 0, 0),
            backTopRightCorner - new Vector3(bounds.size.x, bounds.size.y, 0));
        Debug.DrawLine(backTopRightCorner, backTopRightCorner - new Vector3(0, bounds.size.y, 0));
        Debug.DrawLine(backTopRightCorner - new Vector3(0, bounds.size.y, 0),
            backTopRightCorner - new Vector3(bounds.size.x, bounds.size.y, 0));
    }

    public void ClearMachines()
    {
        foreach (Transform child in VehicleContainer.transform) Destroy(child.gameObject);
    }

    public void SpawnMachine(MarketMachine marketMachine)
    {
        // Keeps the previous machine's rotation, so the new one appears turned the same way.
        var rotation = VehicleContainer.transform.childCount > 0
            ? VehicleContainer.transform.GetChild(0).localRotation
            : Quaternion.identity;
        ClearMachines();

        var machine = marketMachine.Machine;

        var obj = Instantiate(machine);
        obj.transform.SetParent(VehicleContainer.transform, false);

        obj.ShopMachine = true;

        // The collider is read from the source machine, not the copy; its center x and z are
        // negated so the collider sits over the container origin, and the 0.1 lift raises it off
        // the ground.
        var collider = machine.GetComponent<BoxCollider>();
        if (collider == null)
            collider = machine.GetComponentInChildren<BoxCollider>();

        if (collider != null)
            obj.transform.localPosition = -new Vector3(collider.center.x, 0, collider.center.z);

        obj.transform.localPosition += Vector3.up * 0.1f;

        obj.transform.localScale = Vector3.one;

        obj.transform.localRotation = rotation;

        obj.CurrentDurability = marketMachine.OverridenDurability;

        // Blend amount rises as durability falls: durability 0.8 gives 0.2, and values outside
        // 0..1 clamp to 0 or 1.
        float alpha = Mathf.Clamp01(1f - obj.CurrentDurability);
        if (alpha <= 1.0f)
        {
            var meshes = obj.GetComponentsInChildren<MeshRenderer>();
            // The property is checked on shared materials but written through materials, which
            // gives this renderer its own material instances.
            foreach (var mr in meshes)
                for (var i = 0; i < mr.sharedMaterials.Length; i++)
                    if (mr.sharedMaterials[i].HasProperty("_BlendAmount"))
                        mr.materials[i].SetFloat("_BlendAmount", alpha);
        }

        // Handle camera position
        if (collider != null)
        {
            // The target sits at the collider's center height, backed off against the camera's
            // view direction by the framing distance.
            _bounds = new Bounds(collider.center, collider.size);
            var distance = GetDesiredDistanceFromCamera(Camera, _bounds);

            _cameraNewPosition = Ground.transform.position + new Vector3(0, collider.center.y, 0)
                                                           + -Camera.transform.forward * distance;
        }
    }

    public void SetCameraNewPosition(float distanceValue)
    {
        // Treats distanceValue as the side of a cube, so the target is raised by half of it.
        _bounds = new Bounds(Vector3.zero, Vector3.one * distanceValue);
        var distance = GetDesiredDistanceFromCamera(Camera, _bounds);

        _cameraNewPosition = Ground.transform.position + new Vector3(0, distanceValue / 2, 0)
                                                       + -Camera.transform.forward * distance;
    }

    /// <summary>
    /// Distance at which a sphere enclosing the box fits the camera's field of view: a 2x2x1 box
    /// has radius 1.5, and with fieldOfView 60 this is 1.5 / tan 30° ≈ 2.6.
    /// </summary>
    private float GetDesiredDistanceFromCamera(Camera camera, Bounds bounds)
    {
        var center = bounds.center;

        var radius = bounds.size.magnitude * 0.5f;

        var horizontalFOV = camera.fieldOfView * Mathf.Deg2Rad * 0.5f;

        return radius / Mathf.Tan(horizontalFOV);
    }
}
