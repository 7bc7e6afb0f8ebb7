// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent(T...) with runtime listeners and the
// persistent calls set in the inspector (target, method name, an optional argument: a value or an object), run before
// the runtime ones.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    [Serializable]
    public class PersistentCall
    {
        public Object m_Target;
        public string m_MethodName;
        public string m_Argument;
        public Object m_ObjectArgument;

        internal void Invoke(object[] args)
        {
            // A GameObject target stands for the component on it that has the method.
            IEnumerable<object> targets = m_Target is GameObject go ? go.GetComponents<Component>() : new object[] { m_Target };
            foreach (object target in targets.Where(t => t != null))
            {
                MethodInfo method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name == m_MethodName).OrderBy(m => m.GetParameters().Length == args.Length ? 0 : 1).FirstOrDefault();
                if (method == null)
                {
                    continue;
                }
                ParameterInfo[] ps = method.GetParameters();
                // An object argument that is a GameObject stands for its component of the parameter's type.
                object argument = m_ObjectArgument is GameObject arg && typeof(Component).IsAssignableFrom(ps.FirstOrDefault()?.ParameterType)
                    ? arg.GetComponent(ps[0].ParameterType) : m_ObjectArgument;
                // The stored string is converted to the parameter's type, with enums parsed by
                // name; Unity instead keeps one typed argument for each listener mode.
                object[] values = ps.Length == 0 ? new object[0] : argument != null ? new object[] { argument } : ps.Length == args.Length && m_Argument == null ? args
                    : new object[] { ps[0].ParameterType.IsEnum ? Enum.Parse(ps[0].ParameterType, m_Argument) : Convert.ChangeType(m_Argument, ps[0].ParameterType, CultureInfo.InvariantCulture) };
                method.Invoke(target, values);
                return;
            }
            Debug.LogWarning("UnityEvent: no method " + m_MethodName + " on " + m_Target);
        }
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        [SerializeField]
        private List<PersistentCall> m_Calls = new List<PersistentCall>();

        [NonSerialized]
        private List<Delegate> list;

        private List<Delegate> listeners => list ??= new List<Delegate>();

        protected void Add(Delegate call)
        {
            if (call != null)
            {
                listeners.Add(call);
            }
        }

        protected void Remove(Delegate call)
        {
            // Only the first equal delegate is removed here; Unity's RemoveListener drops every
            // runtime call with the same target and method.
            listeners.Remove(call);
        }

        public void RemoveAllListeners()
        {
            listeners.Clear();
        }

        /// <summary>
        /// Adds a persistent call at run time; in Unity, persistent listeners are added only in the
        /// editor, through UnityEventTools.
        /// </summary>
        public void AddPersistentListener(Object target, string methodName, string argument = null)
        {
            m_Calls.Add(new PersistentCall { m_Target = target, m_MethodName = methodName, m_Argument = argument });
        }

        // Runs the persistent calls, then gives a copy of the runtime listeners, so listeners may add or remove
        // listeners while the event runs.
        protected Delegate[] Calls(params object[] args)
        {
            foreach (PersistentCall call in m_Calls.ToArray())
            {
                call.Invoke(args);
            }
            return listeners.ToArray();
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { Add(call); }
        public void RemoveListener(UnityAction call) { Remove(call); }

        public void Invoke()
        {
            foreach (UnityAction call in Calls())
            {
                call();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { Add(call); }
        public void RemoveListener(UnityAction<T0> call) { Remove(call); }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in Calls(arg0))
            {
                call(arg0);
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) { Add(call); }
        public void RemoveListener(UnityAction<T0, T1> call) { Remove(call); }

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (UnityAction<T0, T1> call in Calls(arg0, arg1))
            {
                call(arg0, arg1);
            }
        }
    }
}
