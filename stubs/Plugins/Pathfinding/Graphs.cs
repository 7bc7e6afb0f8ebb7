// Stand-in for the A* Pathfinding Project (Aron Granberg, 4.x API): grid graph, nodes, nearest-node queries,
// graph updates and the A* search over the grid (8 neighbours, no corner cutting).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pathfinding
{
    // A* keeps positions as integers in millimetres.
    public struct Int3
    {
        public const int Precision = 1000;
        public int x;
        public int y;
        public int z;

        public Int3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static explicit operator Vector3(Int3 p)
        {
            return new Vector3(p.x / (float)Precision, p.y / (float)Precision, p.z / (float)Precision);
        }

        public static explicit operator Int3(Vector3 p)
        {
            return new Int3(Mathf.RoundToInt(p.x * Precision), Mathf.RoundToInt(p.y * Precision), Mathf.RoundToInt(p.z * Precision));
        }
    }

    public class GraphNode
    {
        public Int3 position;
        public uint Penalty;
        public bool Walkable;
        internal int Area;
        internal int x;
        internal int z;
        internal GridGraph graph;
    }

    public struct NNInfo
    {
        public GraphNode node;
        public GraphNode constrainedNode;
        public Vector3 clampedPosition;
        public Vector3 constClampedPosition;
    }

    public class NNConstraint
    {
        public int graphMask = -1;
        public bool constrainWalkability = true;
        public bool walkable = true;
        public bool constrainDistance = true;
        public bool constrainArea;
        public int area = -1;

        /// <summary>
        /// No tag test is made, since nodes here carry no tag; A*'s Suitable also rejects a node
        /// whose tag is not among the constraint's tags when constrainTags is set.
        /// </summary>
        public bool Suitable(GraphNode node)
        {
            if (constrainWalkability && node.Walkable != walkable)
            {
                return false;
            }
            return !constrainArea || area < 0 || node.Area == area;
        }
    }

    public class GraphUpdateObject
    {
        public Bounds bounds;
        public bool updatePhysics = true;
        public bool resetPenaltyOnPhysics = true;
        public bool modifyWalkability;
        public bool setWalkability;
        public int addPenalty;

        public GraphUpdateObject()
        {
        }

        public GraphUpdateObject(Bounds b)
        {
            bounds = b;
        }
    }

    public abstract class NavGraph
    {
        public uint initialPenalty;
        internal int graphIndex;

        public NNInfo GetNearest(Vector3 position)
        {
            return GetNearest(position, null);
        }

        public abstract NNInfo GetNearest(Vector3 position, NNConstraint constraint);
        public abstract NNInfo GetNearestForce(Vector3 position, NNConstraint constraint);
        public abstract void Scan();
        internal abstract void UpdateArea(GraphUpdateObject o);
    }

    public class GridGraph : NavGraph
    {
        public Vector3 center;
        public int width;
        public int depth;
        public float nodeSize = 1f;
        public Vector2 unclampedSize;
        // Scene settings: layers whose colliders block a node, the largest walkable slope in degrees,
        // the blocking check's diameter (in nodes) and height (world units).
        public int collisionMask;
        public float maxSlope = 90f;
        public float collisionDiameter = 1f;
        public float collisionHeight = 2f;
        // Nodes placed at the ground's height (A*'s collision.heightCheck); off, they stay at the graph's center height.
        public bool heightCheck = true;
        public GraphNode[] nodes;

        long[] cost;
        int[] parent;
        int[] stamp;
        int search;

        public void UpdateSizeFromWidthDepth()
        {
            unclampedSize = new Vector2(width * nodeSize, depth * nodeSize);
        }

        /// <summary>
        /// The grid is axis-aligned in this stub, with no rotation, while A*'s grid graph turns its
        /// nodes by its rotation setting.
        /// </summary>
        Vector3 Corner
        {
            get { return center - new Vector3(width * nodeSize / 2f, 0f, depth * nodeSize / 2f); }
        }

        public override void Scan()
        {
            nodes = new GraphNode[width * depth];
            for (int z = 0; z < depth; z++)
            {
                for (int x = 0; x < width; x++)
                {
                    nodes[z * width + x] = new GraphNode { graph = this, x = x, z = z };
                }
            }
            cost = new long[nodes.Length];
            parent = new int[nodes.Length];
            stamp = new int[nodes.Length];
            RecalculateCells(0, 0, width - 1, depth - 1, true);
            FloodFill();
        }

        // Walkability from the ground (terrain height and slope) and from the blocking colliders.
        void RecalculateCells(int x0, int z0, int x1, int z1, bool resetPenalty)
        {
            // Each terrain's place and size, read once for all the cells.
            (TerrainData data, Vector3 origin, Vector3 size)[] terrains = Array.ConvertAll(UnityEngine.Object.FindObjectsOfType<Terrain>(), t => (t.terrainData, t.transform.position, t.terrainData.size));
            Vector3 corner = Corner;
            float d = nodeSize / 2f;
            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    GraphNode node = nodes[z * width + x];
                    Vector3 p = corner + new Vector3((x + 0.5f) * nodeSize, 0f, (z + 0.5f) * nodeSize);
                    float h;
                    // Ground comes only from Terrain heights in this stub, where A* raycasts down
                    // against the colliders of its height mask, so ground that is not a terrain is
                    // not found here.
                    bool ground = Height(terrains, p, out h);
                    p.y = ground && heightCheck ? h : center.y;
                    node.position = (Int3)p;
                    // A node off every terrain is unwalkable here even with heightCheck off; A*
                    // leaves such a node walkable when it makes no height check.
                    node.Walkable = ground;
                    if (resetPenalty)
                    {
                        node.Penalty = initialPenalty;
                    }
                    if (ground && maxSlope < 90f)
                    {
                        float gx = (Height(terrains, p + new Vector3(d, 0f, 0f), h) - Height(terrains, p - new Vector3(d, 0f, 0f), h)) / nodeSize;
                        float gz = (Height(terrains, p + new Vector3(0f, 0f, d), h) - Height(terrains, p - new Vector3(0f, 0f, d), h)) / nodeSize;
                        // Slope is estimated from terrain heights half a node to either side,
                        // where A* takes it from the normal its height raycast hits.
                        node.Walkable = MathF.Atan(MathF.Sqrt(gx * gx + gz * gz)) * Mathf.Rad2Deg <= maxSlope;
                    }
                }
            }
            if (collisionMask == 0)
            {
                return;
            }
            float radius = collisionDiameter * nodeSize / 2f;
            // The colliders of the mask within the cells' area, widened by the check's radius.
            Vector3 min = corner + new Vector3(x0 * nodeSize - radius, 0f, z0 * nodeSize - radius);
            Vector3 max = corner + new Vector3((x1 + 1) * nodeSize + radius, 0f, (z1 + 1) * nodeSize + radius);
            // A collider blocks each cell that its axis-aligned bounds reach, grown by the radius,
            // when it overlaps the cell's height band; A* tests a capsule or sphere against the
            // collider's true shape, so rotated or hollow colliders block more cells here.
            foreach (Collider c in Physics.OverlapBox((min + max) / 2f, new Vector3((max.x - min.x) / 2f, 1e6f, (max.z - min.z) / 2f), Quaternion.identity, collisionMask))
            {
                Bounds cb = c.bounds;
                int cx0, cz0, cx1, cz1;
                CellRange(cb, radius, out cx0, out cz0, out cx1, out cz1);
                for (int z = Math.Max(z0, cz0); z <= Math.Min(z1, cz1); z++)
                {
                    for (int x = Math.Max(x0, cx0); x <= Math.Min(x1, cx1); x++)
                    {
                        GraphNode node = nodes[z * width + x];
                        float y = node.position.y / (float)Int3.Precision;
                        if (cb.min.y <= y + collisionHeight && cb.max.y >= y)
                        {
                            node.Walkable = false;
                        }
                    }
                }
            }
        }

        // The ground height beside a node, or the node's own height off the terrains.
        static float Height((TerrainData data, Vector3 origin, Vector3 size)[] terrains, Vector3 p, float fallback)
        {
            float h;
            return Height(terrains, p, out h) ? h : fallback;
        }

        static bool Height((TerrainData data, Vector3 origin, Vector3 size)[] terrains, Vector3 p, out float h)
        {
            foreach (var (data, o, s) in terrains)
            {
                if (p.x >= o.x && p.x <= o.x + s.x && p.z >= o.z && p.z <= o.z + s.z)
                {
                    h = o.y + data.GetInterpolatedHeight01((p.x - o.x) / s.x, (p.z - o.z) / s.z) * s.y;
                    return true;
                }
            }
            h = 0f;
            return false;
        }

        // Set by graph updates: the regions are found again before the next query.
        internal bool areasDirty;

        // Connected walkable regions, so that a search between two regions fails at once.
        internal void FloodFill()
        {
            areasDirty = false;
            foreach (GraphNode n in nodes)
            {
                n.Area = 0;
            }
            int area = 0;
            var stack = new Stack<GraphNode>();
            foreach (GraphNode n in nodes)
            {
                if (!n.Walkable || n.Area != 0)
                {
                    continue;
                }
                n.Area = ++area;
                stack.Push(n);
                while (stack.Count > 0)
                {
                    GraphNode c = stack.Pop();
                    for (int i = 0; i < 4; i++)
                    {
                        GraphNode m = Node(c.x + Dx[i], c.z + Dz[i]);
                        if (m != null && m.Walkable && m.Area == 0)
                        {
                            m.Area = area;
                            stack.Push(m);
                        }
                    }
                }
            }
        }

        static readonly int[] Dx = { 1, 0, -1, 0, 1, -1, -1, 1 };
        static readonly int[] Dz = { 0, 1, 0, -1, 1, 1, -1, -1 };

        GraphNode Node(int x, int z)
        {
            return x < 0 || z < 0 || x >= width || z >= depth ? null : nodes[z * width + x];
        }

        void Cell(Vector3 position, out int x, out int z)
        {
            Vector3 local = position - Corner;
            x = Mathf.Clamp(Mathf.FloorToInt(local.x / nodeSize), 0, width - 1);
            z = Mathf.Clamp(Mathf.FloorToInt(local.z / nodeSize), 0, depth - 1);
        }

        // The cells whose centres lie inside the bounds (grown by margin) on x/z, clamped to the grid.
        void CellRange(Bounds b, float margin, out int x0, out int z0, out int x1, out int z1)
        {
            Vector3 corner = Corner;
            x0 = Math.Max(0, Mathf.CeilToInt((b.min.x - margin - corner.x) / nodeSize - 0.5f));
            z0 = Math.Max(0, Mathf.CeilToInt((b.min.z - margin - corner.z) / nodeSize - 0.5f));
            x1 = Math.Min(width - 1, Mathf.FloorToInt((b.max.x + margin - corner.x) / nodeSize - 0.5f));
            z1 = Math.Min(depth - 1, Mathf.FloorToInt((b.max.z + margin - corner.z) / nodeSize - 0.5f));
        }

        internal Vector3 ClosestOnNode(GraphNode node, Vector3 p)
        {
            Vector3 c = (Vector3)node.position;
            float h = nodeSize / 2f;
            return new Vector3(Mathf.Clamp(p.x, c.x - h, c.x + h), c.y, Mathf.Clamp(p.z, c.z - h, c.z + h));
        }

        public override NNInfo GetNearest(Vector3 position, NNConstraint constraint)
        {
            var nn = new NNInfo();
            if (nodes == null || nodes.Length == 0)
            {
                return nn;
            }
            int x, z;
            Cell(position, out x, out z);
            nn.node = nodes[z * width + x];
            nn.clampedPosition = ClosestOnNode(nn.node, position);
            if (constraint == null || constraint.Suitable(nn.node))
            {
                nn.constrainedNode = nn.node;
                nn.constClampedPosition = nn.clampedPosition;
            }
            return nn;
        }

        // The closest suitable node, searched ring by ring around the position's cell.
        public override NNInfo GetNearestForce(Vector3 position, NNConstraint constraint)
        {
            if (areasDirty)
            {
                FloodFill();
            }
            var nn = new NNInfo();
            if (nodes == null || nodes.Length == 0)
            {
                return nn;
            }
            int cx, cz;
            Cell(position, out cx, out cz);
            float maxDist = constraint != null && constraint.constrainDistance && AstarPath.active != null
                ? AstarPath.active.maxNearestNodeDistance : float.PositiveInfinity;
            int maxRing = Math.Max(width, depth);
            if (!float.IsPositiveInfinity(maxDist))
            {
                maxRing = Math.Min(maxRing, Mathf.CeilToInt(maxDist / nodeSize) + 1);
            }
            GraphNode best = null;
            float bestDist = float.PositiveInfinity;
            for (int r = 0; r <= maxRing && bestDist > (r - 1) * nodeSize; r++)
            {
                for (int z = cz - r; z <= cz + r; z++)
                {
                    for (int x = cx - r; x <= cx + r; x++)
                    {
                        if (Math.Abs(x - cx) != r && Math.Abs(z - cz) != r)
                        {
                            continue;
                        }
                        GraphNode n = Node(x, z);
                        if (n == null || (constraint != null && !constraint.Suitable(n)))
                        {
                            continue;
                        }
                        Vector3 d = ClosestOnNode(n, position) - position;
                        float dist = new Vector2(d.x, d.z).magnitude; // in the graph's plane, as a grid graph finds a point's node
                        if (dist < bestDist && dist <= maxDist)
                        {
                            best = n;
                            bestDist = dist;
                        }
                    }
                }
            }
            if (best != null)
            {
                nn.node = nn.constrainedNode = best;
                nn.clampedPosition = nn.constClampedPosition = ClosestOnNode(best, position);
            }
            return nn;
        }

        public List<GraphNode> GetNodesInArea(Bounds b)
        {
            var result = new List<GraphNode>();
            if (nodes == null)
            {
                return result;
            }
            int x0, z0, x1, z1;
            CellRange(b, 0f, out x0, out z0, out x1, out z1);
            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    result.Add(nodes[z * width + x]);
                }
            }
            return result;
        }

        internal override void UpdateArea(GraphUpdateObject o)
        {
            if (nodes == null || nodes.Length == 0)
            {
                return;
            }
            int x0, z0, x1, z1;
            CellRange(o.bounds, 0f, out x0, out z0, out x1, out z1);
            if (x0 > x1 || z0 > z1)
            {
                return;
            }
            if (o.updatePhysics)
            {
                int e = Mathf.CeilToInt(collisionDiameter / 2f);
                RecalculateCells(Math.Max(0, x0 - e), Math.Max(0, z0 - e), Math.Min(width - 1, x1 + e), Math.Min(depth - 1, z1 + e), o.resetPenaltyOnPhysics);
            }
            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    GraphNode n = nodes[z * width + x];
                    if (o.modifyWalkability)
                    {
                        n.Walkable = o.setWalkability;
                    }
                    n.Penalty = (uint)Math.Max(0L, n.Penalty + (long)o.addPenalty);
                }
            }
        }

        // A* from start to end; the cost of a step is its length (in mm) plus the penalty of the node entered.
        internal List<GraphNode> FindPath(GraphNode start, GraphNode end, Heuristic heuristic, float heuristicScale)
        {
            if (areasDirty)
            {
                FloodFill();
            }
            if (start.Area != end.Area)
            {
                return null;
            }
            long straight = (long)(nodeSize * Int3.Precision);
            long diagonal = (long)(nodeSize * Int3.Precision * 1.41421356f);
            search++;
            var open = new PriorityQueue<int, long>();
            int s = start.z * width + start.x;
            int goal = end.z * width + end.x;
            stamp[s] = search;
            cost[s] = 0;
            parent[s] = -1;
            open.Enqueue(s, 0);
            int current;
            long priority;
            while (open.TryDequeue(out current, out priority))
            {
                if (current == goal)
                {
                    var result = new List<GraphNode>();
                    for (int i = goal; i >= 0; i = parent[i])
                    {
                        result.Add(nodes[i]);
                    }
                    result.Reverse();
                    return result;
                }
                GraphNode c = nodes[current];
                long g = cost[current];
                if (priority - Estimate(c, end, heuristic, heuristicScale, straight, diagonal) > g)
                {
                    continue;
                }
                for (int i = 0; i < 8; i++)
                {
                    GraphNode m = Node(c.x + Dx[i], c.z + Dz[i]);
                    if (m == null || !m.Walkable)
                    {
                        continue;
                    }
                    if (i >= 4 && (!Node(c.x + Dx[i], c.z).Walkable || !Node(c.x, c.z + Dz[i]).Walkable))
                    {
                        continue;
                    }
                    int k = m.z * width + m.x;
                    long ng = g + (i < 4 ? straight : diagonal) + m.Penalty;
                    if (stamp[k] != search || ng < cost[k])
                    {
                        stamp[k] = search;
                        cost[k] = ng;
                        parent[k] = current;
                        open.Enqueue(k, ng + Estimate(m, end, heuristic, heuristicScale, straight, diagonal));
                    }
                }
            }
            return null;
        }

        static long Estimate(GraphNode a, GraphNode b, Heuristic heuristic, float scale, long straight, long diagonal)
        {
            long dx = Math.Abs(a.x - b.x);
            long dz = Math.Abs(a.z - b.z);
            // Every heuristic other than Manhattan is taken as diagonal Manhattan here, and height
            // is ignored; in A*, Euclidean gives the straight-line distance, None gives zero, and
            // the estimates count the height difference.
            if (heuristic == Heuristic.Manhattan)
            {
                return (long)((dx + dz) * straight * scale);
            }
            return (long)(((Math.Max(dx, dz) - Math.Min(dx, dz)) * straight + Math.Min(dx, dz) * diagonal) * scale);
        }
    }
}
