using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RenderTrim
{
    // ===================== VPO memory cleanup deferral (opt-in, driven by the existing Menus setting) =====================
    // VPO's full memory cleanup (UnloadUnusedAssets) runs on its own schedule and stalls the game.
    // This makes its own scheduled unload require a loading screen, the short window right after
    // one, or the menu-stall condition before it runs. If none of these is present, the cleanup
    // waits until one of them is.
    internal static class VpoUnload
    {
        /// <summary>
        /// Both hooks are resolved by name at run time, so either may stay null and is then simply
        /// not patched or replayed.
        /// </summary>
        private static System.Reflection.MethodInfo trigger, cleanup;
        private static Type mmType;
        private static bool pendingTrigger, pendingCleanup, bypass;
        internal static int deferred, ranLater, allowed;

        internal static void Init(Harmony h)
        {
            try
            {
                Type gc = AccessTools.TypeByName("ValheimEngineOptimizer.Modules.GCPatches");
                mmType = AccessTools.TypeByName("ValheimEngineOptimizer.Modules.VPOMemoryManager");
                trigger = gc == null ? null : AccessTools.DeclaredMethod(gc, "TriggerSafeAssetUnload");
                cleanup = mmType == null ? null : AccessTools.DeclaredMethod(mmType, "PerformSafeMemoryCleanup");
                var pre = new HarmonyMethod(typeof(VpoUnload), "TriggerPre") { priority = Priority.First };
                if (trigger != null) h.Patch(trigger, prefix: pre);
                if (cleanup != null) h.Patch(cleanup, prefix: new HarmonyMethod(typeof(VpoUnload), "CleanupPre") { priority = Priority.First });
                Plugin.I.L("VPO unload deferral: GCPatches.TriggerSafeAssetUnload " + (trigger != null ? "patched" : "not found")
                           + ", VPOMemoryManager.PerformSafeMemoryCleanup " + (cleanup != null ? "patched" : "not found"));
            }
            catch (Exception e) { Plugin.I.L("VPO unload deferral patch FAILED: " + e.Message); }
        }

        /// <summary>
        /// Starts true so that the first loading screen of the session counts as a transition and
        /// sets leftLoadingAt when it ends.
        /// </summary>
        private static bool wasLoading = true; // session start = loading -> first load lets the initial assets flow
        /// <summary>
        /// Far in the past, so the after-teleport grace window cannot match before any loading
        /// screen has ended.
        /// </summary>
        private static float leftLoadingAt = -999f;

        /// <summary>
        /// Checks run in order loading, then post-loading grace, then menu stall; the first match
        /// names the reason.
        /// </summary>
        private static bool Allowed(out string why)
        {
            why = null;
            if (Plugin.CleanupLoading()) { why = "loading"; return true; }
            // Right after a loading screen ends (teleport / fade), let VPO run its sweep
            // normally inside this short window instead of deferring it behind the vpoInMenu
            // toggle. vpoTeleportGrace sets the length of that window.
            if (Time.unscaledTime - leftLoadingAt <= Plugin.vpoTeleportGrace.Value) { why = "afterTeleport"; return true; }
            // The menu case needs all of: the setting on, combat factor at or below zero, a
            // blocking screen, and that screen open at least MenuMinOpen.
            if (Plugin.vpoInMenu.Value && Combat.factor <= 0f && Plugin.BlockingScreen()
                && Plugin.I.BlockingFor() >= Plugin.I.MenuMinOpen) { why = "menu:" + Plugin.blockingWhy; return true; }
            return false;
        }

        /// <summary>
        /// bypass is set only while Tick replays a deferred call, so the prefixes let that replay
        /// through instead of deferring it again.
        /// </summary>
        private static bool On { get { return Plugin.Active && Plugin.vpoDeferOn.Value && !bypass; } }

        private static bool TriggerPre()
        {
            // Returning false from a Harmony prefix skips the VPO method; true lets it run
            // unchanged.
            if (!On) return true;
            if (Allowed(out var why)) { allowed++; pendingTrigger = false; Plugin.I.L("VPO asset unload allowed (" + why + ")"); return true; }
            // Repeated calls while already pending are dropped, so deferred counts distinct
            // deferrals rather than every attempt.
            if (!pendingTrigger) { pendingTrigger = true; deferred++; Plugin.I.L("VPO asset unload (GCPatches) DEFERRED - in world"); }
            return false;
        }
        private static bool CleanupPre()
        {
            if (!On) return true;
            if (Allowed(out var why)) { allowed++; pendingCleanup = false; Plugin.I.L("VPO memory cleanup allowed (" + why + ")"); return true; }
            if (!pendingCleanup) { pendingCleanup = true; deferred++; Plugin.I.L("VPO memory cleanup (VPOMemoryManager) DEFERRED - in world"); }
            return false;
        }

        // Release once a loading screen OR a menu stall appears - whichever first.
        internal static void Tick()
        {
            // Must run every tick, even with nothing pending, so the loading-to-world edge is
            // never missed.
            bool now = false;
            try { now = Plugin.CleanupLoading(); } catch { }
            if (wasLoading && !now) leftLoadingAt = Time.unscaledTime; // loading screen just ended
            wasLoading = now;
            if (!pendingTrigger && !pendingCleanup) return;
            // Turning the feature off drops pending work instead of running it later.
            if (!Plugin.Active || !Plugin.vpoDeferOn.Value) { pendingTrigger = pendingCleanup = false; return; }
            // Tick releases only on loading or the menu stall; the post-teleport grace window is
            // not checked here.
            if (!now && !(Plugin.vpoInMenu.Value && Combat.factor <= 0f && Plugin.BlockingScreen() && Plugin.I.BlockingFor() >= Plugin.I.MenuMinOpen)) return;
            bypass = true;
            try
            {
                if (pendingTrigger && trigger != null)
                {
                    // Cleared before Invoke so that a throwing call is not retried on every tick.
                    pendingTrigger = false;
                    trigger.Invoke(null, null);
                    ranLater++;
                    Plugin.I.L("pending VPO asset unload run (" + (now ? "loading" : "menu:" + Plugin.blockingWhy) + ")");
                }
                if (pendingCleanup && cleanup != null)
                {
                    pendingCleanup = false;
                    // PerformSafeMemoryCleanup is an instance method, so it needs the manager's
                    // static Instance; with no instance the pending cleanup is dropped.
                    var inst = mmType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
                    if (inst != null) { cleanup.Invoke(inst, null); ranLater++; Plugin.I.L("pending VPO memory cleanup run (" + (now ? "loading" : "menu:" + Plugin.blockingWhy) + ")"); }
                }
            }
            catch (Exception e) { Plugin.I.L("pending VPO unload failed: " + e.Message); }
            finally { bypass = false; }
        }
    }

    // ===================== Terrain hole fix (opt-in; Menus category) =====================
    // A falling item can build up enough downward velocity between physics steps to tunnel
    // straight through the terrain collider. Items still supported by a piece or vehicle are
    // left alone. Unsupported items below the ground just get snapped back on top of it.
    internal static class ItemSnap
    {
        internal static int snaps, supported;
        /// <summary>
        /// -1 means not yet resolved; GetMask returns 0 when neither layer exists, which skips the
        /// support test.
        /// </summary>
        private static int mask = -1;
        /// <summary>
        /// Prefix: returning false skips the original method for this item, and that happens on
        /// every path except the early exits and exceptions.
        /// </summary>
        internal static bool Pre(ItemDrop __instance)
        {
            if (Plugin.terrainSnapOn == null || !Plugin.terrainSnapOn.Value) return true;
            try
            {
                var zs = ZoneSystem.instance;
                if (zs == null) return true;
                var t = __instance.transform;
                var p = t.position;
                float ground = zs.GetGroundHeight(p);
                // Only items more than 0.5 below the ground height count as fallen through, which
                // leaves slight clipping alone.
                if (p.y - ground < -0.5f)
                {
                    if (mask == -1) mask = LayerMask.GetMask("piece", "vehicle");
                    // Something built still supports it - snapping it to the ground would yank it
                    // off. Only snap truly unsupported items.
                    if (mask != 0 && Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, 1.5f, mask, QueryTriggerInteraction.Ignore)) { supported++; return false; }
                    // Lifted 0.5 above the ground, and the velocity is cleared so the item does
                    // not drop straight back through.
                    p.y = ground + 0.5f;
                    t.position = p;
                    var rb = __instance.GetComponent<Rigidbody>();
                    if (rb) rb.linearVelocity = Vector3.zero;
                    snaps++;
                }
                return false;
            }
            catch { return true; }
        }
    }

    // ===================== Loot-burst auto-stack (Menus category) =====================
    // Even a single enemy death can spawn tens of ItemDrop pickups at once, and vanilla's own
    // AutoStackItems call is scheduled with a delay per item - so each of those pickups keeps
    // the physics simulation working after the burst. Running AutoStackItems once the number of
    // drops passes the threshold collapses them into stacks immediately.
    internal static class LootStack
    {
        internal static int runs, lastCount;
        private static readonly AccessTools.FieldRef<List<ItemDrop>> instances =
            AccessTools.StaticFieldRefAccess<List<ItemDrop>>(AccessTools.DeclaredField(typeof(ItemDrop), "s_instances"));
        private static readonly System.Action<ItemDrop> autoStack =
            AccessTools.MethodDelegate<System.Action<ItemDrop>>(AccessTools.DeclaredMethod(typeof(ItemDrop), "AutoStackItems"));
        // Cached FieldRef - no reflection lookup per postfix call.
        private static readonly AccessTools.FieldRef<ItemDrop, ZNetView> nview =
            AccessTools.FieldRefAccess<ItemDrop, ZNetView>("m_nview");
        internal static void Post(ItemDrop __instance)
        {
            if (Plugin.I == null || !Plugin.stackOn.Value || !Plugin.Active) return;
            try
            {
                // Counts every ItemDrop that exists, not only those from this burst.
                int count = instances().Count;
                lastCount = count;
                if (count <= Plugin.stackThreshold.Value) return;
                // Above 200 drops the count is taken as not coming from a single burst, so nothing
                // is stacked.
                if (count > 200) return; // far past any single burst
                var nv = nview(__instance);
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return; // in MP the owner only
                autoStack(__instance);
                runs++;
            }
            catch { }
        }
    }
}
