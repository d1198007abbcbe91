using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using EventSystem = UnityEngine.EventSystems.EventSystem;
using ValheimPerformanceFixes;
using ModuleBehaviour = ValheimPerformanceFixes.ModuleBehaviour;

namespace SpawnBudget {
    public partial class Plugin : ModuleBehaviour {
        private static void ArMark(int i) {
            if (!arOpen) return;
            long ts = Stopwatch.GetTimestamp();
            // Marker 0 counts the frame up by one, while the other markers read Time.frameCount. A
            // frame's phases are kept only when all seven stamps carry the same number, so a
            // missing or skipped marker drops that frame (arPhaseFrame -1) rather than mixing two
            // frames.
            if (i == 0) {
                // first marker of a frame: the previous frame's slices are complete
                int prev = arTsFrame[0];
                bool wholeFrame = true;
                for (int k = 0; k < 7; k++) {
                    if (arTsFrame[k] != prev) { wholeFrame = false; break; }
                    long e = (k < 6) ? arTs[k + 1] : ts;
                    // Slice k runs from marker k to marker k+1, and the last slice runs to this
                    // marker 0. With a Frequency of 10,000,000, stamps 50,000 ticks apart give 5.0
                    // ms.
                    arPhase[k] = (e - arTs[k]) * 1000.0 / Stopwatch.Frequency;
                }
                arPhaseFrame = wholeFrame ? prev : -1;
                int gc = GC.CollectionCount(0);
                // Counts gen-0 collections over the completed frame. The base moves on every
                // frame.
                arPhaseGc = gc - arGc0;
                arGc0 = gc;
                arCurFrame++;
            } else {
                arCurFrame = Time.frameCount;
            }
            arTs[i] = ts;
            arTsFrame[i] = arCurFrame;
        }

        // Build the markers into the current player loop (on) or take them out again (off): one marker per
        // loop step, in order, so frame time between them is attributable. Returns false if the loop could
        // not be rebuilt that way (reported; not fatal).
        private static bool ArLoopSet(bool on) {
            try {
                PlayerLoopSystem ls = PlayerLoop.GetCurrentPlayerLoop();
                if (ls.subSystemList == null) return false;
                if (on && arFns == null) {
                    arFns = new PlayerLoopSystem.UpdateFunction[7];
                    // The copy kk is needed because a C# for-loop variable is shared by every
                    // lambda made in the loop. Without it, each marker would be called with 7,
                    // which is past the end of arTs.
                    for (int k = 0; k < 7; k++) { int kk = k; arFns[k] = () => { ArMark(kk); }; }
                }
                bool changed = false;
                for (int m = 0; m < ls.subSystemList.Length; m++) {
                    int k = Array.IndexOf(arTypes, ls.subSystemList[m].type);
                    if (k < 0) continue;
                    PlayerLoopSystem sys = ls.subSystemList[m];
                    var subs = new List<PlayerLoopSystem>(sys.subSystemList ?? new PlayerLoopSystem[0]);
                    int cur = subs.FindIndex(s => s.type == typeof(VpfArrivalMark));
                    // The marker goes in first so it stamps before that step's own work. Its index
                    // follows the step type's place in arTypes, not its place in the loop.
                    if (on && cur < 0) { subs.Insert(0, new PlayerLoopSystem { type = typeof(VpfArrivalMark), updateDelegate = arFns[k] }); changed = true; }
                    else if (!on && cur >= 0) { subs.RemoveAll(s => s.type == typeof(VpfArrivalMark)); changed = true; }
                    else continue;
                    // PlayerLoopSystem is a struct, so the changed copy has to be written back
                    // into the array and the whole loop set again.
                    sys.subSystemList = subs.ToArray();
                    ls.subSystemList[m] = sys;
                }
                if (changed) PlayerLoop.SetPlayerLoop(ls);
                // This also returns true when nothing had to change, for example when the markers
                // are already in place.
                return true;
            } catch (Exception e) {
                Log("arrival timing: player loop markers " + (on ? "could not be added" : "could not be removed") + ": " + e.Message);
                return false;
            }
        }

        private static void ArOpen() {
            if (AtOn == null || !AtOn.Value) return;
            try {
                // A new arrival while a window is still open ends that window, with its summary,
                // first.
                if (arOpen) ArClose("next arrival");
                arCurFrame = Time.frameCount;
                arGc0 = GC.CollectionCount(0);
                arPhaseFrame = -1;
                // Otherwise stale stamps from an earlier window could match each other and report
                // phases for a frame that was never fully timed.
                for (int k = 0; k < 7; k++) arTsFrame[k] = -1;
                // The ring is shared with the log listener, so it is reset under the same lock.
                lock (arLock) arRingN = 0;
                arLoop = ArLoopSet(true);
                if (arListener == null) { arListener = new ArListener(); BepInEx.Logging.Logger.Listeners.Add(arListener); }
                arStart = Time.unscaledTime;
                arUntil = arStart + ArSec.Value;
                arLines = 0;
                arFrames = 0;
                arSlow = 0;
                arWorst = 0;
                arWorstAt = "-";
                sArWindows++;
                arOpen = true;
                Log("arrival timing on for " + ArSec.Value.ToString("0") + " s: frames over " + ArLogMs.Value.ToString("0") +
                    " ms are logged with frame phases" + (arLoop ? "" : " (not available)") +
                    ", garbage collections and other mods' log lines");
            } catch (Exception e) {
                Log("arrival timing failed to start: " + e.Message);
                // This undoes whatever was set up. A null reason means no summary line.
                ArClose(null);
            }
        }

        private static void ArClose(string why) {
            if (!arOpen && arListener == null && !arLoop) return;
            // Only a window that was really open gets a summary.
            bool was = arOpen;
            arOpen = false;
            try {
                if (arListener != null) { BepInEx.Logging.Logger.Listeners.Remove(arListener); arListener = null; }
            } catch { }
            if (arLoop) { ArLoopSet(false); arLoop = false; }
            if (was && why != null) Log("arrival timing done (" + why + "): " + arFrames.ToString() + " frames, " + arSlow.ToString() +
                " over " + (ArLogMs == null ? "33" : ArLogMs.Value.ToString("0")) + " ms, worst " + arWorst.ToString("0") + " ms at " + arWorstAt);
        }

        private static string ArDetail(int f) {
            StringBuilder sb = new StringBuilder(" | arrival +").Append((Time.unscaledTime - arStart).ToString("0.0")).Append(" s");
            // Phases are shown only when the markers' last complete frame is the slow frame
            // itself.
            if (arPhaseFrame == f) {
                sb.Append(" | phases");
                for (int k = 0; k < 7; k++) if (arPhase[k] >= 0.5) sb.Append(' ').Append(arNames[k]).Append(' ').Append(arPhase[k].ToString("0.0"));
                sb.Append(" ms");
                if (arPhaseGc > 0) sb.Append(" | GC x").Append(arPhaseGc);
            }
            int n = 0;
            StringBuilder others = new StringBuilder();
            lock (arLock) {
                // arRingN counts every line ever added, but only the last arRing.Length are still
                // held, at index k mod length. With 8 slots and arRingN 20, k runs 12 to 19, which
                // is slots 4 to 7 and then 0 to 3.
                for (int k = Math.Max(0, arRingN - arRing.Length); k < arRingN; k++) {
                    ArLine l = arRing[k % arRing.Length];
                    if (l.frame != f) continue;
                    // At most four texts are quoted, but every matching line is counted.
                    if (n < 4) others.Append(n == 0 ? "" : "; ").Append(l.text);
                    n++;
                }
            }
            if (n > 0) sb.Append(" | other logs that frame (").Append(n).Append("): ").Append(others.ToString());
            return sb.ToString();
        }

        // Each frame while the arrival timing is open: ends it on logout or when its time is up, and logs
        // frames that took longer than the threshold.
        private static void ArFrameTick() {
            if (!arOpen) return;
            if (ZNet.instance == null) { ArClose("logout"); return; }
            if (Time.unscaledTime > arUntil) { ArClose(ArSec.Value.ToString("0") + " s after arrival"); return; }
            int f = Time.frameCount;
            // This is read during frame f, so the delta is the length of frame f-1, and the lines
            // name f-1.
            double ms = Time.unscaledDeltaTime * 1000.0;
            arFrames++;
            if (ms <= ArLogMs.Value) return;
            arSlow++;
            sArSlow++;
            // The counts and worst values keep updating past the 60-line cap. Only the log lines
            // stop.
            if (ms > arWorst) { arWorst = ms; arWorstAt = "+" + (Time.unscaledTime - arStart).ToString("0.0") + " s (frame " + (f - 1).ToString() + ")"; }
            if (ms > sArWorst) sArWorst = ms;
            if (arLogged == f - 1 || arLines >= 60) return; // one line per frame; enough lines in this window
            arLines++;
            double acct;
            string acctOwner;
            string breakdown = FrameCost.Describe(f - 1, 0.5, out acct, out acctOwner);
            Log("ARRIVAL frame " + (f - 1).ToString() + ": " + ms.ToString("0") + " ms" +
                (breakdown.Length > 0 ? " | " + breakdown : "") + ArDetail(f - 1));
        }

        // ----- Other mods' step costs in this plugin's steps and rebuild paths -----

        // Start of a span in this plugin's code whose cost should be booked on an owner (0 when the timing
        // is closed); ArCost(t0, owner) takes the time since. Called around single step entries (one
        // FrameCost.Add per call), so unmeasured gaps between them stay unmeasured.
        private static long ArT0() {
            if (!arOpen) return 0;
            return Stopwatch.GetTimestamp();
        }

        private static void ArCost(long t0, string owner, string what) {
            // A t0 of 0 means the timing was closed when the span began.
            if (t0 == 0) return;
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            // Spans under 0.2 ms are not booked.
            if (ms < 0.2) return;
            FrameCost.Add(owner, ms, what, 0);
        }

        private static string ArStats() {
            return "arrivalTiming " + (AtOn != null && AtOn.Value ? "on" : "off") + " windows=" + sArWindows +
                " framesOver=" + sArSlow + " worst=" + sArWorst.ToString("0") + "ms | startupChecks " +
                (ArEarly != null && ArEarly.Value ? (auditEarly ? "behind loading screen" : "pending") : "off (after settle)") +
                (auditRechecked ? " rechecked" : "");
        }

        private void ArrivalConfig() {
            String s = "Spawn Budget - Arrival Timing";
            AtOn = Config.Bind(s, "Enabled", true,
                "For a while after each teleport / respawn arrival, write every frame longer than LogFramesOverMs to SpawnBudget.log, with the time each part of the frame took (player loop phases), garbage collections and the lines other mods logged in that frame. Off = no arrival timing.");
            ArSec = Config.Bind(s, "Seconds", 30f, new ConfigDescription(
                "How long after an arrival the timing stays on (seconds).", new AcceptableValueRange<float>(5f, 300f)));
            ArLogMs = Config.Bind(s, "LogFramesOverMs", 33f, new ConfigDescription(
                "Frames longer than this (ms) get a line while the arrival timing is on (at most 60 lines per arrival).", new AcceptableValueRange<float>(16f, 500f)));
            ArEarly = Config.Bind(s, "StartupChecksBehindLoadingScreen", true,
                "Run the one-time startup checks behind the first loading screen, where their cost is not seen, instead of after the game has settled. Off = after settle.");
        }

        // ----- Hourly unused-asset collection deferred to a quiet moment -----

        // The game's periodic unused-asset unload costs a long frame at a point that may be in play. It is
        // held until a loading screen, a teleport or a pause; after MaxHoldMinutes it runs at the next moment
        // out of combat.
        private void CollectConfig() {
            String s = "Spawn Budget - Asset Unload";
            ColOn = Config.Bind(s, "DeferHourlyUnload", true,
                "Hold the game's hourly unused-asset unload (Game.CollectResourcesCheckPeriodic, a long frame during play) until the next loading screen, teleport or pause. Off = the game's behavior.");
            ColMaxHold = Config.Bind(s, "MaxHoldMinutes", 90f, new ConfigDescription(
                "If no loading screen or pause came for this long, run it at the next moment out of combat (minutes; 0 = wait for a loading screen or pause however long).",
                new AcceptableValueRange<float>(0f, 600f)));
        }

        private static void CollectPatch(Harmony h) {
            try {
                MethodInfo m = AccessTools.DeclaredMethod(typeof(Game), "CollectResourcesCheckPeriodic");
                if (m == null) { Log("asset unload defer: Game.CollectResourcesCheckPeriodic not found"); return; }
                // first, before any other prefix of it
                h.Patch(m, prefix: new HarmonyMethod(typeof(Plugin), "ColPre") { priority = Priority.First });
                MethodInfo d = AccessTools.DeclaredMethod(typeof(Game), "CollectResources");
                // ColDonePre sees the game unload on its own and clears a held run, so CollectTick
                // does not run a second one.
                if (d != null) h.Patch(d, prefix: new HarmonyMethod(typeof(Plugin), "ColDonePre") { priority = Priority.First });
                Log("asset unload defer patch ok (enabled=" + ColOn.Value + ")");
            } catch (Exception e) {
                Log("asset unload defer patch failed, game behavior: " + e.Message);
            }
        }

        // A moment with no play to stall: a loading screen is up or play is paused.
        private static bool ColQuiet() {
            // An exception counts as not quiet, so the run stays held.
            try { return Loading() || Game.IsPaused(); } catch { return false; }
        }

        // The game's own check. At a quiet moment (or with the feature off, or on a dedicated server) it runs
        // as usual; otherwise it is skipped and a held run is noted for CollectTick.
        private static bool ColPre() {
            if (colBypass || ColOn == null || !ColOn.Value) return true;
            // If the network check fails, the game runs as usual.
            try { if (ZNet.instance == null || ZNet.instance.IsDedicated()) return true; } catch { return true; }
            if (ColQuiet()) { sColAllowed++; return true; }
            // Only the first skipped check starts the hold clock and logs. Later checks while a
            // run is held leave colSince alone.
            if (!colPending) {
                colPending = true;
                colSince = Time.unscaledTime;
                sColHeld++;
                Log("hourly asset unload held until a loading screen, teleport or pause");
            }
            // Returning false skips the game's method for this call only.
            return false;
        }

        private static void ColDonePre() {
            // colBypass is set while CollectTick runs the check itself. That run is counted there,
            // not here.
            if (colPending && !colBypass) { colPending = false; sColRan++; Log("held hourly asset unload done by the game's own check"); }
        }

        // While a run is held: run it now if a quiet moment came (or the hold ran out and the player is out
        // of combat); drop it if the feature was switched off or the game is gone.
        private static void CollectTick() {
            if (!colPending) return;
            if (ColOn == null || !ColOn.Value || Game.instance == null) { colPending = false; return; }
            // MaxHoldMinutes is in minutes, so 90 means 5400 s after the first skipped check. A
            // value of 0 turns this path off.
            bool held = ColMaxHold.Value > 0f && Time.unscaledTime - colSince > ColMaxHold.Value * 60f && !SpawnBudgetPressure.Combat;
            if (!ColQuiet() && !held) return;
            // The flag is cleared before the call, so a run that throws is not retried.
            colPending = false;
            // This lets the call through ColPre and keeps ColDonePre from counting it a second
            // time.
            colBypass = true;
            try {
                Game.instance.CollectResourcesCheckPeriodic();
                sColRan++;
                Log("held hourly asset unload run (" + (held ? "held " + ColMaxHold.Value + " min, out of combat" : "loading screen / pause") + ")");
            } catch (Exception e) {
                Log("held hourly asset unload threw: " + e.Message);
            } finally {
                colBypass = false;
            }
        }

        private static string CollectStats() {
            return "hourly unload " + (ColOn != null && ColOn.Value ? "held " + sColHeld + ", ran later " + sColRan + ", allowed " + sColAllowed + (colPending ? ", waiting" : "") : "off");
        }

        // ----- Terrain collider bake -----

        // A far-away zone's ground collider is cooked on a background thread instead of in the frame the zone
        // loads into. Never within ProtectRadius of you, never near player builds, never in forced generation
        // or a physics step. Pending bakes land before the next physics update, before ground height queries,
        // the navigation build and the heightmap's clear or destruction. Client only and only the mesh collider.
        private void BakeConfig() {
            String s = "Spawn Budget - Terrain Collider Bake";
            BkOn = Config.Bind(s, "Enabled", true,
                "Client, world visible: cook a far-away zone's ground collider on a background thread instead of in the frame the zone loads. Never for ground within Heightmap ProtectRadius of you, never in or next to a zone with player builds, never while the world owner generates terrain. The collider is always in place before the next physics step and before any ground height check. Off = vanilla.");
            BkSame = Config.Bind(s, "FinishSameFrame", false,
                "On = a delayed ground rebuild's collider is put in place at the end of the same frame (waits for the worker if needed; smaller gain). Off = at the very start of the next frame, before physics and game logic run. Zone loads always finish in their own frame.");
        }

        private static void BakeInit(Harmony h) {
            try {
                hmCol = AccessTools.FieldRefAccess<Heightmap, MeshCollider>("m_collider");
                MethodInfo m = AccessTools.DeclaredMethod(typeof(Heightmap), "RebuildCollisionMesh");
                if (m == null) { Log("terrain collider bake: Heightmap.RebuildCollisionMesh not found, off"); return; }
                bkRebuildM = m;
                List<string> rv = PatchGuard.Others(m);
                // If another mod patches the rebuild, this returns before anything else in the
                // bake is hooked.
                if (rv.Count > 0) { Log("terrain collider bake stands down: Heightmap.RebuildCollisionMesh is also patched by " + string.Join(", ", rv)); return; }
                // The prefix runs last so it sees whether an earlier prefix skipped the rebuild.
                // The postfix runs first so the collider is back on the heightmap before other
                // postfixes look at it. The finalizer puts the collider back if the rebuild
                // throws.
                h.Patch(m, prefix: new HarmonyMethod(typeof(Plugin), "BkRebuildPre") { priority = Priority.Last },
                    postfix: new HarmonyMethod(typeof(Plugin), "BkRebuildPost") { priority = Priority.First },
                    finalizer: new HarmonyMethod(typeof(Plugin), "BkRebuildFin"));
                MethodInfo zone = AccessTools.DeclaredMethod(typeof(ZoneSystem), "SpawnZone");
                h.Patch(zone, prefix: new HarmonyMethod(typeof(Plugin), "BkZonePre"), finalizer: new HarmonyMethod(typeof(Plugin), "BkZoneFin"));
                h.Patch(AccessTools.DeclaredMethod(typeof(Heightmap), "CustomLateUpdate"),
                    prefix: new HarmonyMethod(typeof(Plugin), "BkLatePre") { priority = Priority.First },
                    finalizer: new HarmonyMethod(typeof(Plugin), "BkLateFin"));
                HarmonyMethod waitAll = new HarmonyMethod(typeof(Plugin), "BkWaitAllPre") { priority = Priority.First };
                h.Patch(AccessTools.DeclaredMethod(typeof(Heightmap), "ForceGenerateAll"), prefix: waitAll);
                h.Patch(AccessTools.DeclaredMethod(typeof(MonoUpdaters), "FixedUpdate"), prefix: waitAll);
                MethodInfo tile = AccessTools.DeclaredMethod(typeof(Pathfinding), "BuildTile");
                if (tile != null) h.Patch(tile, prefix: waitAll);
                HarmonyMethod waitOwn = new HarmonyMethod(typeof(Plugin), "BkWaitOwnPre") { priority = Priority.First };
                h.Patch(AccessTools.DeclaredMethod(typeof(Heightmap), "Clear"), prefix: waitOwn);
                h.Patch(AccessTools.DeclaredMethod(typeof(Heightmap), "OnDestroy"), prefix: waitOwn);
                h.Patch(AccessTools.DeclaredMethod(typeof(MonoUpdaters), "LateUpdate"),
                    postfix: new HarmonyMethod(typeof(Plugin), "BkLateUpdatePost") { priority = Priority.Last });
                int guarded = 0;
                foreach (MethodInfo q in AccessTools.GetDeclaredMethods(typeof(ZoneSystem))) {
                    if (q.IsStatic || q.IsAbstract) continue;
                    if (q.Name != "GetGroundHeight" && q.Name != "GetSolidHeight" && q.Name != "FindFloor" && q.Name != "GetGroundData") continue;
                    ParameterInfo[] ps = q.GetParameters();
                    // Only instance overloads whose first parameter is the position p, by value or
                    // by ref, are guarded. Bakes around that position land before the query.
                    if (ps.Length == 0 || ps[0].Name != "p") continue;
                    string pre = ps[0].ParameterType == typeof(Vector3) ? "BkQueryPre" :
                        ps[0].ParameterType == typeof(Vector3).MakeByRefType() ? "BkQueryRefPre" : null;
                    if (pre == null) continue;
                    h.Patch(q, prefix: new HarmonyMethod(typeof(Plugin), pre) { priority = Priority.First });
                    guarded++;
                }
                bkLoop = InsertEarlyAssign();
                // It is a background thread, so it does not keep the process alive at exit.
                bakeThread = new Thread(BakeWorker) { IsBackground = true, Name = "vpf collider bake" };
                bakeThread.Start();
                bkOk = true;
                // On quit, pending bakes land first. After that, rebuilds stay synchronous.
                Application.quitting += () => { try { FinishAllBakes(); } catch { } bkOk = false; };
                Log("terrain collider bake patched (enabled=" + BkOn.Value + ", ground queries guarded=" + guarded +
                    ", next-frame assign " + (bkLoop ? "hooked into EarlyUpdate" : "NOT available, finishing in the same frame") + ")");
            } catch (Exception e) {
                bkOk = false;
                Log("terrain collider bake patch FAILED, off: " + e.Message);
            }
        }

        // Adds the step that puts delayed colliders in place at the start of the next frame (EarlyUpdate).
        private static bool InsertEarlyAssign() {
            try {
                PlayerLoopSystem ls = PlayerLoop.GetCurrentPlayerLoop();
                if (ls.subSystemList == null) return false;
                for (int m = 0; m < ls.subSystemList.Length; m++) {
                    if (ls.subSystemList[m].type != typeof(EarlyUpdate)) continue;
                    PlayerLoopSystem sys = ls.subSystemList[m];
                    var subs = new List<PlayerLoopSystem>(sys.subSystemList ?? new PlayerLoopSystem[0]);
                    // If the step is already present, no second one is added.
                    foreach (PlayerLoopSystem s in subs) if (s.type == typeof(VpfColliderBakeAssign)) return true;
                    // The step is appended to EarlyUpdate, which Unity runs before FixedUpdate and
                    // Update.
                    subs.Add(new PlayerLoopSystem { type = typeof(VpfColliderBakeAssign), updateDelegate = BkEarly });
                    sys.subSystemList = subs.ToArray();
                    ls.subSystemList[m] = sys;
                    PlayerLoop.SetPlayerLoop(ls);
                    return true;
                }
            } catch (Exception e) {
                Log("terrain collider bake: could not add the early-frame step: " + e.Message);
            }
            return false;
        }

        // Background thread: cooks queued meshes one at a time and marks each job done.
        private static void BakeWorker() {
            while (true) {
                BakeJob j = null;
                lock (bakeQ) {
                    // Jobs are taken first in, first out.
                    if (bakeQ.Count > 0) { j = bakeQ[0]; bakeQ.RemoveAt(0); }
                }
                if (j == null) { bakeWake.WaitOne(); continue; }
                // A failed cook still marks the job done, so a waiting main thread is never left
                // hanging. The error is reported when the job lands.
                try { Physics.BakeMesh(j.meshId, false, j.opt); } catch (Exception e) { j.err = e.GetType().Name + ": " + e.Message; }
                // done is set under the lock that Await waits on.
                lock (bakeDoneLock) { j.done = true; Monitor.PulseAll(bakeDoneLock); }
            }
        }

        private static void BkRebuildPre(Heightmap __instance, out MeshCollider __state, bool __runOriginal) {
            __state = null;
            if (!__runOriginal) return; // another prefix skipped the game's rebuild
            // This makes sure a job never lands after a newer rebuild of the same heightmap.
            if (bakes.Count > 0) FinishBakesOf(__instance); // a pending bake of this heightmap lands first
            if (!bkOk || !BkOn.Value) return;
            try {
                // Forced generation, nested generation, a physics step, and a frame already marked
                // in lateDoneFrame all keep the rebuild synchronous.
                if ((bkZoneCtx == 0 && bkLateCtx == 0) || inForce || genDepth > 0 || UnityEngine.Time.inFixedTimeStep ||
                    lateDoneFrame == UnityEngine.Time.frameCount) return; // background only in a client zone spawn or the heightmap's late update
                if (__instance.IsDistantLod || !InGame() || BkRival()) return;
                MeshCollider col = hmCol(__instance);
                if (col == null) return;
                Player p = Player.m_localPlayer;
                if (p == null) return;
                Vector3 pp = p.transform.position;
                Vector3 pos = __instance.transform.position;
                float dx = pp.x - pos.x, dz = pp.z - pos.z;
                float protect = HmProtect.Value;
                // Only x and z count. With ProtectRadius 64, anything within 64 m horizontally
                // (4096 squared) stays synchronous.
                if (dx * dx + dz * dz <= protect * protect) return; // within protect of you, synchronous
                if (PbNearPos(pos)) return; // near player builds, synchronous
                hmCol(__instance) = null; // the game's rebuild only cooks when the collider is gone
                // __state carries the collider to the postfix and finalizer. Null there means this
                // call was not taken over.
                __state = col;
            } catch { }
        }

        private static void BkRebuildPost(Heightmap __instance, MeshCollider __state) {
            if (__state == null) return;
            // The collider goes back right after the game's rebuild. Its mesh is handed over later
            // by Land.
            hmCol(__instance) = __state;
            try {
                Mesh m = collMesh(__instance);
                if (m == null) return;
                BakeJob bj = new BakeJob {
                    hm = __instance, col = __state, mesh = m, meshId = m.GetInstanceID(), opt = __state.cookingOptions,
                    pos = __instance.transform.position, half = __instance.m_width * __instance.m_scale * 0.5f + 2f,
                    late = bkLateCtx > 0 && bkZoneCtx == 0, t0 = Stopwatch.GetTimestamp() };
                // bakes is the main thread's list of pending jobs. bakeQ is the worker's queue and
                // is only touched under its lock.
                bakes.Add(bj);
                lock (bakeQ) bakeQ.Add(bj);
                bakeWake.Set();
            } catch (Exception e) {
                // queueing failed: the collider cooks now on the main thread
                try { __state.sharedMesh = collMesh(__instance); } catch { }
                sBkFailed++;
                Log("terrain collider bake: queueing failed, cooked the vanilla way: " + e.Message);
            }
        }

        private static Exception BkRebuildFin(Heightmap __instance, MeshCollider __state, Exception __exception) {
            if (__exception != null && __state != null) {
                // This puts the collider back if the rebuild threw after the prefix took it,
                // unless something has already set one. The exception is passed on unchanged.
                try { if (hmCol(__instance) == null) hmCol(__instance) = __state; } catch { }
            }
            return __exception;
        }

        private static void Await(BakeJob j) {
            // Fast path: a finished job takes no lock and is not counted as a wait.
            if (j.done) return;
            long t0 = Stopwatch.GetTimestamp();
            // The 50 ms timeout only bounds each single wait. The loop continues until the job is
            // done.
            lock (bakeDoneLock) { while (!j.done) Monitor.Wait(bakeDoneLock, 50); }
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            sBkWaited++;
            sBkWaitMs += ms;
            if (ms > sBkWaitMax) sBkWaitMax = ms;
        }

        // Finish one bake: wait for the worker, then hand the mesh over if the heightmap still holds the mesh
        // it was queued with. Skipped otherwise: destroyed heightmap or collider, or a newer mesh.
        private static void Land(BakeJob j) {
            Await(j);
            try {
                // After a failed cook the job still goes on, because assigning sharedMesh cooks
                // the collider on the main thread.
                if (j.err != null) { sBkFailed++; Log("terrain collider bake: background cook failed (" + j.err + "), the collider cooks the vanilla way"); }
                // Unity's == is true for destroyed objects, so a destroyed heightmap, collider or
                // mesh counts as gone here.
                if (j.hm == null || j.col == null || j.mesh == null || collMesh(j.hm) != j.mesh) { sBkStale++; return; }
                j.col.sharedMesh = j.mesh;
                sBkBaked++;
            } catch (Exception e) {
                sBkFailed++;
                Log("terrain collider bake: assign failed: " + e.Message);
            }
        }

        private static void FinishAllBakes() {
            if (bakes.Count == 0) return;
            // The list is emptied before any job lands, so each job lands only once.
            BakeJob[] all = bakes.ToArray();
            bakes.Clear();
            foreach (BakeJob j in all) Land(j);
        }

        private static void FinishBakesOf(Heightmap hm) {
            // The loop runs backwards so RemoveAt does not skip the next entry.
            for (int i = bakes.Count - 1; i >= 0; i--) {
                BakeJob j = bakes[i];
                // This is plain identity, not Unity's ==.
                if (!ReferenceEquals(j.hm, hm)) continue;
                bakes.RemoveAt(i);
                Land(j);
            }
        }

        // Ground query or nav rebuild near a baked zone: the collider has to be in place first
        private static void FinishBakesAt(Vector3 p) {
            for (int i = bakes.Count - 1; i >= 0; i--) {
                BakeJob j = bakes[i];
                // This is a square test on x and z against each job's own half.
                if (Mathf.Abs(p.x - j.pos.x) > j.half || Mathf.Abs(p.z - j.pos.z) > j.half) continue;
                bakes.RemoveAt(i);
                Land(j);
            }
        }

        // Prefixes on the game's ground queries, navigation build, physics update, forced generation and a
        // heightmap's clear or destruction: pending bakes they may read land first
        private static void BkWaitAllPre() { if (bakes.Count > 0) FinishAllBakes(); }
        private static void BkWaitOwnPre(Heightmap __instance) { if (bakes.Count > 0) FinishBakesOf(__instance); }
        private static void BkQueryPre(Vector3 p) { if (bakes.Count > 0) FinishBakesAt(p); }
        private static void BkQueryRefPre(ref Vector3 p) { if (bakes.Count > 0) FinishBakesAt(p); }
        private static bool BkRival() {
            // The check runs once, at the first rebuild that could be taken over, to catch patches
            // added after BakeInit. If one is found, pending jobs land and the bake stays off.
            if (bkRivalChecked) return !bkOk;
            bkRivalChecked = true;
            try {
                List<string> rv = PatchGuard.Others(bkRebuildM);
                if (rv.Count > 0) { bkOk = false; FinishAllBakes(); Log("terrain collider bake stands down: Heightmap.RebuildCollisionMesh is also patched by " + string.Join(", ", rv)); }
            } catch { }
            return !bkOk;
        }

        // Zone spawns in client mode: terrain rebuilt inside them may be baked in the background
        // Keyed on mode, not __state: Harmony gives all patches of one class on a method one __state, and GenPre's window flag shares SpawnZone.
        private static void BkZonePre(ZoneSystem.SpawnMode mode) { if (mode == ZoneSystem.SpawnMode.Client) bkZoneCtx++; }
        /// <summary>
        /// The counter nests. The finalizer undoes only an increment its own prefix made, and it
        /// runs even when SpawnZone throws, so the counter cannot stay raised.
        /// </summary>
        private static Exception BkZoneFin(ZoneSystem.SpawnMode mode, Exception __exception) { if (mode == ZoneSystem.SpawnMode.Client && bkZoneCtx > 0) bkZoneCtx--; return __exception; }

        // Heightmap.CustomLateUpdate: terrain rebuilt inside it may be baked in the background
        private static void BkLatePre() { bkLateCtx++; }
        /// <summary>
        /// The finalizer also runs on an exception, so a throwing late update does not leave the
        /// counter raised.
        /// </summary>
        private static Exception BkLateFin(Exception __exception) { if (bkLateCtx > 0) bkLateCtx--; return __exception; }
    }
}
