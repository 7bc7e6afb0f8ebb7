/*
 * Turns a building's child objects whose names mention door, gate, entrance or slideup into
 * entrances. Each entrance gives waypoints along its forward axis and animates opening and
 * closing. Opening is reference-counted: each open request adds a keeper and each Close removes
 * one. Only the first keeper starts the open animation, and only the last one starts closing.
 * Doors and gates swing 90 degrees about their local forward axis, slide-up entrances rise by
 * their mesh height, and plain entrances open instantly. A ten-second fallback marks the entrance
 * open if the animation stalls. A second one resets the keepers and closes the entrance ten
 * seconds after it opened, unless a new open or a Close stops it first. Start caches the closed
 * pose and the waypoint axis.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

public class Entrance : MonoBehaviour
{
    private float _distanceFromEntrance = 1f;

    #region Read-only variables
    private Vector3 _center;
    private Vector3 _forward;

    private Vector3 _closedPosition;
    private Vector3 _openedPosition;

    private Quaternion _closedRotation;
    private Quaternion _openedRotation;

    /// <summary>
    /// Inside waypoint
    /// </summary>
    public Vector3 WaypointInside
    {
        get { return GetWaypoint(true); }
    }

    /// <summary>
    /// Outside waypoint
    /// </summary>
    public Vector3 WaypointOutside
    {
        get { return GetWaypoint(false); }
    }

    public Vector3 WaypointOutsideForAttaching
    {
        // The result is 10 units outside, then 10 more units sideways along forward turned -90
        // degrees about Y. For a forward of +Z that is center - 10Z - 10X.
        get { return GetWaypoint(false, 10) + Quaternion.Euler(0, -90, 0) * _forward * 10; }
    }

    #endregion

    public static Entrance[] CreateAllTypes(GameObject parentGameObject)
    {
        var entranceGameObjects = parentGameObject.FindChildrenWithNameContains(false, true, "door", "gate", "entrance", "slideup");
        // Children whose names contain "destroyed" are excluded.
        entranceGameObjects = entranceGameObjects.Where((item) => !item.name.Contains("destroyed")).ToList();
        var createdEntrances = new Entrance[entranceGameObjects.Count];
        if (entranceGameObjects.Count > 0)
        {
            for (var i = 0; i < entranceGameObjects.Count; i++)
            {
                createdEntrances[i] = Create(entranceGameObjects[i]);
            }
        }

        return createdEntrances;
    }

    public static Entrance Create(GameObject entranceGameObject)
    {
        if (entranceGameObject == null)
        {
            return null;
        }

        var existingEntranceScript = entranceGameObject.GetComponent<Entrance>();
        // An existing component is reused, so calling Create twice does not add duplicates.
        var entranceScript = existingEntranceScript != null ? existingEntranceScript : entranceGameObject.AddComponent<Entrance>();

        // Type
        entranceScript.Type = EntranceType.Entrance;
        // Matching ignores case and goes in this order. A name containing both "door" and "gate"
        // becomes a Door, and names matching none of the words stay Entrance.
        if (entranceGameObject.name.ToLower().Contains("door"))
        {
            entranceScript.Type = EntranceType.Door;
        }
        else if (entranceGameObject.name.ToLower().Contains("gate"))
        {
            entranceScript.Type = EntranceType.Gate;
        }
        else if (entranceGameObject.name.ToLower().Contains("slideup"))
        {
            entranceScript.Type = EntranceType.SlideUp;
        }

        // Waypoint distance from forward
        if (entranceGameObject.name.ToLower().Contains("near"))
        {
            entranceScript._distanceFromEntrance = 1f;
        }

        return entranceScript;
    }

    public enum EntranceType
    {
        Entrance, Door, Gate, SlideUp
    }

    private void Start()
    {
        // Center
        _center = transform.position;

        var meshRenderer = GetComponent<MeshRenderer>();
        if (meshRenderer != null)
        {
            // The world-space center of the rendered mesh is preferred over the pivot.
            _center = meshRenderer.bounds.center;
        }

        // Forward
        _forward = transform.up;
        // Local up is scaled by the normalized local scale and then normalized again, so a
        // non-uniform scale tilts the axis.
        _forward.Scale(transform.localScale.normalized);
        _forward.Normalize();

        _closedRotation = transform.localRotation;
        // The open pose is the closed pose turned -90 degrees about the local Z axis.
        _openedRotation = _closedRotation * Quaternion.AngleAxis(-90, Vector3.forward);

        _closedPosition = transform.localPosition;
        var meshObject = GetComponent<MeshRenderer>();
        if (meshObject != null)
        {
            // The open height is the mesh's full height, twice its extents.
            _openedPosition = _closedPosition + Vector3.up * meshObject.bounds.extents.y * 2;
        }
    }

    public bool isOpen;

    public EntranceType Type;

    public RoadConnector RoadConnector;

    // Entrance fn

    private int keepers;
    public IEnumerator Open()
    {
        // OpenInner runs on its own, and the caller resumes after 0.3 seconds whether or not the
        // entrance is open yet.
        StartCoroutine(OpenInner());

        yield return new WaitForSeconds(0.3f);
    }

    Coroutine OpeningFallbackCo;

    IEnumerator OpeningFallback()
    {
        yield return new WaitForSeconds(10);
        isOpen = true;
    }
 
    IEnumerator OpenInner()
    { 
        if (OpeningFallbackCo != null)
            StopCoroutine(OpeningFallbackCo);
         // Every request restarts the ten-second timer that forces isOpen.
         OpeningFallbackCo = StartCoroutine(OpeningFallback());




        // A new opener cancels any close in progress and the pending auto-close.
        if (closing != null)
            StopCoroutine(closing);
        if (closingFallback != null)
            StopCoroutine(closingFallback);
        keepers += 1;

        // Later openers only wait on isOpen.
        if (keepers == 1)
            StartCoroutine(OpenCoroutine());
  

        yield return new WaitUntil(() => isOpen);

    }
    Coroutine closingFallback;
   
    public IEnumerator CloseFalback()
    {
        yield return new WaitForSeconds(10);
        // All keepers are dropped, so later Close calls cannot close the entrance a second time.
        keepers = 0;
        yield return CloseCoroutine();

    }
    Coroutine closing;
    public void Close()
    {
        keepers -= 1;
        // Extra Close calls are clamped here so the count never goes below zero.
        if (keepers < 0)
            keepers = 0;
        if (keepers == 0)
        {
            if (closingFallback != null)
                StopCoroutine(closingFallback);
            closing = StartCoroutine(CloseCoroutine());
        }
    }
  
    public IEnumerator OpenCoroutine()
    {
        if (Type == EntranceType.Entrance)
        {
            isOpen = true;
            if (OpeningFallbackCo != null)
                StopCoroutine(OpeningFallbackCo);
            yield break;
        }
        else if (Type == EntranceType.SlideUp)
        {
            yield return new WaitForSeconds(3f);
            while (Mathf.Abs(transform.localPosition.y - _openedPosition.y) > 0.01f)
            {
                yield return null;
                // Each frame covers 3% of the remaining distance when timeScale is 1, stopping
                // within 0.01 units. A timeScale of 0 freezes it.
                transform.localPosition = Vector3.Lerp(transform.localPosition, _openedPosition, 0.03f * Time.timeScale);
            }
        }
        else
        {
            while (Mathf.Abs(Quaternion.Angle(transform.localRotation, _openedRotation)) > 1f)
            {
                yield return null;
                // The rotation moves 3 degrees per frame when timeScale is 1, so a 90-degree swing
                // takes about 30 frames and ends within 1 degree.
                transform.localRotation = Quaternion.RotateTowards(transform.localRotation, _openedRotation, 3f * Time.timeScale);
            }
        }
        isOpen = true;
        if (OpeningFallbackCo != null)
            StopCoroutine(OpeningFallbackCo);
        // Once open, the entrance closes itself after ten seconds unless that timer is stopped.
        closingFallback = StartCoroutine(CloseFalback());
    }

    public IEnumerator CloseCoroutine()
    {
        if (!isOpen)
            yield break;
        yield return new WaitUntil(() => isOpen);
        // isOpen turns false as soon as closing starts, before the three-second delay.
        isOpen = false;
        if (Type == EntranceType.Entrance)
        {
            yield break;
        }
        if (Type == EntranceType.SlideUp)
        {
            yield return new WaitForSeconds(3f);
            while (Mathf.Abs(transform.localPosition.y - _closedPosition.y) > 0.01f)
            {
                yield return null;
                transform.localPosition = Vector3.Lerp(transform.localPosition, _closedPosition, 0.03f * Time.timeScale);
            }
        }
        else
        {
            yield return new WaitForSeconds(3f);
            while (Mathf.Abs(Quaternion.Angle(transform.localRotation, _closedRotation)) > 1f)
            {
                yield return null;
                transform.localRotation = Quaternion.RotateTowards(transform.localRotation, _closedRotation, 3f * Time.timeScale);
            }
        }
         
    }

    /// <summary>
    /// Returns a waypoint limit distance from entrance
    /// </summary>
    /// <param name="inside">If true will return a point inside the building, otherwise will return a point outside it</param>
    /// <param name="distance">Distance from entrance to the waypoint</param>
    /// <returns>Waypoint</returns>
    public Vector3 GetWaypoint(bool inside, float distance = 0)
    {
        // A distance of 0 means the default distance is used.
        if (distance == 0)
            distance = _distanceFromEntrance;

        // The inside point is three times as far as the outside point: with distance 1, inside is
        // center + 3 forward and outside is center - forward.
        var wp = _center + _forward * distance * (inside ? 3 : -1);
        if (wp.magnitude < 10)
        {
            // An error is logged for waypoints within 10 units of the world origin.
            Debug.LogError("Wrong waypoint on " + this.RoadConnector.building.name + " - > " + name);
        }
        return wp;
    }

    /// <summary>
    /// Gizmos for the editor
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        // Draw lines
        var wp = _center + _forward * _distanceFromEntrance * 1;
        Gizmos.color = Color.blue;
        // Vertical lines from height 0 to 300 mark the points one default distance ahead of and
        // behind the center.
        Gizmos.DrawLine(new Vector3(wp.x, 0, wp.z), new Vector3(wp.x, 300, wp.z));

        wp = _center + _forward * _distanceFromEntrance * -1;
        Gizmos.DrawLine(new Vector3(wp.x, 0, wp.z), new Vector3(wp.x, 300, wp.z));
    }
}
