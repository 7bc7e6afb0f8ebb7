// Stand-in for UnityEngine.Object: names, destroyed objects compare equal to null, Destroy (at frame end),
// Instantiate (see Cloner), FindObjectOfType(s) over the scene, DontDestroyOnLoad.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Gives engine objects a negative per-process id, used as the hash code, and makes destroyed
    /// objects equal null through the == and bool operators.
    /// </summary>
    public class Object
    {
        static int lastInstanceId;
        readonly int instanceId = Interlocked.Decrement(ref lastInstanceId);
        string m_Name = "";
        internal bool destroyed;

        public virtual string name
        {
            get => m_Name;
            set => m_Name = value;
        }

        public int GetInstanceID() => instanceId;

        // A new engine object as Unity makes one: with no parameterless constructor of its own, it is created
        // uninitialized and the nearest base class's parameterless constructor runs on it.
        internal static object New(Type type)
        {
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                return Activator.CreateInstance(type, true);
            }
            object o = RuntimeHelpers.GetUninitializedObject(type);
            Type t = type.BaseType;
            ConstructorInfo ctor;
            while ((ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)) == null)
            {
                t = t.BaseType;
            }
            ctor.Invoke(o, null);
            return o;
        }

        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static implicit operator bool(Object o) => !IsNull(o);

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn)
            {
                return an && bn;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => instanceId;

        // Called by the frame loop (or DestroyImmediate) to destroy the object now.
        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsNull(obj))
            {
                PlayerLoop.ScheduleDestroy(obj, t);
            }
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // allowDestroyingAssets is ignored: assets are destroyed here too, where Unity refuses
            // unless it is true.
            if (!IsNull(obj))
            {
                obj.DestroyNow();
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!IsNull(go))
            {
                // Any object's root is moved here, whereas Unity applies DontDestroyOnLoad only to
                // root GameObjects and warns for others.
                go.transform.root.gameObject.sceneName = SceneManagement.SceneManager.DontDestroyOnLoadScene;
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Instantiate(original, null, false, (position, rotation));

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Instantiate(original, null, false, (position, rotation));

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, (position, rotation));

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, null);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Cloner.Instantiate(original, parent, instantiateInWorldSpace, null);

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));

        public static Object FindObjectOfType(Type type)
        {
            foreach (Object o in PlayerLoop.FindInScene(type, false, true))
            {
                return o;
            }
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => PlayerLoop.FindInScene(typeof(T), false, false).ConvertAll(o => (T)o).ToArray();

        public static Object[] FindObjectsOfType(Type type) => PlayerLoop.FindInScene(type, false, false).ToArray();

        // All loaded objects of the type: also inactive ones and loaded assets.
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            List<Object> found = PlayerLoop.FindInScene(type, true, false);
            found.AddRange(Resources.LoadedAssets(type));
            return found.ToArray();
        }
    }
}
