// Stand-in for Unity's audio and video: sources and players keep their values; nothing is heard or seen.
// A sound plays for its clip's length (at least to the next frame); a video that does not loop ends at once.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public class AudioClip : Object
    {
        [SerializeField] private float m_Length;

        public float length { get { return m_Length; } }
    }

    public class AudioBehaviour : Behaviour
    {
    }

    public class AudioListener : AudioBehaviour
    {
        public static bool pause { get; set; }
    }

    public class AudioSource : AudioBehaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float dopplerLevel = 1f;
        public bool ignoreListenerPause;
        public AudioRolloffMode rolloffMode;
        private bool playing;
        private float startTime;

        public bool isPlaying
        {
            get
            {
                float elapsed = Time.unscaledTime - startTime;
                return playing && (elapsed <= 0f || (clip != null && (loop || elapsed < clip.length)));
            }
        }

        public void Play()
        {
            playing = true;
            startTime = Time.unscaledTime;
        }

        public void Stop()
        {
            playing = false;
        }

        /// <summary>
        /// The clip is neither played nor tracked, so isPlaying stays as it was; Unity plays the
        /// clip once, alongside the source's own sound.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
        }
    }
}

namespace UnityEngine.Video
{
    public enum VideoAudioOutputMode
    {
        None = 0,
        AudioSource = 1,
        Direct = 2
    }

    public enum VideoRenderMode
    {
        CameraFarPlane = 0,
        CameraNearPlane = 1,
        RenderTexture = 2,
        MaterialOverride = 3
    }

    public class VideoClip : Object
    {
        [SerializeField] private ulong m_FrameCount;

        public ulong frameCount { get { return m_FrameCount; } }
    }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler loopPointReached;
#pragma warning disable CS0067 // nothing is decoded here, so no error is ever raised
        public event ErrorEventHandler errorReceived;
#pragma warning restore CS0067

        public VideoClip clip;
        public bool isLooping;
        public long frame;
        public VideoAudioOutputMode audioOutputMode;
        public VideoRenderMode renderMode;
        public Camera targetCamera;

        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }

        /// <summary>
        /// The video is ready at once here; Unity prepares it in the background and reports that
        /// through prepareCompleted.
        /// </summary>
        public void Prepare()
        {
            isPrepared = true;
        }

        // A looping video plays until stopped; any other ends at once and reports its end.
        public void Play()
        {
            isPrepared = true;
            if (isLooping)
            {
                isPlaying = true;
                return;
            }
            isPlaying = false;
            frame = clip != null ? (long)clip.frameCount : 0;
            loopPointReached?.Invoke(this);
        }

        public void Stop()
        {
            isPlaying = false;
            frame = 0;
        }

        /// <summary>
        /// The call is ignored here; Unity turns the given audio track on or off.
        /// </summary>
        public void EnableAudioTrack(ushort trackIndex, bool enabled)
        {
        }

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source)
        {
        }
    }
}
