/*
 * Drives a bird that spawns in the air, flies to a landing spot, swoops down, lands and idles, and
 * flies off when frightened. Animator state-enter callbacks set the per-state movement vector, the
 * destination and the "Condition" parameter. Update applies that movement, runs the swoop height
 * curve, keeps ground states on the terrain, and destroys the bird when it is too high or has
 * flown too long. The fields _currentBirdAnimatorState, _destinationPosition, _movementVector and
 * _flyingAway are shared between the two paths. A looping coroutine plays random sounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Assets.Scripts;
using cakeslice;

public class ExternalBird : ExternalAnimal, StateMachine.Listener {

	public static float FLIGHT_SPEED = 5f;
	public static float FLIGHT_HEIGHT = 25f;
	public static float DESTORY_HEIGHT = 100f;
	public static float LANDING_PHASE_0_DISTANCE = 8f;
	public static float LANDING_PHASE_0_INITIAL_HEIGHT = 0f;
	public static float LANDING_PHASE_1_DISTANCE = 50f;
	public static float HEIGHT_OFFSET = 0.05f;

	private Dictionary<int, ExternalBirdAnimatorStates> _animatorStatesWithHashes;
	private ExternalBirdAnimatorStates _currentBirdAnimatorState;

	/// <summary>
	/// A local-space velocity in units per second. It is cleared on every state entry, so only
	/// states that set it move the bird.
	/// </summary>
	private Vector3? _movementVector;

	/// <summary>
	/// Heights where the swoop starts and ends. Each is captured the first time the bird is inside
	/// the swoop band and kept afterwards.
	/// </summary>
	private float? _startLandingPhase1Y, _startLandingPhase0Y;

	private bool _flyingAway;

	private float _landingTime;

	private Field field;

	private bool _taskBird;

	protected AudioSource AudioSource;

	protected Vector3? _destinationPosition;

	public bool landed;

	public float justFlyinTime;

	public static ExternalBird Spawn(GameObject parent, Vector3 position, Vector3 landingPosition, Field field = null, bool taskBird = false) {
		// Any y passed in is replaced by terrain height plus FLIGHT_HEIGHT.
		position.y = TerrainGenerator.SampleHeight(position) + ExternalBird.FLIGHT_HEIGHT;
		ExternalBird externalBird = GameObject.Instantiate<ExternalBird>(GameManager.ExternalBird);
		externalBird.transform.SetParent(parent.transform);
		externalBird.transform.position = position;
		externalBird._destinationPosition = new Vector3?(landingPosition);
		// Scaling by (1,0,1) removes the vertical part, so the bird faces its target horizontally.
		externalBird.transform.forward = Vector3.Scale(landingPosition - position, Vector3.right + Vector3.forward).normalized;
		externalBird.field = field;
		externalBird._taskBird = taskBird;
		return externalBird;
	}

	protected override void Awake() {
		// Assigned before base.Awake runs.
		FRIGHTEN_BY_STAFF_DISTANCE = 5f;

		base.Awake();

		_currentBirdAnimatorState = ExternalBirdAnimatorStates.Flying_Flying;

		_animatorStatesWithHashes = StateMachine.GenerateStatesHashes<ExternalBirdAnimatorStates>();

		// Animals should run frightened as a group, so instead of frightening neighbors, just run if it is frightened.
		StopCoroutine("CheckSurroundingsCoroutine");

		// A 3D source with no doppler, with logarithmic falloff between 5 and 35 units.
		AudioSource = gameObject.AddComponent<AudioSource>();
		AudioSource.loop = false;
		AudioSource.rolloffMode = AudioRolloffMode.Logarithmic;
		AudioSource.dopplerLevel = 0;
		AudioSource.minDistance = 5;
		AudioSource.maxDistance = 35;
		AudioSource.spatialBlend = 1f;
		AudioManager.Instance.RegisterAudioSource(AudioSource);

		StartCoroutine(SoundCoroutine());
	}

    private void Update() {
		
		// justFlyinTime grows only while a destination is set and the bird is outside the swoop
		// band. After 30 s of that, the bird is destroyed.
		if (justFlyinTime > 30f)
		{
			Destroy(gameObject);
		}
		if (!_taskBird && _frightened) {
			_flyingAway = true;
		}

		// Counts down from the value set on Flying_StopFlying. While it is positive, idle choices
		// use the weights for a recently landed bird.
		_landingTime -= Time.deltaTime;

		if (_destinationPosition.HasValue) {
			Vector3 destinationVector = transform.position.XZVector(_destinationPosition.Value);

			// Point body towards the destination.
			transform.forward = Vector3.Slerp(transform.forward, destinationVector.normalized, 0.1f);

			float distance = destinationVector.magnitude;

			// Landing phase 1 - "swoop".
			if (_currentBirdAnimatorState == ExternalBirdAnimatorStates.Flying_Flying && distance <= LANDING_PHASE_1_DISTANCE && distance > LANDING_PHASE_0_DISTANCE) {

				justFlyinTime = 0;

				if (!_startLandingPhase1Y.HasValue) {
					_startLandingPhase1Y = transform.position.y;
				}

				if (!_startLandingPhase0Y.HasValue) {
					_startLandingPhase0Y = _destinationPosition.Value.y + LANDING_PHASE_0_INITIAL_HEIGHT;
				}

				// Calculate lerp value for swooping.
				float lerpValue = 1 - (distance - LANDING_PHASE_0_DISTANCE) / (LANDING_PHASE_1_DISTANCE - LANDING_PHASE_0_DISTANCE);
				float heightDelta = _startLandingPhase1Y.Value - _startLandingPhase0Y.Value;
				float newHeight = _startLandingPhase0Y.Value + Mathf.Cos(lerpValue * Mathf.PI * 0.5f) * heightDelta;

				transform.position = new Vector3(transform.position.x, newHeight, transform.position.z);
			} else {
				justFlyinTime += Time.deltaTime;
			}
		}

		// Movement animations.
		if (_movementVector.HasValue) {
			// Rotating by the bird's orientation turns the local vector into world movement along
			// its facing.
			transform.position += transform.rotation * (_movementVector.Value * Time.deltaTime);
		}

		// Enum values below Flying_Condition are treated as ground states.
		if ((int)_currentBirdAnimatorState < (int)ExternalBirdAnimatorStates.Flying_Condition) {
			Vector3 groundedPosition = new Vector3(transform.position.x, TerrainGenerator.SampleHeight(transform.position) + (field != null ? HEIGHT_OFFSET : 0), transform.position.z);
			if (!landed) {
				var diff = Mathf.Abs(transform.position.y - groundedPosition.y);
				// While not landed, the target is pushed forward by the vertical gap, so the bird
				// glides in rather than dropping straight down.
				groundedPosition += transform.forward * diff;
			}

			// Stay on the ground on X & Z coordinates
			if (landed) {
				transform.position = groundedPosition;
			}
			else {
				// Closes 20% of the remaining gap each frame and counts as landed within 0.1
				// units. After that the bird is snapped to the ground every frame.
				transform.position = Vector3.Lerp(transform.position, groundedPosition, 0.2f);
				if (Vector3.Distance(transform.position, groundedPosition) < 0.1f) {
					landed = true;
				}
			}
		}
        

		if (_flyingAway) {
			// Destory if above max height.
			if (transform.position.y > DESTORY_HEIGHT && this != null) {
				Destroy(gameObject);
			}
		}

		if (_taskBird && field != null) {
			// A task bird that leaves its field's bounds is turned back toward the field's centre.
			var isInField = field.GetBounds().Contains(transform.position);
			if (!isInField) {
				Vector3 destinationVector = transform.position.XZVector(field.transform.position);
				transform.forward = Vector3.Slerp(transform.forward, destinationVector, 0.2f);
			} 
		}
	}

	private IEnumerator SoundCoroutine() {
		// With no sounds, the coroutine ends at once.
		if (Sounds.Any()) {
			while (true) {
				int index = UnityEngine.Random.Range(0, Sounds.Length);

				bool _clipLoaded = false;
				AudioManager.Instance.GetClipStreaminAssets(Sounds[index], AudioSource, false, false, () => { _clipLoaded = true; });
				// Playback waits for the loader's callback, so Play never starts before a clip is
				// assigned.
				yield return new WaitUntil(() => _clipLoaded == true);

				AudioSource.Play();

				// The integer Random.Range excludes its maximum, so the silence after each clip is
				// 10 to 29 seconds in real time.
				yield return new WaitForSecondsRealtime(AudioSource.clip.length + UnityEngine.Random.Range(10, 30));
			}
		}
	}

	public void OnStateEnter(int stateHash) {

		// The indexer throws for a hash that is not in the table built from the enum.
		ExternalBirdAnimatorStates state = _animatorStatesWithHashes[stateHash];
		_currentBirdAnimatorState = state;
		_movementVector = null;

		switch(state) {
			case ExternalBirdAnimatorStates.Idle_Condition:
				if(_flyingAway) {
					this._animator.SetInteger("Condition", (int)ExternalBirdIdleConditions.Idle_Stomach);
				} else {
					int seed = Random(new float[] { 0.1f, 0.15f, 0.25f, 0.25f, 0.25f });
					if(_landingTime > 0) {
						// This alternative weighting gives the first condition zero weight for a
						// bird that has landed recently.
						seed = Random(new float[] { 0, 0.15f, 0.25f, 0.25f, 0.35f });
					}
					// Task birds never get a condition below Idle_Wings. Such picks become
					// Idle_Turn.
					if(_taskBird && seed < (int)ExternalBirdIdleConditions.Idle_Wings) {
						seed = (int)ExternalBirdIdleConditions.Idle_Turn;
					}
					this._animator.SetInteger("Condition",seed);
				}
				break;
			case ExternalBirdAnimatorStates.Idle_Walking:
				// Walk to random position if less than max distance.
				for(int i = 0; i < 10; i++) {
					_destinationPosition = transform.position + new Vector3(UnityEngine.Random.value * 10 - 5, 0, UnityEngine.Random.value * 10 - 5);

					// Check for collider under destination position.
					Collider[] hitColliders = Physics.OverlapSphere(_destinationPosition.Value, 1f, LayerMask.GetMask("Building"), QueryTriggerInteraction.Collide);
					if(hitColliders.Any()) {
						// Keep destination position it's the last try.
						if(i == 9) {
							Frighten(_destinationPosition.Value);
						}
						continue;
					}
					break;
				}
				break;
			case ExternalBirdAnimatorStates.Idle_Jumping:
				// Make sure body is on the ground.
				Vector3 position = new Vector3(transform.position.x, transform.position.y, transform.position.z);
				position.y = TerrainGenerator.SampleHeight(transform.position);
				transform.position = position + new Vector3(0, 0.1f, 0);
				// Stop walking.
				_destinationPosition = null;
				break;

			case ExternalBirdAnimatorStates.Flying_Condition:
				// Must have flying destination set.
				if(!_destinationPosition.HasValue) {
					// Leaving without a destination also leaves _movementVector null, since it was
					// cleared above.
					return;
				}
				_movementVector = Vector3.forward * FLIGHT_SPEED;

				// Flying with a destination.
				float xzDistance = transform.position.XZDistance(_destinationPosition.Value);

				// Landing phase 0.
				if(xzDistance <= LANDING_PHASE_0_DISTANCE) {
					this._animator.SetInteger("Condition", (int)ExternalBirdFlyingConditions.Flying_Land);
				}
				// Landing phase 1.
				else if (xzDistance <= LANDING_PHASE_1_DISTANCE) {
					this._animator.SetInteger("Condition", (int)ExternalBirdFlyingConditions.Flying_Fly);
				} else {
					float heightDelta = transform.position.y - _destinationPosition.Value.y;
					// Keep going down.
					if(heightDelta <= FLIGHT_HEIGHT - 1) {
						this._animator.SetInteger("Condition", (int)ExternalBirdFlyingConditions.Flying_Down);
					}
					// Flap wings.
					else if (heightDelta <= FLIGHT_HEIGHT) {
						this._animator.SetInteger("Condition", Random(new float[] { 0.3f, 0.3f, 0.4f}));
					}
					// Stay in air.
					else {
						this._animator.SetInteger("Condition", (int)ExternalBirdFlyingConditions.Flying_Fly);
					}
				}
				break;
			// Set flying away.
			case ExternalBirdAnimatorStates.Flying_StartFlying:
				_destinationPosition = null;
				_flyingAway = true;
				break;
			// Fly up.
			case ExternalBirdAnimatorStates.Flying_FlyingAway:
				// Climbs 8 units per second while moving forward at FLIGHT_SPEED.
				_movementVector = Vector3.forward * FLIGHT_SPEED + Vector3.up * 8;
				break;
			// Normal flying movement.
			case ExternalBirdAnimatorStates.Flying_Flying:
			case ExternalBirdAnimatorStates.Flying_FlyingWingsMove:
			case ExternalBirdAnimatorStates.Flying_FlyingWingsMove2:
				_movementVector = Vector3.forward * FLIGHT_SPEED;
				break;
			case ExternalBirdAnimatorStates.Flying_StopFlying:
				_destinationPosition = null;
				// The integer Random.Range gives 30 to 239, so the cooldown is 40 to 249 seconds.
				_landingTime = UnityEngine.Random.Range(30, 240) + 10;
				break;
		}
	}

	public void OnStateExit(int stateHash) {
		ExternalBirdAnimatorStates state = _animatorStatesWithHashes[stateHash];

		if(state == ExternalBirdAnimatorStates.Flying_StopFlying) {
			// Checking the surroundings starts only once the bird has finished landing.
			StartCoroutine(CheckSurroundingsCoroutine());
		}
	}


	public void BirdDestroyField(){

		// With the task flag cleared, being frightened now makes the bird fly away in Update.
		_taskBird = false;
		HideProjector();

	}

	public void ShowProjector(){

		if(gameObject != null){
            SkinnedMeshRenderer smr = gameObject.GetComponentInChildren<SkinnedMeshRenderer>();
            if(smr != null)
                smr.gameObject.AddComponent<Outline>().color = 2;
        }

	}

	public void HideProjector(){

		Outline[] outlines = gameObject.GetComponentsInChildren<Outline>();
		foreach(Outline outln in outlines){
			Destroy(outln);
		}

	}
	public void ScareBird()
	{
		_flyingAway = true;
		// Doubles the animator speed along with forcing the "Condition" state, and marks the bird
		// as flying away.
		_animator.Play("Condition");
		_animator.speed = 2;
		HideProjector();
	}
}
