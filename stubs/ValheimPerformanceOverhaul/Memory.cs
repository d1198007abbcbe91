// Stand-in for VPO's memory modules: its GC control (the asset unload it runs every 300 s), and its memory
// manager with the cleanup it runs every 10 minutes.
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    public static class GCPatches
    {
        public static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> UnloadEverySec;
        static float last;

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("GC", "Enabled", true, "Unload unused assets on a schedule.");
            UnloadEverySec = c.Bind("GC", "Asset Unload Interval", 300f, "Seconds between asset unloads.");
            last = Time.unscaledTime;
        }

        internal static void Tick()
        {
            if (!Enabled.Value || Time.unscaledTime - last < UnloadEverySec.Value) return;
            last = Time.unscaledTime;
            TriggerSafeAssetUnload();
        }

        public static void TriggerSafeAssetUnload()
        {
            Resources.UnloadUnusedAssets();
            ValheimEngineOptimizer.VpoPlugin.Log.LogInfo("unused assets unloaded");
        }
    }

    public class VPOMemoryManager : MonoBehaviour
    {
        public static VPOMemoryManager Instance { get; private set; }
        internal static ConfigEntry<float> CleanupEverySec;
        float last;

        internal static void Bind(ConfigFile c) =>
            CleanupEverySec = c.Bind("Memory", "Cleanup Interval", 600f, "Seconds between memory cleanups.");

        private void Awake()
        {
            Instance = this;
            last = Time.unscaledTime;
        }

        private void Update()
        {
            if (Time.unscaledTime - last < CleanupEverySec.Value) return;
            last = Time.unscaledTime;
            PerformSafeMemoryCleanup();
        }

        public void PerformSafeMemoryCleanup()
        {
            Resources.UnloadUnusedAssets();
            System.GC.Collect();
            ValheimEngineOptimizer.VpoPlugin.Log.LogInfo("memory cleaned up");
        }
    }
}
