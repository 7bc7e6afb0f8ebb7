/*
 * Drives a farm animal kept inside a spawn area. It holds the animal's stats and food list,
 * switches between the animated skinned mesh and a baked static copy of it, and steers short
 * random walks. Awake picks the renderers, size and material and builds the baked mesh. Start
 * either links the animator's AnimalStateMachineBeh back to this animal and starts a daily
 * snow-based visibility check, or, when that behaviour is missing, detaches the animal from the
 * building that lists it. RandomizeBehaviour chooses a walk or an idle clip, and each NoMBUpdate
 * call then moves the animal until the walk time runs out, keeping it inside the AnimalsSpawn box
 * collider.
 */
using I2.Loc;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Scripts.AI
{
    [AddComponentMenu("Farm Manager/Animal")]
    public class Animal : MonoBehaviour
    {
        [Header("Statistics")]
        public string Name;
        public Animal() { }
        public bool CanProduce { get; set; }

        public float Health = 1f;
        public float Age;
        public float MaxAge;

        public float SicknesChance = 0.01f;

        /// <summary>
        /// Age thresholds read by AgeStage and ReproductionFactor: below 0.1 the animal is a baby,
        /// below 0.5 mature, otherwise old.
        /// </summary>
        public float ProductionReadyAgeFactor = 0.1f;
        public float SlaughterReadyAgeFactor = 0.5f;

        [MinMaxSlider(0f, 100f)]
        public Vector2 ReproductionPerYear;

        public string AsResourceName;

        /// <summary>
        /// Cache for GetAllowedFood; it stays null until the first read and is rebuilt on every
        /// read while the merged result is empty.
        /// </summary>
        private Resource[] _allAllowedFood;
        public List<Resource> AllowedFoodFromMod = new List<Resource>();
        public Resource[] AllowedFood;
        public Resource[] GetAllowedFood
        {
            get
            {
                // An empty cached array counts as not built, so an animal with no food at all
                // recomputes the list on each call.
                if (_allAllowedFood != null && _allAllowedFood.Count() > 0)
                    return _allAllowedFood;

                List<Resource> konl = new List<Resource>();
                // Base foods come first with null slots dropped, followed by the non-null mod
                // foods; e.g. AllowedFood {hay, null} and mod {corn} give {hay, corn}.
                if (GetAllowedFoodFromMod == null || GetAllowedFoodFromMod.Count == 0)
                {
                    konl = AllowedFood.Where(item => item != null).ToList();
                }
                else
                {
                    var konl1 = AllowedFood.Where(item => item != null).ToList();
                    konl1.AddRange(GetAllowedFoodFromMod);
                    konl = konl1;
                }

                _allAllowedFood = konl.ToArray();

                return _allAllowedFood;
            }
        }
        public List<Resource> GetAllowedFoodFromMod
        {
            get
            {
                // Returns a freshly filtered list on each access, so the two reads in
                // GetAllowedFood each filter again.
                return AllowedFoodFromMod.Where(item => item != null).ToList();
            }
        }

        public float MaxFoodAmountPerFeed;
        public float BasePrice = 100;
        public float FeedingStaffEnergyConsumption = 0.05f;

        public ResourceAnimalProduction[] Production;
        public string TransportMachineTag;

        [Header("Visual settings")]
        public Sprite Sprite;
        public Material[] MaterialVariants;
        public string[] SoundFX;
        public float Radius;

        [MinMaxSlider(2f, 300f)]
        public Vector2 WanderTime = new Vector2(5f, 10f);
        [MinMaxSlider(2f, 300f)]
        public Vector2 IdleTime = new Vector2(20f, 40f);
        public float WalkingDistance = 1f;
        public float WalkingSpeedBaseValue = 1f;
        [Header("Value from 0 to 1")]
        public float WalkingChance = 0.5f;
        public StaffMeshState VettingState = StaffMeshState.VettingSmallAnimal;
        public StaffMeshState FeedingState = StaffMeshState.VettingSmallAnimal;


        public SkinnedMeshRenderer SkinnedMeshLod;
        public AnimalsSpawn AnimalsSpawn { get; set; }
        public bool AllowWalking { get; set; }
        /// <summary>
        /// Walking means having a target direction; NoMBUpdate clears it when the walk time ends.
        /// </summary>
        public bool IsWalking { get { return targetForward.HasValue; } }
        public AgeStage AgeStage
        {
            get {
                // With the default factors, Age 0.05 is Baby, 0.3 Mature and 0.6 Old.
                return this.Age < ProductionReadyAgeFactor ? AgeStage.Baby : this.Age < SlaughterReadyAgeFactor ? AgeStage.Mature : AgeStage.Old;
            }
        }
        public float ReproductionFactor
        {
            get
            {
                // Both younger stages give full reproduction; only the Old stage halves it.
                return this.Age < ProductionReadyAgeFactor ? 1f : this.Age < SlaughterReadyAgeFactor ? 1f : 0.5f;
            }
        }

        /// <summary>
        /// Hunger is read from Health alone: below a quarter of full health.
        /// </summary>
        public bool IsHungry { get { return this.Health < 0.25f; } }
        public bool IsSick;
        /// <summary>
        /// Searched by display name on every access; null when no animal resource matches
        /// AsResourceName.
        /// </summary>
        public Resource AsResource { get { return GameManager.AnimalsAsResources.FirstOrDefault(r => r.DisplayName == this.AsResourceName); } }

        public float VisibilityDistance { get; private set; }
        public bool RunAway { get; set; }

        private AnimalStateMachineBeh _behaviour;
        private SkinnedMeshRenderer _skinnedMeshRenderer;
        private MeshRenderer _meshRenderer;
        private MeshFilter _meshFilter;
        private Animator _animator;
        /// <summary>
        /// Horizontal direction of the current walk; null while idling, which makes NoMBUpdate
        /// return at once.
        /// </summary>
        private Vector3? targetForward;
        private float _walkingSpeed;
        /// <summary>
        /// Set once a walk hits the spawn bounds, so the walk time is lengthened only on the first
        /// hit of each walk.
        /// </summary>
        private bool walkToCenter;
        private float walkingTime;
        private float idlingTime;
        /// <summary>
        /// Previous idle index, kept so the next random idle differs from it.
        /// </summary>
        private int _lastIdleAnimation;

        private void Awake()
        {
            _skinnedMeshRenderer = GetComponent<SkinnedMeshRenderer>();

            // The skinned renderer may sit on the root or on a child; the child is used only when
            // the root has none.
            if (_skinnedMeshRenderer == null)
                _skinnedMeshRenderer = GetComponentInChildren<SkinnedMeshRenderer>();

            _animator = GetComponent<Animator>();
            _behaviour = _animator.GetBehaviour<AnimalStateMachineBeh>();

            // The integer overload of Random.Range excludes its maximum, so this yields -1 or 0:
            // the animal is either shrunk by 10% or left at its prefab scale.
            float sc = UnityEngine.Random.Range(-1, +1) * .1f;
            gameObject.transform.localScale += gameObject.transform.localScale * sc;

            // Visibility grows with Radius but stays within 75..200; e.g. Radius 2 gives 150, and
            // Radius 0.5 is raised to 75.
            this.VisibilityDistance = Mathf.Clamp(
                (75f * this.Radius), 
                75f, 200f);

            if (MaterialVariants != null && MaterialVariants.Any())
            {
                SkinnedMeshRenderer[] meshes = gameObject.GetComponentsInChildren<SkinnedMeshRenderer>();
                foreach (SkinnedMeshRenderer mesh in meshes)
                {
                    // Each skinned mesh in the hierarchy draws its own random variant, so an
                    // animal with several meshes can mix variants.
                    mesh.sharedMaterial = MaterialVariants[UnityEngine.Random.Range(0, MaterialVariants.Length)];
                }
            }

            SetMeshRenderer();
        }

        private void Start()
        {
            // Without the animator behaviour the animal cannot be driven, so it is removed from
            // whichever building lists it and the coroutine never starts.
            if (this._behaviour == null)
            {
                AnimalsBuilding b = LogisticManager.Instance.GetAllBuildings<AnimalsBuilding>().Where(item => item.AssignedAnimals.Contains(this)).FirstOrDefault();
                if (b != null)
                    b.RemoveAnimal(this);
                return;
            }
            this._behaviour.Animal = this;
            StartCoroutine(Coroutine());
        }

        private void SetMeshRenderer()
        {
            if (_skinnedMeshRenderer == null)
            {
                return;
            }

            // Create a parent GameObject to store the mesh filter + mesh renderer components.
            var go = new GameObject("MeshRenderer");
            // The baked copy is a child at the animal's origin, rotated like the skinned
            // renderer's transform.
            go.transform.SetParent(this.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.Euler(_skinnedMeshRenderer.transform.localRotation.eulerAngles * 1F);
            // Unscale it by inverted parents scale
            go.transform.localScale = new Vector3(1f / transform.localScale.x, 1f / transform.localScale.y, 1f / transform.localScale.z);

            var mesh = new Mesh();

            _meshRenderer = go.gameObject.AddComponent<MeshRenderer>();
            _meshFilter = go.gameObject.AddComponent<MeshFilter>();
            _meshFilter.mesh = mesh;

            _meshRenderer.sharedMaterials = _skinnedMeshRenderer.sharedMaterials;

            // The LOD renderer, when assigned, supplies the pose baked here; the static mesh is
            // baked once and does not follow later animation.
            if (this.SkinnedMeshLod != null)
                this.SkinnedMeshLod.BakeMesh(_meshFilter.mesh);
            else
                _skinnedMeshRenderer.BakeMesh(_meshFilter.mesh);

            // The baked copy starts hidden; SetSimplified is what swaps it in.
            _meshRenderer.enabled = false;

            // The building's simplification setting is applied here only if a spawn with a
            // building is already assigned when this runs.
            if (this.AnimalsSpawn != null && this.AnimalsSpawn.AnimalsBuilding != null)
            {
                this.SetSimplified(this.AnimalsSpawn.AnimalsBuilding.AnimalsSimplified);
            }
        }

        private IEnumerator Coroutine()
        {
            // Two frames pass before the first check; after that visibility is refreshed once per
            // game day, hidden whenever snow is 0.2 or more.
            yield return null;
            yield return null;
            while (true)
            {
                if (SeasonsManager.Instance != null)
                {
                    SetVisible((SeasonsManager.Instance.Snow < 0.2f));

                }

                yield return new WaitForSeconds(TimeManager.WaitTimeDay);
            }
        }

        public void SetSimplified(bool flag = true)
        {
            // The trailer scene and runaway animals always get the full animated mesh, whatever
            // the caller asks for.
            if (GameManager.TrailerScene || RunAway)
                flag = false;

            // Unsimplified means skinned mesh on, baked mesh off and animator running; simplified
            // is the reverse, with the animator stopped.
            if (!flag)
            {
                if (_skinnedMeshRenderer)
                    _skinnedMeshRenderer.enabled = true;
                if (_meshRenderer)
                    _meshRenderer.enabled = false;
                if (_animator)
                    _animator.enabled = true;
            }
            else
            {
                if (_skinnedMeshRenderer)
                    _skinnedMeshRenderer.enabled = false;
                if (_skinnedMeshRenderer)
                    _meshRenderer.enabled = true;
                if (_animator)
                    _animator.enabled = false;
            }
        }

        public void NoMBUpdate()
        {
            // Movement happens only during a walk; both timers below count down only while a walk
            // is active.
            if (this.targetForward.HasValue == false)
            {
                return;
            }

            this.walkingTime -= Time.deltaTime;
            idlingTime -= Time.deltaTime;

            // When the walk time is used up the walk ends. An idle clip starts only if the
            // animator still has Idle at the walking value 0, and the center-walk flag is reset
            // for the next walk.
            if (this.walkingTime < 0f)
            {
                this.targetForward = null;
                var state = _animator.GetInteger("Idle");
                if (state == 0)
                {
                    StartRandomIdleAnimation();
                    this.walkToCenter = false;
                }
                return;
            }

            // With walking disallowed the timer still runs, so the walk ends in place.
            if (this.AllowWalking == false)
            {
                return;
            }

            var targetF = this.targetForward.Value.normalized;

            // Turns toward the target by 3.5×deltaTime of the gap, then steps speed × deltaTime ×
            // WalkingDistance × WalkingSpeedBaseValue; e.g. speed 1.2 at 60 fps with both factors
            // at 1 moves 0.02 units.
            transform.forward = Vector3.Lerp(transform.forward, targetF, 3.5f * Time.deltaTime).normalized;
            var vec = transform.position + transform.forward * (this._walkingSpeed  * Time.deltaTime * this.WalkingDistance * this.WalkingSpeedBaseValue);

            if (AnimalsSpawn.BoxCollider == null)
                UnityEngine.Debug.Log("box collider is null");
            // The new point sits on the terrain, raised by the box collider's center height, so
            // the bounds test below is made at that height.
            vec.y = TerrainGenerator.SampleHeight(vec, true) + AnimalsSpawn.BoxCollider.center.y;

            // On leaving the spawn box the direction is flattened and aimed at the box center. The
            // position is clamped to the nearest box point plus 0.1 along that direction, and on
            // the first hit in a walk the walk time becomes three times a fresh WanderTime draw.
            if (!AnimalsSpawn.BoxCollider.bounds.Contains(vec))
            {
                var bc = AnimalsSpawn.BoxCollider.bounds.center - vec;
                this.targetForward = bc / bc.magnitude;
                this.targetForward = new Vector3(this.targetForward.Value.x, 0, this.targetForward.Value.z);
                vec = AnimalsSpawn.BoxCollider.bounds.ClosestPoint(vec) + (this.targetForward.Value * 0.1f);
                if (!walkToCenter)
                {
                    walkingTime = UnityEngine.Random.Range(WanderTime.x, WanderTime.y) * 3f;
                    walkToCenter = true;
                }
            }


            transform.position = vec;
        }

        public string LocalizedName
        {
            get
            {
                // Looks up the term "ANIMAL." plus Name and falls back to the raw Name when no
                // translation is returned.
                string localeName = I2.Loc.LocalizationManager.GetTermTranslation("ANIMAL." + Name);
                if (localeName != null)
                    return localeName;

                return Name;
            }
        }

        public void AddOutline()
        {
            SkinnedMeshRenderer a = GetComponentInChildren<SkinnedMeshRenderer>();
            if (a != null)
            {
                // Only the first skinned mesh found gets an outline, with color index 2.
                cakeslice.Outline b = a.gameObject.AddComponent<cakeslice.Outline>();
                b.color = 2;
            }
        }

        public void RemoveOutline()
        {
            // Removes every outline in the hierarchy, including any added by other code.
            var outlines = GetComponentsInChildren<cakeslice.Outline>();
            if (outlines != null)
            {
                for (int i = 0; i < outlines.Length; i++)
                {
                    Destroy(outlines[i]);
                }
            }
        }

        public void RandomizeBehaviour()
        {
            // A walk starts when walking is allowed and a uniform draw exceeds 1 - WalkingChance;
            // WalkingChance 0.5 walks about half the time, and values of 1 or more almost always
            // walk.
            if (this.AllowWalking && UnityEngine.Random.value > Mathf.Clamp01(1f - WalkingChance))
            {
                walkingTime = UnityEngine.Random.Range(WanderTime.x, WanderTime.y);

                // The direction is the vector from a random point inside the spawn area to the
                // animal, flattened to the ground plane and normalised.
                var target = this.AnimalsSpawn.RandomPositionInside(0f);
                this.targetForward = (transform.position - target);
                this.targetForward = new Vector3(this.targetForward.Value.x, 0, this.targetForward.Value.z).normalized;

                // One speed in 1..1.5 sets both the animator playback rate and the step length
                // used in NoMBUpdate.
                this._walkingSpeed = UnityEngine.Random.Range(1f, 1.5f);
                this._animator.speed = this._walkingSpeed;
                this.StartWalkingAnimation(this._walkingSpeed);
            }
            else
            {
                StartRandomIdleAnimation();
                this._animator.speed = 1f;
            }
        }

        public void StartWalkingAnimation(float speed)
        {
            // The Idle integer encodes the animator state: 0 is walking, -1 is stopped, and
            // positive values select idle clips.
            _animator.SetInteger("Idle", 0);
            _animator.SetFloat("WalkingSpeed", speed);
        }
        public void StopWalkingAnimation()
        {
            _animator.SetInteger("Idle", -1);
        }

        public void StartRandomIdleAnimation()
        {
            this._animator.SetInteger("Idle", GetRandomIdleAnimation());
        }

        private int GetRandomIdleAnimation()
        {
            int idle = 0;
            do
            {
                // Draws from 1 to IdlesCount - 1, since the maximum is excluded, and redraws until
                // the result differs from the previous idle.
                idle = UnityEngine.Random.Range(1, this._behaviour.IdlesCount);
            }
            while (idle == this._lastIdleAnimation);

            this._lastIdleAnimation = idle;
            return idle;
        }

        public void SetWalkingAnimationSpeed(float speed)
        {
            if (this._animator != null)
                this._animator.SetFloat("WalkingSpeed", speed);
        }

        /// <summary>
        /// Toggles the GameObjects holding both meshes, regardless of which one SetSimplified has
        /// enabled.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (_skinnedMeshRenderer != null)
                this._skinnedMeshRenderer.gameObject.SetActive(visible);

            if (_meshRenderer != null)
                this._meshRenderer.gameObject.SetActive(visible);
        }

    }
}
