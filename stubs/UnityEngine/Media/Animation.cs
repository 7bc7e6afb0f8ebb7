// Stand-in for Unity's animation: Animator keeps its parameters and a current state, Animation its clips,
// AnimationCurve evaluates its keys (Hermite, as Unity). No controller asset is here: a trigger or Play enters the
// state of that name; an int parameter enters the state named at that index of the `States` list (stand-in data,
// e.g. the staff's states by their "State" value; set again to its value, it plays that state again). Each state
// plays through at once: its behaviours get OnStateEnter then OnStateExit, and the state stays current with
// normalizedTime 1. The default state (`States[0]`, if the data lists states) is entered so at the animator's first
// animation step, unless the code entered a state before. Play takes a state's short name too (the first state of
// `States` with that last part).
// Root motion: while a state listed in `RootMotion` (stand-in data: its clip's forward speed in m/s, and the float
// parameter that multiplies the state's speed, if any) is current, the player loop moves the object forward.
// Animation events (stand-in data `Events`: a state and the function that its clip's event calls): once the animator is
// enabled, the animation step after sends its current state's events to the scripts of its object, as Unity's
// AnimationEvent.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2
    }

    public enum AnimatorUpdateMode
    {
        Normal = 0,
        AnimatePhysics = 1,
        UnscaledTime = 2
    }

    public struct AnimatorStateInfo
    {
        internal int shortHash;

        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }

        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return hash == fullPathHash || hash == shortHash;
        }
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
        }

        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
        }

        public virtual void OnStateMachineEnter(Animator animator, int stateMachinePathHash)
        {
        }
    }

    public class AnimatorControllerParameter
    {
        public string name;
    }

    public class Animator : Behaviour
    {
        public string[] States = new string[0];
        public float speed = 1f;
        public AnimatorCullingMode cullingMode;
        public AnimatorUpdateMode updateMode;
        public RootMotionState[] RootMotion = new RootMotionState[0];
        public StateEvent[] Events = new StateEvent[0];

        [Serializable]
        public struct RootMotionState
        {
            public string State;
            public float Speed;
            public string Multiplier;
        }

        [Serializable]
        public struct StateEvent
        {
            public string State;
            public string Function;
        }

        private static readonly List<Animator> moving = new List<Animator>();
        private static readonly List<Animator> starting = new List<Animator>();
        private static readonly List<Animator> enabling = new List<Animator>();

        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        private readonly List<StateMachineBehaviour> behaviours = new List<StateMachineBehaviour>();
        private AnimatorStateInfo state;
        private bool hasState;
        private int depth;
        private bool entered;

        // Unity's hash of a name: its CRC-32.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return (int)~crc;
        }

        private static AnimatorStateInfo Info(string stateName)
        {
            var path = stateName.StartsWith("Base Layer.") ? stateName : "Base Layer." + stateName;
            var shortName = path.Substring(path.LastIndexOf('.') + 1);
            return new AnimatorStateInfo { fullPathHash = StringToHash(path), shortHash = StringToHash(shortName), normalizedTime = 1f };
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (!hasState)
            {
                state = Info(States.Length > 0 ? States[0] : "Entry");
                hasState = true;
            }
            return state;
        }

        private void Enter(string stateName)
        {
            GetCurrentAnimatorStateInfo(0);
            var next = Info(stateName);
            if (next.fullPathHash == state.fullPathHash)
            {
                return;
            }
            state = next;
            if (RootMotion.Length > 0 && !moving.Contains(this))
            {
                moving.Add(this);
            }
            Played(next);
        }

        private void Played(AnimatorStateInfo next)
        {
            entered = true;
            if (depth > 8)
            {
                return;
            }
            depth++;
            try
            {
                foreach (var b in behaviours.ToArray())
                {
                    b.OnStateEnter(this, next, 0);
                }
                foreach (var b in behaviours.ToArray())
                {
                    b.OnStateExit(this, next, 0);
                }
            }
            finally
            {
                depth--;
            }
        }

        // Enabled: its state's events go out at the animation step once it plays (enabled, its object active).
        internal void Enabled()
        {
            if (Events.Length > 0 && !enabling.Contains(this))
            {
                enabling.Add(this);
            }
        }

        // The animation step of the frame: a new animator enters its default state; an animator enabled sends its state's
        // events; each animator in a root-motion state moves its object forward.
        internal static void ApplyRootMotion(float deltaTime)
        {
            for (int i = starting.Count - 1; i >= 0; i--)
            {
                Animator a = starting[i];
                if (a.destroyed || a.entered || a.isActiveAndEnabled && a.gameObject.Live)
                {
                    starting.RemoveAt(i);
                    if (!a.destroyed && !a.entered)
                    {
                        a.Played(a.GetCurrentAnimatorStateInfo(0));
                    }
                }
            }
            for (int i = enabling.Count - 1; i >= 0; i--)
            {
                Animator a = enabling[i];
                if (a.isActiveAndEnabled && a.gameObject.Live)
                {
                    enabling.RemoveAt(i);
                    foreach (StateEvent e in a.Events)
                    {
                        if (Info(e.State).fullPathHash == a.GetCurrentAnimatorStateInfo(0).fullPathHash)
                        {
                            Array.ForEach(a.GetComponents<MonoBehaviour>(), mb => PlayerLoop.SendMessage(mb, e.Function));
                        }
                    }
                }
                else if (a.destroyed || !a.enabled)
                {
                    enabling.RemoveAt(i);
                }
            }
            for (int i = moving.Count - 1; i >= 0; i--)
            {
                Animator a = moving[i];
                int k = a.destroyed ? -1 : Array.FindIndex(a.RootMotion, m => Info(m.State).fullPathHash == a.state.fullPathHash);
                if (k < 0)
                {
                    moving.RemoveAt(i);
                }
                else if (a.isActiveAndEnabled && a.gameObject.Live)
                {
                    RootMotionState m = a.RootMotion[k];
                    float factor = m.Multiplier != null && a.values.TryGetValue(m.Multiplier, out var v) && v is float f ? f : 1f;
                    a.transform.position += a.transform.forward * (m.Speed * a.speed * factor * deltaTime);
                }
            }
        }

        public void Play(string stateName)
        {
            Enter(Array.Find(States, s => s.EndsWith("." + stateName)) ?? stateName);
        }

        public void SetTrigger(string name)
        {
            Enter(name);
        }

        public void SetInteger(string name, int value)
        {
            if (values.TryGetValue(name, out var old) && old is int i && i == value)
            {
                // Set again (not from the state's own enter/exit) while its state is current: it plays again, as a one-shot
                // state that went back to the default state in Unity (whose enter resets the parameter, e.g.
                // StaffMesh.OnStateEnter) plays at the next set.
                if (depth == 0 && value >= 0 && value < States.Length && Info(States[value]).fullPathHash == GetCurrentAnimatorStateInfo(0).fullPathHash)
                {
                    Played(state);
                }
                return;
            }
            values[name] = value;
            Enter(value >= 0 && value < States.Length ? States[value] : name + "." + value);
        }

        public int GetInteger(string name)
        {
            return values.TryGetValue(name, out var v) && v is int i ? i : 0;
        }

        public void SetBool(string name, bool value) { values[name] = value; }
        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetLayerWeight(int layerIndex, float weight) { layerWeights[layerIndex] = weight; }

        // The controller's parameters: those set so far, and a trigger for each state (a trigger enters its state).
        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var names = new List<string>(values.Keys);
                foreach (var s in States)
                {
                    if (!names.Contains(s))
                    {
                        names.Add(s);
                    }
                }
                return names.ConvertAll(n => new AnimatorControllerParameter { name = n }).ToArray();
            }
        }

        public int GetLayerIndex(string layerName)
        {
            return layerName != null && layerName.StartsWith("Base Layer") ? 0 : -1;
        }

        // The controller has one behaviour of each type that the code asks for.
        public T GetBehaviour<T>() where T : StateMachineBehaviour
        {
            foreach (var b in behaviours)
            {
                if (b is T t)
                {
                    return t;
                }
            }
            var created = ScriptableObject.CreateInstance<T>();
            behaviours.Add(created);
            if (!entered && States.Length > 0 && !starting.Contains(this))
            {
                starting.Add(this);
            }
            return created;
        }

        // Back to the default state and parameters, with new behaviours.
        public void Rebind()
        {
            values.Clear();
            layerWeights.Clear();
            behaviours.Clear();
            hasState = false;
        }
    }

    public class AnimationClip : Object
    {
        [SerializeField] private float m_Length;

        public float length { get { return m_Length; } }
    }

    public class Animation : Behaviour
    {
        [SerializeField] private AnimationClip[] m_Animations = new AnimationClip[0];

        public AnimationClip GetClip(string name)
        {
            return Array.Find(m_Animations, c => c != null && c.name == name);
        }

        public bool Play(string animation)
        {
            return GetClip(animation) != null;
        }
    }

    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value, float inTangent = 0f, float outTangent = 0f)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    public class AnimationCurve
    {
        private readonly List<Keyframe> keys = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            foreach (var k in keys)
            {
                AddKey(k);
            }
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        }

        public int AddKey(Keyframe key)
        {
            int index = keys.FindIndex(k => k.time >= key.time);
            if (index >= 0 && keys[index].time == key.time)
            {
                return -1;
            }
            if (index < 0)
            {
                index = keys.Count;
            }
            keys.Insert(index, key);
            return index;
        }

        // Cubic Hermite between the surrounding keys; clamped before the first and after the last.
        public float Evaluate(float time)
        {
            if (keys.Count == 0)
            {
                return 0f;
            }
            if (time <= keys[0].time)
            {
                return keys[0].value;
            }
            if (time >= keys[keys.Count - 1].time)
            {
                return keys[keys.Count - 1].value;
            }
            int i = keys.FindIndex(k => k.time > time) - 1;
            var a = keys[i];
            var b = keys[i + 1];
            float dt = b.time - a.time, t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent
                + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }
    }
}
