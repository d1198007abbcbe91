// Stand-in for the Unity engine: Debug log, Application, SystemInfo, settings classes, input and GUI names.
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16, WindowsServer = 39, LinuxServer = 41 }

    public partial class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, null);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context) =>
            Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace);

        // the engine's log goes to whoever listens (the loader does); without a listener, to the console
        static void Write(LogType type, object message, string stackTrace)
        {
            string text = message?.ToString() ?? "Null";
            Application.Raise(text, stackTrace ?? "", type);
        }
    }

    public partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;

        internal static void Raise(string text, string stackTrace, LogType type)
        {
            LogCallback main = logMessageReceived, threaded = logMessageReceivedThreaded;
            // Unity writes every message to its player log whether or not anyone listens, but this
            // stub prints to the console only when no listener is registered, with plain logs
            // going to standard output and every other type to standard error.
            if (main == null && threaded == null)
            {
                (type == LogType.Log ? Console.Out : Console.Error).WriteLine(text);
                return;
            }
            threaded?.Invoke(text, stackTrace, type);
            // Unity raises logMessageReceived only for messages logged on the main thread, but
            // this stub raises it on whatever thread logs, right after the threaded listeners.
            main?.Invoke(text, stackTrace, type);
        }

        // the engine's quit: the quitting listeners run
        public static void Quit() => quitting?.Invoke();

        static string s_root;
        // folder under which the engine keeps its data; a host may set it before the plug-ins start
        public static string dataRoot
        {
            get => s_root ?? (s_root = Path.Combine(Path.GetTempPath(), "unity-standin"));
            set => s_root = value;
        }
        public static string persistentDataPath { get { string p = Path.Combine(dataRoot, "persistent"); Directory.CreateDirectory(p); return p; } }
        public static string dataPath { get { string p = Path.Combine(dataRoot, "valheim_Data"); Directory.CreateDirectory(p); return p; } }
        // a host running as a dedicated server sets this
        public static bool isBatchMode { get; set; }
        /// <summary>
        /// Unity reports the build's real platform, including server and editor kinds, but this
        /// stub gives only WindowsPlayer or LinuxPlayer.
        /// </summary>
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;
        public static int targetFrameRate { get; set; } = -1;
    }

    public partial class SystemInfo
    {
        static Rendering.GraphicsDeviceType? s_device;
        // no device in batch mode unless the host names one
        public static Rendering.GraphicsDeviceType graphicsDeviceType
        {
            get => s_device ?? (Application.isBatchMode ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Vulkan);
            // In Unity this property is read-only, and the setter exists only in this stub.
            set => s_device = value;
        }
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        // the stand-in's Graphics.CopyTexture copies texture regions
        public static Rendering.CopyTextureSupport copyTextureSupport => Rendering.CopyTextureSupport.Basic;
    }

    public partial class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static int vSyncCount { get; set; } = 1;
    }

    public partial struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }
    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
    }
    public partial class Screen
    {
        /// <summary>
        /// This stub always gives 1920 by 1080 at 60 Hz, where Unity reports the current display
        /// mode.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
    }

    public partial struct LayerMask
    {
        // the engine's built-in layers, then the game's user layers that src names (their numbers are the stand-in's own)
        static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "piece", "vehicle", "item", "effect", "piece_nonsolid", "Default_small" };
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public static string LayerToName(int layer) => layer >= 0 && layer < s_names.Length ? s_names[layer] : "";
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, A = 97, F1 = 282, F12 = 293, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308 }

    // No keyboard: a key counts as held once a host presses it (stand-in only: SetKey), and as down in the next frame only.
    public partial class Input
    {
        static readonly System.Collections.Generic.Dictionary<KeyCode, int> s_held = new System.Collections.Generic.Dictionary<KeyCode, int>();
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (!pressed) s_held.Remove(key);
            else if (!s_held.ContainsKey(key)) s_held[key] = Time.frameCount + 1;
        }
        public static bool GetKey(KeyCode key) => s_held.ContainsKey(key);
        public static bool GetKeyDown(KeyCode key) => s_held.TryGetValue(key, out int frame) && frame == Time.frameCount;
    }

    public partial class GUI
    {
        /// <summary>
        /// This stub draws nothing, where Unity draws the label when it is called from OnGUI.
        /// </summary>
        public static void Label(Rect position, string text) { }
    }
}
