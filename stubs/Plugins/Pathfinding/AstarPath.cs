// Stand-in for the A* Pathfinding Project's AstarPath component (global namespace): holds the graphs,
// scans them, applies graph updates and raises the scan and update events.
using System.Collections;
using Pathfinding;
using UnityEngine;

public class AstarPath : MonoBehaviour
{
    public static AstarPath active;
    public static OnGraphDelegate OnGraphPostScan;
    public static OnScanDelegate OnPostScan;
    public static OnScanDelegate OnGraphsUpdated;

    public NavGraph[] graphs;
    public float maxNearestNodeDistance = 100f;
    public Heuristic heuristic = Heuristic.DiagonalManhattan;
    public float heuristicScale = 1f;

    // With no graphs set, the game's three grid graphs are made, in the order GraphMaskExt counts them
    // (bit i of a graph mask is graphs[i]): 0 vehicles, 1 staff, 2 road planning (colliders only, on the roads' 4 m cells;
    // trees do not block it: RoadSelector lets a road over trees and cuts them; flat, so that a path turns only where it turns).
    private void Awake()
    {
        active = this;
        if (graphs == null || graphs.Length == 0)
        {
            graphs = new NavGraph[]
            {
                DefaultGraph(LayerMask.GetMask("Building", "PathBlocker", "Tree", "BuildingDecoration"), 1000, 40f),
                DefaultGraph(LayerMask.GetMask("Building", "PathBlocker", "Tree", "BuildingDecoration"), 1000, 40f),
                DefaultGraph(LayerMask.GetMask("Building", "PathBlocker", "Field"), 0, 90f, 4f, false),
            };
        }
    }

    static GridGraph DefaultGraph(int mask, uint penalty, float slope, float size = 2f, bool heightCheck = true)
    {
        return new GridGraph { nodeSize = size, width = 64, depth = 64, initialPenalty = penalty, maxSlope = slope, collisionMask = mask, heightCheck = heightCheck };
    }

    private void OnDestroy()
    {
        if (active == this)
        {
            active = null;
        }
    }

    public void Scan()
    {
        for (int i = 0; i < graphs.Length; i++)
        {
            graphs[i].graphIndex = i;
            graphs[i].Scan();
            if (OnGraphPostScan != null)
            {
                OnGraphPostScan(graphs[i]);
            }
        }
        if (OnPostScan != null)
        {
            OnPostScan(this);
        }
        if (OnGraphsUpdated != null)
        {
            OnGraphsUpdated(this);
        }
    }

    public void UpdateGraphs(GraphUpdateObject ob, float t)
    {
        StartCoroutine(UpdateGraphsAfter(ob, t));
    }

    IEnumerator UpdateGraphsAfter(GraphUpdateObject ob, float t)
    {
        yield return new WaitForSeconds(t);
        foreach (NavGraph g in graphs)
        {
            g.UpdateArea(ob);
            var grid = g as GridGraph;
            if (grid != null && grid.nodes != null)
            {
                grid.areasDirty = true;
            }
        }
        if (OnGraphsUpdated != null)
        {
            OnGraphsUpdated(this);
        }
    }

    // The closest suitable node over the graphs in the constraint's mask.
    public NNInfo GetNearest(Vector3 position, NNConstraint constraint)
    {
        var best = new NNInfo();
        float bestDist = float.PositiveInfinity;
        for (int i = 0; i < graphs.Length; i++)
        {
            if (constraint != null && (constraint.graphMask & (1 << i)) == 0)
            {
                continue;
            }
            NNInfo nn = graphs[i].GetNearestForce(position, constraint);
            if (nn.node != null && (nn.clampedPosition - position).sqrMagnitude < bestDist)
            {
                best = nn;
                bestDist = (nn.clampedPosition - position).sqrMagnitude;
            }
        }
        return best;
    }
}
