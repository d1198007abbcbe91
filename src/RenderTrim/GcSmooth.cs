/*
 * Smooths managed garbage collection frame by frame while Unity's incremental collector is active.
 * Init binds the settings, probes the collector state, optionally patches the allocation samplers,
 * and adds a runner component. Each frame, FrameEnd does one of three things: it keeps the base
 * time slice, raises the slice on a calm frame, or runs one quiet or extra CollectIncremental step
 * through Step. Step records whether a cycle is still open and which collection count it finished,
 * and OnCollection uses that record to tell this code's own collections from all others. RenderEnd
 * measures from the moment FrameEnd stored in lateAt, and that render time feeds the next frame's
 * CPU estimate. Stats formats every counter and then clears it, so each stats line covers only the
 * time since the previous call.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Scripting;
using ValheimPerformanceFixes;

namespace RenderTrim
{
    // Memory cleanup in small walks: incremental GC gets a bigger slice on frames that
    // are finished early, plus small incremental steps at quiet moments (standing still
    // out of combat, pause menu, inventory/map open) instead of one big collection.
    // Also measures garbage allocated in the main per-frame update paths (GarbageSampler).
    internal static class GcSmooth
    {
        /// <summary>
        /// Section name shared by every Bind call below. Settings are stored by section and key, so
        /// renaming it would stop values saved under the old section from being read.
        /// </summary>
        private const string S = "20. Memory Cleanup Smoothing";
        /// <summary>
        /// Assigned only in Init. Stats checks adOn for null to tell whether Init has run yet.
        /// </summary>
        private static ConfigEntry<bool> adOn, quietOn, sampOn, capOn, typeOn;
        private static ConfigEntry<string> typeHooks;
        // CPU time estimate of the last frame (update + render end), for cap-aware spare time.
        private static double renderMs;   // end of our previous FrameEnd -> RenderEnd
        /// <summary>
        /// Update part (real time at FrameEnd minus the frame's start time) plus renderMs. Example:
        /// a frame that started at 10.000 s, reached FrameEnd at 10.006 s, and had a 3 ms previous
        /// render gives 9 ms.
        /// </summary>
        private static double cpuMs;       // this frame's CPU estimate
        /// <summary>
        /// Running sum and count for the average CPU figure in Stats; both are cleared there.
        /// </summary>
        private static double cpuSum;      // avg for stats
        private static int cpuN;
        /// <summary>
        /// Counted only when CapAwareBudget is on and the frame passed every busy check.
        /// </summary>
        private static int sCalmCapFrames; // calm frames under the cap-aware rule
        private static int sStepsHalved;   // times the extra step size was cut
        /// <summary>
        /// Passed to TypeSampler.Stats; empty until Init copies the Harmony instance id.
        /// </summary>
        private static string harmonyId = "";
        /// <summary>
        /// Negative until the first FrameEnd, so RenderEnd ignores calls made before there is a
        /// start point.
        /// </summary>
        private static double lateAt = -1;   // when FrameEnd last ran; RenderEnd measures from here

        // Our extra step grows back slowly while steps stay well under budget; halves
        // when a step overran its budget by 2x.
        private static double stepScale = 1;
        /// <summary>
        /// Stay "?" until Probe fills them; both appear in logs and stats.
        /// </summary>
        private static string incState = "?", bootSlice = "?";
        /// <summary>
        /// 3 ms in nanoseconds until Probe reads the real value. RestoreSlice writes this value
        /// back when control is handed back.
        /// </summary>
        private static ulong unitySliceNs = 3000000UL;
        private static ConfigEntry<float> baseMs, maxMs, budgetMs, extraMaxMs;
        private static ConfigEntry<float> startGrowMB, quietIdleSec, quietStepMs, quietGrowMB;
        private static ConfigEntry<float> blockingMs, busyWorkMs;
        private static ConfigEntry<string> sampHooks;
        private static ConfigEntry<int> sampTop;
        private static Action<string> log, logFile;
        /// <summary>
        /// False when the probe fails or the collector is not incremental. Controlling then returns
        /// false, so no slice or step is ever applied.
        /// </summary>
        private static bool incOk;

        /// <summary>
        /// Together with sliceSet, this lets SetSlice skip rewriting an unchanged value and lets
        /// RestoreSlice act only after a value was actually written here.
        /// </summary>
        private static bool sliceOurs; // we have set an adaptive slice this run
        private static ulong sliceSet;
        /// <summary>
        /// Restarted by Stats, so the per-minute rates there cover only the interval since the
        /// previous stats line.
        /// </summary>
        private static readonly Stopwatch since = Stopwatch.StartNew();
        private static int sRaisedFrames, sSteps, sQuietSteps;
        private static int sCyclesOurs, sCyclesQuiet, sCollections, sBlocking, sBusyFrames;
        private static double sRaisedSum, sStepMs, sStepMax, sQuietMs;
        private static double sWorstGc, sAllGcMs;
        private static string sWorstWhen = "-";
        /// <summary>
        /// While true, both the quiet path and the calm-frame path keep stepping even if heap
        /// growth is under its threshold, so a started cycle gets finished.
        /// </summary>
        private static bool cycleOpen;     // we started a cycle that may not have finished
        /// <summary>
        /// Compared with the count passed to OnCollection; -1 matches no real count.
        /// </summary>
        private static int ownFinishedAt = -1; // CollectionCount after our steps finished a cycle

        // ---------------------------------------------------------------
        internal static void Init(ConfigFile cfg, Harmony h, Action<string> L, Action<string> LF)
        {
            // Kept for Probe and for the sampler failure messages below.
            log = L; logFile = LF;
            adOn = cfg.Bind(S, "AdaptiveIncremental", true, "On frames that finished under the frame budget, give Unity's incremental garbage collector a bigger slice of the frame (up to MaxSliceMs) and, while a collection is running or the heap has grown by StartCycleGrowMB, spend part of the spare time on an extra incremental step. Busy frames, combat and loading screens put the slice back to BaseSliceMs. Steps aside when \"5. GC\" SmallIncrementalSlice is on or another mod controls the GC (Mod Overlap).");
            baseMs = cfg.Bind(S, "BaseSliceMs", 3f, new ConfigDescription("Incremental GC slice per frame on busy frames / in combat (Unity's default in Valheim is 3 ms, set by gc-max-time-slice in boot.config).", new AcceptableValueRange<float>(0.5f, 5f)));
            maxMs = cfg.Bind(S, "MaxSliceMs", 5f, new ConfigDescription("Largest incremental GC slice per frame on calm frames with spare time.", new AcceptableValueRange<float>(1f, 10f)));
            budgetMs = cfg.Bind(S, "FrameBudgetMs", 0f, new ConfigDescription("Frame time that counts as 'on budget'. 0 = automatic: the frame cap / vsync period if one is set, otherwise 12 ms (about 83 fps). Spare time = budget - last frame - 1 ms.", new AcceptableValueRange<float>(0f, 50f)));
            extraMaxMs = cfg.Bind(S, "ExtraStepMaxMs", 2f, new ConfigDescription("Most time per frame for this mod's own extra incremental step (out of the spare time).", new AcceptableValueRange<float>(0f, 5f)));
            startGrowMB = cfg.Bind(S, "StartCycleGrowMB", 128f, new ConfigDescription("Heap growth since the last collection at which calm frames start an incremental collection early (instead of waiting for the heap to force one).", new AcceptableValueRange<float>(16f, 1024f)));
            busyWorkMs = cfg.Bind(S, "BusyWorldWorkMs", 2f, new ConfigDescription("A frame counts as busy when this mod's world work (spawns, zones, saves, ...) in it took longer than this.", new AcceptableValueRange<float>(0.5f, 20f)));

            // Quiet cleanup is read on every FrameEnd, so toggling it takes effect at once.
            quietOn = cfg.Bind(S, "QuietCleanup", true, "Small incremental GC steps at quiet moments: standing still out of combat for QuietIdleSec, pause menu / paused game, or inventory / map open out of combat. Never a full collection; skips the second after a \"5. GC\" collection.");
            quietIdleSec = cfg.Bind(S, "QuietIdleSec", 3f, new ConfigDescription("Seconds standing still (out of combat) before quiet cleanup steps start.", new AcceptableValueRange<float>(1f, 60f)));
            quietStepMs = cfg.Bind(S, "QuietStepMs", 1f, new ConfigDescription("Length of one quiet cleanup step per frame.", new AcceptableValueRange<float>(0.25f, 3f)));
            quietGrowMB = cfg.Bind(S, "QuietStartGrowMB", 32f, new ConfigDescription("Heap growth since the last collection at which quiet moments start an incremental collection.", new AcceptableValueRange<float>(8f, 512f)));
            blockingMs = cfg.Bind(S, "BlockingCollectionMs", 20f, new ConfigDescription("Stats only: a collection whose frame ran this much over the usual frame time counts as a blocking (full stop-the-world) collection.", new AcceptableValueRange<float>(5f, 200f)));

            // The sampler patches methods only inside Init, so changing this setting has no effect
            // until the next start.
            sampOn = cfg.Bind(S, "GarbageSampler", false, "Diagnostics: measure managed memory allocated inside the main per-frame update paths and list the top garbage producers in the periodic stats. Low overhead (two counters per hooked call). Takes effect at the next start.");
            sampHooks = cfg.Bind(S, "SamplerHooks", "MonoUpdaters.FixedUpdate,MonoUpdaters.Update,MonoUpdaters.LateUpdate,ZNetScene.Update,ZNet.Update,ZoneSystem.Update,EnvMan.Update,Game.Update,Hud.Update,Hud.LateUpdate,InventoryGui.Update,Minimap.Update,GameCamera.LateUpdate,ClutterSystem.LateUpdate,AudioMan.Update,Chat.Update,MessageHud.Update,WearNTearUpdater.Update,Menu.Update", "Type.Method list (Valheim classes) the garbage sampler measures. Takes effect at the next start.");
            sampTop = cfg.Bind(S, "SamplerTopN", 6, new ConfigDescription("How many producers the stats line lists.", new AcceptableValueRange<int>(1, 20)));

            capOn = cfg.Bind(S, "CapAwareBudget", true, "Works with a frame cap / vsync: a frame counts as calm when it lasted at most 1.15x the frame budget, and spare time is taken from the CPU time the frame really used (update + render) instead of the capped frame time. Uses at most half of the spare time, and the extra step size adapts (halves when a step overran 2x, grows back slowly). Off = the old rule (spare = budget - last frame - 1 ms).");
            typeOn = cfg.Bind(S, "TypeSampler", false, "Diagnostics: measure time and managed garbage of the per-object update methods (equipment visuals, smoke, footsteps, sounds, water, crafting stations and known mod hooks on equipment visuals) and list calls/min, ms/min and MB/min per method in the periodic stats, plus how many players / armor stands / creatures have equipment visuals. Takes effect at the next start.");
            typeHooks = cfg.Bind(S, "TypeSamplerHooks", TypeSampler.DefaultHooks, "Namespace.Type.Method list the per-type sampler measures (methods that are not found are skipped). Takes effect at the next start.");

            // Turning adaptive mode off at runtime hands the slice back immediately. Turning it on
            // needs no handler, because FrameEnd reads adOn on every frame.
            adOn.SettingChanged += (s, e) => { if (!adOn.Value) RestoreSlice(); };
            harmonyId = h.Id;
            // Must run after the Bind calls, because its log line reads adOn, baseMs, maxMs,
            // quietOn and sampOn.
            Probe();
            if (sampOn.Value)
            {
                // A sampler that fails to start is only logged, so the smoothing itself still
                // starts.
                try { Sampler.Init(h, sampHooks.Value, log); }
                catch (Exception ex) { log("[Memory] garbage sampler failed to start: " + ex.Message); }
            }
            if (typeOn.Value)
            {
                try { TypeSampler.Init(h, typeHooks.Value, log); }
                catch (Exception ex) { log("[Memory] per-type sampler failed to start: " + ex.Message); }
            }

            // Added last; if adding it throws, the failure is only logged.
            try { Plugin.I.gameObject.AddComponent<GcSmoothRunner>(); }
            catch (Exception ex) { log("[Memory] could not add the per-frame runner: " + ex.Message); }
        }

        private static void Probe()
        {
            try
            {
                // Whether Unity is running the incremental collector; everything adaptive depends
                // on this.
                incOk = GarbageCollector.isIncremental;
                GarbageCollector.Mode m = GarbageCollector.GCMode;
                unitySliceNs = Plugin.UnitySliceNs();
                try
                {
                    // The boot.config in the game's data folder is read only for the report; this
                    // code never writes it.
                    string bc = System.IO.Path.Combine(Application.dataPath, "boot.config");
                    if (System.IO.File.Exists(bc))
                    {
                        // "not set" stays when the file has no gc-max-time-slice line; if several
                        // lines match, the last one wins.
                        bootSlice = "not set";
                        foreach (string line in System.IO.File.ReadAllLines(bc))
                            if (line.StartsWith("gc-max-time-slice")) bootSlice = line.Trim();
                    }
                    else bootSlice = "boot.config not found";
                }
                catch (Exception e2) { bootSlice = "unreadable (" + e2.Message + ")"; }
                // Slice shown in ms: nanoseconds divided by 1e6, so 3000000 becomes "3.00ms".
                incState = "isIncremental=" + incOk + " mode=" + m.ToString() + " unitySlice=" +
                           (unitySliceNs / 1e6).ToString("0.00") + "ms boot.config " + bootSlice;
                log(incOk
                    ? "[Memory] incremental GC is ON (" + incState + "). Adaptive slice " + (adOn.Value ? "on" : "off") + " base=" + baseMs.Value.ToString("0.0") + "ms max=" + maxMs.Value.ToString("0.0") + "ms, quiet cleanup " + (quietOn.Value ? "on" : "off") + ", garbage sampler " + (sampOn.Value ? "on" : "off")
                    : "[Memory] incremental GC is OFF in this game build (" + incState + "). Adaptive slice and quiet steps do nothing; Unity only turns it on from the build setting (boot.config gc-max-time-slice / player setting), which this mod does not change. Garbage sampler still runs.");
            }
            catch (Exception e) { incOk = false; incState = "probe failed: " + e.Message; log("[Memory] incremental GC probe failed: " + e.Message); }
        }

        // True while this mod still drives the collector: incremental mode, GC mode still
        // Enabled, SmallIncrementalSlice off (that is the 5. GC feature's path),
        // and no other mod controls the GC feature (Mod Overlap).
        private static bool Controlling()
        {
            // Checked in order from cheapest to most involved. Any false answer makes FrameEnd
            // restore the slice and stop.
            if (!incOk || !Plugin.Active) return false;
            // A mode other than Enabled, or an exception while reading it, means this code leaves
            // the collector alone.
            try { if (GarbageCollector.GCMode != GarbageCollector.Mode.Enabled) return false; }
            catch { return false; }
            if (Plugin.SmallSliceOn()) return false;
            // An exception in the overlap check is ignored, so control is kept in that case.
            try { if (Overlap.Yield(Feature.Gc)) return false; } catch { }
            return true;
        }

        private static void SetSlice(ulong ns)
        {
            // FrameEnd calls this on every frame; the early return skips writing an unchanged
            // value.
            if (sliceOurs && ns == sliceSet) return;
            // sliceOurs and sliceSet are updated only after the write succeeded, so a failed write
            // is retried on the next call.
            try { GarbageCollector.incrementalTimeSliceNanoseconds = ns; sliceOurs = true; sliceSet = ns; }
            catch { }
        }

        // Back to the boot/vanilla slice: don't keep holding a raised slice after we stop.
        private static void RestoreSlice()
        {
            // Nothing is written back unless a value was set here, so a slice set elsewhere is
            // left in place.
            if (!sliceOurs) return;
            sliceOurs = false;
            try
            {
                // Respect the GC tab's SmallIncrementalSlice even within our first frame back.
                if (!Plugin.SmallSliceOn()) GarbageCollector.incrementalTimeSliceNanoseconds = unitySliceNs;
            }
            catch { }
        }

        // Frame time that still counts as calm.
        private static float Budget()
        {
            // A configured value above 0 always wins over the detected frame cap.
            float b = budgetMs.Value;
            if (b > 0) return b;
            try
            {
                // Vsync is checked first; while vSyncCount is above 0, Unity ignores
                // targetFrameRate.
                if (QualitySettings.vSyncCount > 0)
                {
                    double hz = Screen.currentResolution.refreshRateRatio.value;
                    // One refresh period times vSyncCount. Example: 60 Hz with vSyncCount 2 gives
                    // 1000/60 x 2 = 33.3 ms. The hz > 1 guard skips a refresh rate that reads as
                    // 0.
                    if (hz > 1) return (float)(1000.0 / hz * QualitySettings.vSyncCount);
                }
                int ft = Application.targetFrameRate;
                // Example: a targetFrameRate of 144 gives about 6.94 ms. A value of 0 or below
                // means no cap was set.
                if (ft > 0) return 1000f / ft;
            }
            catch { }
            return 12f; // no cap detected: about 83 fps
        }

        // One incremental step and a note of what it cost. Returns the actual ms spent.
        private static double Step(double ms, bool quiet)
        {
            // The collection count before the step shows later whether this step completed a
            // cycle.
            int before = GC.CollectionCount(0);
            Stopwatch sw = Stopwatch.StartNew();
            bool more = true;
            // The budget is converted from ms to ns. Unity returns true while incremental work
            // remains; an exception is treated as no work left.
            try { more = GarbageCollector.CollectIncremental((ulong)(ms * 1e6)); }
            catch { more = false; }
            sw.Stop();
            double got = sw.Elapsed.TotalMilliseconds;
            if (!quiet && capOn != null && capOn.Value)
            {
                // Example: a 1 ms step that took more than 2.25 ms halves the scale, never below
                // 0.125. Otherwise the scale grows by 10%, up to 1. Quiet steps never change it.
                if (got > 2 * ms + 0.25) { stepScale = Math.Max(0.125, stepScale * 0.5); sStepsHalved++; }
                else stepScale = Math.Min(1.0, stepScale * 1.1);
            }
            int after = GC.CollectionCount(0);
            // A changed count means a collection finished during this step; OnCollection will then
            // recognise it as ours.
            if (after != before)
            {
                ownFinishedAt = after; // the next collection seen in OnCollection is ours
                if (quiet) sCyclesQuiet++; else sCyclesOurs++;
            }
            // The cycle counts as open only if work remains and no collection finished inside the
            // step.
            cycleOpen = more && after == before; // a cycle started and is still running
            if (quiet) { sQuietSteps++; sQuietMs += got; }
            else { sSteps++; sStepMs += got; }
            if (got > sStepMax) sStepMax = got;
            // The step time is recorded under "GC" along with the frame's other measured costs.
            FrameCost.Add("GC", got, (quiet ? "quiet incremental step (this mod)" : "extra incremental step (this mod)"), 0);
            return got;
        }

        // ---------------------------------------------------------------
        // Garbage sampler plumbing (the Harmony part is below).

        internal static void FrameStart() { if (Sampler.On) Sampler.FrameStart(); }

        internal static void RenderEnd()
        {
            // Before the first FrameEnd there is no start point to measure from.
            if (lateAt < 0) return;
            double r = (Time.realtimeSinceStartupAsDouble - lateAt) * 1000.0;
            // Readings outside 0 to 1000 ms are dropped, and the last good value is kept.
            if (r >= 0 && r < 1000) renderMs = r;
        }

        // Per frame: measurements + the adaptive slice + steps.
        internal static void FrameEnd()
        {
            // Sampler.FrameEnd does nothing; allocation per frame is measured from one FrameStart
            // to the next.
            if (Sampler.On) Sampler.FrameEnd();

            // CPU estimate of this frame: time since this frame started plus the render
            // time measured after our previous FrameEnd.
            try
            {
                double end = Time.realtimeSinceStartupAsDouble;
                // Time.unscaledTimeAsDouble is the frame's start time, so this is the time spent
                // from frame start up to here.
                double u = (end - Time.unscaledTimeAsDouble) * 1000;
                if (u >= 0 && u < 1000) { cpuMs = u + renderMs; cpuSum += cpuMs; cpuN++; }
                // Saved here so that RenderEnd measures the part of the frame that comes after
                // this call.
                lateAt = end;
            }
            catch { cpuMs = Time.unscaledDeltaTime * 1000f; }

            bool ours = Controlling();
            // Control lost or adaptive mode off: hand back the boot slice. RestoreSlice does
            // nothing if no value was set here.
            if (!ours || !adOn.Value) RestoreSlice();
            if (!ours) return;

            float t = Time.unscaledTime;
            float frame = Time.unscaledDeltaTime * 1000f;
            Player me = Player.m_localPlayer;
            bool pause = false, fade = false, block = false;
            try { pause = Plugin.LoadingScreen(); fade = Plugin.HudBlackNow(); block = Plugin.BlockingScreen(); } catch { }
            // Loading screens and black fades get the base slice and no steps.
            if (pause || fade) { RestoreSliceToBase(); return; }

            bool combat = Combat.inCombat;
            // The cheap static combat flag is checked first; the per-player check runs only when
            // that flag is false.
            if (!combat && me != null) { try { combat = Plugin.I.CombatNow(me); } catch { } }
            // Seconds since the last forced collection recorded by Plugin.I.
            float sinceGc = t - Plugin.I.LastForcedGcAt;
            long grown = 0;
            // Heap bytes added since that collection. If reading fails, growth stays 0, so only an
            // open cycle can trigger a step.
            try { grown = GC.GetTotalMemory(false) - Plugin.I.UsedAfterGc; } catch { }

            // Quiet cleanup: one small step at moments that are quiet anyway. Skips the
            // second after a forced collection (sinceGc), never a full collection.
            if (quietOn.Value && sinceGc > 1f)
            {
                bool menu = false;
                try { menu = InventoryGui.IsVisible() || Minimap.IsOpen(); } catch { }
                bool still = me != null && !combat && (t - Plugin.I.StillSince) >= quietIdleSec.Value;
                // A blocking screen qualifies even in combat. Otherwise it must be out of combat
                // with the inventory or map open, or with the player standing still for
                // QuietIdleSec.
                if (block || (!combat && (menu || still)))
                    if (cycleOpen || grown >= (long)(quietGrowMB.Value * 1048576f))
                    {
                        // The slice goes back to base first, so the quiet step does not add to a
                        // raised slice.
                        if (adOn.Value) RestoreSliceToBase();
                        Step(quietStepMs.Value, true);
                        // Returning here skips the adaptive path, so at most one step runs per
                        // frame.
                        return;
                    }
            }

            if (!adOn.Value) return;

            // Adaptive slice for calm frames; busy frames, combat and the second
            // after a forced collection get the base slice.
            float budget = Budget();
            // Cap-aware example: budget 16.67 ms, frame 16.9 ms (at most 19.17, so calm), cpuMs 9
            // gives spare (16.67 - 9 - 1) x 0.5 = 3.33 ms.
            bool cap = capOn.Value;
            bool calm = true;
            float spare;
            if (cap)
            {
                calm = frame <= budget * 1.15f; // a capped frame that finished = the cap is holding
                spare = (float)((budget - cpuMs - 1.0) * 0.5); // half the spare CPU beyond a 1 ms margin
            }
            else spare = budget - frame - 1f;
            // Any single reason here makes the frame busy; busy frames get the base slice and no
            // extra step.
            if (!calm || spare <= 0 || combat || FrameCost.WorldBuildBusy || FrameWork() > busyWorkMs.Value || sinceGc < 1f)
            {
                sBusyFrames++;
                RestoreSliceToBase();
                return;
            }
            if (cap) sCalmCapFrames++;

            double step = 0;
            // An extra step needs at least 0.5 ms of spare time and an ExtraStepMaxMs above 0.
            if (extraMaxMs.Value > 0 && spare >= 0.5f)
            {
                // Even on calm frames try to end a running cycle or start one early, so
                // the next busy frame doesn't find a forced collection in front of it.
                if (cycleOpen || grown >= (long)(startGrowMB.Value * 1048576f))
                    step = Math.Min(spare, extraMaxMs.Value) * (cap ? stepScale : 1.0);
            }
            // Skip steps below 0.1 ms.
            if (step < 0.1) step = 0;

            double desired = BaseNs() / 1e6;
            // The slice never drops below base. Example: base 3, MaxSliceMs 5, spare 3.33 and step
            // 1.0 give min(5, 3 + 2.33) = 5 ms. Spare 1 with no step gives min(5, 4) = 4 ms.
            double needed = Math.Min(Math.Max(maxMs.Value, desired), desired + Math.Max(0, spare - step));
            SetSlice((ulong)(needed * 1e6));
            // A frame counts as raised only when it is more than 0.05 ms over base.
            if (needed > desired + 0.05) { sRaisedFrames++; sRaisedSum += needed; }
            // The step runs after the slice is set, on the same frame.
            if (step > 0) Step(step, false);
        }

        /// <summary>
        /// Clamped to the same range the setting allows, then converted to ns.
        /// </summary>
        private static ulong BaseNs() { return (ulong)(Mathf.Clamp(baseMs.Value, 0.5f, 5f) * 1e6f); }
        private static void RestoreSliceToBase() { if (adOn.Value) SetSlice(BaseNs()); }

        private static double FrameWork()
        {
            // If the lookup throws, the result counts as no work, so the frame is not marked busy
            // for that reason.
            try { return FrameCost.FrameMs(Time.frameCount, "GC"); }
            catch { return 0; }
        }

        // A finished collection: if our steps didn't finish it, count it for the stats
        // with its estimated cost.
        internal static bool OnCollection(int count, float estMs)
        {
            // Matches the count Step recorded when one of our steps finished a cycle.
            bool ours = ownFinishedAt == count;
            // Any finished collection closes the cycle, whoever finished it.
            cycleOpen = false;
            if (!ours)
            {
                sCollections++;
                sAllGcMs += estMs;
                // The null check lets this run before Init has bound the setting.
                if (blockingMs != null && estMs >= blockingMs.Value) sBlocking++;
                // The worst collection's time is kept as local clock time for the stats line.
                if (estMs > sWorstGc) { sWorstGc = estMs; sWorstWhen = DateTime.Now.ToString("HH:mm:ss"); }
            }
            return ours;
        }

        // ---------------------------------------------------------------
        internal static string Stats()
        {
            // adOn stays null until Init runs.
            if (adOn == null) return "memory smoothing not started";
            // Floored at 0.1 minutes so that per-minute rates stay finite right after the previous
            // call.
            double min = Math.Max(0.1, since.Elapsed.TotalMinutes);
            since.Reset(); since.Start();
            StringBuilder sb = new StringBuilder();
            sb.Append("incGC ").Append(incOk ? "on" : "OFF").Append(" (").Append(bootSlice).Append(")");
            // "yielding" means adaptive mode is on but Controlling currently returns false.
            sb.Append(" adaptive=").Append(adOn.Value ? (Controlling() ? "on" : "yielding") : "off");
            sb.Append(" sliceRaisedFrames=").Append(sRaisedFrames).Append(" avgRaised=").Append(sRaisedFrames > 0 ? (sRaisedSum / sRaisedFrames).ToString("0.0") + "ms" : "-").Append(" busyFrames=").Append(sBusyFrames);
            sb.Append(" | extraIncremental steps=").Append(sSteps).Append(" used=").Append(sStepMs.ToString("0")).Append("ms (").Append((sStepMs / min).ToString("0")).Append("ms/min) cyclesFinished=").Append(sCyclesOurs);
            sb.Append(" | quiet steps=").Append(sQuietSteps).Append(" used=").Append(sQuietMs.ToString("0")).Append("ms cyclesFinished=").Append(sCyclesQuiet);
            sb.Append(" | worstStep=").Append(sStepMax.ToString("0.0")).Append("ms");
            sb.Append(" | capAware=").Append(capOn.Value ? "on" : "off").Append(" budget=").Append(Budget().ToString("0.0")).Append("ms avgCpu=").Append(cpuN > 0 ? (cpuSum / cpuN).ToString("0.0") + "ms" : "-").Append(" calmFrames=").Append(sCalmCapFrames).Append(" stepScale=").Append(stepScale.ToString("0.00")).Append(" stepsHalved=").Append(sStepsHalved);
            sb.Append(" | otherCollections n=").Append(sCollections).Append(" (").Append((sCollections / min).ToString("0.0")).Append("/min) blocking>=").Append(blockingMs.Value.ToString("0")).Append("ms n=").Append(sBlocking).Append(" (").Append((sBlocking / min).ToString("0.0")).Append("/min) worst=").Append(sWorstGc.ToString("0")).Append("ms at ").Append(sWorstWhen);
            sb.Append("\n   garbage: ").Append(Sampler.On ? Sampler.Stats(sampTop.Value, min) : "sampler off");
            // Each extra section has its own try block, so one failing section still leaves the
            // rest of the line.
            try { sb.Append("\n   per-type: ").Append(TypeSampler.Stats(harmonyId)); }
            catch (Exception ex) { sb.Append("\n   per-type: failed ").Append(ex.Message); }
            try { sb.Append("\n   equipment visuals: ").Append(VisUpdate.Stats()); }
            catch (Exception ex) { sb.Append("\n   equipment visuals: failed ").Append(ex.Message); }
            // Counters reset after formatting; Sampler.Stats clears its own counters as well.
            cpuSum = 0; cpuN = 0; sCalmCapFrames = 0; sStepsHalved = 0;
            sBusyFrames = sRaisedFrames = sSteps = sQuietSteps = sCyclesOurs = sCyclesQuiet = sCollections = sBlocking = 0;
            sRaisedSum = sStepMs = sStepMax = sQuietMs = sWorstGc = sAllGcMs = 0;
            sWorstWhen = "-";
            return sb.ToString();
        }

        // =============================================================
        // Per-method garbage sampler (managed allocations inside the main update paths)
        // =============================================================
        internal static class Sampler
        {
            /// <summary>
            /// Set only at the end of Init, after the arrays are sized; FrameStart and FrameEnd
            /// check it.
            /// </summary>
            internal static bool On;
            private static bool perThread;
            private static string method = "?";
            /// <summary>
            /// Maps each patched method to its slot in names, bytes and calls.
            /// </summary>
            private static readonly Dictionary<MethodBase, int> index = new Dictionary<MethodBase, int>();
            private static readonly List<string> names = new List<string>();
            /// <summary>
            /// Empty until Init sizes them to the number of names.
            /// </summary>
            private static long[] bytes = new long[0];
            private static int[] calls = new int[0];
            /// <summary>
            /// Carried from Pre to Post through Harmony's __state: the byte reading and the
            /// collection count at entry.
            /// </summary>
            internal struct Mark { public long b; public int gc; }
            // Whole-frame total for the "notHooked" part.
            private static long frameStart;
            private static int frameGc;
            private static bool frameOk;
            /// <summary>
            /// Whole-frame bytes, the largest single frame, and the bytes counted by hooked
            /// methods; their difference is the notHooked share.
            /// </summary>
            private static long frameTotal, frameMax, hookedTotal;
            private static int frames, framesSkipped;

            /// <summary>
            /// The exact per-thread allocation counter when available; otherwise total heap size,
            /// which falls when a collection frees memory.
            /// </summary>
            internal static long Now() { return perThread ? GC.GetAllocatedBytesForCurrentThread() : GC.GetTotalMemory(false); }

            internal static void Init(Harmony h, string list, Action<string> L)
            {
                // Allocates 64 KB and checks that the per-thread counter rose by at least that
                // much; if it did not, or the call throws, heap-size deltas are used.
                try { long b0 = GC.GetAllocatedBytesForCurrentThread(); byte[] tmp = new byte[65536]; perThread = GC.GetAllocatedBytesForCurrentThread() - b0 >= 65536 && tmp.Length > 0; }
                catch { perThread = false; }
                method = perThread ? "allocated bytes (exact)" : "heap-size deltas (rough: counts heap growth, misses reuse of freed blocks)";
                HarmonyMethod pre = new HarmonyMethod(typeof(Sampler).GetMethod("Pre", BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.First };
                // First prefix and last postfix, so the pair wraps the other patches on the
                // method, as the log line notes.
                HarmonyMethod post = new HarmonyMethod(typeof(Sampler).GetMethod("Post", BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.Last };
                StringBuilder ok = new StringBuilder(), miss = new StringBuilder();
                foreach (string raw in list.Split(','))
                {
                    string item = raw.Trim();
                    // Splits at the last dot, so "ZNetScene.Update" gives type "ZNetScene" and
                    // method "Update". Entries with no type part are skipped.
                    int dot = item.LastIndexOf('.');
                    if (dot <= 0) continue;
                    MethodInfo mi = null;
                    try
                    {
                        Type t = AccessTools.TypeByName(item.Substring(0, dot));
                        // Only parameterless methods declared on that exact type are found.
                        if (t != null) mi = AccessTools.DeclaredMethod(t, item.Substring(dot + 1), Type.EmptyTypes, null);
                    }
                    catch { }
                    // Names that are not found, and repeat entries, go on the skipped list.
                    if (mi == null || index.ContainsKey(mi)) { miss.Append(miss.Length > 0 ? ", " : "").Append(item); continue; }
                    // The slot is assigned before patching; if Patch throws, the slot stays at
                    // zero bytes and never appears in the top list.
                    index[mi] = names.Count; names.Add(item);
                    try
                    {
                        // Note who else patches the same method (prefix/postfix/transpiler owners).
                        string others = "";
                        try
                        {
                            HarmonyLib.Patches pi = Harmony.GetPatchInfo(mi);
                            if (pi != null)
                            {
                                HashSet<string> owners = new HashSet<string>();
                                foreach (Patch p in pi.Prefixes) owners.Add(p.owner);
                                foreach (Patch p in pi.Postfixes) owners.Add(p.owner);
                                foreach (Patch p in pi.Transpilers) owners.Add(p.owner);
                                // Our own Harmony id is removed, so only other owners are listed.
                                owners.Remove(h.Id);
                                if (owners.Count > 0) others = " (also patched by " + string.Join("/", owners) + ")";
                            }
                        }
                        catch { }
                        h.Patch(mi, prefix: pre, postfix: post);
                        ok.Append(ok.Length > 0 ? ", " : "").Append(item).Append(others);
                    }
                    catch (Exception e) { miss.Append(miss.Length > 0 ? ", " : "").Append(item + " (" + e.Message + ")"); }
                }
                bytes = new long[names.Count];
                calls = new int[names.Count];
                On = true;
                L("[Memory] garbage sampler on, method: " + method + ". Measuring: " + ok + (miss.Length > 0 ? ". Not found / skipped: " + miss : "") + ". Note: patches by other mods on these methods count toward that method.");
            }

            private static void Pre(out Mark __state) { __state.b = Now(); __state.gc = GC.CollectionCount(0); }
            private static void Post(Mark __state, MethodBase __originalMethod)
            {
                // A garbage collection ran inside: skip this sample.
                if (GC.CollectionCount(0) != __state.gc) return;
                long d = Now() - __state.b;
                // A zero or negative delta adds nothing, and the call is not counted either.
                if (d <= 0) return; // nothing allocated (or the heap shrank)
                int i;
                if (__originalMethod != null && index.TryGetValue(__originalMethod, out i))
                {
                    bytes[i] += d;
                    calls[i]++;
                    hookedTotal += d;
                }
            }

            /// <summary>
            /// Each call closes the previous frame's measurement and starts the next. The first
            /// call only sets the baseline.
            /// </summary>
            internal static void FrameStart()
            {
                long now = Now();
                int gc = GC.CollectionCount(0);
                if (frameOk)
                {
                    // Frames in which a collection ran are counted as skipped rather than
                    // measured.
                    if (gc == frameGc)
                    {
                        long d = now - frameStart;
                        if (d > 0) { frameTotal += d; if (d > frameMax) frameMax = d; }
                        frames++;
                    }
                    else framesSkipped++;
                }
                frameStart = now; frameGc = gc; frameOk = true;
            }
            internal static void FrameEnd() { }

            internal static string Stats(int top, double min)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("method=").Append(perThread ? "exact" : "heapDelta");
                double avg = frames > 0 ? (double)frameTotal / frames : 0;
                sb.Append(" frame avg=").Append((avg / 1024).ToString("0")).Append("KB max=").Append((frameMax / 1024).ToString("0")).Append("KB total=").Append((frameTotal / 1048576.0 / min).ToString("0")).Append("MB/min (").Append(frames).Append(" frames, ").Append(framesSkipped).Append(" with a GC skipped)");
                List<int> order = new List<int>();
                // Only producers with measured bytes are listed, sorted from the most bytes down.
                for (int i = 0; i < names.Count; i++) if (bytes[i] > 0) order.Add(i);
                order.Sort((a, b) => bytes[b].CompareTo(bytes[a]));
                sb.Append(" | top:");
                int shown = 0;
                foreach (int i in order)
                {
                    if (shown++ >= top) break;
                    sb.Append(' ').Append(names[i]).Append(' ').Append((bytes[i] / 1048576.0 / min).ToString("0.0")).Append("MB/min");
                    // Share of the whole-frame total measured between FrameStart calls.
                    if (frameTotal > 0) sb.Append(" (").Append((100.0 * bytes[i] / frameTotal).ToString("0")).Append("%)");
                    sb.Append(',');
                }
                if (shown == 0) sb.Append(" none measured,");
                long other = frameTotal - hookedTotal;
                // Frame bytes not attributed to any hooked method, floored at 0.
                sb.Append(" notHooked ").Append((Math.Max(0L, other) / 1048576.0 / min).ToString("0.0")).Append("MB/min");
                // All sampler counters are cleared, so the next line covers only the new interval.
                for (int i = 0; i < bytes.Length; i++) { bytes[i] = 0; calls[i] = 0; }
                frameTotal = frameMax = hookedTotal = 0; frames = framesSkipped = 0;
                return sb.ToString();
            }
        }
    }
}
