/*
 * Replaces the scene's per-frame object creation with a time-budgeted pass, and times each object
 * build and each deferred ground-mesh rebuild. CreateObjectsPre sorts pending near objects by
 * distance and creates them until the frame's millisecond budget or wave size is reached, then
 * advances the distant list under the same budget. It empties the caller's lists and skips the
 * game's loop. While player builds still wait to load, it lets the game's loop run and at most
 * pre-creates what stands around them. A per-frame stopwatch reset by NewFrame, plus the shared
 * spawnMs and hmMs totals, let the heightmap prefix defer ground rebuilds once the object pass has
 * used the frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;

namespace SpawnBudget
{
    public partial class Plugin : ValheimPerformanceFixes.ModuleBehaviour
    {
        /// <summary>
        /// Returning true lets the game's own creation loop run this frame; returning false means
        /// this method did the creating itself.
        /// </summary>
        static bool CreateObjectsPre(ZNetScene __instance, ref List<ZDO> currentNearObjects, ref List<ZDO> currentDistantObjects)
        {
            // With the budget switched off, or turned off for the session after an exception, the
            // player-build scan still runs so the zone and heightmap checks keep current data.
            if (!objOk || !Enabled.Value)
            {
                if (PbOn())
                    try { PbScan(currentNearObjects, currentDistantObjects); }
                    catch { }
                return true;
            }
            bool inGame = InGame();
            // ---------- arrival: between area-force and spawn-in, let the mod own the frame ----------
            bool arrival = false;
            if (!inGame)
            {
                // Before the player is in the world and with arrival mode off or not ready, the
                // game runs unchanged; resetting arrivalWas makes the next arrival log and call
                // ArOpen again.
                if (!ArOn.Value || !ArrivalOk()) { arrivalWas = false; if (PbOn()) { try { PbScan(currentNearObjects, currentDistantObjects); } catch { } } return true; }
                arrival = true;
                // Only the first arrival frame counts, logs and opens; later arrival frames find
                // arrivalWas already set.
                if (!arrivalWas) { arrivalWas = true; sArrEntered++; Log("arrival budget ENGAGED (" + ArBudget.Value.ToString("0") + " ms/frame, nearest first)"); ArOpen(); }
            }
            else if (arrivalWas)
            {
                arrivalWas = false;
                // The ramp in the in-game budget measures elapsed time from this moment.
                arrivalEndAt = Time.unscaledTime;   // completion marker for the post-arrival tail
            }
            if (PbOn())
            {
                try { PbScan(currentNearObjects, currentDistantObjects); }
                catch { }
                // Player builds still waiting: the game's unbudgeted loop handles this frame so
                // they load in its own order.
                if (pbPending)
                {   // pass-through on purpose: player objects go first
                    sPbVanilla++;
                    // PlaceBeforeBuilds may first create the location, stonework and terrain
                    // objects around those builds; its errors are logged and do not stop the
                    // pass-through.
                    if (SfExtFirst != null && SfExtFirst.Value)
                        try { PlaceBeforeBuilds(__instance, currentNearObjects, currentDistantObjects); }
                        catch (Exception e) { Log("place-before-builds pass threw: " + e.Message); }
                    return true;
                }
            }
            // The heightmap prefix also calls NewFrame, so whichever runs first in a frame resets
            // the counters and the later call does nothing.
            NewFrame();
            if (inGame || arrival) { try { Prewarm(currentDistantObjects); Prewarm(currentNearObjects); } catch { } }
            if (inGame && ValheimPerformanceFixes.Overlap.Yield(ValheimPerformanceFixes.Feature.SpawnBudget))
            {   // another owner-aware poster owns this hitching frame; yield it
                // Remembers the start time and frame so CreateObjectsPost can book what the
                // yielding frame spent.
                sOvYield++; ovT0 = frameSw.Elapsed.TotalMilliseconds; ovFrame = Time.frameCount;
                return true;
            }
            if (inGame && !engagedLogged) { engagedLogged = true; Log("budget ENGAGED (in-game, player spawned)"); }
            try { CountPendDist(currentDistantObjects); }
            catch { }
            // spawnMs holds what earlier calls in this same frame already spent, so every budget
            // check below adds it to the time elapsed since t0.
            double t0 = frameSw.Elapsed.TotalMilliseconds;
            // Clamped to at least 1, so a zero or negative setting still creates objects.
            int nearN = 0, max = Mathf.Max(1, MaxPerFrame.Value);
            bool hit = false;
            int distMax = arrival ? Mathf.Max(1, ArDistMax.Value) : Mathf.Max(1, DistMax.Value);
            double budget;
            // Arrival frames use the arrival budget and a fixed wave size of 100.
            if (arrival) { budget = ArBudget.Value; max = 100; }
            else
            {
                budget = EffBudget();
                float since = Time.unscaledTime - arrivalEndAt;
                // Ramp from the arrival budget down to the normal one. Example: ArBudget 20,
                // EffBudget 5, ArRamp 2 s, 0.5 s after arrival ended: Lerp gives 20 + (5 - 20) *
                // 0.25 = 16.25 ms; after 2 s the plain 5 ms applies. ArRamp 0 turns the ramp off,
                // which also keeps the division from running.
                if (ArRamp.Value > 0f && since < ArRamp.Value)
                    budget = Math.Max(budget, Mathf.Lerp(ArBudget.Value, (float)budget, since / ArRamp.Value));
            }
            try
            {
                if (currentNearObjects != null && ZoneSystem.instance.IsActiveAreaLoaded())
                {
                    tmp.Clear();
                    // sort the NEAREST first
                    Vector3 refPos = ZNet.instance.GetReferencePosition();
                    // Squared, so it compares directly with the squared distances stored below.
                    float prioRsq = PrioRadius.Value * PrioRadius.Value;
                    // Sum of uid hashes: it does not depend on list order and is passed with the
                    // list to nearBl.Order.
                    long pHash = 0;
                    for (int i = 0; i < currentNearObjects.Count; i++)
                    {
                        ZDO z = currentNearObjects[i];
                        if (z.Created) continue;
                        Vector3 d = z.GetPosition() - refPos;
                        // The squared 3D distance goes into m_tempSortValue, which the comparer
                        // and the priority test below both read.
                        z.m_tempSortValue = d.x * d.x + d.y * d.y + d.z * d.z;
                        tmp.Add(z);
                        pHash += z.m_uid.GetHashCode();
                    }
                    // The wave is the larger of max and 1% of the pending count. Example: 3000
                    // pending with max 10 gives a wave of 30.
                    int nearWave = Mathf.Max(tmp.Count / 100, max);
                    lastPendNear = tmp.Count;
                    // Publishes the pending count and its frame for other code to read.
                    SpawnBudgetPressure.PendingNear = tmp.Count;
                    SpawnBudgetPressure.PendingFrame = Time.frameCount;
                    // With BlKeep on, nearBl.Order supplies the order; otherwise the list is
                    // sorted in place with cmp.
                    List<ZDO> ns = (BlKeep != null && BlKeep.Value)
                        ? nearBl.Order(tmp, pHash, cmp, refPos, BlMeters.Value, BlFrames.Value)
                        : SortNow(tmp, cmp);
                    for (int i = 0; i < ns.Count; i++)
                    {
                        // A priority object lies inside the priority radius while fewer than
                        // PrioMax objects have been created; it ignores the time budget.
                        bool pri = ns[i].m_tempSortValue <= prioRsq && nearN < PrioMax.Value;
                        // nearN > 0 guarantees at least one creation per frame even when the
                        // budget is already spent. Everything left in the list counts as deferred.
                        if (!pri && nearN > 0 && spawnMs + (frameSw.Elapsed.TotalMilliseconds - t0) > budget)
                        {
                            hit = true; sNearDeferred += ns.Count - i; break;
                        }
                        ZDO zdo = ns[i];
                        // Only successful creations count toward the wave; suppressed reloads,
                        // zones not ready for the type and null results are passed over.
                        if (!zdo.Created && !SuppressReload(zdo, refPos) && ZoneSystem.instance.IsZoneReadyForType(zdo.GetSector(), zdo.Type)
                            && Create(__instance, zdo, false) != null)
                        {
                            nearN++;
                            // Counts priority objects created beyond the normal wave size.
                            if (pri && nearN > nearWave) sPrio++;
                            // break only at a wave boundary
                            if (nearN >= nearWave && (i + 1 >= ns.Count || !(ns[i + 1].m_tempSortValue <= prioRsq) || nearN >= PrioMax.Value)) break;
                        }
                    }
                    tmp.Clear();
                }
                // Outside arrival the distant pass runs only if the near pass created no more than
                // max; a wave above max skips it.
                if (currentDistantObjects != null && (arrival || nearN <= max))
                {   // pipeline ordering: while near-range load is still pending, don't advance the distant pass
                    // Holds the distant pass while the near backlog counted this frame is at least
                    // NearBacklog.
                    bool distHold = DistBacklogAware != null && DistBacklogAware.Value && (lastPendNear >= NearBacklog.Value);
                    // With SkipDistant on, a spent budget or a backlog hold skips the whole
                    // distant pass.
                    if (SkipDistant.Value && ((spawnMs + (frameSw.Elapsed.TotalMilliseconds - t0) > budget) || distHold))
                    {
                        hit = true; sDistantSkips++;
                    }
                    else
                    {
                        Vector3 refPos = ZNet.instance.GetReferencePosition();
                        tmpD.Clear();
                        long distHash = 0;
                        for (int i = 0; i < currentDistantObjects.Count; i++)
                        {
                            ZDO z = currentDistantObjects[i];
                            if (z == null || z.Created) continue;
                            Vector3 d = z.GetPosition() - refPos;
                            // Height is left out, so distant objects are ranked by ground
                            // distance.
                            z.m_tempSortValue = d.x * d.x + d.z * d.z;   // sort horizontally
                            tmpD.Add(z);
                            distHash += z.m_uid.GetHashCode();
                        }
                        List<ZDO> ds = (BlKeep != null && BlKeep.Value) ? distBl.Order(tmpD, distHash, cmpD, refPos, BlMeters.Value, BlFrames.Value) : SortNow(tmpD, cmpD);
                        int nDist = 0;
                        for (int i = 0; i < ds.Count; i++)
                        {
                            ZDO z = ds[i];
                            if (z.Created || SuppressReload(z, refPos)) continue;
                            // The budget only stops the distant pass after at least one object,
                            // near or distant, was created this frame.
                            if (SkipDistant.Value && (nearN > 0 || nDist > 0) && (spawnMs + (frameSw.Elapsed.TotalMilliseconds - t0) > budget || distHold))
                            {
                                hit = true; sDistantSkips++; break;
                            }
                            if (Create(__instance, z, true) != null)
                            {
                                // nearN also grows here, so the arrival statistics count near and
                                // distant creations together.
                                nearN++; nDist++;
                                // distMax caps distant creations per frame regardless of time
                                // left.
                                if (nDist >= distMax) break;
                            }
                        }
                        tmpD.Clear();
                    }
                }
            }
            catch (Exception e)
            {
                // Drops references held in the working list.
                tmp.Clear();
                // a disabled guard method -> the vanilla loop runs uncapped for the rest of the session;
                // one loud line, not one per affected frame
                objOk = false;
                Log("object budget threw, falling back to vanilla/other mods for the rest of the session: " + e);
                return true;
            }
            // Adding to spawnMs lets later calls this frame and the heightmap prefix see what the
            // object pass spent.
            double used = frameSw.Elapsed.TotalMilliseconds - t0;
            spawnMs += used;
            if (arrival)
            {
                sArrFrames++; sArrObjs += nearN;
                if (used > sArrMax) sArrMax = used;
                if (hit) sArrHit++;
                // The ref lists are swapped for the shared empty list and false skips the game's
                // loop, so any code reading these arguments afterwards finds nothing pending.
                currentNearObjects = empty;
                currentDistantObjects = empty;
                return false;
            }
            sSpawnTotal += used; sActiveFrames++;
            if (spawnMs > sMaxSpawn) sMaxSpawn = spawnMs;
            if (hit) sBudgetHitFrames++;
            // post-arrival tail: the frames right after the transition
            if (InTail())
            {
                sTailFrames++;
                if (spawnMs > sTailMax) sTailMax = spawnMs;
                if (hit) sTailHit++;
            }
            currentNearObjects = empty;
            currentDistantObjects = empty;
            return false;
        }
        // closes a yielded frame: what the owner-aware mod spent creating objects after our prefix let it have the frame
        static void CreateObjectsPost()
        {
            // Books only when a yield was recorded in this same frame; -1 marks none pending.
            if (ovFrame != Time.frameCount || ovT0 < 0) return;
            sOvMs += frameSw.Elapsed.TotalMilliseconds - ovT0;
            ovT0 = -1d; ovFrame = -1;
        }

        static bool InTail()
        {
            return Time.unscaledTime < tailUntil;
        }

        static void NewFrame()
        {
            int f = Time.frameCount;
            if (f == frame)
                return;
            // Keeps last frame's spend only if the previous reset happened exactly one frame ago;
            // after a gap it counts as 0.
            prevSpawnMs = frame == f - 1
                ? spawnMs
                : 0; // previous completed frame's spawn cost, for the zone heavy-frame check
            frame = f;
            spawnMs = 0;
            hmMs = 0;
            hmRuns = 0;
            // frameSw times from the first call of the frame, so every t0 above is measured on it.
            frameSw.Restart();
        }

        static GameObject Create(ZNetScene zs, ZDO zdo, bool distant)
        {
            // Arrival frames: CoPost books objects only in game, so the arrival timing books each one on its owner.
            long t0 = arrivalWas ? ArT0() : 0;
            objSw.Restart();
            GameObject go = createObj(zs, zdo);
            objSw.Stop();
            // Unity adds "(Clone)" to instantiated names; removing it gives the prefab name used
            // for ownership.
            if (t0 != 0 && go != null) { string nm = go.name.Replace("(Clone)", ""); ArCost(t0, Owner(zs, zdo.GetPrefab(), nm), nm); }
            sObjs++;
            // Counts single objects whose build alone went over BudgetMs.
            if (objSw.Elapsed.TotalMilliseconds > BudgetMs.Value)
                sOverOne++;
            return go;
        }

        static List<ZDO> SortNow(List<ZDO> l, Comparison<ZDO> c)
        {
            // Lists of 0 or 1 are returned as they are.
            if (l.Count > 1) l.Sort(c);
            return l;
        }

        static int Cmp(ZDO x, ZDO y)
        {
            // Same type: nearer first. Different types: the higher numeric Type comes first, so
            // Type 2 sorts ahead of Type 1 whatever the distance.
            if (x.Type == y.Type) return x.m_tempSortValue.CompareTo(y.m_tempSortValue);
            return ((int)y.Type).CompareTo((int)x.Type);
        }

        // ---- per-prefab timer ----
        static void CoPre()
        {
            // A stack deeper than 16 is taken as stale and reset.
            if (coStart.Count > 16) coStart.Clear();   // a postfix that threw can skip its matching Post
            // The ledger total is captured only at the outermost start.
            if (coStart.Count == 0) coAcc0 = ValheimPerformanceFixes.FrameCost.Total;
            coStart.Push(coSw.Elapsed.TotalMilliseconds);
        }
        static void CoPost(ZNetScene __instance, ZDO zdo, GameObject __result)
        {
            if (coStart.Count == 0) return;
            double ms = coSw.Elapsed.TotalMilliseconds - coStart.Pop();
            try { TrackProxy(zdo, __result); } catch { }
            // Nested calls only track proxies; the outermost call books the full time, which
            // already includes its nested ones.
            if (coStart.Count > 0) return;   // this patch is not the outermost call of SpawnObject
            try
            {
                // frame ledger: what a mod is spent on, onto the patched thread's frame (see FrameCost)
                if (zdo != null && InGame() && zdo.GetPrefab() != proxyHash)
                {
                    string nm;
                    int key = zdo.GetPrefab();
                    if (!coNames.TryGetValue(key, out nm))
                    {
                        try { nm = __result != null ? __result.name.Replace("(Clone)", "") : key.ToString(); } catch { nm = "?"; }
                        // The name cache is cleared whole once it holds more than 4096 entries.
                        if (coNames.Count > 4096) coNames.Clear();   // bounded (mods mint fresh hashes)
                        coNames[key] = nm;
                    }
                    ValheimPerformanceFixes.FrameCost.AddOwn(PlayerBuilt(zdo) ? "object(player build)" : "object", ms, coAcc0, nm);
                }
                // "loading" = spawns BEFORE the player is in-world; "world" = afterwards
                bool loading = !InGame();
                int frame = Time.frameCount;
                if (loading)
                {
                    // On the first loading spawn of a new frame, the finished frame's total is
                    // compared with sLoadMax; coFrame < 0 means no frame was seen yet.
                    if (coFrame != frame)
                    {
                        if (coFrame >= 0 && coFrameMs > sLoadMax) sLoadMax = coFrameMs;
                        coFrame = frame; coFrameMs = 0; sLoadFrames++;
                    }
                    coFrameMs += ms; sLoadTotal += ms; sLoadObjs++;
                }
                // Per-prefab statistics and logging run only with LogSlow on.
                if (!LogSlow.Value || zdo == null) return;
                int hash = zdo.GetPrefab();
                PStat s;
                if (!pstats.TryGetValue(hash, out s))
                {
                    string nm;
                    try { GameObject go = __instance.GetPrefab(hash); nm = go != null ? go.name : hash.ToString(); } catch { nm = "?"; }
                    pstats[hash] = s = new PStat { hash = hash, name = nm };
                }
                s.n++; s.total += ms;
                if (loading) { s.nLoad++; s.totalLoad += ms; }
                if (ms > s.max) s.max = ms;
                string owner = Owner(__instance, hash, s.name);
                if (ms > ListObjMs.Value) Log("SLOW " + (loading ? "[loading] " : "[world] ") + s.name + " " + ms.ToString("0.0") + " ms (" + owner + ")");
                // hitch-attribution candidates: any object build over ~4 ms
                if (ms > 4.0) NoteHeavyCandidate(s.name, owner, ms);
                // expensive loads, keyed by the parent's location hash for proxies
                if (LocProxySoftMs != null && ms > LocProxySoftMs.Value)
                {
                    // A proxy is keyed by its location value, and 0 means none; any other object
                    // is keyed by its own prefab hash.
                    if (hash == proxyHash)
                    {
                        int lo = zdo.GetInt(ZDOVars.s_location, 0);
                        if (lo != 0) proxyHeavyHashes.Add(lo);
                    }
                    else
                        proxyHeavyHashes.Add(hash);
                    // Cleared whole past 256 entries.
                    if (proxyHeavyHashes.Count > 256) proxyHeavyHashes.Clear();
                }
            }
            catch { }
        }
        static string Owner(ZNetScene zs, int hash, string name)
        {
            string owner;
            // Every result is cached per hash, "vanilla" and "?" included, so the search below
            // runs once per prefab.
            if (owners.TryGetValue(hash, out owner)) return owner;
            owner = "vanilla";
            try
            {
                // The assembly-to-plugin map is built on the first query and reused afterwards.
                if (asmToMod == null)
                {   // first owner query only: plugin assembly -> plugin name
                    asmToMod = new Dictionary<Assembly, string>();
                    foreach (var kv in Chainloader.PluginInfos)
                        try { Assembly a = kv.Value.Instance?.GetType().Assembly; if (a != null && !asmToMod.ContainsKey(a)) asmToMod[a] = kv.Value.Metadata.Name; } catch { }
                }
                GameObject go = zs.GetPrefab(hash);
                string cand = null;
                // 1) component types declared in a patching mod's assembly
                if (go != null)
                    foreach (var c in go.GetComponentsInChildren<Component>(true))
                    {
                        if (c == null) continue; string g;
                        // The first component whose assembly belongs to a loaded plugin decides
                        // the owner.
                        if (asmToMod.TryGetValue(c.GetType().Assembly, out g)) { cand = "mod:" + g; break; }
                    }
                // 2) asset provenance: the loaded bundle that carries this asset
                if (cand == null)
                    foreach (var b in AssetBundle.GetAllLoadedAssetBundles())
                    {
                        // Streamed scene bundles are skipped; a bundle that throws is passed over.
                        try { if (b != null && !b.isStreamedSceneAssetBundle && b.Contains(name)) { cand = "bundle:" + b.name; break; } }
                        catch { }
                    }
                if (cand != null) owner = cand;
            }
            catch { owner = "?"; }
            owners[hash] = owner;
            return owner;
        }

        /// <summary>
        /// Returning true rebuilds at once; returning false marks the heightmap with 2 so HmPre
        /// handles it later under the budget.
        /// </summary>
        static bool RegenPre(Heightmap __instance)
        {
            // inLateRegen and inForce mark rebuilds that HmPre or a forced load started, so they
            // run straight through.
            if (inLateRegen || inForce || !HmEnabled.Value || !HmAllPaths.Value) return true;   // our own dispatch / forced load: run
            try
            {
                // Distant LOD meshes, heightmaps without a collision mesh, and rebuilds outside
                // the game are never deferred.
                if (__instance.IsDistantLod || collMesh(__instance) == null || !InGame()) return true;
                if (PbNearPos(__instance.transform.position)) { sPbHmKept++; return true; }
                Vector3 p = Player.m_localPlayer.transform.position;
                Vector3 q = __instance.transform.position;
                float dx = p.x - q.x, dz = p.z - q.z;
                // Measured horizontally from the local player; inside HmProtect the rebuild
                // happens now.
                if (dx * dx + dz * dz <= HmProtect.Value * HmProtect.Value) return true;   // spawn area: rebuild now
                __instance.m_doLateUpdate = 2;   // retry via our dispatch
                sRegenDeferred++;
                return false;
            }
            catch { return true; }   // any shortfall: vanilla BuildMesh, no deferral
        }
        static void ForcePre() { inForce = true; }
        /// <summary>
        /// Runs whether or not the forced load threw, and passes its exception on unchanged.
        /// </summary>
        static Exception ForceFin(Exception __exception) { inForce = false; return __exception; }

        static bool HmPre(Heightmap __instance, out double __state)
        {
            // -1 tells HmPost not to time this call.
            __state = -1;
            if (__instance.m_doLateUpdate != 2) return true;          // not our pending regen: vanilla
            if (!HmEnabled.Value || !InGame()) return true;
            NewFrame();
            bool force;
            int defer;
            // A heightmap not yet deferred reads as 0.
            deferred.TryGetValue(__instance, out defer);
            try
            {
                Vector3 p = Player.m_localPlayer.transform.position;
                Vector3 q = __instance.transform.position;
                float dx = p.x - q.x, dz = p.z - q.z;
                force = dx * dx + dz * dz <= HmProtect.Value * HmProtect.Value;   // spawn area: no distant pop-in
            }
            catch { force = true; }
            if (!force && !__instance.IsDistantLod && PbNearPos(__instance.transform.position))
            {
                force = true; sPbHmKept++;
            }
            // rebuild now when the spend window allows it and either nothing ran yet this frame or the heightmap
            // budget is left; HmMaxDefer bounds the worst-case latency when the player never idles
            if (!force && defer < HmMaxDefer.Value
                && !(WbCanStart() && spawnMs + hmMs < FrameBudgetMs.Value && (hmRuns == 0 || hmMs < HmBudgetMs.Value)))
            {
                deferred[__instance] = defer + 1;
                sHmDeferrals++;
                return false;   // postpone
            }
            // Counts rebuilds that ran only because the defer cap was reached.
            if (defer >= HmMaxDefer.Value && !force) sHmForced++;
            if (defer > 0) deferred.Remove(__instance);   // bounded: shrink back to the active retries
            __state = frameSw.Elapsed.TotalMilliseconds;
            // Makes RegenPre let this rebuild through; HmPost clears it.
            inLateRegen = true;
            return true;
        }
        static void HmPost(Heightmap __instance, double __state)
        {
            inLateRegen = false;   // leave regen mode even if this rebuild threw
            if (__state < 0) return;
            double ms = frameSw.Elapsed.TotalMilliseconds - __state;
            hmMs += ms;
            // Charged to WbCharge only once Settled() holds.
            if (Settled()) WbCharge(ms);   // settled world: heightmap rebuilds count against the spend window too
            ValheimPerformanceFixes.FrameCost.Add("heightmap", ms, "ground rebuild", 0);   // frame ledger: ground remesh
            hmRuns++;
            sHmRuns++;
            sHmTotal += ms;
            if (ms > sHmMax) sHmMax = ms;
            if (ms > 8.0 && LogSlow.Value)
            {
                string pos = "?";
                try { pos = __instance.transform.position.ToString("F0") + (__instance.IsDistantLod ? " distantLOD" : ""); } catch { }
                Log("SLOW heightmap rebuild " + ms.ToString("0.0") + " ms at " + pos + " (spawn this frame " + spawnMs.ToString("0.0") + " ms)");
            }
        }
        static string HitchOwners()
        {
            // "-" when there are no entries.
            if (hitchOwners.Count == 0) return "-";
            List<KeyValuePair<string, int>> s = new List<KeyValuePair<string, int>>(hitchOwners);
            // Highest count first, written as "owner:count" pairs separated by commas.
            s.Sort(delegate (KeyValuePair<string, int> x, KeyValuePair<string, int> y) { return y.Value.CompareTo(x.Value); });
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, int> kv in s)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(kv.Key).Append(':').Append(kv.Value);
            }
            return sb.ToString();
        }

        // ---- player builds stay vanilla (LeavePlayerBuildsVanilla) ----
        // off where this PC builds everything at once anyway
        static bool PbOn()
        {
            // Also off when OwnerAtOnce() holds.
            return SfBuilds != null && SfBuilds.Value && !OwnerAtOnce();
        }
        // anything a player built carries a creator
        static bool PlayerBuilt(ZDO zdo)
        {
            // A nonzero creator value marks a player build.
            return zdo != null && zdo.GetLong(creatorHash, 0L) != 0L;
        }
        // once per frame from the CreateObjects lists: zones holding player builds (pbZones), zones where some
        // of them still wait to be created (pbNext), and whether any waits at all (pbPending)
        static void PbScan(List<ZDO> near, List<ZDO> dist)
        {
            int f = Time.frameCount;
            // Runs at most once per frame, whichever caller comes first.
            if (pbFrame == f) return;
            pbFrame = f;
            pbZones.Clear(); pbNext.Clear();
            bool pending = false;
            for (int k = 0; k < 2; k++)
            {
                List<ZDO> l = k == 0 ? near : dist;
                if (l == null) continue;
                for (int i = 0; i < l.Count; i++)
                {
                    ZDO z = l[i];
                    if (!PlayerBuilt(z)) continue;
                    Vector2s s = z.GetSector();
                    pbZones.Add(s);
                    // Only builds not yet created mark their zone pending.
                    if (!z.Created) { pbNext.Add(s); pending = true; }
                }
            }
            pbPending = pending;
        }
        // the zone or one of its eight neighbours holds player builds
        static bool PbNear(Vector2s zone)
        {
            // Requires PbOn, unlike PbNearPos, which only checks for an empty set.
            if (pbZones.Count == 0 || !PbOn()) return false;
            return PbIn(pbZones, zone);
        }
        static bool PbNearPos(Vector3 pos)
        {
            if (pbZones.Count == 0) return false;
            return PbNear(ZoneSystem.GetZone(pos));
        }
        static bool PbIn(HashSet<Vector2s> set, Vector2s zone)
        {
            // Checks the 3x3 block of zones centred on the given one.
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (set.Contains(new Vector2s(zone.x + dx, zone.y + dy))) return true;
            return false;
        }
        // while player builds wait to load: first create what stands under and around them in the same or a
        // neighbouring zone (location exteriors, location walls and stonework, terrain edits); the player
        // pieces themselves are left to the game
        static void PlaceBeforeBuilds(ZNetScene zs, List<ZDO> near, List<ZDO> dist)
        {
            if (pbNext.Count == 0 || zs == null) return;
            ZoneSystem zsys = ZoneSystem.instance;
            for (int k = 0; k < 2; k++)
            {
                List<ZDO> l = k == 0 ? near : dist;
                if (l == null) continue;
                for (int i = 0; i < l.Count; i++)
                {
                    ZDO z = l[i];
                    if (z == null || z.Created) continue;
                    byte kind = PbKindOf(zs, z.GetPrefab());
                    // Objects of kind 0 and player-built walls are left to the game.
                    if (kind == 0 || (kind == 2 && PlayerBuilt(z))) continue;
                    Vector2s s = z.GetSector();
                    // Only objects in or next to a zone with pending builds, and only once that
                    // zone is ready for the object's type.
                    if (!PbIn(pbNext, s) || (zsys != null && !zsys.IsZoneReadyForType(s, z.Type))) continue;
                    // k == 1 means the object came from the distant list.
                    if (Create(zs, z, k == 1) == null) continue;
                    if (kind == 1) sPbFirstLoc++; else if (kind == 2) sPbFirstStone++; else sPbFirstTerrain++;
                }
            }
        }
        // per prefab, cached: 1 location exterior (proxy), 2 walls and stonework, 3 terrain edits, 0 anything else
        static byte PbKindOf(ZNetScene zs, int hash)
        {
            byte k;
            if (pbKind.TryGetValue(hash, out k)) return k;
            k = 0;
            // The proxy prefab is kind 1; WearNTear is checked before TerrainComp, so a prefab
            // holding both is kind 2.
            if (hash == proxyHash) k = 1;
            else
            {
                GameObject go = zs.GetPrefab(hash);
                if (go != null)
                {
                    if (go.GetComponent<WearNTear>() != null) k = 2;
                    else if (go.GetComponent<TerrainComp>() != null) k = 3;
                }
            }
            pbKind[hash] = k;
            return k;
        }
    }
}
