using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimPerformanceFixes.Lean
{
    // 25. Terrain Edit Protection: terrain-edit objects load before everything else, and an edit on a
    // tile whose edit object is known but not created yet goes into that object.
    internal static class TerrainGuard
    {
        internal static int sFirst, sJoined;
        /// <summary>
        /// A nearby terrain-edit object is known but its zone is not ready yet.
        /// </summary>
        internal static bool waiting;

        private const int KindNone = 0, KindComp = 1, KindModifier = 2;
        // prefab hash -> KindNone/KindComp/KindModifier
        private static readonly Dictionary<int, int> kinds = new Dictionary<int, int>();
        private static readonly List<ZDO> zoneObjs = new List<ZDO>();

        internal static void Patch(Harmony h)
        {
            kinds.Clear();
            var create = AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateObjects", new[] { typeof(List<ZDO>), typeof(List<ZDO>) });
            if (!Lean.StandDown(create, "terrain edit protection"))
                // Ahead of SpawnBudget's object budget, which is also a first prefix.
                h.Patch(create, prefix: new HarmonyMethod(typeof(TerrainGuard), "FirstPre")
                { priority = Priority.First, before = new[] { "vpf.ValheimPerformanceFixes.SpawnBudget" } });
            var get = AccessTools.DeclaredMethod(typeof(Heightmap), "GetAndCreateTerrainCompiler");
            if (!Lean.StandDown(get, "terrain edit protection"))
                h.Patch(get, prefix: new HarmonyMethod(typeof(TerrainGuard), "JoinPre"));
        }

        private static int Kind(ZNetScene ns, int hash)
        {
            int k;
            if (kinds.TryGetValue(hash, out k)) return k;
            GameObject p = ns.GetPrefab(hash);
            k = p == null ? KindNone
                : p.GetComponent<TerrainComp>() != null ? KindComp
                : p.GetComponent<TerrainModifier>() != null ? KindModifier : KindNone;
            kinds[hash] = k;
            return k;
        }

        // Terrain-edit objects among the nearby ones are created now, each as soon as its zone is ready.
        private static void FirstPre(ZNetScene __instance, List<ZDO> currentNearObjects)
        {
            if (!Lean.firstOn.Value || currentNearObjects == null) { waiting = false; return; }
            bool wait = false;
            for (int i = 0; i < currentNearObjects.Count; i++)
            {
                ZDO z = currentNearObjects[i];
                if (z.Created || Kind(__instance, z.GetPrefab()) == KindNone) continue;
                if (!ZoneSystem.instance.IsZoneReadyForType(z.GetSector(), z.Type)) { wait = true; continue; }
                if (__instance.CreateObject(z) != null) sFirst++;
            }
            waiting = wait;
        }

        // Before the game makes a new terrain-edit object for a tile, the tile's own one is created
        // when it is known but not created yet; the game then finds it and adds the edit to it.
        private static void JoinPre(Heightmap __instance)
        {
            if (!Lean.joinOn.Value) return;
            ZNetScene ns = ZNetScene.instance;
            if (ns == null || ZDOMan.instance == null) return;
            Vector3 pos = __instance.transform.position;
            if (TerrainComp.FindTerrainCompiler(pos) != null) return;
            zoneObjs.Clear();
            ZDOMan.instance.FindObjects(ZoneSystem.GetZone(pos), zoneObjs);
            for (int i = 0; i < zoneObjs.Count; i++)
            {
                ZDO z = zoneObjs[i];
                if (z.Created || Kind(ns, z.GetPrefab()) != KindComp) continue;
                if (Heightmap.FindHeightmap(z.GetPosition()) != __instance) continue;
                if (ns.CreateObject(z) != null) { sJoined++; break; }
            }
            zoneObjs.Clear();
        }
    }
}
