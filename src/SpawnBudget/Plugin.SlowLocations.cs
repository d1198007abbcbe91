/*
 * Keeps a list of location assets whose loading froze the game, saves it between sessions, and
 * uses it to load those assets and build hidden copies of them behind loading screens.
 * LocWatchTick runs each frame: it resets per-world state when the zone system instance changes,
 * stamps the frame a watched asset finishes loading, calls LocPreloadTick, and saves the list once
 * it is dirty and its save time has passed. LocPreloadTick runs LocPrebuildTick while a loading
 * screen is up and reports once per screen. Measurements from LocRememberSlow, LocStallNote,
 * LocSlowLoad and LocStallImport fill the shared worst-hitch and stall maps, and RankKey orders
 * names by them. Prewarm works from proxy ZDOs during play, and DefaultsBump moves old setting
 * defaults once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SpawnBudget
{
    public partial class Plugin : ValheimPerformanceFixes.ModuleBehaviour
    {
        /// <summary>
        /// Handles each uncreated proxy ZDO that carries a location hash at most once per 10 second
        /// window. A location that the zone system delays is watched and logged. A remembered,
        /// measured location starts a full copy. Any other location gets a non-forced copy attempt.
        /// </summary>
        private static void Prewarm(List<ZDO> l)
        {
            // Nothing happens unless the setting is on and either Settled() or ArrivalOk() holds.
            if (l == null || !LocPrewarm.Value || (!Settled() && !ArrivalOk()))
                return;
            var zs = ZoneSystem.instance;
            if (zs == null)
                return;
            // Clearing the handled set every 10 s lets a location be looked at again later. For
            // example, a clear at t=100 sets the next clear to 110, and hashes handled in between
            // are skipped until then.
            if (Time.unscaledTime > nextPrewarmClear)
            {
                prewarmed.Clear();
                nextPrewarmClear = Time.unscaledTime + 10f;
            }
            for (int i = 0; i < l.Count; i++)
            {
                var z = l[i];
                // Only ZDOs of the proxy prefab that are not yet created are considered.
                if (z == null || z.Created || z.GetPrefab() != proxyHash)
                    continue;
                int h = z.GetInt(ZDOVars.s_location, 0);
                // A hash of 0 means no location. Add returns false for a hash already handled in
                // this window, so that hash is skipped.
                if (h == 0 || !prewarmed.Add(h))
                    continue;
                bool delayed;
                // The flag is set only for the length of the zone system call, and finally clears
                // it even if the call throws.
                inPrewarm = true;
                // A throw counts as not delayed, so the location falls through to the copy paths
                // below.
                try { delayed = zs.ShouldDelayProxyLocationSpawning(h); }
                catch { delayed = false; }
                finally { inPrewarm = false; }
                try
                {
                    if (delayed)
                    {
                        // The request time goes into locWatch, so LocWatchTick can later report
                        // how long the asset took to become ready.
                        sLocPrewarm++;
                        LocWatch(h);
                        Log("location prewarm requested: " + LocName(h));
                    }
                    else if (LaEdge != null && LaEdge.Value
                        && LocRemembered(h) && LocMeasuredOk(h)
                        && !preReady.ContainsKey(h) && !preOps.ContainsKey(h))
                    {
                        // A remembered, measured location gets its copy started now.
                        if (TryStartPreInst(h, true))
                            sPreEdge++;
                        else
                            prewarmed.Remove(h);  // build refused; the normal path gets its probe
                    }
                    else
                        TryStartPreInst(h, false);
                }
                catch { }  // must never affect vanilla behavior
            }
        }

        // LocWatch: record when a prewarm was requested for this location.
        private static void LocWatch(int h)
        {
            // Hash 0 is never watched. After that, only the first request time for a hash is kept,
            // so a repeated request does not reset the clock.
            if (h == 0)
                return;
            // The watch map holds at most SlMaxTemplates entries; requests beyond that are not
            // watched.
            if (locWatch.Count >= SlMaxTemplates || locWatch.ContainsKey(h))
                return;
            locWatch[h] = Time.unscaledTime;
        }

        // LocWatchTick: once per frame, note when a watched location asset is
        // loaded, drop stale entries, and run the loading-screen preload.
        private static void LocWatchTick()
        {
            var zs = ZoneSystem.instance;
            // A different zone system instance means a different world or session, so all watches
            // and the loading-screen flag start fresh.
            if (zs != locRefZs)
            {
                LocReleaseAll();    // a new world must not inherit the old one's references
                locRefZs = zs;
                locWatch.Clear();
                locScreenOn = false;
            }
            if (zs == null)
                return;
            if (locWatch.Count > 0)
            {
                // Keys to remove are collected first because the dictionary cannot change while it
                // is being enumerated.
                locWatchTmp.Clear();
                float t = Time.unscaledTime;
                foreach (var kv in locWatch)
                {
                    bool live = false;
                    try
                    {
                        // A location that cannot be resolved, or whose prefab is loaded, counts as
                        // live. A throw also counts as live, so a failing entry is dropped instead
                        // of being checked forever.
                        var zl = GetLoc(kv.Key);
                        live = zl == null || zl.m_prefab.IsLoaded;
                    }
                    catch { live = true; }
                    if (live)
                    {
                        // Stamp the frame the asset became ready on.
                        if (InGame())
                        {
                            // The frame, hash and name are kept for hitch attribution.
                            // MarkAssetHitch also starts the window that CalmWait reads. For
                            // example, a watch made at 50.0 s that is ready at 52.3 s is named
                            // "... (asset ready after 2.3 s)".
                            locLandFrame = Time.frameCount;
                            locLandHash = kv.Key;
                            MarkAssetHitch();
                            locLandName = LocName(kv.Key) + " (asset ready after "
                                + (t - kv.Value).ToString("0.0") + " s)";
                            sLocLandFrames++;
                        }
                        // A ready entry is removed whether or not the game is in play; only
                        // in-game readiness is stamped.
                        locWatchTmp.Add(kv.Key);
                    }
                    else if (t - kv.Value > 60f)
                        locWatchTmp.Add(kv.Key);          // stale: drop, not an error
                }
                for (int i = 0; i < locWatchTmp.Count; i++)
                    locWatch.Remove(locWatchTmp[i]);
            }
            // The preload and pre-build step runs every frame once a zone system exists, even when
            // nothing is watched.
            LocPreloadTick(zs);
            // The list is saved only when something marked it dirty and the delay set in locSaveAt
            // has passed. A save time of 0 means the next tick.
            if (locSlowDirty && Time.unscaledTime >= locSaveAt)
                LocSlowSave();
        }

        // DefaultsBump: a setting still equal to a known old default is moved
        // to the new default once. The file records which moves were done, so
        // a value set again later is never touched.
        private static void DefaultsBump()
        {
            // Each marker line in the defaults file records one move as done. The marker is added
            // even when the setting held another value, so a user's own choice is checked only
            // once. The file is written only when a marker was added, and any error is only
            // logged.
            try
            {
                string dp = Path.Combine(Application.persistentDataPath, "HitchFix.defaults.txt");
                // A missing file means no moves have been recorded yet, so every move below gets
                // its one check.
                var lines = File.Exists(dp) ? new List<string>(File.ReadAllLines(dp)) : new List<string>();
                bool changed = false;
                if (!lines.Contains("2.3.4 MaxPrebuiltCopies 4->8"))
                {
                    // Only the exact old value 4 is moved; any other value is left as it is.
                    if (LaPrebuildMax.Value == 4)
                    {
                        LaPrebuildMax.Value = 8;
                        Log("setting moved to the new default: MaxPrebuiltCopies 4 -> 8"
                            + " (one time only; set it again in the config if you want 4)");
                    }
                    lines.Add("2.3.4 MaxPrebuiltCopies 4->8");
                    changed = true;
                }
                if (!lines.Contains("2.3.9 SizeGuessCandidates 3->0"))
                {
                    if (GuessSeeds != null && GuessSeeds.Value == 3)
                    {
                        GuessSeeds.Value = 0;
                        Log("setting moved to the new default: SizeGuessCandidates 3 -> 0"
                            + " (one time only; set it again in the config if you want 3)");
                    }
                    lines.Add("2.3.9 SizeGuessCandidates 3->0");
                    changed = true;
                }
                if (!lines.Contains("2.1.2 frame caps 10->5"))
                {
                    var moved = new List<string>();
                    // Mathf.Approximately handles the float compare, so a stored 10 moves to 5
                    // while a value like 10.5 stays.
                    void Move(ConfigEntry<float> e, string n)
                    {
                        if (e != null && Mathf.Approximately(e.Value, 10f))
                        {
                            e.Value = 5f;
                            moved.Add(n);
                        }
                    }
                    Move(LocSoftCapMs, "Locations.SoftCapBudgetMs");
                    Move(AdLen, "Adaptive.LenientBudgetMs");
                    Move(FrameBudgetMs, "Heightmap.CombinedFrameBudgetMs");
                    Move(WbMs, "World Budget.BudgetMs");
                    if (moved.Count > 0)
                    {
                        Log("settings moved to the new default: " + string.Join(", ", moved.ToArray())
                            + " 10 -> 5 ms (one time only; set them again in the config if you want 10)");
                    }
                    lines.Add("2.1.2 frame caps 10->5");
                    changed = true;
                }
                if (!lines.Contains("2.1.2 object budgets 6/8->5"))
                {
                    var moved = new List<string>();
                    // Each entry names its own old default here: 6 for the general and location
                    // budgets and 8 for the dungeon room budget. The log line shows each setting's
                    // old value.
                    void Move(ConfigEntry<float> e, float from, string n)
                    {
                        if (e != null && Mathf.Approximately(e.Value, from))
                        {
                            e.Value = 5f;
                            moved.Add(n + " " + from + " -> 5");
                        }
                    }
                    Move(BudgetMs, 6f, "General.BudgetMs");
                    Move(LocBudgetMs, 6f, "Locations.DelayWhenFrameSpawnOverMs");
                    Move(DgBudgetMs, 8f, "Dungeon.RoomBudgetMs");
                    if (moved.Count > 0)
                    {
                        Log("settings moved to the new default: " + string.Join(", ", moved.ToArray())
                            + " ms (one time only; set them again in the config if you want the old value)");
                    }
                    lines.Add("2.1.2 object budgets 6/8->5");
                    changed = true;
                }
                // Writing only on change leaves the file untouched on the common path where every
                // marker is already present.
                if (changed)
                    File.WriteAllLines(dp, lines.ToArray());
            }
            catch (Exception e) { Log("default update check failed: " + e.Message); }
        }

        // PrebuildCap: MaxPrebuiltCopies, never below what the grow path asks
        // for on its own.
        private static int PrebuildCap()
        {
            // The setting is clamped to 1..16, with 8 when it is missing, and then raised to
            // GrowCopies() if that is larger. For example, a setting of 20 with GrowCopies() of 3
            // gives 16, and a setting of 2 with GrowCopies() of 5 gives 5.
            return Math.Max(Mathf.Clamp(LaPrebuildMax != null ? LaPrebuildMax.Value : 8, 1, 16),
                GrowCopies());
        }

        // PreReadyCap: how many full hidden copies may be held: PrebuildCap + 2,
        // at least 8, never above ResMaxV.
        private static int PreReadyCap()
        {
            // For example, a PrebuildCap of 8 gives max(8, 10) = 10, which is then limited by
            // ResMaxV(); a PrebuildCap of 4 still gives 8.
            return Math.Min(Math.Max(8, PrebuildCap() + 2), ResMaxV());
        }

        // LocWorstMs: the worst frame this asset has caused, 0 if not measured yet.
        private static float LocWorstMs(string n)
        {
            float ms;
            // A null name or a name with no measurement gives 0, which callers treat as not
            // measured.
            return (n != null && locSlowMs.TryGetValue(n, out ms)) ? ms : 0f;
        }

        // LocStallMs: the slowest load stall seen for this asset, 0 if none seen yet.
        private static float LocStallMs(string n)
        {
            float ms;
            // As with LocWorstMs, 0 stands for no stall recorded.
            return (n != null && locStallMs.TryGetValue(n, out ms)) ? ms : 0f;
        }

        // RankKey: the combined ranking value. A measured hitch ranks above
        // everything else, a repeat offender above a once-offender; then the
        // load stall; then the size guess.
        private static float RankKey(string n)
        {
            // For example, a worst hitch of 120 ms gives 2000120 for a repeat offender and 1000120
            // otherwise. An unmeasured name with a 900 ms stall gives 900, and a name with neither
            // gives its GuessRank value. The million offset keeps every measured hitch above any
            // stall under a million ms.
            float worst = LocWorstMs(n);
            if (worst > 0f)
                return (Repeats(n) ? 2000000f : 1000000f) + worst;   // measured: worst > stall
            float st = LocStallMs(n);
            return st > 0f ? st : GuessRank(n);    // measured ranks outrank guesses
        }

        // SortWorstFirst: stable insertion sort by RankKey, highest first (a handful of items).
        private static void SortWorstFirst(List<string> l)
        {
            // RankKey is computed again for each comparison, which is fine for the short slow
            // list. The strict < comparison never moves an item past one with an equal key, so
            // ties keep their list order.
            for (int i = 1; i < l.Count; i++)
            {
                string n = l[i];
                float key = RankKey(n);
                int j = i - 1;
                // For example, with keys [5, 9, 7], the 9 shifts past the 5 to give [9, 5, 7], and
                // then the 7 shifts past the 5 to give [9, 7, 5].
                while (j >= 0 && RankKey(l[j]) < key)
                {
                    l[j + 1] = l[j];
                    j--;
                }
                l[j + 1] = n;
            }
        }

        // MsText: the size shown in logs: measured hitch, else load stall,
        // else the size guess.
        private static string MsText(string n)
        {
            float worst = LocWorstMs(n);
            if (worst > 0f)
                return worst.ToString("0") + " ms";
            float stall = LocStallMs(n);
            if (stall > 0f)
                return "not measured yet, load stall " + stall.ToString("0") + " ms";
            // A size guess is shown only for names in locGuess. When no size row exists, the
            // number is shown as "?".
            if (n != null && locGuess.Contains(n))
            {
                VpfSizeRow row;
                return "size guess " + (locSize.TryGetValue(n, out row) ? row.Guess().ToString("0") : "?") + " MB";
            }
            return "not measured yet";
        }

        // LocStallNote: record a measured load stall for this asset, worst
        // wins, and mark the list for saving if the name is already on it.
        private static void LocStallNote(string n, float ms)
        {
            // Empty names, non-positive values and values no larger than the stored stall are
            // ignored, so the stored stall only grows.
            if (string.IsNullOrEmpty(n) || ms <= 0f || ms <= LocStallMs(n))
                return;
            locStallMs[n] = ms;
            // Only names on the slow list are saved, so a stall for any other name changes nothing
            // on disk and does not mark the list dirty.
            if (locSlowNames.Contains(n))
                locSlowDirty = true;
        }

        // LocStallImport: remember load stalls from two sources:
        //  * the LastStalls setting, "name=ms", comma-separated; its names are
        //    also added to the slow list while there is room.
        //  * last session's log lines "HITCH ... owner=location-load ...
        //    location asset: NAME", used only for names already on the slow list.
        private static void LocStallImport(string[] old)
        {
            // The whole import is skipped when keeping the list between sessions is off.
            if (LaKeep == null || !LaKeep.Value)
                return;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var ns = System.Globalization.NumberStyles.Float;
            var names = new List<string>();
            if (LaStalls != null && !string.IsNullOrEmpty(LaStalls.Value))
            {
                var pairs = LaStalls.Value.Split(',');
                for (int i = 0; i < pairs.Length; i++)
                {
                    int eq = pairs[i].IndexOf('=');   // "name=ms"
                    // An entry without '=', or one that starts with '=', has no name and is
                    // skipped. For example, "Foo=350" gives the name "Foo" and 350 ms.
                    if (eq <= 0)
                        continue;
                    string n = pairs[i].Substring(0, eq).Trim();
                    float ms;
                    // Invariant culture means "350.5" parses the same whatever the system locale
                    // is. An entry that does not parse is skipped entirely, even for the slow
                    // list.
                    if (!float.TryParse(pairs[i].Substring(eq + 1).Trim(), ns, inv, out ms))
                        continue;
                    if (n.Length > 0)
                    {
                        // The name joins the slow list only while the list is below LaMax, or 16
                        // when that setting is missing. Its stall is still recorded below either
                        // way.
                        if (!locSlowNames.Contains(n) && locSlowNames.Count < (LaMax != null ? LaMax.Value : 16))
                        {
                            locSlowNames.Add(n);
                            locSlowDirty = true;
                        }
                        if (ms > LocStallMs(n))
                        {
                            LocStallNote(n, ms);
                            names.Add(n + " " + ms.ToString("0") + " ms (setting)");
                        }
                    }
                }
            }
            if (old != null)
            {
                // Group 1 is the hitch in whole ms, and group 2 is the asset name, which ends at
                // whitespace, '|' or '('. For example, "HITCH 420 ms (frame 9):
                // owner=location-load | ... location asset: Foo (x)" gives 420 and "Foo".
                var rx = new System.Text.RegularExpressions.Regex(
                    @"HITCH (\d+) ms \(frame \d+\): owner=location-load \|.*?location asset: ([^\s|(]+)");
                for (int li = 0; li < old.Length; li++)
                {
                    string line = old[li];
                    // This cheap ordinal check skips most lines before the regex runs.
                    if (line.IndexOf("owner=location-load", StringComparison.Ordinal) < 0)
                        continue;
                    var m = rx.Match(line);
                    if (!m.Success)
                        continue;
                    string n = m.Groups[2].Value.Trim();
                    float ms;
                    // The result is not checked. A failed parse leaves ms at 0, which never passes
                    // the comparison below.
                    float.TryParse(m.Groups[1].Value, ns, inv, out ms);
                    if (locSlowNames.Contains(n) && ms > LocStallMs(n))
                    {
                        LocStallNote(n, ms);
                        sStallsImported++;
                        names.Add(n + " " + ms.ToString("0") + " ms (last session's log)");
                    }
                }
            }
            if (names.Count > 0)
            {
                Log("remembered location load stalls (rank unmeasured ones for spare copy slots): "
                    + string.Join(", ", names.ToArray()));
                // A save time of 0 makes the next LocWatchTick write the list at once.
                if (locSlowDirty)
                    locSaveAt = 0f;
            }
        }

        // LocPrebuildTick: every 5 frames behind a loading screen, start at most
        // one hidden copy of a remembered slow location, worst first, and record
        // for each name why it has or has no copy. Unmeasured names only get a
        // spare slot; a full cap drops a lower-ranked copy to make room.
        private static void LocPrebuildTick(ZoneSystem zs)
        {
            // Pre-building needs the pre-build, preload and pre-instantiate settings all on, and
            // at least one remembered name.
            if (LaPrebuild == null || !LaPrebuild.Value || LaPre == null || !LaPre.Value
                || LocPreInst == null || !LocPreInst.Value || locSlowNames.Count == 0)
                return;
            if (Time.frameCount < prebuildNext || zs.m_locations == null || zs.m_locations.Count == 0)
                return;
            // This part runs at most once every 5 frames.
            prebuildNext = Time.frameCount + 5;
            int cap = PrebuildCap();
            float now = Time.unscaledTime;
            bool building = preOps.Count > 0;
            prebuildOrder.Clear();
            prebuildOrder.AddRange(locSlowNames);
            SortWorstFirst(prebuildOrder);
            // "held" counts ready pre-built copies plus pre-built copies still being built, and it
            // is checked against the cap below.
            int held = PrebuiltReady();
            foreach (var kv in preOps)
                if (prebuilt.Contains(kv.Key))
                    held++;
            int stillLoading = 0;
            // The top name is the best-ranked name that exists in this world and is not skipped
            // for distance or for being unmeasured. If it already has a copy of any kind, it loses
            // the right to evict.
            bool topNeedsCopy = true;   // the first eligible name has no copy yet
            bool topSeen = false;
            for (int i = 0; i < prebuildOrder.Count; i++)
            {
                string n = prebuildOrder[i];
                // Names missing from this world are skipped without taking the top place.
                int h = LocHashByName(zs, n);
                if (h == 0)
                {
                    prebuildWhy[n] = "not in this world";
                    continue;
                }
                bool top = !topSeen;
                topSeen = true;
                if (preReady.ContainsKey(h))
                {
                    prebuildWhy[n] = prebuilt.Contains(h) ? "copy ready" : "copy ready (made earlier)";
                    if (top)
                        topNeedsCopy = false;
                    continue;
                }
                if (preOps.ContainsKey(h))
                {
                    prebuildWhy[n] = "copy being built";
                    if (top)
                        topNeedsCopy = false;
                    continue;
                }
                // A ready light copy covers this location, so no full copy is built for it.
                if (SlReady(h))
                {
                    prebuildWhy[n] = "light copy ready, no full copy needed";
                    if (top)
                        topNeedsCopy = false;
                    continue;
                }
                // A name already tried on this loading screen is not tried again. The tried set is
                // cleared when a new screen starts.
                if (prebuildTried.Contains(h))
                {
                    if (top)
                        topNeedsCopy = false;
                    continue;
                }
                string farWhy;
                if (FarSkip(h, out farWhy))
                {
                    // Clearing topSeen passes the top place to the next name.
                    if (top)
                    {
                        topSeen = false;
                        top = false;
                    }
                    prebuildWhy[n] = farWhy;
                    if (farSkipped.Add(h))
                        sFarSkips++;
                    continue;
                }
                bool spare = false;
                // An unmeasured name gives up the top place. With spare slots off it is marked
                // tried so it is placed the normal way and timed. With spare slots on it may only
                // take a free slot and never evicts a measured copy.
                if (!LocMeasuredOk(n))
                {
                    if (top)
                    {
                        topSeen = false;
                        top = false;
                    }
                    if (LaSpare == null || !LaSpare.Value)
                    {
                        prebuildTried.Add(h);
                        prebuildWhy[n] = "not measured yet (placed the normal way once to time it)";
                        sPrebuildUnmeasured++;
                        continue;
                    }
                    spare = true;
                }
                ZoneSystem.ZoneLocation zl = null;
                try { zl = GetLoc(h); }
                catch { }
                if (zl == null)
                {
                    prebuildTried.Add(h);
                    prebuildWhy[n] = "not in this world";
                    continue;
                }
                bool valid = false;
                bool loaded = false;
                try
                {
                    valid = zl.m_prefab.IsValid;
                    loaded = valid && zl.m_prefab.IsLoaded;
                }
                catch { }
                if (!valid)
                {
                    prebuildTried.Add(h);
                    prebuildWhy[n] = "asset reference not valid";
                    continue;
                }
                // A spare name whose asset is not loaded is passed over at once, with no waiting
                // and no slot kept for it.
                if (!loaded && spare)
                {
                    prebuildWhy[n] = "not measured yet; asset still loading (no slot kept for it)";
                    continue;
                }
                // A measured name whose asset is still loading stops the whole pass for its first
                // 1.5 s, so a lower-ranked name cannot take its slot. After that the pass moves
                // on, but one slot per such name stays reserved. For example, with a cap of 8 and
                // 2 names still loading, new copies start only while held is below 6.
                if (!loaded)
                {
                    float since;
                    if (!prebuildWaitAt.TryGetValue(h, out since))
                    {
                        prebuildWaitAt[h] = since = now;
                        sPrebuildWaits++;
                    }
                    prebuildWhy[n] = "asset still loading (waited " + (now - since).ToString("0.0") + " s)";
                    stillLoading++;
                    if (now - since < 1.5f)
                        return;
                    continue;
                }
                // Only one copy is built at a time, and this pass ends until the current build
                // finishes.
                if (building)
                {
                    prebuildWhy[n] = "waiting: another copy is being built";
                    return;
                }
                // When the limits are reached, a top name that still needs a copy may evict any
                // lower-ranked ready pre-built copy. Another measured name may evict only an
                // unmeasured one, and a spare name evicts nothing.
                if (preReady.Count >= PreReadyCap() || held >= cap - stillLoading)
                {
                    if (top && topNeedsCopy && PrebuildEvict(n, false))
                        held--;
                    else if (!spare && PrebuildEvict(n, true))
                        held--;
                    else if (spare)
                    {
                        prebuildWhy[n] = "not measured yet; no spare copy slot (placed the normal way once to time it)";
                        if (prebuildLimitCounted.Add(h))
                            sPrebuildUnmeasured++;
                        continue;
                    }
                    else
                    {
                        prebuildWhy[n] = "copy limit reached (MaxPrebuiltCopies=" + cap
                            + (stillLoading > 0 ? ", " + stillLoading + " kept free for worse ones still loading" : "") + ")";
                        if (prebuildLimitCounted.Add(h))
                            sPrebuildLimit++;
                        continue;
                    }
                }
                // The name is marked tried before the start, so a refused start is not retried on
                // this screen.
                prebuildTried.Add(h);
                // At most one copy is started per pass. The log shows rank i+1 and held+1 out of
                // the cap.
                if (TryStartPreInst(h, true))
                {
                    prebuilt.Add(h);
                    sPrebuilt++;
                    prebuildWhy[n] = spare ? "copy started (spare slot, not measured)" : "copy started";
                    if (spare)
                        sPrebuildSpare++;
                    Log("location copy being pre-built behind the loading screen: " + n + " ("
                        + (spare ? "spare slot: " : "worst ") + MsText(n) + ", rank " + (i + 1) + ", "
                        + (held + 1) + "/" + cap + ")");
                    return;
                }
                // The reason stored in preWhy is recorded for the report.
                prebuildWhy[n] = "start refused: " + preWhy;
                return;
            }
        }

        // PrebuildEvict: drop the lowest-ranked ready pre-built copy (never the
        // top one) to make room for forName; spareOnly drops only unmeasured ones.
        private static bool PrebuildEvict(string forName, bool spareOnly)
        {
            var zs = ZoneSystem.instance;
            if (zs == null)
                return false;
            // The walk starts from the lowest rank of the order built by the last LocPrebuildTick.
            // It stops before index 0, so the best-ranked name is never dropped.
            for (int i = prebuildOrder.Count - 1; i > 0; i--)
            {
                string n = prebuildOrder[i];
                int h = LocHashByName(zs, n);
                GameObject go;
                // Only copies that this pre-build made and that are already ready can be dropped;
                // copies still being built are left alone.
                if (h == 0 || !prebuilt.Contains(h) || !preReady.TryGetValue(h, out go))
                    continue;
                // With spareOnly, copies of measured names are kept and only unmeasured ones can
                // go.
                if (spareOnly && LocMeasuredOk(n))
                    continue;
                // The copy is removed from both sets before it is destroyed, so a failed Destroy
                // cannot leave it counted.
                preReady.Remove(h);
                prebuilt.Remove(h);
                try
                {
                    if (go != null)
                        UnityEngine.Object.Destroy(go);
                }
                catch { }
                sPrebuildEvicted++;
                prebuildWhy[n] = "copy dropped to make room for " + forName;
                Log("location copy dropped to make room for a worse one: " + n + " (" + MsText(n) + ") for "
                    + forName + " (" + MsText(forName) + ")");
                return true;
            }
            return false;
        }

        // PrebuildReport: one line with each name's pre-build state, worst first.
        private static void PrebuildReport()
        {
            // This runs when a loading screen ends. It lists only names given a reason on this
            // screen, in the last rank order, and then clears the reasons for the next screen.
            if (prebuildWhy.Count == 0)
                return;
            var sb = new StringBuilder("hidden location copies behind this loading screen (worst first):");
            for (int i = 0; i < prebuildOrder.Count; i++)
            {
                string n = prebuildOrder[i];
                string why;
                if (prebuildWhy.TryGetValue(n, out why))
                    sb.Append(i == 0 ? " " : " | ").Append(n).Append(" (").Append(MsText(n)).Append("): ").Append(why);
            }
            sb.Append(" | ready now=").Append(PrebuiltReady()).Append("/").Append(PrebuildCap());
            Log(sb.ToString());
            prebuildWhy.Clear();
        }

        /// <summary>
        /// Gives the saved list's path in the persistent data folder, or null if building it
        /// throws, so callers skip the file work.
        /// </summary>
        private static string LocSlowPath()
        {
            try
            {
                return Path.Combine(Application.persistentDataPath, "HitchFix.slowlocations.txt");
            }
            catch
            {
                return null;
            }
        }

        // LocSlowLoad: read the saved slow list. Lines are
        // name<TAB>worst ms<TAB>stall ms<TAB>fast placements, or !name for
        // names measured as not big.
        private static void LocSlowLoad()
        {
            try
            {
                // Nothing is read when keeping the list between sessions is off.
                if (LaKeep == null || !LaKeep.Value)
                    return;
                string path = LocSlowPath();
                if (path == null || !File.Exists(path))
                {
                    Log("slow location assets: no saved list yet");
                    return;
                }
                var inv = CultureInfo.InvariantCulture;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // Blank lines and lines starting with '#' are skipped.
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    // A "!name" line marks a name measured as not big.
                    if (line.StartsWith("!"))
                    {
                        string notBig = line.Substring(1).Trim();
                        if (notBig.Length > 0)
                            locNotBig.Add(notBig);
                        continue;
                    }
                    // For example, "Foo\t350\t0\t2" gives a worst hitch of 350 ms, no stall and 2
                    // fast placements. Columns that are missing or do not parse leave 0.
                    string[] cols = line.Split('\t');
                    string n = cols[0].Trim();
                    float worst = 0f, stall = 0f;
                    if (cols.Length > 1)
                        float.TryParse(cols[1].Trim(), NumberStyles.Float, inv, out worst);
                    if (cols.Length > 2)
                        float.TryParse(cols[2].Trim(), NumberStyles.Float, inv, out stall);
                    if (n.Length == 0)
                        continue;
                    int fast;
                    if (cols.Length > 3 && int.TryParse(cols[3].Trim(), out fast) && fast > 0)
                        locFast[n] = fast;
                    // A name that appears both as "!name" and as a full row counts as slow,
                    // because the full row removes it from the not-big set.
                    locNotBig.Remove(n);
                    if (!locSlowNames.Contains(n))
                        locSlowNames.Add(n);
                    // Values only grow, so duplicate rows keep the larger numbers.
                    if (worst > LocWorstMs(n))
                        locSlowMs[n] = worst;
                    if (stall > LocStallMs(n))
                        locStallMs[n] = stall;
                }
                // If the saved list is longer than the current maximum, LocSlowDropOne shortens it
                // until it fits.
                while (locSlowNames.Count > LaMax.Value)
                    LocSlowDropOne();
                var shown = new List<string>();
                foreach (string n in locSlowNames)
                    shown.Add(n + " " + MsText(n));
                Log("slow location assets: " + locSlowNames.Count + " remembered from earlier sessions"
                    + (locSlowNames.Count > 0 ? " (" + string.Join(", ", shown.ToArray()) + ")" : ""));
            }
            catch (Exception e) { Log("slow location assets: could not read the saved list: " + e.Message); }
        }

        // LocSlowSave: write the slow list (size guesses left out) and up to
        // 300 not-big names.
        private static void LocSlowSave()
        {
            // The dirty flag is cleared first, so a save that fails or is switched off is not
            // tried again until something marks the list dirty.
            locSlowDirty = false;
            if (LaKeep == null || !LaKeep.Value)
                return;
            try
            {
                string path = LocSlowPath();
                if (path == null)
                    return;
                var inv = CultureInfo.InvariantCulture;
                var lines = new List<string>
                {
                    "# location assets that caused a hitch when they finished loading (written by the performance mod; safe to delete)",
                    "# name<TAB>worst hitch in ms (0 = not measured yet)<TAB>load stall in ms (0 = none seen)<TAB>normal placements under BigLocationMs in a row",
                    "# !name = measured as not big (not tried again as a size guess)"
                };
                foreach (string n in locSlowNames)
                {
                    // Names that are only size guesses are left out until a real hitch confirms
                    // them, which LocRememberSlow does by removing them from locGuess.
                    if (locGuess.Contains(n))
                        continue;
                    int fast;
                    locFast.TryGetValue(n, out fast);
                    // Invariant formatting keeps the file readable by LocSlowLoad on any locale. A
                    // name with no fast count writes 0.
                    lines.Add(n + "\t" + LocWorstMs(n).ToString("0", inv) + "\t" + LocStallMs(n).ToString("0", inv) + "\t" + fast);
                }
                int notBig = 0;
                foreach (string n in locNotBig)
                {
                    if (locSlowNames.Contains(n))
                        continue;
                    // Names on the slow list are skipped before counting. The 301st name breaks
                    // the loop, so at most 300 lines are written.
                    if (++notBig > 300)
                        break;
                    lines.Add("!" + n);
                }
                File.WriteAllLines(path, lines.ToArray());
            }
            catch (Exception e) { Log("slow location assets: could not save the list: " + e.Message); }
        }

        // LocHashByName: the location hash for a prefab name, cached; 0 if
        // this world has no such location.
        private static int LocHashByName(ZoneSystem zs, string name)
        {
            int h;
            // Only found hashes are cached, so a name that was missing is looked up again later,
            // for example once the world's location list is filled.
            if (locByName.TryGetValue(name, out h))
                return h;
            h = 0;
            try
            {
                // The stable hash of the name is tried first, and a scan by prefab name is the
                // fallback.
                int stable = name.GetStableHashCode();
                if (GetLoc(stable) != null)
                    h = stable;
                else if (zs.m_locations != null)
                {
                    foreach (var zl in zs.m_locations)
                    {
                        if (zl != null && zl.m_prefabName == name)
                        {
                            h = zl.Hash;
                            break;
                        }
                    }
                }
            }
            catch { h = 0; }
            if (h != 0)
                locByName[name] = h;
            return h;
        }

        /// <summary>
        /// Does a linear scan of the held references for this hash; the list is at most LaMax long.
        /// </summary>
        private static bool LocHeld(int h)
        {
            foreach (var kv in locHeldRefs)
                if (kv.Key == h)
                    return true;
            return false;
        }

        // LocPreloadTick: while a loading screen is up, run the pre-build and
        // request loading of every remembered slow asset once, keeping up to
        // the slow list's max loaded; report once per screen.
        private static void LocPreloadTick(ZoneSystem zs)
        {
            // When the loading screen ends, an unreported screen gets its final reason, the
            // pre-build report is written, and the end time is kept.
            if (!Loading())
            {
                if (locScreenOn && !locScreenDone)
                    LocScreenReport(0, 0, 0, 0, "the loading screen ended before the world's location list was ready");
                if (locScreenOn)
                {
                    try { PrebuildReport(); }
                    catch { }
                    locScreenEndT = Time.unscaledTime;
                }
                locScreenOn = false;
                return;
            }
            // On the first frame of a new screen, the per-screen tries, timers and reasons are
            // reset.
            if (!locScreenOn)
            {
                locScreenStartT = Time.unscaledTime;
                locScreenOn = true;
                locScreenDone = false;
                locScreenTries = 0;
                locScreenNext = 0;
                sLocScreens++;
                prebuildTried.Clear();
                prebuildWaitAt.Clear();
                prebuildWhy.Clear();
                prebuildLimitCounted.Clear();
            }
            try { LocPrebuildTick(zs); }
            catch (Exception e) { Log("location pre-build behind loading screen: " + e.Message); }
            // After the report, only the pre-build keeps running. The request pass repeats every
            // 30 frames until it reports.
            if (locScreenDone || Time.frameCount < locScreenNext)
                return;
            locScreenNext = Time.frameCount + 30;
            locScreenTries++;
            if (LaPre == null || !LaPre.Value)
            {
                LocScreenReport(0, 0, 0, 0, "PreloadBehindLoadingScreens is off");
                return;
            }
            if (locSlowNames.Count == 0)
            {
                LocScreenReport(0, 0, 0, 0, "no slow location assets remembered yet");
                return;
            }
            if (zs.m_locations == null || zs.m_locations.Count == 0)
            {
                // After more than 20 passes (about 600 frames) with no location list, the screen
                // is reported as having none.
                if (locScreenTries > 20)
                    LocScreenReport(0, 0, 0, 0, "the world has no location list yet");
                return;
            }
            int asked = 0, held = 0, unknown = 0, invalid = 0;
            var names = new List<string>();
            for (int i = 0; i < locSlowNames.Count; i++)
            {
                string n = locSlowNames[i];
                int h = LocHashByName(zs, n);
                if (h == 0)
                {
                    unknown++;
                    continue;
                }
                // An asset already held stays loaded, so it is only counted.
                if (LocHeld(h))
                {
                    held++;
                    continue;
                }
                try
                {
                    var zl = GetLoc(h);
                    if (zl == null)
                    {
                        unknown++;
                        continue;
                    }
                    SoftReference<GameObject> r = zl.m_prefab;
                    if (!r.IsValid)
                    {
                        invalid++;
                        continue;
                    }
                    // The reference is kept in locHeldRefs so the asset stays loaded after this
                    // request.
                    r.LoadAsync();
                    locHeldRefs.Add(new KeyValuePair<int, SoftReference<GameObject>>(h, r));
                    NoteReq(h);
                    sLocReloads++;
                    asked++;
                    names.Add(n);
                    // Past LaMax, the oldest held references are released first, so the list works
                    // in first-in, first-out order.
                    while (locHeldRefs.Count > LaMax.Value)
                    {
                        try { locHeldRefs[0].Value.Release(); }
                        catch { }
                        locHeldRefs.RemoveAt(0);
                    }
                }
                catch (Exception e)
                {
                    invalid++;
                    Log("location asset request failed: " + n + " " + e.Message);
                }
            }
            // If some names are unknown and nothing was asked or held, the pass waits for a later
            // retry without reporting, for up to 20 tries, since the world list may still be
            // filling.
            if (unknown > 0 && asked == 0 && held == 0 && locScreenTries <= 20)
                return;
            // For example, with 0 asked, 3 held and nothing unknown or invalid, the reason is "all
            // 3 remembered assets are already loaded and kept". Any mix of counts falls to the
            // last message.
            string why = asked > 0 ? null
                : held > 0 && unknown == 0 && invalid == 0 ? "all " + held + " remembered assets are already loaded and kept"
                : unknown > 0 && held == 0 && invalid == 0 ? "none of the " + unknown + " remembered assets exist in this world"
                : "nothing left to request (" + held + " kept, " + unknown + " not in this world, " + invalid + " without an asset)";
            LocScreenReport(asked, held, unknown, invalid, why, names);
        }

        /// <summary>
        /// Marks the screen as reported, so no more request passes run on it. The name list is read
        /// only when something was requested.
        /// </summary>
        private static void LocScreenReport(int asked, int held, int unknown, int invalid, string why, List<string> names = null)
        {
            locScreenDone = true;
            if (asked == 0)
            {
                sLocScreensNone++;
                locLastWhy = why;
                Log("location assets behind this loading screen: nothing requested: " + why
                    + " | kept loaded now=" + locHeldRefs.Count);
                return;
            }
            locLastWhy = asked + " requested";
            Log("location assets behind this loading screen: requested " + asked
                + " (" + string.Join(", ", names.ToArray()) + ")"
                + (held > 0 ? ", " + held + " already kept" : "")
                + (unknown > 0 ? ", " + unknown + " not in this world" : "")
                + (invalid > 0 ? ", " + invalid + " without an asset" : "")
                + " | kept loaded now=" + locHeldRefs.Count + " (until you log out)");
        }

        // CalmWait: true shortly after an asset hitch while frames are still rough.
        private static bool CalmWait()
        {
            // A setting of 0 or below turns this off. For example, with a setting of 3, a hitch at
            // 100 s and a rough frame at 110 s, the result at 112 s is true, since 12 < 20 and 2 <
            // 3.
            if (LaCalm == null || LaCalm.Value <= 0f)
                return false;
            float t = Time.unscaledTime;
            return t - assetHitchAt < 20f && t - roughAt < LaCalm.Value;
        }

        private static void CalmTick()
        {
            // A frame is rough when it takes longer than LocOverMs, or 15 ms when that setting is
            // missing or not positive. For example, a 20 ms frame sets roughAt.
            float limit = LocOverMs != null && LocOverMs.Value > 0f ? LocOverMs.Value : 15f;
            if (Time.unscaledDeltaTime * 1000f > limit)
                roughAt = Time.unscaledTime;
        }

        /// <summary>
        /// Counts names on the slow list that have no measured worst hitch yet.
        /// </summary>
        private static int LocUnmeasured()
        {
            int count = 0;
            foreach (string n in locSlowNames)
                if (LocWorstMs(n) <= 0f)
                    count++;
            return count;
        }

        /// <summary>
        /// Counts pre-built copies that are ready, leaving out any still being built.
        /// </summary>
        private static int PrebuiltReady()
        {
            int count = 0;
            foreach (int h in prebuilt)
                if (preReady.ContainsKey(h))
                    count++;
            return count;
        }

        private static void MarkAssetHitch()
        {
            // Both times are set together, so CalmWait sees both a recent hitch and a recent rough
            // frame.
            assetHitchAt = roughAt = Time.unscaledTime;
        }

        // LocRememberSlow: an asset load froze the game for ms. Confirms a size
        // guess, raises a listed name's worst hitch, or adds the name to the
        // slow list (through LocBigAdd when a big-location threshold is set).
        private static void LocRememberSlow(int h, double ms)
        {
            // The prefab name is found through the location. An unknown hash or a lookup that
            // throws records nothing.
            if (h == 0)
                return;
            string n = null;
            try
            {
                var zl = GetLoc(h);
                if (zl != null)
                    n = zl.m_prefabName;
            }
            catch { }
            if (string.IsNullOrEmpty(n))
                return;
            float m = (float)ms;
            // The stall is recorded for every name first, whether or not it ends up on the list.
            LocStallNote(n, m);
            int idx = locSlowNames.IndexOf(n);
            float big = BigV();
            // A listed name at or above the big threshold resets its run of fast placements. If it
            // was a size guess, that guess is confirmed and saved 3 s later.
            if (idx >= 0 && big > 0f && m >= big)
            {
                if (locFast.Remove(n))
                    locSlowDirty = true;
                if (locGuess.Remove(n))
                {
                    sGuessKept++;
                    locSlowDirty = true;
                    locSaveAt = Time.unscaledTime + 3f;
                    Log("size guess confirmed: " + n + " (its asset load froze the game for " + m.ToString("0") + " ms; kept and saved)");
                }
            }
            // An unlisted name under the big threshold is only counted.
            if (idx < 0 && big > 0f && m < big)
            {
                sBigUnder++;
                return;
            }
            // An unlisted name at or above the threshold goes through LocBigAdd instead of being
            // added here.
            if (idx < 0 && big > 0f)
            {
                LocBigAdd(n, h, m, "its asset load froze the game for " + m.ToString("0") + " ms");
                return;
            }
            if (idx >= 0)
            {
                float old = LocWorstMs(n);
                // The worst hitch is raised only by more than 0.5 ms. For example, an old value of
                // 100 stays at 100 for 100.4 but becomes 101 for 101.
                if (m > old + 0.5f)
                {
                    locSlowMs[n] = m;
                    locSlowDirty = true;
                    locSaveAt = Time.unscaledTime + 3f;
                    Log("slow location asset worst hitch updated: " + n + " " + (old > 0f ? old.ToString("0") : "?")
                        + " -> " + m.ToString("0") + " ms");
                }
                return;
            }
            // This point is reached only when no big threshold is set and the name is unlisted.
            // The name is added with its hash cached, and the list is trimmed to LaMax, or 16 when
            // that setting is missing.
            locSlowNames.Add(n);
            locSlowMs[n] = m;
            locByName[n] = h;
            while (locSlowNames.Count > (LaMax != null ? LaMax.Value : 16))
                LocSlowDropOne();
            locSlowDirty = true;
            // The save is delayed 3 s, so several new entries in quick succession share one write.
            locSaveAt = Time.unscaledTime + 3f;
            Log("slow location asset remembered: " + n + " (" + m.ToString("0") + " ms, " + locSlowNames.Count + " on the list"
                + (LaKeep != null && LaKeep.Value ? ", saved for the next session" : "") + ")");
        }
    }
}
