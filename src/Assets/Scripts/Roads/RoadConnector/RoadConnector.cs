/*
 * Links a building's entrance to the road network and paints road texture between them. While the
 * building is a placement preview, Update finds overlapping road colliders each frame. It assigns
 * the building to newly touched roads, unassigns it from roads no longer touched, and colors the
 * projector green when connected and red otherwise. Build removes the projector and sets RoadPoint
 * to the A* point on the nearest road, or to the connector's own position. BuildFinished paints
 * terrain from the entrance to the nearest road through DrawRoad. OnDestroy restores the terrain
 * and unassigns any roads still held.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using UnityEngine;

public class RoadConnector : MonoBehaviour
{
	#region Fields

	public Building building;
	public BoxCollider Collider;
	public BoxCollider ExtraCollider;

	public Entrance Entrance;

	public Vector3 Dir;
	public Projector Projector;
	/// <summary>
	/// Shared by all connectors and loaded once, on the first Awake.
	/// </summary>
	static Projector ProjectorPrefab;

    /// <summary>
    /// Roads the building is currently assigned to; Update keeps this in step and OnDestroy
    /// releases it.
    /// </summary>
    List<Road> roads;

    /// <summary>
    /// Pathfinding target set by Build.
    /// </summary>
    public Vector3 RoadPoint;

    /// <summary>
    /// From and To are opposite corners of the painted rectangle and Tex is its texture; Clear uses
    /// them to restore the terrain.
    /// </summary>
    public Vector3 From;
    public Vector3 To;
    public string Tex;

    public bool forceRedraw;
	
	#endregion
	#region Private Fields

	/// <summary>
	/// Road colliders found in the latest Update; ConnectToRoad is true when any exist.
	/// </summary>
	protected List<Collider> _colliders = new List<Collider>();

	#endregion

	void Awake()
	{
        roads = new List<Road>();
		gameObject.layer = LayerMask.NameToLayer("RoadConnector"); 
		Collider = GetComponent<BoxCollider>();
		if (Collider == null)
		{
			Collider = gameObject.AddComponent<BoxCollider>();
			// The added collider is a trigger, so it detects overlaps without blocking anything.
			Collider.isTrigger = true;
			MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
			if (meshRenderer != null)
			{
				Bounds bounds = Collider.bounds;
				bounds.SetMinMax(meshRenderer.bounds.min, meshRenderer.bounds.max);
				Destroy(meshRenderer);
			}
			else
			{
				// 3.9f is required to prevent placing Road Connector over Tiles with Road
				Collider.size = new Vector3(3.9f, 3.9f, 3.9f);
				Collider.center = Vector3.zero;
			}
		}
		
		if (ProjectorPrefab == null)
		{
			ProjectorPrefab = Resources.Load<Projector>("RoadConnectorProjector");
		}
		// Each connector gets its own projector, 10 units above it, starting red for not yet
		// connected.
		Projector = Instantiate(ProjectorPrefab);
		Projector.transform.SetParent(transform, false);
		Projector.transform.localPosition = new Vector3(0, 10f, 0);
		Projector.orthographicSize = 2f;
		Projector.material.SetColor("_Color", Color.red);
	}

	public void Start()
	{
		// Points the projector straight down, with Dir as its up axis.
		Projector.transform.rotation = Quaternion.LookRotation(Vector3.down, Dir);
		Projector.transform.localPosition = new Vector3(0, 10f, 0);
	}

    public void Build()
    {
        if (Projector != null && Projector.gameObject != null)
        {
            Destroy(Projector.gameObject);
        }

        if (Entrance != null)
        {
            // Uses the collider's world center with half its local size as extents, filtered to
            // the Roads layer.
            var hit = Physics.OverlapBox(Collider.bounds.center, Collider.size / 2, Quaternion.identity, UnityEngine.LayerMask.GetMask("Roads"));

            if (hit.Any())
            {
                // Picks the road whose collider center is closest in the XZ plane.
                var road = hit.OrderBy(item => item.bounds.center.XZDistance(transform.position)).FirstOrDefault().GetComponent<Road>();
                RoadPoint = road.GetAStarPoint(Entrance.transform.position); 
            }
            else
            {
                RoadPoint = transform.position;
            }
        }
        else
        {
            RoadPoint = transform.position;
        }
    }

    public void BuildFinished()
    {
        if (Entrance != null)
        {
            var hit = Physics.OverlapBox(Collider.bounds.center, Collider.size / 2, Quaternion.identity, UnityEngine.LayerMask.GetMask("Roads"));

            if (hit.Any())
            {
                Road road = hit.OrderBy(item => item.bounds.center.XZDistance(transform.position)).FirstOrDefault().GetComponent<Road>();

                DrawRoad(road);
            }
        }
    }

    public void DrawRoad(Road r)
    {
        if (gameObject == null)
        {
            return;
        }



        // The first child with a BoxCollider becomes ExtraCollider; the children are rescanned on
        // each call.
        for (int i = 0; i < gameObject.transform.childCount; i++)
        {
            ExtraCollider = gameObject.transform.GetChild(i).GetComponent<BoxCollider>();

            if (ExtraCollider != null)
            {
                break;
            }
        }

        // Nothing is painted while the building is under construction.
        if (building.IsBeingBuilt)
        {
            return;
        }
        var dir = r.transform.position - Entrance.transform.position;

        // Keeps only the larger horizontal axis so the painted strip is axis-aligned: a road
        // offset of (3, 0, 8) from the entrance becomes (0, 0, 8).
        if (Mathf.Abs(dir.x) < Mathf.Abs(dir.z))
        {
            // remove X
            dir.x = 0;
        }
        else
        {
            //remove Z
            dir.z = 0;
        }
        dir.y = 0;

        var normDir = dir.normalized;

        // Offset of 2 units perpendicular to the strip on each side, making it about 4 units wide.
        var vecToMove = Quaternion.Euler(0, 90, 0) * normDir * 2; 

        var from = Entrance.transform.position - vecToMove;

        var to = Entrance.transform.position + dir + vecToMove;

        From = from;
        // Stops half a road width plus 0.5 short of the road's position; for a road Size of 4,
        // that is 2.5 units short.
        To = to - normDir * (r.Size / 2 + 0.5f);
        Tex = r.TextureName;

        if (ExtraCollider != null)
        {
            // With an extra collider, the area becomes that collider's box grown to reach the
            // road's near edge, and its min and max corners replace From and To.
            var endPoint = r.transform.position - normDir * r.Size / 2f;

            var b = new Bounds(ExtraCollider.bounds.center, ExtraCollider.bounds.size);
            b.Encapsulate(endPoint);

            To = b.min;
            From = b.max;
        }

        DrawRoad2();
    }

    void DrawRoad2()
    {
        TerrainGenerator.RestoreTextureOnSelection(From, To, false, (cell, z, x) =>
                {

                    // Each cell in the rectangle gets weight 1 on the road texture and 0 on every
                    // other layer.
                    var splatIndex = TerrainGenerator.GetSplatTextureIndex(Tex);
                    for (int s = 0; s < TerrainGenerator.AlphamapLayers; s++)
                    {
                        if (s == splatIndex)
                        {
                            cell.SplatMaps[z, x, s] = 1;
                        }
                        else
                        {
                            cell.SplatMaps[z, x, s] = 0;
                        }
                    }
                });

        // Clears terrain details across the same rectangle.
        TerrainGenerator.ClearDetails(From, To, true);
    }

    void Clear()
    {
        // An empty Tex means nothing was painted, so there is nothing to restore.
        if (!string.IsNullOrEmpty(Tex))
        {
            TerrainGenerator.RestoreTextureOnSelection(From, To, true);
            
            TerrainGenerator.ResetDetails(From, To);
        }
    }
    public void Destroy()
    {
        Destroy(gameObject);
    }

	
    void OnDestroy()
    {
        Clear();

        if (roads != null)
        {
            foreach (var road in roads)
            {
                road.Unassign(building.gameObject);
            }
            roads.Clear();
        }
    }

    public void Update()
	{
		// Road detection runs only for placement previews.
		if (building.IsSelector == false)
		{
			return;
        }
        var prev = ConnectToRoad;

        // The overlap is not layer-filtered; IsRoad decides which hits count.
        var hit = Physics.OverlapBox(Collider.bounds.center, Collider.size / 2);
		_colliders.Clear();
        var oldRoads = new List<Road>(roads);
        roads.Clear();
		foreach (var h in hit)
		{
			if (h.gameObject.IsRoad())
			{
                _colliders.Add(h);

                var road = h.gameObject.GetComponent<Road>();

                if (road != null && !roads.Contains(road))
                {
                    roads.Add(road);

                    // Remove returns false for a road not held last frame, so only new roads get
                    // Assign; roads still in oldRoads after the loop are no longer touched and get
                    // Unassign.
                    if (!oldRoads.Remove(road))
                    {
                        road.Assign(building.gameObject);
                    }
                }
            }
		}
        foreach (var oldRoad in oldRoads)
        {
            oldRoad.Unassign(building.gameObject);
        }
        // The color is rewritten when forceRedraw is set, or when the connection state changed and
        // a projector exists.
        if (forceRedraw || prev != ConnectToRoad && Projector != null)
        {
            forceRedraw = false;
            Projector.material.SetColor("_Color", ConnectToRoad ? Color.green : Color.red);
        }


    }


    public bool IsConnectedToRoad()
    {
        // Same overlap test as Update, but it changes no state.
        var hit = Physics.OverlapBox(Collider.bounds.center, Collider.size / 2);
        foreach (var h in hit)
        {
            if (h.gameObject.IsRoad())
            {
                return true;
            }
        }
        return false;
    }

	public bool ConnectToRoad
	{
		get { return _colliders.Any(); }
	}
}
