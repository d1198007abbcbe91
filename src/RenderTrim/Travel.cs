/*
 * Installs three independent Harmony patches, each bound to its own config switches and each
 * installed through Hook, so an exception while patching one is logged and leaves the others in
 * place. Before patching, StandDown checks whether other mods change the same method and skips
 * that feature when any do. At run time each feature checks its switch and Plugin.Active on every
 * call. On its first exception it sets its own dead flag, after which it runs vanilla code for the
 * rest of the session. Counters kept by all three are reported by Stats.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using ValheimPerformanceFixes;

namespace RenderTrim
{
    // Travel:
    //
    //  1. Map fog upload (Minimap.Explore). The single Texture2D.Apply() in Explore is
    //     replaced by FogApply. When the Explore rectangle is known (Prefix) and the
    //     texture is small, mip-less and readable, that rectangle is copied into a
    //     mip-less staging texture, uploaded alone and copied on the GPU with
    //     CopyTexture. Otherwise - no rectangle, a large texture, or no CopyTexture
    //     support - it does exactly what vanilla did.
    //  2. Distant terrain. TerrainLod.RebuildAllHeightmaps rebuilds every heightmap in
    //     one frame. Rebuild a few tiles per frame through the vanilla RebuildHeightmap
    //     until all are done.
    //  3. Grass. GeneratePatches(rebuildAll, center) rebuilds the whole patch grid in
    //     one frame after teleports, terrain changes and dungeon exit. Build it
    //     nearest-first over a few frames instead.
    internal static class Travel
    {
        /// <summary>
        /// The prefixes read .Value on every call, so switching a feature in the config takes
        /// effect without re-patching.
        /// </summary>
        static ConfigEntry<bool> fogOn, lodOn, grassOn;
        static ConfigEntry<int> lodTiles, grassPasses;
        static Action<string> L;

        // --- 1. map fog ---
        static MethodBase exploreM;
        /// <summary>
        /// fogOk records whether the transpiler replaced the Apply call. fogDead is set after the
        /// first exception in FogApply and is never cleared, which stops FogPre from marking any
        /// rectangle again.
        /// </summary>
        static bool fogOk, fogDead;
        /// <summary>
        /// Side length of the staging texture, and the largest rectangle width or height that may
        /// be uploaded partially.
        /// </summary>
        const int MaxRect = 256;
        /// <summary>
        /// Inclusive texel bounds of the area Explore is about to change, written by FogPre and
        /// used once by FogApply; rectSet says whether they are valid for the current call.
        /// </summary>
        static int rx0, ry0, rx1, ry1;
        static bool rectSet;
        static HarmonyLib.AccessTools.FieldRef<Minimap, float> pixelSize;
        static HarmonyLib.AccessTools.FieldRef<Minimap, int> texSize;
        static Texture2D staging;
        /// <summary>
        /// Upload counters shown by Stats; sinceFull counts partial-eligible calls since the last
        /// forced full upload.
        /// </summary>
        static int fogFull, fogPartial, sinceFull;

        // --- 2. distant terrain ---
        static FieldInfo fHms, fState, fHmState;
        static MethodInfo mRebuild;
        /// <summary>
        /// doneVal is the boxed Done value written back into m_heightmapState; doneInt is what each
        /// tile's state is compared against.
        /// </summary>
        static object doneVal;
        /// <summary>
        /// lodSpread counts spreads started, not frames spent spreading.
        /// </summary>
        static int doneInt, lodSpread;
        /// <summary>
        /// Set after the first exception in LodRebuildPre; every later call then goes straight to
        /// vanilla.
        /// </summary>
        static bool lodDead;
        /// <summary>
        /// TerrainLod instances whose rebuild is still being spread; LodReadyPre changes results
        /// only for these.
        /// </summary>
        static readonly HashSet<TerrainLod> spreading = new HashSet<TerrainLod>();

        // --- 3. grass ---
        static Action<ClutterSystem, bool, Vector3> genPatches;
        static HarmonyLib.AccessTools.FieldRef<ClutterSystem, bool> forceRebuild, menuHack;
        /// <summary>
        /// inSpread is true only inside GrassPre's pass loop. It stops nested rebuild-all calls
        /// from starting another spread and limits VegPost's counting to that loop.
        /// </summary>
        static bool inSpread, grassDead;
        /// <summary>
        /// made is the patch count of the current pass; grassSpread counts frames that asked for
        /// another full rebuild.
        /// </summary>
        static int made, grassSpread;

        internal static void Init(ConfigFile c, Harmony h, Action<string> log)
        {
            L = log;
            fogOn = c.Bind("13. Map Fog", "PartialUpload", true,
                "When walking reveals new map area, send only the small changed square of the fog texture " +
                "to the graphics card instead of the whole texture (vanilla re-sends all of it several times " +
                "a second while exploring). Falls back to the vanilla full upload by itself if anything is unusual.");
            lodOn = c.Bind("14. Distant Terrain", "SpreadRebuild", true,
                "When you travel far enough that the far-away terrain has to be rebuilt, rebuild a few tiles " +
                "per frame instead of all of them in one frame (a hitch while running, riding or sailing). " +
                "The far terrain finishes updating within a few frames.");
            lodTiles = c.Bind("14. Distant Terrain", "TilesPerFrame", 3,
                new ConfigDescription("How many far-terrain tiles to rebuild per frame. Higher = finishes sooner but a bigger single-frame cost. 9 or more = all at once (vanilla).",
                    new AcceptableValueRange<int>(1, 9)));
            grassOn = c.Bind("3b. Grass", "SpreadFullRebuild", true,
                "After a teleport, a terrain change or coming out of a dungeon, the game rebuilds ALL grass " +
                "around you in one frame. Build it nearest-first over a few frames instead.");
            grassPasses = c.Bind("3b. Grass", "FullRebuildPatchesPerFrame", 8,
                new ConfigDescription("Grass patches built per frame while that full rebuild is spread out. Higher = grass fills in sooner, bigger single-frame cost.",
                    new AcceptableValueRange<int>(1, 64), new ConfigurationManagerAttributes { IsAdvanced = true }));

            // Each feature is patched inside Hook, so a reflection or patching failure in one is
            // logged and does not stop the later ones.
            Hook(h, "map fog partial upload", FogPatch);
            Hook(h, "distant terrain spread rebuild", LodPatch);
            Hook(h, "grass spread full rebuild", GrassPatch);
        }

        static void Hook(Harmony h, string what, Action<Harmony> f)
        {
            try { f(h); }
            catch (Exception e) { L("[Travel] " + what + " patch FAILED: " + e.Message); }
        }

        /// <summary>
        /// Logs every other patch owner of m for diagnostics. It returns true, telling the caller
        /// to skip its own patch, when PatchGuard.Rivals reports any; the two flags are passed
        /// through to Rivals.
        /// </summary>
        static bool StandDown(MethodBase m, string what, bool prefixes, bool transpilers)
        {
            List<string> rivals = PatchGuard.Rivals(m, prefixes, transpilers);
            List<string> others = PatchGuard.Others(m);
            if (others.Count > 0)
                L("[Travel] patch audit: " + PatchGuard.Name(m) + " is also patched by " + string.Join(", ", others));
            if (rivals.Count == 0) return false;
            L("[Travel] " + what + " stands down: " + PatchGuard.Name(m) + " is also changed by " + string.Join(", ", rivals));
            return true;
        }

        // ---------------- 1. map fog ----------------

        static void FogPatch(Harmony h)
        {
            // Looks up only the Explore(Vector3, float) overload declared on Minimap; if it is
            // missing, the feature stays off without patching.
            exploreM = AccessTools.DeclaredMethod(typeof(Minimap), "Explore",
                new[] { typeof(Vector3), typeof(float) });
            if (exploreM == null) { L("[Travel] Minimap.Explore(Vector3,float) not found - map fog partial upload off"); return; }
            // Only rival transpilers count here (prefixes false), since this feature works by
            // rewriting Explore's body.
            if (StandDown(exploreM, "map fog partial upload", false, true)) return;
            pixelSize = AccessTools.FieldRefAccess<Minimap, float>("m_pixelSize");
            texSize = AccessTools.FieldRefAccess<Minimap, int>("m_textureSize");
            // The transpiler swaps the Apply() in Minimap.Explore for FogApply(tex).
            h.Patch(exploreM, prefix: new HarmonyMethod(typeof(Travel), "FogPre", null) { priority = Priority.Last },
                transpiler: new HarmonyMethod(typeof(Travel), "FogTranspiler", null) { priority = Priority.Last });
            // Harmony runs FogTranspiler during h.Patch, so fogOk is already set when this line
            // logs.
            L("[Travel] map fog partial upload patch " + (fogOk ? "ok" : "NOT applied (vanilla code changed)") + " (enabled=" + fogOn.Value + ")");
        }

        static IEnumerable<CodeInstruction> FogTranspiler(IEnumerable<CodeInstruction> ins)
        {
            // Only the parameterless Apply overload; calls to Apply(bool) or other overloads are
            // not matched.
            MethodInfo apply = AccessTools.Method(typeof(Texture2D), "Apply", Type.EmptyTypes);
            bool ok;
            // Replaces matching call or callvirt instructions with a call to the static FogApply,
            // which takes the same Texture2D off the stack. expected is 1, and the outcome is
            // stored in fogOk.
            var o = PatchGuard.ReplaceCalls(ins,
                ci => (ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call) && Equals(ci.operand, apply),
                AccessTools.Method(typeof(Travel), "FogApply"), expected: 1, what: "Minimap.Explore fog Apply()", log: L, ok: out ok);
            fogOk = ok;
            return o;
        }

        static void FogPre(Minimap __instance, Vector3 p, float radius)
        {
            // Cleared first so a rectangle from an earlier call is never reused. Every early
            // return below leaves it false, which makes FogApply do a full upload.
            rectSet = false;
            if (!fogOn.Value || fogDead || !Plugin.Active) return;
            try
            {
                float ps = pixelSize(__instance);
                int ts = texSize(__instance);
                // Guards the division below against an uninitialised map.
                if (ps <= 0f || ts <= 0) return;
                // Maps world position to texels with world origin at the texture centre. Example:
                // texture size 2048, pixel size 12, p.x 120, radius 50 gives cells ceil(4.17)=5
                // and half 1024. cx is then round(10+1024)=1034, so x runs 1029..1039.
                int cells = (int)Mathf.Ceil(radius / ps);
                int half = ts / 2;
                int cx = Utils.RoundToInt(p.x / ps + half);
                int cy = Utils.RoundToInt(p.z / ps + half);
                // Clamped to the texture. A position far enough off the map puts the start past
                // the end, and rectSet then stays false.
                rx0 = Math.Max(0, cx - cells); ry0 = Math.Max(0, cy - cells);
                rx1 = Math.Min(ts - 1, cx + cells); ry1 = Math.Min(ts - 1, cy + cells);
                rectSet = rx1 >= rx0 && ry1 >= ry0;
            }
            catch { rectSet = false; }
        }

        // Stands in for the Apply() in Explore. Uploads only the rectangle set by FogPre
        // when that is possible, otherwise falls back to the vanilla full Apply().
        static void FogApply(Texture2D tex)
        {
            // Unity's null test also catches a destroyed texture.
            if (!rectSet || tex == null) { Full(tex); return; }
            // The rectangle is single-use: only the Apply right after its FogPre can consume it.
            rectSet = false;
            try
            {
                // Bounds are inclusive, hence the +1; the rectangle 1029..1039 gives width 11.
                int w = rx1 - rx0 + 1, hgt = ry1 - ry0 + 1;
                // Partial upload only for small, readable textures without mipmaps.
                if (w > MaxRect || hgt > MaxRect || tex.mipmapCount > 1 || !tex.isReadable
                    || (SystemInfo.copyTextureSupport & UnityEngine.Rendering.CopyTextureSupport.Basic) == 0)
                { Full(tex); return; }
                // Staging is kept between calls and rebuilt only when the fog texture's format
                // changes, as CopyTexture needs matching formats. It is always MaxRect square,
                // which fits any rectangle that passed the size check.
                if (staging == null || staging.graphicsFormat != tex.graphicsFormat)
                {
                    // The old staging texture is destroyed before it is replaced, so it does not
                    // stay alive.
                    if (staging != null) UnityEngine.Object.Destroy(staging);
                    staging = new Texture2D(MaxRect, MaxRect, tex.graphicsFormat,
                        UnityEngine.Experimental.Rendering.TextureCreationFlags.None) { name = "_vpf fog staging" };
                    staging.wrapMode = TextureWrapMode.Clamp;
                    staging.filterMode = tex.filterMode;
                }
                // sinceFull advances only on calls that passed the checks above. On the 30th such
                // call it resets and the whole texture is uploaded, so 29 partial uploads are
                // followed by one full one.
                if (++sinceFull >= 30) { sinceFull = 0; Full(tex); return; }
                // Reads the changed region from the texture's CPU copy, which is why isReadable is
                // required, and writes it into the bottom-left corner of staging.
                staging.SetPixels(0, 0, w, hgt, tex.GetPixels(rx0, ry0, w, hgt));
                // Uploads staging without recalculating mipmaps and keeps its CPU copy, so
                // SetPixels still works next time.
                staging.Apply(false, false);
                // Copies the w by hgt corner of staging into tex at (rx0, ry0) on the GPU, mip 0
                // and element 0 on both sides. GPU texels outside the rectangle keep what they
                // held after the last upload.
                Graphics.CopyTexture(staging, 0, 0, 0, 0, w, hgt, tex, 0, 0, rx0, ry0);
                fogPartial++;
            }
            catch (Exception e)
            {
                // FogPre sees fogDead and leaves rectSet false, so every later call takes the Full
                // path.
                fogDead = true;
                L("[Travel] map fog partial upload turned itself off (" + e.GetType().Name + ": " + e.Message
                  + ") - vanilla full uploads from now on");
                // The current call still gets a full upload, so this call's change is not lost.
                Full(tex);
            }
        }

        static void Full(Texture2D tex)
        {
            // Null or destroyed textures are skipped and not counted.
            if (tex != null) { tex.Apply(); fogFull++; }
        }

        // ---------------- 2. distant terrain ----------------

        static void LodPatch(Harmony h)
        {
            Type t = typeof(TerrainLod);
            MethodInfo mAll = AccessTools.DeclaredMethod(t, "RebuildAllHeightmaps");
            // Nested per-tile type; the IsTerrainReady and RebuildHeightmap overloads and the
            // m_state field are resolved against it.
            Type holder = AccessTools.Inner(t, "HeightmapWithOffset");
            MethodInfo mReady = holder != null ? AccessTools.DeclaredMethod(t, "IsTerrainReady", new[] { holder }) : null;
            fHms = AccessTools.Field(t, "m_heightmaps");
            fHmState = AccessTools.Field(t, "m_heightmapState");
            fState = holder != null ? AccessTools.Field(holder, "m_state") : null;
            mRebuild = holder != null ? AccessTools.DeclaredMethod(t, "RebuildHeightmap", new[] { holder }) : null;
            // All six members are required; if any is missing, nothing is patched.
            if (mAll == null || mReady == null || fHms == null || fHmState == null || fState == null || mRebuild == null)
            { L("[Travel] TerrainLod members not found - distant terrain spread off"); return; }
            // State is an enum; cache the int once so the prefix compares without allocation.
            doneVal = Enum.Parse(fState.FieldType, "Done");
            doneInt = Convert.ToInt32(doneVal);
            // Rival prefixes or transpilers on either method make the whole feature stand down.
            if (StandDown(mAll, "distant terrain spread", true, true) || StandDown(mReady, "distant terrain spread", true, true)) return;
            h.Patch(mAll, prefix: new HarmonyMethod(typeof(Travel), "LodRebuildPre", null) { priority = Priority.Last });
            h.Patch(mReady, prefix: new HarmonyMethod(typeof(Travel), "LodReadyPre", null) { priority = Priority.Last });
            L("[Travel] distant terrain spread patch ok (enabled=" + lodOn.Value + ", tiles/frame=" + lodTiles.Value + ")");
        }

        /// <summary>
        /// Runs a bounded pass instead of RebuildAllHeightmaps: at most TilesPerFrame tiles not yet
        /// Done are rebuilt through the vanilla per-tile method. Example with 9 tiles and 3 per
        /// frame: the first call rebuilds tiles 0 to 2 and counts 6 pending. Tiles that report Done
        /// are skipped, so later calls move on to the rest.
        /// </summary>
        static bool LodRebuildPre(TerrainLod __instance)
        {
            // Removing the instance ends any LodReadyPre override for it, and returning true lets
            // vanilla rebuild everything at once.
            if (!lodOn.Value || lodDead || !Plugin.Active || lodTiles.Value >= 9) { spreading.Remove(__instance); return true; }
            try
            {
                var hms = fHms.GetValue(__instance) as System.Collections.IList;
                if (hms == null) return true;            // not initialised yet - vanilla handles it
                int spent = 0; int pending = 0;
                object[] arg = new object[1];
                for (int i = 0; i < hms.Count; i++)
                {
                    object hm = hms[i];
                    if (Convert.ToInt32(fState.GetValue(hm)) == doneInt) continue;
                    if (spent < lodTiles.Value) { arg[0] = hm; mRebuild.Invoke(__instance, arg); spent++; }
                    else pending++;
                }
                // No tile is left beyond those handled in this call, so the whole LOD is marked
                // Done and leaves the spreading set.
                if (pending == 0)
                {
                    fHmState.SetValue(__instance, doneVal);
                    spreading.Remove(__instance);
                    return false;
                }
                // HashSet.Add is true only the first time, so lodSpread counts spreads rather than
                // frames. Returning false skips vanilla while tiles remain.
                if (spreading.Add(__instance)) lodSpread++;
                return false;
            }
            catch (Exception e)
            {
                // Clearing spreading stops LodReadyPre from overriding results.
                lodDead = true; spreading.Clear();
                L("[Travel] distant terrain spread turned itself off: " + e.Message);
                return true;                             // vanilla finishes the frame
            }
        }

        // While a spread is in progress, a tile that is already rebuilt counts as ready.
        static bool LodReadyPre(TerrainLod __instance, object __0, ref bool __result)
        {
            // __0 is the tile holder passed to IsTerrainReady. Instances not mid-spread and null
            // tiles get the vanilla answer.
            if (spreading.Count == 0 || !spreading.Contains(__instance) || __0 == null) return true;
            // Only a Done tile forces true and skips vanilla; any other state, or a reflection
            // error, falls through to the original check.
            try { if (Convert.ToInt32(fState.GetValue(__0)) == doneInt) { __result = true; return false; } }
            catch { }
            return true;
        }

        // ---------------- 3. grass ----------------

        static void GrassPatch(Harmony h)
        {
            MethodInfo m = AccessTools.DeclaredMethod(typeof(ClutterSystem), "GeneratePatches",
                new[] { typeof(bool), typeof(Vector3) });
            MethodInfo veg = AccessTools.DeclaredMethod(typeof(ClutterSystem), "GenerateVegPatch");
            if (m == null || veg == null) { L("[Travel] ClutterSystem.GeneratePatches/GenerateVegPatch not found - grass spread off"); return; }
            if (StandDown(m, "grass spread full rebuild", true, true)) return;
            genPatches = AccessTools.MethodDelegate<Action<ClutterSystem, bool, Vector3>>(m, null, true);
            forceRebuild = AccessTools.FieldRefAccess<ClutterSystem, bool>("m_forceRebuild");
            menuHack = AccessTools.FieldRefAccess<ClutterSystem, bool>("m_menuHack");
            h.Patch(m, prefix: new HarmonyMethod(typeof(Travel), "GrassPre", null) { priority = Priority.Last });
            // The postfix on GenerateVegPatch feeds VegPost's count of patches actually created.
            h.Patch(veg, postfix: new HarmonyMethod(typeof(Travel), "VegPost", null) { priority = Priority.Last });
            L("[Travel] grass spread full rebuild patch ok (enabled=" + grassOn.Value + ", patches/frame=" + grassPasses.Value + ")");
        }

        // Counts the vegetation patches made while a spread pass runs.
        static void VegPost(object __result) { if (inSpread && __result != null) made++; }

        static bool GrassPre(ClutterSystem __instance, bool rebuildAll, Vector3 center)
        {
            // Only a full rebuild while a local player exists is spread. Calls made from the pass
            // loop pass rebuildAll false with inSpread true, so they fall straight through to
            // vanilla.
            if (!rebuildAll || inSpread || grassDead || !grassOn.Value || !Plugin.Active
                || Player.m_localPlayer == null) return true;
            try
            {
                if (menuHack(__instance)) return true;   // keep the main-menu one-frame hack intact
                inSpread = true;
                // At least one pass, even if the config value is below its range.
                int passes = Math.Max(1, grassPasses.Value);
                int done = 0;
                bool complete = true;
                // Each pass is one nearest-first GeneratePatches call, and a pass that makes no
                // patch ends the loop with complete false. Example with 8 passes: if pass 5 makes
                // nothing, no further rebuild is requested. If all 8 make patches, forceRebuild is
                // set.
                for (; done < passes; done++)
                {
                    made = 0;
                    genPatches(__instance, false, center);   // rebuildAll=false => nearest-first ordering
                    if (made == 0) { complete = false; break; }
                }
                if (complete)
                {
                    // Every pass made a patch, so more may be missing: ask for another
                    // full rebuild, which continues the spread next frame.
                    forceRebuild(__instance) = true;
                    grassSpread++;
                }
                // Returning false skips the vanilla one-frame rebuild of the whole grid.
                return false;
            }
            catch (Exception e)
            {
                // The first exception disables the feature and this call falls back to vanilla;
                // the finally block still clears inSpread.
                grassDead = true;
                L("[Travel] grass spread turned itself off: " + e.Message);
                return true;
            }
            finally { inSpread = false; }
        }

        /// <summary>
        /// One-line summary of the counters; nothing is reset here.
        /// </summary>
        internal static string Stats()
        {
            return "fog partial=" + fogPartial + " full=" + fogFull + (fogDead ? " (OFF)" : "")
                + " | farTerrainSpreads=" + lodSpread + " | grassSpreadFrames=" + grassSpread;
        }
    }
}
