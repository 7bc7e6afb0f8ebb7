// Stand-in for Unity's Application, PlayerPrefs, Debug, Input, Screen, QualitySettings, SystemInfo, Cursor,
// Gizmos and their enums. Paths: see Application.dataPath/persistentDataPath. Input is fed by the host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public enum SystemLanguage
    {
        English = 10,
        Polish = 30,
        Unknown = 42,
    }

    public static class Application
    {
        static string m_DataPath;
        static string m_PersistentDataPath;

        // UNITY_DATA_PATH, else Assets beside the binaries, else src/Assets found upwards from the working folder or the binaries.
        public static string dataPath
        {
            get
            {
                if (m_DataPath == null)
                {
                    m_DataPath = FindDataPath();
                }
                return m_DataPath;
            }
            // Unity's dataPath is read-only, while a value set here replaces the folder search for
            // every later read.
            set => m_DataPath = value;
        }

        static string FindDataPath()
        {
            string env = Environment.GetEnvironmentVariable("UNITY_DATA_PATH");
            if (!string.IsNullOrEmpty(env))
            {
                return Path.GetFullPath(env);
            }
            string beside = Path.Combine(AppContext.BaseDirectory, "Assets");
            if (Directory.Exists(beside))
            {
                return beside;
            }
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                for (DirectoryInfo dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string candidate = Path.Combine(dir.FullName, "src", "Assets");
                    if (Directory.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
            return beside;
        }

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        // UNITY_PERSISTENT_DATA_PATH, else ~/.local/share/FarmManager; settable (tests use a temp folder).
        public static string persistentDataPath
        {
            get
            {
                if (m_PersistentDataPath == null)
                {
                    string env = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                    m_PersistentDataPath = !string.IsNullOrEmpty(env) ? Path.GetFullPath(env)
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "FarmManager");
                    Directory.CreateDirectory(m_PersistentDataPath);
                }
                return m_PersistentDataPath;
            }
            // Unity's persistentDataPath is read-only. Setting it here creates the folder and
            // drops the loaded prefs, so unsaved PlayerPrefs changes are lost and the next read
            // loads PlayerPrefs.json from the new folder.
            set
            {
                m_PersistentDataPath = value;
                Directory.CreateDirectory(value);
                PlayerPrefs.Reload();
            }
        }

        public static bool isEditor => false;

        public static bool isPlaying => true;

        /// <summary>
        /// This is English until it is set, while Unity's systemLanguage is read-only and comes
        /// from the operating system.
        /// </summary>
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;

        public static bool runInBackground { get; set; }

        public static int targetFrameRate { get; set; } = -1;

        // Set by Quit(); the host ends its loop when it sees it.
        public static bool quitRequested { get; private set; }

        public static void Quit()
        {
            quitRequested = true;
        }
    }

    // Stored in <persistentDataPath>/PlayerPrefs.json as { "int": {...}, "float": {...}, "string": {...} }, by Save and at
    // the program's end (the host's End).
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                if (values == null)
                {
                    Load();
                }
                return values;
            }
        }

        internal static void Reload()
        {
            values = null;
        }

        /// <summary>
        /// Unity keeps PlayerPrefs in a per-platform store, such as the registry on Windows or a
        /// plist on macOS, not in a JSON file under persistentDataPath.
        /// </summary>
        static void Load()
        {
            values = new Dictionary<string, object>();
            if (!File.Exists(FilePath))
            {
                return;
            }
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(FilePath)))
            {
                foreach (JsonProperty group in doc.RootElement.EnumerateObject())
                {
                    foreach (JsonProperty p in group.Value.EnumerateObject())
                    {
                        values[p.Name] = group.Name == "int" ? p.Value.GetInt32() : group.Name == "float" ? p.Value.GetSingle() : (object)p.Value.GetString();
                    }
                }
            }
        }

        public static void Save()
        {
            var json = new Dictionary<string, Dictionary<string, object>>
            {
                { "int", new Dictionary<string, object>() }, { "float", new Dictionary<string, object>() }, { "string", new Dictionary<string, object>() },
            };
            foreach (KeyValuePair<string, object> kv in Values)
            {
                json[kv.Value is int ? "int" : kv.Value is float ? "float" : "string"][kv.Key] = kv.Value;
            }
            File.WriteAllText(FilePath, JsonSerializer.Serialize(json));
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static int GetInt(string key) => GetInt(key, 0);

        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;

        public static float GetFloat(string key) => Values.TryGetValue(key, out object v) && v is float f ? f : 0f;

        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;

        public static void SetInt(string key, int value) => Values[key] = value;

        public static void SetFloat(string key, float value) => Values[key] = value;

        public static void SetString(string key, string value) => Values[key] = value;
    }

    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static class Debug
    {
        // Every message logged, for the host and tests.
        public static event Action<LogType, string> logged;

        /// <summary>
        /// This is always true here, while Unity gives false in a player that is not a development
        /// build.
        /// </summary>
        public static bool isDebugBuild => true;

        static void Write(LogType type, string text)
        {
            string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "[warning] " : "[error] ";
            lock (Console.Out)
            {
                Console.Out.WriteLine(prefix + text);
            }
            logged?.Invoke(type, text);
        }

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");

        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));

        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");

        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");

        public static void LogException(Exception exception) => Write(LogType.Exception, exception.ToString());

        // Nothing is drawn.
        public static void DrawLine(Vector3 start, Vector3 end)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration)
        {
        }
    }

    // Nothing is drawn.
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }

        public static void DrawIcon(Vector3 center, string name)
        {
        }
    }

    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Delete = 127,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
    }

    // The host presses and releases keys and mouse buttons between frames; "down" and "up" last one frame.
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> downThisFrame = new HashSet<KeyCode>();
        static readonly bool[] mouseHeld = new bool[3];
        static readonly bool[] mouseDown = new bool[3];
        static readonly bool[] mouseUp = new bool[3];

        static Vector3 lastFrameMousePosition;
        static float scroll;

        public static Vector3 mousePosition { get; set; }

        // Mouse wheel movement this frame (Unity's units: about 0.1 per notch).
        public static void Scroll(float delta)
        {
            scroll += delta;
        }

        public static void PressKey(KeyCode key)
        {
            if (held.Add(key))
            {
                downThisFrame.Add(key);
            }
        }

        public static void ReleaseKey(KeyCode key)
        {
            held.Remove(key);
        }

        public static void PressMouseButton(int button)
        {
            if (!mouseHeld[button])
            {
                mouseHeld[button] = true;
                mouseDown[button] = true;
            }
        }

        public static void ReleaseMouseButton(int button)
        {
            if (mouseHeld[button])
            {
                mouseHeld[button] = false;
                mouseUp[button] = true;
            }
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => downThisFrame.Contains(key);

        public static bool GetMouseButton(int button) => mouseHeld[button];

        public static bool GetMouseButtonDown(int button) => mouseDown[button];

        public static bool GetMouseButtonUp(int button) => mouseUp[button];

        // The default axes of Unity's input settings, unsmoothed: keys give -1, 0 or 1.
        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal":
                    return KeyAxis(KeyCode.A, KeyCode.LeftArrow, KeyCode.D, KeyCode.RightArrow);
                case "Vertical":
                    return KeyAxis(KeyCode.S, KeyCode.DownArrow, KeyCode.W, KeyCode.UpArrow);
                case "Mouse X":
                    return (mousePosition.x - lastFrameMousePosition.x) * 0.1f;
                case "Mouse Y":
                    return (mousePosition.y - lastFrameMousePosition.y) * 0.1f;
                case "Mouse ScrollWheel":
                    return scroll;
                default:
                    // Unity throws an ArgumentException for an axis that is not set up, while this
                    // stub only logs the same message as an error and returns 0.
                    Debug.LogError("Input Axis " + axisName + " is not setup.");
                    return 0f;
            }
        }

        static float KeyAxis(KeyCode neg, KeyCode altNeg, KeyCode pos, KeyCode altPos)
        {
            float v = 0f;
            if (GetKey(pos) || GetKey(altPos))
            {
                v += 1f;
            }
            if (GetKey(neg) || GetKey(altNeg))
            {
                v -= 1f;
            }
            return v;
        }

        internal static void EndFrame()
        {
            downThisFrame.Clear();
            lastFrameMousePosition = mousePosition;
            scroll = 0f;
            Array.Clear(mouseDown, 0, mouseDown.Length);
            Array.Clear(mouseUp, 0, mouseUp.Length);
        }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public static class Screen
    {
        static Resolution current = new Resolution { width = 1920, height = 1080, refreshRate = 60 };

        public static int width => current.width;

        public static int height => current.height;

        public static bool fullScreen { get; set; } = true;

        public static Resolution currentResolution => current;

        /// <summary>
        /// This is a fixed list of three modes, while Unity lists the modes the display supports.
        /// </summary>
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRate = 60 },
            new Resolution { width = 1600, height = 900, refreshRate = 60 },
            new Resolution { width = 1920, height = 1080, refreshRate = 60 },
        };

        /// <summary>
        /// The new width and height are read back at once here, while Unity applies a resolution
        /// change only after the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            current = new Resolution { width = width, height = height, refreshRate = current.refreshRate };
            fullScreen = fullscreen;
        }
    }

    public enum ShadowQuality
    {
        Disable = 0,
        HardOnly = 1,
        All = 2,
    }

    public enum ShadowResolution
    {
        Low = 0,
        Medium = 1,
        High = 2,
        VeryHigh = 3,
    }

    public sealed class QualitySettings : Object
    {
        static int level = 3;

        public static int GetQualityLevel() => level;

        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);

        /// <summary>
        /// Only the index is stored, so lodBias, shadows and the other settings below keep their
        /// values, while Unity loads the chosen level's settings into them.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            level = index;
        }

        public static float lodBias { get; set; } = 1f;
        public static int masterTextureLimit { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static int vSyncCount { get; set; } = 1;
    }

    public static class SystemInfo
    {
        // The game has a CPU path for what it would compute on the GPU.
        public static bool supportsComputeShaders => false;
    }

    public enum CursorMode
    {
        Auto = 0,
        ForceSoftware = 1,
    }

    public static class Cursor
    {
        /// <summary>
        /// This does nothing, while Unity sets the cursor image from the texture.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
        }
    }
}
