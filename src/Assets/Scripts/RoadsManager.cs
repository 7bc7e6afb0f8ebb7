/*
 * Places, removes and looks up road tiles and batches the pathfinding updates they cause. MakeRoad
 * handles one tile at r.From: a longer span is handed to a new copy starting one tile further, an
 * overlapping tile is replaced unless it is asphalt, and the tile joins a BridgeContainer over
 * water or repaints the terrain and queues a penalty change on land. DestroyRoad and MakeRoad
 * queue graph updates in boundsToUpdate and boundsToUpdate2, and UpdateAStar restarts a coroutine
 * that flushes both a second later. NewRoadSelector and CreateMasterRoad turn TerrainGrid line
 * selections into roads, and GetNearest scans the Roads list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts;
using Assets.Scripts.Models;
using UnityEngine;

// ReSharper disable once CheckNamespace

public class RoadsManager : UnitySingleton<RoadsManager>
{
	/// <summary>
	/// Set by Init from the first grid graph's initial penalty; multiplies Road.Penalty into graph
	/// penalty units.
	/// </summary>
	public static int PenaltyMultiplier{ get; private set; }

    public List<Assets.Scripts.Road> Roads;
    public static bool UpdateIdentity = false;

    /// <summary>
    /// Size and price of the road type last loaded by NewRoadSelector.
    /// </summary>
    public static float RoatPrice;
    public static float RoatSize;
	/// <summary>
	/// Pending penalty additions keyed by amount; bounds with the same amount merge, so two removed
	/// roads of penalty 50 become one box.
	/// </summary>
	public Dictionary<int, Bounds> boundsToUpdate = new Dictionary<int, Bounds>();
	/// <summary>
	/// GraphUpdateObjects queued by MakeRoad; both queues are emptied only by SetScanAstar.
	/// </summary>
	public List<Pathfinding.GraphUpdateObject> boundsToUpdate2 = new List<Pathfinding.GraphUpdateObject>();

	public static Transform roadsContainer = null;

	private Coroutine update;
	public Action Scanned;

    public BridgeContainer bridgeContainer;

    private float Size = 4;

    private void Awake()
    {
        
    }

    public override void Init()
    {
        Roads = new List<Road>();

        // Without an active AstarPath, Init returns after creating the list and skips base.Init.
        var ng = AstarPath.active;

		if (ng == null) {
			return;
		}
			
        var g = ng.graphs[0] as Pathfinding.GridGraph;

        PenaltyMultiplier = (int) g.initialPenalty;

		base.Init();
    }

    /// <summary>
    /// Returns true when the span was longer than one tile and its remainder went to a new
    /// instance, including when an asphalt tile then blocks this one.
    /// </summary>
    public bool MakeRoad(Road r, string textureFrom, string textureTo, Action onEnd = null, bool updateAStar = true)
    {
        if (roadsContainer == null) {
            var go = new GameObject ();
			go.name = "Roads";
            roadsContainer = go.transform;
			roadsContainer.SetParent (GameManager.UserObjectsRoot.transform);
        }

		var onlyOneRoad = false;

        r.To.x = Mathf.Round(r.To.x);
        r.To.z = Mathf.Round(r.To.z);

        r.From.x = Mathf.Round(r.From.x);
        r.From.z = Mathf.Round(r.From.z);

        var start = r.From;
        
        Size = r.Size;
        
        var offset = Size / 2f;
        // Tile count including both ends: From (0,0,0), To (12,0,0) and Size 4 give 4, so the copy
        // starts at (4,0,0) and this tile keeps only its own square.
        var length = start.XZDistance(r.To) / Size + 1;
        if (length > 1)
        {
            var newFrom = r.From + r.Direction * Size;
            var go = Instantiate(r, roadsContainer,false);
			go.transform.position = Vector3.zero;
            go.Init(newFrom, r.To, r.Direction, r.TextureName, r.TextureName, onEnd);
            
            r.To = r.From;
			onlyOneRoad = true;
        }

        var dt = Quaternion.Euler(0, 90, 0) * r.Direction;

		// The probe has half-extent Size/4 around From (a 2 by 2 box for Size 4); an asphalt tile
		// there stops placement before this tile is positioned or listed, and any other road is
		// destroyed at once with its scaled penalty kept for the new update, the last one found
		// winning.
		var cols = Physics.OverlapBox(r.From, Vector3.one * offset/2f, Quaternion.identity, LayerMask.GetMask("Roads"));

		var penaltyToAdd = 0;
		foreach (var col in cols) {
			var road = col.GetComponent<Road> ();
			if (road != null) {
				if (road.TextureName == "AsphaltRoad") {
					return onlyOneRoad;
				}
				penaltyToAdd = (int) (road.Penalty * PenaltyMultiplier);
				Roads.Remove (road);
				DestroyImmediate (road.gameObject);
			}
		}
			
        var leftDown = new Vector3(-offset, 0, -offset);
        var leftUp = new Vector3(-offset, 0, offset);
        var rightDown = new Vector3(offset, 0, -offset);
        var rightUp = new Vector3(offset, 0, offset);

        // A little under one tile wide so the box stays inside its own square; the height of 8 is
        // replaced once terrain height is known.
        var size = new Vector3(Size - Constant.BoundsSizeEpsilon, 8, Size - Constant.BoundsSizeEpsilon);

        r.transform.position = r.From;

        var bounds = new Bounds(Vector3.zero, size);
        var box = r.gameObject.GetComponent<BoxCollider>();
        box.size = bounds.size;
        box.center = bounds.center;
        box.isTrigger = true;

        var minHeight = TerrainGenerator.MinHeight(box.bounds, 0);
        var maxHeight = TerrainGenerator.MaxHeight(box.bounds);
        
        // The tile is raised to half the highest terrain under it, and the box is made tall enough
        // for that height before the water test.
        r.From.y = maxHeight/2;
        
		r.transform.position = new Vector3(r.transform.position.x, r.From.y, r.transform.position.z);
		box.size = new Vector3(box.size.x, Mathf.Abs(maxHeight) + 1, box.size.z);
        if (TerrainGenerator.IsWater(box))
        {
			// Repaints only when no bridge is open; tiles arriving while a bridge is open do not
			// repaint.
			if (bridgeContainer == null) {
				if (string.IsNullOrEmpty (textureFrom)) {
					textureFrom = r.TextureName;
				}

				if (string.IsNullOrEmpty (textureTo)) {
					textureTo = r.TextureName;
				}

				StopCoroutine ("RepaintAll");
				StartCoroutine (Repaint (r));
			}
          
            MakeBridge(r, r.Direction);
        }
        else
        {
            // A land tile ends any open bridge, so a bridge covers only a consecutive run of water
            // tiles.
            if (bridgeContainer != null)
            {
                bridgeContainer.FinalizeBridge();
                bridgeContainer = null;
            }

			if (bridgeContainer == null) {
				if (string.IsNullOrEmpty (textureFrom)) {
					textureFrom = r.TextureName;
				}

				if (string.IsNullOrEmpty (textureTo)) {
					textureTo = r.TextureName;
				}

				StopCoroutine ("RepaintAll");
				StartCoroutine (Repaint (r));

				if (updateAStar) {
					// This road's penalty is subtracted and the replaced road's added back:
					// Penalty 0.5, multiplier 1000 and a replaced 0.3 give -500 + 300 = -200.
					var penalty = (int)(-r.Penalty * PenaltyMultiplier) + penaltyToAdd;
                    boundsToUpdate2.Add(new Pathfinding.GraphUpdateObject(box.bounds) { resetPenaltyOnPhysics = false, addPenalty = penalty});
					
                    UpdateAStar ();
                    
                    // Connectors overlapping the tile draw the road unless their building is still
                    // under construction.
                    var cols2 = Physics.OverlapBox (box.bounds.center, box.bounds.extents, Quaternion.identity, LayerMask.GetMask ("RoadConnector"));

					foreach (var col in cols2) {
						var rc = col.GetComponent<RoadConnector> ();
                        if(!rc.building.IsBeingBuilt)
						    rc.DrawRoad (r);
					}
				}
			}
        }
		
        Roads.Add(r);

		return onlyOneRoad;
    }

	/// <summary>
	/// Each call restarts the one-second wait, so a burst of calls gives one flush after the last;
	/// queued bounds are kept across restarts.
	/// </summary>
	public void UpdateAStar() {
		if (update != null) {
			StopCoroutine (update);
		}

		update = StartCoroutine (SetScanAstar ());
	}

    public void MakeBridge(Road r, Vector3 direction)
    {
        // Segments start inactive at height 30; FinalizeBridge sets the deck height and shows
        // them.
        var bridgeSegment = Instantiate(r.Bridge, roadsContainer, false);
		bridgeSegment.SetActive (false);
        bridgeSegment.transform.position = new Vector3(r.From.x, 30, r.From.z);
        
        var rotate = direction.x != 0;
        if (rotate)
        {
            bridgeSegment.transform.Rotate(Vector3.up, 90);  
        }

        var continuesBridge = false;

        if (bridgeContainer != null)
        {
            for (int i = 0; i < bridgeContainer.Segments.Count; i++)
            {
                var lastSegment = bridgeContainer.Segments[i];
                if (lastSegment != null && r != null)
                {
                    var distance = lastSegment.transform.position.XZDistance(r.transform.position);
                    // A segment continues the bridge when any existing one lies within Size+1
                    // horizontally and has the same rotation: 4 units away with Size 4 joins, a
                    // diagonal 5.66 does not.
                    if (distance <= Size + 1 && lastSegment.transform.rotation == bridgeSegment.transform.rotation)
                    {
                        continuesBridge = true;
                        break;
                    }
                }
            }
            
            if (!continuesBridge)
            {
                // A non-adjacent water tile builds the old bridge and starts a new one from this
                // tile.
                bridgeContainer.FinalizeBridge();
            }
        }

        if (!continuesBridge)
        {
            bridgeContainer = new BridgeContainer();
            bridgeContainer.From = r.From;
            bridgeContainer.r = r;
        }
        
        bridgeContainer.Segments.Add(bridgeSegment);
        bridgeContainer.Roads.Add(r);
        // To follows the newest tile, so FinalizeBridge spans from the first tile's From to the
        // last tile's To.
        bridgeContainer.To = r.To;
    }

    public void DestroyRoad(Assets.Scripts.Road r)
    {
        Roads.Remove(r);
		var originalBox = r.gameObject.GetComponent<BoxCollider>();
		var roadPenalty = (int) (r.Penalty * PenaltyMultiplier); 
		
		// The removed road's penalty is queued to be added back, merging with other removals of
		// the same amount.
		if (!boundsToUpdate.ContainsKey(roadPenalty)) {
			boundsToUpdate.Add(roadPenalty, new Bounds(originalBox.bounds.center, originalBox.bounds.size));	
		}
		else {
			var current = boundsToUpdate [roadPenalty];
			current.Encapsulate (originalBox.bounds);
			boundsToUpdate [roadPenalty] = current;
		}
			
        UpdateAStar();
        TerrainGenerator.RestoreTextureOnSelection(originalBox.bounds.min, originalBox.bounds.max, true);
        TerrainGenerator.ResetDetails(originalBox.bounds.min, originalBox.bounds.max);
        Destroy(r.gameObject);

        UnitySingleton<AudioManager>.Instance.Play("BuildingDemolish", .6f);
    }

	/// <summary>
	/// Waits a second, redraws details, waits for the end of frame and then applies both queues;
	/// with no TerrainGrid the queues are kept for the next flush, while Scanned still fires once
	/// and is cleared.
	/// </summary>
	private IEnumerator SetScanAstar()
	{
		yield return new WaitForSeconds(1f);

		TerrainGenerator.RedrawDetails();
		
		yield return new WaitForEndOfFrame ();
		
		if (TerrainGrid.Instance != null) {

			foreach (var pair in boundsToUpdate) {
				TerrainGrid.Instance.UpdateAstar(new Pathfinding.GraphUpdateObject(pair.Value){resetPenaltyOnPhysics = false, addPenalty = pair.Key});
			}
			boundsToUpdate.Clear ();

            foreach (var obj in boundsToUpdate2)
            {
                TerrainGrid.Instance.UpdateAstar(obj);
            }
		    boundsToUpdate2.Clear();
		}

		update = null;

		if (Scanned != null) {
			Scanned ();
			Scanned = null;
		}
	}
	
    /// <summary>
    /// Has no yield before its end, so all painting happens inside the StartCoroutine call.
    /// </summary>
    private IEnumerator Repaint(Road r, bool recursive = false)
    {
        if(r != null)
        {
            Size = r.Size;
            
            var offset = Size / 2f;
            var dt = (r.To - r.From).normalized;
            var normal = Quaternion.Euler(0, 90, 0) * dt;
            
            var leftDown = new Vector3(-offset, 0, -offset);
            var leftUp = new Vector3(-offset, 0, offset);
            var rightDown = new Vector3(offset, 0, -offset);
            var rightUp = new Vector3(offset, 0, offset);
            

			TerrainGenerator.RestoreTextureOnSelection(leftDown + r.From, rightUp + r.From, true,
                (TerrainCell cell, int z, int x) => { 
                    var splatIndex = TerrainGenerator.GetSplatTextureIndex(r.TextureName);
                    var cracksIndex = TerrainGenerator.GetSplatTextureIndex("FieldCracks1");
                    
                    // Each splat cell gets the road texture at 1 - r1 and cracks at r1, with r1
                    // below 0.1 and other layers at 0, so the weights sum to 1: r1 of 0.04 gives
                    // 0.96 and 0.04.
                    var r1 = (float)GameManager.Random.NextDouble() * 0.1f;
                    
                    for (int l = 0; l < TerrainGenerator.AlphamapLayers; l++)
                    {
                        if (l == splatIndex)
                        {
                            cell.SplatMaps[z, x, l] = 1 - r1;
                        }
                        else if (l == cracksIndex)
                        {
                            cell.SplatMaps[z, x, l] = r1;
                        }
                        else
                        {
                            cell.SplatMaps[z, x, l] = 0;
                        }
                    }
                }
                );
            TerrainGenerator.ClearDetails(leftDown + r.From, rightUp + r.From);
        }

        yield break;
    }
    
    private IEnumerable<Vector3> GetNeighbours(Vector3 pos, Vector3 offset)
    {
        for (int i = 0; i < Size; i++)
        {
            yield return pos + offset * i;
        }
    }

    public void NewRoadSelector(string type, Action cancel)
    {
        var road = Resources.Load<Road>($"Roads/{type}");
        
        RoatSize = road.Size;
        RoatPrice = road.Price;
        
        TerrainGrid.Instance.SelectLine(road.Size, (path, rs) =>
        {
            rs.Finalize();

            var length = 0f;
            for (int i = 0; i < path.Count - 1; i++)
            {
                length += (path[i] - path[i + 1]).magnitude;

                var go = Instantiate(road);
                go.transform.parent = (roadsContainer != null) ? roadsContainer : GameManager.UserObjectsRoot.transform;
                go.transform.position = Vector3.zero;
                go.Init(path[i], path[i + 1]);
            }

            // Price is Price × (1 + length/Size): Price 10, Size 4 and length 20 cost 60; a path
            // with one point builds nothing but still costs Price.
            var price = road.Price + (road.Price * (length / road.Size));
            if(price > 0) GameManager.Wallet.Pay("RoadBuild", price);
        }, cancel);
    }

    public void CreateMasterRoad(Road road, Vector3 from, Vector3 to, Action onEnd)
    {
        TerrainGrid.Instance.SelectLine(road.Size, from, to, rs =>
        {
            var go = Instantiate(road);
            go.transform.parent = (roadsContainer != null) ? roadsContainer : GameManager.UserObjectsRoot.transform;
            go.transform.position = Vector3.zero;
            go.Init(from, to);

            if (bridgeContainer != null)
            {
                bridgeContainer.FinalizeBridge();
            }

            rs.Finalize();
            rs.ClearSelector();
            ChangeTerrainOfMasterRoad(onEnd);
        });
    }

    public void ChangeTerrainOfMasterRoad(Action onEnd)
    {
        // Shapes the terrain in two areas: one from just before the start running 200 units along
        // the road, one ending just past the end, each spanning width on both sides in Z.
        var start = GameManager.MasterRoad.From;
        var end = GameManager.MasterRoad.To;

        var width = 8;

        var dt = (end - start).normalized;
        var offsetZ = new Vector3(0, 0, width);

        var length = 200;

        var curveHeight = 0.045f / 2;
        
        var dir1 = start - offsetZ - Vector3.right * width * 0.5f;
        var dir1end = start + offsetZ + dt * length;

        TerrainGenerator.ChangeTerrain(dir1, dir1end, v =>
        {
            // Raises height by a square-root curve scaled by curveHeight (0.0225), peaking at v.x
            // 0 here and at v.x 1 in the second area; within 0.25 of either v.z edge the raise
            // fades linearly, so v.z 0.1 keeps 40% of it.
            float h = v.y + Mathf.Sqrt(1 - v.x) * curveHeight;
            
            if (v.z <= 0.25f)
            {
                return Mathf.Lerp(v.y, h, v.z * 4);
            }
            
            if (v.z >= 0.75f)
            {
                return Mathf.Lerp(v.y, h, (1 - v.z) * 4);
            }
            
            return h;
        }, true, true);
        
        var dir2 = end - offsetZ - dt * length;
        var dir2end = end + offsetZ + Vector3.right * width * 0.5f;
        TerrainGenerator.ChangeTerrain(dir2, dir2end, v =>
        {
            float h = v.y + Mathf.Sqrt(v.x) * curveHeight;

            if (v.z <= 0.25f)
            {
                return Mathf.Lerp(v.y, h, v.z * 4);
            }
            
            if (v.z >= 0.75f)
            {
                return Mathf.Lerp(v.y, h, (1 - v.z) * 4);
            }
            
            return h;
        }, true, true);
        
        onEnd();
    }

    public Road GetNearest(Vector3 pos)
    {
        // Linear scan skipping destroyed entries; returns null when none remain and keeps the
        // first of equally near roads.
        var min = float.MaxValue;
        Road node = null;
        for (int i = 0; i < Roads.Count; ++i)
        {
            var obj = Roads[i];
            if(obj == null)
                continue;
            var distance = obj.transform.position.XZDistance(pos);
            if (distance < min)
            {
                node = obj;
                min = distance;
            }
        }
        
        return node;
    }
}
