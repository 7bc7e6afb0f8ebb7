// Stand-in for UnityEngine.GameObject: active state, tag, layer, components (AddComponent runs Awake/OnEnable
// for scene objects), component lookups in children and parents, Find.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a GameObject's components in a list with its Transform first, and walks the Transform
    /// hierarchy for active state and component lookups. It tells PlayerLoop when the object
    /// becomes live, stops being live, or gets a new component once it is in a scene.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform m_Transform;
        internal bool activeSelfValue = true;
        // Not in a scene: a prefab asset, or a clone being built. Its scripts get no messages.
        internal bool isAsset;
        internal string sceneName;
        // Its place in the scene's creation order (0 until it is in a scene).
        internal long sceneOrder;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, typeof(Transform), false)
        {
        }

        // For the stand-in itself: a GameObject with a Transform subtype (RectTransform), possibly as an asset.
        internal GameObject(string name, Type transformType, bool asset)
        {
            this.name = name;
            isAsset = asset;
            var t = (Transform)Activator.CreateInstance(transformType);
            t.gameObject = this;
            m_Transform = t;
            components.Add(t);
            if (!asset)
            {
                sceneName = SceneManagement.SceneManager.CurrentSceneName;
                PlayerLoop.Register(this);
            }
        }

        public GameObject gameObject => this;

        public Transform transform => m_Transform;

        public string tag { get; set; } = "Untagged";

        public int layer { get; set; }

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.parentValue)
                {
                    if (!t.gameObject.activeSelfValue)
                    {
                        return false;
                    }
                }
                return !destroyed;
            }
        }

        // In a scene and active: its scripts get messages.
        internal bool Live => !isAsset && activeInHierarchy;

        public void SetActive(bool value)
        {
            // A destroyed object returns silently here, whereas Unity throws a
            // MissingReferenceException when a destroyed GameObject is used.
            if (activeSelfValue == value || destroyed)
            {
                return;
            }
            bool was = Live;
            activeSelfValue = value;
            bool now = Live;
            if (!was && now)
            {
                PlayerLoop.Activate(this);
            }
            else if (was && !now)
            {
                PlayerLoop.Deactivate(this);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component c = AddComponentQuiet(componentType);
            if (c is MonoBehaviour mb && Live)
            {
                PlayerLoop.ActivateBehaviour(mb);
            }
            return c;
        }

        // Adds the component (and those it requires) without sending messages.
        internal Component AddComponentQuiet(Type componentType)
        {
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                // Only m_Type0 is read, so only the first required type is added; Unity adds each
                // of the up to three types the attribute can name.
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null)
                {
                    AddComponent(req.m_Type0);
                }
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                return componentType.IsInstanceOfType(m_Transform) ? m_Transform : ReplaceTransform(componentType);
            }
            // There is no [DisallowMultipleComponent] check here: a second such component is
            // added, where Unity refuses it and returns null.
            var c = (Component)New(componentType);
            c.gameObject = this;
            Cloner.FillNulls(c, 0);
            components.Add(c);
            if (sceneOrder != 0)
            {
                PlayerLoop.Index(c);
            }
            return c;
        }

        // AddComponent<RectTransform>() turns the Transform into a RectTransform, keeping place and hierarchy.
        Transform ReplaceTransform(Type transformType)
        {
            Transform old = m_Transform;
            var t = (Transform)Activator.CreateInstance(transformType, true);
            t.gameObject = this;
            t.CopyFrom(old);
            components[components.IndexOf(old)] = t;
            m_Transform = t;
            if (sceneOrder != 0)
            {
                PlayerLoop.Index(t);
            }
            old.destroyed = true;
            return t;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c) && !c.destroyed)
                {
                    return c;
                }
            }
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed)
                {
                    return t;
                }
            }
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            AddComponents(list);
            return list.ToArray();
        }

        internal void AddComponents<T>(List<T> list)
        {
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed)
                {
                    list.Add(t);
                }
            }
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        // The object itself is always searched, whatever its state; below it only the active children (and theirs)
        // unless includeInactive, as Unity's documentation says. The plural follows the same rule.
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T own = GetComponent<T>();
            if (own != null)
            {
                return own;
            }
            foreach (Transform child in m_Transform.children)
            {
                if (!includeInactive && !child.gameObject.activeSelf)
                {
                    continue;
                }
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive);
            return list.ToArray();
        }

        void CollectInChildren<T>(List<T> list, bool includeInactive)
        {
            AddComponents(list);
            foreach (Transform child in m_Transform.children)
            {
                if (includeInactive || child.gameObject.activeSelf)
                {
                    child.gameObject.CollectInChildren(list, includeInactive);
                }
            }
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = m_Transform; t != null; t = t.parentValue)
            {
                if (t.gameObject.activeInHierarchy)
                {
                    T found = t.gameObject.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return default;
        }

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (Transform t = m_Transform; t != null; t = t.parentValue)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    t.gameObject.AddComponents(list);
                }
            }
            return list.ToArray();
        }

        // By name among active scene objects, or by path from a root ("Root/Child").
        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string rootName = slash < 0 ? path : path.Substring(0, slash);
                foreach (GameObject go in PlayerLoop.SceneObjects())
                {
                    if (go.transform.parentValue == null && go.name == rootName && go.activeInHierarchy)
                    {
                        Transform t = slash < 0 ? go.transform : go.transform.Find(path.Substring(slash + 1));
                        if (t != null && t.gameObject.activeInHierarchy)
                        {
                            return t.gameObject;
                        }
                    }
                }
                return null;
            }
            foreach (GameObject go in PlayerLoop.SceneObjects())
            {
                if (go.name == name && go.activeInHierarchy)
                {
                    return go;
                }
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            if (Live)
            {
                PlayerLoop.Deactivate(this);
            }
            m_Transform.SetParentQuiet(null);
            DestroyTree();
        }

        // The object's own OnDestroy first: a child that it moves out of the tree then (a pool's Return) stays.
        void DestroyTree()
        {
            foreach (Component c in components.ToArray())
            {
                if (c != m_Transform)
                {
                    c.DestroyComponent();
                }
            }
            foreach (Transform child in m_Transform.children.ToArray())
            {
                child.gameObject.DestroyTree();
            }
            m_Transform.DestroyComponent();
            destroyed = true;
            PlayerLoop.Unregister(this);
        }
    }
}
