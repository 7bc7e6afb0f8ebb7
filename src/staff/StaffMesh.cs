/*
 * Drives one staff member's animated body: Animator state, hand-tool layer weights, material
 * colors and head, and per-state sounds and particles. A baked MeshRenderer copy sits beside the
 * SkinnedMeshRenderer. NoMBUpdate shows the live skinned mesh near the camera and a frozen baked
 * pose far away, rebaking only when the state changes. SetState writes the Animator's State
 * integer and stores a callback. The StateMachine behaviour reports enter and exit through the
 * Listener interface, and OnStateExit fires the callback when the named state ends. SetStaff has
 * to be called before Start, NoMBUpdate or SetState, since all of them read _staff.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Debug = UnityEngine.Debug;
using Assets.Scripts;
using UnityEngine;
using Random = UnityEngine.Random;

public class StaffMesh : MonoBehaviour, StateMachine.Listener
{
    public StaffHead Head { get; set; }

    public Color[] Colors { get; set; }

    public bool IsVisible
    {
        get
        {
            return this._isVisible;
        }
    }

    public StaffMeshState CurrentState
    {
        get
        {
            return this._currentState;
        }
    }

    /// <summary>
    /// Expects an Animator on this object and a SkinnedMeshRenderer below it. The audio source is
    /// fully 3D, with logarithmic falloff from 1 to 10 units and no Doppler shift.
    /// </summary>
    private void Awake()
    {
        this._skinedMeshRenderer = base.GetComponentInChildren<SkinnedMeshRenderer>();
        this._animator = base.GetComponent<Animator>();
        this._layerIndex = this._animator.GetLayerIndex("Base Layer.");
        this._stateMachine = this._animator.GetBehaviour<StateMachine>();
        this._stateMachine.SetListener(this);
        this._audioSource = base.gameObject.AddComponent<AudioSource>();
        this._audioSource.loop = false;
        this._audioSource.rolloffMode = AudioRolloffMode.Logarithmic;
        this._audioSource.dopplerLevel = 0f;
        this._audioSource.minDistance = 1f;
        this._audioSource.maxDistance = 10f;
        this._audioSource.spatialBlend = 1f;
        UnitySingleton<AudioManager>.Instance.RegisterAudioSource(this._audioSource, 1f);
        _renderer = GetComponentInChildren<Renderer>();

        // Needs _skinedMeshRenderer from above, because the baked renderer is added to that same
        // object.
        SetMeshRenderer();
    }

    private void Start()
    {
        // Colors and Head are applied here, so values assigned between Awake and Start take effect
        // without calling the setters.
        this.RefreshColors();
        this.RefreshHead();
        if (_staff.CurrentBuilding != null && _staff.CurrentBuilding.HideStaffMesh == true)
        {
            SetVisible(false);
        }
        else
        {
            // Only the flag is set; the renderers keep their enabled state until NoMBUpdate picks
            // one.
            _isVisible = true;
        }
    }

    public bool RandomizeColorsOnStart = false;

    /// <summary>
    /// Adds a MeshRenderer and MeshFilter next to the skinned renderer, bakes the current pose into
    /// a fresh Mesh, and shares the same materials so both look alike.
    /// </summary>
    void SetMeshRenderer()
    {
        var mesh = new Mesh();
        _meshRenderer = _skinedMeshRenderer.gameObject.AddComponent<MeshRenderer>();
        _meshFilter = _skinedMeshRenderer.gameObject.AddComponent<MeshFilter>();
        _meshFilter.mesh = mesh;
        BakeMesh();

        _meshRenderer.sharedMaterials = _skinedMeshRenderer.sharedMaterials;
    }

    private StaffMeshState _previousStaffMeshState;

    /// <summary>
    /// With checkPreviousState true it bakes only when the state changed since the last bake. For
    /// example, Walking then Walking skips, and Walking then Idle bakes; the last state is recorded
    /// either way.
    /// </summary>
    void BakeMesh(bool checkPreviousState = false)
    {
        if (!checkPreviousState || _previousStaffMeshState != _currentState)
            _skinedMeshRenderer.BakeMesh(_meshFilter.mesh);
        _previousStaffMeshState = _currentState;
    }

    /// <summary>
    /// Waits until Animator layer 0 has left the state it was in, plus one more frame, so the
    /// snapshot shows the new animation rather than the old pose.
    /// </summary>
    IEnumerator SetMeshRendererCoroutine()
    {
        int initialStateHash = _animator.GetCurrentAnimatorStateInfo(0).fullPathHash;
        yield return new WaitWhile(() => _animator.GetCurrentAnimatorStateInfo(0).fullPathHash == initialStateHash);
        yield return null;
        BakeMesh();
    }

    public void NoMBUpdate()
    {
        if (_renderer == null || _meshRenderer == null)
            return;

        // Energy 1 gives speed 1.0 and energy 0 gives 0.7; walking with energy 0.5 runs at 0.85 ×
        // WalkingSpeed.
        _animator.SetFloat("Speed", 0.7f + _staff.Energy * 0.3f);
        _animator.SetFloat("WalkingSpeed", (0.7f + _staff.Energy * 0.3f) * _staff.WalkingSpeed);

        // Trailer scenes always use the live skinned mesh and return before any distance
        // switching.
        if (GameManager.TrailerScene)
        {
            if (_skinedMeshRenderer != null)
                _skinedMeshRenderer.enabled = true;
            if (_meshRenderer != null)
                _meshRenderer.enabled = false;
            return;
        }

        // Nothing to switch while hidden or while neither renderer is seen by any camera.
        if (!IsVisible || (!_renderer.isVisible && !_meshRenderer.isVisible))
            return;

        if (IsVisible)
        {
            float distance = GameManager.CameraController.DistanceToPoint(transform.position, false);

            // Within 110 units the skinned mesh animates. The baked copy is still rebaked on state
            // changes, so it is current when the far branch takes over.
            if (distance < 110f)
            {
                _skinedMeshRenderer.enabled = true;

                if (_meshRenderer)
                    BakeMesh(true);

                _meshRenderer.enabled = false;
            }
            else
            {
                // Beyond 110 units the pose is baked once, on the frame the baked renderer is
                // turned on, and then stays frozen.
                _skinedMeshRenderer.enabled = false;

                if (!_meshRenderer.enabled)
                    BakeMesh();

                _meshRenderer.enabled = true;
            }
        }
    }

    /// <summary>
    /// Pins the frozen tool to the world pose captured in FreezeToolInHierarchy, undoing whatever
    /// its animated parent socket did this frame.
    /// </summary>
    public void NoMBLateUpdate()
    {
        if (this._gameObjectToFreeze == null)
            return;
        
        this._gameObjectToFreeze.transform.position = this._gameObjectFreezePosition;
        this._gameObjectToFreeze.transform.rotation = this._gameObjectFreezeRotation;
    }

    public void SetStaff(Staff staff)
    {
        this._staff = staff;
        if ((this._stateMachine != null))
        {
            this._stateMachine.SetListener(this);
        }
    }

    /// <summary>
    /// Showing enables both renderers, and NoMBUpdate then turns one off by distance. Hiding also
    /// stops the footstep loop.
    /// </summary>
    public void SetVisible(bool visible)
    {
        _isVisible = visible;
        if (_skinedMeshRenderer != null) _skinedMeshRenderer.enabled = visible;
        if (_meshRenderer != null) _meshRenderer.enabled = visible;

        if (!visible)
        {
            if (_footstepCoroutine != null)
                StopCoroutine(_footstepCoroutine);

            _footstepCoroutine = null;
        }
    }

    public bool HasKisten = false;

    /// <summary>
    /// Records the tool's world pose and drops the hand layers; does nothing without a current
    /// tool. The next SetState calls UnfreezeTool, which returns the tool to its socket origin.
    /// </summary>
    public void FreezeToolInHierarchy()
    {
        if (this._staff.CurrentTool == null)
        {
            return;
        }
        _gameObjectToFreeze = this._staff.CurrentTool.gameObject;
        _gameObjectFreezePosition = this._gameObjectToFreeze.transform.position;
        _gameObjectFreezeRotation = this._gameObjectToFreeze.transform.rotation;
        ResetToolMasks();
    }

    public void UnfreezeTool()
    {
        if (this._gameObjectToFreeze == null)
            return;
        this._gameObjectToFreeze.transform.localPosition = Vector3.zero;
        this._gameObjectToFreeze.transform.localRotation = Quaternion.identity;
        this._gameObjectToFreeze = null;
    }

    public GameObject LeftHandToolSocket;
    public GameObject RightHandToolSocket;
    public GameObject SpineToolSocket;
    public GameObject BothHandsToolSocket;
    public GameObject HeadCameraSocket;
    public GameObject ParticlesSocket;

    public void SetState(StaffMeshState state, Action<string> onStateAimationFinish, string finishingStateName = null)
    {
        // With Kisten, Idle, the three Harvesting states and Walking map to their Kisten variants;
        // other states pass through unchanged.
        if (this.HasKisten)
        {
            switch (state)
            {
                case StaffMeshState.Idle:
                    state = StaffMeshState.IdleKisten;
                    break;
                case StaffMeshState.HarvestingLow:
                    state = StaffMeshState.HarvestingLowKisten;
                    break;
                case StaffMeshState.HarvestingMedium:
                    state = StaffMeshState.HarvestingMediumKisten;
                    break;
                case StaffMeshState.HarvestingTrees:
                    state = StaffMeshState.HarvestingTreesKisten;
                    break;
                case StaffMeshState.Walking:
                    state = StaffMeshState.WalkingKisten;
                    break;
            }
        }

        if (this._footstepCoroutine != null)
        {
            this.StopCoroutine(this._footstepCoroutine);
            _footstepCoroutine = null;
        }

        // The callback is replaced on every call. When it is null, the previous finish-state name
        // stays but is not consulted.
        this._onStateAimationFinish = onStateAimationFinish;
        if (this._onStateAimationFinish != null)
        {
            this._onStateAnimationFnishState = ((finishingStateName == null) ? state.ToString() : finishingStateName);
        }

        int type = (int)state;
        // Checked after the Kisten mapping, so with HasKisten a Walking request is WalkingKisten
        // here and takes the else branch: no footsteps, and tool masks are reset.
        if (state == StaffMeshState.Walking)
        {
            if (this._staff.HasHeadCamera)
            {
                this._footstepCoroutine = this.StartCoroutine(this.FootstepCoroutine());
            }
            if (this._staff.CurrentTool)
            {
                this.SetToolMask(this._staff.CurrentTool.Handling, this._staff.CurrentTool.AnimationMaskFactor);
            }
        }
        else
        {
            if (state == StaffMeshState.Spraying)
            {
                // Rebinding also re-registers the state machine listener.
                RebindAniamtor();
            }
            this.ResetToolMasks();
        }
        base.transform.localPosition = Vector3.zero;
        // The Animator receives the enum's numeric value, so its transition conditions depend on
        // StaffMeshState's order.
        this._animator.SetInteger("State", type);

        // While the skinned mesh is off, a real state change schedules a rebake for after the
        // Animator has switched.
        if (_skinedMeshRenderer.enabled == false && state != this._currentState)
        {
            _currentState = state;
            StartCoroutine(SetMeshRendererCoroutine());
        }

        _currentState = state;

        // Any state change releases a frozen tool.
        UnfreezeTool();
    }

    /// <summary>
    /// Null or empty names play nothing; otherwise the clip plays on the given source or this
    /// object's own. No yield precedes the call, so it runs entirely when started.
    /// </summary>
    private IEnumerator PlaySoundCoroutine(string streamingAssetsSound, AudioSource audioSource = null)
    {
        if (streamingAssetsSound == null || streamingAssetsSound == string.Empty)
        {
            yield break;
        }
        if (audioSource == null)
        {
            audioSource = this._audioSource;
        }
        UnitySingleton<AudioManager>.Instance.GetClipStreaminAssets(streamingAssetsSound, audioSource, true, false, null, true, 1f);
    }

    /// <summary>
    /// When an Idle state is entered while layer 0's current state is not Idle or not a known
    /// StaffMeshState, the State parameter is written back to 0.
    /// </summary>
    public void OnStateEnter(int stateHash)
    {
        StaffMeshState? animatorState = this.GetAnimatorState(stateHash);
        AnimatorStateInfo currentAnimatorStateInfo = this._animator.GetCurrentAnimatorStateInfo(0);
        StaffMeshState? animatorState2 = this.GetAnimatorState(currentAnimatorStateInfo.fullPathHash);
        if (animatorState != null && animatorState == StaffMeshState.Idle && (animatorState2 != StaffMeshState.Idle || animatorState2 == null))
        {
            this._animator.SetInteger("State", 0);
        }
    }

    /// <summary>
    /// Known states match by enum name. Any other hash is compared with "Base Layer." plus the
    /// stored name, so callers can wait on animator states outside StaffMeshState. The callback
    /// stays stored after firing, so it runs on each matching exit until SetState replaces it.
    /// </summary>
    public void OnStateExit(int stateHash)
    {
        StaffMeshState? animatorState = this.GetAnimatorState(stateHash);
        if (animatorState != null)
        {
            string name = animatorState.ToString();
            if (this._onStateAimationFinish != null && name == this._onStateAnimationFnishState)
            {
                this._onStateAimationFinish(name);
            }
        }
        else if (this._onStateAimationFinish != null && Animator.StringToHash("Base Layer." + this._onStateAnimationFnishState) == stateHash)
        {
            this._onStateAimationFinish(this._onStateAnimationFnishState);
        }
    }

    /// <summary>
    /// Layers 1 and 2 are the right- and left-hand tool layers that SetToolMask weights.
    /// </summary>
    public void ResetToolMasks(bool rebindAniamtor = false)
    {
        this._animator.SetLayerWeight(1, 0f);
        this._animator.SetLayerWeight(2, 0f);
        if (rebindAniamtor)
            RebindAniamtor();
    }

    /// <summary>
    /// The StateMachine behaviour is fetched again after Rebind and given this listener, so enter
    /// and exit callbacks keep arriving.
    /// </summary>
    public void RebindAniamtor()
    {
        this._animator.Rebind();
        this._stateMachine = this._animator.GetBehaviour<StateMachine>();
        this._stateMachine.SetListener(this);
    }

    /// <summary>
    /// BothHanded and None set no layer weight.
    /// </summary>
    public void SetToolMask(Assets.Scripts.Tool.HandlingType toolHandlingType, float weight)
    {
        switch (toolHandlingType)
        {
            case Assets.Scripts.Tool.HandlingType.RightHanded:
                _animator.SetLayerWeight(1, weight);
                break;
            case Assets.Scripts.Tool.HandlingType.LeftHanded:
                _animator.SetLayerWeight(2, weight);
                break;
        }
    }

    /// <summary>
    /// Colors[i] goes to _Color{i+1} on the first material, so four colors fill _Color1 to _Color4,
    /// and RefreshHead uses _Color5 for skin. The edited array is assigned back and shared with the
    /// baked renderer.
    /// </summary>
    private void RefreshColors()
    {
        if (this.Colors == null)
            return;

        var materials = _skinedMeshRenderer.materials;
        for (int i = 0; i < this.Colors.Length; i++)
        {
            materials[0].SetColor("_Color" + (i + 1), this.Colors[i]);
        }

        _skinedMeshRenderer.materials = materials;
        _meshRenderer.sharedMaterials = _skinedMeshRenderer.sharedMaterials;
    }

    public void SetColors(Color[] colors)
    {
        this.Colors = colors;
        this.RefreshColors();
    }

    public void SetHead(StaffHead head)
    {
        this.Head = head;
        RefreshHead();
    }

    /// <summary>
    /// Swaps the given head for the asset with the same name in the female or male list, and keeps
    /// the given one when none matches.
    /// </summary>
    public void SetHead(StaffHead head, bool female)
    {
        StaffHead setHead = head;
        if (female)
        {
            foreach (var sh in GameManager.StaffHeadsFemale)
            {
                if (sh.name == head.name)
                {
                    setHead = sh;
                    break;
                }
            }
        }
        else
        {
            foreach (var sh in GameManager.StaffHeadsMale)
            {
                if (sh.name == head.name)
                {
                    setHead = sh;
                    break;
                }
            }
        }

        this.Head = setHead;
        RefreshHead();
    }

    /// <summary>
    /// The head material takes the last material slot; nothing happens until Head is set.
    /// </summary>
    private void RefreshHead()
    {
        if (Head != null)
        {
            if (_skinedMeshRenderer != null)
            {
                var materials = _skinedMeshRenderer.materials;
                materials[materials.Length - 1] = this.Head.Materia;
                materials[0].SetColor("_Color5", Head.SkinMultiplierColor);
                _skinedMeshRenderer.materials = materials;
                _meshRenderer.sharedMaterials = _skinedMeshRenderer.sharedMaterials;
            }
        }
    }

    /// <summary>
    /// CullUpdateTransforms stops transform writes while off-screen; AlwaysAnimate keeps them
    /// running.
    /// </summary>
    public void SetAnimatorCulling(bool culling)
    {
        if (culling)
        {
            this._animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
        }
        else
        {
            this._animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }
    }

    /// <summary>
    /// Builds the hash-to-state map once per instance on first use; unknown hashes give null.
    /// </summary>
    private StaffMeshState? GetAnimatorState(int stateHash)
    {
        if (_animatorStates == null)
        {
            this._animatorStates = StateMachine.GenerateStatesHashes<StaffMeshState>();
        }
        if (!this._animatorStates.ContainsKey(stateHash))
        {
            return null;
        }
        return new StaffMeshState?(this._animatorStates[stateHash]);
    }

    /// <summary>
    /// On the first enable this runs before Start, while _isVisible is still false. So SetState,
    /// which reads _staff, is replayed only on later re-enables.
    /// </summary>
    private void OnEnable()
    {
        if (_isVisible)
        {
            this.SetState(this._currentState, this._onStateAimationFinish);
        }
    }

    /// <summary>
    /// Steps every animator.speed × 3 seconds, e.g. every 3 s at speed 1, alternating left and
    /// right with clip variant 1 or 2.
    /// </summary>
    private IEnumerator FootstepCoroutine()
    {
        bool leftFoot = true;

        this._audioSource.Stop();

        while (true)
        {
            yield return new WaitForSeconds(this._animator.speed * 3f);
            int index = Random.Range(1, 3);

            string file = string.Format("footstep_ver01_{0}_0{1}", leftFoot ? "left" : "right", index);
            this.StartCoroutine(this.PlaySoundCoroutine(file, this._audioSource));

            leftFoot = !leftFoot;
        }
    }

    /// <summary>
    /// Works only within 25 units of the camera. Earlier particles are cleared, and the cached
    /// prefab for the current state, if any, is spawned at the socket.
    /// </summary>
    public void StartParticle()
    {
        if (GameManager.CameraController.DistanceToPoint(transform.position, false) < 25f)
        {
            this.ParticlesSocket.transform.RemoveAllChilds(false);
            GameObject particlePrefab = this.GetParticle(CurrentState);
            if (particlePrefab != null)
            {
                GameObject particle = GameObject.Instantiate(particlePrefab, Vector3.zero, Quaternion.identity, this.ParticlesSocket.transform);
                particle.transform.localPosition = Vector3.zero;
            }
        }
    }

    public void StopParticle()
    {
        this.ParticlesSocket.transform.RemoveAllChilds(false);
    }

    /// <summary>
    /// Fires a trigger named after the current state on the tool's animator, if the tool has one.
    /// </summary>
    public void StartAnimator()
    {
        if (this._staff.CurrentTool != null)
        {
            var animator = this._staff.CurrentTool.GetComponentInChildren<Animator>();
            if (animator != null)
            {
                animator.SetTrigger(CurrentState.ToString());
            }
        }
    }

    /// <summary>
    /// Shared by all staff. Prefabs load from Particles/Staff/&lt;state name&gt; on first request,
    /// and a missing prefab is cached as null so the load is not repeated.
    /// </summary>
    private static Dictionary<StaffMeshState, GameObject> _particlePrefabs;
    private GameObject GetParticle(StaffMeshState state)
    {
        if (_particlePrefabs == null)
            _particlePrefabs = new Dictionary<StaffMeshState, GameObject>();
        if (!_particlePrefabs.ContainsKey(state))
            _particlePrefabs.Add(state, Resources.Load("Particles/Staff/" + state.ToString()) as GameObject);
        return _particlePrefabs[state];
    }

    /// <summary>
    /// Beyond 25 units the audio source is disabled instead; nearby, one clip from the state's list
    /// is chosen at random.
    /// </summary>
    public void StartSound()
    {
        if (GameManager.CameraController.DistanceToPoint(transform.position, false) < 25f)
        {
            _audioSource.enabled = true;
            _audioSource.Stop();

            var sounds = GetSound(CurrentState);
            if (sounds != null && sounds.Length > 0)
                StartCoroutine(PlaySoundCoroutine(sounds[UnityEngine.Random.Range(0, sounds.Length)]));
        }
        else
        {
            _audioSource.enabled = false;
        }
    }

    public void StopSound()
    {
        if (_audioSource.enabled)
            _audioSource.Stop();
    }

    /// <summary>
    /// Hoeing and Raking share one clip; states not listed return null and play nothing.
    /// </summary>
    private string[] GetSound(StaffMeshState state)
    {
        switch (state)
        {
            case StaffMeshState.Digging:
                return new[] { "Digging_01", "Digging_02", "Digging_03" };
            case StaffMeshState.Hoeing:
            case StaffMeshState.Raking:
                return new[] { "Raking_01" };
            case StaffMeshState.Scything:
                return new[] { "Scything_01", "Scything_02", "Scything_03" };
            case StaffMeshState.Sowing:
                return new[] { "Sowing_01", "Sowing_02" };
            case StaffMeshState.Spraying:
                return new[] { "Spraying_01", "Spraying_02" };
            case StaffMeshState.Watering:
                return new[] { "WateringCan_watering1", "WateringCan_watering2" };
        }

        return null;
    }

    Renderer _renderer;

    private Staff _staff;

    private StaffMeshState _currentState;

    private SkinnedMeshRenderer _skinedMeshRenderer;

    private MeshRenderer _meshRenderer;
    private MeshFilter _meshFilter;

    public Animator _animator;

    private StateMachine _stateMachine;

    private int _layerIndex;

    private Action<string> _onStateAimationFinish;

    private string _subStateName;

    private string _onStateAnimationFnishState;

    private Dictionary<int, StaffMeshState> _animatorStates;

    private bool _isVisible;

    private AudioSource _audioSource;

    private GameObject _gameObjectToFreeze;

    private Vector3 _gameObjectFreezePosition;

    private Quaternion _gameObjectFreezeRotation;

    [NonSerialized]
    public float HandsWidth = 0.5f;

    private Coroutine _footstepCoroutine;
}
