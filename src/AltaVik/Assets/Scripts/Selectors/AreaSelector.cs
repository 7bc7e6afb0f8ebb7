/*
 * Lets the player drag a rectangle of whole cells over the terrain, and reports the chosen bounds
 * if they pass placement checks. Each frame Update raycasts the mouse onto the Terrain layer and
 * anchors the first cell when the left button goes down. It then builds _selectedBounds toward the
 * cursor, clamped to the Init size limits, and calls DrawSelector to move the projector and
 * trigger collider over it. On release, valid bounds go to the onSelect callback and invalid ones
 * restart the drag. Validity needs enough cash for Price, no water, no blocking objects and
 * overlap with an owned field. Init must run before a drag grows past two cells, since clamping
 * reads the size limits directly.
 */
using System;
using Assets.Selectors;
using UnityEngine;

namespace Assets.Scripts.Selectors
{
    public class AreaSelector : Selector
    {
        /// <summary>
        /// Optional limits: x applies to the world X width and y to the world Z depth.
        /// </summary>
        private Vector2? _minSize;
        private Vector2? _maxSize;
        private readonly int[] _triangles = { 0, 1, 2, 0, 2, 3 };
        private GameObject _selectorMeshObj;
        private bool _isSelecting;
        /// <summary>
        /// The anchor cell, with floored X in x and floored world Z in y.
        /// </summary>
        private Vector2 _firstCell;
        private Action<Bounds, AreaSelector> _onSelect;
        private BoxCollider _collider;
        private Projector _projector;
        private Material _material;
        private GUIText _text;
        private GUIText _textPrice;
        /// <summary>
        /// Static, so the projector prefab is loaded from Resources once and shared by every
        /// selector.
        /// </summary>
        private static Projector _prefab;

        public Vector3 relativePoint;

        private void Start()
        {
            if (_prefab == null)
            {
                _prefab = Resources.Load<Projector>("SelectorProjector");
            }

            gameObject.layer = LayerMask.NameToLayer("Selectors");

            _projector = Instantiate(_prefab);
            _projector.transform.parent = transform;
            _projector.transform.localPosition = Vector3.zero;

            _material = _projector.material;

            // The kinematic Rigidbody lets this trigger collider register overlaps without physics
            // moving it.
            _collider = gameObject.AddComponent<BoxCollider>();
            _collider.isTrigger = true;
            var rigidbody = gameObject.AddComponent<Rigidbody>();
            rigidbody.isKinematic = true;

            var textObj = new GameObject("Text");
            textObj.transform.SetParent(transform);
            // GUIText positions are viewport coordinates, which OnGUI sets each frame near the
            // cursor.
            _text = textObj.AddComponent<GUIText>();
            _text.richText = true;
            _text.alignment = TextAlignment.Left;
            _text.anchor = TextAnchor.UpperLeft;

            var textPriceObj = new GameObject("TextPrice");
            textPriceObj.transform.SetParent(transform);
            _textPrice = textPriceObj.AddComponent<GUIText>();
            _textPrice.richText = true;
            _textPrice.fontSize = 16;
            _textPrice.alignment = TextAlignment.Left;
            _textPrice.anchor = TextAnchor.UpperLeft;
        }

        /// <summary>
        /// onSelect receives the bounds and this selector, so the caller can clear it after use.
        /// </summary>
        public void Init(Vector2? minSize, Vector2? maxSize, Action<Bounds, AreaSelector> onSelect = null, Action onFailed = null)
        {
            _onSelect = onSelect;
            _onFailed = onFailed;

            _minSize = minSize;
            _maxSize = maxSize; 
        }

        private void Update()
        {
            // Destroy only takes effect after the current frame, so the rest of this Update still
            // runs once.
            if (InputExtension.IsCancel)
            {
                if (_onFailed != null)
                    _onFailed();
                ClearSelector();
            }

            RaycastHit hit;
            Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            
            if (Physics.Raycast(ray, out hit, Mathf.Infinity, LayerMask.GetMask("Terrain")))
            {
                relativePoint = hit.point;

                // Floors the hit point to its cell; a hit at (12.7, 5.2) on X/Z gives cell (12,
                // 5).
                Vector2 cell = new Vector2(Mathf.Floor(relativePoint.x), Mathf.Floor(relativePoint.z));

                if (Input.GetMouseButton(0) && !_isSelecting)
                {
                    _isSelecting = true;
                }

                // Until the button is pressed the anchor follows the cursor. The first held frame
                // locks it in place.
                if (!_isSelecting)
                {
                    _firstCell = cell;
                }
                
                // Mathf.Sign returns 1 for zero, so a cursor exactly on the anchor counts as the
                // positive direction.
                var dirX = Mathf.Sign(relativePoint.x - _firstCell.x);
                var dirZ = Mathf.Sign(relativePoint.z - _firstCell.y);

                // The span includes the anchor cell: anchor 12 with the cursor at 15.4 gives 4.4.
                float x = Mathf.Abs(_firstCell.x - relativePoint.x) + 1;
                float z = Mathf.Abs(_firstCell.y - relativePoint.z) + 1;

                if (_isSelecting)
                {
                    // Clamping starts only once an axis spans more than two units, so very short
                    // spans pass through unclamped.
                    if (x > 2)
                    {
                        x = Mathf.Clamp(x, _minSize.Value.x, _maxSize.Value.x);
                    }

                    if (z > 2)
                    {
                        z = Mathf.Clamp(z, _minSize.Value.y, _maxSize.Value.y);
                    }
                }

                // Dragging toward negative coordinates drops one unit here and adds it back to max
                // below. With anchor 12 and cursor 9.5: x is 3.5, then 2.5, so the second cell is
                // 9.5. The bounds run from 9 to 13, four cells, the same width as a positive drag
                // from 12 to 15.4.
                if (dirZ < 0)
                {
                    z --;
                }

                if (dirX < 0)
                {
                    x --;
                }

                Vector3 secondCell = new Vector3(_firstCell.x + dirX * x, 0, _firstCell.y + dirZ * z);

                // The vertical range of -5 to 30 lets the overlap test catch objects above and
                // below the terrain surface.
                _selectedBounds = new Bounds
                {
                    min = new Vector3(Mathf.Floor(Mathf.Min(_firstCell.x, secondCell.x)), -5,
                        Mathf.Floor(Mathf.Min(_firstCell.y, secondCell.z))),
                    max = new Vector3(Mathf.Floor(Mathf.Max(_firstCell.x, secondCell.x)), 30,
                        Mathf.Floor(Mathf.Max(_firstCell.y, secondCell.z)))
                };

                if (dirX < 0)
                {
                    _selectedBounds.max += new Vector3(1, 0, 0);
                }

                if (dirZ < 0)
                {
                    _selectedBounds.max += new Vector3(0, 0, 1);
                }

                DrawSelector();
            }


            if (!Input.GetMouseButton(0) && _isSelecting)
            {
                // Only an invalid release clears _isSelecting, so the player can start a fresh
                // drag.
                if (IsValid)
                {
                    
                    if (_onSelect != null)
                        _onSelect(_selectedBounds, this);
                }
                else
                {
                    _isSelecting = false;
                }
            }
        }

        private void DrawSelector()
        {
            Bounds bounds = _selectedBounds;

            _collider.center = bounds.center;
            // The collider is 100 units tall, so it reaches objects well above the ground.
            _collider.size = new Vector3(bounds.size.x, 100, bounds.size.z);

            // The projector covers the bounds with half the Z size as its orthographic size and
            // X/Z as its aspect. For 4x2 that is size 1 and aspect 2. A zero depth falls back to
            // aspect 1.
            float aspect = bounds.size.z == 0 ? 1 : bounds.size.x / bounds.size.z;

            _projector.transform.position = new Vector3(bounds.center.x, 50, bounds.center.z);
            _projector.orthographicSize = bounds.size.z / 2;
            _projector.aspectRatio = aspect;

            _material.SetFloat("_SizeX", bounds.size.x);
            _material.SetFloat("_SizeY", bounds.size.z);

            // Red only when both the drag and the cursor-point checks fail. Spans of 30 or more on
            // either axis get pure green; otherwise a slightly bluer green.
            if (!IsValid && !IsValidFirst)
            {
                _material.SetColor("_Color", new Color(1, 0, 0));
            }
            else if (bounds.size.x >= 30 || bounds.size.z >= 30)
            {
                _material.SetColor("_Color", new Color(0, 1, 0));
            }
            else
            {
                _material.SetColor("_Color", new Color(0, 0.9f, 0.2f));
            }
        }

        private bool IsValid
        {
            get
            {
                // Checks run cheapest first and return on the first failure. The order is cash,
                // water, physical overlaps, unowned fields, at least one owned field, then
                // IsColliding and the size limits.
                if (GameManager.Wallet.Cash < Price)
                {
                    return false;
                }

                if (TerrainGenerator.IsWater(_selectedBounds))
                {
                    return false;
                }

                // OverlapBox takes half extents, so passing extents tests exactly the selected
                // box.
                var colliders = Physics.OverlapBox(_selectedBounds.center, _selectedBounds.extents,
                    Quaternion.identity, LayerMask.GetMask("Building", "Roads", "Bridges", "Field", "RoadConnector"));

                foreach (var collider in colliders)
                {
                    if (collider.gameObject == gameObject)
                    {
                        continue;
                    }

                    // Colliders belonging to a ScarecrowBuilding, like this selector's own
                    // collider, do not block the area.
                    var agents = collider.gameObject.GetComponentInParent<ScarecrowBuilding>();
                    if (agents != null)
                    {
                        continue;
                    }

                    return false;
                }

                foreach (var @field in TerrainGrid.Instance.UserField.UserFields)
                {
                    if (!@field.Owned)
                    {
                        
                        if (@field.ColliderBounds.Intersects(_selectedBounds))
                        {
                            return false;
                        }
                    }
                }

                var fields = 0;
                foreach (var @field in TerrainGrid.Instance.UserField.UserFields)
                {
                    if (@field.Owned)
                    {
                        if (@field.Collider.bounds.Intersects(_selectedBounds))
                        {
                            fields++;
                        }
                    }
                }

                if (fields == 0)
                {
                    return false;
                }

                return !(IsColliding || _minSize != null &&
                         (_selectedBounds.size.x < _minSize.Value.x || _selectedBounds.size.z < _minSize.Value.y) ||
                         _maxSize != null &&
                         (_selectedBounds.size.x > _maxSize.Value.x || _selectedBounds.size.z > _maxSize.Value.y));
            }
        }

        /// <summary>
        /// Pre-drag check of the single cursor point, used to colour the projector before the
        /// button is pressed; it always returns false once a drag has started.
        /// </summary>
        private bool IsValidFirst
        {
            get
            {
                if (_isSelecting)
                {
                    return false;
                }
                
                if (GameManager.Wallet.Cash < Price)
                {
                    return false;
                }

                if (TerrainGenerator.IsWater(relativePoint))
                {
                    return false;
                }

                // Half extents of (0, 200, 0) make a 400-unit vertical line through the cursor
                // point.
                var colliders = Physics.OverlapBox(relativePoint, new Vector3(0,200,0),
                    Quaternion.identity, LayerMask.GetMask("Building", "Roads", "Bridges", "Field"));

                foreach (var collider in colliders)
                {
                    if (collider.gameObject == gameObject)
                    {
                        continue;
                    }

                    var agents = collider.gameObject.GetComponentInParent<ScarecrowBuilding>();
                    if (agents != null)
                    {
                        continue;
                    }

                    return false;
                }

                foreach (var @field in TerrainGrid.Instance.UserField.UserFields)
                {
                    if (!@field.Owned)
                    {
                        if (@field.Collider.bounds.Contains(relativePoint))
                        {
                            return false;
                        }
                    }
                }

                var fields = 0;
                foreach (var @field in TerrainGrid.Instance.UserField.UserFields)
                {
                    if (@field.Owned)
                    {
                        if (@field.Collider.bounds.Contains(relativePoint))
                        {
                            fields++;
                        }
                    }
                }

                return fields > 0;
            }
        }

        public void ClearSelector()
        {
            Destroy(gameObject);
        }

        private int Price
        {
            get
            {
                // Charges 5 per square unit of the collider footprint that DrawSelector sets, so
                // 4x3 costs 60.
                return (int) (_collider.size.x * _collider.size.z * 5);
            }
        }

        public void OnGUI()
        {
            if (_isSelecting)
            {
                // The size label sits just right of and below the cursor.
                _text.transform.position = Camera.main.ScreenToViewportPoint(Input.mousePosition) + new Vector3(0.023f, -0.023f,0);
                // Area is converted from square metres to hectares by dividing by 10000, so 100x50
                // shows 0.5 ha.
                _text.text = String.Format("{0}x{1} m\n{2} ha", _collider.size.x, _collider.size.z, Math.Round(_collider.size.x * _collider.size.z / 10000, 3));
                // Subtracting a negative Y offset places the price 0.025 above the size label.
                _textPrice.transform.position = _text.transform.position - new Vector3(0, -0.025f, 0);
                _textPrice.text = String.Format("<b>{0} $</b>", Price);
            }
            else
            {
                _text.text = string.Empty;
                _textPrice.text = string.Empty;
            }
        }
    }
}
