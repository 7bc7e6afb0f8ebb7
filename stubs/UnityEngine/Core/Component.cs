// Stand-in for UnityEngine.Component, Behaviour, MonoBehaviour (coroutines) and ScriptableObject.
// The messages (Awake, Start, Update...) are sent by PlayerLoop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Components keep their GameObject in m_GameObject and forward name, tag and every
    /// GetComponent lookup to it; name falls back to the base name when there is no GameObject.
    /// Destroying a Transform only logs an error. Any other component is marked destroyed and
    /// removed from its GameObject's component list. A MonoBehaviour first gets OnDisable if it had
    /// been enabled, has its coroutines stopped, and gets OnDestroy only if it had been awoken.
    /// Changing enabled on a MonoBehaviour goes to PlayerLoop.EnabledChanged, and re-enabling an
    /// Animator queues its events.
    /// </summary>
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject
        {
            get => m_GameObject;
            internal set => m_GameObject = value;
        }

        public Transform transform => m_GameObject?.transform;

        public override string name
        {
            get => m_GameObject != null ? m_GameObject.name : base.name;
            set
            {
                if (m_GameObject != null)
                {
                    m_GameObject.name = value;
                }
            }
        }

        public string tag
        {
            get => m_GameObject.tag;
            set => m_GameObject.tag = value;
        }

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);

        // Destroy(component) or its GameObject being destroyed.
        internal override void DestroyNow()
        {
            if (this is Transform)
            {
                Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead.");
                return;
            }
            DestroyComponent();
        }

        internal virtual void DestroyComponent()
        {
            if (destroyed)
            {
                return;
            }
            m_GameObject?.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }
                m_Enabled = value;
                if (this is MonoBehaviour mb)
                {
                    PlayerLoop.EnabledChanged(mb);
                }
                else if (value && this is Animator animator)
                {
                    animator.Enabled();
                }
            }
        }

        internal void SetEnabledQuiet(bool value)
        {
            m_Enabled = value;
        }

        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        // Frame loop state.
        internal bool awoken;
        internal bool started;
        internal bool enabledCalled;

        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine, null);

        public Coroutine StartCoroutine(string methodName)
        {
            var routine = PlayerLoop.Messages.Find(GetType(), methodName)?.Invoke(this, null) as IEnumerator;
            if (routine == null)
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started on " + name);
                return null;
            }
            return PlayerLoop.StartCoroutine(this, routine, methodName);
        }

        public void StopCoroutine(Coroutine routine) => PlayerLoop.StopCoroutines(this, co => co == routine);

        public void StopCoroutine(IEnumerator routine) => PlayerLoop.StopCoroutines(this, co => co.routine == routine);

        public void StopCoroutine(string methodName) => PlayerLoop.StopCoroutines(this, co => co.methodName == methodName);

        public void StopAllCoroutines() => PlayerLoop.StopCoroutines(this, co => true);

        internal override void DestroyComponent()
        {
            if (destroyed)
            {
                return;
            }
            if (enabledCalled)
            {
                enabledCalled = false;
                PlayerLoop.SendMessage(this, "OnDisable");
            }
            StopAllCoroutines();
            bool wasAwoken = awoken;
            base.DestroyComponent();
            if (wasAwoken)
            {
                PlayerLoop.SendMessage(this, "OnDestroy");
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Cloner.FillNulls(so, 0);
            so.Awaken();
            return so;
        }

        // Awake and OnEnable, as Unity sends them when a ScriptableObject is created or loaded.
        internal void Awaken()
        {
            PlayerLoop.SendMessage(this, "Awake");
            PlayerLoop.SendMessage(this, "OnEnable");
        }
    }
}
