/*
 * Spreads the cost of spawning world locations and of removing out-of-range objects across frames,
 * through Harmony prefixes, postfixes and finalizers that share static state in the partial Plugin
 * class. LocPre and LocPost bracket each location instantiate. LocPre may turn off a heavy asset
 * so that its instance comes up inactive, and RunPendingLocActivation later activates queued
 * instances and snaps them to the ground within a time budget. RemoveObjectsPre runs before
 * ZNetScene.RemoveObjects: it keeps tracked proxies and dungeons loaded near the load edge for a
 * while, purges dead instance entries, and may replace the removal with a per-frame cap.
 * SuppressReload and ProxySpawnPre stop recently unloaded or already spawned proxies from spawning
 * again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValheimPerformanceFixes;

namespace SpawnBudget
{
    public partial class Plugin : ModuleBehaviour
    {
        /// <summary>
        /// Drains deferred location work in two stages. A ground snap left pending from an earlier
        /// frame runs first, and with the soft cap on it ends this call. Otherwise inactive
        /// instances in locPendingAct are activated until the time limit, then snapped on a later
        /// frame (soft cap) or right away. Each stage needs WbCanStart and TryClaimHeavy to pass.
        /// </summary>
        private static void RunPendingLocActivation()
        {
            // The snap is skipped on the frame stamped in locPendingFrame, so with the soft cap
            // on, activation and snap land on different frames.
            if (locPendingSnap.Count > 0 && Time.frameCount != locPendingFrame)
            {
                // A refused budget or heavy slot clears nothing; the whole snap queue is retried
                // on a later call.
                if (!WbCanStart() || !TryClaimHeavy("softcap-snap")) return;
                Stopwatch sw = Stopwatch.StartNew();
                string snapNames = "";
                // Names are gathered before the snap because their locPendingNames entries are
                // dropped right after it. A destroyed entry is skipped, and an exception here only
                // loses log text.
                try { for (int i = 0; i < locPendingSnap.Count; i++) { GameObject g = locPendingSnap[i]; if (g == null) continue; int id = g.GetInstanceID(); string nm; string k = locPendingNames.TryGetValue(id, out nm) ? nm : g.name; if (snapNames.Length > 0) snapNames += ","; snapNames += k; } } catch { }
                // Snap exceptions are swallowed so the bookkeeping below still runs and the queue
                // does not retry the same failure every frame.
                try { SnapToGround.SnappAll(); } catch { }
                for (int i = 0; i < locPendingSnap.Count; i++) { GameObject g = locPendingSnap[i]; if (g != null) locPendingNames.Remove(g.GetInstanceID()); }
                locPendingSnap.Clear();
                locFrame = Time.frameCount;
                // Marks this frame's location count as used. The Math.Max keeps it at least 1, so
                // LocMaxPF 0 or negative still gives 1.
                locCount = Math.Max(1, LocMaxPF.Value);
                sw.Stop();
                if (LogSlow.Value) Log("location SoftCap SnapToGround " + (snapNames.Length > 0 ? snapNames : "?") + " " + sw.Elapsed.TotalMilliseconds.ToString("0.0") + " ms");
                NoteHeavyCandidate("SoftCap.SnapToGround", "SpawnBudget", sw.Elapsed.TotalMilliseconds); WbCharge(sw.Elapsed.TotalMilliseconds);
                ValheimPerformanceFixes.FrameCost.Add("location", sw.Elapsed.TotalMilliseconds, "ground snap " + snapNames);
                // With the soft cap on, a frame that snapped does no activation. With it off,
                // control falls through and may activate in the same call.
                if (LocSoftCap != null && LocSoftCap.Value) return;
            }
            // Activation also skips the frame stamped in locPendingFrame, which the soft-cap
            // branch below sets.
            if (locPendingAct.Count == 0 || Time.frameCount == locPendingFrame) return;
            if (!WbCanStart() || !TryClaimHeavy("softcap-act")) return;
            Stopwatch swo = Stopwatch.StartNew();
            int n = 0; string names = "";
            // The limit is LocSoftCapMs with the soft cap on, otherwise effectively unlimited
            // (9999 ms). It is then clipped to the remaining frame budget, never below 0.5 ms.
            // Example: soft cap 3 ms with WbLeft 1.2 gives 1.2 ms; with WbLeft 0.1 it gives 0.5
            // ms.
            double lim = LocSoftCap != null && LocSoftCap.Value ? LocSoftCapMs.Value : 9999.0;
            lim = Math.Min(lim, Math.Max(0.5, WbLeft()));
            try
            {
                for (int i = 0; i < locPendingAct.Count; i++)
                {
                    GameObject g = locPendingAct[i];
                    // Destroyed or already active entries are skipped here and dropped by the
                    // finally below.
                    if (g == null || g.activeSelf) continue;
                    // Checking only once n > 0 lets at least one object activate even when the
                    // limit is already spent. The check after activation stops right after an
                    // expensive one.
                    if (n > 0 && swo.Elapsed.TotalMilliseconds >= lim) break;
                    try
                    {
                        string nm = g.name; int id = g.GetInstanceID();
                        // A name stored at queue time wins over the live object name, which may
                        // differ for an instance.
                        string pn; if (locPendingNames.TryGetValue(id, out pn)) nm = pn;
                        g.SetActive(true); n++;
                        // Each activated object joins the snap queue and keeps its display name
                        // until the snap stage removes it.
                        locPendingSnap.Add(g); locPendingNames[id] = nm;
                        if (names.Length > 0) names += ",";
                        names += nm;
                    }
                    catch (Exception e) { Log("deferred location activation threw: " + e.Message); }
                    if (swo.Elapsed.TotalMilliseconds >= lim) break;
                }
            }
            finally { locPendingAct.RemoveAll(g => g == null || g.activeSelf); }
            // Soft cap: stop here and leave the snap for a later frame. Stamping locPendingFrame
            // blocks both stages for the rest of this frame.
            if (LocSoftCap != null && LocSoftCap.Value && locPendingSnap.Count > 0)
            {
                locPendingFrame = Time.frameCount;
                locFrame = Time.frameCount;
                locCount = Math.Max(1, LocMaxPF.Value);
                swo.Stop();
                if (LogSlow.Value) Log("location SoftCap activation " + (names.Length > 0 ? names : n + " obj") + " " + swo.Elapsed.TotalMilliseconds.ToString("0.0") + " ms (snap deferred)");
                NoteHeavyCandidate("SoftCap.Activation", "SpawnBudget", swo.Elapsed.TotalMilliseconds); WbCharge(swo.Elapsed.TotalMilliseconds);
                ValheimPerformanceFixes.FrameCost.Add("location", swo.Elapsed.TotalMilliseconds, "activation " + names);
                return;
            }
            // Without the soft cap, the snap runs in this same call right after activation, and
            // the snap list is emptied afterwards.
            try { SnapToGround.SnappAll(); } catch { }
            locPendingSnap.Clear();
            locFrame = Time.frameCount;
            locCount = Math.Max(1, LocMaxPF.Value);
            swo.Stop();
            if (LogSlow.Value) Log("location deferred activation " + (names.Length > 0 ? names : n + " obj") + " " + swo.Elapsed.TotalMilliseconds.ToString("0.0") + " ms");
            NoteHeavyCandidate("LocActivation", "SpawnBudget", swo.Elapsed.TotalMilliseconds); WbCharge(swo.Elapsed.TotalMilliseconds);
            ValheimPerformanceFixes.FrameCost.Add("location", swo.Elapsed.TotalMilliseconds, "activation " + names);
        }
        // heavy test: last measured cost over threshold, or on the manual list
        // the list is comma-separated prefab names, re-read when it changes
        private static bool IsHeavy(int hash)
        {
            double ms;
            // locLastMs only receives costs of non-deferred instantiates (see LocPost), so a split
            // run never lowers a heavy reading.
            if (locLastMs.TryGetValue(hash, out ms) && ms > LocHeavyMs.Value) return true;
            string list = LocHeavyList.Value ?? "";
            // The cached set is rebuilt only when the config string differs from the last one
            // seen. Blank parts are dropped, so " A, ,B" gives {A, B}.
            if (heavyNames == null || heavyListSeen != list)
            {
                heavyListSeen = list;
                heavyNames = new HashSet<string>();
                string[] parts = list.Split(',');
                for (int i = 0; i < parts.Length; i++)
                {
                    string p = parts[i].Trim();
                    if (p.Length > 0) heavyNames.Add(p);
                }
            }
            // The match is by LocName, which falls back to the hash as text when no prefab name is
            // found, and it is case-sensitive (default HashSet comparer).
            return heavyNames.Count > 0 && heavyNames.Contains(LocName(hash));
        }
        /// <summary>
        /// Prefix before a location instantiate. It records the hash, clears the previous call's
        /// defer state, and restarts the stopwatch that LocPost reads. LocPost or LocFin must
        /// follow it, so that any asset turned off here is turned back on.
        /// </summary>
        private static void LocPre(int hash)
        {
            locCurHash = hash;
            locDeferNext = false;
            locAssetOff = null;
            try
            {
                // pbProxyHere is set by ProxySpawnCtx when player builds are near the proxy. Such
                // spawns are only counted and are excluded from the split below.
                if (pbProxyHere) sPbLocKept++;
                // heavy location: deactivate the asset around this one instantiate
                if (locSplitOk && LocSplit.Value && genDepth == 0 && !pbProxyHere
                    && locPendingAct.Count == 0 && locPendingSnap.Count == 0 && Settled())
                {
                    // A location is heavy when IsHeavy says so, its hash is in proxyHeavyHashes,
                    // or its asset's Transform count exceeds LocHeavyPieces. The count includes
                    // inactive children and is cached per hash in locPieces. Example: 900
                    // transforms against LocHeavyPieces 500 gives heavy.
                    bool heavy = IsHeavy(hash) || proxyHeavyHashes.Contains(hash);
                    GameObject asset = LocAsset(hash);
                    if (asset != null && !heavy)
                    {
                        int pieces;
                        if (!locPieces.TryGetValue(hash, out pieces)) { pieces = asset.GetComponentsInChildren<Transform>(true).Length; locPieces[hash] = pieces; }
                        heavy = pieces > LocHeavyPieces.Value;
                    }
                    if (!heavy && proxyHeavyHashes.Contains(hash)) heavy = true;
                    // Only an asset that is active now is turned off, so LocRestore re-enables
                    // only what this prefix changed. Instantiating an inactive prefab yields an
                    // inactive instance whose Awake waits for activation.
                    if (heavy && asset != null && asset.activeSelf) { locAssetOff = asset; locDeferNext = true; }
                }
            }
            catch { }
            // The stopwatch restarts last, so the cost of the heavy check is not counted as the
            // location's time.
            locSw.Restart();
        }
        // put back what LocPre turned off (the defer, or an exception)
        private static void LocRestore()
        {
            LocAssetBack();
            GameObject ao = locAssetOff;
            locAssetOff = null;
            locDeferNext = false;
            // Both state fields are cleared before reactivating, so a throw from SetActive cannot
            // leave a stale defer flag. The catch keeps the finalizer path from raising a new
            // exception.
            if (ao != null && !ao.activeSelf) { try { ao.SetActive(true); } catch { } }
        }
        // drop dead instances (null key, destroyed view, or view without ZDO) from an instances dict
        private static int PurgeDead(Dictionary<ZDO, ZNetView> d)
        {
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws. A null dictionary gives 0; otherwise this pass's count is returned and added
            // to sRmPurged.
            if (d == null) return 0;
            rmDead.Clear();
            foreach (KeyValuePair<ZDO, ZNetView> kv in d)
                if (kv.Key == null || kv.Value == null || kv.Value.GetZDO() == null) rmDead.Add(kv.Key);
            for (int i = 0; i < rmDead.Count; i++) d.Remove(rmDead[i]);
            sRmPurged += rmDead.Count;
            return rmDead.Count;
        }
        /// <summary>
        /// Harmony prefix: returning false skips ZNetScene.RemoveObjects because CappedRemove
        /// already did the work, and true lets the original run. Hysteresis runs first so that kept
        /// proxies are stamped before any removal decision.
        /// </summary>
        private static bool RemoveObjectsPre(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
        {
            // Reset each pass so HoldingBack reflects only this pass; CappedRemove sets it again
            // if it runs.
            lastHeld = 0;
            try { LocKeepAlive(currentNearObjects, currentDistantObjects); }
            catch (Exception e) { Log("location hysteresis threw: " + e.Message); }
            // In guard-only mode no purge happens up front; RemoveObjectsFin purges only after the
            // original throws.
            if (RmGuardOnly == null || !RmGuardOnly.Value)
            {
                if (!Overlap.Yield(Feature.OrphanPrune))
                {
                    try { int g = PurgeDead(instRef(__instance)); if (g > 0) Log("ZNetScene.RemoveObjects guard: purged " + g + " dead instance(s) (total " + sRmPurged + ")"); }
                    catch (Exception e) { Log("RemoveObjects guard failed: " + e.Message); }
                }
            }
            if (RmCapOn != null && RmCapOn.Value && rmCapOk && Settled())
            {
                // RmCapDecide runs once, on the first settled pass. If it stands down, rmCapOk
                // becomes false and later passes skip the cap entirely.
                if (!rmCapChecked) { rmCapChecked = true; if (!RmCapDecide()) return true; }
                // FGN owns removals while its throttle is on
                if (fgnMaxDestroys != null && FgnLimit() > 0.0)
                {
                    // The limit is re-read every pass, so changing the other plugin's setting at
                    // runtime flips ownership. Only the transition is logged.
                    if (!rmFgnYield) { rmFgnYield = true; Log("removal cap: FiresGhettoNetworkMod 'Max Destroys Per Frame' is now " + FgnLimit() + ", its throttle handles removals"); }
                    return true;
                }
                if (rmFgnYield) { rmFgnYield = false; Log("removal cap: FiresGhettoNetworkMod 'Max Destroys Per Frame' is 0 again, this cap handles removals"); }
                // Any exception disables the cap for the session and falls through to return true,
                // so the original removes objects this frame.
                try { CappedRemove(__instance, currentNearObjects, currentDistantObjects); return false; }
                catch (Exception e) { rmCapOk = false; Log("removal cap threw, vanilla removal from now on: " + e.Message); }
            }
            return true;
        }
        // FiresGhettoNetworkMod's "Max Destroys Per Frame", read live from its config
        private static double FgnLimit()
        {
            // BoxedValue goes through Convert with the invariant culture, so int, float or
            // numeric-string entries all work. A missing or unreadable entry gives 0, which counts
            // as not throttling.
            try { return fgnMaxDestroys == null ? 0.0 : Convert.ToDouble(fgnMaxDestroys.BoxedValue, CultureInfo.InvariantCulture); }
            catch { return 0.0; }
        }
        private static ConfigEntryBase FindFgnLimit()
        {
            try
            {
                PluginInfo info;
                // Null when no plugin is loaded under FgnGuid or it has no instance.
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(FgnGuid, out info) || info == null || info.Instance == null) return null;
                ConfigFile cfg = info.Instance.Config;
                if (cfg == null) return null;
                ConfigEntryBase e;
                // The exact section and key are tried first. If they miss, the first entry in any
                // section whose key matches the name, ignoring case, is used.
                if (((IDictionary<ConfigDefinition, ConfigEntryBase>)cfg).TryGetValue(new ConfigDefinition("02 - Client Performance", "Max Destroys Per Frame"), out e) && e != null) return e;
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in cfg)
                    if (kv.Key != null && string.Equals(kv.Key.Key, "Max Destroys Per Frame", StringComparison.OrdinalIgnoreCase)) return kv.Value;
            }
            catch (Exception e) { Log("removal cap: reading FiresGhettoNetworkMod config failed: " + e.Message); }
            return null;
        }
        // decide who owns ZNetScene.RemoveObjects: us, FGN (if its throttle is on), or nobody
        private static bool RmCapDecide()
        {
            var foreign = PatchGuard.Rivals(AccessTools.DeclaredMethod(typeof(ZNetScene), "RemoveObjects"), true, true);
            if (foreign.Count == 0) { Log("removal cap: active (no other mod changes ZNetScene.RemoveObjects)"); return true; }
            var others = new List<string>();
            bool fgn = false;
            foreach (var id in foreign)
            {
                // Owners are matched against FgnGuid by case-insensitive substring; every other id
                // counts as a different mod.
                if (id.IndexOf(FgnGuid, StringComparison.OrdinalIgnoreCase) >= 0) fgn = true;
                else others.Add(id);
            }
            // Any other owner makes the cap stand down for good, even when the FgnGuid plugin is
            // also present, and the log lists every owner.
            if (others.Count > 0)
            {
                rmCapOk = false;
                Log("removal cap stands down: ZNetScene.RemoveObjects is also changed by " + string.Join(", ", foreign));
                return false;
            }
            if (fgn)
            {
                fgnMaxDestroys = FindFgnLimit();
                if (fgnMaxDestroys == null)
                {
                    rmCapOk = false;
                    Log("removal cap stands down: FiresGhettoNetworkMod changes ZNetScene.RemoveObjects and its 'Max Destroys Per Frame' setting could not be read");
                    return false;
                }
                double lim = FgnLimit();
                // A positive limit returns true with rmFgnYield set. The cap stays enabled but
                // RemoveObjectsPre yields each pass while the limit stays above 0.
                if (lim > 0.0)
                {
                    rmFgnYield = true;
                    Log("removal cap stands down while FiresGhettoNetworkMod 'Max Destroys Per Frame' = " + lim + " (its throttle handles removals; checked again every pass)");
                    return true;
                }
                Log("removal cap: active alongside FiresGhettoNetworkMod (" + string.Join(", ", foreign) + "): its 'Max Destroys Per Frame' is 0 so it does not cap removals; this cap runs first and FGN's throttle takes over if that setting goes above 0");
            }
            return true;
        }
        /// <summary>
        /// True while the last removal pass held instances back, or while hysteresis has kept
        /// proxies during the current frame.
        /// </summary>
        internal static bool HoldingBack() { return lastHeld > 0 || keptNow.Count > 0; }
        // remove up to RmCapN instances that are neither near nor distant this frame; the rest stays put this frame
        private static void CappedRemove(ZNetScene zs, List<ZDO> near, List<ZDO> dist)
        {
            // Every near and distant ZDO gets this frame's one-byte mark, and unmarked instances
            // become the removal candidates. Example: frame 1000 gives mark 1000 & 255 = 232.
            int frame = Time.frameCount; byte mark = (byte)(frame & 0xff);
            if (near != null) for (int i = 0; i < near.Count; i++) near[i].TempRemoveEarmark = mark;
            if (dist != null && kaStampFrame != frame) for (int i = 0; i < dist.Count; i++) dist[i].TempRemoveEarmark = mark; // already stamped this frame by the prefix
            Dictionary<ZDO, ZNetView> inst = instRef(zs);
            if (inst == null) return;
            rmList.Clear();
            bool nulls = false;
            foreach (KeyValuePair<ZDO, ZNetView> kv in inst)
            {
                ZNetView v = kv.Value; ZDO z = v != null ? v.GetZDO() : null;
                // A view that is gone or has lost its ZDO is not a candidate. It triggers one
                // purge after the loop, so the dictionary is not changed mid-enumeration.
                if (z == null) { nulls = true; continue; }
                if (z.TempRemoveEarmark != mark) rmList.Add(v);
            }
            if (nulls) { int p = PurgeDead(inst); if (p > 0) Log("ZNetScene.RemoveObjects guard: purged " + p + " dead instance(s) (total " + sRmPurged + ")"); }
            // The cap is at least 1, so RmCapN 0 still removes one object per pass; n counts only
            // removals that are not player-built.
            int lim = Math.Max(1, RmCapN.Value), n = 0, held = 0;
            bool pbLive = PbOn();
            ZDOMan zd = ZDOMan.instance;
            for (int i = 0; i < rmList.Count; i++)
            {
                ZNetView v = rmList[i]; if (v == null) continue;
                ZDO z = v.GetZDO(); if (z == null) continue;
                // Player-built objects are removed regardless of the cap and do not count toward
                // it. Past the cap they are also tallied in sPbRmKept.
                if (pbLive && PlayerBuilt(z))
                {
                    if (n >= lim) { sPbRmKept++; }
                }
                else
                {
                    if (n >= lim) { held++; continue; }
                    n++;
                }
                // Teardown order: the view is detached from its ZDO before its GameObject is
                // destroyed. The ZDO is destroyed only when it is non-persistent and owned here,
                // and the entry leaves the instances dictionary.
                v.ResetZDO();
                UnityEngine.Object.Destroy(v.gameObject);
                if (!z.Persistent && z.IsOwner()) zd.DestroyZDO(z);
                inst.Remove(z);
            }
            // Held instances stay in the dictionary unmarked, so the next pass sees them again as
            // candidates.
            lastHeld = held;
            if (held > 0) { sRmCapped += held; sRmCapFrames++; }
            rmList.Clear();
        }
        /// <summary>
        /// Harmony finalizer: returning null swallows the exception thrown by RemoveObjects. It
        /// does so only in guard-only mode, for null or missing reference errors, after purging
        /// dead entries. The rest of that pass's removal is lost, but the next pass runs on a
        /// cleaned dictionary.
        /// </summary>
        private static Exception RemoveObjectsFin(ZNetScene __instance, Exception __exception)
        {
            if (__exception == null) return null;
            if (RmGuardOnly == null || !RmGuardOnly.Value) return __exception;
            if (!(__exception is NullReferenceException) && !(__exception is UnityEngine.MissingReferenceException)) return __exception;
            if (__exception is NullReferenceException && Overlap.Yield(Feature.OrphanPrune)) { sOvOrphan++; return __exception; }
            try
            {
                int g = PurgeDead(instRef(__instance));
                sRmTrips++;
                // Logging is throttled to once per 10 s of unscaled time, while every trip is
                // still counted.
                if (UnityEngine.Time.unscaledTime >= nextTripLog) { nextTripLog = UnityEngine.Time.unscaledTime + 10f; Log("ZNetScene.RemoveObjects tripped over a broken entry (" + __exception.GetType().Name + "): purged " + g + " dead instance(s), continuing (trips " + sRmTrips + ")"); }
                return null;
            }
            catch { return __exception; }
        }
        private static bool IsDgHash(int h) { return dgHashes.Contains(h); }
        // remember location proxies, and objects that have a DungeonGenerator
        private static void TrackProxy(ZDO zdo, GameObject go)
        {
            if (go == null || zdo == null) return;
            int h = zdo.GetPrefab();
            // Location proxies are always tracked. Other prefabs are tracked only with HyDg on and
            // a DungeonGenerator present, and that check is cached per hash in dgPrefab.
            if (h != proxyHash)
            {
                if (HyDg == null || !HyDg.Value) return;
                bool isDg;
                if (!dgPrefab.TryGetValue(h, out isDg)) { isDg = go.GetComponent<DungeonGenerator>() != null; dgPrefab[h] = isDg; if (isDg) dgHashes.Add(h); }
                if (!isDg) return;
            }
            ZNetView v = go.GetComponent<ZNetView>();
            // proxySet.Add fails for a view already tracked, so a view enters the proxies list
            // only once.
            if (v == null || !proxySet.Add(v)) return;
            proxies.Add(v);
        }
        // runs in the ZNetScene.RemoveObjects prefix: keep proxies at the load edge
        private static void LocKeepAlive(List<ZDO> near, List<ZDO> dist)
        {
            if (proxies.Count == 0 || HyOn == null) return;
            // When this is false, the loop below still prunes dead and duplicate entries but keeps
            // nothing loaded.
            bool on = HyOn.Value && HyKeepSec.Value > 0f && Settled() && ZoneSystem.instance != null && ZNet.instance != null;
            // This is the same one-byte mark CappedRemove uses, so a ZDO stamped here counts as in
            // range for the removal pass of the same frame.
            byte m = (byte)(Time.frameCount & 0xff);
            float now = Time.unscaledTime;
            Vector2s cz = new Vector2s(); int nearLim = 0; int baseLim = 0; bool classic = false;
            // light mode: skip stamping the near list and test the near area per proxy instead
            bool fast = HyLight != null && HyLight.Value;
            int areaDist = 0;
            if (on)
            {
                if (!fast) { if (near != null) for (int i = 0; i < near.Count; i++) near[i].TempRemoveEarmark = m; }
                // kaStampFrame lets CappedRemove skip stamping the distant list a second time this
                // frame.
                if (dist != null) { for (int i = 0; i < dist.Count; i++) dist[i].TempRemoveEarmark = m; kaStampFrame = Time.frameCount; }
                cz = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
                var sim = ZNet.instance.GetSyncedSimulationDistance();
                baseLim = sim.TotalSimulationDistance;
                // Example: total simulation distance 4 with HyExtra 1 gives 5 zones; a negative
                // HyExtra is treated as 0.
                nearLim = baseLim + Math.Max(0, HyExtra.Value);
                areaDist = sim.NearSimulationDistance;
                classic = sim.IsClassic;
            }
            int frame = Time.frameCount;
            // keptNow is cleared only on a new frame, so several calls within one frame accumulate
            // into it.
            if (kaFrame != frame) { kaFrame = frame; keptNow.Clear(); }
            kaSeen.Clear(); kaPos.Clear(); kaNew.Clear();
            // The loop runs backwards so that RemoveAt(i) does not skip the next element.
            for (int i = proxies.Count - 1; i >= 0; i--)
            {
                ZNetView v = proxies[i];
                ZDO z = v != null ? v.GetZDO() : null;
                if (z == null) { proxySet.Remove(v); proxies.RemoveAt(i); continue; }
                // one proxy can be tracked more than once (duplicate copies of the list);
                // dedupe by ZDO, keep the first track
                if (!kaSeen.Add(z)) { proxySet.Remove(v); proxies.RemoveAt(i); sLocDupTracked++; continue; }
                if (!on) continue;
                if (z.TempRemoveEarmark == m || (fast && InNearArea(z, cz, areaDist, classic)))
                {
                    // An in-range ZDO resets its out-of-range timer, unless hysteresis already
                    // kept it earlier this frame. In that case its mark came from this code, not
                    // from the game.
                    if (!keptNow.Contains(z)) proxyOutSince.Remove(z);
                    continue;
                }
                // outside the load area: keep loaded until it has stayed out for KeepSec
                bool fresh = false;
                // On the first pass out of range, the timer starts now and fresh marks it for the
                // log and the counters.
                float since; if (!proxyOutSince.TryGetValue(z, out since)) { since = now; proxyOutSince[z] = now; fresh = true; }
                // dungeons that are not distant ride the near limit, locations the total one;
                // dungeons are dropped from tracking while that option is off
                bool isDg = z.GetPrefab() != proxyHash;
                if (isDg && (HyDg == null || !HyDg.Value)) { proxyOutSince.Remove(z); proxySet.Remove(v); proxies.RemoveAt(i); continue; }
                // Example: a non-distant dungeon with NearSimulationDistance 2 and HyExtra 1 uses
                // 3 zones; locations and distant dungeons use nearLim.
                int lim = isDg && (v == null || !v.m_distant) ? areaDist + Math.Max(0, HyExtra.Value) : nearLim;
                // The proxy stays loaded while it has been out for less than HyKeepSec and is
                // still within lim zones. Stamping the mark makes the removal pass treat it as in
                // range.
                if (now - since < HyKeepSec.Value && ZoneSystem.instance.ZonesWithinRadius(cz, z.GetSector(), lim, true))
                {
                    z.TempRemoveEarmark = m;
                    keptNow.Add(z);
                    sLocKeptFrames++;
                    if (fresh && isDg) { sDgKept++; var gp = z.GetPosition(); string dn = "?"; try { dn = v.name; } catch { } kaNew.Add("dungeon " + dn + " [" + z.m_uid + " @" + gp.x.ToString("0") + "," + gp.z.ToString("0") + "]"); }
                    else if (fresh)
                    {
                        sLocKept++;
                        int lh = z.GetInt(ZDOVars.s_location, 0);
                        Vector3 lp = z.GetPosition();
                        // The key (location hash, rounded x, rounded z) spots two different ZDOs
                        // of one location at the same spot. kaPos is cleared per call, so only
                        // proxies kept fresh in this call are compared.
                        Vector3Int lpk = new Vector3Int(lh, (int)Mathf.Round(lp.x), (int)Mathf.Round(lp.z));
                        ZDOID seenId;
                        if (kaPos.TryGetValue(lpk, out seenId) && seenId != z.m_uid)
                        {
                            sLocSamePos++;
                            if (LogSlow.Value)
                                Log("WARN two location ZDOs at the same position: " + LocName(lh) + " " + seenId + " and " + z.m_uid + " at " + lp.x.ToString("0") + "," + lp.z.ToString("0"));
                        }
                        else kaPos[lpk] = z.m_uid;
                        kaNew.Add(LocName(lh) + " [" + z.m_uid + " @" + lp.x.ToString("0") + "," + lp.z.ToString("0") + "]");
                    }
                    continue;
                }
                // a batch of stale dungeons at once would all despawn in the same frame -
                // stagger them: hold the extras one more pass
                if (isDg && DgUnSpread != null && DgUnSpread.Value
                    && frame - dgUnloadLastFrame < Math.Max(1, DgUnGap.Value) && (now - since) < HyKeepSec.Value + 2f)
                {
                    // A dungeon due to unload within DgUnGap frames of the last dungeon unload is
                    // held one more pass, but only up to 2 s past HyKeepSec. Example: gap 3, last
                    // unload at frame 100, now 101 gives held.
                    z.TempRemoveEarmark = m;
                    keptNow.Add(z);
                    sDgUnloadSpread++;
                    continue;
                }
                // Only dungeons stamp the stagger frame, so location unloads never delay dungeons.
                if (isDg) dgUnloadLastFrame = frame;
                proxyOutSince.Remove(z);
                proxySet.Remove(v);
                proxies.RemoveAt(i);
                if (isDg) { sDgUnloaded++; if (LogSlow.Value) { string dn2 = "?"; try { dn2 = v.name; } catch { } Log("dungeon interior unloaded (left the area): " + dn2 + " [" + z.m_uid + "]"); } }
                else sLocUnloaded++;
                // proxyUnloadedAt feeds SuppressReload. Past 4096 entries, both maps are dropped
                // wholesale to bound their size.
                if (proxyUnloadedAt.Count > 4096) { proxyUnloadedAt.Clear(); proxySuppressedOnce.Clear(); }
                proxyUnloadedAt[z.m_uid] = now;
                proxySuppressedOnce.Remove(z.m_uid);
            }
            if (kaNew.Count > 0 && LogSlow.Value) Log("location(s) kept loaded at area edge (hysteresis): " + kaNew.Count + " -> " + string.Join(", ", kaNew));
            // Clearing only restarts out-of-range timers, so kept proxies get a fresh HyKeepSec.
            if (proxyOutSince.Count > 1024) proxyOutSince.Clear();
        }
        // inside the near area: chebyshev <= near limit and, unless classic,
        // within the zone radius
        private static bool InNearArea(ZDO z, Vector2s cz, int nearLim, bool classic)
        {
            Vector2s s = z.GetSector();
            // Example: sector (3,5) against center (1,4) gives dx 2, dy 1 and ch 2. The center
            // sector is always in and anything past nearLim is out; in between, classic mode
            // accepts the square and otherwise ZonesWithinRadius decides.
            int dx = Math.Abs(s.x - cz.x), dy = Math.Abs(s.y - cz.y);
            int ch = Math.Max(dx, dy);
            if (ch == 0) return true;
            if (ch > nearLim) return false;
            return classic || ZoneSystem.instance.ZonesWithinRadius(cz, s, nearLim, false);
        }
        // true = swallow this re-spawn
        private static bool SuppressReload(ZDO z, Vector3 rp)
        {
            // A re-spawn is swallowed only while all of these hold: within HyCooldown seconds of
            // the hysteresis unload, settled, farther than HyClose horizontally from rp, and no
            // player builds near when SfExtFirst is on. Any failing condition forgets that unload,
            // so later spawns of that ZDO pass.
            if (proxyUnloadedAt.Count == 0 || !HyOn.Value) return false;
            int h = z.GetPrefab();
            bool isDg = h != proxyHash;
            if (isDg) { if (HyDg == null || !HyDg.Value || !IsDgHash(h)) return false; }
            float t;
            if (!proxyUnloadedAt.TryGetValue(z.m_uid, out t)) return false;
            if (SfExtFirst != null && SfExtFirst.Value && PbNear(z.GetSector())) { proxyUnloadedAt.Remove(z.m_uid); proxySuppressedOnce.Remove(z.m_uid); return false; }
            float ago = Time.unscaledTime - t;
            if (ago >= HyCooldown.Value || !Settled()) { proxyUnloadedAt.Remove(z.m_uid); proxySuppressedOnce.Remove(z.m_uid); return false; }
            Vector3 d = z.GetPosition() - rp; d.y = 0f;
            // The comparison uses squared values: HyClose 40 allows a re-spawn within 1600 in
            // squared horizontal distance.
            if (d.sqrMagnitude <= HyClose.Value * HyClose.Value) { proxyUnloadedAt.Remove(z.m_uid); proxySuppressedOnce.Remove(z.m_uid); return false; }
            // proxySuppressedOnce limits the counting and logging to the first suppression; the
            // spawn is swallowed every time.
            if (proxySuppressedOnce.Add(z.m_uid))
            {
                if (isDg) sDgSuppressed++; else sLocSuppressed++;
                if (LogSlow.Value) Log((isDg ? "dungeon interior" : "location") + " re-spawn suppressed (hysteresis, unloaded " + ago.ToString("0.0") + " s ago, " + d.magnitude.ToString("0") + " m away): " + (isDg ? "id " + z.m_uid : LocName(z.GetInt(ZDOVars.s_location, 0))));
            }
            return true;
        }
        // skip the spawn when this proxy already holds an instance
        private static bool ProxySpawnPre(LocationProxy __instance, ref bool __result)
        {
            try
            {
                if (lpInst != null && lpInst(__instance) != null)
                {
                    lpNeeds(__instance) = false;
                    __result = true;
                    sLocDup++;
                    return false;
                }
            }
            catch { }
            return true;
        }
        // a location in or next to a zone with player builds spawns unsplit and undelayed (DelayPost, LocPre)
        private static void ProxySpawnCtx(LocationProxy __instance)
        {
            // The flag covers the span between this prefix and ProxySpawnFin, which clears it even
            // when the spawn throws. Any failure to read the position counts as no player builds.
            try { pbProxyHere = __instance != null && PbNearPos(__instance.transform.position); }
            catch { pbProxyHere = false; }
        }
        private static Exception ProxySpawnFin(Exception __exception) { pbProxyHere = false; return __exception; }
        /// <summary>
        /// The finalizer restores the asset even when the instantiate threw, so a split asset is
        /// not left inactive.
        /// </summary>
        private static Exception LocFin(Exception __exception) { LocRestore(); return __exception; }
        /// <summary>
        /// Postfix after a location instantiate. locCount restarts on a new frame and then counts
        /// spawns within it, and the budget is charged only once settled.
        /// </summary>
        private static void LocPost(int hash)
        {
            // The flag is read before LocRestore clears it.
            bool deferred = locDeferNext;
            LocRestore();
            locSw.Stop();
            if (locFrame != Time.frameCount) locCount = 0;
            locCount++;
            locFrame = Time.frameCount;
            sLocSpawns++; double ms = locSw.Elapsed.TotalMilliseconds;
            if (Settled()) WbCharge(ms);
            if (InGame()) ValheimPerformanceFixes.FrameCost.Add("location", ms, LocName(hash) + (deferred ? " (instantiate)" : ""));
            ValheimPerformanceFixes.FrameCost.MarkWorldBuild("location " + LocName(hash));
            // Only unsplit timings feed IsHeavy, because a split instantiate leaves activation
            // cost for later and would read light.
            if (!deferred) locLastMs[hash] = ms;
            // A split under 8 ms is flagged as pre-instantiated or light.
            if (deferred && LogSlow.Value) Log("location split: " + LocName(hash) + " instantiate " + ms.ToString("0.0") + " ms, activation next frame" + (ms < 8.0 ? " (pre-inst or light)" : ""));
            string nm = null;
            if (ms > sLocMax) { sLocMax = ms; nm = LocName(hash); sLocMaxName = nm; }
            if (LogSlow.Value && ms > ListObjMs.Value) Log("SLOW location " + (nm ?? LocName(hash)) + " " + ms.ToString("0.0") + " ms (" + (InGame() ? "world" : "loading") + ", spawn this frame " + spawnMs.ToString("0.0") + " ms, dt " + (UnityEngine.Time.unscaledDeltaTime * 1000f).ToString("0") + " ms)");
        }
        private static string LocName(int hash)
        {
            string nm;
            // The cache includes the numeric fallback, so a hash with no prefab name stays numeric
            // for the session.
            if (locNames.TryGetValue(hash, out nm)) return nm;
            nm = hash.ToString();
            try { ZoneSystem.ZoneLocation l = GetLoc(hash); if (l != null && !string.IsNullOrEmpty(l.m_prefabName)) nm = l.m_prefabName; }
            catch { }
            locNames[hash] = nm;
            return nm;
        }
        private static bool LocRemembered(int h)
        {
            // True only for a nonzero hash whose prefab name is in locSlowNames; unlike LocName,
            // the lookup is not cached.
            if (h == 0 || locSlowNames.Count == 0) return false;
            string nm = null;
            try { ZoneSystem.ZoneLocation l = GetLoc(h); if (l != null) nm = l.m_prefabName; } catch { }
            return !string.IsNullOrEmpty(nm) && locSlowNames.Contains(nm);
        }
    }
}
