/*
 * Collects the water-crossing segments and road tiles of one bridge and then builds it in one
 * pass. FinalizeBridge lifts every segment to a shared deck height taken from the terrain beyond
 * both ends, places and turns a ramp at each end, clears terrain details and updates the
 * pathfinding graph over the ramps' bridge colliders, and moves segments, roads and ramps under
 * one new Bridge object. From, r and the lists must be filled before FinalizeBridge is called;
 * RoadsManager.MakeBridge does this as water tiles arrive.
 */
using System.Collections.Generic;
using UnityEngine;

// ReSharper disable once CheckNamespace

public class BridgeContainer
{
    public bool hasOffset;
    public Vector3 From;
    public Vector3 To;

    /// <summary>
    /// Road whose Size and BridgeRamp prefab set the ramp spacing and model; MakeBridge assigns the
    /// first tile of the bridge here.
    /// </summary>
    public Assets.Scripts.Road r;
    
    public List<GameObject> Segments;
    public List<Assets.Scripts.Road> Roads;
    
    public BridgeContainer()
    {
        Segments = new List<GameObject>();
        Roads = new List<Assets.Scripts.Road>();
    }
    
    public void FinalizeBridge()
    {
        // Coinciding ends or no segments leave the segments inactive and create no ramps.
        if(To == From || Segments.Count == 0)
            return;

        var dt = (To - From).normalized;

        if (Segments.Count == 1)
        {
            dt = Segments[0].transform.forward;
        }

        // Height probes are one road width square and 400 tall; with From (10,0,0), direction +X
        // and Size 4 the first probe centres at (8,0,0).
        var size = new Vector3(r.Size, 400, r.Size);

        var posi = From - dt * r.Size / 2f;
        var posi2 = To + dt * r.Size / 2f;
            
        var firstHeight = TerrainGenerator.MinHeight(new Bounds(posi, size), 0.3f);
        var secHeight = TerrainGenerator.MinHeight(new Bounds(posi2, size), 0.3f);

		// Ramps sit a full width beyond the ends, so in that example mapEnd goes to x 6.
		posi = From - dt * r.Size;
		posi2 = To + dt * r.Size;
		
        // Deck height is the lower end height clamped to 0..100 plus 1.75: ends at 3.2 and 2.5
        // give 4.25, and a negative end gives 1.75.
        var height = Mathf.Clamp(Mathf.Min(firstHeight, secHeight), 0, 100) + 1.75f;

        foreach (var segment in Segments)
        {
            // A destroyed segment stops the whole method, so later segments stay inactive and no
            // ramps are made.
            if(segment == null)
                return;
            segment.transform.position = new Vector3(segment.transform.position.x, height, segment.transform.position.z);
            segment.SetActive(true);
        }
        

        var mapEnd = GameObject.Instantiate(r.BridgeRamp, RoadsManager.roadsContainer);

        mapEnd.transform.position = new Vector3(posi.x, height, posi.z);

        var map = GameObject.Instantiate(
                r.BridgeRamp,
                RoadsManager.roadsContainer);

        map.transform.position = new Vector3(posi2.x, height, posi2.z);

        var rotate = dt.x != 0;
        if (rotate)
        {
            mapEnd.transform.Rotate(Vector3.up, 90);  
            map.transform.Rotate(Vector3.up, 90);
        }

        // Ramps end up facing opposite ways: a direction with positive x+z turns the To-side ramp
        // by 180 degrees, otherwise the From-side ramp.
        rotate = (dt.x + dt.z) > 0;
        if (rotate)
        {
           map.transform.Rotate(Vector3.up, 180);
        }
        else
        {
            mapEnd.transform.Rotate(Vector3.up, 180);
        }
        
        var boundsA = new Bounds();
        var boundsC = new Bounds();
        foreach (var col in map.GetComponentsInChildren<Collider>())
        {
            if (col.gameObject.layer == LayerMask.NameToLayer("Bridges"))
            {
                // Default Bounds are centred at the origin, so the first collider seeds the box;
                // encapsulating straight into the default would stretch it to the origin.
                if (boundsA.center == Vector3.zero)
                {
                    boundsA = new Bounds(col.bounds.center, col.bounds.size);
                }

                boundsA.Encapsulate(col.bounds);

                if (boundsC.center == Vector3.zero)
                {
                    boundsC = new Bounds(col.bounds.center, col.bounds.size);
                }

                boundsC.Encapsulate(col.bounds);

            }
        }

        foreach (var col in mapEnd.GetComponentsInChildren<Collider>())
        {
            if (col.gameObject.layer == LayerMask.NameToLayer("Bridges"))
            {
                if (boundsA.center == Vector3.zero)
                {
                    boundsA = new Bounds(col.bounds.center, col.bounds.size);
                }

                boundsA.Encapsulate(col.bounds);

                if (boundsC.center == Vector3.zero)
                {
                    boundsC = new Bounds(col.bounds.center, col.bounds.size);
                }

                boundsC.Encapsulate(col.bounds);
            }
        }
        
        TerrainGenerator.ClearDetails(boundsC.min, boundsC.max, false);
        TerrainGrid.Instance.UpdateAstar(new Pathfinding.GraphUpdateObject(boundsA){resetPenaltyOnPhysics = false, addPenalty = 0});
        
        var bridge = new GameObject("Bridge");
        bridge.transform.SetParent(RoadsManager.roadsContainer);

        var br = bridge.AddComponent<Bridge>();
        
        if (Roads.Count > 0) br.IsDestroyable = Roads[0].IsDestroyable;

        // worldPositionStays false keeps each child's local coordinates, and the bridge is then
        // placed at the world origin, so children keep their positions as long as the roads
        // container they came from sits at the origin too.
        foreach (var go in Segments)
        {
            go.transform.SetParent(bridge.transform, false);
        }

        foreach (var road in Roads)
        {
            road.transform.SetParent(bridge.transform, false);
        }
        map.transform.SetParent(bridge.transform, false);
        mapEnd.transform.SetParent(bridge.transform, false);

        bridge.transform.position = Vector3.zero;
    }
}
