using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;
using ValheimPerformanceFixes;

namespace SpawnBudget
{
    /// <summary>
    /// Client only. Loads the assets of the expensive location types early and spreads their object
    /// creation over frames instead of doing it all in one frame, creates them with budgeted
    /// asynchronous instantiation, and removes the avoidable copies of prefabs that can never spawn.
    /// No spawn position, count or random value is changed; only when the work is done.
    /// </summary>
    public partial class Plugin : ModuleBehaviour
    {
        private static void EarlyLoadAround(Vector2s z)
        {
            // The settings can be null before binding. Both must be on.
            if (EarlyLoad == null || !EarlyLoad.Value || LaPre == null || !LaPre.Value) return;
            ZNet zn = ZNet.instance;
            // Dedicated servers draw nothing, so early loads are client only.
            if (zn == null || zn.IsDedicated()) return;
            if (locSlowNames.Count == 0) return;
            ZoneSystem zsPre = ZoneSystem.instance;
            if (zsPre == null || zsPre.m_locationInstances == null) return;
            // A new ZoneSystem means a new world, so zones marked done in the old one must be seen
            // again.
            if (zsPre != earlyZs) { earlyZs = zsPre; earlyDone.Clear(); }
            // Bounds the set. Revisited zones do not load twice because held hashes are skipped
            // below.
            if (earlyDone.Count > 8192) earlyDone.Clear();
            if (!earlyDone.Add(z)) return;                          // this zone only once
            // Looks at the 3x3 block of zones around the one being built.
            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            {
                Vector2s n = new Vector2s(z.x + dx, z.y + dy);
                ZoneSystem.LocationInstance li;
                if (!zsPre.m_locationInstances.TryGetValue(n, out li) || li.m_placed || li.m_location == null) continue;
                string nm = li.m_location.m_prefabName;
                if (nm == null || !locSlowNames.Contains(nm) || locGuess.Contains(nm)) continue;
                int h = LocHashByName(zsPre, nm);
                // A hash of 0 means the name was not found. A held hash already has its load
                // running.
                if (h == 0 || LocHeld(h)) continue;
                SoftReference<GameObject> pref = li.m_location.m_prefab;
                if (!pref.IsValid) continue;
                bool prot = TopProtected(h);
                // Below the free-memory floor only protected locations load. freeMBLast below 0
                // means not measured yet, so nothing is skipped for memory.
                if (!prot && freeMBLast >= 0 && freeMBLast < FreeFloorMB()) continue;
                // The LaMax cap also spares protected locations.
                if (!prot && LaMax != null && locHeldRefs.Count >= LaMax.Value) continue;
                bool was = false;
                // IsLoaded may throw. It then counts as not loaded, which only changes the log
                // text.
                try { was = pref.IsLoaded; } catch { }
                pref.LoadAsync();                     // keep the handle
                locHeldRefs.Add(new KeyValuePair<int, SoftReference<GameObject>>(h, pref));
                NoteReq(h);
                sEarlyLoads++;
                if (LogSlow.Value) Log("location asset load started early: " + nm + " (" + MsText(nm) + ") in zone " +
                    n.x + "," + n.y + ", the game is building zone " + z.x + "," + z.y + (was ? "; already loaded, now kept" : ""));
            }
        }

        private static string RamFloorStats()
        {
            return "lowRam floor=" + FreeFloorMB() + "MB skippedUseless=" + sMemSkipUseless +
                " protected=" + sMemProtected +
                " | refill bigToNextScreen=" + sRefillDeferredBig + " minCopySkips=" + sMinCopySkips +
                " | earlyLoads=" + sEarlyLoads +
                " | loadPriority=" + Application.backgroundLoadingPriority + " setLow=" + sPrioSet +
                (prioChanged ? " (was " + prioOrig + ")" : "") + " | " + DgCheckStats();
        }

        private static void ReserveReset()
        {
            resQueue.Clear();
            refilled.Clear();
        }
        private static string ReserveStats()
        {
            float b = ResBudgetMB();
            return "copies ready=" + preReady.Count + " building=" + preOps.Count + "/" + ResMaxV() + " est " +
                ResUsedMB(0).ToString("0") + "/" + b.ToString("0") + " MB" +
                " (RAM " + ramMB + " MB " + (ManualMode() ? "Manual" : "Auto") + (freeMBLast >= 0 ? ", free " + freeMBLast + " MB" : "") + ") refill queued=" + sRefillQueued +
                " started=" + sRefillStarted + " used=" + sRefillUsed + " gaveUp=" + sRefillGaveUp +
                " budgetRefused=" + sBudgetRefused + " letGo=" + sResDropped + " lowRam=" + sMemDrops +
                " | big list=" + locSlowNames.Count + " added=" + sBigAdded + " under=" + sBigUnder + " fast=" + sBigFast +
                " dropped=" + sBigDropped + " keptStall=" + sBigKeptStall + " notBig=" + locNotBig.Count +
                " | sizes " + scanFrom + ((RankGuess != null && RankGuess.Value) ? " (ranks)" : " (memory estimate only)") +
                " loaded=" + sScanA + " file=" + sScanB + " shared=" + sScanShared + " none=" + sScanNone +
                " " + scanMs.ToString("0") + " ms/" + scanFrames + "f" +
                " guesses=" + sGuessSeeded + " kept=" + sGuessKept + " dropped=" + sGuessDropped;
        }

        // --- location templates that drop the networked copies that were switched off ----------

#if SMALLER_COPY // left out of the build: Plugin.Fields.cs holds the fuller SlEntry and PathPlan (README)
        private class SlEntry
        {
            public int hash;
            public SlState state;
            public int uses;
            public float lastUse;
            public AsyncInstantiateOperation<GameObject> op;    // template building
            public IEnumerator work;
            public GameObject template;
            public GameObject asset;                            // identity of the prefab the template mirrors
            public SoftReference<GameObject> sref;
            public GameObject[] strippedSrc;
            public GameObject[] mirSrc;                         // local activeSelf to copy from the prefab
            public GameObject[] mirDst;
            public string name;
        }

        private class PathPlan              // local activeSelf path from the root of a prefab
        {
            public GameObject asset;
            public GameObject[] src;
            public int[][] paths;
        }
#endif

        private void SlimConfig()
        {
            SlOn = Config.Bind("Spawn Budget - Slim Location Models", "Enabled", true,
                "Client only. After a location type has loaded twice, build a lighter copy of it (without " +
                "the switched-off networked copies the game throws away) and load the location from that " +
                "copy from then on. Built a little at a time in quiet frames. Off = the game copies the " +
                "full prefab every time.");
            SlMinDead = Config.Bind("Spawn Budget - Slim Location Models", "MinDeadObjects", 100,
                new ConfigDescription("Only build a light copy when at least this many objects of the " +
                    "location are never-woken networked copies.",
                    new AcceptableValueRange<int>(10, 5000)));
            SlMinShare = Config.Bind("Spawn Budget - Slim Location Models", "MinDeadShare", 0.30f,
                new ConfigDescription("...and when they are at least this share (0-1) of the whole location.",
                    new AcceptableValueRange<float>(0.05f, 0.95f)));
            SlWorkMs = Config.Bind("Spawn Budget - Slim Location Models", "WorkMsPerFrame", 2f,
                new ConfigDescription("Time per frame spent building light copies (only in frames with " +
                    "nothing else heavy going on). Set by the Quick Setup slider.",
                    new AcceptableValueRange<float>(0.5f, 8f)));
            SlIdleSec = Config.Bind("Spawn Budget - Slim Location Models", "IdleUnloadSec", 300f,
                new ConfigDescription("Drop a light copy that has not been used for this many seconds " +
                    "(frees its memory).",
                    new AcceptableValueRange<float>(30f, 3600f)));
            SlWithDns = Config.Bind("Spawn Budget - Slim Location Models", "WorkWithDropNSpawn", true,
                "2.2.0: keep light copies on when DropNSpawn's only patches on ZoneSystem.SpawnLocation are " +
                "its location-name prefix, its result postfix and its finalizer (they only note which " +
                "location is being placed and look at the finished copy; they do not change how it is " +
                "built). A transpiler or any other mod there still turns light copies off. Off = any " +
                "other patch there turns them off (2.1.0 behavior).");
            // Records that the application is quitting.
            Application.quitting += delegate { slQuitting = true; };
        }

        /// <summary>
        /// A mod that only listens on ZoneSystem.SpawnLocation changes nothing about what the game
        /// builds, so a light copy of the location is safe under it. A transpiler changes the IL the
        /// copy would be made from, and any row we do not recognise also switches it off, the
        /// way 2.1.0 treated DropNSpawn.
        /// </summary>
        private static List<string> SlOthers(System.Reflection.MethodBase m)
        {
            // a prefix/postfix/finalizer that returns void and only notes the call for DropNSpawn's
            // tags; it cannot change how the spawn is built or what it returns
            bool Known(Patch p)
            {
                var t = p.PatchMethod != null ? p.PatchMethod.DeclaringType : null;
                // A void prefix cannot skip the original and a void postfix cannot replace its
                // result. Only such methods of that one class count as known.
                return t != null && t.Name == "ZoneSystemSpawnLocationContextPatch" && p.PatchMethod.ReturnType == typeof(void);
            }
            List<string> o = PatchGuard.Others(m);
            if (SlWithDns == null || !SlWithDns.Value) return o;
            Patches info = null;
            try { info = Harmony.GetPatchInfo(m); } catch { }
            if (info == null) return o;
            // Any transpiler from DropNSpawn rewrites the spawn itself, so its rows stay in the
            // list.
            foreach (var p in info.Transpilers) if (p.owner == DnsId) return o;
            foreach (var p in info.Prefixes) if (p.owner == DnsId && !Known(p)) return o;
            foreach (var p in info.Postfixes) if (p.owner == DnsId && !Known(p)) return o;
            foreach (var p in info.Finalizers) if (p.owner == DnsId && !Known(p)) return o;
            int n = o.Count;
            // Only rows of the form "<DnsId> (" are removed. Other owners still switch light
            // copies off.
            o.RemoveAll(delegate(string x) { return x.StartsWith(DnsId + " (", StringComparison.Ordinal); });
            // Logged once per session.
            if (o.Count < n && !slDnsLogged)
            {
                slDnsLogged = true;
                Log("slim location models: DropNSpawn's location-name prefix / postfix / finalizer on ZoneSystem.SpawnLocation are known and safe with light copies (WorkWithDropNSpawn=true)");
            }
            return o;
        }

        private static void SlSpawnPre(ZoneSystem.ZoneLocation location, Vector3 pos, ZoneSystem.SpawnMode mode)
        {
            // Read by SlNoteUse to name the entry created for this spawn.
            curZl = location;
            // A failure in bookkeeping must never stop the spawn.
            try { NoteSeen(location, pos, mode); } catch { }
            try
            {
                // If this location's preloaded copy or its template is still being instantiated,
                // finish it before the game builds the location.
                if (location != null)
                {
                    int h = location.Hash;
                    AsyncInstantiateOperation<GameObject> op;
                    // Forcing the pending copy to finish here means the game never builds on a
                    // half-made instance.
                    if (preOps.TryGetValue(h, out op) && op != null && !op.isDone) op.WaitForCompletion();
                    SlEntry e;
                    if (slim.TryGetValue(h, out e) && e.op != null && !e.op.isDone) e.op.WaitForCompletion();
                }
            }
            catch { }
        }
        private static System.Exception SlSpawnFin(System.Exception __exception)
        {
            // Cleared even when SpawnLocation throws, so a later use is not named after a stale
            // location. Returning the exception unchanged keeps it thrown.
            curZl = null;
            return __exception;
        }

        private static bool SlActive()
        {
            return slOk && SlOn != null && SlOn.Value && locSplitOk && !OwnerAtOnce();
        }

        private static bool SlReady(int hash)
        {
            SlEntry e;
            return SlActive() && slim.TryGetValue(hash, out e) && e.state == SlState.Ready && e.template != null;
        }

        private static void SlAudit()
        {
            slAudited = true;
            try
            {
                var owners = SlOthers(AccessTools.DeclaredMethod(typeof(ZoneSystem), "SpawnLocation"));
                if (owners.Count > 0 && slOk)
                {
                    int n = slim.Count;
                    slOk = false;
                    SlDropAll(null);
                    Log("slim location models off for this session: ZoneSystem.SpawnLocation is also patched by " +
                        string.Join(", ", owners) + " (checked before building any; " + Plugin.sSlBuilt + " built, " + n + " tracked until now)");
                }
            }
            catch { }
        }

        /// <summary>
        /// Called from the patched SpawnLocation: returns the light copy loaded like the original
        /// would have been, or null to let the game do what it always did.
        /// </summary>
        private static GameObject SlimTake(int hash,SoftReference<GameObject> original, Vector3 pos, Quaternion rot)
        {
            SlEntry e;
            if (!SlActive() || hash == 0 || !slim.TryGetValue(hash, out e) || e.state != SlState.Ready) return null;
            GameObject cur = null;
            try { cur = original.Asset; } catch { }
            // Identity check: if the soft reference now resolves to a different object, the
            // template mirrors a prefab that no longer exists.
            if (cur == null || cur != e.asset || e.template == null) { SlDrop(e, "prefab changed"); return null; }
            try
            {
                for (int i = 0; i < e.strippedSrc.Length; i++)
                {
                    GameObject go = e.strippedSrc[i];
                    // Objects stripped from the template were active in the prefab (SlBuild's dead
                    // roots). If one is now switched off or gone, the template would lack it, so
                    // only this spawn falls back to the full prefab and the entry is kept.
                    if (go == null || !go.activeSelf) { sSlFallback++; return null; }
                }
                if (!ApplyMirror(cur, e.template, e.mirSrc, e.mirDst)) { SlDrop(e, "copy no longer matches the prefab"); return null; }
            }
            catch (Exception ex) { SlDrop(e, "state copy failed: " + ex.Message); return null; }
            // Load takes a reference on the prefab. If it fails, that reference is released and
            // the game does the spawn itself, so no load stays held.
            if (original.Load() != LoadResult.Success) { try { original.Release(); } catch { } return null; }
            GameObject go2 = null;
            try
            {
                e.template.SetActive(cur.activeSelf);   // follow the live prefab's switch every copy; started inactive, so no Awake runs
                go2 = UnityEngine.Object.Instantiate(e.template, pos, rot);
            }
            catch (Exception ex) { Log("slim location copy failed for " + e.name + ": " + ex.Message); }
            finally { try { if (e.template != null) e.template.SetActive(false); } catch { } }
            if (go2 == null) { try { original.Release(); } catch { } SlDrop(e, "copy failed"); return null; }
            // The reference taken by Load above moves to the new instance. Every earlier exit
            // released it instead.
            GameObjectExtentions.TransferReference(go2, original);
            sSlUsed++;
            return go2;
        }

        private static void SlNoteUse(int hash, SoftReference<GameObject> original)
        {
            // Audited on first use rather than at startup, so patches added by later mods are
            // seen.
            if (!slAudited && slOk) SlAudit();
            if (!SlActive() || hash == 0) return;
            SlEntry e;
            if (!slim.TryGetValue(hash, out e))
            {
                e = new SlEntry { hash = hash, sref = original };
                try { e.name = curZl != null ? curZl.m_prefabName : null; } catch { }
                slim[hash] = e;
            }
            e.uses++;
            e.lastUse = Time.unscaledTime;
            // The first spawn only tracks the location. From the second use on it is worth
            // building.
            if (e.state == SlState.Tracked && e.uses >= 2) e.state = SlState.Wanted;
        }

        /// <summary>
        /// Copy the activeSelf state that may differ between the live prefab and its template onto
        /// the given instance. Returns false when an object of either side is missing.
        /// </summary>
        private static bool ApplyMirror(GameObject asset, GameObject dstRoot, GameObject[] src, GameObject[] dst)
        {
            for (int i = 0; i < src.Length; i++)
            {
                GameObject s = src[i], d = dst[i];
                // src and dst are parallel arrays. A destroyed object on either side means the
                // mapping is stale.
                if (s == null || d == null) return false;
                bool a = s.activeSelf;
                if (d.activeSelf != a) d.SetActive(a);
            }
            var la = asset.GetComponent<Location>();
            var ld = dstRoot.GetComponent<Location>();
            if (la != null && ld != null)
            {
                // These Location values are copied from the live prefab on every use, so the copy
                // matches a full prefab copy.
                ld.m_biome = la.m_biome;
                if (la.m_interiorTransform != null && ld.m_interiorTransform != null)
                {
                    ld.m_interiorTransform.localPosition = la.m_interiorTransform.localPosition;
                    ld.m_interiorTransform.localRotation = la.m_interiorTransform.localRotation;
                }
                if (la.m_generator != null && ld.m_generator != null)
                    ld.m_generator.transform.localPosition = la.m_generator.transform.localPosition;
            }
            return true;
        }

        /// <summary>
        /// The objects whose activeSelf may differ between the live prefab and a copy: the networked
        /// objects and the RandomSpawn / RandomObject objects with their targets, limited to the
        /// prefab's own hierarchy.
        /// </summary>
        private static List<GameObject> MirrorCandidates(GameObject asset)
        {
            var set = new HashSet<GameObject>();
            var l = new List<GameObject>();
            // The set keeps each object once, even when several components point at it. Nulls are
            // skipped.
            Action<GameObject> df = delegate(GameObject g) { if (g != null && set.Add(g)) l.Add(g); };
            foreach (var z in asset.GetComponentsInChildren<ZNetView>(true)) { if (z != null) df(z.gameObject); }
            foreach (var r in asset.GetComponentsInChildren<RandomSpawn>(true))
            {
                if (r == null) continue;
                df(r.gameObject);
                df(r.m_OffObject);
            }
            foreach (var r in asset.GetComponentsInChildren<RandomObject>(true))
            {
                if (r == null) continue;
                df(r.gameObject);
                if (r.m_objects != null) foreach (var e in r.m_objects) { if (e != null) df(e.m_object); }
            }
            // keep only objects inside the prefab's own hierarchy
            for (int i = l.Count - 1; i >= 0; i--) if (!l[i].transform.IsChildOf(asset.transform)) l.RemoveAt(i);
            return l;
        }

        private static int[] PathOf(Transform root, Transform t)
        {
            var l = new List<int>();
            // Sibling indices collected from the leaf up, then reversed. A second child of the
            // root's fourth child gives [3, 1]. The root itself gives an empty path.
            for (; t != null && t != root; t = t.parent) l.Add(t.GetSiblingIndex());
            l.Reverse();
            return l.ToArray();
        }

        private static bool MirrorClone(GameObject asset, GameObject clone)
        {
            int id = asset.GetInstanceID();
            PathPlan p;
            // The asset check catches a different object behind a reused instance ID.
            if (!pathPlans.TryGetValue(id, out p) || p.asset != asset)
            {
                var src = MirrorCandidates(asset);
                p = new PathPlan { asset = asset, src = src.ToArray(), paths = new int[src.Count][] };
                for (int i = 0; i < src.Count; i++) p.paths[i] = PathOf(asset.transform, src[i].transform);
                pathPlans[id] = p;
                // Bounded cache. On overflow everything but the current plan is discarded.
                if (pathPlans.Count > 64) { pathPlans.Clear(); pathPlans[id] = p; }
            }
            var dst = new GameObject[p.src.Length];
            for (int i = 0; i < dst.Length; i++)
            {
                var t = clone.transform;
                var path = p.paths[i];
                for (int j = 0; j < path.Length; j++)
                {
                    // The clone's hierarchy no longer has the recorded shape.
                    if (t == null || path[j] >= t.childCount) return false;
                    t = t.GetChild(path[j]);
                }
                // The name check catches a path that lands on a different object after children
                // moved.
                if (t == null || t.name != p.src[i].name) return false;
                dst[i] = t.gameObject;
            }
            return ApplyMirror(asset, clone, p.src, dst);
        }

        private static void SlimTick()
        {
            if (slim.Count == 0) return;
            // No scene or network means the session ended. Templates from it are useless.
            if (ZNetScene.instance == null || ZNet.instance == null) { SlDropAll(null); return; }
            if (!slAudited) SlAudit();
            // Drop everything only when switched off or the audit failed. Other reasons SlActive
            // is false leave the copies in place.
            if (!SlActive()) { if (!slOk || (SlOn != null && !SlOn.Value)) SlDropAll(null); return; }
            float now = Time.unscaledTime;
            SlEntry pick = null;
            int held = 0;
            SlEntry oldest = null;
            foreach (var e in slim.Values)
            {
                if (e.state == SlState.Ready || e.state == SlState.Working)
                {
                    held++;
                    // Stop enumerating right after the drop. At most one idle copy is let go per
                    // tick.
                    if (now - e.lastUse > SlIdleSec.Value) { SlDrop(e, null); return; }
                    if (oldest == null || e.lastUse < oldest.lastUse) oldest = e;
                }
                if (e.state == SlState.Wanted || e.state == SlState.Working)
                    if (pick == null || pick.state != SlState.Working) pick = e;
            }
            if (pick == null) return;
            // At the cap, only a Ready least-recently-used copy is evicted. If the oldest is still
            // Working, the new build waits.
            if (pick.state == SlState.Wanted && held >= SlMaxTemplates)
            {
                if (oldest != null && oldest.state == SlState.Ready) SlDrop(oldest, null);
                else return;
            }
            bool urgent = Loading();
            if (!urgent) { if (!Settled() || !WbCanStart() || !TryClaimHeavy("slim")) return; }
            if (pick.op != null && !pick.op.isDone) return;            // a template instantiation in flight
            slSw.Restart();
            // During loading the gates are skipped and the budget is tripled, e.g. 2 ms becomes 6
            // ms. The 0.5 ms floor keeps a step from getting no time.
            double budget = Math.Max(0.5, SlWorkMs.Value) * (urgent ? 3 : 1);
            try
            {
                if (pick.state == SlState.Wanted)
                {
                    SlAudit();                                         // now, not at startup: patches added by mods that
                    if (!slOk) return;                                 // load after this plugin would not have been seen
                    pick.work = SlBuild(pick);
                    pick.state = SlState.Working;
                }
                while (slSw.Elapsed.TotalMilliseconds < budget)
                {
                    if (!pick.work.MoveNext()) { pick.work = null; break; }
                    // A non-null yield means an async instantiation was just started. Stepping
                    // again this frame would only poll it.
                    if (pick.work.Current != null) break;              // an asynchronous instantiation in flight
                }
            }
            catch (Exception e) { Log("slim location build failed for " + pick.name + ": " + e.Message); SlDrop(pick, null); pick.state = SlState.NotWorth; }
            double used = slSw.Elapsed.TotalMilliseconds;
            // Time spent while loading is not charged against the shared quiet-frame budget.
            if (!urgent) WbCharge(used);
            FrameCost.Add("slim-locations", used, "light location copy");
        }

        private static GameObject Holder()
        {
            // Unity's == is also true for a destroyed holder, so it is rebuilt after a scene
            // change.
            if (slHolder == null)
            {
                slHolder = new GameObject("vpf location templates");
                // An inactive root keeps templates parented under it from ever running Awake or
                // OnEnable.
                slHolder.SetActive(false);
                slHolder.hideFlags = HideFlags.HideInHierarchy;
            }
            return slHolder;
        }
    }
}
