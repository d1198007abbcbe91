// Stand-in for the Unity engine: asset bundles, Resources, scenes and the garbage collector settings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        internal static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        readonly List<Object> m_assets = new List<Object>();
        public AssetBundle() { lock (s_loaded) s_loaded.Add(this); }
        public bool isStreamedSceneAssetBundle { get; set; }
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() { lock (s_loaded) return s_loaded.Where(Object.IsAlive).ToArray(); }
        public bool Contains(string name) => m_assets.Any(a => a.name == name);
    }

    public partial class Resources
    {
        // every live object of the type, inactive and not in the scene as well
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveObjects().OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.LiveObjects().Where(type.IsInstanceOfType).ToArray();
        public static AsyncOperation UnloadUnusedAssets()
        {
            GC.Collect();
            var op = new AsyncOperation();
            op.MarkDone();
            return op;
        }
    }

    public partial class AsyncOperation
    {
        internal void MarkDone() => Complete();
    }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        public string name { get; internal set; }
        // the scene's top-level game objects (a host can clear the scene with them)
        public GameObject[] GetRootGameObjects() =>
            GameObject.s_all.ToArray().Where(g => Object.IsAlive(g) && g.m_transform.m_parent == null).ToArray();
    }

    public static partial class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { name = "main" };
    }
}

namespace UnityEngine.Scripting
{
    // the engine's GC settings, handed on to the .NET collector where it has a match
    public static partial class GarbageCollector
    {
        public enum Mode { Disabled = 0, Enabled = 1, Manual = 2 }
        static Mode s_mode = Mode.Enabled;
        public static event Action<Mode> GCModeChanged;
        public static Mode GCMode
        {
            get => s_mode;
            set
            {
                if (s_mode == value) return;
                s_mode = value;
                System.Runtime.GCSettings.LatencyMode = value == Mode.Enabled ? System.Runtime.GCLatencyMode.Interactive : System.Runtime.GCLatencyMode.SustainedLowLatency;
                GCModeChanged?.Invoke(value);
            }
        }
        public static bool isIncremental => true;
        public static ulong incrementalTimeSliceNanoseconds { get; set; } = 3000000UL;
        // one slice of collection work; returns true while more would remain (the .NET collector finishes in one go)
        public static bool CollectIncremental(ulong nanoseconds = 0UL)
        {
            if (nanoseconds == 0UL) GC.Collect();
            else GC.Collect(0, GCCollectionMode.Forced, false);
            return false;
        }
    }

}

namespace UnityEngine.Animations
{
    public partial struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }
        public float weight { get; set; }
    }
    public partial interface IConstraint
    {
        void GetSources(List<ConstraintSource> sources);
    }
}
