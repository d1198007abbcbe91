// Stand-in for VPO's large-scene modules: their settings, the adaptive resolution (GPU budget), the sector scene cache
// on the game's object pass, and the scene LOD optimiser that freezes far LOD groups at their lowest level.
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimEngineOptimizer;

namespace ValheimEngineOptimizer.Modules
{
    public static class LargeSceneConfig
    {
        public static ConfigEntry<bool> AdaptiveResolution, ShadowBudget, SectorCache;
        public static ConfigEntry<float> MinimumRenderScale, ShadowDistance;

        internal static void Bind(ConfigFile c)
        {
            AdaptiveResolution = c.Bind("Large Scene", "Adaptive Resolution", true, "Lower the render scale while frames take longer than the target.");
            MinimumRenderScale = c.Bind("Large Scene", "Minimum Render Scale", 0.75f, "Lowest render scale the adaptive resolution goes to.");
            ShadowBudget = c.Bind("Large Scene", "Shadow Budget", true, "End all shadows at Shadow Distance.");
            ShadowDistance = c.Bind("Large Scene", "Shadow Distance", 80f, "Meters.");
            SectorCache = c.Bind("Large Scene", "Sector Cache", true, "Skip the object pass while the sector and its objects are unchanged.");
        }
    }

    // adaptive resolution: steps the render scale down while frames are slower than the target, back up when faster
    public class SceneGpuBudgetManager : MonoBehaviour
    {
        public static bool GpuTimingsAvailable;
        public static float CurrentScale = 1f;

        private void Update()
        {
            GpuTimingsAvailable = SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
            float scale = 1f;
            if (LargeSceneConfig.AdaptiveResolution.Value && GpuTimingsAvailable)
            {
                float targetMs = 1000f / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60), ms = Time.unscaledDeltaTime * 1000f;
                scale = ms > targetMs * 1.1f ? Mathf.Max(LargeSceneConfig.MinimumRenderScale.Value, CurrentScale - 0.05f)
                    : ms < targetMs * 0.9f ? Mathf.Min(1f, CurrentScale + 0.05f) : CurrentScale;
            }
            if (scale == CurrentScale) return;
            CurrentScale = scale;
            UpscaledFrameBuffer.m_renderScale = scale;
        }
    }

    // sector scene cache: the object pass is skipped while the reference sector and the ZDO count are the same as at
    // the last pass and that pass left every object it found created; it stands down while another mod's prefix is on the pass
    [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
    public static class SectorSceneCache
    {
        public static int skipped;
        static bool standDown;
        static float nextCheck;
        static Vector2s sector;
        static int zdos;

        internal static void Reset()
        {
            skipped = 0;
            standDown = false;
            nextCheck = 0f;
            zdos = -1;
        }

        static bool Prefix(ZNetScene __instance, MethodBase __originalMethod, bool __runOriginal)
        {
            if (!__runOriginal || !LargeSceneConfig.SectorCache.Value || ZNet.instance == null || ZDOMan.instance == null) return __runOriginal;
            if (Time.realtimeSinceStartup >= nextCheck)
            {
                nextCheck = Time.realtimeSinceStartup + 5f;
                bool other = false;
                foreach (Patch p in Harmony.GetPatchInfo(__originalMethod).Prefixes) if (p.owner != VpoPlugin.GUID) other = true;
                if (other != standDown) VpoPlugin.Log.LogInfo("sector scene cache " + (other ? "stands down: another mod patches the object pass" : "on"));
                standDown = other;
            }
            if (standDown) return true;
            Vector2s s = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            int n = ZDOMan.instance.m_objectsByID.Count;
            if (s == sector && n == zdos && AllCreated(__instance)) { skipped++; return false; }
            sector = s;
            zdos = n;
            return true;
        }

        static bool AllCreated(ZNetScene ns)
        {
            foreach (ZDO z in ns.m_tempCurrentObjects) if (!z.Created) return false;
            foreach (ZDO z in ns.m_tempCurrentDistantObjects) if (!z.Created) return false;
            return ns.m_instances.Count == ns.m_tempCurrentObjects.Count + ns.m_tempCurrentDistantObjects.Count;
        }
    }
}

namespace VPO_WATER.Modules.ENGINE
{
    // LOD groups farther than FarDistance from the camera are held at their lowest level and frozen (switched off)
    public class SceneLODOptimizer : MonoBehaviour
    {
        public static float FarDistance;
        static ConfigEntry<float> farSetting;
        float next;

        internal static void Bind(ConfigFile c)
        {
            farSetting = c.Bind("Large Scene", "Scene LOD Far Distance", 110f, "Meters beyond which LOD groups are frozen at their lowest level.");
            FarDistance = farSetting.Value;
        }

        private void Update()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            Camera cam = Camera.main;
            if (cam == null) return;
            foreach (LODGroup g in Object.FindObjectsOfType<LODGroup>())
            {
                bool far = (g.transform.position - cam.transform.position).magnitude > FarDistance;
                if (far != g.enabled) continue;
                LOD[] lods = g.GetLODs();
                for (int i = 0; i < lods.Length - 1; i++)
                    foreach (Renderer r in lods[i].renderers) if (r != null) r.enabled = !far;
                g.enabled = !far;
            }
        }
    }
}
