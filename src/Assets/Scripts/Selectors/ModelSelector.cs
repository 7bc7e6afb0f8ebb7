/*
 * Drives the on-map placement preview for a building. One of the two Init overloads must run
 * first: it clones the building and chooses the grid step. Start then parents the clone under this
 * object, sizes a projector footprint from its BoxCollider, and adds outlines. Each frame, Update
 * turns the clone on key presses, snaps to the terrain point under the mouse, and recolours the
 * footprint and outlines from IsValid. A valid left click reports position, yaw and building info
 * through the select callback, and then either keeps the selector for another placement or
 * destroys it.
 */
using Assets.Scripts.Buildings;
using Assets.Selectors;
using cakeslice;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Assets.Scripts.Selectors
{
    public class ModelSelector : Selector
    {
        /// <summary>
        /// Filled once in Start from the renderers returned by SetMeshes; SetMaterials sets their
        /// colour to 0 when placement is invalid and 1 when it is valid.
        /// </summary>
        List<Outline> _outlines = new List<Outline>();
        Action<Vector3, float, object> _onSelect;
        private Building _selectorObj;
        IEnumerable<MeshRenderer> _selectorObjRenderers;
        private Vector3 _refPoint;
        private float _maxDistance;
        private float _gridSize;
        private BoxCollider _collider;
        /// <summary>
        /// Shifts the collider centre by one unit on any axis whose collider size is not a multiple
        /// of 4, so footprints of that size land on the grid the same way as the others.
        /// </summary>
        private Vector3 offset = Vector3.zero;

        void Start()
        {
            // Reads _selectorObj, so it depends on Init having already run.
            transform.position = Vector3.zero;
            _selectorObj.transform.localPosition = Vector3.zero;
            _selectorObj.transform.parent = gameObject.transform;
            // Kinematic, so the preview can take part in physics overlap queries without being
            // pushed around by physics.
            Rigidbody meshRigidbody = gameObject.AddComponent<Rigidbody>();
            meshRigidbody.isKinematic = true;
            _collider = GetComponentInChildren<BoxCollider>();
            // Rounds each whole-numbered collider size up to an even number, e.g. 3 + 3 % 2 = 4,
            // while 4 stays 4, so half-sizes and the offset logic below work in whole units.
            _collider.size = new Vector3(_collider.size.x + _collider.size.x % 2, _collider.size.y + _collider.size.y % 2, _collider.size.z + _collider.size.z % 2);
            if (_prefab == null)
            {
                // The prefab is static, so it is loaded only once and then shared by every
                // selector.
                _prefab = Resources.Load<Projector>("SelectorProjectorModel");
            }
            _projector = Instantiate(_prefab);
            _projector.transform.parent = transform;
            _material = _projector.material;
    
            _irigation = _selectorObj.GetComponent<IrrigationBuilding>();
            SetMaterials();

            if (_selectorObjRenderers != null)
            {
                foreach (var item in _selectorObjRenderers)
                {
                    var meshFilter = item.gameObject.GetComponent<MeshFilter>();
                    // A MeshFilter with no mesh has nothing to outline, so that renderer is
                    // skipped.
                    if (meshFilter.sharedMesh == null) continue;
                    Outline outline = item.gameObject.AddComponent<Outline>();
                    _outlines.Add(outline);
                }
            }
            foreach (var item in gameObject.GetComponentsInChildren<Collider>())
            {
                // Mesh colliders on this layer are switched off on the clone, so they are not part
                // of its own overlap tests.
                if (item.gameObject.layer == LayerMask.NameToLayer("MeshColliders"))
                {
                    item.enabled = false;
                }
            }
            if (_gridSize > 0)
            {
                // Example: a collider size of 6 gives 6 % 4 = 2, so offset.x = -1, and Update adds
                // center.x + 1 to the snapped point.
                if (_collider.size.x % 4 != 0)
                    offset.x = -1;
                if (_collider.size.z % 4 != 0)
                    offset.z = -1;
            }
        }

        void SetMaterials()
        {
            // The projector covers half the footprint's width and depth. The aspect ratio
            // stretches its square orthographic view to match the X and Z proportions of the
            // bounds.
            _material.SetFloat("_SizeX", _collider.bounds.size.x / 2);
            _material.SetFloat("_SizeY", _collider.bounds.size.z / 2);
            _projector.orthographicSize = _collider.bounds.size.z / 2;
            // Falls back to 1 when the collider's local Z size is zero.
            var aspect = _collider.size.z == 0 ? 1 : _collider.bounds.size.x / _collider.bounds.size.z;
            _projector.aspectRatio = aspect;
            // Red with outline colour 0 is the default; both switch to green and 1 only while
            // IsValid holds.
            int outlineColor = 0;
            _material.SetColor("_Color", new Color(1, 0, 0));
            if (IsValid)
            {
                _material.SetColor("_Color", new Color(0, 1, 0));
                outlineColor = 1;
            }
            if (_outlines != null)
            {
                foreach (var item in _outlines)
                {
                    item.color = outlineColor;
                }
            }
        }

        bool IsDecor { get { return _decor != null; } }
        private void Update()
        {
            // ClearSelector only schedules destruction, so the rest of this Update still runs
            // during this frame.
            if (InputExtension.IsCancel)
            {
                _onFailed?.Invoke();
                ClearSelector();
            }
            if (Input.GetKeyDown(KeyCode.R))
            {
                if (IsDecor)
                {
                    // A decoration may first switch to another variant. When it does, its meshes
                    // are fetched again and the rest of the frame is skipped. Otherwise R rotates
                    // it like any other building.
                    if (_decor.Change())
                    {
                        SetMeshes();
                        return;
                    }
                    else
                    {
                        _selectorObj.transform.RotateAround(transform.position, Vector3.up, 90);
                    }
                }
                else
                {
                    _selectorObj.transform.RotateAround(transform.position, Vector3.up, 90);
                }
            }
            else if (Input.GetKeyDown(KeyCode.Comma))
            {
                _selectorObj.transform.RotateAround(transform.position, Vector3.up, 90);
            }
            else if (Input.GetKeyDown(KeyCode.Period))
            {
                _selectorObj.transform.RotateAround(transform.position, Vector3.up, -90);
            }
            // Keeps the projector 30 units above the preview, over the collider centre after the
            // clone's rotation is applied.
            _projector.transform.localPosition = Vector3.up * 30 + _selectorObj.transform.rotation * _collider.center;
            if (_irigation != null)
            {
                _irigation.ShowRangePreview(_projector.transform.position);
            }
            else if (_scarecrow != null)
            {
                _scarecrow.ShowRangePreview(_projector.transform.position);
            }
            RaycastHit hitInfo;
            Ray landRay = Camera.main.ScreenPointToRay(Input.mousePosition);
            if (Physics.Raycast(landRay, out hitInfo, Mathf.Infinity, LayerMask.GetMask("Terrain")))
            {
                // Snaps to the grid step, e.g. with a step of 2, a hit at x = 3.4 gives Round(1.7)
                // * 2 = 4. With a step of 0 this value is not usable, so the raw hit point
                // replaces it below.
                Vector3 point = new Vector3(Mathf.Round(hitInfo.point.x / _gridSize) * _gridSize, 0, Mathf.Round(hitInfo.point.z / _gridSize) * _gridSize);
                if (_gridSize == 0)
                {
                    point = new Vector3(hitInfo.point.x, 0, hitInfo.point.z);
                }
                if (_collider != null && _selectorObj != null)
                {
                    // A yaw of 90 or 270 degrees (270 % 180 = 90) swaps the footprint's X and Z,
                    // so the centre offset is turned by 90 degrees to match.
                    if (Mathf.RoundToInt(_selectorObj.transform.localRotation.eulerAngles.y) % 180 == 90)
                    {
                        point += Quaternion.Euler(0, 90, 0) * (_collider.center - offset);
                    }
                    else
                    {
                        point += (_collider.center - offset);
                    }
                }
                // Set here before the decoration snapping and height steps below, which read the
                // preview's world position and collider bounds.
                transform.position = point;

                if (IsDecor)
                {
                    // Pulls the decoration so that one of its socket points meets the nearest
                    // socket of another decoration. Each socket searches a vertical capsule 200
                    // units tall with radius 0.5.
                    int layer = LayerMask.GetMask("BuildingDecoration");
                    var lastPoint = Vector3.zero;
                    // minDis is shared by all sockets, so only the closest pair found across every
                    // socket decides the final shift.
                    float minDis = float.MaxValue;
                    foreach (var socketPoint in _decor.SocketPoints)
                    {
                        foreach (var collider in Physics.OverlapCapsule(socketPoint.transform.position - Vector3.up * 100, socketPoint.transform.position + Vector3.up * 100, 0.5f, layer))
                        {
                            var go = collider.gameObject.GetComponentInParent<DecorationBuilding>();
                            if (go == null || go == _decor)
                                continue;
                            foreach (var colliderSocketPoint in go.SocketPoints)
                            {
                                var dis = Extensions.XZDistance(colliderSocketPoint.transform.position, socketPoint.transform.position);
                                if (dis < minDis)
                                {
                                    minDis = dis;
                                    var newPoint = colliderSocketPoint.transform.position - socketPoint.transform.position;
                                    // Takes back the previous shift before adding the new one. For
                                    // example, a first best delta of 1 on X moves the point by 1,
                                    // and a later closer delta of 0.5 adds 0.5 - 1, so the net
                                    // shift is 0.5.
                                    point += newPoint - lastPoint;
                                    lastPoint = newPoint;
                                }
                            }
                        }
                    }
                }
                // Buildings rest on the highest terrain point under their bounds; decorations rest
                // on the lowest.
                if (!IsDecor)
                    point.y = TerrainGenerator.MaxHeight(_collider.bounds);
                else
                    point.y = TerrainGenerator.MinHeight(_collider.bounds);
                transform.position = point;
            }
            SetMaterials();
            if (Input.GetMouseButtonDown(0))
            {
                // Clicks over UI elements are ignored, so clicking a button does not also place a
                // building.
                if (IsValid && !EventSystem.current.IsPointerOverGameObject())
                {
                    var selectableBuilding = _selectorObj.GetComponent<IModelSelectable>();
                    if (_onSelect != null)
                    {
                        object foundObject = null;
                        if (selectableBuilding != null)
                        {
                            foundObject = selectableBuilding.GetInfo();
                        }
                        // Reports the snapped world position, the clone's yaw in degrees and the
                        // building's GetInfo result, or null if the building is not
                        // IModelSelectable.
                        _onSelect(transform.position, _selectorObj.transform.rotation.eulerAngles.y, foundObject);
                    }
                    // After placing a decoration that can switch variants, the selector stays
                    // active with the new variant's meshes.
                    if (_decor != null && _decor.Change())
                    {
                        SetMeshes();
                        return;
                    }
                    // Holding Shift asks to keep placing. With a source object, the selector is
                    // kept only if the source is not an ApiaryBuilding, or if the price is
                    // affordable and the apiary has room for more hives. Otherwise it is cleared
                    // as usual.
                    if (Input.GetKey(KeyCode.LeftShift))
                    {
                        if (_sourceObj != null)
                        {
                            var apebuilding = _sourceObj as ApiaryBuilding;
                            if (apebuilding == null)
                                return;
                            if (GameManager.Wallet.HaveBalance(_selectorObj.GetPrice) && apebuilding.Hives.Count < apebuilding.MaxhiveCount)
                                return;
                        }
                        else
                        {
                            // With no source object, Shift always keeps the selector and forces
                            // its road connectors to redraw at the new spot.
                            SetMaterials();
                            if (_selectorObj.RoadConnectors != null)
                            {
                                foreach (var item in _selectorObj.RoadConnectors)
                                {
                                    item.forceRedraw = true;
                                }
                            }
                            return;
                        }
                    }
                    // Buildings that report IsMulti keep the selector after a normal click.
                    if (selectableBuilding == null || !selectableBuilding.IsMulti())
                    {
                        ClearSelector();
                    }
                }
                else
                {
                    // An invalid click gives audio feedback and leaves the selector in place.
                    UnitySingleton<AudioManager>.Instance.Play("BuildingCantDo_02", 1f);
                }
            }
        }

        private void ClearSelector()
        {
            Destroy(gameObject);
        }

        static Projector _prefab;
        static Quaternion Rotation;
        Projector _projector;
        Material _material;
        DecorationBuilding _decor;
        IrrigationBuilding _irigation;
        ScarecrowBuilding _scarecrow;
        private MonoBehaviour _sourceObj;
        /// <summary>
        /// Removes any range preview that Update drew for an irrigation or scarecrow clone.
        /// </summary>
        public void OnDestroy()
        {
            if (_irigation != null)
            {
                _irigation.HideRange();
            }
            else if (_scarecrow != null)
            {
                _scarecrow.HideRange();
            }
        }

        /// <summary>
        /// Overload for free placement: _maxDistance stays 0, so the distance check in IsValid is
        /// skipped. Decorations are placed without a grid, and other buildings snap to a step of 2.
        /// </summary>
        public void Init(Building obj,
            Action<Vector3, float, object> onSelect = null,
            Action onFailed = null,
            Collider bounds = null,
            MonoBehaviour source = null)
        {
            _onSelect = onSelect;
            _onFailed = onFailed;
            // The selector works on its own copy of the given building; the building passed in is
            // not moved.
            _selectorObj = Instantiate<Building>(obj);
            _sourceObj = source;
            _decor = _selectorObj.GetComponent<DecorationBuilding>();
            _scarecrow = _selectorObj.GetComponent<ScarecrowBuilding>();
            if (_decor != null)
            {
                _gridSize = 0;
            }
            else
            {
                _gridSize = 2;
            }
            SetMeshes();
        }

        /// <summary>
        /// Fetches the renderers the clone exposes through UseAsSelector, or null if it is not
        /// IModelSelectable. Only Start turns these renderers into outlines.
        /// </summary>
        private void SetMeshes()
        {
            var rendererdFind = _selectorObj.GetComponent<IModelSelectable>();
            if (rendererdFind != null)
                _selectorObjRenderers = rendererdFind.UseAsSelector();
            else
            {
                _selectorObjRenderers = null;
            }
        }

        /// <summary>
        /// Overload for placement near a reference point: it limits the distance to refPoint and
        /// uses a grid step of 4 by default. It does not set _decor, _scarecrow or _onFailed, so
        /// the decoration and scarecrow branches stay inactive.
        /// </summary>
        public void Init(Building obj,Action<Vector3, float,object> onSelect, Vector3 refPoint, float maxDistance, float gridSize = 4, MonoBehaviour source = null)
        {
            _gridSize = gridSize;
            _onSelect = onSelect;
            _maxDistance = maxDistance;
            _refPoint = refPoint;
            _selectorObj = Instantiate<Building>(obj);
            _sourceObj = source;
            SetMeshes();
        }

        /// <summary>
        /// Checks in order: distance, water, overlap with other objects, land ownership, road
        /// connectors, and a single owners building. The first failing check returns false.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (_maxDistance > 0 && Extensions.XZDistance(_collider.transform.position, _refPoint) > _maxDistance)
                {
                    return false;
                }
                //Chack if collide with water
                if (IsCollidingWithWater(_collider))
                {
                    return false;
                }
                var layer = LayerMask.GetMask("Building", "Field", "BuildingDecoration");
                var fake = _selectorObj;
                layer = LayerMask.GetMask("Building", "Roads", "Bridges", "Field", "BuildingDecoration", "RoadConnector");

                // The search box is one unit taller than the main collider, so objects just above
                // or below it also count.
                var colliders = Physics.OverlapBox(_selectorObj.MainCollider.bounds.center, _selectorObj.MainCollider.bounds.extents + Vector3.up, Quaternion.identity, layer);
                foreach (var item in colliders)
                {
                    var building = item.GetComponentInParent<Building>();
                    var garage = building as GarageBuilding;
                    // A garage that belongs inside a building is skipped, as is the clone's own
                    // collider.
                    if (garage!=null && garage.GarageInsideBuilding)
                    {
                        continue;
                    }
                    if (building != null && fake == building)
                    {
                        continue;
                    }
                    // A decoration may touch another decoration if any pair of their socket points
                    // lies within 0.1 units of each other on XZ, as after the socket snapping in
                    // Update.
                    if(IsDecor)
                    {
                        DecorationBuilding decor = building as DecorationBuilding;

                        if (decor != null)
                        {
                            bool socketsMatch = false;
                            foreach (var fakepoints in _decor.SocketPoints)
                            {
                                foreach (var decorpoints in decor.SocketPoints)
                                {
                                    if (Extensions.XZDistance(fakepoints.transform.position, decorpoints.transform.position) < 0.1)
                                    {
                                        socketsMatch = true;
                                        break;
                                    }
                                }
                                if (socketsMatch)
                                    break;
                            }
                            if (socketsMatch)
                                continue;
                        }
                    }
                    // A scarecrow may overlap fields.
                    if (_scarecrow)
                    {
                        var @field = item.GetComponent<Field>();
                        if (@field)
                            continue;
                    }
                    return false;
                }
                var found = false;
                // Any intersecting user field that is not owned rejects the spot, and at least one
                // owned field must intersect.
                foreach (UserFieldItem item in TerrainGrid.Instance.UserField.UserFields)
                {
                    if (item.ColliderBounds.Intersects(_selectorObj.MainCollider.bounds))
                    {
                        if (!item.Owned)
                            return false;
                        found = true;
                    }
                }
                if(!found)
                {
                    return false;
                }
                if (fake != null)
                {
                    if (fake.RoadConnectors != null && fake.RoadConnectors.Any())
                    {
                        // Once connectors exist, found is reset, so at least one connector must
                        // lie on an owned field for the final result to be true.
                        found = false;
                        List<Vector3> positions = new List<Vector3>();
                        // Samples the terrain at one-unit steps across the main bounds, e.g. X
                        // from 0.5 to 3.2 gives 0.5, 1.5 and 2.5, and averages those heights.
                        for (float x = _selectorObj.MainCollider.bounds.min.x; x <= _selectorObj.MainCollider.bounds.max.x; x++) //x axis
                        {
                            for (float z = _selectorObj.MainCollider.bounds.min.z; z <= _selectorObj.MainCollider.bounds.max.z; z++) //z
                            {
                                positions.Add(new Vector3(x, 0, z));
                            }
                        }
                        var avaragehight = TerrainGenerator.AvarageHeight(positions);

                        layer = LayerMask.GetMask("Building", "Field", "BuildingDecoration");

                        foreach (var item in fake.RoadConnectors)
                        {
                            if (IsCollidingWithWater(item.Collider))
                                return false;

                            foreach (UserFieldItem userField in TerrainGrid.Instance.UserField.UserFields)
                            {
                                if (userField.ColliderBounds.Intersects(item.Collider.bounds))
                                {
                                    if (!userField.Owned)
                                        return false;
                                    found = true;
                                }
                            }
                            // Any object on these layers under a connector rejects the spot unless
                            // it belongs to the clone itself or to a garage inside the clone.
                            colliders = Physics.OverlapBox(item.Collider.bounds.center, item.Collider.bounds.extents, Quaternion.identity, layer);
                            foreach (var find in colliders)
                            {
                                var building = find.GetComponentInParent<Building>();
                                if (building == null)
                                {
                                    return false;
                                }
                                var currGar = building as GarageBuilding;
                                if (currGar != null && currGar.GarageInsideBuilding && currGar.transform.parent.GetComponentInParent<Building>() == fake)
                                {
                                }
                                else if (building != fake)
                                {
                                    return false;
                                }
                            }
                            List<Vector3> positions2 = new List<Vector3>();
                            for (float x = item.Collider.bounds.min.x; x <= item.Collider.bounds.max.x; x++) //x axis
                            {
                                for (float z = item.Collider.bounds.min.z; z <= item.Collider.bounds.max.z; z++) //z
                                {
                                    positions2.Add(new Vector3(x, 0, z));
                                }
                            }
                            var avaragehight2 = TerrainGenerator.AvarageHeight(positions2);
                            // A connector whose average ground height differs from the building's
                            // by one unit or more rejects the spot.
                            if (Mathf.Abs(avaragehight2 - avaragehight) >= 1)
                            {
                                return false;
                            }
                        }
                    }
                }
                // Only one owners building may exist, so placing another fails once
                // LogisticManager already lists one.
                if(_selectorObj is  OwnersBuilding)
                {
                    if (LogisticManager.Instance.Buildings.Where(item=>item is OwnersBuilding).Count() > 0)
                    {
                        return false;
                    }
                }
                return found;
            }
        }
    }
}
