// Stand-in for the A* Pathfinding Project's Seeker, Path/ABPath and path modifiers. A path is searched at
// once when it is started (the callers wait on WaitForPath, which then ends at once).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pathfinding
{
    public delegate void OnPathDelegate(Path p);
    public delegate void OnGraphDelegate(NavGraph graph);
    public delegate void OnScanDelegate(AstarPath script);

    public enum PathCompleteState
    {
        NotCalculated,
        Error,
        Complete,
        Partial
    }

    public enum Heuristic
    {
        Manhattan,
        DiagonalManhattan
    }

    public class Path
    {
        public List<Vector3> vectorPath = new List<Vector3>();
        public Heuristic heuristic;
        public float heuristicScale = 1f;
        public string errorLog = "";

        public PathCompleteState CompleteState { get; internal set; }

        public bool error
        {
            get { return CompleteState == PathCompleteState.Error; }
        }

        public Path()
        {
            if (AstarPath.active != null)
            {
                heuristic = AstarPath.active.heuristic;
                heuristicScale = AstarPath.active.heuristicScale;
            }
        }

        public bool IsDone()
        {
            return CompleteState != PathCompleteState.NotCalculated;
        }

        public IEnumerator WaitForPath()
        {
            while (!IsDone())
            {
                yield return null;
            }
        }

        internal void Fail(string message)
        {
            errorLog = message;
            CompleteState = PathCompleteState.Error;
        }

        /// <summary>
        /// Any path other than an ABPath fails at once here, while the A* Pathfinding Project also
        /// searches its other path types.
        /// </summary>
        internal virtual void Calculate(int graphMask)
        {
            Fail("Only ABPath is searched");
        }
    }

    public class ABPath : Path
    {
        public Vector3 startPoint;
        public Vector3 endPoint;
        public GraphNode startNode;
        public GraphNode endNode;

        public static ABPath Construct(Vector3 start, Vector3 end)
        {
            return new ABPath { startPoint = start, endPoint = end };
        }

        // Start node: the nearest walkable node over the masked graphs; end node: the nearest walkable node
        // of the start node's region (both within maxNearestNodeDistance), as A* does.
        internal override void Calculate(int graphMask)
        {
            AstarPath astar = AstarPath.active;
            if (astar == null || astar.graphs == null)
            {
                Fail("No AstarPath object found in the scene");
                return;
            }
            var constraint = new NNConstraint { graphMask = graphMask };
            startNode = astar.GetNearest(startPoint, constraint).node;
            if (startNode == null)
            {
                Fail("Couldn't find a node close to the start point");
                return;
            }
            constraint.graphMask = 1 << startNode.graph.graphIndex;
            constraint.constrainArea = true;
            constraint.area = startNode.Area;
            endNode = astar.GetNearest(endPoint, constraint).node;
            if (endNode == null)
            {
                Fail("Couldn't find a node close to the end point");
                return;
            }
            List<GraphNode> nodes = startNode.graph.FindPath(startNode, endNode, heuristic, heuristicScale);
            if (nodes == null)
            {
                Fail("Path Failed : Searched whole area but could not find target");
                return;
            }
            vectorPath = nodes.Select(n => (Vector3)n.position).ToList();
            CompleteState = PathCompleteState.Complete;
        }
    }

    public abstract class MonoModifier : MonoBehaviour
    {
        public abstract int Order { get; }
        public abstract void Apply(Path p);
    }

    public class StartEndModifier
    {
        public enum Exactness
        {
            SnapToNode,
            Original,
            ClosestOnNode
        }

        public Exactness exactStartPoint = Exactness.ClosestOnNode;
        public Exactness exactEndPoint = Exactness.ClosestOnNode;

        public void Apply(Path p)
        {
            var ab = p as ABPath;
            if (ab == null || p.vectorPath.Count == 0)
            {
                return;
            }
            if (p.vectorPath.Count == 1)
            {
                p.vectorPath.Add(p.vectorPath[0]);
            }
            p.vectorPath[0] = Point(exactStartPoint, ab.startNode, ab.startPoint, p.vectorPath[0]);
            int last = p.vectorPath.Count - 1;
            p.vectorPath[last] = Point(exactEndPoint, ab.endNode, ab.endPoint, p.vectorPath[last]);
        }

        static Vector3 Point(Exactness exactness, GraphNode node, Vector3 requested, Vector3 snapped)
        {
            switch (exactness)
            {
                case Exactness.SnapToNode:
                    return snapped;
                case Exactness.ClosestOnNode:
                    return node.graph.ClosestOnNode(node, requested);
                default:
                    return requested;
            }
        }
    }

    public class Seeker : MonoBehaviour
    {
        public StartEndModifier startEndModifier = new StartEndModifier();
        Path current;

        public Path GetNewPath(Vector3 start, Vector3 end)
        {
            return ABPath.Construct(start, end);
        }

        public Path StartPath(Vector3 start, Vector3 end, OnPathDelegate callback, int graphMask)
        {
            return StartPath(GetNewPath(start, end), callback, graphMask);
        }

        public Path StartPath(Path p, OnPathDelegate callback, int graphMask)
        {
            current = p;
            p.Calculate(graphMask);
            if (!p.error)
            {
                startEndModifier.Apply(p);
                foreach (MonoModifier m in GetComponents<MonoModifier>().Where(m => m.enabled).OrderBy(m => m.Order))
                {
                    m.Apply(p);
                }
            }
            // The callback runs before StartPath returns, on error too, while the real Seeker
            // queues the path and calls back only after the search ends on a later frame or
            // thread.
            if (callback != null)
            {
                callback(p);
            }
            return p;
        }

        public bool IsDone()
        {
            return current == null || current.IsDone();
        }

        /// <summary>
        /// StartPath finishes the search before it returns, so the current path is already done and
        /// this does nothing unless that search threw, while the real Seeker can stop a path that
        /// is still being searched.
        /// </summary>
        public void CancelCurrentPathRequest(bool abort = true)
        {
            if (!IsDone())
            {
                current.Fail("Canceled by script (Seeker.CancelCurrentPathRequest)");
            }
        }
    }
}
