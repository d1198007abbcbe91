/*
 * Sets up the plugin. On Awake it binds every feature, diagnostics and pacing setting into static
 * config entries, creates one Harmony instance and hands it to DNS.Init. On Update it calls
 * DNS.LogStats once per 60 seconds of real time while LogStats is enabled. The entries are
 * internal static, so other types in this assembly can read them without a Plugin reference. An
 * exception from DNS.Init is logged and swallowed, so Awake finishes and the Update timer keeps
 * running either way.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimPerformanceFixes;

namespace DropNSpawnCache
{
    public class Plugin : ModuleBehaviour
    {
        /// <summary>
        /// Set from the BepInEx Logger in Awake; null until Awake has run.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Static fields, so each entry is shared across the assembly and only holds a value after
        /// Awake has bound it; cStats also gates the periodic summary in Update.
        /// </summary>
        internal static ConfigEntry<bool> cSig, cPick, cNull, cStats;
        /// <summary>
        /// Numeric settings: cSlice and cDeferSec are range-limited by an AcceptableValueRange when
        /// bound, while cRevalidate and cSyncFrameMs have no range.
        /// </summary>
        internal static ConfigEntry<float> cRevalidate, cSlice, cDeferSec, cSyncFrameMs;
        /// <summary>
        /// Read through .Value, so a setting changed at run time is seen on the next read rather
        /// than only at startup.
        /// </summary>
        internal static ConfigEntry<bool> cPace, cDefer, cSyncBehind, cPauseBuilds, cSyncMeasure;
        private Harmony h;
        /// <summary>
        /// Real-time deadline for the next stats line; it starts at 0, so the first Update with
        /// LogStats on logs at once.
        /// </summary>
        private float nextStats;

        private void Awake()
        {
            Log = Logger;
            // Every entry is bound before DNS.Init is called, so none of these statics is still
            // null when it runs.
            cSig = Config.Bind("Optional - DropNSpawn Cache - Features", "CacheSignatures", true,
                "Cache DropNSpawn object-domain prefab signatures (invalidated when ZNetScene/ObjectDB prefab lists change, on DropNSpawn game-data refresh, and every RevalidateSeconds).");
            cRevalidate = Config.Bind("Optional - DropNSpawn Cache - Features", "RevalidateSeconds", 30f, "Force a real signature recompute at most this often (safety net). 0 = never.");
            cPick = Config.Bind("Optional - DropNSpawn Cache - Features", "SkipRedundantPickableReconcile", true,
                "Skip queuing live reconcile for freshly spawned Pickables whose prefab only has unconditional Pickable overrides and whose values already match the configured prefab.");
            cNull = Config.Bind("Optional - DropNSpawn Cache - Features", "GuardCloneDropTable", true,
                "Return null / empty copy instead of throwing when DropNSpawn snapshots a null DropTable.");
            cStats = Config.Bind("Optional - DropNSpawn Cache - Diagnostics", "LogStats", true, "Log a one-line counter summary every 60 s while counters change.");
            cSyncMeasure = Config.Bind("Optional - DropNSpawn Cache - Diagnostics", "MeasureSyncPasses", false,
                "Time DropNSpawn's config sync passes (synced payload, game-data refresh, config / rule reloads) and log those of 8 ms or more (at most 60 lines). Patches them, so off by default.");
            cPace = Config.Bind("Optional - DropNSpawn Cache - Pacing", "PaceRuntimeWork", true,
                "1.0.1: DropNSpawn's per-frame runtime work (payload sync, snapshot build, reconcile) has a 1 ms target but a single step can take much longer. After a frame where it took longer than RefreshSliceMs, skip it for ceil(took/RefreshSliceMs) frames so slow steps do not stack into a stutter. Never paces while loading or with no local player.");
            // The range makes BepInEx clamp stored values into 2..50 ms, so a configured 0 or 100
            // becomes 2 or 50.
            cSlice = Config.Bind("Optional - DropNSpawn Cache - Pacing", "RefreshSliceMs", 8f,
                new ConfigDescription("Per-frame cost above which the following frames are skipped.", new AcceptableValueRange<float>(2f, 50f)));
            cDefer = Config.Bind("Optional - DropNSpawn Cache - Pacing", "DeferUntilAfterSpawn", false,
                "1.0.1: skip DropNSpawn runtime work entirely until DeferSec after the local player spawns (and after each teleport). Off by default: work queued during load then runs a few seconds later.");
            cDeferSec = Config.Bind("Optional - DropNSpawn Cache - Pacing", "DeferSec", 3f,
                new ConfigDescription("Seconds after spawn/teleport for DeferUntilAfterSpawn.", new AcceptableValueRange<float>(0f, 30f)));
            cSyncBehind = Config.Bind("Optional - DropNSpawn Cache - Pacing", "RunSyncBehindLoadingScreen", true,
                "While the loading screen is kept black for DropNSpawn's sync (RenderTrim's HoldForDropNSpawnSync), run its queued runtime work at once instead of pacing it: more passes in the same frame, up to SyncFrameMs, so the work finishes behind the black screen.");
            cSyncFrameMs = Config.Bind("Optional - DropNSpawn Cache - Pacing", "SyncFrameMs", 20f,
                "Time per frame RunSyncBehindLoadingScreen may spend on DropNSpawn's runtime work (at most 500 passes a frame).");
            cPauseBuilds = Config.Bind("Optional - DropNSpawn Cache - Pacing", "PauseForWorldBuilds", true,
                "Skip DropNSpawn's runtime work in frames where the world is being built (terrain / zones finishing), at most 300 frames in a row, so the two do not land in the same frame.");
            // One Harmony instance with this id, kept in a field and passed to DNS.Init.
            h = new Harmony("vpf.ValheimPerformanceFixes.DropNSpawnCache");
            // A failure here is only logged: Awake still completes and Update still calls
            // DNS.LogStats every 60 s.
            try { DNS.Init(h); }
            catch (Exception ex) { Log.LogError("init failed, plugin inactive: " + ex); }
        }

        private void Update()
        {
            // realtimeSinceStartup ignores Time.timeScale, so the 60 s interval is wall-clock
            // time.
            if (!cStats.Value || Time.realtimeSinceStartup < nextStats) return;
            nextStats = Time.realtimeSinceStartup + 60f;
            DNS.LogStats();
        }
    }
}
