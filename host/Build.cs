// Helpers for the scene builders: objects with components, and Unity's defaults for what a scene holds.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace FarmHost
{
    /// <summary>
    /// Builds scene objects and keeps two lists through one builder's run: components made by Add,
    /// and references marked to stay empty. Finish must be the builder's last call, since it fills
    /// what is still empty and then clears both lists.
    /// </summary>
    internal static class Build
    {
        /// <summary>
        /// Every component that Add created rather than found, in creation order. Components added
        /// straight through AddComponent (a Ui object's RectTransform, Control's Slider and
        /// Dropdown) are not in it, so Finish does not fill their fields.
        /// </summary>
        static readonly List<Component> made = new List<Component>();
        static readonly HashSet<(Component, string)> unset = new HashSet<(Component, string)>();

        public static GameObject Go(string name, Transform parent, params Type[] components)
        {
            var go = new GameObject(name);
            if (parent != null)
            {
                // Only a child of a UI parent gets a RectTransform, added before parenting so it
                // lays out inside the parent's rect; any other object keeps a plain Transform.
                if (parent is RectTransform)
                {
                    go.AddComponent<RectTransform>();
                }
                go.transform.SetParent(parent, false);
            }
            foreach (Type type in components)
            {
                Add(go, type);
            }
            return go;
        }

        // A UI object: a RectTransform under its parent.
        public static GameObject Ui(string name, Transform parent, params Type[] components)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>();
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
            }
            foreach (Type type in components)
            {
                Add(go, type);
            }
            return go;
        }

        public static T Ui<T>(string name, Transform parent) where T : Component
        {
            // Going through Control gives a Slider or a Dropdown the child objects it needs; any
            // other type is added through Add.
            return (T)Control(typeof(T), name, parent);
        }

        public static T Add<T>(GameObject go) where T : Component
        {
            return (T)Add(go, typeof(T));
        }

        public static Component Add(GameObject go, Type type)
        {
            // A component already on the object is returned instead of adding a second one
            // (GetComponent also matches a derived type), and only a newly added one is recorded
            // for Finish.
            Component c = go.GetComponent(type);
            if (c == null)
            {
                c = go.AddComponent(type);
                made.Add(c);
            }
            return c;
        }

        // The inspector's wiring of a button: a persistent call, which Instantiate keeps in clones.
        public static void Click(Button button, Component target, string method)
        {
            button.onClick.AddPersistentListener(target, method);
        }

        // A UI control with the children its code or the game's code looks for (Unity's default control layout).
        static Component Control(Type type, string name, Transform parent)
        {
            GameObject go = Ui(name, parent);
            if (type == typeof(Slider))
            {
                var slider = go.AddComponent<Slider>();
                // Fill sits inside "Fill Area" and Handle inside "Handle Slide Area"; the casts
                // hold because Ui always gives a RectTransform.
                slider.fillRect = (RectTransform)Ui("Fill", Ui("Fill Area", go.transform).transform).transform;
                slider.handleRect = (RectTransform)Ui("Handle", Ui("Handle Slide Area", go.transform).transform).transform;
                return slider;
            }
            if (type == typeof(Dropdown))
            {
                var dropdown = go.AddComponent<Dropdown>();
                Transform template = Ui("Template", go.transform).transform;
                Transform item = Ui("Item", Ui("Content", Ui("Viewport", template).transform).transform, typeof(Toggle)).transform;
                Ui("Item Checkmark", item, typeof(Image));
                Ui("Item Label", item, typeof(Text));
                Ui("Sliding Area", Ui("Scrollbar", template, typeof(Scrollbar)).transform);
                template.gameObject.SetActive(false);
                dropdown.template = (RectTransform)template;
                return dropdown;
            }
            return Add(go, type);
        }

        // A reference the scene leaves empty (the code finds the object itself).
        public static void Unset(Component c, string field)
        {
            unset.Add((c, field));
        }

        // What the scene holds besides the wiring that the builders write: each UI reference of a game script that
        // nothing set points to a child of that name with that control.
        public static void Finish()
        {
            // An index loop that reads Count on each pass: Fill can add components through Add or
            // Control, which appends them to the list, so they are filled in turn; a foreach would
            // throw on the changed list.
            for (int i = 0; i < made.Count; i++)
            {
                if (made[i] != null)
                {
                    Fill(made[i]);
                }
            }
            made.Clear();
            unset.Clear();
        }

        static void Fill(Component c)
        {
            Assembly game = typeof(MainMenuUiLogic).Assembly;
            // Walks from the concrete type up its base types while they belong to the game's
            // assembly (the one holding MainMenuUiLogic), so Unity's own base classes add no
            // fields.
            for (Type t = c.GetType(); t != null && t.Assembly == game; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unity's serialization rule: a public field unless marked NonSerialized, a
                    // non-public one only with SerializeField.
                    bool serialized = f.IsPublic ? !f.IsNotSerialized : f.IsDefined(typeof(SerializeField), true);
                    if (!serialized || f.IsInitOnly || unset.Contains((c, f.Name)))
                    {
                        continue;
                    }
                    Type ft = f.FieldType;
                    // Only an empty reference on a UI object, of a type IsControl accepts, is
                    // filled; the cast to UnityEngine.Object makes a destroyed object count as
                    // empty too.
                    if (f.GetValue(c) as UnityEngine.Object == null && c.transform is RectTransform && IsControl(ft))
                    {
                        // A child named after the field is reused: for a Text field called Title
                        // with a child named Title, that child's Text is taken, or added to it.
                        Transform old = c.transform.Find(f.Name);
                        GameObject child = old != null ? old.gameObject : null;
                        if (ft == typeof(GameObject))
                        {
                            f.SetValue(c, child ?? Ui(f.Name, c.transform));
                        }
                        else if (ft == typeof(Transform) || ft == typeof(RectTransform))
                        {
                            f.SetValue(c, (child ?? Ui(f.Name, c.transform)).transform);
                        }
                        else
                        {
                            // Without such a child, Control makes one named after the field, with
                            // the Slider or Dropdown layout when that is the field's type.
                            f.SetValue(c, child != null ? Add(child, ft) : Control(ft, f.Name, c.transform));
                        }
                    }
                }
            }
        }

        static bool IsControl(Type t)
        {
            // For example Text or Button pass, while Animator, which sits outside UnityEngine.UI,
            // does not.
            return t == typeof(GameObject) || t == typeof(Transform) || t == typeof(RectTransform) || t == typeof(CanvasGroup)
                || (!t.IsAbstract && t.Namespace == "UnityEngine.UI" && typeof(Component).IsAssignableFrom(t));
        }
    }
}
