/*
 * Keeps a list of world points for this object and treats the first one as the current
 * destination. It removes that point once the object comes within DestinationReachApproximation,
 * measured with XZDistance. It only tracks and draws targets and never moves the object. The list
 * is created in Start, so AddDestination before Start throws.
 */
using Assets.Scripts;
using UnityEngine;
using static Extensions;

public class StaffPathfinding : MonoBehaviour
{
    public bool HasDestination {
        get
        {
            return _destination.HasValue || (_destinations != null && _destinations.Count > 0);
        }
        }

    private Vector3? _destination;
    private System.Collections.Generic.List<Vector3> _destinations;
    public float DestinationReachApproximation = 0f;

    private void Start()
    {
        _destinations = new System.Collections.Generic.List<Vector3>();
        // Values below 0.5, including the default 0, are raised to 0.5.
        if (DestinationReachApproximation < .5f)
            DestinationReachApproximation = .5f;
    }

    private void Update()
    {
        if (!_destination.HasValue && _destinations.Count > 0)
            _destination = _destinations[0];
        DrawDebugLines();
        
        if (CheckDestinationReached(gameObject.transform.position, DestinationReachApproximation, _destination))
        {
            // Removes the first entry equal to the reached point, which is the one promoted from
            // index 0.
            _destinations.Remove(_destination.Value);
            _destination = null;
        }
    }

    public void AddDestination(Vector3 destination)
    {
        _destinations.Add(destination);
    }

    private void DrawDebugLines()
    {
        // currentPosition
        var currentPos = new Vector3(gameObject.transform.position.x, 0, gameObject.transform.position.z);
        // The red marker sits at the object's position flattened to y = 0; the yellow one marks
        // the current destination.
        ExtendedDebug.VerticalLine(Color.red, currentPos, 100f, 10f);

        if (!HasDestination || !_destination.HasValue) return;
        ExtendedDebug.VerticalLine(Color.yellow, _destination.Value, 100f, 10f);
    }

    private bool CheckDestinationReached(Vector3 currentPosition, float approximation, Vector3? destination)
    {
        if (!destination.HasValue) return false;
        return currentPosition.XZDistance(destination.Value) < approximation;
    }
}
