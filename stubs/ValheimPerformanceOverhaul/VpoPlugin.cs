// Stand-in for ValheimPerformanceOverhaul (VPO): the plug-in class; its Awake binds its settings, applies its patches
// under its GUID and starts its managers.
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ValheimEngineOptimizer.Modules;
using VPO_WATER.Modules.ENGINE;

namespace ValheimEngineOptimizer
{
    [BepInPlugin(GUID, "ValheimPerformanceOverhaul", "1.0.0")]
    public class VpoPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.Skarif.ValheimPerformanceOverhaul_WATER";
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            LargeSceneConfig.Bind(Config);
            SectorSceneCache.Reset();
            VegetationOptimizerPatches.Enabled = Config.Bind("Vegetation", "Enabled", true, "Draw grass nearer and thinner.");
            ParticleOptimizerPatches.Enabled = Config.Bind("Particles", "Enabled", true, "Tag the particle systems of new objects so their emission is culled by distance.");
            RenderOptimizer.Enabled = Config.Bind("Render", "Enabled", true, "Set the camera's small-object layer cull distance.");
            RenderOptimizer.DefaultLayerCullDistance = Config.Bind("Render", "Default Layer Cull Distance", 140f, "Meters for the Default_small layer.");
            GCPatches.Bind(Config);
            VPOMemoryManager.Bind(Config);
            SceneLODOptimizer.Bind(Config);
            new Harmony(GUID).PatchAll(typeof(VpoPlugin).Assembly);
            gameObject.AddComponent<SceneGpuBudgetManager>();
            gameObject.AddComponent<SceneLODOptimizer>();
            gameObject.AddComponent<RenderOptimizer>();
            gameObject.AddComponent<VPOLightCullingManager>();
            gameObject.AddComponent<VPOMemoryManager>();
        }

        private void Update()
        {
            // the shadow budget: no shadow is drawn beyond its distance
            if (LargeSceneConfig.ShadowBudget.Value) UnityEngine.QualitySettings.shadowDistance = LargeSceneConfig.ShadowDistance.Value;
            GCPatches.Tick();
        }
    }
}
