/*
 * Chooses entry and exit points on a road segment by comparing z with From.z. A start at To sits
 * one unit further in +z and faces From; a start at From sits one unit back in -z, then moves 10
 * units toward To.
 */
using System;
using UnityEngine;

[Serializable]
public class RoadFromTo
{
    public Vector3 From, To;

    public void GetStartPosition(Vector3 destinationPosition, out Vector3 startPosition, out Vector3? forward)
    {
        if (destinationPosition.z > From.z)
        {
            startPosition = To + Vector3.forward;
            forward = (From - To).normalized;
        }
        else
        {
            startPosition = From - Vector3.forward;
            forward = (To - From).normalized;
            startPosition += forward.Value * 10;
        }
    }

    public void GetEndPosition(Vector3 startPosition, out Vector3 endPosition)
    {
        if (startPosition.z < From.z)
            endPosition = To - Vector3.forward;
        else
            endPosition = From + Vector3.forward;
    }
}
