/*
 * Speeds up two parts of loading through one Harmony instance, and each part is skipped when
 * another owner already has a transpiler or a bool prefix on the methods it touches. Zone set-up
 * is a postfix on ZoneSystem.Update that calls CreateLocalZones through a delegate in a loop,
 * bounded by a zone count and a stopwatch budget, and it only runs while the loading screen is
 * fully opaque. The terrain worker is a transpiler that swaps BuildThread's one Thread.Sleep call
 * for IdleSleep and its one literal 16 for ReadyCap. Both of those run on the worker thread and
 * read the volatile WorkerActive and readyCap, which Sync writes from the config. Stats reports
 * the counters from both parts and clears them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimPerformanceFixes.WorldLoad
{
    /// <summary>
    /// Two things the game still does at its normal pace while the loading screen is up.
    ///
    /// 1. Loading zones.  A postfix on <see cref="ZoneSystem"/>'s Update calls the game's own zone
    ///    creation (<c>CreateLocalZones</c>) several times in a row while the loading screen is fully
    ///    up, within a time budget and a zone limit per frame.  Every object in those zones still
    ///    arrives through the game's own object loading, in the game's own order.
    ///
    /// 2. The terrain worker.  In <c>HeightmapBuilder.BuildThread</c> the pause after each tile is
    ///    taken only when no tile is queued, and the limit of 16 finished tiles is raised to the
    ///    configured number.  Off = vanilla exactly.
    /// </summary>
    internal static class WorldLoad
    {
        internal const string HarmonyId = "vpf.ValheimPerformanceFixes.WorldLoad";
        private const string ZSec = "17. Loading Zones";
        private const string TSec = "18. Terrain Worker";

        private static ConfigEntry<bool> zoneOn, workerOn;
        private static ConfigEntry<float> zoneMs;
        private static ConfigEntry<int> zoneMax, readyTiles;
        /// <summary>
        /// Set first thing in Init, before any patch is applied; ZonePost, the transpiler and
        /// StandDown all log through it.
        /// </summary>
        private static Action<string> L;
        /// <summary>
        /// Written by Sync on the thread that changes config, and read on the terrain worker thread
        /// in IdleSleep and ReadyCap.
        /// </summary>
        internal static volatile bool WorkerActive;
        /// <summary>
        /// sleepOk and capOk are filled by ReplaceCalls' out parameters while Harmony runs
        /// BuildTranspiler during h.Patch.
        /// </summary>
        internal static bool zoneOk, sleepOk, capOk;
        /// <summary>
        /// sBusySkips and sIdleNaps are incremented on the worker thread with Interlocked; the zone
        /// counters are touched only in ZonePost and Stats.
        /// </summary>
        private static int sZones, sZoneFrames, sBusySkips, sIdleNaps;   // counted since the last Stats()
        /// <summary>
        /// A direct delegate to CreateLocalZones, called on every loop turn in ZonePost; it is null
        /// until ZonePatch passes every check.
        /// </summary>
        private static Func<ZoneSystem, Vector3, bool> createLocal;
        private static readonly Stopwatch sw = new Stopwatch();

        internal static void Init(ConfigFile c, Action<string> log)
        {
            L = log;
            zoneOn = c.Bind(ZSec, "Enabled", true,
                "While the black loading screen is fully up (joining a world, portals, respawn), set up the zones around you back to back instead of one zone every 0.1 s. Only the zone ground is sped up; the objects in those zones (player builds included) still load through the game's own object loading in the game's own order. Off = vanilla.");
            zoneMs = c.Bind(ZSec, "BudgetMs", 30f,
                new ConfigDescription("Time per frame that may be spent setting up zones behind the loading screen (the first zone of a frame always runs).",
                    new AcceptableValueRange<float>(5f, 200f)));
            zoneMax = c.Bind(ZSec, "MaxZonesPerFrame", 8,
                new ConfigDescription("Most zones set up in one frame behind the loading screen.",
                    new AcceptableValueRange<int>(1, 64)));
            workerOn = c.Bind(TSec, "Enabled", true,
                "The game's background terrain thread only pauses when it has no tile waiting (vanilla pauses 10 ms after every tile), and keeps finished tiles until they are used instead of throwing away all but the newest 16. Helps loading, portals and fast travel, and a server generating new ground. Off = vanilla.");
            readyTiles = c.Bind(TSec, "ReadyTiles", 128,
                new ConfigDescription("How many finished terrain tiles may wait to be picked up (vanilla 16). About 85 KB each.",
                    new AcceptableValueRange<int>(16, 1024)));
            // Run once before patching, so the transpiled worker sees the configured values from
            // its first tile. The zone settings need no sync because ZonePost reads them every
            // frame.
            Sync();
            workerOn.SettingChanged += delegate { Sync(); };
            readyTiles.SettingChanged += delegate { Sync(); };

            // Both features share this id, which starts with PatchGuard.OwnPrefix, so one
            // feature's audit never lists the other's patch.
            var h = new Harmony(HarmonyId);
            Hook(h, "loading zones", ZonePatch);
            Hook(h, "terrain worker", WorkerPatch);
        }

        private static void Sync()
        {
            WorkerActive = workerOn.Value;
            // Kept at least 16, so the cap never drops below the vanilla limit.
            readyCap = Math.Max(16, readyTiles.Value);
        }

        internal static string Stats()
        {
            // Reads as zones/frames; for example, 24 zones set up over 3 frames gives
            // "loadZones=24/3fr".
            var s = "loadZones=" + sZones + "/" + sZoneFrames + "fr terrainBusy=" + sBusySkips + " terrainIdle=" + sIdleNaps;
            sZones = sZoneFrames = 0;
            Interlocked.Exchange(ref sBusySkips, 0); Interlocked.Exchange(ref sIdleNaps, 0);
            return s;
        }

        private static void Hook(Harmony h, string what, Action<Harmony> f)
        {
            // A failure is logged and swallowed, so the terrain worker is still hooked when the
            // zone patch throws.
            try { f(h); }
            catch (Exception e) { L("[WorldLoad] " + what + " patch FAILED: " + e.Message); }
        }

        /// <summary>
        /// Other patches are only logged; returning true (skip patching) happens only when Rivals
        /// finds a transpiler or a bool prefix from another owner.
        /// </summary>
        private static bool StandDown(MethodBase m, string what)
        {
            var o = PatchGuard.Others(m);
            if (o.Count > 0) L("[WorldLoad] patch audit: " + PatchGuard.Name(m) + " is also patched by " + string.Join(", ", o));
            var r = PatchGuard.Rivals(m);
            if (r.Count == 0) return false;
            L("[WorldLoad] " + what + " stands down: " + PatchGuard.Name(m) + " is also changed by " + string.Join(", ", r));
            return true;
        }

        /* ------------------------------------------------ loading zones --- */

        private static void ZonePatch(Harmony h)
        {
            var upd = AccessTools.DeclaredMethod(typeof(ZoneSystem), "Update");
            var m = AccessTools.DeclaredMethod(typeof(ZoneSystem), "CreateLocalZones", new[] { typeof(Vector3) });
            // A bool return is required because ZonePost uses it as "a zone was created, try
            // another".
            if (upd == null || m == null || m.ReturnType != typeof(bool))
            {
                L("[WorldLoad] ZoneSystem.Update/CreateLocalZones not found - loading zones off");
                return;
            }
            if (StandDown(upd, "loading zones") || StandDown(m, "loading zones")) return;
            var pa = AccessTools.DeclaredMethod(typeof(ZoneSystem), "PokeLocalZone");
            // PokeLocalZone is checked only when it exists; missing it does not stop the patch.
            if (pa != null && StandDown(pa, "loading zones")) return;
            createLocal = AccessTools.MethodDelegate<Func<ZoneSystem, Vector3, bool>>(m);
            // Priority.Last runs this postfix after other postfixes on Update.
            h.Patch(upd, postfix: new HarmonyMethod(typeof(WorldLoad), nameof(ZonePost)) { priority = Priority.Last });
            zoneOk = true;
            L("[WorldLoad] loading zones patched (enabled=" + zoneOn.Value + ")");
        }

        /// <summary>Several zones per frame while the loading screen is fully up; nothing otherwise.</summary>
        private static void ZonePost(ZoneSystem __instance)
        {
            // Runs on every Update call, so the cheap field checks come before the game queries.
            if (!zoneOn.Value || createLocal == null || __instance == null) return;
            try
            {
                if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return;
                var zn = ZNet.instance;
                if (zn == null) return;
                // On a server, nothing runs until locations have been generated.
                if (zn.IsServer() && !__instance.LocationsGenerated) return;
                if (!BlackScreen()) return;
                var pos = zn.GetReferencePosition();
                sw.Restart();
                int n = 0, max = zoneMax.Value;
                double budget = zoneMs.Value;
                // The loop stops at the zone limit, when CreateLocalZones returns false, or once
                // the budget is used. The budget is checked after each call, so one zone always
                // runs: with 30 ms and 12 ms per zone, the clock reads 12, 24, then 36 ms, and the
                // loop stops at n=3.
                while (n < max && createLocal(__instance, pos))
                {
                    n++;
                    if (sw.Elapsed.TotalMilliseconds >= budget) break;
                }
                if (n > 0) { sZones += n; sZoneFrames++; }
            }
            catch (Exception e)
            {
                // Any error sets the config entry off, so later frames return at the first check.
                zoneOn.Value = false;
                L("[WorldLoad] loading zones turned off after an error: " + e.Message);
            }
        }

        /// <summary>True while the loading screen is fully shown.</summary>
        private static bool BlackScreen()
        {
            // In batch mode there is no loading screen to watch, so the speed-up never runs there.
            if (Application.isBatchMode) return false;
            var hud = Hud.instance;
            if (hud == null || hud.m_loadingScreen == null) return false;
            // Requiring alpha >= 0.99 leaves out the frames where the screen is fading in or out.
            return hud.m_loadingScreen.gameObject.activeInHierarchy && hud.m_loadingScreen.alpha >= 0.99f;
        }

        /* -------------------------------------------------- terrain worker -- */

        private static FieldInfo fInst, fToBuild;

        private static void WorkerPatch(Harmony h)
        {
            var m = AccessTools.DeclaredMethod(typeof(HeightmapBuilder), "BuildThread");
            // Both fields are read later from the worker thread by IdleSleep; m_instance is read
            // as a static field.
            fInst = AccessTools.Field(typeof(HeightmapBuilder), "m_instance");
            fToBuild = AccessTools.Field(typeof(HeightmapBuilder), "m_toBuild");
            if (m == null || fInst == null || fToBuild == null)
            {
                L("[WorldLoad] HeightmapBuilder.BuildThread / fields not found - terrain worker off");
                return;
            }
            // sleepOk and capOk are only set while h.Patch runs the transpiler, so the log line
            // comes after the patch.
            if (StandDown(m, "terrain worker")) return;
            h.Patch(m, transpiler: new HarmonyMethod(typeof(WorldLoad), nameof(BuildTranspiler)) { priority = Priority.Last });
            L("[WorldLoad] terrain worker: idle-only pause " + (sleepOk ? "ok" : "NOT applied (vanilla code changed)") +
                ", ready list " + (capOk ? "ok" : "NOT applied (vanilla code changed)") +
                " (enabled=" + workerOn.Value + ", ReadyTiles=" + readyTiles.Value + ")");
        }

        internal static IEnumerable<CodeInstruction> BuildTranspiler(IEnumerable<CodeInstruction> ins)
        {
            var sleep = AccessTools.Method(typeof(Thread), "Sleep", new[] { typeof(int) });
            // The two passes are chained and each falls back on its own: if Sleep matches once but
            // 16 appears twice, the sleep swap is kept and the limit stays vanilla.
            var r = PatchGuard.ReplaceCalls(ins,
                c => c.opcode == OpCodes.Call && Equals(c.operand, sleep),
                AccessTools.Method(typeof(WorldLoad), nameof(IdleSleep)), 1, "HeightmapBuilder.BuildThread Thread.Sleep", L, out sleepOk);
            return PatchGuard.ReplaceCalls(r,
                c => IsLdc(c, 16),
                AccessTools.Method(typeof(WorldLoad), nameof(ReadyCap)), 1, "HeightmapBuilder.BuildThread ready-list limit 16", L, out capOk);
        }

        private static bool IsLdc(CodeInstruction ci, int v)
        {
            // Only the ldc.i4.s and ldc.i4 forms count, and Convert handles both the sbyte and the
            // int operand.
            if (ci.opcode != OpCodes.Ldc_I4_S && ci.opcode != OpCodes.Ldc_I4) return false;
            try { return Convert.ToInt32(ci.operand) == v; } catch { return false; }
        }

        /// <summary>Pauses only when no tile is queued; with a tile waiting it only yields.</summary>
        private static void IdleSleep(int ms)
        {
            // With the feature off, this is the vanilla sleep and no counter changes.
            if (WorkerActive)
            {
                try
                {
                    var inst = fInst.GetValue(null);
                    if (inst != null)
                    {
                        var q = fToBuild.GetValue(inst) as ICollection;
                        // Sleep(0) only gives up the rest of the time slice and then goes straight
                        // back to the queued tile.
                        if (q != null && q.Count > 0) { Interlocked.Increment(ref sBusySkips); Thread.Sleep(0); return; }
                    }
                }
                catch { }
                // If a tile queue could not be read, or if it is empty, the full pause is taken
                // and counted as idle.
                Interlocked.Increment(ref sIdleNaps);
            }
            Thread.Sleep(ms);
        }

        /// <summary>
        /// Volatile because Sync writes it and the worker thread reads it through ReadyCap.
        /// </summary>
        private static volatile int readyCap = 16;
        // Stands in for the ready-list limit: the vanilla 16, or the configured cap.
        private static int ReadyCap()
        {
            // While the feature is off this returns 16 whatever readyCap holds, so turning it off
            // restores the vanilla limit without patching again.
            if (!WorkerActive) return 16;
            return readyCap;
        }
    }
}
