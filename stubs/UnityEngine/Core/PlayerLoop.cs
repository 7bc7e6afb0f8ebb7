// Stand-in for Unity's player loop, which the host drives: PlayerLoop.Frame(step) runs one frame.
// Order: time advances; async operations complete; Start for new scripts; FixedUpdate + physics (fixed steps);
// Update; coroutines; animators' root motion; LateUpdate; end-of-frame coroutines; pending Destroy; input reset.
// Messages are found by reflection (private ones too, in base classes) and cached per type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        static readonly object sync = new object();
        // In creation order; destroyed ones are dropped lazily.
        static readonly List<GameObject> sceneObjects = new List<GameObject>();
        static int droppedObjects;
        static long registered;
        // Scene components by their own type, so that a search by type does not walk the whole scene;
        // destroyed ones are dropped when a search meets them.
        static readonly Dictionary<Type, List<Component>> componentsByType = new Dictionary<Type, List<Component>>();
        static readonly Dictionary<Type, Type[]> typesAssignableTo = new Dictionary<Type, Type[]>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> startQueue = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float time)> destroyQueue = new List<(Object, float)>();
        static readonly List<AsyncOperation> operations = new List<AsyncOperation>();
        static float fixedAccumulator;
        // While a scene builder runs, Awake/OnEnable wait until the scene is complete (as in Unity).
        static List<MonoBehaviour> deferred;

        public static void Frame(float deltaSeconds)
        {
            Time.Advance(deltaSeconds);
            CompleteOperations();
            RunStarts();

            fixedAccumulator += Time.deltaTime;
            int steps = 0;
            // This loop stops after 50 fixed steps in one frame and throws away any time still
            // owed. Unity limits catch-up in a different way: it clamps the frame's delta time to
            // Time.maximumDeltaTime, and this stub does not model that setting.
            while (fixedAccumulator >= Time.fixedDeltaTime && steps++ < 50)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.BeginFixedStep();
                SendToAll("FixedUpdate");
                Rigidbody.Simulate(Time.fixedDeltaTime);
                ResumeCoroutines(Phase.Fixed);
                Time.EndFixedStep();
            }
            if (steps > 50)
            {
                fixedAccumulator = 0f;
            }

            RunStarts();
            SendToAll("Update");
            ResumeCoroutines(Phase.Update);
            Animator.ApplyRootMotion(Time.deltaTime);
            SendToAll("LateUpdate");
            ResumeCoroutines(Phase.EndOfFrame);
            DestroyPending();
            Input.EndFrame();
        }

        // Destroys every object and forgets all state (for tests that need a fresh engine).
        public static void Reset()
        {
            foreach (GameObject go in SceneObjects())
            {
                if (go.transform.parentValue == null)
                {
                    go.DestroyNow();
                }
            }
            lock (sync)
            {
                sceneObjects.Clear();
                droppedObjects = 0;
                componentsByType.Clear();
                typesAssignableTo.Clear();
                behaviours.Clear();
                startQueue.Clear();
                coroutines.Clear();
                destroyQueue.Clear();
                operations.Clear();
            }
            fixedAccumulator = 0f;
            Time.Reset();
        }

        // ---- Scene objects ----

        internal static void Register(GameObject go)
        {
            lock (sync)
            {
                sceneObjects.Add(go);
                if (go.sceneOrder == 0)
                {
                    go.sceneOrder = ++registered;
                    foreach (Component c in go.components)
                    {
                        Index(c);
                    }
                }
            }
        }

        // A component of a scene object, in the search index.
        internal static void Index(Component c)
        {
            lock (sync)
            {
                if (!componentsByType.TryGetValue(c.GetType(), out List<Component> list))
                {
                    componentsByType[c.GetType()] = list = new List<Component>();
                    typesAssignableTo.Clear();
                }
                list.Add(c);
            }
        }

        internal static void Unregister(GameObject go)
        {
            lock (sync)
            {
                droppedObjects++;
            }
        }

        internal static GameObject[] SceneObjects()
        {
            lock (sync)
            {
                if (droppedObjects > 64 && droppedObjects > sceneObjects.Count / 4)
                {
                    sceneObjects.RemoveAll(go => go.destroyed);
                    droppedObjects = 0;
                }
                return sceneObjects.FindAll(go => !go.destroyed).ToArray();
            }
        }

        // Scene objects (GameObjects or components) of a type; ScriptableObjects are not scene objects.
        internal static List<Object> FindInScene(Type type, bool includeInactive, bool firstOnly)
        {
            if (typeof(Component).IsAssignableFrom(type))
            {
                return FindComponents(type, includeInactive, firstOnly);
            }
            var found = new List<Object>();
            foreach (GameObject go in SceneObjects())
            {
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                if (type.IsInstanceOfType(go))
                {
                    found.Add(go);
                }
                foreach (Component c in go.components)
                {
                    if (type.IsInstanceOfType(c) && !c.destroyed)
                    {
                        found.Add(c);
                    }
                }
                if (firstOnly && found.Count > 0)
                {
                    break;
                }
            }
            return found;
        }

        // From the index, in scene order (the object's creation, then its component list), as the walk above gives.
        static List<Object> FindComponents(Type type, bool includeInactive, bool firstOnly)
        {
            List<Component> found = SceneComponents<Component>(type);
            if (!includeInactive)
            {
                found.RemoveAll(c => !c.m_GameObject.activeInHierarchy);
            }
            if (firstOnly && found.Count > 1)
            {
                Component first = found[0];
                foreach (Component c in found)
                {
                    if (SceneOrder(c, first) < 0)
                    {
                        first = c;
                    }
                }
                found = new List<Component> { first };
            }
            found.Sort(SceneOrder);
            return found.ConvertAll(c => (Object)c);
        }

        // The scene's live components of a type, active or not, in no order.
        internal static List<T> SceneComponents<T>(Type type) where T : Component
        {
            var found = new List<T>();
            lock (sync)
            {
                if (!typesAssignableTo.TryGetValue(type, out Type[] types))
                {
                    typesAssignableTo[type] = types = new List<Type>(componentsByType.Keys).FindAll(type.IsAssignableFrom).ToArray();
                }
                foreach (Type t in types)
                {
                    List<Component> list = componentsByType[t];
                    list.RemoveAll(c => c.destroyed || c.m_GameObject == null || c.m_GameObject.destroyed);
                    foreach (Component c in list)
                    {
                        found.Add((T)c);
                    }
                }
            }
            return found;
        }

        internal static int SceneOrder(Component a, Component b)
        {
            return a.m_GameObject.sceneOrder != b.m_GameObject.sceneOrder
                ? a.m_GameObject.sceneOrder.CompareTo(b.m_GameObject.sceneOrder)
                : a.m_GameObject.components.IndexOf(a).CompareTo(b.m_GameObject.components.IndexOf(b));
        }

        // ---- Activation ----

        // The GameObject became active in a scene: Awake/OnEnable for its subtree.
        internal static void Activate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    ActivateBehaviour(mb);
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.Live)
                {
                    Activate(child.gameObject);
                }
            }
        }

        internal static void ActivateBehaviour(MonoBehaviour mb)
        {
            if (deferred != null)
            {
                deferred.Add(mb);
                return;
            }
            if (mb.destroyed || !mb.gameObject.Live)
            {
                return;
            }
            if (!mb.awoken)
            {
                mb.awoken = true;
                lock (sync)
                {
                    behaviours.Add(mb);
                    startQueue.Add(mb);
                }
                SendMessage(mb, "Awake");
            }
            if (mb.enabled && !mb.enabledCalled && !mb.destroyed && mb.gameObject.Live)
            {
                mb.enabledCalled = true;
                SendMessage(mb, "OnEnable");
            }
        }

        // The GameObject stopped being active: OnDisable for its subtree, and its coroutines stop.
        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    mb.StopAllCoroutines();
                    if (mb.enabledCalled)
                    {
                        mb.enabledCalled = false;
                        SendMessage(mb, "OnDisable");
                    }
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    Deactivate(child.gameObject);
                }
            }
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.enabled)
            {
                ActivateBehaviour(mb);
            }
            else if (mb.enabledCalled)
            {
                mb.enabledCalled = false;
                SendMessage(mb, "OnDisable");
            }
        }

        internal static void BeginDeferredAwake()
        {
            deferred = new List<MonoBehaviour>();
        }

        internal static void EndDeferredAwake()
        {
            List<MonoBehaviour> list = deferred;
            deferred = null;
            foreach (MonoBehaviour mb in list)
            {
                ActivateBehaviour(mb);
            }
        }

        // ---- Messages ----

        internal static class Messages
        {
            static readonly System.Collections.Concurrent.ConcurrentDictionary<(Type, string), MethodInfo> cache = new System.Collections.Concurrent.ConcurrentDictionary<(Type, string), MethodInfo>();

            // A parameterless instance method of that name, in the type or its bases.
            internal static MethodInfo Find(Type type, string name)
            {
                return cache.GetOrAdd((type, name), key =>
                {
                    for (Type t = key.Item1; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
                    {
                        MethodInfo m = t.GetMethod(key.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (m != null)
                        {
                            return m;
                        }
                    }
                    return null;
                });
            }
        }

        // Sends a message; exceptions are logged and the loop goes on, as in Unity.
        internal static void SendMessage(Object target, string message)
        {
            MethodInfo m = Messages.Find(target.GetType(), message);
            if (m == null)
            {
                return;
            }
            try
            {
                object result = m.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour mb)
                {
                    StartCoroutine(mb, routine, null);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        static void RunStarts()
        {
            while (true)
            {
                MonoBehaviour[] ready;
                lock (sync)
                {
                    ready = startQueue.FindAll(mb => mb.enabledCalled || mb.destroyed).ToArray();
                    startQueue.RemoveAll(mb => mb.enabledCalled || mb.destroyed);
                }
                if (ready.Length == 0)
                {
                    return;
                }
                foreach (MonoBehaviour mb in ready)
                {
                    if (!mb.destroyed && !mb.enabledCalled)
                    {
                        // Deactivated by an earlier Start in this list: it starts once active again.
                        lock (sync)
                        {
                            startQueue.Add(mb);
                        }
                    }
                    else if (!mb.destroyed)
                    {
                        mb.started = true;
                        SendMessage(mb, "Start");
                    }
                }
            }
        }

        static void SendToAll(string message)
        {
            MonoBehaviour[] list;
            lock (sync)
            {
                behaviours.RemoveAll(mb => mb.destroyed);
                list = behaviours.ToArray();
            }
            foreach (MonoBehaviour mb in list)
            {
                if (mb.started && mb.enabledCalled && !mb.destroyed)
                {
                    SendMessage(mb, message);
                }
            }
        }

        // ---- Destroy ----

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            lock (sync)
            {
                destroyQueue.Add((obj, Time.time + delay));
            }
        }

        static void DestroyPending()
        {
            List<(Object obj, float time)> due;
            lock (sync)
            {
                due = destroyQueue.FindAll(d => d.time <= Time.time);
                destroyQueue.RemoveAll(d => d.time <= Time.time);
            }
            foreach (var d in due)
            {
                d.obj.DestroyNow();
            }
        }

        // ---- Coroutines ----

        enum Phase
        {
            Fixed,
            Update,
            EndOfFrame,
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null)
            {
                return null;
            }
            if (owner.gameObject == null || !owner.gameObject.Live)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine, methodName);
            lock (sync)
            {
                coroutines.Add(co);
            }
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> match)
        {
            lock (sync)
            {
                foreach (Coroutine co in coroutines)
                {
                    if (co.owner == owner && !co.done && match(co))
                    {
                        Stop(co);
                    }
                }
            }
        }

        static void Stop(Coroutine co)
        {
            co.done = true;
            if (co.wait is Coroutine child && child.nested)
            {
                Stop(child);
            }
        }

        // Runs the routine to its next yield and records what it waits for.
        static void Step(Coroutine co)
        {
            co.lastStepFrame = Time.frameCount;
            bool more;
            try
            {
                more = co.routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more || co.done)
            {
                co.done = true;
                co.wait = null;
                return;
            }
            object y = co.routine.Current;
            if (y is WaitForSeconds w)
            {
                co.resumeTime = Time.time + w.seconds;
            }
            else if (y is IEnumerator nested)
            {
                // A nested routine runs as a coroutine of the same owner; this one waits for it.
                var child = new Coroutine(co.owner, nested, null) { nested = true, parent = co };
                lock (sync)
                {
                    coroutines.Add(child);
                }
                y = child;
                co.wait = y;
                Step(child);
                return;
            }
            co.wait = y;
        }

        static bool Ready(Coroutine co, Phase phase)
        {
            object w = co.wait;
            bool nextFrame = co.lastStepFrame < Time.frameCount;
            switch (w)
            {
                case WaitForEndOfFrame _:
                    return phase == Phase.EndOfFrame;
                case WaitForFixedUpdate _:
                    return phase == Phase.Fixed;
                case Coroutine child:
                    return phase == Phase.Update && child.done;
                case WaitForSeconds _:
                    return phase == Phase.Update && nextFrame && Time.time >= co.resumeTime;
                case AsyncOperation op:
                    return phase == Phase.Update && op.isDone;
                default:
                    return phase == Phase.Update && nextFrame;
            }
        }

        static void ResumeCoroutines(Phase phase)
        {
            Coroutine[] list;
            lock (sync)
            {
                coroutines.RemoveAll(co => co.done);
                list = coroutines.ToArray();
            }
            foreach (Coroutine co in list)
            {
                if (!co.done && Ready(co, phase))
                {
                    Step(co);
                    // As in Unity, a routine waiting on a nested one goes on as soon as that one ends, before the
                    // routines after it in the frame.
                    for (var c = co; c.done && c.parent != null && !c.parent.done && c.parent.wait == c; c = c.parent)
                    {
                        Step(c.parent);
                    }
                }
            }
        }

        // ---- Async operations ----

        internal static void AddOperation(AsyncOperation op)
        {
            op.startFrame = Time.frameCount;
            lock (sync)
            {
                operations.Add(op);
            }
        }

        static void CompleteOperations()
        {
            AsyncOperation[] list;
            lock (sync)
            {
                list = operations.ToArray();
            }
            foreach (AsyncOperation op in list)
            {
                if (op.startFrame < Time.frameCount && op.allowSceneActivation)
                {
                    lock (sync)
                    {
                        operations.Remove(op);
                    }
                    try
                    {
                        op.Complete();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
                else
                {
                    op.progress = 0.9f;
                }
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal readonly string methodName;
        internal bool nested;
        internal Coroutine parent;
        internal bool done;
        internal object wait;
        internal float resumeTime;
        internal int lastStepFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            this.owner = owner;
            this.routine = routine;
            this.methodName = methodName;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    // Yielded as a nested routine: MoveNext is asked once a frame while it keeps waiting.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public void Reset()
        {
        }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float seconds;
        float until = -1f;

        public WaitForSecondsRealtime(float time)
        {
            seconds = time;
        }

        public override bool keepWaiting
        {
            get
            {
                if (until < 0f)
                {
                    until = Time.unscaledTime + seconds;
                }
                return Time.unscaledTime < until;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => predicate();
    }

    // Completes on a frame after the one that started it (and only once allowSceneActivation is true).
    public class AsyncOperation : YieldInstruction
    {
        internal int startFrame;
        internal Action completion;

        public bool isDone { get; private set; }

        public float progress { get; internal set; }

        public bool allowSceneActivation { get; set; } = true;

        internal void Finish()
        {
            if (!isDone)
            {
                Complete();
            }
        }

        internal void Complete()
        {
            if (isDone)
            {
                return;
            }
            try
            {
                completion?.Invoke();
            }
            finally
            {
                progress = 1f;
                isDone = true;
            }
        }
    }

    public static class Time
    {
        static bool inFixedStep;
        static float m_DeltaTime;
        static float m_TimeScale = 1f;

        /// <summary>
        /// Inside a fixed step this stub still returns the frame's time, because only fixedTime
        /// advances per step. In Unity, reading Time.time from FixedUpdate returns Time.fixedTime.
        /// </summary>
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// This is internal in the stub, so game code cannot read it. Unity exposes Time.frameCount
        /// as a public property.
        /// </summary>
        internal static int frameCount { get; private set; }

        public static float deltaTime => inFixedStep ? fixedDeltaTime : m_DeltaTime;

        public static float timeScale
        {
            get => m_TimeScale;
            set => m_TimeScale = Math.Max(0f, value);
        }

        internal static void Advance(float step)
        {
            frameCount++;
            unscaledDeltaTime = step;
            unscaledTime += step;
            // The host's step is scaled and used as given, with no upper bound. Unity clamps
            // Time.deltaTime to Time.maximumDeltaTime.
            m_DeltaTime = step * m_TimeScale;
            time += m_DeltaTime;
        }

        internal static void BeginFixedStep()
        {
            inFixedStep = true;
            fixedTime += fixedDeltaTime;
        }

        internal static void EndFixedStep()
        {
            inFixedStep = false;
        }

        internal static void Reset()
        {
            time = unscaledTime = unscaledDeltaTime = fixedTime = m_DeltaTime = 0f;
            m_TimeScale = 1f;
            frameCount = 0;
        }
    }
}
