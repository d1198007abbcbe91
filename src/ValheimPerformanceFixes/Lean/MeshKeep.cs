using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimPerformanceFixes.Lean
{
    // 21. Terrain Mesh Reuse: a tile rebuilt from exactly the same heights, size and biomes keeps the
    // collision and render meshes it already has.
    internal static class MeshKeep
    {
        internal static int sColKept, sRenKept, sColBuilt, sRenBuilt, sForgot;
        /// <summary>
        /// True while another mod patches a rebuild method (found by the 2 s re-check). Vanilla
        /// rebuilds run then and nothing is remembered.
        /// </summary>
        internal static bool Paused;

        private static bool live;
        private static MethodInfo colM, renM;
        private static readonly Dictionary<Heightmap, Kept> kept = new Dictionary<Heightmap, Kept>();
        private static readonly List<Heightmap> keptGone = new List<Heightmap>();

        // What a tile's meshes were built from.
        private sealed class Kept
        {
            public float[] heights;
            public int width;
            public float scale;
            public Heightmap.Biome[] biomes;
            public Mesh col;
            public float[] renHeights;
            public Mesh ren;
            /// <summary>
            /// Set when the collision mesh was kept, and used up by the render rebuild that follows
            /// it in the same tile rebuild.
            /// </summary>
            public bool colOk;
        }

        internal static void Patch(Harmony h)
        {
            colM = AccessTools.DeclaredMethod(typeof(Heightmap), "RebuildCollisionMesh");
            renM = AccessTools.DeclaredMethod(typeof(Heightmap), "RebuildRenderMesh");
            // Another mod on either rebuild (a terrain mesh cache, for example) turns the feature off.
            if (Lean.StandDown(colM, "terrain mesh reuse") || Lean.StandDown(renM, "terrain mesh reuse"))
            {
                colM = renM = null;
                return;
            }
            live = Lean.meshOn.Value;
            kept.Clear();
            Paused = false;
            Lean.meshOn.SettingChanged += (s, e) => { live = Lean.meshOn.Value; kept.Clear(); };
            h.Patch(colM, prefix: new HarmonyMethod(typeof(MeshKeep), "ColPre"), postfix: new HarmonyMethod(typeof(MeshKeep), "ColPost"));
            h.Patch(renM, prefix: new HarmonyMethod(typeof(MeshKeep), "RenPre"), postfix: new HarmonyMethod(typeof(MeshKeep), "RenPost"));
            // Clear empties the meshes but keeps the objects, so the tile's next build is a full one.
            var clear = AccessTools.DeclaredMethod(typeof(Heightmap), "Clear");
            if (clear != null) h.Patch(clear, postfix: new HarmonyMethod(typeof(MeshKeep), "ClearPost"));
            var load = AccessTools.DeclaredMethod(typeof(TerrainComp), "Load");
            var save = AccessTools.DeclaredMethod(typeof(TerrainComp), "Save");
            var gone = AccessTools.DeclaredMethod(typeof(TerrainComp), "OnDestroy");
            if (load != null && save != null && gone != null)
            {
                h.Patch(load, postfix: new HarmonyMethod(typeof(MeshKeep), "EditPost"));
                h.Patch(save, postfix: new HarmonyMethod(typeof(MeshKeep), "EditPost"));
                h.Patch(gone, prefix: new HarmonyMethod(typeof(MeshKeep), "EditPost"));
            }
            else Lean.L("terrain mesh reuse: terrain-edit methods not found - only the height compare decides");
            Lean.L("terrain mesh reuse patched (enabled=" + live + ")");
        }

        private static bool ColPre(Heightmap __instance, out bool __state, bool __runOriginal)
        {
            __state = false;
            // Another prefix cancelled the rebuild, so nothing is kept or remembered either.
            if (!__runOriginal) return false;
            if (!live || Paused) return true;
            Kept k;
            if (!kept.TryGetValue(__instance, out k)) return true;
            k.colOk = false;
            // The mesh must still be the one built last time (another path may have replaced or
            // destroyed it).
            if (k.col == null || k.col != __instance.m_collisionMesh || !Same(k, __instance)) return true;
            k.colOk = true;
            sColKept++;
            __state = true;
            return false;
        }

        private static void ColPost(Heightmap __instance, bool __state)
        {
            if (__state || !live || Paused) return;
            Kept k = Get(__instance);
            k.heights = Copy(__instance.m_heights, k.heights);
            k.width = __instance.m_width;
            k.scale = __instance.m_scale;
            k.biomes = __instance.m_cornerBiomes == null ? null : (Heightmap.Biome[])__instance.m_cornerBiomes.Clone();
            k.col = __instance.m_collisionMesh;
            k.colOk = false;
            sColBuilt++;
        }

        private static bool RenPre(Heightmap __instance, out bool __state, bool __runOriginal)
        {
            __state = false;
            if (!__runOriginal) return false;
            if (!live || Paused) return true;
            Kept k;
            if (!kept.TryGetValue(__instance, out k)) return true;
            bool colOk = k.colOk;
            k.colOk = false;
            // The render mesh only follows a collision mesh kept in this same rebuild.
            if (!colOk || k.ren == null || k.ren != __instance.m_renderMesh) return true;
            if (Lean.renCheckOn.Value && !SameHeights(k.renHeights, __instance.m_heights)) return true;
            sRenKept++;
            __state = true;
            return false;
        }

        private static void RenPost(Heightmap __instance, bool __state)
        {
            if (__state || !live || Paused) return;
            Kept k = Get(__instance);
            k.renHeights = Copy(__instance.m_heights, k.renHeights);
            k.ren = __instance.m_renderMesh;
            sRenBuilt++;
        }

        // Terrain-edit data loaded, saved or gone: the tile's next rebuild is a full one.
        private static void EditPost(TerrainComp __instance)
        {
            if (!Lean.editForgetOn.Value || kept.Count == 0) return;
            Heightmap hm = __instance.m_hmap;
            if (!ReferenceEquals(hm, null) && kept.Remove(hm)) sForgot++;
        }

        private static void ClearPost(Heightmap __instance)
        {
            if (kept.Count > 0) kept.Remove(__instance);
        }

        private static Kept Get(Heightmap hm)
        {
            Kept k;
            if (!kept.TryGetValue(hm, out k)) kept[hm] = k = new Kept();
            return k;
        }

        private static bool Same(Kept k, Heightmap hm)
        {
            if (k.width != hm.m_width || k.scale != hm.m_scale) return false;
            var b = hm.m_cornerBiomes;
            if ((k.biomes == null) != (b == null)) return false;
            if (b != null)
            {
                if (b.Length != k.biomes.Length) return false;
                for (int i = 0; i < b.Length; i++) if (b[i] != k.biomes[i]) return false;
            }
            return SameHeights(k.heights, hm.m_heights);
        }

        // Exact compare: any height change rebuilds.
        private static bool SameHeights(float[] a, float[] h)
        {
            if (a == null || h == null || a.Length != h.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != h[i]) return false;
            return true;
        }

        private static float[] Copy(float[] h, float[] into)
        {
            if (h == null) return null;
            if (into == null || into.Length != h.Length) into = new float[h.Length];
            Array.Copy(h, into, h.Length);
            return into;
        }

        // Every 2 s from the Runner: drops destroyed tiles and, with LateConflictCheck, pauses while
        // another mod patches a rebuild method.
        internal static void Recheck()
        {
            if (kept.Count > 0)
            {
                keptGone.Clear();
                foreach (var kv in kept) if (kv.Key == null) keptGone.Add(kv.Key);
                for (int i = 0; i < keptGone.Count; i++) kept.Remove(keptGone[i]);
            }
            if (colM == null) return;
            // Off = checked once at start only, so a pause found later no longer applies.
            bool rival = false;
            var others = new List<string>();
            if (Lean.lateOn.Value)
            {
                others.AddRange(PatchGuard.Rivals(colM, true, true));
                foreach (string r in PatchGuard.Rivals(renM, true, true)) if (!others.Contains(r)) others.Add(r);
                rival = others.Count > 0;
            }
            if (rival == Paused) return;
            Paused = rival;
            kept.Clear();
            Lean.L(rival
                ? "terrain mesh reuse paused: the terrain rebuild is also changed by " + string.Join(", ", others)
                : "terrain mesh reuse resumed");
        }
    }
}
