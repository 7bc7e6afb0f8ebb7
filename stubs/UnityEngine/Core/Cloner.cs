// Stand-in for Unity's Instantiate: new instances (field initialisers run), serialized fields copied as
// Unity serializes them (public non-[NonSerialized] fields and [SerializeField] ones; [Serializable]
// classes, lists and arrays deeply), references into the cloned tree remapped to the clones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Copies an object or a GameObject tree for Instantiate. CloneTree builds the new objects and
    /// fills the map from originals to clones. Each component's serialized fields are then copied
    /// through CopyValue, with references into the tree remapped. Finally the clone is placed, put
    /// in a scene and activated.
    /// </summary>
    internal static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        // Marks a value Unity would not serialize: the clone's field keeps its own initial value.
        static readonly object Skip = new object();

        // The fields Unity would serialize, declared in the type and its bases below the engine's base classes.
        internal static FieldInfo[] SerializedFields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out FieldInfo[] cached))
                {
                    return cached;
                }
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                    && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Transform); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        bool serialized = f.IsPublic ? !f.IsNotSerialized : f.IsDefined(typeof(SerializeField), false);
                        if (serialized && !f.IsInitOnly && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        {
                            list.Add(f);
                        }
                    }
                }
                cached = list.ToArray();
                fieldCache[type] = cached;
                return cached;
            }
        }

        internal static Object Instantiate(Object original, Transform parent, bool worldSpace, (Vector3 position, Quaternion rotation)? place)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Object copy = CloneObject(original);
                (copy as ScriptableObject)?.Awaken();
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(sourceGo, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component c && !(pair.Key is Transform))
                {
                    CopyFields(c, pair.Value, map);
                    if (c is Behaviour b)
                    {
                        ((Behaviour)pair.Value).SetEnabledQuiet(b.enabled);
                    }
                }
                else if (pair.Key is Transform t)
                {
                    CopyFields(t, pair.Value, map);
                }
            }
            clone.name = sourceGo.name + "(Clone)";

            Transform ct = clone.transform;
            ct.localPosition = sourceGo.transform.position;
            ct.localRotation = sourceGo.transform.rotation;
            if (place.HasValue)
            {
                ct.SetParentQuiet(parent);
                ct.position = place.Value.position;
                ct.rotation = place.Value.rotation;
            }
            else if (parent != null)
            {
                if (worldSpace)
                {
                    // The clone keeps the original's world placement under the new parent.
                    ct.SetParentQuiet(parent);
                    ct.position = sourceGo.transform.position;
                    ct.rotation = sourceGo.transform.rotation;
                }
                else
                {
                    ct.SetParentQuiet(parent);
                    ct.localPosition = sourceGo.transform.localPosition;
                    ct.localRotation = sourceGo.transform.localRotation;
                }
            }

            PutInScene(clone, parent != null ? parent.root.gameObject.sceneName : SceneManagement.SceneManager.CurrentSceneName);
            if (clone.Live)
            {
                PlayerLoop.Activate(clone);
            }
            return map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform.GetType(), true);
            go.activeSelfValue = source.activeSelfValue;
            go.tag = source.tag;
            go.layer = source.layer;
            Transform st = source.transform, t = go.transform;
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            map[source] = go;
            map[st] = t;
            foreach (Component c in source.components)
            {
                if (!(c is Transform) && !c.destroyed)
                {
                    var copy = (Component)Object.New(c.GetType());
                    copy.gameObject = go;
                    go.components.Add(copy);
                    map[c] = copy;
                }
            }
            foreach (Transform child in st.children)
            {
                if (!child.destroyed)
                {
                    CloneTree(child.gameObject, map).transform.SetParentQuiet(t);
                }
            }
            return go;
        }

        static void PutInScene(GameObject go, string scene)
        {
            go.isAsset = false;
            go.sceneName = scene;
            PlayerLoop.Register(go);
            foreach (Transform child in go.transform.children)
            {
                PutInScene(child.gameObject, scene);
            }
        }

        // A lone object (ScriptableObject, material...): a new instance with its serialized fields.
        static Object CloneObject(Object original)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, null);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerializedFields(source.GetType()))
            {
                object v = CopyValue(f.GetValue(source), map, 0);
                if (v != Skip)
                {
                    f.SetValue(target, v);
                }
            }
            FillNulls(target, 0);
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum)
            {
                return value;
            }
            if (value is Object uo)
            {
                return map != null && map.TryGetValue(uo, out Object mapped) ? mapped : uo;
            }
            Type type = value.GetType();
            if (depth > 10)
            {
                return type.IsValueType ? value : Skip;
            }
            if (value is Array array)
            {
                Type elementType = type.GetElementType();
                // Multidimensional arrays are shallow-copied here, and arrays of arrays or of
                // lists, like lists of lists below, are copied element by element. Unity
                // serializes none of these, so in Unity the clone's field keeps its initial value.
                if (array.Rank != 1 || typeof(Delegate).IsAssignableFrom(elementType))
                {
                    return array.Clone();
                }
                Array copy = Array.CreateInstance(elementType, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(Element(CopyValue(array.GetValue(i), map, depth + 1)), i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    copy.Add(Element(CopyValue(item, map, depth + 1)));
                }
                return copy;
            }
            // Any struct is copied whole here, including private and unserialized fields. Unity
            // copies only the serialized fields of built-in and [Serializable] structs and leaves
            // other struct fields at their initial value.
            if (type.IsValueType)
            {
                // Structs (vectors, colours...) copy by value; their Object references are remapped.
                object boxed = value;
                foreach (FieldInfo f in SerializedFields(type))
                {
                    if (typeof(Object).IsAssignableFrom(f.FieldType))
                    {
                        f.SetValue(boxed, CopyValue(f.GetValue(boxed), map, depth + 1));
                    }
                }
                return boxed;
            }
            if (IsSerializableClass(type))
            {
                object copy = Activator.CreateInstance(type, true);
                foreach (FieldInfo f in SerializedFields(type))
                {
                    object v = CopyValue(f.GetValue(value), map, depth + 1);
                    if (v != Skip)
                    {
                        f.SetValue(copy, v);
                    }
                }
                FillNulls(copy, depth + 1);
                return copy;
            }
            // Unity does not serialize other classes (dictionaries, plain classes).
            return Skip;
        }

        // Unity serializes the game's own [Serializable] classes, not generic or framework ones (Dictionary...).
        internal static bool IsSerializableClass(Type type)
        {
            return type.IsSerializable && !type.IsGenericType && type.Assembly != typeof(object).Assembly
                && !(type.Namespace ?? "").StartsWith("System");
        }

        // As after Unity's deserialization, serialized strings, lists, arrays and [Serializable] class fields
        // are never null.
        internal static void FillNulls(object target, int depth)
        {
            foreach (FieldInfo f in SerializedFields(target.GetType()))
            {
                if (!f.FieldType.IsValueType && f.GetValue(target) == null)
                {
                    object d = DefaultFor(f.FieldType, depth);
                    if (d != null)
                    {
                        f.SetValue(target, d);
                    }
                }
            }
        }

        static object DefaultFor(Type t, int depth)
        {
            if (t == typeof(string))
            {
                return "";
            }
            if (t.IsArray && t.GetArrayRank() == 1)
            {
                return Array.CreateInstance(t.GetElementType(), 0);
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return Activator.CreateInstance(t);
            }
            if (depth < 7 && IsSerializableClass(t) && !t.IsAbstract && !typeof(Object).IsAssignableFrom(t)
                && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                object o = Activator.CreateInstance(t, true);
                FillNulls(o, depth + 1);
                return o;
            }
            return null;
        }

        static object Element(object v) => v == Skip ? null : v;
    }
}
