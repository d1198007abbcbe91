/*
 * Controls when and how the game places world locations, spreading heavy placements across frames.
 * DelayPost runs after the game's own check with the location hash. Setting its result to true
 * counts as a delay, and it does so on per-frame caps, slow frames, busy work or a pending hidden
 * copy, for a bounded number of calls in a row. LocTranspiler redirects the one
 * Instantiate/SetActive pair it finds to LocInstantiate and LocActivate. The new clone then comes
 * from a ready hidden copy, a slim copy or a normal timed Instantiate, and can be queued instead
 * of activated at once. Hidden copies start with InstantiateAsync, are let into the scene on a
 * quiet frame, and wait in preReady until taken or dropped. All of this shares static dictionaries
 * keyed by location hash and a one-owner-per-frame heavy-job claim.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using SoftReferenceableAssets;
using ValheimPerformanceFixes;
#pragma warning disable CS0414

namespace SpawnBudget
{
    public partial class Plugin : ModuleBehaviour
    {
        /// <summary>
        /// Every deferral branch ends in locDeferRun++ and is limited to Math.Max(1,
        /// Math.Min(LocMaxDefer, 120)) deferrals in a row, so LocMaxDefer 0 allows 1 and 500 allows
        /// 120; any pass-through resets the run.
        /// </summary>
        static void DelayPost(int hash, ref bool __result)
        {
            if (inPrewarm || genDepth > 0) return;
            if (pbProxyHere && !__result) return; // proxies handle their own pass
            // An answer that is already true needs nothing added; the hash leaves the hold-frame
            // table so its next arrival is held afresh.
            if (__result) { locLoadedSeen.Remove(hash); return; }
            if (!LocSerialize.Value) return;
            try
            {
                // Before Settled() returns true, only the arrival cap can defer; the hold-frame
                // table is emptied so no stale frame numbers carry over.
                if (!Settled())
                {
                    locLoadedSeen.Clear();
                    // near the arriving player, capping one arrival is all this is for
                    if (ArOn.Value && ArrivalOk() && locFrame == Time.frameCount && locCount >= Math.Max(1, LocMaxPF.Value) && locDeferRun < Math.Max(1, Math.Min(LocMaxDefer.Value, 120)))
                    {
                        locDeferRun++; sLocCapDelayed++; __result = true; return;
                    }
                    locDeferRun = 0;
                    return;
                }
                // Hold-frame: the first call for a hash records the frame and defers, and calls in
                // that same frame defer again. Later calls go on to the checks below, and an entry
                // older than 120 frames is removed so that hash is held once more. The table is
                // cleared above 512 entries to bound its size.
                NewFrame();
                if (LocHoldFrame.Value)
                {
                    if (locLoadedSeen.Count > 512) locLoadedSeen.Clear();
                    var f = Time.frameCount;
                    if (!locLoadedSeen.TryGetValue(hash, out var f0))
                    {
                        locLoadedSeen[hash] = f; sLocHeld++; __result = true; return;
                    }
                    if (f0 == f) { __result = true; return; }
                    if (f - f0 > 120) locLoadedSeen.Remove(hash);
                }
                // A placement waiting on a hidden copy starts its wait clock here; a clock older
                // than the wait cap plus 5 s is restarted, so with a 4 s cap a clock older than 9
                // s begins again.
                if (LocPreInst != null && LocPreInst.Value && PreInstPending(hash))
                {
                    float u0 = Time.unscaledTime;
                    if (!preWaitAt.TryGetValue(hash, out var w0) || u0 - w0 > PreWaitCap() + 5f) preWaitAt[hash] = w0 = u0;
                    if (locDeferRun < Math.Max(1, Math.Min(LocMaxDefer.Value, 120)))
                    { locDeferRun++; sLocDelayed++; __result = true; return; }
                    // Past the normal deferral limit, a copy still being built keeps the placement
                    // waiting, marked urgent so PreLetIn releases it, until the cap runs out; then
                    // the copy is dropped and the placement goes on normally.
                    if (preOps.ContainsKey(hash) && PreWaitCap() > 0f) { if (u0 - w0 < PreWaitCap()) { if (preUrgent.Add(hash)) sPreWaitLong++; sLocDelayed++; __result = true; return; } PreDiscard(hash, "placement waited " + (u0 - w0).ToString("0.0") + " s"); }
                }
                bool capHit = locFrame == Time.frameCount && locCount >= System.Math.Max(1, LocMaxPF.Value);
                bool slowPrev = LocOverMs.Value > 0 && Time.unscaledDeltaTime * 1000f > LocOverMs.Value;
                if (capHit) sLocCapDelayed++; else if (slowPrev) sLocSlowFrameDelayed++;
                // Passes straight through only when nothing is queued, the cap is not hit, the
                // last frame was not slow, spawn time is in budget, no zone work ran this frame
                // and no other heavy job owns it.
                if (!((locPendingAct.Count > 0 || locPendingSnap.Count > 0 || capHit || slowPrev || dgActive > 0 || spawnMs > LocBudgetMs.Value || zoneFrame == Time.frameCount || HeavyBusyOther("location") || !WbCanStart())))
                { locDeferRun = 0; return; }
                // At the limit the placement is forced, and locFrame and locCount restart from
                // this frame so the per-frame cap counts from zero.
                if (locDeferRun >= Math.Max(1, Math.Min(LocMaxDefer.Value, 120)))
                { locDeferRun = 0; sLocForced++; locFrame = Time.frameCount; locCount = 0; return; }
                locDeferRun++; sLocDelayed++; __result = true;
            }
            catch { }
        }

        /// <summary>
        /// Works on copies of the instructions, so either branch that returns code leaves the
        /// method exactly as it was.
        /// </summary>
        static IEnumerable<CodeInstruction> LocTranspiler(IEnumerable<CodeInstruction> ins)
        {
            var code = new List<CodeInstruction>(ins);
            var outL = new List<CodeInstruction>(code.Count);
            foreach (var ci in code) outL.Add(new CodeInstruction(ci));
            int done = 0, instIdx = -1, setIdx = -1;
            var setActive = AccessTools.Method(typeof(GameObject), "SetActive", new[] { typeof(bool) });
            var locTarget = AccessTools.Method(typeof(Plugin), nameof(LocInstantiate),
                new[] { typeof(SoftReference<GameObject>), typeof(Vector3), typeof(Quaternion) });
            for (int i = 0; i < outL.Count; i++)
            {
                var mi0 = outL[i].operand as MethodInfo;
                if (outL[i].opcode != OpCodes.Call && outL[i].opcode != OpCodes.Callvirt) continue;
                if (mi0 == null || mi0.Name != "Instantiate") continue;
                var dt = mi0.DeclaringType;
                if (dt == null || dt.FullName == null || !dt.FullName.StartsWith("SoftReferenceableAssets")) continue;
                // only the three-parameter position overload
                var ps = mi0.GetParameters();
                if (ps.Length != 3 || ps[1].ParameterType != typeof(Vector3)) continue;
                // Looks only up to seven instructions past the Instantiate for the SetActive(bool)
                // call that belongs to it.
                for (int u = i + 1; u < Math.Min(outL.Count, i + 8); u++)
                {
                    if ((outL[u].opcode != OpCodes.Callvirt && outL[u].opcode != OpCodes.Call)) continue;
                    if (!Equals(outL[u].operand, setActive)) continue;
                    done++;
                    if (instIdx >= 0) break; // a second pair is ambiguous: bail below
                    instIdx = i; setIdx = u;
                    break;
                }
            }
            // Anything other than exactly one pair leaves the method unchanged and clears
            // locSplitOk.
            if (done != 1)
            {
                locSplitOk = false;
                Log("location split-activation: expected 1 Instantiate/SetActive pair in ZoneSystem.SpawnLocation, found " + done + " - left unchanged");
                return code;
            }
            // Both calls are swapped for static calls whose parameters match what is already on
            // the stack; labels and exception blocks move with them so branches still land.
            outL[setIdx] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Plugin), nameof(LocActivate))).MoveLabelsFrom(outL[setIdx]).MoveBlocksFrom(outL[setIdx]);
            outL[instIdx] = new CodeInstruction(OpCodes.Call, locTarget).MoveLabelsFrom(outL[instIdx]).MoveBlocksFrom(outL[instIdx]);
            var bad = PatchGuard.CheckLabels(outL);
            if (bad != null) { locSplitOk = false; Log("location split-activation: result failed the label check (" + bad + ") - left unchanged"); return code; }
            locSplitOk = true;
            return outL;
        }

        // the position overload has no initial-active parameter, so toggling the asset here keeps
        // the clone inactive through Awake
        static void LocBeforeInstantiate()
        {
            try
            {
                if (locDeferNext && locAssetOff != null && locAssetOff.activeSelf == true)
                { locAssetOff.SetActive(false); locAssetDisabled = true; }
            }
            catch { }
        }

        /// <summary>
        /// Tries three sources in order: a ready hidden copy, then a slim copy, then the normal
        /// Instantiate, which is timed for LocMeasurePlaced.
        /// </summary>
        static GameObject LocInstantiate(SoftReference<GameObject> original, Vector3 position, Quaternion rotation)
        {
            try
            {
                int h = curZl != null ? curZl.Hash : locCurHash;
                preWaitAt.Remove(h);
                SlNoteUse(h, original);
                if (TryTakePreInst(h, position, rotation, out var pre) && pre != null)
                {
                    GameObject asset = null; try { asset = original.Asset; } catch { }
                    bool ok = false;
                    try { ok = asset != null && MirrorClone(asset, pre); } catch { }
                    if (ok)
                    {
                        // The copy is returned only after the soft reference loads, so the copy
                        // holds the load that a normal Instantiate would; a failed mirror or load
                        // destroys the copy and falls through.
                        if (original.Load() == LoadResult.Success)
                        {
                            pre.TransferReference(original);
                            sLocPreInstUsed++;
                            try { ResAfterUse(h); } catch { }
                            return pre;
                        }
                        try { original.Release(); } catch { }
                    }
                    try { UnityEngine.Object.Destroy(pre); } catch { }
                }
            }
            catch { }
            // Deactivates the asset before the fallback copies when a split activation is
            // expected; LocActivate puts it back.
            LocBeforeInstantiate();
            try { var fast = SlimTake(curZl != null ? curZl.Hash : locCurHash, original, position, rotation); if (fast != null) return fast; }
            catch (Exception se) { Log("slim location copy error: " + se.Message); }
            sLocPreInstSync++;
            long l0 = Stopwatch.GetTimestamp();
            var go = SoftReferenceableAssets.Utils.Instantiate(original, position, rotation);
            // Stopwatch ticks are turned into milliseconds: 25,000 ticks at a 10 MHz frequency
            // give 2.5 ms.
            try { LocMeasurePlaced(curZl != null ? curZl.Hash : locCurHash, (Stopwatch.GetTimestamp() - l0) * 1000.0 / Stopwatch.Frequency); } catch { }
            return go;
        }

        /// <summary>
        /// Records the slowest normal placement per location name. An unlisted name is only offered
        /// to LocBigAdd when it meets BigV(). Timings are floored at 1 ms.
        /// </summary>
        static void LocMeasurePlaced(int h, double ms)
        {
            if (h == 0) return;
            string n = null;
            try { var zl = GetLoc(h); if (zl != null) n = zl.m_prefabName; } catch { }
            if (string.IsNullOrEmpty(n)) return;
            float v = Mathf.Max(1f, (float)ms);
            if (!locSlowNames.Contains(n))
            {
                float ba = BigV();
                if (ba > 0 && v >= ba) LocBigAdd(n, h, v, "placed the normal way in " + v.ToString("0") + " ms");
                return;
            }
            if (BigFastCheck(n, v)) return;
            // one below the proven worst adds nothing
            float worst = LocWorstMs(n);
            // Example: with a worst of 40 ms, 40.4 ms is ignored and 41 ms becomes the new worst,
            // saved about 3 s later.
            if (worst > 0 && v <= worst + 0.5f) return;
            locSlowMs[n] = v; locSlowDirty = true; locSaveAt = Time.unscaledTime + 3f; sLocMeasured++;
            // A first measurement clears the prebuild attempt and limit marks for the hash, so a
            // prebuild can be tried again with real data.
            if (worst <= 0)
            {
                prebuildTried.Remove(h); prebuildLimitCounted.Remove(h);
                if (locScreenOn) prebuildWhy[n] = "measured on this screen (" + v.ToString("0") + " ms)"; else prebuildWhy.Remove(n);
            }
            Log("slow location asset measured at placement: " + n + " " + (worst > 0 ? worst.ToString("0") : "?") + " -> " + v.ToString("0") +
                " ms (placed the normal way; saved, used to rank hidden copies)");
        }

        // false until this exact asset has been timed in gameplay, so the hidden-copy paths
        // stand down on untrusted data
        static bool LocMeasuredOk(string n)
        {
            return LaMeasure == null || !LaMeasure.Value || LocWorstMs(n) > 0f;
        }
        /// <summary>
        /// A hash whose name cannot be found counts as measured.
        /// </summary>
        static bool LocMeasuredOk(int h)
        {
            string n = null; try { var z = GetLoc(h); if (z != null) n = z.m_prefabName; } catch { }
            return n == null || LocMeasuredOk(n);
        }

        static GameObject LocAsset(int hash)
        {
            try { var zl = GetLoc(hash); return zl == null ? null : zl.m_prefab.Asset; }
            catch { return null; }
        }

        /// <summary>
        /// The GetLocation lookup is tried once per run. A fast delegate is used when one can be
        /// built and plain reflection otherwise. If the method is not found, this returns null.
        /// </summary>
        static ZoneSystem.ZoneLocation GetLoc(int hash)
        {
            var zs = ZoneSystem.instance; if (zs == null) return null;
            if (!getLocLooked)
            {
                getLocLooked = true;
                try { getLoc = AccessTools.Method(typeof(ZoneSystem), "GetLocation", new[] { typeof(int) });
                      if (getLoc != null) getLocD = AccessTools.MethodDelegate<Func<ZoneSystem, int, ZoneSystem.ZoneLocation>>(getLoc); }
                catch (Exception e) { var mi = getLoc; if (mi != null) getLocD = (z, h) => mi.Invoke(z, new object[] { h }) as ZoneSystem.ZoneLocation; Log("GetLocation delegate not available (" + e.Message + "), using reflection"); }
            }
            return getLocD != null ? getLocD(zs, hash) : null;
        }

        /// <summary>
        /// The Transform count includes inactive children and is cached per hash, so it is counted
        /// once however often this is asked.
        /// </summary>
        static bool LocIsHeavyAsset(int hash, GameObject asset)
        {
            if (IsHeavy(hash) || proxyHeavyHashes.Contains(hash)) return true;
            if (asset == null) return false;
            int c;
            if (!locPieces.TryGetValue(hash, out c))
            { c = asset.GetComponentsInChildren<Transform>(true).Length; locPieces[hash] = c; }
            return c > LocHeavyPieces.Value;
        }

        static void PrepLocationClone(GameObject go)
        {
            if (go == null) return;
            // descendants first, the root last
            try
            {
                // The root's own ZNetView is skipped here and handled by the final SetActive.
                foreach (var nr in go.GetComponentsInChildren<ZNetView>(true))
                    if (nr != null && nr.gameObject != go && nr.gameObject.activeSelf) nr.gameObject.SetActive(false);
            }
            catch { }
            if (go.activeSelf) go.SetActive(false);
        }

        /// <summary>
        /// Drives every copy in flight: unfinished ones may be let in, and finished ones become
        /// ready only on a frame the budget allows and the heavy claim grants, otherwise they wait
        /// for a later poll.
        /// </summary>
        static void PollPreInst()
        {
            if (preDiscardOps.Count > 0) PollDiscards();
            if (preOps.Count == 0) return;
            tmpPreKeys.Clear();
            foreach (var kv in preOps)
            {
                var op = kv.Value;
                // A null operation is just removed from tracking.
                if (op is null) { tmpPreKeys.Add(kv.Key); continue; }
                if (!op.isDone) { try { PreLetIn(kv.Key, op); } catch { } continue; }
                if (!WbCanStart() || !TryClaimHeavy("preinst")) continue;
                var sw = Stopwatch.StartNew();
                try
                {
                    var gos = op.Result;
                    // Only the first object of the result is kept; an empty result is still
                    // removed, leaving no ready copy.
                    var go = gos != null && gos.Length > 0 ? gos[0] : null;
                    if (go != null)
                    {
                        PrepLocationClone(go);
                        preReady[kv.Key] = go;
                        if (LogSlow.Value) Log("location pre-instantiate ready: " + LocName(kv.Key) + " prep " + sw.Elapsed.TotalMilliseconds.ToString("0.0") + " ms");
                    }
                    else if (LogSlow.Value) Log("location pre-instantiate empty: " + LocName(kv.Key));
                }
                catch (Exception e) { Log("location pre-instantiate finish failed: " + LocName(kv.Key) + " " + e.Message); }
                NoteHeavyCandidate("PreInst." + LocName(kv.Key), "SpawnBudget", sw.Elapsed.TotalMilliseconds);
                WbCharge(sw.Elapsed.TotalMilliseconds);
                tmpPreKeys.Add(kv.Key);
            }
            // Keys are removed after the loop because the dictionary cannot change while it is
            // being enumerated.
            for (int i = 0; i < tmpPreKeys.Count; i++) { preOps.Remove(tmpPreKeys[i]); preStartAt.Remove(tmpPreKeys[i]); preLetIn.Remove(tmpPreKeys[i]); preUrgent.Remove(tmpPreKeys[i]); }
        }

        /// <summary>
        /// Seconds a placement may wait for a copy, clamped to 0..10, or 0 without the option.
        /// </summary>
        static float PreWaitCap() { return LaWaitCopy == null ? 0f : Mathf.Clamp(LaWaitCopy.Value, 0f, 10f); }

        // drop a copy no placement can still use; the work is cancelled and the finished object
        // is destroyed as it lands
        static void PreDiscard(int hash, string why)
        {
            // Records the drop time, which starts the 30 s block checked by PreDroppedRecently.
            if (!preOps.TryGetValue(hash, out var op)) return;
            preOps.Remove(hash); preStartAt.Remove(hash); preLetIn.Remove(hash); preUrgent.Remove(hash);
            preWaitAt.Remove(hash); prebuilt.Remove(hash);
            preDropAt[hash] = Time.unscaledTime;
            if (op != null)
            {
                try { op.Cancel(); } catch { }
                try { op.allowSceneActivation = true; } catch { }
                preDiscardOps.Add(op);
            }
            sPreDiscarded++;
            Log("location hidden copy dropped: " + LocName(hash) + " (" + why + "); the location is placed the normal way");
        }

        static void PollDiscards()
        {
            // Walks backwards so RemoveAt does not skip the next entry; an operation whose state
            // cannot be read counts as done and is removed.
            for (int i = preDiscardOps.Count - 1; i >= 0; i--)
            {
                var op = preDiscardOps[i];
                bool done = true; try { done = op == null || op.isDone; } catch { }
                if (!done) continue;
                try
                {
                    var gos = op != null ? op.Result : null;
                    if (gos != null) foreach (var go in gos)
                        if (go != null) { UnityEngine.Object.Destroy(go); sPreDiscardDestroyed++; }
                }
                catch { }
                preDiscardOps.RemoveAt(i);
            }
        }

        // without this, a dropped copy could be re-armed almost immediately, turning every retry
        // into another full copy and this log line
        static bool PreDroppedRecently(int hash)
        { return preDropAt.TryGetValue(hash, out float t) && Time.unscaledTime - t < 30f; }

        /// <summary>
        /// Returns true when a copy for the hash is ready or being built. Otherwise it starts one,
        /// and on refusal preWhy holds the reason.
        /// </summary>
        static bool TryStartPreInst(int hash, bool remembered = false)
        {
            if (LocPreInst == null || !LocPreInst.Value || hash == 0) { preWhy = "PreInstantiateHeavy is off"; return false; }
            if (preReady.ContainsKey(hash) || preOps.ContainsKey(hash)) return true;
            if (PreDroppedRecently(hash)) { preWhy = "a copy of it was dropped less than 30 s ago"; return false; }
            if (remembered && MinCopySmall(hash)) { preWhy = "worst placement under MinCopyWorstMs (" + (MinCopyMs == null ? "?" : MinCopyMs.Value.ToString("0")) + " ms)"; sMinCopySkips++; return false; }
            // one copy in flight at a time
            if (preOps.Count >= 1) { preWhy = "another copy is being built"; return false; }
            // ready copies nobody places stay in memory, so the ready count is capped as well, and
            // the memory budget is checked before anything is spent building the object
            if (preReady.Count >= PreReadyCap()) { preWhy = "too many copies ready (" + preReady.Count + ")"; return false; }
            if (preReady.Count + preOps.Count >= ResMaxV()) { preWhy = "MaxReserveCopies reached (" + ResMaxV() + ")"; return false; }
            if (ResBudgetMB() <= 0f) { preWhy = "memory budget is 0 MB"; sBudgetRefused++; return false; }
            var asset = LocAsset(hash);
            if (asset == null) { preWhy = "asset not loaded"; return false; }
            // Listed, measured locations come in as remembered and skip the size gate.
            if (!remembered && !LocIsHeavyAsset(hash, asset)) { preWhy = "not heavy"; return false; }
            if (SlReady(hash)) { preWhy = "a light copy is ready"; return false; }
            bool settled = Settled();
            // Frame checks only apply once settled; during loading a copy starts at once and its
            // start cost is not charged to the budget.
            if (settled)
            {
                bool slowPrev = LocOverMs.Value > 0 && Time.unscaledDeltaTime * 1000f > LocOverMs.Value;
                if (!slowPrev && CalmWait()) { sPreCalmWait++; preWhy = "waiting for calm frames"; return false; }
                if (slowPrev || spawnMs > LocBudgetMs.Value || dgActive > 0 || locPendingAct.Count > 0 || locPendingSnap.Count > 0 || !WbCanStart() || !TryClaimHeavy("preinst-start"))
                { sPreStartWait++; preWhy = "waiting for a free frame"; return false; }
            }
            string memWhy;
            if (!ResBudgetOk(hash, asset, out memWhy)) { preWhy = memWhy; return false; }
            var sw = Stopwatch.StartNew();
            double fc = FrameCost.Total;
            try
            {
                // The copy is built under the holder at the parking position.
                var op = UnityEngine.Object.InstantiateAsync(asset, Holder().transform, prePark, Quaternion.identity);
                if (op == null) { preWhy = "Unity returned no operation"; return false; }
                bool confined = false;
                // If holding back activation fails, the hash is marked as already let in, so
                // PreLetIn does not try again.
                try { op.allowSceneActivation = false; confined = true; } catch { }
                preOps[hash] = op; preStartAt[hash] = Time.unscaledTime;
                NoteReq(hash);
                if (!confined) preLetIn.Add(hash);
                sLocPreInst++;
                sw.Stop();
                double start = sw.Elapsed.TotalMilliseconds;
                FrameCost.AddOwn("location", start, fc, "pre-instantiate start " + LocName(hash));
                if (settled) WbCharge(start);
                if (LogSlow.Value) Log("location pre-instantiate started: " + LocName(hash) + " (" + start.ToString("0.0") +
                    " ms" + (settled ? "" : ", loading screen") + ")");
                return true;
            }
            catch (Exception e) { preWhy = "start failed: " + e.Message; Log("location pre-instantiate start failed: " + LocName(hash) + " " + e.Message); return false; }
        }

        /// <summary>
        /// Holds activation back until progress reaches 0.9 or 2 s pass; without a recorded start
        /// the elapsed time counts as 999 s.
        /// </summary>
        static void PreLetIn(int hash, AsyncInstantiateOperation<GameObject> op)
        {
            if (preLetIn.Contains(hash)) return;
            float p = op.progress, el = preStartAt.TryGetValue(hash, out var st0) ? Time.unscaledTime - st0 : 999f;
            if (p < 0.9f && el < 2f) return;
            // a placement waiting on the copy releases the operation like the loading screen does
            bool urgent = Loading() || !Settled() || preUrgent.Contains(hash);
            // Without urgency, the copy waits for calm, then for a clear frame, for up to 10 s.
            // Example: a copy at 3 s on a busy frame waits, and at 10.2 s it is let in anyway.
            if (!urgent)
            {
                bool spike = LocOverMs.Value > 0 && Time.unscaledDeltaTime * 1000f > LocOverMs.Value;
                if (!spike && CalmWait() && el < 10f) { sPreCalmWait++; return; }
                bool clear = !spike && spawnMs <= LocBudgetMs.Value && dgActive == 0 && locPendingAct.Count == 0
                             && !HeavyBusyOther("preinst-letin") && WbCanStart();
                if (!clear && el < 10f) { sPreLetInWait++; return; }
                if (!clear) sPreLetInForced++; // measurement only: past ten seconds the activation is let in anyway
                TryClaimHeavy("preinst-letin");
            }
            try { op.allowSceneActivation = true; } catch { }
            // Records the landing frame and name for the frame-cost reporting.
            preLetIn.Add(hash); locLandFrame = Time.frameCount; locLandHash = hash; locLandName = "pre-instantiate finishing " + LocName(hash);
        }

        /// <summary>
        /// Any missing or destroyed entry is removed and false returned; Unity's == treats a
        /// destroyed object as null.
        /// </summary>
        static bool TryTakePreInst(int hash, Vector3 position, Quaternion rotation, out GameObject go)
        {
            go = null;
            if (hash == 0 || !preReady.TryGetValue(hash, out go) || go == null)
            { go = null; preReady.Remove(hash); return false; }
            preReady.Remove(hash); preWaitAt.Remove(hash);
            if (prebuilt.Remove(hash)) sPrebuiltUsed++; // prebuilt only counts consumed copies
            try
            {
                // Kept inactive, taken out of the holder and placed in world space, so activation
                // is left to LocActivate.
                if (go.activeSelf) go.SetActive(false);
                go.transform.SetParent(null, false);
                go.transform.SetPositionAndRotation(position, rotation);
            }
            catch { try { UnityEngine.Object.Destroy(go); } catch { } go = null; return false; }
            return true;
        }

        /// <summary>
        /// True means the placement should wait for a copy. Polling first lets a copy that just
        /// finished count as ready now.
        /// </summary>
        static bool PreInstPending(int hash)
        {
            if (LocPreInst == null || !LocPreInst.Value || hash == 0) return false;
            PollPreInst();
            if (preReady.ContainsKey(hash) || SlReady(hash)) return false;
            if (PreDroppedRecently(hash) && !preOps.ContainsKey(hash)) return false; // no loop: the copy dropped moments ago
            // a listed, measured location passes the size gate
            bool remembered = false; try { remembered = LocListedReal(hash) && LocMeasuredOk(hash) && !MinCopySmall(hash); } catch { }
            TryStartPreInst(hash, remembered);
            // A heavy asset reports pending even when its start was refused, so DelayPost keeps
            // deferring until its limit.
            return !preReady.ContainsKey(hash) && (preOps.ContainsKey(hash) || LocIsHeavyAsset(hash, LocAsset(hash)));
        }

        // one place for the restore
        static void LocAssetBack()
        {
            // Only a disable made by LocBeforeInstantiate is undone.
            if (locAssetDisabled) { locAssetDisabled = false; try { if (locAssetOff != null) locAssetOff.SetActive(true); } catch { } }
        }

        // parameter order puts the SetActive receiver first and the flag second
        static void LocActivate(GameObject go, bool v)
        {
            // The asset is restored before anything else, so the source asset never stays off past
            // this call.
            LocAssetBack();
            if (go == null) return;
            // An inactive clone that would be activated during a split placement is queued in
            // locPendingAct with its name instead.
            if (v && locDeferNext && !go.activeSelf)
            { locPendingAct.Add(go); try { locPendingNames[go.GetInstanceID()] = LocName(locCurHash); } catch { } locPendingFrame = Time.frameCount; sLocSplit++; return; }
            go.SetActive(v);
        }

        // first heavy build of a frame owns it
        static bool TryClaimHeavy(string why)
        {
            // A caller holding the claim may ask again in the same frame; a different reason is
            // refused until the next frame.
            var f = Time.frameCount;
            if (heavyJobFrame == f && heavyJobWhy != why) return false;
            heavyJobFrame = f; heavyJobWhy = why;
            return true;
        }
        static bool HeavyBusyOther(string why)
        { return heavyJobFrame == Time.frameCount && heavyJobWhy != why; }

        static void NoteHeavyCandidate(string name, string owner, double ms)
        {
            int fr = Time.frameCount;
            // Keeps the heaviest entry of the current frame; when a new frame starts, the last
            // recorded winner moves to the prev fields.
            if (curHfFrame != fr) { if (curHfFrame >= 0) { prevHfFrame = curHfFrame; prevHfName = curHfName; prevHfOwner = curHfOwner; prevHfMs = curHfMs; } curHfFrame = fr; curHfName = name; curHfOwner = owner; curHfMs = ms; }
            else if (ms > curHfMs) { curHfName = name; curHfOwner = owner; curHfMs = ms; }
        }
    }
}
