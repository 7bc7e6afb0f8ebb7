/*
 * Drops a fence piece from a random height onto the position it was placed at, easing it down over
 * time. Pieces whose index is a multiple of six also play a start sound once the game runs at
 * normal speed.
 */
using System.Collections;
using UnityEngine;

public class ConstructionFence : MonoBehaviour {
    private Vector3 _taregtPos; 
    private Vector3 _startPos;
    private Vector3 _velocity;
    private float value;
    public static float SpeedMultiplayer = 3.0f;
    ParticleSystem _ps;
    AudioSource audio; 
 
    public int index;
 
    bool played;

    void Awake()
    {
        if (GameManager.TrailerScene)
        {
            _ps = GetComponentInChildren<ParticleSystem>();
            // In the trailer scene the child particle effect starts half a second late.
            _ps.startDelay = 0.5f;
        }
    }
    IEnumerator AudioCoroutine()
    {

        // The AudioSource is created at runtime, and its setup is spread over following frames.
        audio = gameObject.AddComponent<AudioSource> ();
        yield return null; 
        audio.loop = false;
        audio.rolloffMode = AudioRolloffMode.Logarithmic;
        audio.dopplerLevel = 0;
        audio.maxDistance = 50;
        // This gives a minimum distance of 5 units.
        audio.minDistance = audio.maxDistance / 10;
        audio.spatialBlend = 1f;
        yield return null; 
        AudioManager.Instance.GetClipStreaminAssets("FenceStart", audio);
        // The sound is held back while the game is paused or slowed below normal speed.
        while (Time.timeScale < 1)
            yield return null; 
        audio.Play();
    }
    public void Start()
    {

        _taregtPos = transform.position;
        // Random.value is in [0, 1], so the start is 0.75 to 1.75 units above the target.
        _startPos = _taregtPos + (Vector3.up * (Random.value + 0.75f));
        transform.position = _startPos;
        if (index%6==0)
        StartCoroutine(AudioCoroutine());
    }

    private void Update()
    {
        if (GameManager.TrailerScene)
        { 
            // Progress goes from 0 to 1 in 2 seconds here, and in about 0.33 seconds otherwise.
            value += Time.deltaTime * 0.5f;
        }
        else
        {
            value += Time.deltaTime * 3;
        }


        value = Mathf.Clamp01(value);
        // The clamped progress is remapped by Mathfx.Coserp before it blends the start and target
        // positions.
        transform.position = Vector3.Lerp(_startPos, _taregtPos, Mathfx.Coserp(0f, 1f, value));

        if (value >= 10f)
        {
            if (audio != null)
            { 
                Destroy(audio);  
            }
            Destroy(this); 
        }
    }
}
