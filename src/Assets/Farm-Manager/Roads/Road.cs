/*
 * A road segment between two points that registers itself with RoadsManager, saves and restores
 * its endpoints, and keeps a list of objects that depend on it. Init must run before GetAStarPoint
 * or GetCorner, since it caches the BoxCollider bounds both of them read. Destroy asks
 * RoadsManager to remove the road only once no live object is assigned to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Scripts {
    [RequireComponent(typeof(BoxCollider))]
    [AddComponentMenu("Farm Manager/Road")]
    public class Road : MonoBehaviour, ISavable {
        /// <summary>
        /// LoadModel restores only segments up to twice this length: with Size 4, saved roads whose
        /// endpoints are more than 8 apart in XZ are skipped.
        /// </summary>
        public float Size = 4f;
        public float Price = 1f;
        public string TextureName;
        public float Penalty;
        public string ResourcesPath;
        public GameObject Bridge;
        public GameObject BridgeRamp;

        public Vector3 From;
        public Vector3 To;
        public Vector3 Direction;

        public bool IsDestroyable = true;

        private string _textFrom;
        private string _textTo;
        private Action _onCreated;
        private bool _updateAstar;

        /// <summary>
        /// Objects that depend on this road; Destroy ignores null entries left by destroyed
        /// objects.
        /// </summary>
        private List<GameObject> ObjectsAssigned;

        void Awake() {
            ObjectsAssigned = new List<GameObject>();
        }

        private void Start() {
        }

        /// <summary>
        /// Direction defaults to the unit vector from From to To when none is given.
        /// </summary>
        public void Init(Vector3 from, Vector3 to, Vector3? direction = null, string textFrom = null, string textTo = null, Action onCreated = null, bool updateAstar = true) {
            From = from;
            To = to;
            if (direction != null)
                Direction = direction.Value;
            else
                Direction = (To - From).normalized;
            _textFrom = textFrom;
            _textTo = textTo;
            _onCreated = onCreated;
            _updateAstar = updateAstar;

            // Registration happens before the layer and height are set; the 0.05 lift is applied
            // to the local position after it.
            var madeRoad = UnitySingleton<RoadsManager>.Instance.MakeRoad(this, _textFrom, _textTo, _onCreated, _updateAstar);

            gameObject.layer = LayerMaskExt.Road;
            gameObject.transform.localPosition = new Vector3(gameObject.transform.localPosition.x, gameObject.transform.localPosition.y + 0.05f, gameObject.transform.localPosition.z);
            // The callback runs here only when MakeRoad returned false.
            if (_onCreated != null && !madeRoad)
                _onCreated();
            // Cached once here; GetAStarPoint and GetCorner see default bounds if Init has not
            // run.
            _bounds = GetComponent<BoxCollider>().bounds;
        }

        public SerializableModel GetModel() {
            // A new Guid is generated on every call, so the id differs between saves of the same
            // road.
            return new RoadSerializableModel(Guid.NewGuid(), ResourcesPath, this.transform.position, this.transform.rotation) { From = From, To = To, Direction = Direction };
        }

        public void LoadModel(SerializableModel model) {
            // Position is reset to the origin and only rotation is restored, because Init rebuilds
            // the road from From and To.
            this.transform.position = Vector3.zero;
            this.transform.rotation = model.Rotation;
            var roadModel = model as RoadSerializableModel;
            var distance = roadModel.From.XZDistance(roadModel.To);
            if (distance > Size * 2) {
                return;
            }
            Init(roadModel.From, roadModel.To, roadModel.Direction);
        }

        public void ModelLoaded() {
        }

        /// <summary>
        /// Duplicates are ignored, so a single Unassign removes the object.
        /// </summary>
        public void Assign(GameObject go) {
            if (!ObjectsAssigned.Contains(go))
                ObjectsAssigned.Add(go);
        }

        public void Unassign(GameObject go) {
            ObjectsAssigned.Remove(go);
        }

        public void Destroy() {
            if (ObjectsAssigned.Count == 0
                || ObjectsAssigned.Count(item => item != null) == 0) {
                UnitySingleton<RoadsManager>.Instance.DestroyRoad(this);
            }
        }

        private Bounds _bounds;

        /// <summary>
        /// Returns the road node inside the cached bounds nearest to point by XZ distance, or point
        /// itself when the area has no nodes.
        /// </summary>
        public Vector3 GetAStarPoint(Vector3 point) {
            var nodes = TerrainGrid.Instance.GetRodeNodesInArea(_bounds);
            var distance = float.MaxValue;
            var result = point;
            foreach (var node in nodes) {
                var mDistance = node.XZDistance(point);
                if (mDistance < distance) {
                    distance = mDistance;
                    result = node;
                }
            }
            return result;
        }

        public Vector3 GetCorner() {
            // The corner at the largest x and z of the cached bounds, with y set to 0.
            return new Vector3(_bounds.max.x, 0, _bounds.max.z);
        }
    }
}
