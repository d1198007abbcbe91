/*
 * Handles three jobs for the spawn budget: it lands deferred collider bakes after late update,
 * tracks where locations have been placed so that hidden ready copies far from the player can be
 * dropped or skipped, and holds creature loot in a queue that a per-frame tick replays within item
 * and time budgets. The drop queue uses a Harmony prefix on CharacterDrop.DropItems that returns
 * false to hold a call. A reverse-patched snapshot of that method later replays the held call,
 * with dqReplaying set so the prefix lets it through. Known spots are keyed by location hash and
 * are reset whenever ZoneSystem.instance changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimPerformanceFixes;
using Random = UnityEngine.Random;
namespace SpawnBudget
{
    public partial class Plugin : ModuleBehaviour
    {
        /// <summary>
        /// Records the frame, then lands pending bakes. Jobs flagged late stay queued unless `now`
        /// is true, which happens when bkLoop is off, BkSame is set, or baking has stood down.
        /// </summary>
        private static void BkLateUpdatePost()
        {
            lateDoneFrame = Time.frameCount;
            if (bakes.Count == 0) return;
            bool now = !bkLoop || BkSame.Value || !bkOk;
            // Walks backwards so RemoveAt does not shift entries that are still to be visited.
            for (int i = bakes.Count - 1; i >= 0; i--)
            {
                BakeJob b = bakes[i];
                if (b.late && !now) continue;
                bakes.RemoveAt(i);
                Land(b);
            }
        }
        private static void BkEarly()
        {
            // Exceptions are swallowed so that an early-update hook never throws.
            try { if (bakes.Count > 0) FinishAllBakes(); } catch { }
        }
        private static string BakeStats()
        {
            // When bkOk is false, "OFF/stood down" is shown whatever BkOn says.
            return "colliderBake " + (!bkOk ? "OFF/stood down" : BkOn.Value ? "on" : "off")
                + " baked=" + sBkBaked + " waited=" + sBkWaited
                + " waitMs=" + sBkWaitMs.ToString("0.0") + " maxWait=" + sBkWaitMax.ToString("0.0")
                + "ms stale=" + sBkStale + " failed=" + sBkFailed;
        }
        private static void BakeStatsReset()
        {
            sBkStale = sBkFailed = sBkWaited = sBkBaked = 0; sBkWaitMs = sBkWaitMax = 0;
        }
        /// <summary>
        /// Binds the location-copy settings. The ranges clamp GrowMaxCopies to 8..SlMaxTemplates,
        /// the distance to 150..5000 m, the grace to 0..600 s and the repeat threshold to 2..10.
        /// </summary>
        private void CopiesConfig()
        {
            string a = "Spawn Budget - Location Assets";
            GrowOn = Config.Bind(a, "GrowCopiesWithMemory", true, "Let MaxPrebuiltCopies and MaxReserveCopies " +
                "grow with the memory budget (about one copy per average copy size that fits the budget), up to " +
                "GrowMaxCopies. Every copy still has to fit the memory budget and the low-RAM check. Off = the " +
                "two settings are hard limits.");
            GrowMax = Config.Bind(a, "GrowMaxCopies", 16, new ConfigDescription("Most copies GrowCopiesWithMemory " +
                "may grow to (the remembered list holds at most MaxRemembered locations, one copy each).",
                new AcceptableValueRange<int>(8, SlMaxTemplates)));
            FarOn = Config.Bind(a, "DropFarCopies", true, "Let a ready hidden location copy go when you are " +
                "more than DropCopyBeyondMeters from every known spot of that location, so its slot and memory " +
                "go to one you are near. Locations with no known spot are kept. Off = copies stay until used, " +
                "the memory budget or low RAM.");
            FarM = Config.Bind(a, "DropCopyBeyondMeters", 500f, new ConfigDescription("Distance for " +
                "DropFarCopies (meters, measured flat).", new AcceptableValueRange<float>(150f, 5000f)));
            FarGrace = Config.Bind(a, "FarCopyGraceSec", 60f, new ConfigDescription("A copy is never dropped for " +
                "distance in its first this many seconds.", new AcceptableValueRange<float>(0f, 600f)));
            FarSkipPrebuild = Config.Bind(a, "SkipFarCopiesBehindScreens", true, "Needs DropFarCopies. Behind a " +
                "loading screen, make no copy of a location whose every known spot is more than " +
                "DropCopyBeyondMeters from where you arrive (it would only be dropped again).");
            RepeatOn = Config.Bind(a, "PreferSessionRepeats", true, "Measured locations placed SessionRepeatMin " +
                "times or more this session rank first for copy slots and are let go last. Off = worst hitch " +
                "first only.");
            RepeatMin = Config.Bind(a, "SessionRepeatMin", 2, new ConfigDescription("Placements this session " +
                "that make a location count as repeating.", new AcceptableValueRange<int>(2, 10)));
        }
        /// <summary>
        /// Ties every known-spot cache to zs. Nulling worldAtZs forces the next WorldAtRefresh to
        /// rebuild.
        /// </summary>
        private static void SeenReset(ZoneSystem zs)
        {
            seenZs = zs; seenAt.Clear(); sessionPlaced.Clear(); worldAt.Clear(); worldAtZs = null; farSince.Clear(); farSkipped.Clear();
        }
        /// <summary>
        /// Counts each non-ghost placement by prefab name, then stores its position under the
        /// location hash. A spot within 20 m flat of one already stored is skipped, and at most 64
        /// spots are kept, with the oldest removed first.
        /// </summary>
        private static void NoteSeen(ZoneSystem.ZoneLocation location, Vector3 pos, ZoneSystem.SpawnMode mode)
        {
            if (location == null) return;
            if (mode == ZoneSystem.SpawnMode.Ghost) return;
            ZoneSystem zs = ZoneSystem.instance;
            // A different ZoneSystem means a new world, so the old counts and spots are cleared
            // before this one is recorded.
            if (zs != seenZs) SeenReset(zs);
            string pn = location.m_prefabName;
            if (!string.IsNullOrEmpty(pn))
            {
                int placed = 0;
                sessionPlaced.TryGetValue(pn, out placed);
                sessionPlaced[pn] = placed + 1;
            }
            int h = location.Hash;
            // A zero hash still counts toward sessionPlaced above, but it gets no stored spot.
            if (h == 0) return;
            List<Vector3> l;
            if (!seenAt.TryGetValue(h, out l))
            {
                l = new List<Vector3>();
                seenAt[h] = l;
            }
            // Example: a spot is stored at (0,0,0) and a new one arrives at (15,y,10); the flat
            // distance is sqrt(225+100)=18.0, which is under 20, so nothing is added.
            for (int i = 0; i < l.Count; i++) if (Flat(l[i], pos) < 20f) return;
            if (l.Count >= 64) l.RemoveAt(0);
            l.Add(pos);
        }
        private static int SessionPlaced(string n)
        {
            int c;
            // Unknown or null names give 0.
            return n != null && sessionPlaced.TryGetValue(n, out c) ? c : 0;
        }
        private static bool Repeats(string n)
        {
            // Off when RepeatOn is unbound. The threshold falls back to 2 when RepeatMin is
            // unbound.
            return RepeatOn != null && RepeatOn.Value && SessionPlaced(n) >= (RepeatMin != null ? RepeatMin.Value : 2);
        }
        /// <summary>
        /// Horizontal distance only, with y ignored: (3,100,4) against the origin gives 5.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            float x = a.x - b.x, z = a.z - b.z;
            return Mathf.Sqrt(x * x + z * z);
        }
        /// <summary>
        /// Rebuilds the hash-to-positions map from the world's location instances. It skips the
        /// work when the same ZoneSystem still has the same instance count and the last build is
        /// under 60 s old.
        /// </summary>
        private static void WorldAtRefresh(ZoneSystem zs)
        {
            int n = zs.m_locationInstances != null ? zs.m_locationInstances.Count : 0;
            if (zs == worldAtZs && n == worldAtCount && Time.unscaledTime - worldAtT < 60f) return;
            worldAtZs = zs; worldAtCount = n; worldAtT = Time.unscaledTime;
            worldAt.Clear();
            // With no instances the map stays empty, but the timestamp is still set, so an empty
            // world is not rescanned each call.
            if (n == 0) return;
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> kv in zs.m_locationInstances)
            {
                if (kv.Value.m_location == null) continue;
                int h = kv.Value.m_location.Hash;
                if (h == 0) continue;
                List<Vector3> l;
                if (!worldAt.TryGetValue(h, out l)) { l = new List<Vector3>(); worldAt[h] = l; }
                l.Add(kv.Value.m_position);
            }
        }
        /// <summary>
        /// Gives the smallest flat distance from p to any world or session spot of the location. It
        /// returns false when no spot is known, which lets callers keep such copies.
        /// </summary>
        private static bool NearestKnown(int h, Vector3 p, out float d)
        {
            d = float.MaxValue; bool any = false;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || h == 0) return false;
            if (zs != seenZs) SeenReset(zs);
            // If the refresh throws, the map from the last good build is used.
            try { WorldAtRefresh(zs); } catch { }
            List<Vector3> l;
            if (worldAt.TryGetValue(h, out l))
                foreach (Vector3 q in l) { any = true; float x = Flat(q, p); if (x < d) d = x; }
            if (seenAt.TryGetValue(h, out l))
                foreach (Vector3 q in l) { any = true; float x = Flat(q, p); if (x < d) d = x; }
            return any;
        }
        /// <summary>
        /// Uses the local player's position unless loading or there is no player, and otherwise
        /// uses the network reference position. It returns false with no ZNet or on any exception.
        /// </summary>
        private static bool RefPos(out Vector3 p)
        {
            p = Vector3.zero;
            ZNet net = ZNet.instance;
            if (net == null) return false;
            try
            {
                Player lp = Player.m_localPlayer;
                p = lp != null && !Loading() ? lp.transform.position : net.GetReferencePosition();
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// 500 m when the setting is unbound.
        /// </summary>
        private static float FarV() { return FarM != null ? FarM.Value : 500f; }
        /// <summary>
        /// True only when both DropFarCopies and SkipFarCopiesBehindScreens are on, a reference
        /// position exists, at least one spot is known, and the nearest spot is beyond the limit.
        /// Example: nearest 800 m with a limit of 500 gives a skip and a reason string.
        /// </summary>
        private static bool FarSkip(int h, out string why)
        {
            why = null;
            if (FarOn == null || !FarOn.Value || FarSkipPrebuild == null || !FarSkipPrebuild.Value) return false;
            Vector3 p; float d;
            if (!RefPos(out p) || !NearestKnown(h, p, out d) || d <= FarV()) return false;
            why = "far: nearest known spot " + d.ToString("0") + " m (DropCopyBeyondMeters " + FarV().ToString("0") + ")";
            return true;
        }
        /// <summary>
        /// Runs at most every 3 s. It keeps farSince as the first time each ready copy was seen,
        /// then drops at most one far copy per run. Copies that are urgent, have an operation in
        /// preOps, are inside their grace time, have no known spot or lie within range are left
        /// alone.
        /// </summary>
        private static void FarTick()
        {
            if (FarOn == null || !FarOn.Value || Time.unscaledTime < farNext) return;
            farNext = Time.unscaledTime + 3f;
            // With no ready copies, all timers are cleared.
            if (preReady.Count == 0) { farSince.Clear(); return; }
            farTmp.Clear();
            // Stale keys are gathered first because a dictionary can't be changed while its keys
            // are enumerated.
            foreach (int k in farSince.Keys) if (!preReady.ContainsKey(k)) farTmp.Add(k);
            for (int i = 0; i < farTmp.Count; i++) farSince.Remove(farTmp[i]);
            float now = Time.unscaledTime;
            foreach (int k in preReady.Keys) if (!farSince.ContainsKey(k)) farSince[k] = now;
            // Timers are kept up to date even while loading, so grace counts from when the copy
            // first became ready.
            if (Loading() || !Settled()) return;
            Vector3 p;
            if (!RefPos(out p)) return;
            float far = FarV(), grace = FarGrace != null ? FarGrace.Value : 60f;
            // The keys are copied into farTmp, so the loop does not enumerate preReady itself.
            farTmp.Clear(); farTmp.AddRange(preReady.Keys);
            foreach (int h in farTmp)
            {
                if (preUrgent.Contains(h) || preOps.ContainsKey(h)) continue;
                // Example: grace 60, since 100, now 150 gives 50 < 60, so the copy is kept.
                float since; if (farSince.TryGetValue(h, out since) && now - since < grace) continue;
                float d;
                if (!NearestKnown(h, p, out d) || d <= far) continue;
                sFarDrops++;
                ResDrop(h, "you are " + d.ToString("0") + " m from its nearest known spot (DropCopyBeyondMeters " + far.ToString("0") + "); the slot is free for a nearer one");
                // One drop per run spreads the releases out over time.
                break;
            }
        }
        /// <summary>
        /// Clamped again, in case the stored value is outside 8..SlMaxTemplates.
        /// </summary>
        private static int GrowMaxV() { return GrowMax == null ? 16 : Mathf.Clamp(GrowMax.Value, 8, SlMaxTemplates); }
        /// <summary>
        /// Returns how many copies the memory budget allows, or 0 when the feature is off. The
        /// result is cached for 2 s, and recomputed early if time went backwards. It is 0 when
        /// there is no budget or the last free-memory reading (≥0 means one exists) is under the
        /// floor.
        /// </summary>
        private static int GrowCopies()
        {
            if (GrowOn == null || !GrowOn.Value) return 0;
            float now = Time.unscaledTime;
            if (growCache >= 0 && now - growAt < 2f && now >= growAt) return growCache;
            growAt = now;
            if (growCache < 0) growCache = 0;
            float bud = ResBudgetMB();
            if (bud <= 0f || (freeMBLast >= 0 && freeMBLast < FreeFloorMB())) return growCache = 0;
            float sum = 0f; int n = 0;
            foreach (int h in preReady.Keys) { sum += CopyMB(h, null); n++; }
            // The average of the ready copies is floored at 24 MB, and 48 MB is assumed when none
            // exist. Example: a 600 MB budget with copies of 30 and 50 MB gives an average of 40,
            // which allows 15 copies, under the cap of 16.
            float avg = n > 0 ? Math.Max(24f, sum / n) : 48f;
            int copies = Mathf.Clamp((int)(bud / avg), 0, GrowMaxV());
            // Logged only the first time a positive count is found.
            if (!growLogged && copies > 0)
            {
                growLogged = true;
                Log("copy limits grow with memory: budget " + bud.ToString("0") + " MB / about " + avg.ToString("0") + " MB per copy -> up to " + copies + " copies (GrowMaxCopies " + GrowMaxV() + "; every copy still has to fit the budget)");
            }
            return growCache = copies;
        }
        private static string CopiesStats()
        {
            // Calling GrowCopies here may refresh its cache.
            return "copies cap prebuilt=" + PrebuildCap() + " reserve=" + ResMaxV()
                + (GrowOn != null && GrowOn.Value ? " (grow " + GrowCopies() + ")" : "")
                + " | far drops=" + sFarDrops + " skipsBehindScreens=" + sFarSkips + " (" + FarV().ToString("0") + " m)"
                + " | repeating this session=" + RepeatCount()
                + " | knownSpots session=" + seenAt.Count + " world=" + worldAt.Count;
        }
        /// <summary>
        /// Counts names at or above the threshold even when PreferSessionRepeats is off.
        /// </summary>
        private static int RepeatCount()
        {
            int c = 0, m = RepeatMin != null ? RepeatMin.Value : 2;
            foreach (KeyValuePair<string, int> kv in sessionPlaced) if (kv.Value >= m) c++;
            return c;
        }
        /// <summary>
        /// The ranges keep items per frame at least 1 and time budgets between 0.25 and 10 ms.
        /// </summary>
        private void DropQueueConfig()
        {
            string s = "Spawn Budget - Drop Queue";
            DqOn = Config.Bind(s, "Enabled", true, "Spread creature loot over several frames instead of all in " +
                "the frame the creatures die (each creature's drops stay together; a big fight's loot comes out " +
                "over a moment). Items are never lost: held drops are dropped at once on save, logout, shutdown, " +
                "teleport, zone unload and after MaxDelaySec. Works with Drop That and DropNSpawn. Off = the game's " +
                "behavior.");
            DqItemsCombat = Config.Bind(s, "ItemsPerFrameInCombat", 2, new ConfigDescription("In combat: items " +
                "dropped per frame (a creature whose drops are more than this still drops in one go, one creature " +
                "per frame).", new AcceptableValueRange<int>(1, 50)));
            DqItems = Config.Bind(s, "ItemsPerFrame", 8, new ConfigDescription("Out of combat: items dropped per " +
                "frame.", new AcceptableValueRange<int>(1, 100)));
            DqMsCombat = Config.Bind(s, "BudgetMsInCombat", 1.5f, new ConfigDescription("In combat: time per " +
                "frame for held drops (ms). At least one creature's drops always go per frame.",
                new AcceptableValueRange<float>(0.25f, 10f)));
            DqMs = Config.Bind(s, "BudgetMs", 3f, new ConfigDescription("Out of combat: time per frame for " +
                "held drops (ms).", new AcceptableValueRange<float>(0.25f, 10f)));
            DqMaxDelay = Config.Bind(s, "MaxDelaySec", 2f, new ConfigDescription("No drop is held longer than " +
                "this (seconds); older ones are all dropped.", new AcceptableValueRange<float>(0.2f, 10f)));
        }
        /// <summary>
        /// Patches DropItems with a prefix at last priority that also runs after the two listed
        /// owners, so their prefixes act first. Prefixes on Logout and TeleportTo, at first
        /// priority, flush held drops before those run. Any failure sets dqOff, which makes DqPre
        /// leave the game path alone.
        /// </summary>
        private static void DropQueuePatch(Harmony h)
        {
            try
            {
                dqTarget = AccessTools.DeclaredMethod(typeof(CharacterDrop), "DropItems");
                if (dqTarget == null) { dqOff = "DropItems not found"; Log("drop queue: CharacterDrop.DropItems not found, off"); return; }
                h.Patch(dqTarget, prefix: new HarmonyMethod(typeof(Plugin), "DqPre") { priority = Priority.Last, after = new[] { DnsId, "examplemodder.valheim.drop_that" } });
                MethodInfo logout = AccessTools.DeclaredMethod(typeof(Game), "Logout");
                if (logout != null) h.Patch(logout, prefix: new HarmonyMethod(typeof(Plugin), "DqLogoutPre") { priority = Priority.First });
                MethodInfo tp = AccessTools.DeclaredMethod(typeof(Player), "TeleportTo");
                if (tp != null) h.Patch(tp, prefix: new HarmonyMethod(typeof(Plugin), "DqTeleportPre") { priority = Priority.First });
                Log("drop queue patch ok (enabled=" + DqOn.Value + ", combat " + DqItemsCombat.Value + " items / " + DqMsCombat.Value
                    + " ms, else " + DqItems.Value + " items / " + DqMs.Value + " ms, max hold " + DqMaxDelay.Value + " s)");
            }
            catch (Exception ex) { dqOff = "patch failed"; Log("drop queue patch failed, game behavior: " + ex.Message); }
        }
        /// <summary>
        /// Has an empty body. ReversePatch swaps it for a snapshot of DropItems, so calling it
        /// replays the game's method, with the transpilers present at snapshot time, without going
        /// through the prefix again.
        /// </summary>
        private static void DropItemsStub(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool cheated)
        { }

        /// <summary>
        /// Prepares the replay copy once, on first need. dqTried makes a failure permanent for the
        /// session. Postfixes from owners not starting with "vpf." make it refuse.
        /// </summary>
        private static bool DqReady()
        {
            if (dqRun != null) return true;
            if (dqTried) return false;
            dqTried = true;
            try
            {
                Patches inf = Harmony.GetPatchInfo(dqTarget);
                if (inf != null) foreach (Patch p in inf.Postfixes)
                        if (!p.owner.StartsWith("vpf.", StringComparison.Ordinal))
                        { dqOff = "postfix by " + p.owner; Log("drop queue off: CharacterDrop.DropItems has a postfix by " + p.owner + " (it would run before the held items exist)"); return false; }
                MethodInfo stub = AccessTools.DeclaredMethod(typeof(Plugin), "DropItemsStub");
                MethodInfo rev = Harmony.ReversePatch(dqTarget, new HarmonyMethod(stub) { reversePatchType = HarmonyReversePatchType.Snapshot });
                if (rev == null) { dqOff = "copy failed"; Log("drop queue off: copy of DropItems could not be made"); return false; }
                // The stub now runs the copy; a delegate can be bound to it (the copy itself may be a dynamic method).
                dqRun = (DropItemsFn)Delegate.CreateDelegate(typeof(DropItemsFn), stub);
                Log("drop queue ready (DropItems copy with IL changes by: " + (inf == null ? "-" : string.Join(",", inf.Transpilers.Select(x => x.owner))) + ")");
                return true;
            }
            catch (Exception ex) { dqOff = "copy failed"; Log("drop queue off: copy of DropItems failed: " + ex.Message); return false; }
        }
        /// <summary>
        /// Holding happens only on a client that has a local player and live scene and zone
        /// systems.
        /// </summary>
        private static bool DqWorld()
        {
            try { ZNet n = ZNet.instance; return n != null && !n.IsDedicated() && ZNetScene.instance != null && ZoneSystem.instance != null && Player.m_localPlayer != null; }
            catch { return false; }
        }
        /// <summary>
        /// Only positive counts add up: {(a,3),(b,0),(c,-1)} gives 3.
        /// </summary>
        private static int DqCount(List<KeyValuePair<GameObject, int>> d)
        {
            int n = 0; for (int i = 0; i < d.Count; i++) if (d[i].Value > 0) n += d[i].Value; return n;
        }
        private static int DqCap() { return SpawnBudgetPressure.Combat ? DqItemsCombat.Value : DqItems.Value; }
        /// <summary>
        /// Holds a creature's drops when the frame is full or the queue is not empty. A false
        /// __runOriginal means an earlier prefix already skipped the call, and replays are let
        /// through. Any exception returns true, so the game drops the items itself.
        /// </summary>
        private static bool DqPre(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool cheated, bool __runOriginal)
        {
            if (!__runOriginal || dqReplaying) return true;
            try
            {
                // Also passes the call through while the flushing flag is set.
                if (DqOn == null || !DqOn.Value || dqOff != null || drops == null || drops.Count == 0 || flushing) return true;
                if (!DqWorld()) return true;
                int items = DqCount(drops);
                if (items <= 0) return true;
                int f = Time.frameCount;
                // The per-frame item count restarts on the first call of each frame.
                if (f != dqFrame) { dqFrame = f; dqFrameItems = 0; }
                // Example with a cap of 2: a first creature with 5 items goes direct because the
                // count is 0. A second with 1 item would make 6 > 2, so it is held.
                if (dq.Count == 0 && (dqFrameItems == 0 || dqFrameItems + items <= DqCap()))
                {
                    // room this frame and nothing ahead of it: the game runs as it always did
                    dqFrameItems += items; sDqDirect++; return true;
                }
                // Without a replay copy the items can't be held, so the game path runs.
                if (!DqReady()) return true;
                // The time and item count are recorded for the age limit and the per-frame budget.
                dq.Add(new DqEntry { drops = drops, pos = centerPos, area = dropArea, cheated = cheated, at = Time.unscaledTime, items = items });
                sDqHeld++;
                if (dq.Count > sDqMaxLen) sDqMaxLen = dq.Count;
                return false; // skip the loot burst this frame; Tick spreads it out
            }
            catch { return true; }
        }
        /// <summary>
        /// Replays one entry through the copy. dqReplaying makes DqPre pass the call, and finally
        /// clears the flag even on a throw, so later game drops are handled normally. Exceptions
        /// are logged so the rest of the queue still runs.
        /// </summary>
        private static void DqOne(DqEntry e)
        {
            dqReplaying = true;
            try { dqRun(e.drops, e.pos, e.area, e.cheated); }
            catch (Exception ex) { Log("drop queue: held drop threw: " + ex.Message); }
            finally { dqReplaying = false; }
            float wait = Time.unscaledTime - e.at;
            if (wait > dqWorstWait) dqWorstWait = wait;
        }
        /// <summary>
        /// Releases held drops each frame. Everything is flushed if the queue is disabled or the
        /// world is closing. Entries too old or whose zone is unloaded go at once. The rest go
        /// oldest first until the item cap or time budget is reached, except that the first one
        /// always goes.
        /// </summary>
        private static void DropQueueTick()
        {
            if (dq.Count == 0) return;
            if (DqOn == null || !DqOn.Value || dqRun == null) { DqFlush("toggle off"); return; }
            if (ZNetScene.instance == null || ZoneSystem.instance == null) { DqFlush("world closing"); return; }
            int f = Time.frameCount;
            if (f != dqFrame) { dqFrame = f; dqFrameItems = 0; }
            float now = Time.unscaledTime;
            float maxDelay = DqMaxDelay.Value;
            ZoneSystem zs = ZoneSystem.instance;
            // entries held past MaxDelaySec or whose zone is no longer loaded go at once
            for (int i = dq.Count - 1; i >= 0; i--)
            {
                DqEntry e = dq[i];
                bool loaded = true;
                // If IsZoneLoaded throws, the entry counts as loaded and only its age can release
                // it.
                try { loaded = zs.IsZoneLoaded(e.pos); } catch { }
                if (!loaded || now - e.at >= maxDelay)
                { dq.RemoveAt(i); DqOne(e); sDqRan++; dqFrameItems += e.items; }
            }
            if (dq.Count == 0) return;
            int cap = DqCap();
            float budget = SpawnBudgetPressure.Combat ? DqMsCombat.Value : DqMs.Value;
            // Direct drops and expired entries this frame can already fill the cap, so the queue
            // then waits a frame.
            if (dqFrameItems >= cap) return;
            Stopwatch sw = Stopwatch.StartNew();
            int n = 0;
            while (dq.Count > 0)
            {
                DqEntry e = dq[0];
                // The first entry skips both checks, so one creature's drops always go even when
                // they exceed the cap alone. Example: a cap of 8, 3 already dropped, and queued
                // entries of 4 then 2 items: 4 runs (7), then 7+2 > 8 stops.
                if (n > 0)
                {
                    if (dqFrameItems + e.items > cap) break;
                    if (sw.Elapsed.TotalMilliseconds >= budget) break;
                }
                dq.RemoveAt(0);
                DqOne(e);
                sDqRan++;
                n++;
                dqFrameItems += e.items;
            }
            double ms = sw.Elapsed.TotalMilliseconds;
            if (ms > dqWorstMs) dqWorstMs = ms;
        }
        /// <summary>
        /// Replays every held entry at once. The queue is copied and cleared before replaying, so
        /// DropQueueTick and DqPre see it empty while the entries run.
        /// </summary>
        private static void DqFlush(string why)
        {
            if (dq.Count == 0) return;
            int n = dq.Count, items = 0;
            Stopwatch sw = Stopwatch.StartNew();
            DqEntry[] all = dq.ToArray();
            dq.Clear();
            for (int i = 0; i < all.Length; i++) { items += all[i].items; if (dqRun != null) DqOne(all[i]); }
            sDqFlushed += n;
            Log("drop queue flush (" + why + "): " + n + " creature drop(s), " + items + " item(s), " + sw.Elapsed.TotalMilliseconds.ToString("0.0") + " ms");
        }
        /// <summary>
        /// Errors are swallowed so Logout and TeleportTo still run.
        /// </summary>
        private static void DqLogoutPre() { try { DqFlush("logout"); } catch { } }
        private static void DqTeleportPre() { try { DqFlush("teleport"); } catch { } }
        private static string DropQueueStats()
        {
            // A set dqOff reason replaces "on".
            return "drop queue " + (DqOn == null || !DqOn.Value ? "off" : (dqOff ?? "on")) + ": direct " + sDqDirect
                + ", held " + sDqHeld + ", ran " + sDqRan + ", flushed " + sDqFlushed + ", waiting " + dq.Count
                + ", longest " + sDqMaxLen + ", worst wait " + dqWorstWait.ToString("0.00")
                + " s, worst frame " + dqWorstMs.ToString("0.0") + " ms";
        }

        /// <summary>
        /// Blends four load signals into SpawnBudgetPressure.Value, each scaled to 0..1: pending
        /// spawns, location deferrals, frame time and instance count. The pending term has weight
        /// 0.5, location 0.15, frame time 0.2 and instances 0.15. The result is smoothed with
        /// separate rise and fall times.
        /// </summary>
        private static void UpdatePressure(float dt)
        {
            if (dt <= 0f) return;
            // jump frames capped at 250 ms
            float u = Mathf.Min(Time.unscaledDeltaTime, 0.25f);
            // An average with a one-second time scale: dt 0.1 s moves dtEma 10% of the way to the
            // new frame time.
            dtEma += (u - dtEma) * Mathf.Clamp01(dt / 1f);
            float idle = AdFrameMs.Value / 1000f;
            // 0 at the idle frame time and 1 at twice it. With AdFrameMs 16.7 and dtEma 25 ms,
            // this gives about 0.5.
            float fps = Mathf.Clamp01((dtEma - idle) / idle);
            // a big batch nearby or a backlog of creatures far away is what those counts are for,
            // near weights them most
            float p = Mathf.Max(Mathf.Clamp01(lastPendNear / 150f), 0.7f * Mathf.Clamp01(lastPendDist / 600f));
            float loc = Mathf.Clamp01(zoneDefer / 5f + locDeferRun / 10f);
            int inst = 0;
            try { inst = ZNetScene.instance != null ? ZNetScene.instance.NrOfInstances() : 0; } catch { }
            // 0 up to 2000 instances and 1 at 8000: 5000 gives 0.5.
            float bulk = Mathf.Clamp01((inst - 2000f) / 6000f);
            float norm = Mathf.Clamp01(0.50f * p + 0.15f * loc + 0.20f * fps + 0.15f * bulk);
            float cur = SpawnBudgetPressure.Value;
            // Rising and falling use different time constants. When dt ≥ tc, the value jumps
            // straight to norm.
            float tc = norm > cur ? AdRise.Value : AdFall.Value;
            SpawnBudgetPressure.Value = cur + (norm - cur) * Mathf.Clamp01(dt / tc);
            SpawnBudgetPressure.Raw = norm;
            SpawnBudgetPressure.Instances = inst;
            SpawnBudgetPressure.PendingNear = lastPendNear;
            SpawnBudgetPressure.PendingDistant = lastPendDist;
        }

        // smoothed pressure between AdLow and AdHigh as 0..1, scaled by AdStr
        private static float AdT()
        {
            // hi is kept above lo so the division never hits zero. Example: lo 0.2, hi 0.6 and
            // pressure 0.4 give 0.5 × AdStr.
            float lo = AdLow.Value, hi = Mathf.Max(AdHigh.Value, lo + 0.01f);
            return Mathf.Clamp01((SpawnBudgetPressure.Value - lo) / (hi - lo)) * AdStr.Value;
        }

        // counts distant ZDOs not yet created, at most twice a second; those waiting longer
        // than PendStale count as stale
        private static void CountPendDist(List<ZDO> dist)
        {
            // distSeen holds when each uncreated ZDO was first seen. It is rebuilt through
            // distSeenNext, so created ZDOs and ZDOs no longer listed are forgotten.
            float now = Time.unscaledTime;
            if (now < nextPendCount) return;
            nextPendCount = now + 0.5f;
            // A null list zeroes only the fresh count. The stale count and distSeen are left as
            // they were.
            if (dist == null) { lastPendDist = 0; return; }
            float stale = PendStale.Value;
            int fresh = 0, old = 0;
            distSeenNext.Clear();
            for (int i = 0; i < dist.Count; i++)
            {
                ZDO z = dist[i];
                if (z == null || z.Created) continue;
                float f;
                if (!distSeen.TryGetValue(z, out f)) f = now;
                distSeenNext[z] = f;
                // Example: PendStale 5, first seen at 10 s and now 16 s, gives old. A PendStale of
                // 0 turns staleness off.
                if (stale > 0f && now - f > stale) old++; else fresh++;
            }
            distSeen.Clear();
            foreach (KeyValuePair<ZDO, float> kv in distSeenNext) distSeen[kv.Key] = kv.Value;
            distSeenNext.Clear();
            lastPendDist = fresh;
            lastPendDistStale = old;
        }

        // network and zone system up, a living local player, and OwnerAtOnce not set
        private static bool ArrivalOk()
        {
            try
            {
                // Any exception reads as not ready.
                if (ZNet.instance == null || OwnerAtOnce()) return false;
                Player lp = Player.m_localPlayer;
                return lp != null && !lp.IsDead() && ZoneSystem.instance != null;
            }
            catch { return false; }
        }

        // marks combat when the local player is hit or is the attacker
        private static void DmgPost(Character __instance, HitData hit)
        {
            try
            {
                Player lp = Player.m_localPlayer;
                // A null hit is allowed, and then only hits on the player count.
                if (lp != null && (__instance == lp || (hit != null && hit.GetAttacker() == lp))) cmbLastHit = Time.unscaledTime;
            }
            catch { }
        }
    }
}
