/*
 * Plays sound effects and music through two AudioSources it adds to its own GameObject, and keeps
 * other registered AudioSources and a Tenkoku module at volumes derived from the master, SFX and
 * mute settings. Each volume setter calls Refresh, which pushes the combined values out to every
 * source. Effect clips are loaded by name from the SFX resources folder on first use and cached. A
 * list of names still loading makes concurrent requests wait for one load instead of starting
 * another. Music runs in a coroutine that plays the track named MainMenu first, then random tracks
 * that never repeat the previous one.
 */
using Tenkoku.Core;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class AudioManager : UnitySingleton<AudioManager>
{
    /// <summary>
    /// Clip cache keyed by name under the SFX resources folder; an entry can hold null when a load
    /// found no AudioClip.
    /// </summary>
    Dictionary<string, AudioClip> _clips;
    AudioClip[] _tracks;
    AudioSource _sfxSource;
    AudioSource _musicSource;

    float _masterVolume;
    float _musicVolume;
    float _sFXVolume;

    /// <summary>
    /// Index into _tracks of the current track; -1 means none yet, so the first random pick may
    /// land on any index.
    /// </summary>
    int _currentTrack = -1;
    /// <summary>
    /// Extra AudioSources kept in step with the SFX volume, each with its own multiplier that
    /// Refresh applies.
    /// </summary>
    Dictionary<AudioSource, float> _sources = new Dictionary<AudioSource, float>();

    TenkokuModule _tenkoku;


    void Awake()
    {
        // Both sources must exist before the volume properties below are set, because each setter
        // calls Refresh, which writes to them.
        _clips = new Dictionary<string, AudioClip>();
        _sfxSource = gameObject.AddComponent<AudioSource>();
        _musicSource = gameObject.AddComponent<AudioSource>();

        _sfxSource.ignoreListenerPause = true;
        _musicSource.ignoreListenerPause = true;

        // Music does not loop; PlayNextTrack sees isPlaying go false and starts the next track.
        _musicSource.loop = false;

        MasterVolume = 1;
        MusicVolume = 0.5f;
        SFXVolume = 1;

        if (PlayerPrefs.HasKey("MusicVolme"))
        {
            MusicVolume = PlayerPrefs.GetFloat("MusicVolme");
        }

        if (PlayerPrefs.HasKey("MasterVolme"))
        {
            MasterVolume = PlayerPrefs.GetFloat("MasterVolme");
        }

        if (PlayerPrefs.HasKey("SFXVolme"))
        {
            SFXVolume = PlayerPrefs.GetFloat("SFXVolme");
        }

        // Every AudioClip under a Resources folder named Music becomes a candidate track.
        _tracks = Resources.LoadAll<AudioClip>("Music");
    }

    public void StartFirstTrack()
    {

        StopCoroutine("PlayNextTrack");
        StartCoroutine(PlayNextTrack());
    }

    bool isMutedSFX = false;


    /// <summary>
    /// Recomputes every derived volume. Example: master 0.8, SFX 1 and music 0.5 give an SFX source
    /// volume of 0.8 and a music volume of 0.5 * 0.8 * 0.6 = 0.24. A registered source with
    /// multiplier 0.5 gets 0.4, and Tenkoku gets 0.48.
    /// </summary>
    private void Refresh()
    {
        _sfxSource.volume = _sFXVolume * _masterVolume;

        // Registered sources and Tenkoku are derived from this value, so muting silences them too.
        if (isMutedSFX)
        {
            _sfxSource.volume = 0;
        }

        _musicSource.volume = _musicVolume * _masterVolume * 0.6f;

        foreach (var source in _sources)
        {
            // Destroyed AudioSources compare equal to null in Unity and are skipped, but their
            // entries stay in the dictionary.
            if (source.Key != null)
            {
                source.Key.volume = _sfxSource.volume * source.Value;
            }
        }

        if (_tenkoku != null)
        {
            _tenkoku.overallVolume = _sfxSource.volume * 0.6f;
        }
    }

    public float MasterVolume
    {
        get { return _masterVolume; }
        set
        {
            _masterVolume = value;
            Refresh();
        }
    }

    public float MusicVolume
    {
        get { return _musicVolume; }
        set
        {
            _musicVolume = value;
            Refresh();
        }
    }

    public float SFXVolume
    {
        get { return _sFXVolume; }
        set
        {
            _sFXVolume = value;
            Refresh();
        }
    }

    public bool IsMutedSFX
    {
        get { return isMutedSFX; }
        set
        {
            isMutedSFX = value;
            Refresh();
        }
    }

    /// <summary>
    /// A cached clip plays once with the extra volume factor. An uncached name only starts a load,
    /// and LoadAsset(string) plays it at scale 1 when done, so this call's volume is not applied. A
    /// name that is already loading plays nothing for this call.
    /// </summary>
    public void Play(string s, float volume = 1)
    {
        if (_clips.ContainsKey(s))
        {
            _sfxSource.PlayOneShot(_clips[s], SFXVolume * MasterVolume * volume);
        }
        else
        {
            StartCoroutine(LoadAsset(s));
        }
    }

    /// <summary>
    /// Names with an async load in progress, used to merge concurrent requests for the same clip.
    /// </summary>
    List<string> _currentlyLoading = new List<string>();

    /// <summary>
    /// Registers the source with its multiplier so Refresh keeps it updated, and sets its pitch. It
    /// then either assigns the cached clip and finishes through LoadingEnd at once, or hands both
    /// steps to the loading coroutine. A null loop leaves the source's loop flag unchanged.
    /// </summary>
    public void GetClipStreaminAssets(string s, AudioSource source, bool autoPlay = false, bool? loop = null, System.Action onEnd = null, bool pitch = false, float audioSourceMultiply = 1f)
    {

        if (source == null)
        {
            return;
        }


        RegisterAudioSource(source, audioSourceMultiply);

        if (pitch)
        {
            // Pitch is copied from Time.timeScale once, at this call; later time-scale changes do
            // not update it.
            source.pitch = Time.timeScale;
        }
        else
        {
            source.pitch = 1f;
        }

        if (!_clips.ContainsKey(s))
        {
            if (loop != null)
            {
                source.loop = (bool) loop;
            }

            StartCoroutine(LoadAsset(s, source, autoPlay, loop, onEnd));
        }
        else
        {
            source.clip = _clips[s];

            if (loop != null)
            {
                source.loop = (bool) loop;
            }

            LoadingEnd(source, autoPlay, loop, onEnd);
        }

    }

    /// <summary>
    /// Adds the source, or replaces its multiplier if it is already present. It then sets the
    /// source's volume right away instead of waiting for the next Refresh.
    /// </summary>
    public void RegisterAudioSource(AudioSource s, float multiplayer = 1)
    {
        if (s != null && !_sources.ContainsKey(s))
        {
            _sources.Add(s, multiplayer);
        }
        else
        {
            _sources[s] = multiplayer;
        }

        s.volume = _sfxSource.volume * multiplayer;
    }

    /// <summary>
    /// This first assignment uses the full SFX-source volume; the 0.6 factor from Refresh applies
    /// from the next volume change.
    /// </summary>
    public void RegisterTenkoku(TenkokuModule t)
    {
        _tenkoku = t;
        _tenkoku.overallVolume = _sfxSource.volume;
    }

    /// <summary>
    /// Synchronous loader that caches the result even when it is null, so a missing clip is not
    /// looked up again.
    /// </summary>
    public AudioClip GetClip(string s)
    {
        if (!_clips.ContainsKey(s))
        {
            var clip = Resources.Load<AudioClip>(string.Format("SFX/{0}", s));
            _clips.Add(s, clip);
            return clip;
        }
        else
        {
            return _clips[s];
        }

    }

    /// <summary>
    /// Polls isPlaying at the end of each frame, so stopping the music source from outside also
    /// moves on to the next track.
    /// </summary>
    IEnumerator PlayNextTrack()
    {
        _musicSource.Stop();
        // Linear search for the MainMenu track; menuIndex ends equal to _tracks.Length when there
        // is none.
        var menuIndex = 0;
        while (menuIndex < _tracks.Length)
        {
            if (_tracks[menuIndex].name == "MainMenu")
            {
                break;
            }

            menuIndex++;
        }

        if (menuIndex < _tracks.Length)
        {
            _musicSource.clip = _tracks[menuIndex];
            _musicSource.Play();

            while (_musicSource.isPlaying)
            {
                yield return new WaitForEndOfFrame();
            }
        }

        // With no tracks the coroutine ends here; otherwise it never ends on its own.
        if (_tracks.Length > 0)
        {
            while (true)
            {
                int nextTrack = 0;
                // With one track, nextTrack stays 0 and that track repeats. With more, it redraws
                // until the index differs from the last one. For example, with three tracks after
                // track 1, only 0 or 2 is accepted, since the int Random.Range excludes its upper
                // bound.
                if (_tracks.Length > 1)
                {
                    do
                    {
                        nextTrack = UnityEngine.Random.Range(0, _tracks.Length);
                    } while (nextTrack == _currentTrack);
                }

                _currentTrack = nextTrack;

                _musicSource.clip = _tracks[_currentTrack];
                _musicSource.Play();

                while (_musicSource.isPlaying)
                {
                    yield return new WaitForEndOfFrame();
                }
            }
        }

        yield return null;
    }


    /// <summary>
    /// With autoPlay, playback restarts and loop is reapplied, and onEnd then fires after the
    /// clip's length. Without autoPlay, onEnd fires immediately.
    /// </summary>
    void LoadingEnd(AudioSource source, bool autoPlay = false, bool? loop = null, System.Action onEnd = null)
    {
        if (autoPlay)
        {
            source.Stop();
            if (loop != null)
            {
                source.loop = (bool) loop;
            }

            source.Play();
        }

        if (onEnd != null)
        {
            if (autoPlay)
            {
                // WaitForSeconds counts scaled time and does not account for looping, so a looping
                // clip still triggers onEnd after one pass.
                StartCoroutine(OnEndCoroutine(onEnd, source.clip.length));
            }
            else
            {
                onEnd();
            }
        }
    }

    /// <summary>
    /// Returns SFX times master, or 0 when muted, not the 0.6-scaled value Refresh gives Tenkoku.
    /// </summary>
    public float GetTenkokuOverallVolume()
    {
        return _sfxSource.volume;
    }

    IEnumerator OnEndCoroutine(System.Action action, float time)
    {


        yield return new WaitForSeconds(time);
        action();
    }

    /// <summary>
    /// An empty name stops the source. A name already loading waits for that load and then uses its
    /// cached clip. Otherwise this coroutine does the async load itself.
    /// </summary>
    IEnumerator LoadAsset(string s, AudioSource source, bool autoPlay, bool? loop, System.Action onEnd, float volume = 1)
    {
        if (string.IsNullOrEmpty(s))
        {
            source.Stop();
            yield return 0;
        }
        else if (_currentlyLoading.Contains(s))
        {
            // The owning load writes the cache before removing the name, so _clips[s] exists once
            // this loop ends.
            while (_currentlyLoading.Contains(s))
            {
                yield return new WaitForEndOfFrame();
            }

            source.Stop();
            source.clip = _clips[s];
            LoadingEnd(source, autoPlay, loop, onEnd);

            yield return null;
        }
        else
        {
            // Marking the name before the first yield makes later requests for it wait instead of
            // loading twice.
            _currentlyLoading.Add(s);
            ResourceRequest resquest = Resources.LoadAsync("SFX/" + s);
            while (!resquest.isDone)
            {
                yield return null;
            }

            if (source != null)
            {
                source.Stop();
            }

            // A missing asset, or one that is not an AudioClip, gives null, which is cached and
            // assigned as is.
            var clip = resquest.asset as AudioClip;


            _clips[s] = clip;

            if (source != null)
            {
                source.clip = clip;
                LoadingEnd(source, autoPlay, loop, onEnd);
            }

            _currentlyLoading.Remove(s);
            yield return 0;
        }
    }

    /// <summary>
    /// Used by Play for uncached names. A null name or one already loading ends without playing;
    /// otherwise the clip is loaded, cached and played once.
    /// </summary>
    IEnumerator LoadAsset(string s)
    {
        if (s == null)
        {
            yield return 0;
        }
        else if (_currentlyLoading.Contains(s))
        {
            yield return null;
        }
        else
        {
            _currentlyLoading.Add(s);
            ResourceRequest resquest = Resources.LoadAsync("SFX/" + s);
            while (!resquest.isDone)
            {
                yield return null;
            }

            _currentlyLoading.Remove(s);
            _clips[s] = resquest.asset as AudioClip;
            _sfxSource.PlayOneShot(_clips[s], 1f);

            yield return 0;
        }
    }
}
