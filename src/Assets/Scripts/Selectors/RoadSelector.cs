/*
 * Lets the player drag out a road over a grid of terrain cells, previews it with one box collider
 * and one colored grid projector per segment, prices it and hands the route to a callback. The
 * first Init sets up interactive mode: Update snaps the cursor to cell centres and builds the
 * route, either through the A* coroutine CreatePath or as a straight pair of cells when UsePath is
 * off. The route's corner points go into PathPoints, from which DrawSelector rebuilds the preview
 * and IsValid checks water, obstacles, field ownership and cash. The second Init sets up
 * non-interactive mode between two fixed points, where Update only invokes its callback. Finalize
 * marks trees under the road for cutting, and ClearSelector destroys the selector.
 */
using Assets.Scripts.Foliage;
using Assets.Selectors;
using I2.Loc;
using Pathfinding;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace Assets.Scripts.Selectors
{
    public class RoadSelector : Selector
    {
        readonly int[] _triangles = new[] { 0, 1, 2, 0, 2, 3 };

        /// <summary>
        /// Shared by all instances and filled once by the first Start; a zero mask means it is not
        /// yet set.
        /// </summary>
        static int layerMask;
        static int pathBlocker;

        /// <summary>
        /// Cell edge length in world units, set by Init; Init must therefore run before Start uses
        /// it for the bounds and _halfWidth.
        /// </summary>
        float _width;

        bool _isSelecting;

        /// <summary>
        /// Cell centres in XZ; _firstCell is where the drag starts and _lastCell is the cell the
        /// route was last built for.
        /// </summary>
        Vector2 _firstCell;
        Vector2 _lastCell;

        Action<List<Vector3>, RoadSelector> _onSelect;
        /// <summary>
        /// When set, the selector runs non-interactively and Update only passes itself to this
        /// callback each frame.
        /// </summary>
        Action<RoadSelector> _onCreateNonInteractive;

        /// <summary>
        /// One collider and one projector per route segment, rebuilt together by DrawSelector.
        /// </summary>
        List<BoxCollider> _colliders;
        List<Projector> _projectors;

        Projector _projectorPrefab;
        GUIText _text;

        Seeker _seeker;

        public bool UsePath = true;

        /// <summary>
        /// Non-null while CreatePath runs; Update starts no new search until it is cleared.
        /// </summary>
        Coroutine _pathCoroutine;

        /// <summary>
        /// Route vertices (start, corners, end) that drawing, pricing and the selection callback
        /// work from.
        /// </summary>
        List<Vector3> PathPoints = new List<Vector3>();
        float _roadSize;
        float _roadPrice;
        float _halfWidth;

        /// <summary>
        /// True when every route point lies over an asphalt-named road; such a route is shown red
        /// and never reported.
        /// </summary>
        bool _onlyMasterRoads;

        /// <summary>
        /// IsValid cached once per frame for DrawSelector and the release check.
        /// </summary>
        bool _isValid;

        Collider c;
        Path path;

        void Start()
        {
            // The static masks are looked up only by the first selector to start.
            if (layerMask == 0)
            {
                layerMask = LayerMask.GetMask("Building", "PathBlocker", "Bridges", "Field");
                pathBlocker = LayerMask.NameToLayer("PathBlocker");
            }

            _seeker = gameObject.AddComponent<Seeker>();
            // Snaps the requested start and end onto the closest point of their graph nodes.
            _seeker.startEndModifier = new StartEndModifier()
            {
                exactEndPoint = StartEndModifier.Exactness.ClosestOnNode,
                exactStartPoint = StartEndModifier.Exactness.ClosestOnNode,
            };
            _projectorPrefab = Resources.Load<Projector>("GridProjector");

            _colliders = new List<BoxCollider>();
            _projectors = new List<Projector>();

            // Non-interactive bounds span both endpoints and are at least one cell wide on each
            // axis, e.g. (0,0) to (10,0) with width 2 gives centre (5,0,0) and size (10,100,2);
            // Finalize clears trees in them.
            if (_onCreateNonInteractive != null)
            {
                Vector2 center = (_firstCell + _lastCell) / 2;
                Vector2 size = (_firstCell - _lastCell);
                _selectedBounds = new Bounds(new Vector3(center.x, 0, center.y),
                                            new Vector3(Mathf.Max(Math.Abs(size.x), _width), 100, Mathf.Max(Math.Abs(size.y), _width)));
            }

            Rigidbody rigidbody = gameObject.AddComponent<Rigidbody>();
            rigidbody.isKinematic = true;

            // Price label shown near the cursor while dragging; OnDestroy removes it.
            GameObject textGo = new GameObject("Text");
            _text = textGo.AddComponent<GUIText>();
            _text.richText = true;
            _text.alignment = TextAlignment.Left;
            _text.anchor = TextAnchor.UpperLeft;

            _roadPrice = RoadsManager.RoatPrice;
            _roadSize = RoadsManager.RoatSize;

            gameObject.layer = LayerMask.NameToLayer("Roads");
            _halfWidth = _width / 2;
        }

        /// <summary>
        /// Interactive setup: onSelect gets the route points and this selector on a valid release,
        /// onFailed runs on cancel.
        /// </summary>
        public void Init(float width, Action<List<Vector3>, RoadSelector> onSelect = null, Action onFailed = null)
        {
            _onSelect = onSelect;
            _onFailed = onFailed;
            _width = width;
        }

        /// <summary>
        /// Non-interactive setup from two world points, keeping only their XZ; UsePath is turned
        /// off so no path search runs.
        /// </summary>
        public void Init(float width, Vector3 from, Vector3 to, Action<RoadSelector> onSelect = null)
        {
            _onCreateNonInteractive = onSelect;
            _width = width;
            _firstCell = new Vector2(from.x, from.z);
            _lastCell = new Vector2(to.x, to.z);
            UsePath = false;
        }

        void Update()
        {
            if (_onCreateNonInteractive != null)
            {
                _onCreateNonInteractive(this);
                return;
            }

            // Cancel reports failure and destroys the whole selector object.
            if (InputExtension.IsCancel)
            {
                if (_onFailed != null)
                {
                    _onFailed();
                }
                ClearSelector();
            }

            // Nothing is tracked while the pointer is over UI.
            if (EventSystem.current.IsPointerOverGameObject())
            {
                return;
            }

            RaycastHit hit;
            var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            if (Physics.Raycast(ray, out hit, Mathf.Infinity, LayerMask.GetMask("Terrain")))
            {
                // Snaps the hit to its cell centre: with width 4, x = 9.3 gives floor(2.325) = 2,
                // so 2 * 4 + 2 = 10.
                float x = Mathf.Floor(hit.point.x / _width) * _width + _width / 2;
                float y = Mathf.Floor(hit.point.z / _width) * _width + _width / 2;
                Vector2 position = new Vector2(x, y);

                if (Input.GetMouseButton(0) && !_isSelecting)
                {
                    _isSelecting = true;
                }

                // Until the button is pressed the start cell follows the cursor, so the press
                // fixes where the road begins.
                if (!_isSelecting)
                {
                    _firstCell = position;
                }

                // The preview bounds run from the start cell along the dominant axis only: start
                // (2,2) and cursor (10,4) give size (8,2), so pos becomes (10,2).
                Vector2 size = (position - _firstCell).Abs();
                _selectedBounds = new Bounds(new Vector3(_firstCell.x, 0, _firstCell.y),
                                new Vector3(_width, 200, _width));
                Vector2 pos = position;

                if (size.x > size.y)
                {
                    pos.y = _firstCell.y;
                }
                else
                {
                    pos.x = _firstCell.x;
                }

                _selectedBounds.Encapsulate(new Bounds(new Vector3(pos.x, 0, pos.y),
                                        new Vector3(_width, 0, _width)));

                // The route is rebuilt only when the cursor enters a new cell and no search is
                // running; _lastCell is not updated while a search runs, so the change is picked
                // up after it ends.
                if (position != _lastCell && (!UsePath || _pathCoroutine == null))
                {
                    _lastCell = position;

                    Vector3 from = new Vector3(_firstCell.x, 0, _firstCell.y);
                    Vector3 to = new Vector3(_lastCell.x, 0, _lastCell.y);

                    if (UsePath)
                    {
                        if (_pathCoroutine == null)
                        {
                            _pathCoroutine = StartCoroutine(CreatePath(from, to));
                        }
                    }
                    else
                    {
                        PathPoints.Clear();
                        PathPoints.Add(from);
                        PathPoints.Add(to);
                    }
                }

                // Validity and the preview are refreshed every frame the cursor is over terrain,
                // even while a search is still running.
                _isValid = IsValid;
                DrawSelector();

            }

            // On release the route is passed on only if valid and not entirely over asphalt; the
            // selector is not destroyed here and resetting _isSelecting allows a new drag.
            if (!Input.GetMouseButton(0) && _isSelecting)
            {
                if (_isValid && !_onlyMasterRoads)
                {
                    if (_onSelect != null)
                    {
                        _onSelect(PathPoints, this);
                    }
                }

                _isSelecting = false;
            }

            if (_isSelecting)
            {
                // ScreenToViewportPoint gives 0 to 1 coordinates, the space GUIText is placed in;
                // the offset puts the label just below and right of the cursor.
                _text.transform.position = Camera.main.ScreenToViewportPoint(Input.mousePosition) + new Vector3(0.023f, -0.023f, 0);
                _text.text = string.Format("<b>{0} $</b>", GetPrice());
            }
            else
            {
                _text.text = string.Empty;
            }
        }

        /// <summary>
        /// Rebuilds the preview from PathPoints: old colliders, projector objects and their
        /// material copies are destroyed, then each segment gets a 200-high box collider and a
        /// projector colored by validity.
        /// </summary>
        void DrawSelector()
        {
            foreach (BoxCollider collider in _colliders)
            {
                Destroy(collider);
            }

            foreach (Projector projector in _projectors)
            {
                Destroy(projector.material);
                Destroy(projector.gameObject);
            }

            _colliders.Clear();
            _projectors.Clear();

            _onlyMasterRoads = OnlyMasterRoads(PathPoints);

            for (int i = 0; i < PathPoints.Count - 1; i++)
            {
                Vector3 min = PathPoints[i];
                Vector3 max = PathPoints[i + 1];

                // Every segment but the last is shortened by one cell so its box stops at the next
                // segment's start cell: width 2 and points (0,0,0), (10,0,0), (10,0,10) give a
                // first box from x -1 to 9 and a second from x 9 to 11.
                if (i + 2 < PathPoints.Count)
                {
                    max -= (PathPoints[i + 1] - PathPoints[i]).normalized * _width;
                }

                BoxCollider collider = gameObject.AddComponent<BoxCollider>();
                collider.center = (min + max) / 2;
                // Each end is padded by half a cell, so a segment is at least one cell wide and
                // fully covers its end cells.
                Bounds bounds = new Bounds(min, new Vector3(_width, 0, _width));
                bounds.Encapsulate(new Bounds(max, new Vector3(_width, 0, _width)));

                collider.center = bounds.center;
                collider.size = new Vector3(bounds.size.x, 200, bounds.size.z);

                _colliders.Add(collider);

                // The projector covers bounds.size.z through orthographicSize and stretches to
                // size.x through the aspect ratio; the zero guard keeps the division defined.
                float a = bounds.size.z == 0 ? 1 : bounds.size.x / bounds.size.z;

                var projector = Instantiate(_projectorPrefab);
                projector.transform.parent = transform;
                projector.transform.localPosition = Vector3.zero;
                projector.transform.position = new Vector3(bounds.center.x, 50, bounds.center.z);
                projector.orthographicSize = bounds.size.z / 2;
                projector.aspectRatio = a;
                // The material is copied so each projector can have its own size and color; the
                // copies are destroyed on rebuild and in OnDestroy.
                projector.material = new Material(projector.material);

                Material material = projector.material;
                // Sizes are in cells, e.g. a 10 by 2 box with width 2 gives 5 by 1.
                material.SetFloat("_SizeX", bounds.size.x / _width);
                material.SetFloat("_SizeY", bounds.size.z / _width);

                // IsValidFirst is false during a drag, so an invalid route is red while dragging,
                // whereas before the press a valid start cell keeps the hover green.
                if (_onlyMasterRoads || (!_isValid && !IsValidFirst))
                {
                    material.SetColor("_Color", new Color(1, 0, 0));
                }
                else
                {
                    material.SetColor("_Color", new Color(0, 1, 0));
                }

                _projectors.Add(projector);
            }
        }

        /// <summary>
        /// A ray from 100 above each point through the Roads and Terrain layers must hit an object
        /// whose name contains "Asphalt"; a point whose ray hits nothing also passes, and fewer
        /// than two points return false.
        /// </summary>
        bool OnlyMasterRoads(List<Vector3> projectors)
        {
            if (projectors.Count < 2)
            {
                return false;
            }

            foreach (Vector3 projectorPosition in projectors)
            {
                var b = true;

                var hits = Physics.RaycastAll(projectorPosition + Vector3.up * 100, Vector3.down, int.MaxValue,
                                    LayerMask.GetMask("Roads", "Terrain"));
                foreach (var hit in hits)
                {
                    if (hit.collider.gameObject.name.Contains("Asphalt"))
                    {
                        b = true;
                        break;
                    }
                    else
                    {
                        b = false;
                    }
                }

                if (!b)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Yields points on a one-unit grid from point to point + _width on X and Z, ends included,
        /// at height 0; width 2 gives 9 samples.
        /// </summary>
        IEnumerable<Vector3> GetSamples(Vector3 point)
        {
            for (int x = 0; x <= _width; x++)
                for (int z = 0; z <= _width; z++)
                {
                    yield return new Vector3(point.x + x, 0, point.z + z);
                }
        }

        /// <summary>
        /// False until the path search is done, or when any segment touches water, a blocking
        /// object or an unowned field, meets no field at all, or the route costs more than the
        /// wallet holds.
        /// </summary>
        bool IsValid
        {
            get
            {
                if (path == null || !path.IsDone())
                {
                    return false;
                }

                foreach (var collider in _colliders)
                {
                    // check water
                    Vector3 dir = (collider.bounds.max - collider.bounds.min).normalized;
                    // Probes a one-cell box near each end of the collider's bounds, stepped in
                    // along the direction from min to max.
                    if (TerrainGenerator.IsWater(new Bounds(collider.bounds.min + dir * _width, new Vector3(_width, 1, _width))) ||
                        TerrainGenerator.IsWater(new Bounds(collider.bounds.max - dir * _width, new Vector3(_width, 1, _width))))
                    {
                        return false;
                    }

                    // Shrinking the box by 0.1 keeps objects that only touch the segment's edge
                    // from counting.
                    var hits = Physics.OverlapBox(collider.bounds.center, collider.size / 2 - new Vector3(0.1f, 0.1f, 0.1f), Quaternion.identity, layerMask);
                    foreach (var hit in hits)
                    {
                        // Trees on the PathBlocker layer and objects tagged "ramp" are allowed;
                        // any other hit makes the route invalid.
                        if (hit.gameObject.layer == pathBlocker && hit.gameObject.GetComponentInParent<EnviroTree>() != null)
                        {
                            continue;
                        }
                        if (hit.tag != "ramp")
                        {
                            return false;
                        }
                    }

                    // check field
                    bool isFildFound = false;
                    // The segment must meet at least one field, and each field it meets must be
                    // owned.
                    foreach (UserFieldItem @field in TerrainGrid.Instance.UserField.UserFields)
                    {
                        if(@field.ColliderBounds.Intersects(collider.bounds))
                        {
                            if(!@field.Owned)
                            {
                                return false;
                            }
                            isFildFound = true;
                        }
                    }

                    if(!isFildFound)
                    {
                        return false;
                    }
                }

                // check route length
                float distance = 0;
                for (int i = 0; i < path.vectorPath.Count - 1; i++)
                {
                    distance += (path.vectorPath[i] - path.vectorPath[i + 1]).magnitude;
                }

                // Same formula as GetPrice, but over the unsimplified path and without truncation:
                // price 10, size 5 and a 20-unit path cost 10 + 10 * 20 / 5 = 50.
                float cost = _roadPrice + _roadPrice * distance / _roadSize;
                if (cost > GameManager.Wallet.Cash)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Checks only the start cell, with the same blocker and field rules as IsValid, and is
        /// false whenever a drag is in progress.
        /// </summary>
        bool IsValidFirst
        {
            get
            {
                if (_isSelecting)
                {
                    return false;
                }

                // Half extents of half a cell and 200 high cover the whole column of the start
                // cell.
                var hits = Physics.OverlapBox(new Vector3(_firstCell.x, 0, _firstCell.y), new Vector3(_width / 2, 200, _width / 2), Quaternion.identity, layerMask);
                foreach (var hit in hits)
                {
                    if (hit.gameObject.layer == pathBlocker && hit.gameObject.GetComponentInParent<EnviroTree>() != null)
                    {
                        continue;
                    }
                    if (hit.tag != "ramp")
                    {
                        return false;
                    }
                }

                bool isFildFound = false;
                Bounds bounds = new Bounds(new Vector3(_firstCell.x, 0, _firstCell.y), new Vector3(_width, 0, _width));
                foreach (UserFieldItem @field in TerrainGrid.Instance.UserField.UserFields)
                {
                    if (@field.ColliderBounds.Intersects(bounds))
                    {
                        if (!@field.Owned)
                        {
                            return false;
                        }
                        isFildFound = true;
                    }
                }

                if (!isFildFound)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Destroying the object also removes the projector children parented to it; OnDestroy
        /// frees the rest.
        /// </summary>
        public void ClearSelector()
        {
            Destroy(gameObject);
        }

        /// <summary>
        /// Searches with A* on the OnlyColliders graphs, retries once toward the nearest walkable
        /// node if nothing came back, then reduces the result to its corners in PathPoints;
        /// clearing _pathCoroutine at each exit lets Update start the next search.
        /// </summary>
        IEnumerator CreatePath(Vector3 from, Vector3 to)
        {
            path = _seeker.GetNewPath(from, to);
            path.heuristic = Heuristic.Manhattan;
            path.heuristicScale = 100;

            path = _seeker.StartPath(path, null, GraphMaskExt.OnlyColliders);
            yield return StartCoroutine(path.WaitForPath());

            if (path == null || path.vectorPath.Count == 0)
            {
                // move end position to nearest walkable
                NavGraph graph = AstarPath.active.graphs[2];
                NNConstraint constrain = new NNConstraint()
                {
                    walkable = true,
                    constrainWalkability = true,
                    constrainDistance = false,
                    graphMask = GraphMaskExt.OnlyColliders,
                };

                // Only an unwalkable nearest node moves the target: first to the constrained
                // nearest node, then to a forced search result, and it stays unchanged when
                // neither finds a node.
                GraphNode result = graph.GetNearest(to).node;
                if (!result.Walkable)
                {
                    NNInfo nearest = graph.GetNearest(to, constrain);

                    if (nearest.constrainedNode == null)
                    {
                        nearest = graph.GetNearestForce(to, constrain);
                        if (nearest.node != null)
                        {
                            to = nearest.clampedPosition;
                        }
                    }
                    else
                    {
                        to = nearest.constClampedPosition;
                    }
                }

                path = _seeker.StartPath(from, to, null, GraphMaskExt.OnlyColliders);
                yield return StartCoroutine(path.WaitForPath());
            }

            // PathPoints is emptied even when the search fails, so a failed search leaves no
            // segments to draw.
            PathPoints.Clear();
            if (path == null || path.vectorPath.Count == 0)
            {
                _pathCoroutine = null;
                yield break;
            }

            PathPoints.Add(path.vectorPath[0]);
            Vector3 lastPoint = path.vectorPath[0];
            Vector3 prevDirection = (path.vectorPath[1] - path.vectorPath[0]).normalized;

            // A vertex is kept where the direction turns by more than 0.2: a turn from (1,0,0) to
            // (0,0,1) differs by about 1.41, while collinear steps differ by 0 and are dropped.
            for (int i = 1; i < path.vectorPath.Count; i++)
            {
                // optimize
                Vector3 direction = (path.vectorPath[i] - path.vectorPath[i - 1]).normalized;
                if ((direction - prevDirection).magnitude > 0.2f)
                {
                    PathPoints.Add(path.vectorPath[i - 1]);
                }

                prevDirection = direction;
            }

            // The final vertex is added after the loop, so the route ends where the path ends.
            PathPoints.Add(path.vectorPath[path.vectorPath.Count - 1]);


            _pathCoroutine = null;
        }

        /// <summary>
        /// Adds a TreeCutter to each tree or plant inside a segment collider, skipping those
        /// already marked; the rotation turns the up axis to point horizontally away from the
        /// selector.
        /// </summary>
        public void Finalize()
        {
            foreach (BoxCollider collider in _colliders)
            {
                Collider[] treeColliders = Physics.OverlapBox(collider.bounds.center, collider.bounds.extents, Quaternion.identity, LayerMask.GetMask("Tree", "Plants"));
                foreach (var hit in treeColliders)
                {
                    EnviroTree tree = hit.transform.GetComponentInParent<EnviroTree>();
                    if (tree == null || tree.gameObject.GetComponent<TreeCutter>() != null)
                    {
                        continue;
                    }

                    Vector3 dir = tree.transform.position - transform.position;
                    dir.y = 0;
                    dir.Normalize();

                    Quaternion toRotation = Quaternion.FromToRotation(Vector3.up, dir);
                    TreeCutter cutter = tree.gameObject.AddComponent<TreeCutter>();
                    cutter.To = toRotation;
                }
            }

            // With no segments, as in non-interactive mode where DrawSelector never runs, the area
            // comes from _selectedBounds instead.
            if (_colliders.Count == 0)
            {
                Collider[] treeColliders = Physics.OverlapBox(_selectedBounds.center, _selectedBounds.extents, Quaternion.identity, LayerMask.GetMask("Tree", "Plants"));
                foreach (var hit in treeColliders)
                {
                    EnviroTree tree = hit.transform.GetComponentInParent<EnviroTree>();
                    if (tree == null || tree.gameObject.GetComponent<TreeCutter>() != null)
                    {
                        continue;
                    }

                    Vector3 dir = tree.transform.position - transform.position;
                    dir.y = 0;
                    dir.Normalize();

                    Quaternion toRotation = Quaternion.FromToRotation(Vector3.up, dir);
                    TreeCutter cutter = tree.gameObject.AddComponent<TreeCutter>();
                    cutter.To = toRotation;
                }
            }
        }

        public void OnDrawGizmos()
        {
            Gizmos.color = Color.blue;

            if (c != null)
            {
                Gizmos.DrawWireCube(c.bounds.center, c.bounds.size);
            }
        }

        /// <summary>
        /// Base price plus the base price per road-size unit of polyline length, truncated to an
        /// int; price 10, size 5 and 23 units give 10 + 46 = 56.
        /// </summary>
        public int GetPrice()
        {
            float distance = 0;
            for (int i = 0; i < PathPoints.Count - 1; i++)
            {
                distance += (PathPoints[i] - PathPoints[i + 1]).magnitude;
            }

            float cost = _roadPrice + _roadPrice * distance / _roadSize;
            return (int)cost;
        }

        /// <summary>
        /// Removes the price label, a separate root object, and the projector material copies; the
        /// projector objects go with this object as its children.
        /// </summary>
        void OnDestroy()
        {
            if (_text != null)
            {
                Destroy(_text.gameObject);
            }

            if (_projectors != null)
            {
                foreach (Projector projector in _projectors)
                {
                    if (projector != null)
                    {
                        Destroy(projector.material);
                    }
                }
            }
        }
    }
}
