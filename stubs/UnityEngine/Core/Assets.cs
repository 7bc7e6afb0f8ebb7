// Stand-in for Unity's Resources, AssetBundle, TextAsset and the async requests: assets are JSON files.
//
// Format (notes/assets-format.md):
// - Resources.Load("A/B") reads <dataPath>/Resources/A/B.json (a .txt/.bytes/other file there is a TextAsset);
//   LoadAll("A") reads every asset in A and its subfolders. The same path gives the same object.
// - AssetBundle.LoadFromFile(path) reads { "assets": [ asset, ... ] }.
// - An asset is a ScriptableObject { "type": T, "name": N, "fields": {...} } or a prefab
//   { "name", "active", "tag", "layer", "position", "rotation" (euler), "scale", "rect": true (RectTransform),
//     "components": [ { "type": T, "enabled": b, "fields": {...} } ], "children": [ prefab... ] }.
// - Types: full name, or a short name unique in the loaded game/engine/plugin assemblies.
// - Field values (public and [SerializeField] fields): numbers, strings, bools, enums by name or number,
//   vectors/quaternion (euler)/colour as arrays, arrays and lists, [Serializable] classes as objects;
//   references: { "ref": "A/B" } (Resources asset), { "ref": "@Name" } (asset in the same bundle),
//   { "path": "Child/Grandchild" } (object in the same prefab, "" = root), a plain string for art
//   (Sprite, Texture, Mesh, Material, AudioClip...: a blank placeholder with that name), null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;

        public TextAsset() : this(new byte[0])
        {
        }

        internal TextAsset(byte[] bytes)
        {
            m_Bytes = bytes;
        }

        public byte[] bytes => m_Bytes;

        public string text => System.Text.Encoding.UTF8.GetString(m_Bytes);

        public override string ToString() => text;
    }

    // As in Unity, reading the result before the load is done finishes the load at once.
    public class ResourceRequest : AsyncOperation
    {
        Object m_Asset;

        public Object asset { get { Finish(); return m_Asset; } internal set { m_Asset = value; } }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        AssetBundle m_AssetBundle;

        public AssetBundle assetBundle { get { Finish(); return m_AssetBundle; } internal set { m_AssetBundle = value; } }
    }

    public sealed class AssetBundle : Object
    {
        internal List<Object> assets = new List<Object>();

        /// <summary>
        /// Unity reads a built binary bundle, but this stub reads the JSON asset set described
        /// above and creates every asset in it at once. Loading the same file again gives a fresh
        /// set of objects, whereas Unity refuses a second load of a bundle that is already loaded
        /// and returns null.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            try
            {
                using (JsonDocument doc = AssetLoader.Parse(path))
                {
                    JsonElement list = doc.RootElement.GetProperty("assets");
                    bundle.assets = AssetLoader.LoadSet(list.EnumerateArray().ToList(), path);
                }
            }
            catch (JsonException)
            {
                // Not a bundle (e.g. a mod's .ini or .png beside the bundles).
                Debug.LogError("Unable to read header from archive file: " + path);
                return null;
            }
            return bundle;
        }

        // Loaded on a later frame, as the game polls it.
        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest();
            request.completion = () => request.assetBundle = LoadFromFile(path);
            PlayerLoop.AddOperation(request);
            return request;
        }

        public Object[] LoadAllAssets() => assets.ToArray();

        public T[] LoadAllAssets<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object a in assets)
            {
                if (AssetLoader.As(a, typeof(T)) is T t)
                {
                    list.Add(t);
                }
            }
            return list.ToArray();
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object a in assets)
                {
                    a.DestroyNow();
                }
            }
            assets.Clear();
            destroyed = true;
        }
    }

    public static class Resources
    {
        public static Object Load(string path) => Load(path, typeof(Object));

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type systemTypeInstance)
        {
            Object asset = AssetLoader.LoadResource(path);
            if (asset == null && AssetLoader.IsArt(systemTypeInstance))
            {
                // Unity returns null when no asset is at the path, but here an art type gets a
                // blank placeholder named after the last path segment. For example,
                // Load("Icons/Sword", typeof(Sprite)) with no such file gives a Sprite named
                // Sword, and the same object comes back on every later call.
                return AssetLoader.Placeholder(systemTypeInstance, path.Substring(path.LastIndexOf('/') + 1));
            }
            return AssetLoader.As(asset, systemTypeInstance);
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var list = new List<T>();
            // Only keys strictly under the folder match, so a path that names a single asset
            // returns an empty array, while Unity returns that one asset. An empty path matches
            // every resource.
            foreach (string assetPath in AssetLoader.ResourcePathsUnder(path))
            {
                if (AssetLoader.As(AssetLoader.LoadResource(assetPath), typeof(T)) is T t)
                {
                    list.Add(t);
                }
            }
            return list.ToArray();
        }

        public static ResourceRequest LoadAsync(string path)
        {
            var request = new ResourceRequest();
            request.completion = () => request.asset = Load(path);
            PlayerLoop.AddOperation(request);
            return request;
        }

        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindObjectsOfTypeAll(type);

        // Every loaded asset object of the type (prefab trees included), for FindObjectsOfTypeAll.
        internal static List<Object> LoadedAssets(Type type) => AssetLoader.Loaded(type);
    }

    internal static class AssetLoader
    {
        static readonly object sync = new object();
        static string indexedDataPath;
        static Dictionary<string, string> index;                       // "a/b" (lower case) -> file
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        static readonly Dictionary<(Type, string), Object> placeholders = new Dictionary<(Type, string), Object>();
        static readonly List<Object> bundleAssets = new List<Object>();
        static Dictionary<string, Type> shortNames;
        static int indexedAssemblies;

        // ---- Files ----

        internal static JsonDocument Parse(string file)
        {
            var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            return JsonDocument.Parse(File.ReadAllBytes(file), options);
        }

        static Dictionary<string, string> Index()
        {
            string root = Path.Combine(Application.dataPath, "Resources");
            if (index == null || indexedDataPath != Application.dataPath)
            {
                index = new Dictionary<string, string>();
                cache.Clear();
                indexedDataPath = Application.dataPath;
                if (Directory.Exists(root))
                {
                    foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    {
                        string rel = Path.GetRelativePath(root, file).Replace('\\', '/');
                        if (rel.EndsWith(".meta"))
                        {
                            continue;
                        }
                        string key = rel.Substring(0, rel.Length - Path.GetExtension(rel).Length).ToLowerInvariant();
                        // A .json asset wins over another file of the same name.
                        if (!index.ContainsKey(key) || file.EndsWith(".json"))
                        {
                            index[key] = file;
                        }
                    }
                }
            }
            return index;
        }

        internal static IEnumerable<string> ResourcePathsUnder(string folder)
        {
            string prefix = folder.Trim('/').ToLowerInvariant();
            lock (sync)
            {
                return Index().Keys.Where(k => prefix.Length == 0 || k.StartsWith(prefix + "/")).ToList();
            }
        }

        internal static Object LoadResource(string path)
        {
            string key = path.Trim('/').ToLowerInvariant();
            lock (sync)
            {
                if (cache.TryGetValue(key, out Object cached))
                {
                    return cached;
                }
                if (!Index().TryGetValue(key, out string file))
                {
                    return null;
                }
                if (!file.EndsWith(".json"))
                {
                    var text = new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(file) };
                    cache[key] = text;
                    return text;
                }
                using (JsonDocument doc = Parse(file))
                {
                    var loader = new SetLoader(file);
                    Object asset = loader.Create(doc.RootElement);
                    // Cached before its fields are read, so that assets can refer to each other.
                    cache[key] = asset;
                    loader.Fill();
                    return asset;
                }
            }
        }

        internal static List<Object> LoadSet(List<JsonElement> elements, string file)
        {
            lock (sync)
            {
                var loader = new SetLoader(file);
                var assets = elements.Select(e => loader.Create(e)).ToList();
                loader.Fill();
                bundleAssets.AddRange(assets);
                return assets;
            }
        }

        // ---- Types ----

        internal static Type FindType(string name)
        {
            lock (sync)
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (Assembly a in assemblies)
                {
                    Type t = a.GetType(name);
                    if (t != null)
                    {
                        return t;
                    }
                }
                if (shortNames == null || indexedAssemblies != assemblies.Length)
                {
                    indexedAssemblies = assemblies.Length;
                    shortNames = new Dictionary<string, Type>();
                    var ambiguous = new HashSet<string>();
                    foreach (Assembly a in assemblies.Where(IsGameAssembly))
                    {
                        foreach (Type t in SafeTypes(a))
                        {
                            if (t.IsDefined(typeof(CompilerGeneratedAttribute), false))
                            {
                                continue;
                            }
                            if (shortNames.ContainsKey(t.Name))
                            {
                                ambiguous.Add(t.Name);
                            }
                            shortNames[t.Name] = t;
                        }
                    }
                    foreach (string n in ambiguous)
                    {
                        shortNames.Remove(n);
                    }
                }
                return shortNames.TryGetValue(name, out Type found) ? found : null;
            }
        }

        static bool IsGameAssembly(Assembly a)
        {
            string n = a.GetName().Name;
            return !(n.StartsWith("System") || n.StartsWith("Microsoft") || n == "mscorlib" || n == "netstandard" || n.StartsWith("xunit"));
        }

        static Type[] SafeTypes(Assembly a)
        {
            try
            {
                return a.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null).ToArray();
            }
        }

        // Art: engine objects that are not scene objects, scripts' data or bundles.
        internal static bool IsArt(Type type)
        {
            return typeof(Object).IsAssignableFrom(type) && type != typeof(Object) && !typeof(GameObject).IsAssignableFrom(type)
                && !typeof(Component).IsAssignableFrom(type) && !typeof(ScriptableObject).IsAssignableFrom(type)
                && type != typeof(AssetBundle) && type != typeof(TextAsset);
        }

        internal static Object Placeholder(Type type, string name)
        {
            lock (sync)
            {
                if (placeholders.TryGetValue((type, name), out Object existing))
                {
                    return existing;
                }
                Type concrete = type;
                if (type.IsAbstract)
                {
                    concrete = type.Assembly.GetTypes().FirstOrDefault(t => type.IsAssignableFrom(t) && !t.IsAbstract) ?? type;
                }
                Object o = concrete.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? (Object)Activator.CreateInstance(concrete, true)
                    : (Object)RuntimeHelpers.GetUninitializedObject(concrete);
                o.name = name;
                placeholders[(type, name)] = o;
                return o;
            }
        }

        // The asset as the asked type: itself, or for a prefab the component of that type on its root.
        internal static Object As(Object asset, Type type)
        {
            if (asset == null)
            {
                return null;
            }
            if (type.IsInstanceOfType(asset))
            {
                return asset;
            }
            if (asset is GameObject go && (typeof(Component).IsAssignableFrom(type) || type.IsInterface))
            {
                return go.GetComponent(type);
            }
            return null;
        }

        internal static List<Object> Loaded(Type type)
        {
            var found = new List<Object>();
            lock (sync)
            {
                foreach (Object asset in cache.Values.Concat(bundleAssets).Concat(placeholders.Values))
                {
                    if (asset is GameObject go)
                    {
                        foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                        {
                            if (type.IsInstanceOfType(t.gameObject))
                            {
                                found.Add(t.gameObject);
                            }
                            found.AddRange(t.gameObject.components.Where(c => type.IsInstanceOfType(c)));
                        }
                    }
                    else if (type.IsInstanceOfType(asset) && !asset.destroyed)
                    {
                        found.Add(asset);
                    }
                }
            }
            return found;
        }

        // ---- Reading a set of assets (one file): create all objects, then fill the fields ----

        sealed class SetLoader
        {
            readonly string file;
            readonly List<(object target, JsonElement fields, GameObject prefabRoot)> pending = new List<(object, JsonElement, GameObject)>();
            readonly Dictionary<string, Object> byName = new Dictionary<string, Object>();
            readonly List<ScriptableObject> created = new List<ScriptableObject>();

            public SetLoader(string file)
            {
                this.file = file;
            }

            public Object Create(JsonElement e)
            {
                Object asset;
                if (e.TryGetProperty("type", out JsonElement typeName) && !e.TryGetProperty("components", out _))
                {
                    Type type = FindType(typeName.GetString());
                    if (type == null)
                    {
                        Debug.LogError(file + ": unknown type " + typeName.GetString());
                        return null;
                    }
                    asset = (Object)Activator.CreateInstance(type, true);
                    asset.name = Str(e, "name") ?? "";
                    Cloner.FillNulls(asset, 0);
                    if (e.TryGetProperty("fields", out JsonElement fields))
                    {
                        pending.Add((asset, fields, null));
                    }
                    if (asset is ScriptableObject so)
                    {
                        created.Add(so);
                    }
                }
                else
                {
                    asset = CreateGameObject(e, null, null);
                }
                if (asset != null && !byName.ContainsKey(asset.name))
                {
                    byName[asset.name] = asset;
                }
                return asset;
            }

            GameObject CreateGameObject(JsonElement e, Transform parent, GameObject root)
            {
                bool rect = e.TryGetProperty("rect", out JsonElement r) && r.ValueKind == JsonValueKind.True;
                var go = new GameObject(Str(e, "name") ?? "GameObject", rect ? typeof(RectTransform) : typeof(Transform), true);
                root = root ?? go;
                go.activeSelfValue = !e.TryGetProperty("active", out JsonElement a) || a.ValueKind != JsonValueKind.False;
                go.tag = Str(e, "tag") ?? "Untagged";
                go.layer = e.TryGetProperty("layer", out JsonElement l) ? l.GetInt32() : 0;
                Transform t = go.transform;
                t.SetParentQuiet(parent);
                if (e.TryGetProperty("position", out JsonElement p))
                {
                    t.localPosition = (Vector3)ReadStruct(p, typeof(Vector3));
                }
                if (e.TryGetProperty("rotation", out JsonElement q))
                {
                    t.localRotation = (Quaternion)ReadStruct(q, typeof(Quaternion));
                }
                if (e.TryGetProperty("scale", out JsonElement s))
                {
                    t.localScale = (Vector3)ReadStruct(s, typeof(Vector3));
                }
                if (e.TryGetProperty("components", out JsonElement comps))
                {
                    foreach (JsonElement c in comps.EnumerateArray())
                    {
                        string typeName = Str(c, "type");
                        Type type = typeName == null ? null : FindType(typeName);
                        if (type == null || !typeof(Component).IsAssignableFrom(type))
                        {
                            Debug.LogError(file + ": unknown component type " + typeName + " on " + go.name);
                            continue;
                        }
                        Component comp = go.AddComponentQuiet(type);
                        if (c.TryGetProperty("enabled", out JsonElement en))
                        {
                            SetEnabled(comp, en.ValueKind != JsonValueKind.False);
                        }
                        if (c.TryGetProperty("fields", out JsonElement fields))
                        {
                            pending.Add((comp, fields, root));
                        }
                    }
                }
                if (e.TryGetProperty("children", out JsonElement children))
                {
                    foreach (JsonElement child in children.EnumerateArray())
                    {
                        CreateGameObject(child, t, root);
                    }
                }
                return go;
            }

            static void SetEnabled(Component comp, bool value)
            {
                if (comp is Behaviour b)
                {
                    b.SetEnabledQuiet(value);
                    return;
                }
                PropertyInfo prop = comp.GetType().GetProperty("enabled", typeof(bool));
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(comp, value);
                }
            }

            public void Fill()
            {
                foreach (var (target, fields, root) in pending)
                {
                    SetFields(target, fields, root);
                }
                pending.Clear();
                foreach (ScriptableObject so in created)
                {
                    so.Awaken();
                }
            }

            void SetFields(object target, JsonElement fields, GameObject root)
            {
                Dictionary<string, FieldInfo> known = Cloner.SerializedFields(target.GetType()).GroupBy(f => f.Name).ToDictionary(g => g.Key, g => g.First());
                foreach (JsonProperty prop in fields.EnumerateObject())
                {
                    if (!known.TryGetValue(prop.Name, out FieldInfo f))
                    {
                        Debug.LogWarning(file + ": " + target.GetType().Name + " has no serialized field " + prop.Name);
                        continue;
                    }
                    try
                    {
                        f.SetValue(target, Read(prop.Value, f.FieldType, root));
                    }
                    catch (Exception ex) when (!(ex is OutOfMemoryException))
                    {
                        Debug.LogError(file + ": field " + target.GetType().Name + "." + prop.Name + ": " + ex.Message);
                    }
                }
            }

            object Read(JsonElement v, Type type, GameObject root)
            {
                if (v.ValueKind == JsonValueKind.Null)
                {
                    return type.IsValueType ? Activator.CreateInstance(type) : null;
                }
                if (type == typeof(string))
                {
                    return v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
                }
                if (type.IsEnum)
                {
                    return v.ValueKind == JsonValueKind.String ? Enum.Parse(type, v.GetString(), true) : Enum.ToObject(type, v.GetInt64());
                }
                if (type.IsPrimitive || type == typeof(decimal))
                {
                    if (type == typeof(bool))
                    {
                        return v.GetBoolean();
                    }
                    return Convert.ChangeType(v.GetDouble(), type, CultureInfo.InvariantCulture);
                }
                if (typeof(Object).IsAssignableFrom(type))
                {
                    return ReadReference(v, type, root);
                }
                if (type.IsArray)
                {
                    Type et = type.GetElementType();
                    var items = v.EnumerateArray().Select(x => Read(x, et, root)).ToList();
                    Array arr = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++)
                    {
                        arr.SetValue(items[i], i);
                    }
                    return arr;
                }
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    Type et = type.GetGenericArguments()[0];
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (JsonElement x in v.EnumerateArray())
                    {
                        list.Add(Read(x, et, root));
                    }
                    return list;
                }
                if (v.ValueKind == JsonValueKind.Array)
                {
                    return ReadStruct(v, type);
                }
                // A [Serializable] class or struct: an object of its fields.
                object obj = type.IsValueType ? Activator.CreateInstance(type) : Activator.CreateInstance(type, true);
                SetFields(obj, v, root);
                if (!type.IsValueType)
                {
                    Cloner.FillNulls(obj, 1);
                }
                return obj;
            }

            Object ReadReference(JsonElement v, Type type, GameObject root)
            {
                if (v.ValueKind == JsonValueKind.String)
                {
                    if (!IsArt(type))
                    {
                        Debug.LogWarning(file + ": plain string " + v.GetString() + " for a " + type.Name + " (not an art type)");
                    }
                    return Placeholder(type, v.GetString());
                }
                if (v.TryGetProperty("ref", out JsonElement r))
                {
                    string path = r.GetString();
                    Object target;
                    if (path.StartsWith("@"))
                    {
                        byName.TryGetValue(path.Substring(1), out target);
                    }
                    else
                    {
                        target = LoadResource(path);
                    }
                    Object result = As(target, type);
                    if (result == null)
                    {
                        if (IsArt(type))
                        {
                            return Placeholder(type, path.Substring(path.LastIndexOf('/') + 1));
                        }
                        Debug.LogWarning(file + ": reference " + path + " is not found as " + type.Name);
                    }
                    return result;
                }
                if (v.TryGetProperty("path", out JsonElement p) && root != null)
                {
                    string path = p.GetString();
                    Transform t = path.Length == 0 ? root.transform : root.transform.Find(path);
                    if (t == null)
                    {
                        Debug.LogWarning(file + ": no object at path " + path + " in " + root.name);
                        return null;
                    }
                    return As(t.gameObject, type);
                }
                Debug.LogWarning(file + ": unreadable reference " + v.GetRawText());
                return null;
            }

            static string Str(JsonElement e, string property) => e.TryGetProperty(property, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        // Vectors, quaternions (Euler degrees, or x,y,z,w), colours and rects from number arrays.
        static object ReadStruct(JsonElement v, Type type)
        {
            float[] n = v.EnumerateArray().Select(x => x.GetSingle()).ToArray();
            float At(int i, float fallback) => i < n.Length ? n[i] : fallback;
            if (type == typeof(Vector2))
            {
                return new Vector2(At(0, 0f), At(1, 0f));
            }
            if (type == typeof(Vector3))
            {
                return new Vector3(At(0, 0f), At(1, 0f), At(2, 0f));
            }
            if (type == typeof(Vector4))
            {
                return new Vector4(At(0, 0f), At(1, 0f), At(2, 0f), At(3, 0f));
            }
            if (type == typeof(Quaternion))
            {
                return n.Length == 4 ? new Quaternion(n[0], n[1], n[2], n[3]) : Quaternion.Euler(At(0, 0f), At(1, 0f), At(2, 0f));
            }
            if (type == typeof(Color))
            {
                return new Color(At(0, 0f), At(1, 0f), At(2, 0f), At(3, 1f));
            }
            if (type == typeof(Color32))
            {
                return new Color32((byte)At(0, 0f), (byte)At(1, 0f), (byte)At(2, 0f), (byte)At(3, 255f));
            }
            if (type == typeof(Rect))
            {
                return new Rect(At(0, 0f), At(1, 0f), At(2, 0f), At(3, 0f));
            }
            throw new FormatException("an array cannot be read as " + type.Name);
        }
    }
}
