/*
 * Drives a wild animal that spawns next to a random tree and wanders the map, with its movement
 * phases set by the animator. The animator's StateMachine reports each entered state to
 * OnStateEnter. That method maps the hash to ExternalAnimalAnimatorStates, sets the acceleration
 * and the StartWalking flag, and writes a random Condition integer back to the animator to choose
 * the next state. Update then calls Walking with an acceleration direction that matches the
 * current state, and it follows a waypoint path when one is set. Every 5 seconds a coroutine looks
 * for nearby staff outside buildings and frightens the animal, which turns it to face away from
 * them.
 */
using UnityEngine;
using Pathfinding;
using System.Collections.Generic;
using System.Collections;
using System;
using System.Linq;

public class ExternalAnimal : MonoBehaviour, StateMachine.Listener
{
    public static ExternalAnimal Spawn(GameObject parent)
    {
        EnviroTreeInfo tree = SeasonsManager.Instance.GetRandomTree();
        // The animal appears one unit off the tree on both X and Z, as a clone of a random prefab
        // from GameManager.ExternalAnimals placed under the given parent.
        Vector3 position = tree.position + new Vector3(1f, 0f, 1f);
        ExternalAnimal spawned = GameManager.ExternalAnimals[UnityEngine.Random.Range(0, GameManager.ExternalAnimals.Length)];
        ExternalAnimal instance = Instantiate(spawned) as ExternalAnimal;
        instance.transform.SetParent(parent.transform);
        instance.transform.position = position;
        return instance;
    }

    public bool AllowWalking = true;

    protected Animator _animator;
    protected StateMachine _stateMachine;

    /// <summary>
    /// Maps animator state hashes to the enum; OnStateEnter treats any state missing from it as
    /// Idle_Condition.
    /// </summary>
    private Dictionary<int, ExternalAnimalAnimatorStates> _animatorStatesWithHashes;
    private ExternalAnimalAnimatorStates _currentAnimatorState = 0;
    private bool StartWalking;
    private Path _path;
    private float _walkingAcceleration = 1f;
    private float _accelerationSpeed = 0.1f;

    public Material[] Materials;
    public string[] Sounds;

    public float WalkingSpeed = 1f;
    public float HardCheck = -1f;

    private int _pathWaypointIndex;
    protected bool _frightened;
    /// <summary>
    /// Staff within this distance of the animal trigger Frighten from the surroundings check.
    /// </summary>
    protected static float FRIGHTEN_BY_STAFF_DISTANCE = 10f;
    public Assets.Scripts.Foliage.EnviroTree _destinationTree;
    public float _walkingTime;
    protected Vector3 frightenPos;
    private bool _shouldRecalculate;

    protected virtual void Awake()
    {
        _animator = GetComponentInChildren<Animator>();
        _stateMachine = _animator.GetBehaviour<StateMachine>();
        _stateMachine.SetListener(this);

        // Animals that may walk start in the enum's first value, and the others start in the
        // second.
        _currentAnimatorState = (ExternalAnimalAnimatorStates)(AllowWalking ? 0 : 1);
        if (_animatorStatesWithHashes == null)
        {
            _animatorStatesWithHashes = StateMachine.GenerateStatesHashes<ExternalAnimalAnimatorStates>();
        }
        if (this.Materials != null && this.Materials.Length > 0)
        {
            SkinnedMeshRenderer skinned = GetComponentInChildren<SkinnedMeshRenderer>();
            skinned.material = this.Materials[UnityEngine.Random.Range(0, this.Materials.Length)];
        }
        StartCoroutine(CheckSurroundingsCoroutine());
    }

    public void Start()
    {
        if (LogisticManager.Instance != null && LogisticManager.Instance.Animals != null)
        {
            LogisticManager.Instance.Animals.Add(this);
        }
    }

    public void Frighten(Vector3 pos)
    {
        this.frightenPos = pos;
        this._frightened = true;
    }

    protected IEnumerator CheckSurroundingsCoroutine()
    {
        while (true)
        {
            // The flag is cleared on every tick, so a fright lasts at most until the next check
            // unless a staff member is still close.
            this._frightened = false;
            if (LogisticManager.Instance != null && LogisticManager.Instance.Staff != null)
            {
                List<Staff> staffs = LogisticManager.Instance.Staff.Where((Staff s) => !s.IsInBuilding).ToList<Staff>();
                if (staffs != null && staffs.Count > 0)
                {
                    int count = 0;
                    Vector3 v = Vector3.zero;
                    // The loop stops at the first staff member in range, so count never exceeds 1
                    // and the average is just that staff member's position.
                    foreach (Staff current in staffs)
                    {
                        if ((current.transform.position.Distance(base.transform.position) <= ExternalAnimal.FRIGHTEN_BY_STAFF_DISTANCE))
                        {
                            v += current.transform.position;
                            count++;
                            break;
                        }
                    }
                    if (count > 0)
                    {
                        this.Frighten(v / (float)count);
                    }
                }
            }
            yield return new WaitForSeconds(5f);
        }
    }

    /// <summary>
    /// Cumulative pick that returns the first index whose running sum reaches a uniform draw; e.g.
    /// (0.3, 0.7) gives 0 for draws up to 0.3 and 1 above. It returns -1 only when the weights sum
    /// to less than the draw.
    /// </summary>
    protected int Random(params float[] probabilities)
    {
        float num = UnityEngine.Random.value;
        float num2 = 0f;
        for (int i = 0; i < probabilities.Length; i++)
        {
            if (num <= num2 + probabilities[i])
            {
                return i;
            }
            num2 += probabilities[i];
        }
        return -1;
    }

    protected int RandomRegular(float count)
    {
        // Builds count equal weights of 1/count, so 11 gives each index from 0 to 10 a weight of
        // about 0.09.
        float num = 1f / count;
        List<float> list = new List<float>();
        for (int i = 0; i < count; i++)
        {
            list.Add(num);
        }
        return this.Random(list.ToArray());
    }

    public static Vector3 GetRandomDistancedPosition(Vector3 position, float minDistance = 50f, float randomDistance = 50f)
    {
        // Picks a horizontal direction and returns a point between minDistance and minDistance +
        // randomDistance away, which is 50 to 100 units with the defaults.
        Vector3 vector = UnityEngine.Random.onUnitSphere.XZVector().normalized;
        return position + vector * minDistance + vector * UnityEngine.Random.value * randomDistance;
    }

    private void Update()
    {
        if (this._currentAnimatorState == ExternalAnimalAnimatorStates.wait)
        {
            // In the waiting state a new Condition is chosen only after the walking time has run
            // out. It is 0 with weight 0.3 when walking is allowed and practically never
            // otherwise; the rest of the time it is one of 1..11.
            if (this._walkingTime < 0f)
            {
                int state = this.Random(AllowWalking ? 0.3f : 0f, AllowWalking ? 0.7f : 1f);
                if (state > 0)
                {
                    state = this.RandomRegular(11f) + 1;
                }
                this._animator.SetInteger("Condition", state);
                
            }
            // Each movement phase passes 0, 1 or -1 to hold, raise or lower the acceleration.
            this.Walking(0);
        }
        else if (this._currentAnimatorState == ExternalAnimalAnimatorStates.startwalk)
        {
            this.Walking(1);
        }
        else if (this._currentAnimatorState == ExternalAnimalAnimatorStates.stopwalk)
        {
            this.Walking(-1);
        }

        // Path following runs regardless of the animator phase. Each frame it turns a tenth of the
        // way toward the current waypoint, walks at WalkingSpeed on the terrain, and moves to the
        // next waypoint once within 1 unit horizontally. After the last waypoint the path is
        // dropped and the walking time is forced negative, so a new Condition gets picked.
        if (_path != null && _path.vectorPath.Any())
        {
            if (_pathWaypointIndex >= this._path.vectorPath.Count)
            {
                this._path = null;
                this._walkingTime = -1f;
                return;
            }
            Vector3 direction = base.transform.position.XZVector(this._path.vectorPath[this._pathWaypointIndex]);
            base.transform.forward = Vector3.Slerp(base.transform.forward, direction.normalized, 0.1f);
            Vector3 position = base.transform.position + base.transform.forward * this.WalkingSpeed * Time.deltaTime;
            position.y = TerrainGenerator.SampleHeight(position, true);
            base.transform.position = position;
            this._walkingTime -= Time.deltaTime;
            if (base.transform.position.XZDistance(this._path.vectorPath[this._pathWaypointIndex]) < 1f)
            {
                this._pathWaypointIndex++;
            }
        }
    }

    public void Walking(int walking)
    {
        // No movement while walking is switched off or the game is paused.
        if (StartWalking == false || Time.timeScale == 0f)
        {
            return;
        }
        float c = 1f;
        bool turnedBack = false;
        // The obstacle check runs only while HardCheck is below zero; after a turn back it waits 3
        // seconds before checking again.
        this.HardCheck -= Time.deltaTime;
        if (this.HardCheck < 0f)
        {
            int layerMask = 9;
            // Water 20 units ahead or a raycast hit within 100 units reverses the animal and
            // widens the random turn bound c from 1 to 180 for this call.
            if (TerrainGenerator.IsWater(base.transform.position + base.transform.forward * 20f, 0f) || Physics.Raycast(base.transform.position, base.transform.forward, 100f, layerMask))
            {
                base.transform.forward = base.transform.forward * -1f;
                c = 180f;
                this.HardCheck = 3f;
                turnedBack = true;
            }
        }
        // A fright steers only when no turn back happened; the animal faces straight away from the
        // fright point until it is more than 10 units away horizontally.
        if (!turnedBack && this._frightened)
        {
            
            base.transform.forward = (base.transform.position - this.frightenPos).normalized;
            if (base.transform.position.XZDistance(frightenPos) > 10f)
            {
                _frightened = false;
            }
        }
        
        // Adds a random yaw jitter bounded by c before stepping forward.
        float to = UnityEngine.Random.Range(-c, c);
        to = Mathf.LerpAngle(base.transform.rotation.y, to, 5f * Time.deltaTime);
        base.transform.Rotate(Vector3.up, to);
        // The step is scaled by the ramped acceleration and a fixed 0.8, then placed at the
        // terrain height.
        Vector3 position = base.transform.position + base.transform.forward * this.WalkingSpeed * Time.deltaTime * this._walkingAcceleration * 0.8f;
        float y = TerrainGenerator.SampleHeight(position, true);
        position.y = y;
        base.transform.position = position;
        this._walkingTime -= Time.deltaTime;
        // Acceleration changes by 0.1 per call and is capped at 1. Ramping down from 1 reaches
        // zero after about ten calls, which clears StartWalking and halts movement until a state
        // change or event sets it again.
        if (walking != 0)
        {
            if (walking > 0)
            {
                this._walkingAcceleration += this._accelerationSpeed;
            }
            if (walking < 0)
            {
                this._walkingAcceleration -= this._accelerationSpeed;
            }
            this._walkingAcceleration = Mathf.Min(this._walkingAcceleration, 1f);
            if (this._walkingAcceleration <= Mathf.Epsilon)
            {
                this._walkingAcceleration = 0f;
                this.StartWalking = false;
            }
        }
    }

    public void OnStateEnter(int stateHash)
    {
        ExternalAnimalAnimatorStates current = ExternalAnimalAnimatorStates.Idle_Condition;
        if (this._animatorStatesWithHashes.ContainsKey(stateHash))
        {
            current = this._animatorStatesWithHashes[stateHash];
        }
        this._currentAnimatorState = current;
        // The waiting state moves at full acceleration, startwalk ramps up from zero, and stopwalk
        // ramps down from full.
        if (this._currentAnimatorState == ExternalAnimalAnimatorStates.wait)
        {
            this._walkingAcceleration = 1f;
            this.StartWalking = true;
        }
        else if (this._currentAnimatorState == ExternalAnimalAnimatorStates.startwalk)
        {              
            this.StartWalking = true;
            this._walkingAcceleration = 0f;
        }
        else if (this._currentAnimatorState == ExternalAnimalAnimatorStates.stopwalk)
        {         
            this._walkingAcceleration = 1f;
        }

        // Re-entering the wait state keeps the current walk while time remains, so no new
        // Condition is written.
        if ((this._currentAnimatorState == ExternalAnimalAnimatorStates.wait) )
        {
            if (this._walkingTime > 0f)
            {
                return;
            }
        }

        // The new walking time is a whole number from 10 to 29 seconds, since the integer Range
        // excludes its maximum.
        this._walkingTime = UnityEngine.Random.Range(10, 30);
        int num = this.Random(AllowWalking ? 0.3f : 0f, AllowWalking ? 0.7f : 1f);
        // A frightened animal always gets Condition 0.
        if (this._frightened)
        {
            num = 0;
        }

        // Non-zero picks are spread evenly over conditions 1 to 11.
        if (num > 0)
        {
            num = this.RandomRegular(11f) + 1;
        }
        this._animator.SetInteger("Condition", num);
    }

    public void StartWalkingEvent()
    {
        this.StartWalking = true;
    }

    public void StopWalkingEvent()
    {
        this.StartWalking = false;
    }

    public void OnStateExit(int stateHash)
    {
    }

    public void Recalculate()
    {
        this._shouldRecalculate = true;
    }
}
