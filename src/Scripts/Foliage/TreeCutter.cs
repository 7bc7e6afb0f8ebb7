/*
 * Animates a cut object away and then removes it. Awake strips its collider and rigidbody, sets up
 * a 3D sound, and picks either a topple rotation or a downward sink. Update advances an
 * accelerating _time value, applies the motion and mirrors the transform into ForestRenderer. Once
 * _time reaches 15 it destroys the object, notifies its EnviroTree, can update A* walkability in
 * the saved bounds, and credits the wallet for real trees. Start runs after Awake, so To takes its
 * yaw from the _from that Awake set.
 */
using Pathfinding;
using UnityEngine;

namespace Assets.Scripts.Foliage
{
    public class TreeCutter : MonoBehaviour
    {
        private Quaternion _from;
        /// <summary>
        /// Target rotation for the topple; Start keeps its x and z Euler angles and replaces y.
        /// </summary>
        public Quaternion To;
        /// <summary>
        /// Progress fed to Lerp; the motion is complete at 1 because Lerp clamps, while removal
        /// waits until 15.
        /// </summary>
        private float _time;
        private bool _rotate = true;
        private bool _moveDown;
        private Vector3 _fromPos;
        private Vector3 _toPos;
        private AudioSource _audioSource;

        /// <summary>
        /// Captured in Awake before the collider is destroyed, then reused for the A* update on
        /// removal.
        /// </summary>
        private Bounds bounds;

        public bool RestoreWalkability;
        // Use this for initialization
        private void Awake()
        {
            // With UI refreshing disallowed, the component removes itself and never animates or
            // destroys the object.
            if (!SavesManager.AllowRefreshingUI)
            {
                Destroy(this);
                return;
            }

            var enviroTree = GetComponentInParent<EnviroTree>();
            if (enviroTree != null && enviroTree.IsHidden)
            {
                // A hidden tree skips sound and collider setup; starting at 100 puts it past 15 on
                // the first Update, so it is removed at once.
                _time = 100;
                return;
            }

            _audioSource = gameObject.AddComponent<AudioSource>();
            _audioSource.loop = false;
            _audioSource.dopplerLevel = 0;
            _audioSource.minDistance = 5;
            _audioSource.maxDistance = 30;
            _audioSource.spatialBlend = 1;
            // The clip is only requested once the scene is initialized and the master road exists.
            if (SavesManager.InitializedScene && SavesManager.MasterRoadCreated)
            {
                UnitySingleton<AudioManager>.Instance.GetClipStreaminAssets("TreeCut", _audioSource, true, false);
            }

            Collider collider = GetComponentInChildren<Collider>();
            bounds = collider.bounds;
            // Objects without an EnviroTree, or flagged not to rotate, sink instead by twice the
            // collider height, e.g. a 6-unit-tall collider ends 12 units lower.
            if (enviroTree == null || enviroTree.DontRotateOnDestroy)
            {
                _rotate = false;
                _moveDown = true;
                _fromPos = transform.localPosition;
                _toPos = new Vector3(transform.localPosition.x, transform.localPosition.y - collider.bounds.size.y * 2, transform.localPosition.z);
            }

            // Setting the root to identity while giving each child the old world rotation keeps
            // the look unchanged, so the topple starts from identity; _from is reread to hold it.
            _from = transform.rotation;
            transform.rotation = Quaternion.Euler(0, 0, 0);
            foreach (Transform item in transform)
            {
                item.transform.rotation = _from;
            }

            _from = transform.rotation;
            // The Ignore Raycast layer plus removal of collider and rigidbody keep the falling
            // object out of raycasts and physics.
            gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
            Destroy(collider);
            Destroy(GetComponentInChildren<Rigidbody>());
        }

        private void Start()
        {
            To = Quaternion.Euler(To.eulerAngles.x, _from.eulerAngles.y, To.eulerAngles.z);
        }



        // Update is called once per frame
        private void Update()
        {
            // Unscaled time below a time scale of 1 keeps the animation going while the game is
            // slowed or paused.
            var dt = Time.timeScale < 1 ? Time.unscaledDeltaTime : Time.deltaTime;
            // Each frame adds half the frame time plus 5% of the current value, so the pace
            // compounds: at 60 fps, _time 1 gains about 0.058 and _time 10 about 0.51.
            _time += dt / 2 + _time / 20;
            if (_rotate)
            {
                transform.rotation = Quaternion.Lerp(_from, To, _time);
            }  else if (_moveDown)
            {
                transform.localPosition = Vector3.Lerp(_fromPos, _toPos, _time);
            }
            
            // An EnviroTree on this object gets its render matrix pushed each frame, keyed by
            // instance id.
            EnviroTree enviroTree = GetComponent<EnviroTree>();
            if (enviroTree != null)
            {
                
                var m = Matrix4x4.identity;
                m.SetTRS(transform.position, transform.rotation, transform.localScale);
                ForestRenderer.Instance.SetMatrix(enviroTree.GetInstanceID(), m, enviroTree.transform.position);
            }
            
            if (_time >= 15)
            {
                // Falls back to the parent's EnviroTree so it can still be notified.
                if (enviroTree == null && gameObject.transform.parent != null)
                    enviroTree = gameObject.transform.parent.GetComponent<EnviroTree>();

                if (enviroTree != null)
                {
                    enviroTree.OnDestroy();
                }

                // Destroy takes effect after the current frame's updates, so the steps below still
                // run.
                Destroy(gameObject);

                if (RestoreWalkability)
                {
                    TerrainGrid.Instance.UpdateAstar(new GraphUpdateObject(bounds));
                }


                // Only an EnviroTree marked as a tree, in an initialized scene with a master road,
                // pays out.
                if (SavesManager.InitializedScene && SavesManager.MasterRoadCreated && enviroTree != null && enviroTree.IsTree)
                {
                    GameManager.Wallet.Sell("BUILDING.Tree", 100, 1);
                }

            }
        }
    }
}
