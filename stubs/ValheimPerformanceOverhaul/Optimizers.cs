// Stand-in for VPO's render-side optimisers: grass (its patch on ClutterSystem.Awake), particles (its patch on
// ZNetScene.CreateObject and the per-system tag that culls emission by distance), layer cull distances and light culling.
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    [HarmonyPatch(typeof(ClutterSystem), "Awake")]
    public static class VegetationOptimizerPatches
    {
        public static ConfigEntry<bool> Enabled;
        public static float ClutterDistanceScale = 0.85f;
        public static float ClutterAmountScale = 0.8f;

        static void Postfix(ClutterSystem __instance)
        {
            if (!Enabled.Value) return;
            __instance.m_distance *= ClutterDistanceScale;
            __instance.m_amountScale *= ClutterAmountScale;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    public static class ParticleOptimizerPatches
    {
        public static ConfigEntry<bool> Enabled;

        // every particle system of a new object gets the tag
        static void Postfix(GameObject __result)
        {
            if (!Enabled.Value || __result == null) return;
            foreach (ParticleSystem ps in __result.GetComponentsInChildren<ParticleSystem>(true))
                if (ps.GetComponent<VPOParticleOptimizerTag>() == null) ps.gameObject.AddComponent<VPOParticleOptimizerTag>();
        }
    }

    // emission off beyond 80 m from the camera, its rate lerped down to 40% toward that distance
    public class VPOParticleOptimizerTag : MonoBehaviour
    {
        const float CullDistance = 80f;
        ParticleSystem ps;
        float rate;

        private void Awake()
        {
            ps = GetComponent<ParticleSystem>();
            rate = ps.emission.rateOverTimeMultiplier;
        }

        private void Update()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            float d = (transform.position - cam.transform.position).magnitude;
            var em = ps.emission;
            em.enabled = d <= CullDistance;
            em.rateOverTimeMultiplier = rate * Mathf.Lerp(1f, 0.4f, d / CullDistance);
        }
    }

    // sets the Default_small layer's cull distance on each new main camera
    public class RenderOptimizer : MonoBehaviour
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> DefaultLayerCullDistance;
        Camera done;

        private void Update()
        {
            Camera cam = Camera.main;
            if (!Enabled.Value || cam == null || cam == done) return;
            done = cam;
            float[] d = cam.layerCullDistances;
            d[LayerMask.NameToLayer("Default_small")] = DefaultLayerCullDistance.Value;
            cam.layerCullDistances = d;
        }
    }

    // keeps a culling sphere for each light (its position and range), refreshed every frame as lights move
    public class VPOLightCullingManager : MonoBehaviour
    {
        public readonly List<(Vector3 center, float radius)> spheres = new List<(Vector3, float)>();

        private void LateUpdate()
        {
            spheres.Clear();
            foreach (Light l in Object.FindObjectsOfType<Light>()) spheres.Add((l.transform.position, l.range));
        }
    }
}
