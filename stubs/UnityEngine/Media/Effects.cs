// Stand-in for Unity's particle systems and projectors: they keep the values the code sets; nothing is drawn.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        /// <summary>
        /// Only a constant is kept, while Unity's MinMaxCurve also has a mode, a min and max, and
        /// curves, which this stub cannot hold.
        /// </summary>
        public struct MinMaxCurve
        {
            public float constant;

            public MinMaxCurve(float constant)
            {
                this.constant = constant;
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        /// <summary>
        /// Only a single colour is kept, while Unity's MinMaxGradient can also hold gradients.
        /// </summary>
        public struct MinMaxGradient
        {
            public Color color;

            public MinMaxGradient(Color color)
            {
                this.color = color;
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }
        }

        // The modules write through to their particle system, as in Unity.
        public struct EmissionModule
        {
            internal ParticleSystem system;

            public bool enabled { get { return system.emissionEnabled; } set { system.emissionEnabled = value; } }
            public MinMaxCurve rate { get { return system.emissionRate; } set { system.emissionRate = value; } }
        }

        public struct MainModule
        {
            internal ParticleSystem system;

            public MinMaxGradient startColor { get { return system.startColor; } set { system.startColor = value; } }
        }

        public struct ShapeModule
        {
            internal ParticleSystem system;

            public float radius { get { return system.shapeRadius; } set { system.shapeRadius = value; } }
        }

        [SerializeField] private bool emissionEnabled = true;
        [SerializeField] private MinMaxCurve emissionRate = 10f;
        [SerializeField] private MinMaxGradient startColor = Color.white;
        [SerializeField] private float shapeRadius = 1f;
        [SerializeField] private bool playOnAwake = true;
        private bool playing;
        private bool started;

        public float startDelay;

        public EmissionModule emission { get { return new EmissionModule { system = this }; } }
        public MainModule main { get { return new MainModule { system = this }; } }
        public ShapeModule shape { get { return new ShapeModule { system = this }; } }
        public bool enableEmission { get { return emissionEnabled; } set { emissionEnabled = value; } }

        // A system set to play on awake plays until it is stopped.
        public bool isPlaying { get { return started ? playing : playOnAwake && gameObject.activeInHierarchy; } }

        public void Play()
        {
            started = true;
            playing = true;
        }

        public void Stop()
        {
            started = true;
            playing = false;
        }
    }

    public class Projector : Behaviour
    {
        public Material material;
        public float aspectRatio = 1f;
        public float orthographicSize = 10f;
    }
}
