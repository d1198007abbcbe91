using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;
using System.Text;
using UnityEngine;

namespace SpawnBudget
{
    using ValheimPerformanceFixes;

    // ---- pressure / adaptive / combat / arrival ----

    public class Plugin : ModuleBehaviour
    {
        public const string Ver = "1.7.5";
        /// <summary>
        /// Config entries are bound in Awake and stay null on a headless process, where Awake
        /// returns before binding; the null checks on LocPreInst, LocSoftCap, HyOn, SettleGrace,
        /// DgSoftEntry and ReportSec elsewhere depend on that.
        /// </summary>
        static ConfigEntry<bool> Enabled, SkipDistant, LogSlow, HmEnabled;
        static ConfigEntry<bool> Mirror;
        static ConfigEntry<bool> DgSpread;
        static ConfigEntry<bool> LocSerialize, ZoneThrottle;
        static ConfigEntry<float> DgBudgetMs, LocBudgetMs;
        static ConfigEntry<int> LocMaxDefer, ZoneMaxDefer;
        static ConfigEntry<float> BudgetMs,
            SlowMs,
            HmBudgetMs,
            FrameBudgetMs,
            HmProtect,
            ReportSec;
        static ConfigEntry<int> HmMaxDefer,
            MaxPerFrame;
        static ConfigEntry<bool> HmAllPaths;
        static ConfigEntry<float> TailSec,
            ListObjMs;
        static ConfigEntry<bool> LocHoldFrame,
            LocPrewarm,
            LocSplit,
            LocSoftCap,
            LocPreInst,
            DgSoftEntry;
        static ConfigEntry<float> ZoneHeavyMs,
            SettleGrace,
            LocHeavyMs,
            LocSoftCapMs,
            LocProxySoftMs;
        static ConfigEntry<int> LocHeavyPieces;

        /// <summary>
        /// Restarted by NewFrame at the first hook call of a frame, so its elapsed time is the
        /// reference clock that CreateObjectsPre, HmPre and HmPost use to measure work done inside
        /// the current frame.
        /// </summary>
        static readonly Stopwatch frameSw = new Stopwatch();
        static int frame = -1;
        /// <summary>
        /// Per-frame accumulators cleared by NewFrame: spawnMs adds up the time CreateObjectsPre
        /// spent in this frame, hmMs the duration of sliced heightmap rebuilds; the heightmap,
        /// location and zone throttles all read them.
        /// </summary>
        static double spawnMs,
            hmMs;
        /// <summary>
        /// Heightmap rebuilds already run this frame; HmPre lets the first one of a frame through
        /// on an easier test than the rest.
        /// </summary>
        static int hmRuns;
        /// <summary>
        /// Bound in Awake to the private ZNetScene.CreateObject(ZDO), so Create can call it without
        /// reflection per object.
        /// </summary>
        static Func<ZNetScene, ZDO, GameObject> createObj;
        /// <summary>
        /// objOk turns false when the CreateObjects prefix could not be installed or threw;
        /// CreateObjectsPre then returns true at once for the rest of the session. engagedLogged
        /// makes the in-game ENGAGED line appear a single time.
        /// </summary>
        static bool objOk = true,
            engagedLogged;

        static ConfigEntry<float> PrioRadius,
            CmbBudget,
            CmbDetect,
            CmbExit,
            CmbEase;
        static ConfigEntry<int> PrioMax;
        static ConfigEntry<bool> CmbOn;
        static ConfigEntry<bool> AdOn;
        static ConfigEntry<float> AdLen,
            AdAgg,
            AdLow,
            AdHigh,
            AdStr,
            AdRise,
            AdFall,
            AdFrameMs;
        /// <summary>
        /// Exponential average of the capped frame time, updated in UpdatePressure; its distance
        /// above TargetFrameMs is the frame-time part of the pressure.
        /// </summary>
        static float dtEma =
            0.016f; // smoothed unscaledDeltaTime; 0.016 dt keeps pressure at ~0 at startup
        /// <summary>
        /// lastPendNear is the number of not-yet-created near ZDOs found by the last near pass;
        /// lastPendDist and lastPendDistStale are the fresh and stale distant counts from
        /// CountPendDist. They drive pressure, the backlog hold on distant creation and the
        /// ADAPTIVE log line.
        /// </summary>
        static int lastPendNear,
            lastPendDist;
        static int lastPendDistStale;
        static float nextAdLog;
        static readonly Dictionary<ZDO, float> distSeen = new Dictionary<ZDO, float>(); // first-seen-pending time per distant ZDO
        /// <summary>
        /// Scratch map filled during a CountPendDist pass and copied into distSeen afterwards, so
        /// ZDOs that were created or left the list drop out of the first-seen table.
        /// </summary>
        static readonly Dictionary<ZDO, float> distSeenNext = new Dictionary<ZDO, float>();
        /// <summary>
        /// Next unscaled time at which CountPendDist recounts; it counts at most twice a second.
        /// </summary>
        static float nextPendCount;
        static ConfigEntry<bool> ArOn;
        static ConfigEntry<float> ArBudget,
            ArRamp,
            PendStale,
            LocOverMs,
            CmbEnterHold,
            CmbExit2;
        static ConfigEntry<int> ArDistMax,
            DistMax,
            LocMaxPF;
        /// <summary>
        /// Unscaled time when the last arrival screen ended; the initial -999 puts the ramp window
        /// far in the past, so no ramp applies before the first arrival has ended.
        /// </summary>
        static float arrivalEndAt = -999f;
        /// <summary>
        /// True while CreateObjectsPre is running with the arrival budget; its changes mark
        /// entering and leaving an arrival.
        /// </summary>
        static bool arrivalWas;
        static int sArrFrames,
            sArrObjs,
            sArrHit,
            sArrEntered;
        static double sArrMax;
        /// <summary>
        /// cmbF is the 0..1 blend from the normal toward the combat budget, cmbNext the time of the
        /// next combat check (every 0.25 s), cmbLastT the time of the previous EffBudget call, from
        /// which its dt is taken.
        /// </summary>
        static float cmbF,
            cmbNext,
            cmbLastT;
        /// <summary>
        /// Time combat mode was last entered; read to report how long it lasted when it ends.
        /// </summary>
        static float cmbEnterAt;
        static bool cmbIn;
        /// <summary>
        /// Start of an unbroken alert-only signal (alerted hostile in range without recent damage);
        /// -1 while there is none. Entry from this signal waits until it has lasted
        /// CombatEnterHoldSec.
        /// </summary>
        static float cmbAiSince = -1f;
        /// <summary>
        /// Times of the last combat signal and the last damage involving the local player; starting
        /// at -999 makes both the one-second damage window and the exit delay already expired.
        /// </summary>
        static float cmbLastSig = -999f,
            cmbLastHit = -999f;
        /// <summary>
        /// Reason text for the last combat entry, printed in the ENTER log line.
        /// </summary>
        static string cmbWhy = "";
        /// <summary>
        /// Interval counters for the STATS report; Report zeroes this group after writing.
        /// </summary>
        static int sCombatFrames,
            sPrio,
            sBudgetHitFrames,
            sNearDeferred,
            sDistantSkips,
            sHmDeferrals,
            sHmForced,
            sHmRuns;
        static int sObjs,
            sActiveFrames,
            sOverOne;
        static double sHmMax,
            sHmTotal;
        static double sMaxSpawn,
            sSpawnTotal;
        /// <summary>
        /// Realtime-since-startup at which Update writes the next report; Awake sets the first one
        /// to 60 s.
        /// </summary>
        static float nextReport;
        /// <summary>
        /// Writer for the plugin's own log file; null if it could not be opened, in which case Log
        /// writes nothing to the file.
        /// </summary>
        static StreamWriter log;
        static ManualLogSource BLog;
        /// <summary>
        /// The plugin component, needed by the static dungeon hooks to start coroutines.
        /// </summary>
        static Plugin inst;

        // 1.5.0: serialization, prewarm, hold-frame, room stagger
        static int locDeferRun;
        /// <summary>
        /// locDeferRun counts consecutive delayed location-spawn decisions and is compared with
        /// MaxDeferFrames (clamped to 1..120) to let one through; it also feeds pressure. locCount
        /// counts location spawns in frame locFrame and is checked against LocationMaxPerFrame.
        /// </summary>
        static int locCount;
        static int sLocSpawns,
            sLocDelayed,
            sLocForced,
            sLocCapDelayed,
            sLocSlowFrameDelayed,
            sLocSamePos,
            sLocDupTracked;
        static double sLocMax;
        static int sLocHeld,
            sLocPrewarm;
        /// <summary>
        /// Set while Prewarm calls ShouldDelayProxyLocationSpawning itself, so DelayPost leaves
        /// that call's result alone and does not count it as a spawn attempt.
        /// </summary>
        static bool inPrewarm;
        /// <summary>
        /// Set by LocTranspiler only when it found and replaced the instantiate/activate pair;
        /// while it is false LocPre never asks for a split.
        /// </summary>
        static bool locSplitOk;
        /// <summary>
        /// locDeferNext and locAssetOff are set by LocPre for one SpawnProxyLocation call: the flag
        /// asks LocBeforeInstantiate to switch off the source asset and LocActivate to queue the
        /// clone instead of activating it; LocRestore clears both.
        /// </summary>
        static bool locDeferNext;
        static GameObject locAssetOff;
        static int sLocSplit;
        /// <summary>
        /// Frame in which the pending lists were last filled; RunPendingLocActivation acts only on
        /// a later frame, which is what moves activation and snapping off the instantiate frame.
        /// </summary>
        static int locPendingFrame;
        /// <summary>
        /// Location hash of the SpawnProxyLocation call in progress; the transpiled replacements
        /// receive no hash, so LocInstantiate and LocActivate read it from here.
        /// </summary>
        static int locCurHash;
        static int sLocPreInst,
            sLocPreInstUsed,
            sLocPreInstSync;
        static MethodInfo getLoc;
        /// <summary>
        /// Deferred clones waiting for SetActive(true); filled by LocActivate and drained by
        /// RunPendingLocActivation.
        /// </summary>
        static readonly List<GameObject> locPendingAct = new List<GameObject>();
        /// <summary>
        /// Clones already activated and waiting for the SnapToGround pass on a following frame.
        /// </summary>
        static readonly List<GameObject> locPendingSnap = new List<GameObject>();
        /// <summary>
        /// Location names keyed by clone instance ID, kept for the log lines of the deferred steps.
        /// </summary>
        static readonly Dictionary<int, string> locPendingNames = new Dictionary<int, string>();
        /// <summary>
        /// Cached child-transform counts per location hash; counting walks the whole prefab
        /// hierarchy, so it is done once per location.
        /// </summary>
        static readonly Dictionary<int, int> locPieces = new Dictionary<int, int>();
        static readonly Dictionary<int, string> locNames = new Dictionary<int, string>();
        static ConfigEntry<string> LocHeavyList;
        /// <summary>
        /// Parsed HeavyLocations names; IsHeavy rebuilds the set whenever the config string differs
        /// from heavyListSeen.
        /// </summary>
        static HashSet<string> heavyNames;
        static string heavyListSeen;
        /// <summary>
        /// True between LocBeforeInstantiate switching the asset off and LocAssetBack switching it
        /// on again, so the restore happens at most once per switch-off.
        /// </summary>
        static bool locAssetDisabled;

        /// <summary>
        /// Rewrites the IL of ZoneSystem.SpawnLocation. It finds the first call to a three-argument
        /// Instantiate declared in a SoftReferenceableAssets type whose second parameter is a
        /// Vector3, then looks at the next seven instructions for a call to
        /// GameObject.SetActive(bool). When both are found, the instantiate call becomes
        /// LocInstantiate and the SetActive call becomes LocActivate, locSplitOk is set and the
        /// list is returned at once, so only the first such pair is rewritten. If no pair matches,
        /// the IL comes back unchanged.
        /// </summary>
        static IEnumerable<CodeInstruction> LocTranspiler(IEnumerable<CodeInstruction> ins)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(ins);
            MethodInfo setActive = AccessTools.Method(typeof(GameObject), "SetActive", new Type[] { typeof(bool) });
            MethodInfo locInstantiate = AccessTools.Method(typeof(Plugin), "LocInstantiate",
                new Type[] { typeof(SoftReferenceableAssets.SoftReference<GameObject>), typeof(Vector3), typeof(Quaternion) });
            for (int i = 0; i < list.Count; i++)
            {
                MethodInfo m = list[i].operand as MethodInfo;
                if (list[i].opcode != OpCodes.Call && list[i].opcode != OpCodes.Callvirt)
                    continue;
                if (m == null || m.Name != "Instantiate" || m.DeclaringType == null || m.DeclaringType.FullName == null ||
                    !m.DeclaringType.FullName.StartsWith("SoftReferenceableAssets"))
                    continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length != 3 || ps[1].ParameterType != typeof(Vector3))
                    continue;
                // The window covers list[i+1] through list[i+7]; a SetActive further away, or
                // none, leaves this instantiate unmatched and the outer scan continues with later
                // calls.
                for (int j = i + 1; j < Math.Min(list.Count, i + 8); j++)
                {
                    if ((list[j].opcode == OpCodes.Callvirt || list[j].opcode == OpCodes.Call) && object.Equals(list[j].operand, setActive))
                    {
                        // The static replacements take the same stack operands as the originals:
                        // LocActivate(GameObject, bool) consumes the object and flag the instance
                        // call would, and LocInstantiate mirrors the instantiate's parameters, so
                        // no other IL needs to change. MoveLabelsFrom keeps any branch that
                        // targeted the old instruction pointing at the new one.
                        list[j] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Plugin), "LocActivate")).MoveLabelsFrom(list[j]);
                        list[i] = new CodeInstruction(OpCodes.Call, locInstantiate).MoveLabelsFrom(list[i]);
                        locSplitOk = true;
                        return list;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Called just before a real instantiate. Only when LocPre chose to split this location is
        /// the still-active source asset switched off, so the clone is created inactive and its
        /// components do not wake up in this frame; locAssetDisabled records that LocAssetBack must
        /// switch it on again.
        /// </summary>
        static void LocBeforeInstantiate()
        {
            try
            {
                if (locDeferNext && locAssetOff != null && locAssetOff.activeSelf)
                {
                    locAssetOff.SetActive(false);
                    locAssetDisabled = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Stands in for the SoftReferenceableAssets instantiate in SpawnLocation. A ready
        /// pre-instantiated clone for locCurHash is used when TryTakePreInst hands one over,
        /// already moved to the spawn pose and inactive; otherwise the asset is switched off if a
        /// split is pending and the normal instantiate runs, counted as a synchronous spawn. A
        /// failure while taking a clone falls through to the normal path.
        /// </summary>
        static GameObject LocInstantiate(SoftReferenceableAssets.SoftReference<GameObject> original, Vector3 position, Quaternion rotation)
        {
            try
            {
                GameObject go;
                if (TryTakePreInst(locCurHash, position, rotation, out go) && go != null)
                {
                    sLocPreInstUsed++;
                    return go;
                }
            }
            catch { }
            LocBeforeInstantiate();
            sLocPreInstSync++;
            return SoftReferenceableAssets.Utils.Instantiate(original, position, rotation);
        }

        /// <summary>
        /// Looks up a location's prefab asset through the private ZoneSystem.GetLocation(int) and
        /// its m_prefab.Asset, resolving the method once into getLoc; any failure, or a location
        /// that is not found, gives null.
        /// </summary>
        static UnityEngine.GameObject LocAsset(int hash)
        {
            try
            {
                if (getLoc == null)
                    getLoc = AccessTools.Method(typeof(ZoneSystem), "GetLocation", new Type[] { typeof(int) });
                object loc = getLoc == null ? null : getLoc.Invoke(ZoneSystem.instance, new object[] { hash });
                return loc == null ? null : Traverse.Create(loc).Field("m_prefab").Property("Asset").GetValue<UnityEngine.GameObject>();
            }
            catch { return null; }
        }

        /// <summary>
        /// Heavy means learned slow (IsHeavy), flagged by CoPost after a slow proxy creation
        /// (proxyHeavyHashes), or built from more than HeavyLocationTransforms transforms. The
        /// count from GetComponentsInChildren&lt;Transform&gt;(true) includes the root and inactive
        /// children, so with the default 80 a prefab of 81 transforms is heavy, and a limit of 0
        /// makes every location with an asset heavy. Without an asset only the first two rules can
        /// apply.
        /// </summary>
        static bool LocIsHeavyAsset(int hash, UnityEngine.GameObject asset)
        {
            if (IsHeavy(hash) || proxyHeavyHashes.Contains(hash))
                return true;
            if (asset == null)
                return false;
            int np;
            if (!locPieces.TryGetValue(hash, out np))
            {
                np = asset.GetComponentsInChildren<Transform>(true).Length;
                locPieces[hash] = np;
            }
            return np > LocHeavyPieces.Value;
        }

        /// <summary>
        /// Readies a finished asynchronous clone: child objects carrying a ZNetView (other than the
        /// root itself), a RandomSpawn or a RandomObject are switched off, then the root. Each
        /// component scan has its own try so one failing scan does not stop the others, and null
        /// input is ignored.
        /// </summary>
        static void PrepLocationClone(UnityEngine.GameObject go)
        {
            if (go == null)
                return;
            try
            {
                ZNetView[] nvs = go.GetComponentsInChildren<ZNetView>(true);
                for (int i = 0; i < nvs.Length; i++) { ZNetView n = nvs[i]; if (n != null && n.gameObject != go && n.gameObject.activeSelf) n.gameObject.SetActive(false); }
            }
            catch { }
            try
            {
                RandomSpawn[] rs = go.GetComponentsInChildren<RandomSpawn>(true);
                for (int i = 0; i < rs.Length; i++) { RandomSpawn r = rs[i]; if (r != null && r.gameObject.activeSelf) r.gameObject.SetActive(false); }
            }
            catch { }
            try
            {
                RandomObject[] ro = go.GetComponentsInChildren<RandomObject>(true);
                for (int i = 0; i < ro.Length; i++) { RandomObject r = ro[i]; if (r != null && r.gameObject.activeSelf) r.gameObject.SetActive(false); }
            }
            catch { }
            if (go.activeSelf)
                go.SetActive(false);
        }

        /// <summary>
        /// Moves finished InstantiateAsync operations into preReady; it runs from Update each frame
        /// and from PreInstPending. A null operation is dropped, one still running is left for a
        /// later poll, and a finished one is taken only if no other kind of heavy job owns this
        /// frame, otherwise it waits. Keys are collected in tmpPreKeys and removed after the loop,
        /// because the dictionary cannot change while it is enumerated.
        /// </summary>
        static void PollPreInst()
        {
            if (preOps.Count == 0)
                return;
            tmpPreKeys.Clear();
            foreach (KeyValuePair<int, AsyncInstantiateOperation<GameObject>> kv in preOps)
            {
                AsyncInstantiateOperation<GameObject> op = kv.Value;
                if (op == null)
                {
                    tmpPreKeys.Add(kv.Key);
                    continue;
                }
                if (!op.isDone)
                    continue;
                if (!TryClaimHeavy("preinst"))
                    continue;
                Stopwatch sw = Stopwatch.StartNew();
                try
                {
                    GameObject[] results = op.Result;
                    // Only the first result object is used; an empty result is logged and the
                    // operation dropped without a clone.
                    GameObject go = results != null && results.Length > 0 ? results[0] : null;
                    if (go != null)
                    {
                        PrepLocationClone(go);
                        preReady[kv.Key] = go;
                        if (LogSlow.Value)
                            Log("location pre-instantiate ready: " + LocName(kv.Key) + " prep " + sw.Elapsed.TotalMilliseconds.ToString("0.0") + " ms");
                    }
                    else if (LogSlow.Value)
                        Log("location pre-instantiate empty: " + LocName(kv.Key));
                }
                catch (Exception e)
                {
                    Log("location pre-instantiate finish failed: " + LocName(kv.Key) + " " + e.Message);
                }
                // Records the finishing cost, a failed attempt included, as a heavy-work candidate
                // for this frame, which ZonePre may print when it postpones a zone.
                NoteHeavyCandidate("PreInst." + LocName(kv.Key), "SpawnBudget", sw.Elapsed.TotalMilliseconds);
                tmpPreKeys.Add(kv.Key);
            }
            for (int i = 0; i < tmpPreKeys.Count; i++)
                preOps.Remove(tmpPreKeys[i]);
        }

        /// <summary>
        /// Starts at most one asynchronous pre-instantiation at a time. It returns true when a
        /// clone for the hash is already ready or in flight, and false when the feature is off, the
        /// hash is 0, another operation is in flight, no asset is found, the location is not heavy,
        /// or the start fails. The clone is created at prePark with identity rotation;
        /// TryTakePreInst moves it into place later.
        /// </summary>
        static bool TryStartPreInst(int hash)
        {
            if (LocPreInst == null || !LocPreInst.Value || hash == 0)
                return false;
            if (preReady.ContainsKey(hash) || preOps.ContainsKey(hash))
                return true;
            if (preOps.Count >= 1)
                return false;
            GameObject asset = LocAsset(hash);
            if (asset == null)
                return false;
            if (!LocIsHeavyAsset(hash, asset))
                return false;
            // preReady holds at most eight clones; beyond that the first key in the dictionary's
            // enumeration is evicted and its clone destroyed.
            if (preReady.Count >= 8)
            {
                int evict = preReady.Keys.First();
                GameObject old = preReady[evict];
                preReady.Remove(evict);
                if (old != null)
                {
                    try { UnityEngine.Object.Destroy(old); }
                    catch { }
                }
            }
            // The source asset is switched off for the duration of the call and switched back on
            // in finally only if it was on before, so the shared prefab is not left inactive when
            // the call throws or returns early.
            bool wasActive = asset.activeSelf;
            try
            {
                if (wasActive)
                    asset.SetActive(false);
                AsyncInstantiateOperation<GameObject> op = UnityEngine.Object.InstantiateAsync<GameObject>(
                    asset,
                    prePark,
                    Quaternion.identity);
                if (op == null)
                    return false;
                preOps[hash] = op;
                sLocPreInst++;
                if (LogSlow.Value)
                    Log("location pre-instantiate started: " + LocName(hash));
                return true;
            }
            catch (Exception e)
            {
                Log("location pre-instantiate start failed: " + LocName(hash) + " " + e.Message);
                return false;
            }
            finally
            {
                if (wasActive && asset != null && !asset.activeSelf)
                {
                    try { asset.SetActive(true); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Hands over a ready clone for the hash. The entry is removed whether or not it is usable,
        /// so a destroyed clone (which compares equal to null) is cleared and the caller falls back
        /// to a fresh instantiate. A usable clone is moved to the spawn position and rotation and
        /// kept inactive; if that throws, it is destroyed and false is returned.
        /// </summary>
        static bool TryTakePreInst(int hash, Vector3 position, Quaternion rotation, out GameObject go)
        {
            go = null;
            if (hash == 0 || !preReady.TryGetValue(hash, out go) || go == null)
            {
                go = null;
                preReady.Remove(hash);
                return false;
            }
            preReady.Remove(hash);
            try
            {
                go.transform.SetPositionAndRotation(position, rotation);
                if (go.activeSelf)
                    go.SetActive(false);
            }
            catch
            {
                try { UnityEngine.Object.Destroy(go); }
                catch { }
                go = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tells DelayPost whether to keep waiting for a heavy location's clone. It polls first so
        /// an operation that just finished counts as ready, returns false once a clone is ready,
        /// otherwise tries to start one and reports pending while an operation for this hash exists
        /// or the location is heavy. A heavy location whose start was refused, for example because
        /// another location's operation is in flight, therefore waits as well; DelayPost bounds
        /// that wait by MaxDeferFrames.
        /// </summary>
        static bool PreInstPending(int hash)
        {
            if (LocPreInst == null || !LocPreInst.Value || hash == 0)
                return false;
            PollPreInst();
            if (preReady.ContainsKey(hash))
                return false;
            TryStartPreInst(hash);
            return !preReady.ContainsKey(hash) && (preOps.ContainsKey(hash) || LocIsHeavyAsset(hash, LocAsset(hash)));
        }

        /// <summary>
        /// Undoes LocBeforeInstantiate once: the flag is cleared before the asset is switched on,
        /// so repeated calls from LocActivate and LocRestore do nothing further.
        /// </summary>
        static void LocAssetBack()
        {
            if (!locAssetDisabled)
                return;
            locAssetDisabled = false;
            try
            {
                if (locAssetOff != null)
                    locAssetOff.SetActive(true);
            }
            catch { }
        }

        /// <summary>
        /// Stands in for go.SetActive(v) in SpawnLocation. The source asset is restored first,
        /// because the instantiate has already happened. When a split is pending and the call would
        /// switch on a clone that is off, the clone is queued with its name and the current frame
        /// instead, and RunPendingLocActivation activates it on a later frame. Every other call
        /// passes straight through, including activation of a pre-instantiated clone when no split
        /// was chosen.
        /// </summary>
        static void LocActivate(UnityEngine.GameObject go, bool v)
        {
            LocAssetBack();
            if (go == null)
                return;
            if (v && locDeferNext && !go.activeSelf)
            {
                locPendingAct.Add(go);
                try { locPendingNames[go.GetInstanceID()] = LocName(locCurHash); }
                catch { }
                locPendingFrame = Time.frameCount;
                sLocSplit++;
                return;
            }
            go.SetActive(v);
        }

        // ---- v1.5.1: heavy work must not stack in one frame ----
        // zone / location activation+snap / dungeon room work use one slot per frame so they do
        // not compound (~30 ms zone + ~26 ms location + ~29 ms dungeon in one frame).
        static int heavyJobFrame = -1;
        /// <summary>
        /// heavyJobFrame and heavyJobWhy name the frame and the job kind holding the heavy-work
        /// slot; '-' means no kind has claimed it yet.
        /// </summary>
        static string heavyJobWhy = "-";

        /// <summary>
        /// One heavy-work slot per frame keyed by a reason string: the first caller in a frame
        /// takes it, later callers with the same reason succeed as well, and any other reason gets
        /// false until Time.frameCount changes. Example: if 'zone' claims in frame 500, a
        /// 'softcap-act' call in frame 500 fails and RunPendingLocActivation retries in frame 501.
        /// </summary>
        static bool TryClaimHeavy(string why)
        {
            int f = Time.frameCount;
            if (heavyJobFrame == f && heavyJobWhy != why)
                return false;
            heavyJobFrame = f;
            heavyJobWhy = why;
            return true;
        }

        /// <summary>
        /// Same test as TryClaimHeavy without taking the slot, for callers that only want to step
        /// aside.
        /// </summary>
        static bool HeavyBusyOther(string why)
        {
            return heavyJobFrame == Time.frameCount && heavyJobWhy != why;
        }

        /// <summary>
        /// Keeps the most expensive named job seen in the current frame. When a new frame reports
        /// its first candidate, the previous winner moves into the prev fields, which ZonePre
        /// prints when it postpones for a heavy frame; those fields describe the last frame that
        /// had a candidate, not always the one just before.
        /// </summary>
        static void NoteHeavyCandidate(string name, string owner, double ms)
        {
            int f = Time.frameCount;
            if (curHfFrame != f)
            {
                if (curHfFrame >= 0)
                {
                    prevHfFrame = curHfFrame;
                    prevHfName = curHfName;
                    prevHfOwner = curHfOwner;
                    prevHfMs = curHfMs;
                }
                curHfFrame = f;
                curHfName = name;
                curHfOwner = owner;
                curHfMs = ms;
                return;
            }
            if (ms > curHfMs)
            {
                curHfName = name;
                curHfOwner = owner;
                curHfMs = ms;
            }
        }

        /// <summary>
        /// Resolves a location hash to its prefab name, then m_name, then the decimal hash, and
        /// caches the answer for the session, a numeric fallback included.
        /// </summary>
        static string LocName(int hash)
        {
            string n;
            if (locNames.TryGetValue(hash, out n))
                return n;
            n = hash.ToString();
            try
            {
                if (getLoc == null)
                    getLoc = AccessTools.Method(typeof(ZoneSystem), "GetLocation", new Type[] { typeof(int) });
                object loc = getLoc == null ? null : getLoc.Invoke(ZoneSystem.instance, new object[] { hash });
                if (loc != null) { Traverse t = Traverse.Create(loc); n = t.Field("m_prefabName").GetValue<string>() ?? t.Field("m_name").GetValue<string>() ?? n; }
            }
            catch { }
            locNames[hash] = n;
            return n;
        }

        /// <summary>
        /// A location is heavy when its last unsplit spawn took longer than HeavyLocationMs, or its
        /// name is in the comma-separated HeavyLocations list, which is split, trimmed, stripped of
        /// empty entries and parsed again only when the string changes. Example: with 8 ms, a
        /// location whose last unsplit spawn measured 12 ms is heavy from then on; LocPost records
        /// only unsplit spawns, so later split spawns do not overwrite that value.
        /// </summary>
        static bool IsHeavy(int hash)
        {
            double m;
            if (locLastMs.TryGetValue(hash, out m) && m > LocHeavyMs.Value)
                return true;
            string list = LocHeavyList.Value ?? "";
            if (heavyNames == null || heavyListSeen != list)
            {
                heavyListSeen = list;
                heavyNames = new HashSet<string>();
                string[] sp = list.Split(',');
                for (int i = 0; i < sp.Length; i++) { string t = sp[i].Trim(); if (t.Length > 0) heavyNames.Add(t); }
            }
            return heavyNames.Count > 0 && heavyNames.Contains(LocName(hash));
        }

        /// <summary>
        /// Harmony prefix on ZoneSystem.SpawnProxyLocation. It clears the split state of any
        /// earlier call and then decides whether this location is split: the transpiler must have
        /// applied, splitting must be on, no earlier deferred location may be waiting in either
        /// queue, and the player must be settled. The heavy test matches LocIsHeavyAsset. Finally
        /// it restarts locSw, which LocPost reads for this spawn's duration.
        /// </summary>
        static void LocPre(int hash)
        {
            locCurHash = hash;
            locDeferNext = false; locAssetOff = null;
            try
            {
                if (locSplitOk && LocSplit.Value && locPendingAct.Count == 0 && locPendingSnap.Count == 0 && Settled())
                {
                    bool heavy = IsHeavy(hash) || proxyHeavyHashes.Contains(hash);
                    if (getLoc == null) getLoc = AccessTools.Method(typeof(ZoneSystem), "GetLocation", new Type[] { typeof(int) });
                    object loc = getLoc == null ? null : getLoc.Invoke(ZoneSystem.instance, new object[] { hash });
                    UnityEngine.GameObject asset = null;
                    try { asset = loc == null ? null : Traverse.Create(loc).Field("m_prefab").Property("Asset").GetValue<UnityEngine.GameObject>(); } catch { }
                    if (asset != null && !heavy)
                    {
                        int np;
                        if (!locPieces.TryGetValue(hash, out np))
                        {
                            np = asset.GetComponentsInChildren<Transform>(true).Length;
                            locPieces[hash] = np;
                        }
                        heavy = np > LocHeavyPieces.Value;
                    }
                    if (!heavy && proxyHeavyHashes.Contains(hash)) heavy = true;
                    // An asset that is already inactive is not marked, so LocAssetBack never
                    // switches on something that was off before the spawn.
                    if (heavy && asset != null && asset.activeSelf)
                    {
                        locAssetOff = asset; locDeferNext = true;
                    }
                }
            }
            catch { }
            locSw.Restart();
        }

        /// <summary>
        /// Run by both LocPost and the LocFin finalizer, so the source asset is back on and the
        /// split flags are clear even when SpawnLocation throws between switching the asset off and
        /// LocActivate.
        /// </summary>
        static void LocRestore()
        {
            LocAssetBack();
            UnityEngine.GameObject a = locAssetOff; locAssetOff = null; locDeferNext = false;
            if (a != null && !a.activeSelf) { try { a.SetActive(true); } catch { } }
        }

        // v1.5.2: activate + SnapToGround next frame. v1.7.4 SoftCap splits SnapToGround onto the frame after.
        static void RunPendingLocActivation()
        {
            // Works the deferred location queues from Update, on a frame later than the one that
            // filled them. Step one snaps clones activated earlier: it claims the 'softcap-snap'
            // slot, runs SnapToGround.SnappAll, clears the snap list and marks this frame as at
            // the location cap; with SoftCap on it then stops, so snapping and activation do not
            // share a frame. Step two activates queued clones under the 'softcap-act' slot; with
            // SoftCap it stops once SoftCapBudgetMs has passed and leaves snapping for the next
            // frame, without SoftCap the cap is effectively unlimited and snapping follows at
            // once.
            if (locPendingSnap.Count > 0 && Time.frameCount != locPendingFrame)
            {
                if (!TryClaimHeavy("softcap-snap"))
                    return;
                Stopwatch sw = Stopwatch.StartNew();
                string names = "";
                try { for (int i = 0; i < locPendingSnap.Count; i++) { GameObject go = locPendingSnap[i]; if (go == null) continue; int id = go.GetInstanceID(); string n; n = locPendingNames.TryGetValue(id, out n) ? n : go.name; if (names.Length > 0) names += ","; names += n; } }
                catch { }
                // SnappAll is called statically with no arguments; the names gathered above serve
                // only the log line.
                try { SnapToGround.SnappAll(); } catch { }
                for (int i = 0; i < locPendingSnap.Count; i++) { GameObject go = locPendingSnap[i]; if (go != null) locPendingNames.Remove(go.GetInstanceID()); }
                locPendingSnap.Clear();
                // Setting locFrame to now and locCount to LocationMaxPerFrame makes DelayPost see
                // the per-frame location cap as reached, so no new location spawn lands on the
                // snap frame.
                locFrame = Time.frameCount; locCount = Math.Max(1, LocMaxPF.Value);
                sw.Stop();
                if (LogSlow.Value) Log("location SoftCap SnapToGround " + (names.Length > 0 ? names : "?") + " " + sw.Elapsed.TotalMilliseconds.ToString("0.0") + " ms");
                NoteHeavyCandidate("SoftCap.SnapToGround", "SpawnBudget", sw.Elapsed.TotalMilliseconds);
                if (LocSoftCap != null && LocSoftCap.Value)
                    return;
            }
            if (locPendingAct.Count == 0 || Time.frameCount == locPendingFrame)
                return;
            if (!TryClaimHeavy("softcap-act"))
                return;
            Stopwatch sw2 = Stopwatch.StartNew();
            int done = 0;
            string names2 = "";
            double cap = (LocSoftCap != null && LocSoftCap.Value) ? LocSoftCapMs.Value : 9999.0;
            // Activated and destroyed clones leave the queue in the finally block, even if an
            // activation threw; clones still inactive stay for a later frame.
            try
            {
                for (int i = 0; i < locPendingAct.Count; i++)
                {
                    GameObject go = locPendingAct[i];
                    if (go == null || go.activeSelf) continue;
                    // At least one clone is activated per call even if the budget is already
                    // spent; the check after activation then ends the batch. Example: with a 10 ms
                    // cap and a clone taking 12 ms, that one clone is activated and the rest wait
                    // for a later frame.
                    if (done > 0 && sw2.Elapsed.TotalMilliseconds >= cap) break;
                    try
                    {
                        string nm = go.name;
                        int id = go.GetInstanceID();
                        string n;
                        if (locPendingNames.TryGetValue(id, out n))
                            nm = n;
                        go.SetActive(true);
                        done++;
                        locPendingSnap.Add(go);
                        locPendingNames[id] = nm;
                        if (names2.Length > 0) names2 += ",";
                        names2 += nm;
                    }
                    catch (Exception e) { Log("deferred location activation threw: " + e.Message); }
                    if (sw2.Elapsed.TotalMilliseconds >= cap)
                        break;
                }
            }
            finally { locPendingAct.RemoveAll(delegate (GameObject g) { return g == null || g.activeSelf; }); }
            if (LocSoftCap != null && LocSoftCap.Value && locPendingSnap.Count > 0)
            {
                // locPendingFrame moves to this frame so the snap step above waits until the next
                // one.
                locPendingFrame = Time.frameCount;
                locFrame = Time.frameCount; locCount = Math.Max(1, LocMaxPF.Value);
                sw2.Stop();
                if (LogSlow.Value) Log("location SoftCap activation " + (names2.Length > 0 ? names2 : (done.ToString() + " obj")) + " " + sw2.Elapsed.TotalMilliseconds.ToString("0.0") + " ms (snap deferred)");
                NoteHeavyCandidate("SoftCap.Activation", "SpawnBudget", sw2.Elapsed.TotalMilliseconds);
                return;
            }
            // Without SoftCap, snapping runs right after activation in the same frame.
            try { SnapToGround.SnappAll(); } catch { }
            locPendingSnap.Clear();
            locFrame = Time.frameCount; locCount = Math.Max(1, LocMaxPF.Value);
            sw2.Stop();
            if (LogSlow.Value) Log("location deferred activation " + (names2.Length > 0 ? names2 : (done.ToString() + " obj")) + " " + sw2.Elapsed.TotalMilliseconds.ToString("0.0") + " ms");
            NoteHeavyCandidate("LocActivation", "SpawnBudget", sw2.Elapsed.TotalMilliseconds);
        }

        // v1.3.0: track dead instance entries (GameObject destroyed while ZNetView lingers in m_instances).
        static FieldInfo fInst;
        /// <summary>
        /// fInst caches the reflected ZNetScene.m_instances field; sRmPurged is the session total
        /// of dead entries RemoveObjectsPre removed.
        /// </summary>
        static int sRmPurged;

        // v1.7.2: location unload/reload hysteresis
        static ConfigEntry<bool> HyOn;
        static ConfigEntry<float> HyKeepSec,
            HyCooldown,
            HyClose;
        static ConfigEntry<int> HyExtra;
        static int sLocKept,
            sLocKeptFrames,
            sLocSuppressed,
            sLocUnloaded,
            sLocDup;
        /// <summary>
        /// Field accessors for LocationProxy.m_instance and m_locationNeedsSpawn; lpInst is null
        /// when they could not be made, which turns ProxySpawnPre's check off.
        /// </summary>
        static AccessTools.FieldRef<LocationProxy, GameObject> lpInst;
        static AccessTools.FieldRef<LocationProxy, bool> lpNeeds;
        /// <summary>
        /// LocationProxy views recorded by TrackProxy; the set prevents a view being listed twice,
        /// and the list keeps an order that LocKeepAlive walks backwards while removing.
        /// </summary>
        static readonly List<ZNetView> proxies = new List<ZNetView>();
        static readonly HashSet<ZNetView> proxySet = new HashSet<ZNetView>();
        /// <summary>
        /// Unscaled time a tracked proxy's ZDO was first found outside the near and distant lists;
        /// removed when it is listed again or released, and cleared wholesale above 1024 entries.
        /// </summary>
        static readonly Dictionary<ZDO, float> proxyOutSince = new Dictionary<ZDO, float>();
        /// <summary>
        /// proxyUnloadedAt records when LocKeepAlive released a proxy, for SuppressReload's
        /// cooldown; proxySuppressedOnce holds the IDs already counted and logged as suppressed for
        /// that release.
        /// </summary>
        static readonly Dictionary<ZDOID, float> proxyUnloadedAt = new Dictionary<ZDOID, float>();
        static readonly HashSet<ZDOID> proxySuppressedOnce = new HashSet<ZDOID>();
        /// <summary>
        /// kaFrame and keptNow remember which ZDOs LocKeepAlive marked to keep in the current
        /// frame, so a second pass in the same frame does not mistake its own mark for the ZDO
        /// being listed again.
        /// </summary>
        static int kaFrame = -1;
        /// <summary>
        /// Per-pass scratch: ZDOs already seen (to drop a second view of the same ZDO), rounded
        /// positions of newly kept locations (to spot two ZDOs at one place) and log text for newly
        /// kept ones.
        /// </summary>
        static readonly HashSet<ZDO> kaSeen = new HashSet<ZDO>();
        static readonly HashSet<ZDO> keptNow = new HashSet<ZDO>();
        static readonly Dictionary<Vector3Int, ZDOID> kaPos = new Dictionary<Vector3Int, ZDOID>();
        static readonly List<string> kaNew = new List<string>();
        /// <summary>
        /// Stable hash of the LocationProxy prefab name, compared with ZDO.GetPrefab() to pick out
        /// location proxies.
        /// </summary>
        static readonly int proxyHash = "LocationProxy".GetStableHashCode();
        /// <summary>
        /// Location hashes Prewarm has already handled; cleared every 10 s so a location can be
        /// prewarmed again later.
        /// </summary>
        static readonly HashSet<int> prewarmed = new HashSet<int>();
        /// <summary>
        /// Location or prefab hashes whose creation in CoPost took longer than
        /// SoftCapProxyCreateMs; they count as heavy from then on, and the set is cleared once it
        /// passes 256 entries.
        /// </summary>
        static readonly HashSet<int> proxyHeavyHashes = new HashSet<int>();
        /// <summary>
        /// Last frame a client zone spawn succeeded; ZonePre postpones a zone in that frame and the
        /// next, and DelayPost treats that frame as busy.
        /// </summary>
        static int zoneFrame = -1;
        static float nextPrewarmClear;
        /// <summary>
        /// Consecutive ZonePre postponements; feeds pressure and forces a zone through at
        /// ZoneMaxDefer.
        /// </summary>
        static int zoneDefer;
        static int sZones,
            sZoneDeferred;
        /// <summary>
        /// Reused list of instance keys whose view is gone, filled and removed by RemoveObjectsPre.
        /// </summary>
        static readonly List<ZDO> rmDead = new List<ZDO>();

        // ---- v1.4.0 dungeon: spread heavy room placement across frames (opt-in) ----
        static ConfigEntry<float> DgWallMs; // v1.7.4 SoftEntry hard wall for room loads + placement
        static ConfigEntry<bool> DistBacklogAware;
        static ConfigEntry<int> NearBacklog;
        /// <summary>
        /// Cleared when DungeonGenerator.Spawn has an unsupported co-patcher or needed members are
        /// missing; RoomLoadedPre then leaves room placement to the game.
        /// </summary>
        static bool dgOk = true;
        /// <summary>
        /// dgActive counts running SpreadSpawn coroutines and dgLoading running StaggerLoads
        /// coroutines; DelayPost holds locations while dgActive is non-zero, and ZonePre postpones
        /// zones while either is.
        /// </summary>
        static int dgActive,
            sDungeons,
            sDgFrames,
            sDgAborted;
        static double sDgMaxFrame;
        /// <summary>
        /// Reflected DungeonGenerator.PlaceRoom and ReleaseHeldReferences, invoked by SpreadSpawn.
        /// </summary>
        static MethodInfo placeRoom,
            release;
        static MethodInfo dnsBegin,
            dnsEnd; // DropNSpawn context API (reflection, only resolved when that mod is loaded)
        /// <summary>
        /// Accessors to DungeonGenerator private state: the held asset references that
        /// ReleaseHeldReferences releases, and the ZDO marked as loading in its zone.
        /// </summary>
        static readonly AccessTools.FieldRef<DungeonGenerator, List<SoftReferenceableAssets.IReferenceCounted>> heldRefs =
            AccessTools.FieldRefAccess<DungeonGenerator, List<SoftReferenceableAssets.IReferenceCounted>>("m_heldReferences");
        static readonly AccessTools.FieldRef<DungeonGenerator, ZDO> dgLoadingZdo =
            AccessTools.FieldRefAccess<DungeonGenerator, ZDO>("m_zdoSetToBeLoadingInZone");

        // 1.5.0: stagger the room prefab async loads across frames (Unity integrates them on the main thread)
        static readonly AccessTools.FieldRef<DungeonGenerator, ZNetView> dgNview =
            AccessTools.FieldRefAccess<DungeonGenerator, ZNetView>("m_nview");
        /// <summary>
        /// m_roomsToLoad counts outstanding room loads; m_loadedRooms is the room placement array
        /// that the loading and spreading coroutines walk.
        /// </summary>
        static readonly AccessTools.FieldRef<DungeonGenerator, int> roomsToLoad =
            AccessTools.FieldRefAccess<DungeonGenerator, int>("m_roomsToLoad");
        static readonly AccessTools.FieldRef<DungeonGenerator, Array> loadedRooms =
            AccessTools.FieldRefAccess<DungeonGenerator, Array>("m_loadedRooms");
        static ConfigEntry<bool> DgStagger;
        static ConfigEntry<int> DgMaxLoads;
        static int dgLoading;
        static int sDgStaggered;
        static double sDgStaggerWall;
        /// <summary>
        /// Delegate to the private OnRoomLoaded, created on first use by LoadRoomsPre; the
        /// staggered load callbacks forward to it.
        /// </summary>
        static Action<DungeonGenerator, SoftReferenceableAssets.AssetID, SoftReferenceableAssets.LoadResult>
            onRoomLoaded;
        /// <summary>
        /// RoomPlacementData fields read from each entry of m_loadedRooms: the room data, position
        /// and rotation.
        /// </summary>
        static FieldInfo fRd,
            fPos,
            fRot;

        /// <summary>
        /// Computes the 0..1 load pressure and publishes it with its inputs to SpawnBudgetPressure.
        /// Four terms are clamped to 0..1: backlog, the larger of pendNear/150 and 0.7 ×
        /// pendDist/600; defer, zoneDefer/5 + locDeferRun/10; frame time, (dtEma − target)/target,
        /// reaching 1 at twice the target; and load, (instances − 2000)/6000. They are weighted
        /// 0.5, 0.15, 0.2 and 0.15. Example: pendNear 75, no deferrals, dtEma 25 ms against 16.7 ms
        /// and 5000 instances give 0.25 + 0 + 0.1 + 0.075, about 0.42.
        /// </summary>
        static void UpdatePressure(float dt)
        {
            // A zero or negative step, such as a second call at the same unscaled time, changes
            // nothing.
            if (dt <= 0f)
                return;
            // Frame time is capped at 0.25 s so one long hitch moves the average only so far; each
            // call closes dt/1 s of the gap.
            float fdt = Mathf.Min(Time.unscaledDeltaTime, 0.25f);
            dtEma += (fdt - dtEma) * Mathf.Clamp01(dt / 1.0f);
            float target = AdFrameMs.Value / 1000f;
            float ft = Mathf.Clamp01((dtEma - target) / target);
            float backlog = Mathf.Max(
                Mathf.Clamp01(lastPendNear / 150f),
                0.7f * Mathf.Clamp01(lastPendDist / 600f));
            float defer = Mathf.Clamp01(zoneDefer / 5f + locDeferRun / 10f);
            int inst = 0;
            try
            {
                if (ZNetScene.instance != null)
                    inst = ZNetScene.instance.NrOfInstances();
            }
            catch { }
            float load = Mathf.Clamp01((inst - 2000f) / 6000f);
            float raw = Mathf.Clamp01(0.5f * backlog + 0.15f * defer + 0.2f * ft + 0.15f * load);
            float s = ValheimPerformanceFixes.SpawnBudgetPressure.Value;
            // Smoothing uses RiseSec when raw is above the current value and FallSec otherwise,
            // closing dt/tau of the gap per call. Example: at 60 fps with RiseSec 4 each call
            // covers 0.016/4 = 0.4% of the gap, so pressure builds over seconds and, with FallSec
            // 10, decays more slowly.
            float tau = raw > s ? AdRise.Value : AdFall.Value;
            ValheimPerformanceFixes.SpawnBudgetPressure.Value = s + (raw - s) * Mathf.Clamp01(
                dt / tau);
            ValheimPerformanceFixes.SpawnBudgetPressure.Raw = raw;
            ValheimPerformanceFixes.SpawnBudgetPressure.Instances = inst;
            ValheimPerformanceFixes.SpawnBudgetPressure.PendingNear = lastPendNear;
            ValheimPerformanceFixes.SpawnBudgetPressure.PendingDistant = lastPendDist;
        }

        /// <summary>
        /// Maps smoothed pressure to the 0..Strength blend toward the aggressive budget: 0 at or
        /// below LowPressure, Strength at or above HighPressure, linear between. High is kept at
        /// least 0.01 above low so the division never reaches zero. Example: low 0.25, high 0.75,
        /// pressure 0.5, strength 1 gives 0.5, and EffBudget then lerps 10 ms toward 4 ms to 7 ms.
        /// </summary>
        static float AdT()
        {
            float low = AdLow.Value,
                high = Mathf.Max(AdHigh.Value, low + 0.01f);
            return Mathf.Clamp01(
                       (ValheimPerformanceFixes.SpawnBudgetPressure.Value - low) / (high - low)) *
                   AdStr.Value;
        }

        // sim proxy: distant ZDOs still waiting to be created (time since first seen pending). No patch on the private m_currentDistantObjects.
        // v1.7.3: ignore pending entries older than PendStale so a few stuck (invalid) prefabs cannot hold pressure high forever.
        static void CountPendDist(List<ZDO> dist)
        {
            // Counts distant ZDOs still waiting to be created, at most every 0.5 s. Each keeps its
            // first-seen time across passes; one waiting longer than PendDistStaleSec counts as
            // stale instead of fresh, and only the fresh count becomes pressure. Example: with 30
            // s, a ZDO first seen at t = 100 and still uncreated at t = 131 moves to the stale
            // count. A null list sets the fresh count to 0 and leaves the table untouched.
            float t = Time.unscaledTime;
            if (t < nextPendCount)
                return;
            nextPendCount = t + 0.5f;
            if (dist == null)
            {
                lastPendDist = 0;
                return;
            }
            float stale = PendStale.Value;
            int fresh = 0,
                stuck = 0;
            distSeenNext.Clear();
            for (int i = 0; i < dist.Count; i++)
            {
                ZDO z = dist[i];
                if (z == null || z.Created)
                    continue;
                float fs;
                if (!distSeen.TryGetValue(z, out fs))
                    fs = t;
                distSeenNext[z] = fs;
                if (stale > 0f && (t - fs) > stale)
                    stuck++;
                else
                    fresh++;
            }
            // The table is rebuilt from this pass, so entries for ZDOs that were created or left
            // the list are forgotten.
            distSeen.Clear();
            foreach (KeyValuePair<ZDO, float> kv in distSeenNext)
                distSeen[kv.Key] = kv.Value;
            distSeenNext.Clear();
            lastPendDist = fresh;
            lastPendDistStale = stuck;
        }

        // true on a client with a living local player and a zone system
        static bool ArrivalOk()
        {
            // Arrival handling needs a client (not the server) with a living local player and a
            // ZoneSystem instance; any exception counts as no.
            try
            {
                if (ZNet.instance == null || ZNet.instance.IsServer())
                    return false;
                Player lp = Player.m_localPlayer;
                return lp != null && !lp.IsDead() && ZoneSystem.instance != null;
            }
            catch { return false; }
        }

        // Is the local player in combat? Alerted hostile within CmbDetect OR just took/dealt damage.
        // Mid-fight we use the tighter combat budget for object creation so creature/object spawning stays off the combat frames.
        static void DmgPost(Character __instance, HitData hit)
        {
            // Harmony postfix on Character.ApplyDamage: stamps cmbLastHit when the local player is
            // the one damaged or the attacker, which EffBudget treats as an immediate combat
            // signal for one second.
            try
            {
                Player lp = Player.m_localPlayer;
                if (lp != null && (__instance == lp || (hit != null && hit.GetAttacker() == lp)))
                    cmbLastHit = Time.unscaledTime;
            }
            catch { }
        }

        /// <summary>
        /// Returns this frame's in-game object budget in ms and keeps pressure and combat state
        /// current; CreateObjectsPre calls it once per non-arrival call. The full budget is the
        /// adaptive lerp from LenientBudgetMs to AggressiveBudgetMs by AdT, or BudgetMs when
        /// adaptive is off; combat mode then blends toward CombatBudgetMs by cmbF but never above
        /// the full value. Example: full 7 ms, combat 3 ms and cmbF 0.5 give 5 ms.
        /// </summary>
        static double EffBudget()
        {
            float t = Time.unscaledTime;
            // dt since the last call is clamped to 0..0.5 s, so a long gap does not jump pressure
            // or the combat blend in one step.
            float dt = Mathf.Clamp(t - cmbLastT, 0f, 0.5f);
            cmbLastT = t;
            UpdatePressure(dt);
            double full = AdOn.Value ? Mathf.Lerp((float)AdLen.Value, (float)AdAgg.Value, AdT()) : BudgetMs.Value;
            SpawnBudgetPressure.BudgetMs = (float)full;
            if (t >= nextAdLog)
            {
                nextAdLog = t + 30f;
                Log("ADAPTIVE pressure=" + SpawnBudgetPressure.Value.ToString("0.00") + " raw=" +
                    SpawnBudgetPressure.Raw.ToString("0.00") + " pendNear=" + lastPendNear +
                    " pendDist=" + lastPendDist + "(+" + lastPendDistStale + " stale)" + " inst=" +
                    SpawnBudgetPressure.Instances + " frame=" + (dtEma * 1000f).ToString("0.0") + "ms budget=" +
                    full.ToString("0.0") + "ms mode=" + (cmbIn ? "COMBAT" : "normal"));
            }
            // With combat mode off the state is reset and the full budget returned; detection, the
            // ENTER/EXIT log and the combat frame count are skipped.
            if (!CmbOn.Value)
            {
                cmbIn = false;
                cmbF = 0f;
                return full;
            }
            if (t >= cmbNext)
            {
                cmbNext = t + 0.25f;
                // Detection runs at most four times a second. Damage within the last second counts
                // at once; otherwise a non-player, untamed, living character within DetectRange
                // whose AI is alerted and which is an enemy of the player counts.
                bool hit = (t - cmbLastHit) < 1f;
                Player lp = Player.m_localPlayer;
                if (!hit && lp != null)
                {
                    Vector3 ppos = lp.transform.position;
                    float r2 = CmbDetect.Value * CmbDetect.Value;
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead())
                            continue;
                        if ((c.transform.position - ppos).sqrMagnitude > r2)
                            continue;
                        BaseAI b = c.GetBaseAI();
                        if (b != null && b.IsAlerted() && BaseAI.IsEnemy(c, lp))
                        {
                            hit = true;
                            break;
                        }
                    }
                }
                // hitSig is damage only; aiSig is an alerted hostile without recent damage.
                // cmbAiSince starts at the first alert-only check and is reset only when neither
                // signal is present, so a damage signal in between does not restart the hold.
                bool hitSig = (t - cmbLastHit) < 1f;
                bool aiSig = hit && !hitSig;
                if (aiSig)
                {
                    if (cmbAiSince < 0f)
                        cmbAiSince = t;
                }
                else if (!hitSig)
                    cmbAiSince = -1f;
                bool sig;
                // Inside combat any signal refreshes cmbLastSig and the mode ends only after
                // CombatExitDelaySec without one; outside, damage enters at once and an alert-only
                // signal must have lasted CombatEnterHoldSec. Example: with a 3 s hold, a hostile
                // alerted from t = 10 enters combat at the first check at or after t = 13.
                if (cmbIn)
                {
                    if (hit)
                        cmbLastSig = t;
                    sig = lp != null && (t - cmbLastSig) < CmbExit2.Value;
                }
                else
                {
                    sig = lp != null && (hitSig || (aiSig && (t - cmbAiSince) >= CmbEnterHold.Value));
                    if (sig)
                    {
                        cmbLastSig = t;
                        cmbWhy = hitSig ? "damage" : ("alerted hostile for " + (t - cmbAiSince).ToString("0.0") + "s");
                    }
                }
                if (sig != cmbIn)
                {
                    cmbIn = sig;
                    if (sig)
                    {
                        cmbEnterAt = t;
                        Log("combat mode ENTER (" + cmbWhy + ")");
                    }
                    else
                        Log("combat mode EXIT after " + (t - cmbEnterAt).ToString("0") + "s (no signal for " +
                            CmbExit2.Value.ToString("0") + "s)");
                }
            }
            // cmbF moves toward 1 in combat and 0 outside by dt/EaseSec per call, so the budget
            // blends over EaseSec seconds instead of switching.
            cmbF = Mathf.MoveTowards(cmbF, cmbIn ? 1f : 0f, dt / CmbEase.Value);
            if (cmbF > 0f)
                sCombatFrames++;
            SpawnBudgetPressure.Combat = cmbIn;
            return Mathf.Lerp((float)full, Mathf.Min((float)full, CmbBudget.Value), cmbF);
        }

        /// <summary>
        /// Binds all settings, opens the log file and installs the Harmony patches, each group in
        /// its own try so a missing target leaves the other groups working.
        /// </summary>
        void Awake()
        {
            inst = this;
            BLog = Logger;
            // In batch mode or without a graphics device nothing is bound or patched; the static
            // config fields stay null and Update returns before reporting because ReportSec is
            // null.
            if (Application.isBatchMode ||
                SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                Logger.LogInfo("SpawnBudget " + Ver +
                               ": headless/server process detected, not patching anything.");
                return;
            }
            Mirror = Config.Bind("Spawn Budget - Diagnostics", "MirrorToLogOutput", true,
                "Also write patch status, ENGAGED and the STATS headline to BepInEx LogOutput.log (full detail stays in BepInEx/SpawnBudget.log).");
            DgSpread = Config.Bind("Spawn Budget - Dungeon", "SpreadRooms", false,
                "EXPERIMENTAL, off by default. Client only, world visible: place a dungeon's rooms over several frames (RoomBudgetMs per frame, >=1 room/frame) instead of all in one frame. Rooms are seeded per position, so the result is identical; the zone stays 'loading' until done (as vanilla during asset load). Disabled automatically if another mod patches DungeonGenerator.Spawn.");
            DgStagger = Config.Bind("Spawn Budget - Dungeon", "StaggerRoomLoads", true,
                "1.5.0: client, world visible: issue a dungeon's room prefab async loads a few unique assets at a time instead of all at once, so Unity integrates them on the main thread over several frames. Room list/positions come from the ZDO (unchanged); only load timing changes.");
            DgMaxLoads = Config.Bind("Spawn Budget - Dungeon", "MaxRoomLoadsInFlight", 1,
                new ConfigDescription(
                    "1.7.5: unique room prefabs loading at the same time while staggering. Default 1 so SoftEntry crypt loads do not stack EarlyUpdate spikes.",
                    new AcceptableValueRange<int>(1, 16)));
            LocHoldFrame = Config.Bind("Spawn Budget - Locations", "HoldOneFrameAfterLoad", true,
                "1.5.0: when a location's asset has just finished loading, delay its instantiate to the next frame so asset integration and instantiate do not land in the same frame.");
            LocPrewarm = Config.Bind("Spawn Budget - Locations", "PrewarmFromQueue", true,
                "1.5.0: request the location asset load (vanilla PokeCanSpawnLocation via ShouldDelayProxyLocationSpawning) as soon as a LocationProxy ZDO is in the pending creation queue, before the proxy is instantiated.");
            LocSplit = Config.Bind("Spawn Budget - Locations", "SplitHeavyLocationActivation", true,
                "1.5.2: client, settled in-game only: a heavy location is instantiated inactive in one frame and activated (Awake/OnEnable, renderers, SnapToGround) in the next frame, so its cost is spread over 2 frames. The next location is held until the activation is done.");
            LocHeavyMs = Config.Bind("Spawn Budget - Locations", "HeavyLocationMs", 8f,
                "1.5.2: generic rule for ALL locations (vanilla and modded): a location whose last unsplit spawn took longer than this is treated as heavy (learned per session).");
            LocHeavyPieces = Config.Bind("Spawn Budget - Locations", "HeavyLocationTransforms", 80,
                "1.7.5: a location prefab with more than this many child transforms is treated as heavy from its first spawn (0 = split every location). Lower = more POIs split across frames; default 80 covers more swamp/MWL buildings.");
            LocHeavyList = Config.Bind("Spawn Budget - Locations", "HeavyLocations", "",
                "1.5.2: optional extra names (normally empty; the ms/transform rules already cover every location).");
            LocSoftCap = Config.Bind("Spawn Budget - Locations", "SoftCapHeavyActivation", true,
                "1.7.5: after a heavy location is instantiated inactive, activate it under SoftCapBudgetMs and defer SnapToGround to the next frame so activation does not hitch. Off = old 2-frame split only.");
            LocPreInst = Config.Bind("Spawn Budget - Locations", "PreInstantiateHeavy", true,
                "1.7.5: for heavy overworld LocationProxy locations, start Unity InstantiateAsync while approaching AND during arrival/teleport screens so SoftReferenceableAssets.Instantiate is not paid on the spawn frame. Spawn waits (up to MaxDeferFrames) for the clone.");
            LocSoftCapMs = Config.Bind("Spawn Budget - Locations", "SoftCapBudgetMs", 10f,
                new ConfigDescription(
                    "1.7.5: per-frame ms budget for deferred heavy-location activation (Awake/OnEnable). SnapToGround runs on the following frame. Default 10.",
                    new AcceptableValueRange<float>(4f, 40f)));
            LocProxySoftMs = Config.Bind("Spawn Budget - Locations", "SoftCapProxyCreateMs", 12f,
                new ConfigDescription(
                    "1.7.5: if creating a LocationProxy (or its location spawn) took longer than this many ms, SoftCap that location on the next activation path so Awake/SnapToGround do not stack on the same hitch.",
                    new AcceptableValueRange<float>(4f, 40f)));
            DgSoftEntry = Config.Bind("Spawn Budget - Dungeon", "SoftEntry", true,
                "1.7.4: when entering a crypt/dungeon, stagger room asset loads AND place rooms across frames with SoftEntryWallMs as a hard per-frame wall (~18 ms) so opening a crypt does not freeze for hundreds of ms. Starts as soon as the world is visible (loads before you can reach the next rooms). Independent of SpreadRooms; leave SpreadRooms off unless you want spread without SoftEntry.");
            DgWallMs = Config.Bind("Spawn Budget - Dungeon", "SoftEntryWallMs", 18f,
                new ConfigDescription(
                    "1.7.4: hard per-frame wall (ms) for SoftEntry room loads and room placement. Aim: no dungeon wall above ~20 ms.",
                    new AcceptableValueRange<float>(6f, 40f)));
            DistBacklogAware = Config.Bind("Spawn Budget - General", "BacklogAwareDistantSkip", true,
                "1.7.4: also skip distant object creation (LocationProxy etc.) while many nearby objects are still waiting (NearBacklogThreshold), so nearby scenery fills in first.");
            NearBacklog = Config.Bind("Spawn Budget - General", "NearBacklogThreshold", 40,
                new ConfigDescription(
                    "1.7.4: with BacklogAwareDistantSkip, skip distant creation while at least this many nearby objects are still waiting to appear.",
                    new AcceptableValueRange<int>(5, 300)));
            HyOn = Config.Bind("Spawn Budget - Location Hysteresis", "Enabled", true,
                "1.7.2: client, settled in-game only: stop the unload/reload loop of locations at the rim of the loaded area when you move back and forth over a zone line (fights, kiting). A location that just left the area stays loaded for KeepLoadedSec if it is within KeepExtraZones of the rim, and one that was unloaded anyway is not re-created for ReloadCooldownSec unless it is within AlwaysReloadWithinMeters. Nearby objects are never affected.");
            HyKeepSec = Config.Bind("Spawn Budget - Location Hysteresis", "KeepLoadedSec", 30f,
                new ConfigDescription(
                    "Seconds a location that left the loaded area is kept loaded before it is unloaded (0 = unload immediately, vanilla).",
                    new AcceptableValueRange<float>(0f, 300f)));
            HyExtra = Config.Bind("Spawn Budget - Location Hysteresis", "KeepExtraZones", 1,
                new ConfigDescription(
                    "Only keep a location loaded while it is at most this many zones (64 m) beyond the vanilla loaded area.",
                    new AcceptableValueRange<int>(0, 3)));
            HyCooldown = Config.Bind("Spawn Budget - Location Hysteresis", "ReloadCooldownSec", 10f,
                new ConfigDescription(
                    "After a location was unloaded, do not re-create it for this many seconds unless you are close to it (0 = off).",
                    new AcceptableValueRange<float>(0f, 120f)));
            HyClose = Config.Bind("Spawn Budget - Location Hysteresis", "AlwaysReloadWithinMeters", 128f,
                new ConfigDescription(
                    "A location within this distance (XZ) of you is always re-created immediately, cooldown or not.",
                    new AcceptableValueRange<float>(0f, 500f)));
            SettleGrace = Config.Bind("Spawn Budget - General", "SettleGraceSec", 10f,
                new ConfigDescription(
                    "1.5.1: zone throttle / location hold+prewarm / room-load stagger stay vanilla until the player has spawned and the loading screen has been gone this long.",
                    new AcceptableValueRange<float>(0f, 120f)));
            ZoneHeavyMs = Config.Bind("Spawn Budget - Zones", "PostponeIfLastFrameOverMs", 40f,
                "1.5.0: postpone a client zone spawn if the previous frame took longer than this (or spent the object budget, or spawned a location).");
            DgBudgetMs = Config.Bind("Spawn Budget - Dungeon", "RoomBudgetMs", 8f,
                new ConfigDescription(
                    "1.7.4: per-frame ms for dungeon room placement when SoftEntry/SpreadRooms is on. SoftEntry also clamps to SoftEntryWallMs.",
                    new AcceptableValueRange<float>(1f, 50f)));
            LocSerialize = Config.Bind("Spawn Budget - Locations", "SerializeProxySpawns", true,
                "Client only, world visible: at most one LocationProxy location spawn per frame, and none while this frame's object budget is spent or a dungeon is being spread (uses vanilla's own ShouldDelayProxyLocationSpawning retry).");
            LocBudgetMs = Config.Bind("Spawn Budget - Locations", "DelayWhenFrameSpawnOverMs", 6f,
                "Delay a location spawn if object creation this frame already exceeded this.");
            LocMaxDefer = Config.Bind("Spawn Budget - Locations", "MaxDeferFrames", 30,
                "After this many consecutive delayed frames one location is let through regardless.");
            ZoneThrottle = Config.Bind("Spawn Budget - Zones", "ThrottleClientZoneSpawns", true,
                "Client only, world visible: postpone ZoneSystem.SpawnZone (client mode) to a later tick if a zone or location already spawned this frame or the object budget is spent (vanilla retries every 0.1 s).");
            ZoneMaxDefer = Config.Bind("Spawn Budget - Zones", "MaxDeferTicks", 10,
                "After this many consecutive postponed attempts a zone spawns regardless.");
            Enabled = Config.Bind("Spawn Budget - General", "Enabled", true,
                "Limit time spent creating objects per frame while in-game (never during the loading screen, never on a server).");
            BudgetMs = Config.Bind("Spawn Budget - General", "BudgetMs", 6f,
                new ConfigDescription(
                    "Per-frame milliseconds for object creation (near + distant combined). At least one near object is always created per frame.",
                    new AcceptableValueRange<float>(1f, 50f)));
            PrioRadius = Config.Bind("Spawn Budget - General", "PriorityRadius", 40f,
                new ConfigDescription(
                    "1.6.0: objects within this many meters of you are never deferred by the time budget or count cap (up to PriorityMaxPerFrame per frame); spreading only happens farther out. Live. 0 = off.",
                    new AcceptableValueRange<float>(0f, 100f)));
            PrioMax = Config.Bind("Spawn Budget - General", "PriorityMaxPerFrame", 40,
                new ConfigDescription("Safety cap for priority-radius objects created in one frame.",
                    new AcceptableValueRange<int>(5, 200), new ConfigurationManagerAttributes { IsAdvanced = true }));
            AdOn = Config.Bind("Spawn Budget - Adaptive", "Enabled", true,
                "1.7.0: out of combat, scale the per-frame object budget with load pressure (pending near/distant objects, postponed zones/locations, frame time, active instance count -> 0..1, smoothed). Low pressure = LenientBudgetMs (near vanilla), high = AggressiveBudgetMs. Replaces General/BudgetMs while on. PriorityRadius objects are never deferred either way.");
            AdLen = Config.Bind("Spawn Budget - Adaptive", "LenientBudgetMs", 10f,
                new ConfigDescription("Object creation ms/frame at low pressure.",
                    new AcceptableValueRange<float>(2f, 50f)));
            AdAgg = Config.Bind("Spawn Budget - Adaptive", "AggressiveBudgetMs", 4f,
                new ConfigDescription("Object creation ms/frame at high pressure.",
                    new AcceptableValueRange<float>(1f, 50f)));
            AdLow = Config.Bind("Spawn Budget - Adaptive", "LowPressure", 0.25f,
                new ConfigDescription("Pressure at/below which the lenient value is used.",
                    new AcceptableValueRange<float>(0f, 1f)));
            AdHigh = Config.Bind("Spawn Budget - Adaptive", "HighPressure", 0.75f,
                new ConfigDescription("Pressure at/above which the aggressive value is used.",
                    new AcceptableValueRange<float>(0f, 1f)));
            AdStr = Config.Bind("Spawn Budget - Adaptive", "Strength", 1f,
                new ConfigDescription(
                    "How far toward the aggressive value full pressure goes (0 = always lenient, 1 = all the way).",
                    new AcceptableValueRange<float>(0f, 1f)));
            AdRise = Config.Bind("Spawn Budget - Adaptive", "RiseSec", 4f,
                new ConfigDescription("Smoothing time (EMA) when pressure rises.",
                    new AcceptableValueRange<float>(0.5f, 30f)));
            AdFall = Config.Bind("Spawn Budget - Adaptive", "FallSec", 10f,
                new ConfigDescription(
                    "Smoothing time (EMA) when pressure falls (slower = no flip-flopping while traveling).",
                    new AcceptableValueRange<float>(0.5f, 60f)));
            AdFrameMs = Config.Bind("Spawn Budget - Adaptive", "TargetFrameMs", 16.7f,
                new ConfigDescription(
                    "Frame time treated as 'no headroom left' starts above this (16.7 = 60 fps).",
                    new AcceptableValueRange<float>(5f, 50f),
                    new ConfigurationManagerAttributes { IsAdvanced = true }));
            CmbOn = Config.Bind("Spawn Budget - Combat Mode", "Enabled", true,
                "1.6.0: while in combat (alerted hostile within DetectRange, or you took/dealt damage) use CombatBudgetMs for object creation beyond PriorityRadius, so spawning far stuff does not steal frame time mid-fight. Checked 4x/s; eases back over EaseSec after ExitDelaySec.");
            CmbBudget = Config.Bind("Spawn Budget - Combat Mode", "CombatBudgetMs", 3f,
                new ConfigDescription(
                    "Per-frame object creation ms while in combat (normal: General/BudgetMs).",
                    new AcceptableValueRange<float>(1f, 50f)));
            CmbDetect = Config.Bind("Spawn Budget - Combat Mode", "DetectRange", 30f,
                new ConfigDescription("Alerted hostiles within this many meters count as combat.",
                    new AcceptableValueRange<float>(10f, 80f)));
            CmbExit = Config.Bind("Spawn Budget - Combat Mode", "ExitDelaySec", 5f,
                new ConfigDescription(
                    "Ignored since 1.7.3 (kept so existing configs stay valid); see CombatExitDelaySec.",
                    new AcceptableValueRange<float>(1f, 30f)));
            CmbEase = Config.Bind("Spawn Budget - Combat Mode", "EaseSec", 3f,
                new ConfigDescription("Seconds to blend between normal and combat budget.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            SkipDistant = Config.Bind("Spawn Budget - General", "DeferDistantWhenOverBudget", true,
                "Skip distant-object creation once the frame budget is spent.");
            MaxPerFrame = Config.Bind("Spawn Budget - General", "MaxObjectsPerFrame", 10,
                "Count cap per frame (vanilla 10; near cap is max(pending/100, this) like vanilla). The time budget usually stops earlier.");
            LogSlow = Config.Bind("Spawn Budget - Diagnostics", "LogSlowObjects", true,
                "Log single objects whose creation exceeds SlowObjectMs to BepInEx/SpawnBudget.log (+ a top list every 60 s).");
            SlowMs = Config.Bind("Spawn Budget - Diagnostics", "SlowObjectMs", 3f,
                "Unused since 1.3.0 (kept so existing configs stay valid); see ListObjectsOverMs.");
            ReportSec = Config.Bind("Spawn Budget - Diagnostics", "ReportIntervalSeconds", 60f,
                "Interval of the STATS summary line.");
            HmEnabled = Config.Bind("Spawn Budget - Heightmap", "Enabled", true,
                "Time-slice delayed terrain (Heightmap) rebuilds so they don't stack with each other or with object spawns.");
            HmBudgetMs = Config.Bind("Spawn Budget - Heightmap", "HeightmapBudgetMs", 4f,
                "After the first rebuild of a frame, further rebuilds only run while heightmap time this frame is below this.");
            FrameBudgetMs = Config.Bind("Spawn Budget - Heightmap", "CombinedFrameBudgetMs", 10f,
                "Defer a (non-protected) rebuild if object creation + heightmap rebuilds already used this much of the frame.");
            HmProtect = Config.Bind("Spawn Budget - Heightmap", "ProtectRadius", 96f,
                "Heightmaps whose center is within this many metres (XZ) of the player are never deferred.");
            HmMaxDefer = Config.Bind("Spawn Budget - Heightmap", "MaxDeferFrames", 20,
                "A heightmap is never deferred more than this many frames in a row.");
            HmAllPaths = Config.Bind("Spawn Budget - Heightmap", "SliceAllRegeneratePaths", true,
                "Also route immediate rebuilds (TerrainComp load / Poke(0), re-enable) of already-built heightmaps beyond ProtectRadius through the sliced path. Heightmaps that have never been built (no collider) are never deferred.");
            TailSec = Config.Bind("Spawn Budget - Diagnostics", "TailSeconds", 15f,
                "Seconds after a loading screen / teleport / respawn ends that count as the 'tail' in STATS.");
            ArOn = Config.Bind("Spawn Budget - Arrival", "Enabled", true,
                "1.7.3: client only: while a teleport/respawn screen is up and the local player exists and is alive, create objects nearest-first within ArrivalBudgetMs per frame instead of vanilla's 100+ objects per frame (fewer 100-200 ms frames). The first world load (no player yet) stays vanilla. Can make the black screen last slightly longer because the game waits for nearby objects.");
            ArBudget = Config.Bind("Spawn Budget - Arrival", "ArrivalBudgetMs", 25f,
                new ConfigDescription("Object creation ms/frame during the arrival screen.",
                    new AcceptableValueRange<float>(5f, 200f)));
            ArRamp = Config.Bind("Spawn Budget - Arrival", "ArrivalRampSec", 4f,
                new ConfigDescription(
                    "After the screen clears, blend from ArrivalBudgetMs down to the normal budget over this many seconds (0 = switch at once).",
                    new AcceptableValueRange<float>(0f, 30f)));
            ArDistMax = Config.Bind("Spawn Budget - Arrival", "ArrivalDistantMaxPerFrame", 40,
                new ConfigDescription(
                    "Distant objects (location proxies etc.) created per frame during the arrival screen.",
                    new AcceptableValueRange<int>(1, 500)));
            DistMax = Config.Bind("Spawn Budget - General", "DistantMaxPerFrame", 10,
                new ConfigDescription(
                    "1.7.3: in-game cap on distant objects (LocationProxy etc.) created per frame; they are now created nearest-first. The time budget still applies.",
                    new AcceptableValueRange<int>(1, 200)));
            PendStale = Config.Bind("Spawn Budget - Adaptive", "PendDistStaleSec", 30f,
                new ConfigDescription(
                    "1.7.3: a distant object that stayed un-created this long (invalid prefab, suppressed reload, zone not ready) stops counting toward pendDist pressure (0 = count all un-created).",
                    new AcceptableValueRange<float>(0f, 600f)));
            LocMaxPF = Config.Bind("Spawn Budget - Locations", "LocationMaxPerFrame", 1,
                new ConfigDescription(
                    "1.7.3: at most this many LocationProxy location spawns per frame (also during the arrival screen once the player exists).",
                    new AcceptableValueRange<int>(1, 10)));
            LocOverMs = Config.Bind("Spawn Budget - Locations", "LocationDeferIfFrameOverMs", 15f,
                new ConfigDescription(
                    "1.7.4: in-game, delay a location spawn while the previous frame took longer than this (still bounded by MaxDeferFrames; 0 = off). Default 15 so heavy swamp locations do not stack on a slow frame.",
                    new AcceptableValueRange<float>(0f, 200f)));
            CmbEnterHold = Config.Bind("Spawn Budget - Combat Mode", "CombatEnterHoldSec", 3f,
                new ConfigDescription(
                    "1.7.3: an alerted-hostile signal must last this long before combat mode starts (taking or dealing damage enters at once).",
                    new AcceptableValueRange<float>(0f, 15f)));
            CmbExit2 = Config.Bind("Spawn Budget - Combat Mode", "CombatExitDelaySec", 12f,
                new ConfigDescription(
                    "1.7.3: seconds without any combat signal before combat mode ends (replaces ExitDelaySec).",
                    new AcceptableValueRange<float>(1f, 60f)));
            ListObjMs = Config.Bind("Spawn Budget - Diagnostics", "ListObjectsOverMs", 10f,
                "STATS lists every prefab with a single creation over this many ms (whole CreateObject incl. all mods' patches).");
            // The log is recreated at each start (FileMode.Create), readable by others while open
            // and flushed after every line; if it cannot be opened log stays null.
            try { log = new StreamWriter(
                      new FileStream(Path.Combine(Paths.BepInExRootPath, "SpawnBudget.log"),
                          FileMode.Create, FileAccess.Write, FileShare.ReadWrite),
                      Encoding.UTF8) { AutoFlush = true }; }
            catch { }
            var h = new Harmony("vpf.ValheimPerformanceFixes.SpawnBudget");
            // Postfix feeding DmgPost; if it fails only the damage signal is missing from combat
            // detection.
            try { h.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"),
                    postfix: new HarmonyMethod(typeof(Plugin), "DmgPost")); }
            catch (Exception e) { Log("combat damage hook FAILED: " + e.Message); }
            try
            {
                // The CreateObject delegate must resolve before CreateObjects is patched; a
                // failure in either clears objOk, so CreateObjectsPre steps aside.
                createObj =
                    AccessTools.MethodDelegate<Func<ZNetScene, ZDO, GameObject>>(
                        AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateObject",
                            new Type[] { typeof(ZDO) }));
                var target =
                    AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateObjects",
                        new Type[] { typeof(List<ZDO>), typeof(List<ZDO>) });
                // Registered with first priority and ordered before another mod's prefix, so the
                // budgeted loop runs ahead of other prefixes on CreateObjects.
                h.Patch(target,
                    prefix: new HarmonyMethod(typeof(Plugin), "CreateObjectsPre")
                    { priority = Priority.First, before = new[] { "com.Fire.FiresGhettoNetworkMod" } });
                Log("SpawnBudget " + Ver +
                    " object budget patched on ZNetScene.CreateObjects (first prefix), " +
                    BudgetMs.Value + " ms/frame");
            }
            catch (Exception e)
            {
                Log("object patch failed, disabling that part: " + e);
                objOk = false;
            }
            try
            {
                MethodInfo co = AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateObject",
                    new Type[] { typeof(ZDO) });
                // CoPre runs first and CoPost last, ordered around the owners in Others, so the
                // measured time covers other patches on CreateObject as well.
                h.Patch(co,
                    prefix: new HarmonyMethod(typeof(Plugin), "CoPre")
                    { priority = Priority.First, before = Others },
                    postfix: new HarmonyMethod(typeof(Plugin), "CoPost")
                    { priority = Priority.Last, after = Others });
                Log("whole-CreateObject timer patched (First prefix / Last postfix)");
            }
            catch (Exception e) { Log("CreateObject timer patch failed: " + e); }
            try
            {
                // RegenPre can divert Regenerate into the sliced path; ForcePre and the ForceFin
                // finalizer bracket ForceGenerateAll so no rebuild inside it is diverted, and the
                // finalizer clears the flag even when it throws.
                h.Patch(AccessTools.DeclaredMethod(typeof(Heightmap), "Regenerate"),
                    prefix: new HarmonyMethod(typeof(Plugin), "RegenPre")
                    { priority = Priority.First });
                h.Patch(AccessTools.DeclaredMethod(typeof(Heightmap), "ForceGenerateAll"),
                    prefix: new HarmonyMethod(typeof(Plugin), "ForcePre"),
                    finalizer: new HarmonyMethod(typeof(Plugin), "ForceFin"));
                Log("heightmap all-path slicing patch ok (enabled=" + HmAllPaths.Value + ")");
            }
            catch (Exception e) { Log("heightmap all-path patch failed: " + e); }
            try
            {
                // HmPre and HmPost budget and time the rebuilds Heightmap.CustomLateUpdate
                // performs.
                h.Patch(AccessTools.DeclaredMethod(typeof(Heightmap), "CustomLateUpdate"),
                    prefix: new HarmonyMethod(typeof(Plugin), "HmPre"),
                    postfix: new HarmonyMethod(typeof(Plugin), "HmPost"));
                Log("heightmap slicing patch ok (enabled=" + HmEnabled.Value + ")");
            }
            catch (Exception e) { Log("heightmap patch failed: " + e); }
            // DelayPost extends ShouldDelayProxyLocationSpawning to decide whether a location
            // spawn waits; LocPre, LocPost and LocFin bracket SpawnProxyLocation for split state,
            // counting and timing.
            try
            {
                // v1.5.0 model
                h.Patch(
                    AccessTools.DeclaredMethod(typeof(ZoneSystem),
                        "ShouldDelayProxyLocationSpawning"),
                    postfix: new HarmonyMethod(typeof(Plugin), "DelayPost"));
                h.Patch(AccessTools.DeclaredMethod(typeof(ZoneSystem), "SpawnProxyLocation"),
                    prefix: new HarmonyMethod(typeof(Plugin), "LocPre"),
                    postfix: new HarmonyMethod(typeof(Plugin), "LocPost"),
                    finalizer: new HarmonyMethod(typeof(Plugin), "LocFin"));
                try
                {
                    // RemoveObjectsPre runs first among RemoveObjects prefixes: location
                    // hysteresis, then the dead-instance purge.
                    h.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene), "RemoveObjects"),
                        prefix: new HarmonyMethod(typeof(Plugin), "RemoveObjectsPre")
                        { priority = Priority.First });
                    Log("ZNetScene.RemoveObjects guard + location edge hysteresis patched");
                }
                catch (Exception e) { Log("RemoveObjects guard patch failed: " + e.Message); }
                // The transpiler sets locSplitOk while Patch runs, so the log line after it
                // reports whether the split pattern was found.
                try
                {
                    // v1.5.2: split the activation of heavy locations over 2 frames
                    h.Patch(AccessTools.DeclaredMethod(typeof(ZoneSystem), "SpawnLocation"),
                        transpiler: new HarmonyMethod(typeof(Plugin), "LocTranspiler"));
                    Log("location split-activation patch " + (locSplitOk ? "ok" : "NOT applied (pattern not found)") + " (enabled=" + LocSplit.Value + ")");
                }
                catch (Exception e)
                {
                    locSplitOk = false;
                    Log("location split-activation patch failed: " + e);
                }
                try
                {
                    // v1.7.3: never let the spawn deferrals create the same location twice (a second LocationProxy view for the same zone)
                    lpInst = AccessTools.FieldRefAccess<LocationProxy, GameObject>("m_instance");
                    // Prepares the guard against spawning a location into a proxy that already has
                    // an instance; lpInst is nulled on failure so ProxySpawnPre does nothing.
                    lpNeeds = AccessTools.FieldRefAccess<LocationProxy, bool>(
                        "m_locationNeedsSpawn");
                    h.Patch(AccessTools.DeclaredMethod(typeof(LocationProxy), "SpawnLocation"),
                        prefix: new HarmonyMethod(typeof(Plugin), "ProxySpawnPre")
                        { priority = Priority.First });
                    Log("LocationProxy duplicate-spawn guard patched");
                }
                catch (Exception e)
                {
                    lpInst = null;
                    Log("LocationProxy duplicate-spawn guard patch failed: " + e.Message);
                }
                Log("location serialization patch ok (enabled=" + LocSerialize.Value + ")");
            }
            catch (Exception e) { Log("location patch failed: " + e); }
            try
            {
                // ZonePre is ordered last among prefixes on SpawnZone; ZonePost records successful
                // client spawns.
                h.Patch(AccessTools.DeclaredMethod(typeof(ZoneSystem), "SpawnZone"),
                    prefix: new HarmonyMethod(typeof(Plugin), "ZonePre")
                    { priority = Priority.Last },
                    postfix: new HarmonyMethod(typeof(Plugin), "ZonePost"));
                Log("zone throttle patch ok (enabled=" + ZoneThrottle.Value + ")");
            }
            catch (Exception e) { Log("zone patch failed: " + e); }
            try
            {
                // Room spreading takes over part of the generator's work, so any other patch owner
                // of DungeonGenerator.Spawn disables it. One named owner is tolerated when its
                // SpawnerManager context methods resolve; SpreadSpawn then opens and closes that
                // context around each placement batch. If they do not resolve, that owner is added
                // to the list and spreading is disabled too.
                var dgp = Harmony.GetPatchInfo(
                    AccessTools.DeclaredMethod(typeof(DungeonGenerator), "Spawn"));
                var others = new List<string>();
                if (dgp != null)
                    foreach (string o in dgp.Owners)
                        if (o != "sighsorry.DropNSpawn") others.Add(o);
                if (dgp != null && dgp.Owners.Contains("sighsorry.DropNSpawn"))
                {
                    Type dns = AccessTools.TypeByName("DropNSpawn.SpawnerManager");
                    dnsBegin = dns == null
                        ? null
                        : AccessTools.Method(dns, "TryBeginDerivedLocationSpawnContext",
                            new Type[] { typeof(DungeonGenerator) });
                    dnsEnd = dns == null
                        ? null
                        : AccessTools.Method(dns, "EndLocationSpawnContext");
                    if (dnsBegin == null || dnsEnd == null)
                        others.Add("sighsorry.DropNSpawn(context API not found)");
                    else
                        Log("DungeonGenerator.Spawn is patched by DropNSpawn: its location-spawn context will be pushed around spread PlaceRoom batches");
                }
                if (others.Count > 0)
                {
                    dgOk = false;
                    Log("DungeonGenerator.Spawn is patched by " + string.Join(",", others) +
                        " - dungeon spreading disabled");
                }
                else
                {
                    // Every reflected member must resolve; a missing one throws into the catch
                    // below, which clears dgOk.
                    placeRoom = AccessTools.DeclaredMethod(typeof(DungeonGenerator), "PlaceRoom",
                        new Type[]
                        {
                            typeof(DungeonDB.RoomData), typeof(Vector3), typeof(Quaternion),
                            typeof(RoomConnection), typeof(ZoneSystem.SpawnMode)
                        });
                    release = AccessTools.DeclaredMethod(typeof(DungeonGenerator),
                        "ReleaseHeldReferences");
                    Type rp = AccessTools.Inner(typeof(DungeonGenerator), "RoomPlacementData");
                    fRd = AccessTools.Field(rp, "m_roomData");
                    fPos = AccessTools.Field(rp, "m_position");
                    fRot = AccessTools.Field(rp, "m_rotation");
                    if (placeRoom == null || release == null || fRd == null || fPos == null ||
                        fRot == null) throw new Exception("dungeon members not found");
                    // RoomLoadedPre is ordered last among OnRoomLoaded prefixes.
                    h.Patch(AccessTools.DeclaredMethod(typeof(DungeonGenerator), "OnRoomLoaded"),
                        prefix: new HarmonyMethod(typeof(Plugin), "RoomLoadedPre")
                        { priority = Priority.Last });
                    // The load stagger is patched in its own try, so a failure here keeps
                    // placement spreading; the log lists every owner of LoadRoomPrefabsAsync.
                    try
                    {
                        // v1.5.0 model
                        h.Patch(
                            AccessTools.DeclaredMethod(typeof(DungeonGenerator),
                                "LoadRoomPrefabsAsync"),
                            prefix: new HarmonyMethod(typeof(Plugin), "LoadRoomsPre")
                            { priority = Priority.Last });
                        Patches rlp = Harmony.GetPatchInfo(
                            AccessTools.DeclaredMethod(typeof(DungeonGenerator),
                                "LoadRoomPrefabsAsync"));
                        Log("dungeon room-load stagger patch ok (enabled=" + DgStagger.Value +
                            ", inFlight=" + DgMaxLoads.Value + ", owners=" +
                            (rlp == null ? "-" : string.Join(",", rlp.Owners)) + ")");
                    }
                    catch (Exception e) { Log("dungeon room-load stagger patch failed: " + e.Message); }
                    Log("dungeon spread patch ok (enabled=" + DgSpread.Value + ", " +
                        DgBudgetMs.Value + " ms/frame)");
                }
            }
            catch (Exception e)
            {
                dgOk = false;
                Log("dungeon patch failed, vanilla dungeon spawning: " + e);
            }
            // First STATS report 60 s after startup.
            nextReport = 60f;
        }

        // ---- v1.5.0: serialize / prewarm / hold-frame / stagger ----
        static void DelayPost(int hash, ref bool __result)
        {
            // Harmony postfix on ZoneSystem.ShouldDelayProxyLocationSpawning(hash); setting
            // __result to true makes the location count as not ready yet, so its spawn is tried
            // again later. Calls made by Prewarm are left untouched. Before the player is settled
            // only the arrival cap applies; afterwards the spawn is held one frame after its asset
            // is ready, while a pre-instantiation is pending, and while something busy is going
            // on, with MaxDeferFrames bounding each run of delays.
            if (inPrewarm)
                return;
            // When the location is already delayed, its hold-frame entry is dropped so the asset
            // counts as newly ready once it is no longer delayed.
            if (__result)
            {
                locLoadedSeen.Remove(hash);
                return;
            }
            if (!LocSerialize.Value)
                return;
            try
            {
                if (!Settled())
                {
                    // Outside the settled phase the hold-frame table is dropped, so entries from
                    // the loading phase do not carry over.
                    locLoadedSeen.Clear();
                    // during the arrival screen only the per-frame location cap applies (bounded by MaxDeferFrames)
                    if (ArOn.Value && ArrivalOk() && locFrame == Time.frameCount &&
                        locCount >= Math.Max(1, LocMaxPF.Value) &&
                        locDeferRun < Math.Max(1, Math.Min(LocMaxDefer.Value, 120)))
                    {
                        // During an arrival screen the per-frame location cap is the only reason
                        // to delay, still limited to MaxDeferFrames (1..120) in a row; outside
                        // arrival the run is reset.
                        locDeferRun++;
                        sLocCapDelayed++;
                        __result = true;
                        return;
                    }
                    locDeferRun = 0;
                    return;
                }
                // NewFrame keeps spawnMs current for the budget test below even if
                // CreateObjectsPre has not run yet this frame.
                NewFrame();
                if (LocHoldFrame.Value)
                {
                    if (locLoadedSeen.Count > 512)
                        locLoadedSeen.Clear();
                    int t = Time.frameCount;
                    int seen;
                    // Hold one frame after the asset is first reported ready: the first call
                    // records the frame and delays, further calls in that frame also delay, and
                    // the first call in a later frame passes. Entries older than 120 frames are
                    // forgotten and the table is cleared above 512 entries. Example: ready first
                    // in frame 900, delayed in 900, spawned from 901.
                    if (!locLoadedSeen.TryGetValue(hash, out seen))
                    {
                        locLoadedSeen[hash] = t;
                        sLocHeld++;
                        __result = true;
                        return;
                    }
                    if (seen == t)
                    {
                        __result = true;
                        return;
                    }
                    if (t - seen > 120)
                        locLoadedSeen.Remove(hash);
                }
                // v1.7.5: wait (bounded by MaxDeferFrames) while a heavy location's pre-instantiate is still in flight
                if (LocPreInst != null && LocPreInst.Value && PreInstPending(hash) &&
                    locDeferRun < Math.Max(1, Math.Min(LocMaxDefer.Value, 120)))
                {
                    // Wait for a heavy location's clone while fewer than MaxDeferFrames
                    // consecutive delays have happened; after that this reason no longer delays,
                    // and LocInstantiate falls back to a synchronous instantiate if no clone is
                    // ready.
                    locDeferRun++;
                    sLocDelayed++;
                    __result = true;
                    return;
                }
                // atCap: LocationMaxPerFrame spawns already happened this frame. slowPrev: the
                // last frame's unscaled delta exceeded LocationDeferIfFrameOverMs, with 0 turning
                // that test off. The counters record which of the two applied, cap first.
                bool atCap = locFrame == Time.frameCount && locCount >= Math.Max(1, LocMaxPF.Value);
                bool slowPrev = LocOverMs.Value > 0f &&
                                Time.unscaledDeltaTime * 1000f > LocOverMs.Value;
                if (atCap)
                    sLocCapDelayed++;
                else if (slowPrev)
                    sLocSlowFrameDelayed++;
                bool busy = locPendingAct.Count > 0 || locPendingSnap.Count > 0 || atCap ||
                            dgActive > 0 || spawnMs > LocBudgetMs.Value ||
                            zoneFrame == Time.frameCount || slowPrev || HeavyBusyOther("location");
                if (!busy)
                {
                    locDeferRun = 0;
                    return;
                }
                // After MaxDeferFrames consecutive delays one spawn is forced; locCount goes to 0
                // for this frame so LocPost counts it as the frame's first. Example: with 30, the
                // 31st consecutive busy call passes.
                if (locDeferRun >= Math.Max(1, Math.Min(LocMaxDefer.Value, 120)))
                {
                    locDeferRun = 0;
                    sLocForced++;
                    locFrame = Time.frameCount;
                    locCount = 0;
                    return;
                } // accepting a paced one per frame
                // The run counts delayed calls, not frames; several calls in one frame each add
                // one.
                locDeferRun++;
                sLocDelayed++;
                __result = true;
            }
            catch { }
        }

        /// <summary>
        /// Harmony prefix on ZNetScene.RemoveObjects with the current near and distant lists. It
        /// first lets LocKeepAlive mark edge locations to keep, then removes entries from the
        /// private m_instances table whose view is destroyed or has no ZDO. Each step logs and
        /// swallows its own exceptions, so the original still runs.
        /// </summary>
        static void RemoveObjectsPre(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
        {
            try { LocKeepAlive(currentNearObjects, currentDistantObjects); }
            catch (Exception e) { Log("location hysteresis threw: " + e.Message); }
            try
            {
                if (fInst == null)
                    fInst = AccessTools.Field(typeof(ZNetScene), "m_instances");
                Dictionary<ZDO, ZNetView> instances = fInst?.GetValue(__instance) as Dictionary<ZDO, ZNetView>;
                if (instances == null)
                    return;
                rmDead.Clear();
                foreach (KeyValuePair<ZDO, ZNetView> kv in instances)
                    if (kv.Value == null || kv.Value.GetZDO() == null)
                        rmDead.Add(kv.Key);
                if (rmDead.Count == 0)
                    return;
                foreach (ZDO z in rmDead)
                    instances.Remove(z);
                sRmPurged += rmDead.Count;
                Log("ZNetScene.RemoveObjects guard: purged " + rmDead.Count + " dead instance(s) (total " + sRmPurged + ")");
            }
            catch (Exception e) { Log("RemoveObjects guard failed: " + e.Message); }
        }

        /// <summary>
        /// Called from CoPost for each created object; records the view of a LocationProxy so
        /// LocKeepAlive can follow it, ignoring other prefabs and views already tracked.
        /// </summary>
        static void TrackProxy(ZDO zdo, GameObject go)
        {
            if (go == null || zdo == null || zdo.GetPrefab() != proxyHash)
                return;
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv == null || !proxySet.Add(nv))
                return;
            proxies.Add(nv);
        }

        /// <summary>
        /// Keeps location proxies loaded for a while after they leave the loaded area. Every ZDO in
        /// the near and distant lists, and each kept proxy's ZDO, is stamped with this frame's byte
        /// mark (frameCount &amp; 255); a tracked proxy whose ZDO lacks the mark has left the
        /// lists. It is kept for KeepLoadedSec while ZonesWithinRadius places its sector within the
        /// simulation distance plus KeepExtraZones of the reference zone, then released, untracked
        /// and its release time recorded for SuppressReload. Example: with 30 s, a proxy leaving at
        /// t = 100 is released at the first pass at or after t = 130.
        /// </summary>
        static void LocKeepAlive(List<ZDO> near, List<ZDO> dist)
        {
            if (proxies.Count == 0 || HyOn == null)
                return;
            // Outside the settled phase, or with hysteresis off, the loop below only prunes dead
            // and duplicate views and keeps nothing.
            bool active = HyOn.Value && HyKeepSec.Value > 0f && Settled() && ZoneSystem.instance != null && ZNet.instance != null;
            byte mark = (byte)(Time.frameCount & 255);
            float now = Time.unscaledTime;
            Vector2s zone = default(Vector2s);
            int radius = 0;
            if (active)
            {
                if (near != null)
                    for (int i = 0; i < near.Count; i++)
                        near[i].TempRemoveEarmark = mark;
                if (dist != null)
                    for (int i = 0; i < dist.Count; i++)
                        dist[i].TempRemoveEarmark = mark;
                zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
                radius = ZNet.instance.GetSyncedSimulationDistance().TotalSimulationDistance + Math.Max(0, HyExtra.Value);
            }
            int f = Time.frameCount;
            if (kaFrame != f)
            {
                kaFrame = f;
                keptNow.Clear();
            }
            kaSeen.Clear();
            kaPos.Clear();
            kaNew.Clear();
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = proxies.Count - 1; i >= 0; i--)
            {
                ZNetView nv = proxies[i];
                ZDO z = nv != null ? nv.GetZDO() : null;
                if (z == null)
                {
                    proxySet.Remove(nv);
                    proxies.RemoveAt(i);
                    continue;
                }
                // A second view for a ZDO already seen in this pass is dropped, so one view per
                // ZDO stays tracked.
                if (!kaSeen.Add(z))
                {
                    proxySet.Remove(nv);
                    proxies.RemoveAt(i);
                    sLocDupTracked++;
                    continue;
                }
                if (!active)
                    continue;
                // A listed proxy resets its out-of-area timer, unless it carries the mark only
                // because this method kept it earlier in the same frame.
                if (z.TempRemoveEarmark == mark)
                {
                    if (!keptNow.Contains(z))
                        proxyOutSince.Remove(z);
                    continue;
                }
                bool first = false;
                float since;
                if (!proxyOutSince.TryGetValue(z, out since))
                {
                    since = now;
                    proxyOutSince[z] = now;
                    first = true;
                }
                if (now - since < HyKeepSec.Value && ZoneSystem.instance.ZonesWithinRadius(zone, z.GetSector(), radius, true))
                {
                    z.TempRemoveEarmark = mark;
                    keptNow.Add(z);
                    sLocKeptFrames++;
                    if (first)
                    {
                        sLocKept++;
                        int loc = z.GetInt(ZDOVars.s_location, 0);
                        Vector3 p = z.GetPosition();
                        // Newly kept locations are keyed by location hash and rounded XZ position;
                        // a different ZDO with the same key in this pass is counted and logged as
                        // a same-position pair.
                        Vector3Int key = new Vector3Int(loc, Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.z));
                        ZDOID other;
                        if (kaPos.TryGetValue(key, out other) && other != z.m_uid)
                        {
                            sLocSamePos++;
                            if (LogSlow.Value)
                                Log("WARN two location ZDOs at the same position: " + LocName(loc) + " " + other.ToString() +
                                    " and " + z.m_uid.ToString() + " at " + p.x.ToString("0") + "," + p.z.ToString("0"));
                        }
                        else
                            kaPos[key] = z.m_uid;
                        kaNew.Add(LocName(loc) + " [" + z.m_uid.ToString() + " @" + p.x.ToString("0") + "," + p.z.ToString("0") + "]");
                    }
                }
                else
                {
                    proxyOutSince.Remove(z);
                    proxySet.Remove(nv);
                    proxies.RemoveAt(i);
                    sLocUnloaded++;
                    // The release table is cleared wholesale above 4096 entries, together with its
                    // suppression set.
                    if (proxyUnloadedAt.Count > 4096)
                    {
                        proxyUnloadedAt.Clear();
                        proxySuppressedOnce.Clear();
                    }
                    proxyUnloadedAt[z.m_uid] = now;
                    proxySuppressedOnce.Remove(z.m_uid);
                }
            }
            if (kaNew.Count > 0 && LogSlow.Value)
                Log("location(s) kept loaded at area edge (hysteresis): " + kaNew.Count + " -> " + string.Join(", ", kaNew));
            if (proxyOutSince.Count > 1024)
                proxyOutSince.Clear();
        }

        /// <summary>
        /// Decides whether a LocationProxy ZDO that LocKeepAlive released stays uncreated for now.
        /// It returns false and forgets the entry once the cooldown has passed, the player is not
        /// settled, or the ZDO is within AlwaysReloadWithinMeters on XZ; otherwise creation is
        /// skipped for this pass. Example: cooldown 10 s, released at t = 200, player 300 m away at
        /// t = 205: skipped; at t = 210 it is created normally. The suppression is counted and
        /// logged once per release.
        /// </summary>
        static bool SuppressReload(ZDO z, Vector3 rp)
        {
            if (proxyUnloadedAt.Count == 0 || z.GetPrefab() != proxyHash || !HyOn.Value)
                return false;
            float at;
            if (!proxyUnloadedAt.TryGetValue(z.m_uid, out at))
                return false;
            float ago = Time.unscaledTime - at;
            if (ago >= HyCooldown.Value || !Settled())
            {
                proxyUnloadedAt.Remove(z.m_uid);
                proxySuppressedOnce.Remove(z.m_uid);
                return false;
            }
            Vector3 d = z.GetPosition() - rp;
            d.y = 0f;
            if (d.sqrMagnitude <= HyClose.Value * HyClose.Value)
            {
                proxyUnloadedAt.Remove(z.m_uid);
                proxySuppressedOnce.Remove(z.m_uid);
                return false;
            }
            if (proxySuppressedOnce.Add(z.m_uid))
            {
                sLocSuppressed++;
                if (LogSlow.Value)
                    Log("location re-spawn suppressed (hysteresis, unloaded " + ago.ToString("0.0") + " s ago, " +
                        d.magnitude.ToString("0") + " m away): " + LocName(z.GetInt(ZDOVars.s_location, 0)));
            }
            return true;
        }

        /// <summary>
        /// Harmony prefix on LocationProxy.SpawnLocation. A proxy that already holds an instance
        /// does not spawn again: its needs-spawn flag is cleared, success is reported and the
        /// original is skipped. Otherwise, or when the accessors are missing or throw, the original
        /// runs.
        /// </summary>
        static bool ProxySpawnPre(LocationProxy __instance, ref bool __result)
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

        /// <summary>
        /// Finalizer on SpawnProxyLocation: restores the split state on every exit and passes any
        /// exception on unchanged.
        /// </summary>
        static Exception LocFin(Exception __exception)
        {
            LocRestore();
            return __exception;
        }

        /// <summary>
        /// Harmony postfix on SpawnProxyLocation. It restores the asset, counts the spawn toward
        /// this frame's location cap (restarting the count on a new frame) and reads the duration
        /// measured since LocPre. Only unsplit spawns update locLastMs, because a split spawn's
        /// time leaves out the activation done on later frames.
        /// </summary>
        static void LocPost(int hash)
        {
            bool split = locDeferNext;
            LocRestore();
            locSw.Stop();
            if (locFrame != Time.frameCount)
                locCount = 0;
            locCount++;
            locFrame = Time.frameCount;
            sLocSpawns++;
            double ms = locSw.Elapsed.TotalMilliseconds;
            if (!split)
                locLastMs[hash] = ms;
            // A split spawn under 8 ms is tagged in the log as pre-instantiated or light.
            if (split && LogSlow.Value)
                Log("location split: " + LocName(hash) + " instantiate " + ms.ToString("0.0") + " ms, activation next frame" + (ms < 8.0 ? " (pre-inst or light)" : ""));
            string maxName = null;
            if (ms > sLocMax)
            {
                sLocMax = ms;
                maxName = LocName(hash);
                sLocMaxName = maxName;
            }
            if (LogSlow.Value && ms > ListObjMs.Value)
                Log("SLOW location " + (maxName ?? LocName(hash)) + " " + ms.ToString("0.0") + " ms (" + (InGame() ? "world" : "loading") +
                    ", spawn this frame " + spawnMs.ToString("0.0") + " ms, dt " + (Time.unscaledDeltaTime * 1000f).ToString("0") + " ms)");
        }

        /// <summary>
        /// Starts work for location proxies that are queued but not yet created, in the settled
        /// phase or during an arrival screen. Each location hash is handled once per 10 s window:
        /// the game's ShouldDelayProxyLocationSpawning is called directly, with inPrewarm set so
        /// DelayPost leaves it alone. A delayed answer is logged as a prewarm request; otherwise an
        /// asynchronous pre-instantiation is tried.
        /// </summary>
        static void Prewarm(List<ZDO> l)
        {
            if (l == null || !LocPrewarm.Value || (!Settled() && !ArrivalOk()))
                return;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null)
                return;
            if (Time.unscaledTime > nextPrewarmClear)
            {
                prewarmed.Clear();
                nextPrewarmClear = Time.unscaledTime + 10f;
            }
            for (int i = 0; i < l.Count; i++)
            {
                ZDO z = l[i];
                if (z == null || z.Created || z.GetPrefab() != proxyHash)
                    continue;
                int loc = z.GetInt(ZDOVars.s_location, 0);
                if (loc == 0 || !prewarmed.Add(loc))
                    continue;
                inPrewarm = true;
                bool delayed;
                try { delayed = zs.ShouldDelayProxyLocationSpawning(loc); }
                catch { delayed = false; }
                finally { inPrewarm = false; }
                try
                {
                    if (delayed)
                    {
                        sLocPrewarm++;
                        Log("location prewarm requested: " + LocName(loc));
                    }
                    else
                        TryStartPreInst(loc);
                }
                catch { }
            }
        }

        /// <summary>
        /// Harmony prefix on ZoneSystem.SpawnZone, acting only in client mode once settled. It
        /// takes the first reason to postpone: a zone or a location spawn in this or the previous
        /// frame, an active dungeon load or spread, a spent object budget this or last frame, a
        /// previous frame slower than PostponeIfLastFrameOverMs, or another heavy job; with no
        /// reason it must still win the 'zone' slot. Postponing skips the original with a false
        /// result and a null root.
        /// </summary>
        static bool ZonePre(ZoneSystem.SpawnMode mode, ref GameObject root, ref bool __result)
        {
            if (!ZoneThrottle.Value || mode != ZoneSystem.SpawnMode.Client)
                return true;
            try
            {
                if (!Settled())
                {
                    zoneDefer = 0;
                    return true;
                }
                NewFrame();
                int f = Time.frameCount;
                string why = zoneFrame >= f - 1 ? "zoneLastFrame"
                    : locFrame >= f - 1 ? "location"
                    : dgActive > 0 || dgLoading > 0 ? "dungeon"
                    : spawnMs > BudgetMs.Value || prevSpawnMs > BudgetMs.Value ? "objBudget"
                    : Time.unscaledDeltaTime * 1000f > ZoneHeavyMs.Value ? "heavyFrame"
                    : HeavyBusyOther("zone") ? "heavyJob"
                    : null;
                if (why == null && !TryClaimHeavy("zone"))
                    why = "heavyJob";
                // After ZoneMaxDefer consecutive postponements (clamped to 1..60) the zone spawns
                // anyway. Example: with 10, the eleventh consecutive attempt goes through.
                if (why == null || zoneDefer >= Math.Max(1, Math.Min(ZoneMaxDefer.Value, 60)))
                {
                    zoneDefer = 0;
                    return true;
                }
                // Only the first postponement of a run is logged; heavy-frame and heavy-job
                // reasons add the most expensive job of the last recorded frame.
                if (zoneDefer == 0 && LogSlow.Value)
                {
                    string extra = "";
                    if (why == "heavyFrame" || why == "heavyJob")
                        extra = " owner=" + prevHfName + "/" + prevHfOwner + " " + prevHfMs.ToString("0.0") + "ms" + (heavyJobWhy != "-" ? " job=" + heavyJobWhy : "");
                    Log("zone spawn postponed (" + why + ", dt " + (Time.unscaledDeltaTime * 1000f).ToString("0") + " ms" + extra + ")");
                }
                zoneDefer++;
                sZoneDeferred++;
                root = null;
                __result = false;
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Harmony postfix on SpawnZone; only a successful client-mode spawn sets zoneFrame.
        /// </summary>
        static void ZonePost(ZoneSystem.SpawnMode mode, bool __result)
        {
            if (__result && mode == ZoneSystem.SpawnMode.Client)
            {
                zoneFrame = Time.frameCount;
                sZones++;
            }
        }

        /// <summary>
        /// SoftEntry dungeon handling applies whenever it is on and the player is in game, without
        /// waiting for the settle grace.
        /// </summary>
        static bool SoftDungeon()
        {
            try { return DgSoftEntry != null && DgSoftEntry.Value && InGame(); }
            catch { return false; }
        }

        /// <summary>
        /// Harmony prefix on DungeonGenerator.LoadRoomPrefabsAsync that replaces the all-at-once
        /// room loads with StaggerLoads when staggering or SoftEntry applies; staggering without
        /// SoftEntry waits for the settle grace. The generator is marked as loading in its zone if
        /// it is not already, and m_roomsToLoad is set to the room count before the coroutine
        /// starts. No rooms, no held-reference list, no ZDO or an exception leaves the original to
        /// run.
        /// </summary>
        static bool LoadRoomsPre(DungeonGenerator __instance)
        {
            if (!DgStagger.Value && !SoftDungeon())
                return true;
            if (!SoftDungeon() && !Settled())
                return true;
            try
            {
                Array rooms = loadedRooms(__instance);
                if (rooms == null || rooms.Length == 0)
                    return true;
                if (onRoomLoaded == null)
                    onRoomLoaded = AccessTools.MethodDelegate<Action<DungeonGenerator, SoftReferenceableAssets.AssetID, SoftReferenceableAssets.LoadResult>>(
                        AccessTools.DeclaredMethod(typeof(DungeonGenerator), "OnRoomLoaded"));
                if (heldRefs(__instance) == null)
                    return true;
                ZLog.Log("Loading room prefabs asynchronously (SpawnBudget staggered)");
                if (dgLoadingZdo(__instance) == null)
                {
                    ZDO z = dgNview(__instance)?.GetZDO();
                    if (z == null)
                        return true;
                    dgLoadingZdo(__instance) = z;
                    ZoneSystem.instance.SetLoadingInZone(z);
                }
                roomsToLoad(__instance) = rooms.Length;
                inst.StartCoroutine(StaggerLoads(__instance, rooms));
                return false;
            }
            catch (Exception e)
            {
                Log("dungeon stagger setup failed, vanilla: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Issues a dungeon's room loads over several frames, in array order. A room whose asset
        /// was already started is issued freely; a new asset waits while the in-flight count or
        /// this frame's new issues reach the limit (1 under SoftEntry, else MaxRoomLoadsInFlight),
        /// and each frame stops at SoftEntryWallMs. From frame 600 on the asset limit no longer
        /// holds. Example with limit 1 and rooms A, A, B: the first frame issues both A rooms, and
        /// B waits for a later frame in which A's load has completed.
        /// </summary>
        static IEnumerator StaggerLoads(DungeonGenerator dg, Array rooms)
        {
            dgLoading++;
            Stopwatch wall = Stopwatch.StartNew();
            string name = dg.name;
            int n = rooms.Length;
            int i = 0;
            int frames = 0;
            int uniq = 0;
            int inFlight = 0;
            double frameMaxMs = 0;
            HashSet<SoftReferenceableAssets.AssetID> started = new HashSet<SoftReferenceableAssets.AssetID>();
            try
            {
                while (i < n)
                {
                    if (dg == null)
                    {
                        Log("dungeon stagger aborted (generator destroyed): " + name);
                        yield break;
                    }
                    // Under SoftEntry the coroutine yields a frame while another kind of heavy job
                    // holds the slot, and claims the slot otherwise.
                    if (SoftDungeon() && HeavyBusyOther("dungeon"))
                    {
                        yield return null;
                        continue;
                    }
                    if (SoftDungeon())
                        TryClaimHeavy("dungeon");
                    frames++;
                    int issued = 0;
                    Stopwatch sw = Stopwatch.StartNew();
                    double wallMs = (DgSoftEntry != null && DgSoftEntry.Value) ? DgWallMs.Value : 9999.0;
                    while (i < n)
                    {
                        SoftReferenceableAssets.SoftReference<GameObject> prefab = ((DungeonDB.RoomData)fRd.GetValue(rooms.GetValue(i))).m_prefab;
                        bool isNew = !started.Contains(prefab.m_assetID);
                        int maxLoads = SoftDungeon() ? 1 : DgMaxLoads.Value;
                        if (isNew && (inFlight >= maxLoads || issued >= maxLoads) && frames < 600)
                            break;
                        if (sw.Elapsed.TotalMilliseconds >= wallMs)
                            break;
                        if (isNew)
                        {
                            started.Add(prefab.m_assetID);
                            uniq++;
                            inFlight++;
                            issued++;
                        }
                        DungeonGenerator gen = dg;
                        bool counted = isNew;
                        // Each room's reference joins the generator's held references before its
                        // load starts.
                        heldRefs(dg).Add(prefab);
                        i++;
                        // The callback lowers inFlight once for a counted (new-asset) request and
                        // then forwards to OnRoomLoaded, which keeps the generator's own
                        // completion handling.
                        prefab.LoadAsync(new SoftReferenceableAssets.LoadedHandler((SoftReferenceableAssets.AssetID id, SoftReferenceableAssets.LoadResult res) =>
                        {
                            if (counted)
                            {
                                counted = false;
                                inFlight--;
                            }
                            onRoomLoaded(gen, id, res);
                        }));
                        // A destroyed generator, which compares equal to null, ends the coroutine;
                        // dgLoading is still decremented in finally.
                        if (dg == null)
                            yield break;
                    }
                    if (sw.Elapsed.TotalMilliseconds > frameMaxMs)
                        frameMaxMs = sw.Elapsed.TotalMilliseconds;
                    if (i < n)
                        yield return null;
                }
                sDgStaggered++;
                if (frameMaxMs > sDgStaggerWall)
                    sDgStaggerWall = frameMaxMs;
                Log("dungeon room loads staggered: " + name + " rooms=" + n + " uniquePrefabs=" + uniq + " issueFrames=" + frames +
                    " wallTotal=" + wall.ElapsedMilliseconds + "ms frameMax=" + frameMaxMs.ToString("0") + "ms");
            }
            finally { dgLoading--; }
        }

        // ---- v1.4.0: dungeon rooms spread over frames (client, while in-game, opt-in) ----
        static bool RoomLoadedPre(DungeonGenerator __instance, SoftReferenceableAssets.LoadResult result)
        {
            // Harmony prefix on DungeonGenerator.OnRoomLoaded. With dgOk, spreading or SoftEntry
            // on and the player in game, the successful completion of the last outstanding load
            // (m_roomsToLoad at most 1) is taken over: the counter is set to 0 and SpreadSpawn
            // places the rooms over several frames instead of the original placing them at once.
            // Earlier completions and failed loads run the original.
            if (!dgOk || (!DgSpread.Value && !SoftDungeon()))
                return true;
            try
            {
                if (!InGame() || result != SoftReferenceableAssets.LoadResult.Succeeded || __instance == null || __instance.gameObject == null)
                    return true;
                if (roomsToLoad(__instance) > 1)
                    return true;
                Array rooms = loadedRooms(__instance);
                if (rooms == null)
                    return true;
                roomsToLoad(__instance) = 0;
                inst.StartCoroutine(SpreadSpawn(__instance, rooms));
                return false;
            }
            catch (Exception e)
            {
                Log("dungeon spread setup failed, vanilla: " + e);
                return true;
            }
        }

        /// <summary>
        /// Places the loaded rooms across frames through the reflected PlaceRoom with no connection
        /// and client spawn mode. Each frame places at least one room and continues while the
        /// frame's time is under RoomBudgetMs, also under SoftEntryWallMs when SoftEntry is on.
        /// Example: an 8 ms budget and rooms of 3 ms each give three rooms per frame, the third
        /// ending at 9 ms. Afterwards it snaps to ground, clears m_loadedRooms and releases the
        /// held references.
        /// </summary>
        static IEnumerator SpreadSpawn(DungeonGenerator dg, Array rooms)
        {
            dgActive++;
            sDungeons++;
            int i = 0;
            int n = rooms.Length;
            Stopwatch sw = new Stopwatch();
            string name = dg.name;
            Stopwatch total = Stopwatch.StartNew();
            int frames = 0;
            try
            {
                Log("dungeon spread start: " + name + " rooms=" + n);
                while (i < n)
                {
                    if (dg == null)
                    {
                        sDgAborted++;
                        Log("dungeon spread aborted (generator destroyed): " + name);
                        yield break;
                    }
                    if (SoftDungeon() && HeavyBusyOther("dungeon"))
                    {
                        yield return null;
                        continue;
                    }
                    if (SoftDungeon())
                        TryClaimHeavy("dungeon");
                    sw.Restart();
                    frames++;
                    sDgFrames++;
                    // When the other mod's context API resolved, its context wraps each batch and
                    // is ended in finally only if begin returned true.
                    bool ctx = false;
                    try
                    {
                        if (dnsBegin != null)
                            ctx = (bool)dnsBegin.Invoke(null, new object[] { dg });
                    }
                    catch (Exception e) { Log("DropNSpawn context begin threw: " + e.Message); }
                    try
                    {
                        do
                        {
                            object room = rooms.GetValue(i++);
                            // A room whose placement throws is logged and skipped; the rest are
                            // still placed.
                            try
                            {
                                placeRoom.Invoke(dg, new object[] { fRd.GetValue(room), fPos.GetValue(room), fRot.GetValue(room), null, ZoneSystem.SpawnMode.Client });
                            }
                            catch (Exception e) { Log("PlaceRoom threw (room " + (i - 1) + "): " + e); }
                            if (i >= n)
                                break;
                        } while (sw.Elapsed.TotalMilliseconds < ((DgSoftEntry != null && DgSoftEntry.Value) ? Math.Min(DgBudgetMs.Value, DgWallMs.Value) : DgBudgetMs.Value));
                    }
                    finally
                    {
                        if (ctx)
                        {
                            try { dnsEnd.Invoke(null, null); }
                            catch { }
                        }
                    }
                    double ms = sw.Elapsed.TotalMilliseconds;
                    if (ms > sDgMaxFrame)
                        sDgMaxFrame = ms;
                    if (i < n)
                        yield return null;
                }
                if (dg == null)
                {
                    sDgAborted++;
                    yield break;
                }
                bool snapCtx = false;
                try
                {
                    if (dnsBegin != null)
                        snapCtx = (bool)dnsBegin.Invoke(null, new object[] { dg });
                }
                catch { }
                try { SnapToGround.SnappAll(); }
                finally
                {
                    if (snapCtx)
                    {
                        try { dnsEnd.Invoke(null, null); }
                        catch { }
                    }
                }
                // m_loadedRooms is cleared before ReleaseHeldReferences runs.
                loadedRooms(dg) = null;
                try { release.Invoke(dg, null); }
                catch (Exception e) { Log("ReleaseHeldReferences threw: " + e); }
                Log("dungeon spread done: " + name + " rooms=" + n + " frames=" + frames + " wall=" + total.ElapsedMilliseconds + "ms");
            }
            finally { dgActive--; }
        }

        /// <summary>
        /// Per-prefab creation statistics for the STATS report: count and total for all creations,
        /// the same for loading-screen creations, and the single worst time.
        /// </summary>
        class PStat
        {
            public int hash;
            public string name;
            public int n,
                nLoad;
            public double total,
                totalLoad,
                max;
        }

        /// <summary>
        /// Times one Create call so an object costing more than the whole BudgetMs on its own is
        /// counted.
        /// </summary>
        static readonly System.Diagnostics.Stopwatch objSw = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Reusable sort buffers for the near and distant passes, cleared after each use.
        /// </summary>
        static readonly List<ZDO> tmp = new List<ZDO>();
        static readonly List<ZDO> tmpD = new List<ZDO>();
        /// <summary>
        /// Empty list assigned to CreateObjects' list parameters after the budgeted pass.
        /// </summary>
        static readonly List<ZDO> empty = new List<ZDO>();
        /// <summary>
        /// Consecutive deferrals per heightmap, read by HmPre to force a rebuild after HmMaxDefer;
        /// Report prunes destroyed keys.
        /// </summary>
        static readonly Dictionary<Heightmap, int> deferred =
            new Dictionary<Heightmap, int>();
        /// <summary>
        /// Near order: Cmp wrapped as a Comparison; distant order: squared XZ distance only.
        /// </summary>
        static readonly Comparison<ZDO> cmp = new Func<ZDO, ZDO, int>(Cmp).Invoke;
        static readonly Comparison<ZDO> cmpD = (x, y) => x.m_tempSortValue.CompareTo(y.m_tempSortValue);
        /// <summary>
        /// locFrame is the frame of the last location spawn or forced pass and gates the per-frame
        /// cap and the zone throttle.
        /// </summary>
        static int locFrame = -1;
        static readonly System.Diagnostics.Stopwatch locSw = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Location hash to the frame its asset was first reported ready, for the one-frame hold.
        /// </summary>
        static readonly Dictionary<int, int> locLoadedSeen = new Dictionary<int, int>();
        static string sLocMaxName = "-";
        /// <summary>
        /// Last unsplit spawn duration per location hash, written by LocPost and read by IsHeavy.
        /// </summary>
        static readonly Dictionary<int, double> locLastMs = new Dictionary<int, double>();

        /// <summary>
        /// In-flight asynchronous clones keyed by location hash; TryStartPreInst keeps at most one.
        /// </summary>
        static readonly Dictionary<int, AsyncInstantiateOperation<GameObject>> preOps =
            new Dictionary<int, AsyncInstantiateOperation<GameObject>>();

        /// <summary>
        /// Finished, prepared clones waiting for their location's spawn; at most eight.
        /// </summary>
        static readonly Dictionary<int, GameObject> preReady = new Dictionary<int, GameObject>();

        /// <summary>
        /// Position where asynchronous clones are created before TryTakePreInst moves them.
        /// </summary>
        static readonly Vector3 prePark = new Vector3(0f, -9000f, 0f);

        static readonly List<int> tmpPreKeys = new List<int>();
        /// <summary>
        /// Most expensive heavy job of the current and of the previously recorded frame, kept by
        /// NoteHeavyCandidate.
        /// </summary>
        static int prevHfFrame = -1;
        static string prevHfName = "-";
        static string prevHfOwner = "-";
        static double prevHfMs;
        static int curHfFrame = -1;
        static string curHfName = "-";
        static string curHfOwner = "-";
        static double curHfMs;

        /// <summary>
        /// ZDOs with the larger Type value come first; within a Type, the smaller m_tempSortValue
        /// (squared distance, filled by the near pass) wins.
        /// </summary>
        static int Cmp(ZDO x, ZDO y)
        { return x.Type == y.Type ? x.m_tempSortValue.CompareTo(y.m_tempSortValue) : y.Type.CompareTo(x.Type); }

        /// <summary>
        /// Harmony prefix on CreateObject: pushes the start time so nested calls each get their
        /// own. The stack is cleared above 16 entries, which limits growth if starts are pushed
        /// without a postfix popping them.
        /// </summary>
        static void CoPre()
        {
            if (coStart.Count > 16)
                coStart.Clear();
            coStart.Push(coSw.Elapsed.TotalMilliseconds);
        } // reentrancy guard (depth should be <= 1)

        /// <summary>
        /// Free-running clock started with the class; only differences of its elapsed time are
        /// used.
        /// </summary>
        static readonly Stopwatch coSw = Stopwatch.StartNew();
        static readonly Stack<double> coStart = new Stack<double>();
        static int coFrame = -1;
        /// <summary>
        /// Loading-screen and post-load tail counters for the STATS report.
        /// </summary>
        static int sLoadFrames,
            sLoadObjs,
            sTails,
            sTailFrames,
            sTailHit;
        static double sLoadMax,
            sLoadTotal,
            sTailMax;

        // telemetry: total create time, frame max, and whether it happened while loading (the black screen)
        static void CoPost(ZNetScene __instance, ZDO zdo, GameObject __result)
        {
            // Harmony postfix on CreateObject. It pops the matching start time and tracks location
            // proxies for every call, but only the outermost call records statistics, since its
            // time already includes nested creations. Loading-screen time is summed per frame to
            // find the worst loading frame. With LogSlowObjects on it updates per-prefab stats,
            // logs creations over ListObjectsOverMs, offers ones over 4 ms as heavy candidates,
            // and marks slow proxies' locations as heavy.
            if (coStart.Count == 0)
                return;
            double ms = coSw.Elapsed.TotalMilliseconds - coStart.Pop();
            try { TrackProxy(zdo, __result); }
            catch { }
            if (coStart.Count > 0)
                return;
            try
            {
                bool loading = !InGame();
                int f = Time.frameCount;
                if (loading)
                {
                    if (coFrame != f)
                    {
                        if (coFrame >= 0 && coFrameMs > sLoadMax)
                            sLoadMax = coFrameMs;
                        coFrame = f;
                        coFrameMs = 0;
                        sLoadFrames++;
                    }
                    coFrameMs += ms;
                    sLoadTotal += ms;
                    sLoadObjs++;
                }
                if (!LogSlow.Value || zdo == null)
                    return;
                int hash = zdo.GetPrefab();
                PStat s;
                if (!pstats.TryGetValue(hash, out s))
                {
                    string nm;
                    try
                    {
                        UnityEngine.GameObject go = __instance.GetPrefab(hash);
                        nm = go != null ? go.name : hash.ToString();
                    }
                    catch { nm = "?"; }
                    pstats[hash] = s = new PStat { hash = hash, name = nm };
                }
                s.n++;
                s.total += ms;
                if (loading)
                {
                    s.nLoad++;
                    s.totalLoad += ms;
                }
                if (ms > s.max)
                    s.max = ms;
                string owner = Owner(__instance, hash, s.name);
                if (ms > ListObjMs.Value)
                    Log("SLOW " + (loading ? "[loading] " : "[world] ") + s.name + " " +
                        ms.ToString("0.0") + " ms (" + owner + ")");
                if (ms > 4.0)
                    NoteHeavyCandidate(s.name, owner, ms);
                // A slow LocationProxy marks its location hash; any other slow prefab marks its
                // own prefab hash. The set is cleared once it passes 256 entries.
                if (LocProxySoftMs != null && ms > LocProxySoftMs.Value)
                {
                    if (hash == proxyHash)
                    {
                        int loc = zdo.GetInt(ZDOVars.s_location, 0);
                        if (loc != 0)
                            proxyHeavyHashes.Add(loc);
                    }
                    else
                    {
                        proxyHeavyHashes.Add(hash);
                    }
                    if (proxyHeavyHashes.Count > 256)
                        proxyHeavyHashes.Clear();
                }
            }
            catch { }
        }

        static readonly Dictionary<int, PStat> pstats = new Dictionary<int, PStat>();
        static readonly Dictionary<int, string> owners = new Dictionary<int, string>();
        static Dictionary<System.Reflection.Assembly, string> asmToMod;

        /// <summary>
        /// Attributes a prefab to whoever registered it, cached per hash. The assembly-to-plugin
        /// map is built once from the loaded plugins; the first component on the prefab whose type
        /// comes from a plugin assembly gives 'mod:' and the plugin name. Failing that, the first
        /// loaded non-scene asset bundle containing an asset of that name gives 'bundle:' and its
        /// name; otherwise 'vanilla', or '?' after an exception.
        /// </summary>
        static string Owner(ZNetScene zs, int hash,
            string name)
        { // who registered the prefab (or, failing that, who ships the asset)
            string o;
            if (owners.TryGetValue(hash, out o))
                return o;
            o = "vanilla";
            try
            {
                if (asmToMod == null)
                {
                    asmToMod = new Dictionary<System.Reflection.Assembly, string>();
                    foreach (
                        System.Collections.Generic.KeyValuePair<string,
                            BepInEx.PluginInfo> kv in
                        BepInEx.Bootstrap.Chainloader.PluginInfos)
                    {
                        try
                        {
                            Assembly a = kv.Value.Instance?.GetType().Assembly;
                            if (a != null && !asmToMod.ContainsKey(a))
                                asmToMod[a] = kv.Value.Metadata.Name;
                        }
                        catch { }
                    }
                }
                UnityEngine.GameObject prefab = zs.GetPrefab(hash);
                string c = null;
                if (prefab != null)
                {
                    Component[] cs = prefab.GetComponentsInChildren<Component>(true);
                    for (int i = 0; i < cs.Length && c == null; i++)
                    {
                        if (cs[i] == null)
                            continue;
                        string name2;
                        if (asmToMod.TryGetValue(cs[i].GetType().Assembly, out name2))
                            c = "mod:" + name2;
                    }
                }
                if (c == null)
                {
                    // fallback: any loaded bundle (non-scene) contains this asset name
                    foreach (UnityEngine.AssetBundle ab in
                        UnityEngine.AssetBundle.GetAllLoadedAssetBundles())
                    {
                        try
                        {
                            if (ab != null && !ab.isStreamedSceneAssetBundle && ab.Contains(name))
                            {
                                c = "bundle:" + ab.name;
                                break;
                            }
                        }
                        catch { }
                    }
                }
                if (c != null)
                    o = c;
            }
            catch { o = "?"; }
            owners[hash] = o;
            return o;
        }

        // v1.2.1: sliced heightmap rebuilds
        static readonly AccessTools.FieldRef<Heightmap, Mesh> collMesh =
            AccessTools.FieldRefAccess<Heightmap, Mesh>("m_collisionMesh");
        /// <summary>
        /// inLateRegen is set by HmPre around a sliced rebuild and inForce during ForceGenerateAll,
        /// so RegenPre does not divert the rebuilds those paths start.
        /// </summary>
        static bool inLateRegen,
            inForce;
        static int sRegenDeferred;

        // v1.3.0: the same deferral applies to the "terrain not built in place" regenerate paths
        // (TerrainComponent.Awake/OnDestroy, non-forced material swaps, re-enable, manual Poke(0))
        static void ForcePre()
        {
            // Harmony prefix on ForceGenerateAll; ForceFin clears the flag on every exit.
            inForce = true;
        }

        static Exception ForceFin(Exception __exception)
        {
            inForce = false;
            return __exception;
        }

        /// <summary>
        /// Harmony prefix on Heightmap.Regenerate. An already built (has a collision mesh), non-LOD
        /// heightmap outside ProtectRadius on XZ is not rebuilt now; m_doLateUpdate is set to 2 so
        /// the rebuild goes through CustomLateUpdate and HmPre's budget. Example: with
        /// ProtectRadius 96, a heightmap 100 m from the player is diverted and one 90 m away
        /// rebuilds at once. Any exception lets the original run.
        /// </summary>
        static bool RegenPre(Heightmap __instance)
        {
            if (inLateRegen || inForce || !HmEnabled.Value || !HmAllPaths.Value)
                return true;
            try
            {
                if (__instance.IsDistantLod || collMesh(__instance) == null || !InGame())
                    return true; // never defer distant LOD or the first build
                var pp = Player.m_localPlayer.transform.position;
                var hp = __instance.transform.position;
                float dx = pp.x - hp.x, dz = pp.z - hp.z;
                if (dx * dx + dz * dz <= HmProtect.Value * HmProtect.Value)
                    return true;
                __instance.m_doLateUpdate = 2; // hand it to the sliced late-update queue; no full rebuild now
                sRegenDeferred++;
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Harmony prefix on Heightmap.CustomLateUpdate; only a pending rebuild (m_doLateUpdate ==
        /// 2) in game is budgeted. It runs if within ProtectRadius, after HmMaxDefer deferrals, as
        /// the frame's first rebuild with spawn plus heightmap time under CombinedFrameBudgetMs, or
        /// while heightmap time is under HeightmapBudgetMs and the combined time under budget.
        /// Example with 10 and 4 ms: 7 ms of spawning allows the first rebuild; if it takes 5 ms,
        /// the next unprotected one waits. A skipped call leaves the flag as it was and counts a
        /// deferral.
        /// </summary>
        static bool HmPre(Heightmap __instance,
            out double __state)
        {
            // -1 tells HmPost the rebuild did not run.
            __state = -1;
            if (__instance.m_doLateUpdate != 2)
                return true;
            if (!HmEnabled.Value || !InGame())
                return true;
            NewFrame();
            deferred.TryGetValue(__instance, out int d);
            bool protect;
            // Without a player position the heightmap counts as protected.
            try
            {
                var pp = Player.m_localPlayer.transform.position;
                var hp = __instance.transform.position;
                float dx = pp.x - hp.x, dz = pp.z - hp.z;
                protect = (dx * dx + dz * dz) <= HmProtect.Value * HmProtect.Value;
            }
            catch { protect = true; }
            bool run = protect || d >= HmMaxDefer.Value
                                || (hmRuns == 0 && spawnMs + hmMs < FrameBudgetMs.Value)
                                || (hmMs < HmBudgetMs.Value &&
                                    spawnMs + hmMs < FrameBudgetMs.Value);
            if (!run)
            {
                deferred[__instance] = d + 1;
                sHmDeferrals++;
                return false;
            }
            if (d >= HmMaxDefer.Value && !protect)
                sHmForced++;
            if (d > 0)
                deferred.Remove(__instance);
            // The start time on frameSw goes to HmPost, and inLateRegen stops RegenPre from
            // diverting what this rebuild calls.
            __state = frameSw.Elapsed.TotalMilliseconds;
            inLateRegen = true;
            return true;
        }

        /// <summary>
        /// Clears inLateRegen on every path, then adds a run's duration to the frame and interval
        /// totals and logs rebuilds over 8 ms.
        /// </summary>
        static void HmPost(Heightmap __instance, double __state)
        {
            inLateRegen = false; // always clear
            if (__state < 0)
                return; // was deferred
            double dur = frameSw.Elapsed.TotalMilliseconds - __state;
            hmMs += dur;
            hmRuns++;
            sHmRuns++;
            sHmTotal += dur;
            if (dur > sHmMax)
                sHmMax = dur;
            if (dur > 8 && LogSlow.Value)
            {
                string where = "?";
                try
                {
                    where = __instance.transform.position.ToString("F0") +
                            (__instance.IsDistantLod ? " distantLOD" : "");
                }
                catch { }
                Log("SLOW heightmap rebuild " + dur.ToString("0.0") + " ms at " + where +
                    " (spawn this frame " + spawnMs.ToString("0.0") + " ms)");
            }
        }

        /// <summary>
        /// Writes the STATS block: interval counters, the top 15 prefabs by total creation time
        /// with owners, every prefab whose worst creation exceeded ListObjectsOverMs, and location,
        /// zone, dungeon, arrival and pressure figures. The headline is mirrored to the BepInEx log
        /// when enabled. Afterwards it zeroes the interval counters, clears per-prefab stats and
        /// drops destroyed heightmaps from the deferral table.
        /// </summary>
        static void Report()
        {
            var sb = new StringBuilder();
            sb.Append("STATS ").Append(ReportSec.Value.ToString("0")).Append("s inGame=")
                .Append(InGame()).Append(" objBudget=").Append(objOk ? "on" : "OFF")
                .Append(" | activeFrames=").Append(sActiveFrames).Append(" objs=")
                .Append(sObjs).Append(" budgetHitFrames=").Append(sBudgetHitFrames)
                .Append(" nearDeferred=").Append(sNearDeferred).Append(" prioExtra=")
                .Append(sPrio).Append(" combatFrames=").Append(sCombatFrames).Append(" distantSkips=")
                .Append(sDistantSkips)
                .Append(" maxFrameSpawn=").Append(sMaxSpawn.ToString("0.0")).Append("ms totalSpawn=")
                .Append(sSpawnTotal.ToString("0")).Append("ms singleObjOverBudget=").Append(sOverOne)
                .Append(" | heightmap runs=").Append(sHmRuns).Append(" avg=")
                .Append((sHmRuns > 0 ? sHmTotal / sHmRuns : 0).ToString("0.0")).Append("ms max=")
                .Append(sHmMax.ToString("0.0"))
                .Append("ms deferrals=").Append(sHmDeferrals).Append(" forcedAfterMaxDefer=")
                .Append(sHmForced).Append(" pendingDeferred=").Append(deferred.Count)
                .Append(" otherPathRegensSliced=").Append(sRegenDeferred)
                .Append("\n   loading-screen (vanilla speed): frames=").Append(sLoadFrames)
                .Append(" objs=").Append(sLoadObjs).Append(" totalCreate=")
                .Append(sLoadTotal.ToString("0"))
                .Append("ms maxFrameCreate=").Append(Math.Max(sLoadMax, coFrameMs).ToString("0.0"))
                .Append("ms | post-load tail (").Append(TailSec.Value.ToString("0"))
                .Append("s): entered=").Append(sTails).Append(" frames=").Append(sTailFrames)
                .Append(" budgetHit=").Append(sTailHit).Append(" maxFrameSpawn=")
                .Append(sTailMax.ToString("0.0")).Append("ms");
            ZNetScene zs = ZNetScene.instance;
            var sorted = new List<PStat>(pstats.Values);
            sorted.Sort((a, b) => b.total.CompareTo(a.total));
            if (sorted.Count > 0)
            {
                sb.Append(
                    "\n   top prefabs by total create time [n(loading)/totalMs(loading)/maxMs owner]:");
                for (int i = 0; i < sorted.Count && i < 15; i++)
                {
                    PStat s = sorted[i];
                    sb.Append("\n     ").Append(s.name).Append(" ").Append(s.n).Append("(")
                        .Append(s.nLoad).Append(")/")
                        .Append(s.total.ToString("0")).Append("(").Append(s.totalLoad.ToString("0"))
                        .Append(")/").Append(s.max.ToString("0.0")).Append(" ")
                        .Append(zs != null ? Owner(zs, s.hash, s.name) : "?");
                }
                var slow = sorted.FindAll(p => p.max > ListObjMs.Value);
                slow.Sort((a, b) => b.max.CompareTo(a.max));
                if (slow.Count > 0)
                {
                    sb.Append("\n   objects over ").Append(ListObjMs.Value.ToString("0"))
                        .Append(" ms (max):");
                    foreach (PStat p in slow)
                        sb.Append(" ").Append(p.name).Append(" ").Append(p.max.ToString("0.0")).Append(
                            " [").Append(zs != null ? Owner(zs, p.hash, p.name) : "?").Append("] |");
                }
            }
            sb.Append("\n   locations: spawned=").Append(sLocSpawns).Append(" maxMs=")
                .Append(sLocMax.ToString("0.0"))
                .Append(" delayedFrames=").Append(sLocDelayed).Append(" forced=").Append(sLocForced)
                .Append(
                    " | zones: spawned=").Append(sZones).Append(" postponed=").Append(sZoneDeferred)
                .Append(
                    " | dungeons spread=").Append(sDungeons).Append(" frames=").Append(sDgFrames)
                .Append(" maxFrameMs=").Append(sDgMaxFrame.ToString("0.0")).Append(" aborted=")
                .Append(sDgAborted).Append(" active=").Append(dgActive)
                .Append(" roomLoadsStaggered=").Append(sDgStaggered).Append(" maxStaggerWall=")
                .Append(sDgStaggerWall.ToString("0")).Append("ms")
                .Append(" | locHeld1Frame=").Append(sLocHeld).Append(" locPrewarm=")
                .Append(sLocPrewarm).Append(" locSplit=").Append(sLocSplit)
                .Append(" locPreInst=").Append(sLocPreInst).Append("/").Append(sLocPreInstUsed).Append(
                    "u/").Append(sLocPreInstSync).Append("sync maxLocName=").Append(sLocMaxName)
                .Append(" | locEdgeKept=").Append(sLocKept).Append(" locEdgeKeptFrames=")
                .Append(sLocKeptFrames).Append(" locRespawnSuppressed=").Append(sLocSuppressed)
                .Append(" locUnloaded=").Append(sLocUnloaded).Append(" locDupSpawnBlocked=")
                .Append(sLocDup).Append(" proxiesTracked=").Append(proxies.Count)
                .Append(" dupViewsDropped=").Append(sLocDupTracked).Append(" samePosZdos=")
                .Append(sLocSamePos)
                .Append(" locCapDelayed=").Append(sLocCapDelayed).Append(" locSlowFrameDelayed=")
                .Append(sLocSlowFrameDelayed)
                .Append("\n   arrival: entered=").Append(sArrEntered).Append(" frames=")
                .Append(sArrFrames).Append(" objs=").Append(sArrObjs).Append(" budgetHit=")
                .Append(sArrHit)
                .Append(" maxFrameSpawn=").Append(sArrMax.ToString("0.0")).Append("ms")
                .Append(" | pendDist=").Append(lastPendDist).Append(" stale=")
                .Append(lastPendDistStale).Append(" combat=")
                .Append(cmbIn);
            Log("location hysteresis " + ReportSec.Value.ToString("0") + "s: kept at edge=" + sLocKept +
                " suppressed re-spawns=" + sLocSuppressed + " unloaded=" + sLocUnloaded +
                " duplicate spawns blocked=" + sLocDup + " (enabled=" + HyOn.Value + ")");
            sLocSamePos = sLocDupTracked = sLocDup = sLocUnloaded = sLocSuppressed = sLocKeptFrames = sLocKept = 0;
            if (Mirror.Value)
            {
                try { BLog.LogInfo(sb.ToString().Split('\n')[0] + " | loc=" + sLocSpawns + "/" + sLocDelayed +
                                   "d maxLoc=" + sLocMax.ToString("0") + "ms(" + sLocMaxName + ") held=" +
                                   sLocHeld + " prewarm=" + sLocPrewarm + " zonesPostponed=" +
                                   sZoneDeferred + " dungeons=" + sDungeons + " dgMaxFrame=" +
                                   sDgMaxFrame.ToString("0.0") + "ms"); }
                catch { }
            }
            sLocPreInstSync = sLocPreInstUsed = sLocPreInst = sLocSplit = sLocPrewarm = sLocHeld = sDgStaggered = sDgAborted = sDgFrames = sDungeons =
                sZoneDeferred = sZones = sLocForced = sLocDelayed = sLocSpawns = 0;
            sDgStaggerWall = 0;
            sLocMaxName = "-";
            sLocMax = sDgMaxFrame = 0;
            Log(sb.ToString());
            pstats.Clear();
            sPrio = sCombatFrames = sHmRuns = sHmForced = sHmDeferrals = sDistantSkips = sNearDeferred =
                sBudgetHitFrames = sObjs = sActiveFrames = sOverOne = 0;
            sRegenDeferred = 0;
            sLoadFrames = sLoadObjs = sTails = sTailFrames = sTailHit = 0;
            sLoadTotal = sLoadMax = sTailMax = 0;
            coFrameMs = 0;
            sSpawnTotal = sMaxSpawn = sHmTotal = sHmMax = 0;
            // Destroyed heightmaps, whose keys compare equal to null, are collected first and
            // removed after the enumeration.
            var dead = new List<Heightmap>();
            foreach (var kv in deferred)
                if (kv.Key == null)
                    dead.Add(kv.Key);
            foreach (var d in dead)
                deferred.Remove(d);
        }

        /// <summary>
        /// Harmony owner IDs that CoPre is ordered before and CoPost after, so those owners'
        /// patches fall inside the measured time.
        /// </summary>
        static readonly string[] Others =
            new[]
            {
                "com.Fire.FiresGhettoNetworkMod", "vpf.ValheimPerformanceFixes.RenderTrim",
                "com.Skarif.ValheimPerformanceOverhaul_WATER"
            };

        /// <summary>
        /// phaseFrame and phaseIn cache InGame per frame; wasLoading detects the loading-to-game
        /// change, and tailUntil ends the post-load tail window.
        /// </summary>
        static int phaseFrame = -1;
        static bool wasLoading = true,
            phaseIn;
        static float tailUntil;
        /// <summary>
        /// prevSpawnMs is the previous frame's spawn time when frames are consecutive, read by
        /// ZonePre; coFrameMs sums loading-screen creation in the current loading frame.
        /// </summary>
        static double prevSpawnMs,
            coFrameMs;
        /// <summary>
        /// Time the player was first seen in game and present, or -1; Settled measures the grace
        /// from it.
        /// </summary>
        static float settledSince = -1f;

        /// <summary>
        /// Each frame finishes pre-instantiations and runs deferred location activation, then
        /// writes the report once its interval, at least 5 s, has elapsed.
        /// </summary>
        void Update()
        {
            try
            {
                PollPreInst();
                RunPendingLocActivation();
            }
            catch { }
            if (ReportSec == null)
                return;
            if (Time.realtimeSinceStartup < nextReport)
                return;
            nextReport = Time.realtimeSinceStartup + Mathf.Max(5f, ReportSec.Value);
            Report();
        }

        /// <summary>
        /// Writes every message with a millisecond timestamp to the plugin log; with
        /// MirrorToLogOutput on, only messages mentioning a patch or a throw, or starting with one
        /// of the listed prefixes, also go to the BepInEx log.
        /// </summary>
        static void Log(string s)
        {
            try { log?.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + s); }
            catch { }
            if (Mirror != null && Mirror.Value)
            {
                if (s.Contains("patch") || s.StartsWith("budget ENGAGED") || s.StartsWith("dungeon spread") ||
                    s.StartsWith("dungeon room loads") || s.StartsWith("dungeon stagger") || s.StartsWith("SLOW location") ||
                    s.StartsWith("DungeonGenerator") || s.Contains("threw"))
                {
                    try { BLog?.LogInfo(s); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Loading means no local player, a dead or teleporting one, or a loading screen that is
        /// active and at least 99% opaque.
        /// </summary>
        static bool Loading()
        {
            Player lp = Player.m_localPlayer;
            if (lp == null || lp.IsDead() || lp.IsTeleporting())
                return true;
            Hud hud = Hud.instance;
            return hud != null && hud.m_loadingScreen != null &&
                   hud.m_loadingScreen.gameObject.activeInHierarchy &&
                   hud.m_loadingScreen.alpha >= 0.99f;
        }

        /// <summary>
        /// In game means a client that is not loading; the answer is computed once per frame and
        /// cached. The first evaluation after loading ends opens the TailSeconds window and counts
        /// it.
        /// </summary>
        static bool InGame()
        {
            int f = Time.frameCount;
            if (f == phaseFrame)
                return phaseIn;
            phaseFrame = f;
            try
            {
                if (ZNet.instance == null || ZNet.instance.IsServer())
                {
                    phaseIn = false;
                    return false;
                }
                bool l = Loading();
                if (wasLoading && !l)
                {
                    tailUntil = Time.unscaledTime + TailSec.Value;
                    sTails++;
                }
                wasLoading = l;
                phaseIn = !l;
            }
            catch { phaseIn = false; }
            return phaseIn;
        }

        // 1.5.1: before the player has spawned / before the loading screen has been gone for a short grace,
        // heavy serialization, prewarm, room-load stagger and the zone throttle stay off.
        static bool Settled()
        {
            // Settled requires being in game with a local player for SettleGraceSec without
            // interruption; any call that finds otherwise restarts the grace. Example: with 10 s,
            // if the first in-game check happens at t = 50, Settled is true from t = 60, provided
            // no check in between saw loading.
            if (!InGame())
            {
                settledSince = -1f;
                return false;
            }
            try { if (Player.m_localPlayer == null) { settledSince = -1f; return false; } }
            catch { settledSince = -1f; return false; }
            float t = Time.unscaledTime;
            if (settledSince < 0f) settledSince = t;
            return (t - settledSince) >= (SettleGrace != null ? SettleGrace.Value : 10f);
        }

        /// <summary>
        /// True during the TailSeconds window after a loading screen ended.
        /// </summary>
        static bool InTail()
        {
            return Time.unscaledTime < tailUntil;
        }

        /// <summary>
        /// The first hook of a frame rolls the per-frame state: prevSpawnMs keeps the last frame's
        /// spawn time only if it was the immediately preceding frame, spawnMs, hmMs and hmRuns
        /// return to zero and frameSw restarts.
        /// </summary>
        static void NewFrame()
        {
            int f = Time.frameCount;
            if (f == frame)
                return;
            prevSpawnMs = frame == f - 1
                ? spawnMs
                : 0; // previous completed frame's spawn cost, for the zone heavy-frame check
            frame = f;
            spawnMs = 0;
            hmMs = 0;
            hmRuns = 0;
            frameSw.Restart();
        }

        /// <summary>
        /// Creates one object through the CreateObject delegate, timed on objSw; an object taking
        /// longer than BudgetMs alone is counted in the report.
        /// </summary>
        static GameObject Create(ZNetScene zs, ZDO zdo, bool distant)
        {
            objSw.Restart();
            GameObject go = createObj(zs, zdo);
            objSw.Stop();
            sObjs++;
            if (objSw.Elapsed.TotalMilliseconds > BudgetMs.Value)
                sOverOne++;
            return go;
        }

        /// <summary>
        /// Harmony prefix that replaces ZNetScene.CreateObjects while in game, and during arrival
        /// screens when enabled. It creates near objects nearest-first per type, then distant ones
        /// nearest-first on XZ, within the time budget, and returns false with both lists swapped
        /// for an empty one so the original does nothing more. The first world load without a
        /// player, a disabled plugin or an earlier failure leaves the original to run.
        /// </summary>
        static bool CreateObjectsPre(ZNetScene __instance,
            ref List<ZDO> currentNearObjects,
            ref List<ZDO> currentDistantObjects)
        {
            if (!objOk || !Enabled.Value)
                return true;
            // vanilla here means in game; arrival means not in game while arrival is enabled and
            // ArrivalOk holds.
            bool vanilla = InGame(), arrival = false;
            if (!vanilla)
            {
                if (!ArOn.Value || !ArrivalOk())
                {
                    arrivalWas = false;
                    return true;
                }
                arrival = true;
                if (!arrivalWas)
                {
                    arrivalWas = true;
                    sArrEntered++;
                    Log("arrival budget ENGAGED (" + ArBudget.Value.ToString("0") +
                        " ms/frame, nearest first)");
                }
            }
            else if (arrivalWas)
            {
                // Leaving arrival records the time for the budget ramp.
                arrivalWas = false;
                arrivalEndAt = Time.unscaledTime;
            }
            NewFrame();
            // proactive location asset loads, also during the arrival screen
            if (vanilla || arrival)
            {
                // Prewarm runs over both lists before any creation, in game and during arrival.
                try
                {
                    Prewarm(currentDistantObjects);
                    Prewarm(currentNearObjects);
                }
                catch { }
            }
            if (vanilla && !engagedLogged)
            {
                engagedLogged = true;
                Log("budget ENGAGED (in-game, player spawned)");
            }
            // The distant backlog is counted before creation, from the list as given.
            try { CountPendDist(currentDistantObjects); }
            catch { }
            double start = frameSw.Elapsed.TotalMilliseconds;
            // cap is MaxObjectsPerFrame, at least 1, and sets the minimum near limit; distCap
            // limits distant creations.
            int created = 0, cap = Mathf.Max(1, MaxPerFrame.Value);
            bool over = false;
            int distCap = arrival ? Mathf.Max(1, ArDistMax.Value) : Mathf.Max(1, DistMax.Value);
            double budget;
            if (arrival)
            {
                // Arrival uses its own time budget with a near cap of 100.
                budget = ArBudget.Value;
                cap = 100;
            }
            else
            {
                budget = EffBudget(); // v1.6: adaptive out of combat, fixed in combat (existing settings unchanged); cmbF blends -> combat target
                // For ArrivalRampSec after an arrival ends the budget falls from ArrivalBudgetMs
                // toward the normal value and never below it. Example: 25 ms arrival, 6 ms normal,
                // a 4 s ramp and 1 s since the end give a lerp of 20.25 ms.
                float ae = Time.unscaledTime - arrivalEndAt;
                if (ArRamp.Value > 0f && ae < ArRamp.Value)
                    budget = Math.Max(budget, Mathf.Lerp(ArBudget.Value, (float)budget, ae / ArRamp.Value));
            }
            try
            {
                // Near creation waits until the active area is loaded; the sort value is the full
                // 3D squared distance to the reference position.
                if (currentNearObjects != null && ZoneSystem.instance.IsActiveAreaLoaded())
                {
                    // v1.1.4: nearest objects first (per object type), so a creature close by does not wait behind far objects.
                    tmp.Clear();
                    Vector3 a = ZNet.instance.GetReferencePosition();
                    float pr2 = PrioRadius.Value * PrioRadius.Value;
                    for (int i = 0; i < currentNearObjects.Count; i++)
                    {
                        ZDO z = currentNearObjects[i];
                        if (z.Created)
                            continue;
                        Vector3 d = z.GetPosition() - a;
                        z.m_tempSortValue = d.x * d.x + d.y * d.y + d.z * d.z;
                        tmp.Add(z);
                    }
                    // lim is the near count after which creation stops: the larger of a hundredth
                    // of the pending count and cap. Example: 2500 pending with cap 10 gives 25.
                    int lim = Mathf.Max(tmp.Count / 100, cap);
                    tmp.Sort(cmp);
                    lastPendNear = tmp.Count;
                    // objects within PriorityRadius are not deferred by the time budget (up to PriorityMaxPerFrame created this frame)
                    for (int i = 0; i < tmp.Count; i++)
                    {
                        // Objects inside PriorityRadius, while fewer than PriorityMaxPerFrame have
                        // been created, ignore the time budget; for the rest the budget applies
                        // only after something was created this frame, so the first object is
                        // never held by it. When the budget stops the pass, the remaining count is
                        // recorded as deferred.
                        bool hi = tmp[i].m_tempSortValue <= pr2 && created < PrioMax.Value;
                        if (!hi && created > 0 &&
                            spawnMs + (frameSw.Elapsed.TotalMilliseconds - start) > budget)
                        {
                            over = true;
                            sNearDeferred += tmp.Count - i;
                            break;
                        }
                        ZDO z = tmp[i];
                        // A recently released location proxy far from the player is skipped
                        // without counting.
                        if (SuppressReload(z,
                                a)) continue; // 1.7.2: recently unloaded at the area rim and far away: wait until the player is close again
                        // Only objects whose zone is ready for their type, and whose creation
                        // returns an object, count toward the limits.
                        if (ZoneSystem.instance.IsZoneReadyForType(z.GetSector(), z.Type) &&
                            Create(__instance, z, false) != null)
                        {
                            created++;
                            // A priority object created beyond lim is counted as extra.
                            if (hi && created > lim)
                                sPrio++;
                            // Reaching lim stops the pass unless the next object is also inside
                            // PriorityRadius and the priority cap has not been reached.
                            if (created >= lim && (i + 1 >= tmp.Count ||
                                                   !(tmp[i + 1].m_tempSortValue <= pr2) ||
                                                   created >= PrioMax.Value))
                                break;
                        }
                    }
                    tmp.Clear();
                }
                // Distant creation runs during arrival, or in game if no more than cap objects
                // were created above.
                if (currentDistantObjects != null && (arrival || created <= cap))
                {
                    // v1.7.4: with many nearby objects waiting, skip distant creation (LocationProxy/wards/chests) so nearby scenery fills in first.
                    bool hold = DistBacklogAware != null && DistBacklogAware.Value &&
                                lastPendNear >= NearBacklog.Value;
                    // With DeferDistantWhenOverBudget on, distant creation is skipped entirely
                    // when the budget is already spent or, with BacklogAwareDistantSkip, while at
                    // least NearBacklogThreshold near objects wait; with it off neither reason
                    // applies.
                    if (SkipDistant.Value && (spawnMs + (frameSw.Elapsed.TotalMilliseconds - start) > budget || hold))
                    {
                        over = true;
                        sDistantSkips++;
                    }
                    else
                    {
                        // v1.7.3: nearest distant objects first (XZ distance),
                        // bounded by the budget + the cap. Same idea as the near loop above.
                        Vector3 ap = ZNet.instance.GetReferencePosition();
                        tmpD.Clear();
                        for (int i = 0; i < currentDistantObjects.Count; i++)
                        {
                            ZDO z = currentDistantObjects[i];
                            if (z == null || z.Created)
                                continue;
                            Vector3 d = z.GetPosition() - ap;
                            // Distant order uses squared XZ distance only.
                            z.m_tempSortValue = d.x * d.x + d.z * d.z;
                            tmpD.Add(z);
                        }
                        if (tmpD.Count > 1)
                            tmpD.Sort(cmpD);
                        int nd = 0;
                        for (int i = 0; i < tmpD.Count; i++)
                        {
                            ZDO z = tmpD[i];
                            if (z.Created || SuppressReload(z, ap))
                                continue;
                            // As in the near pass, the budget and the backlog hold stop the pass
                            // only after something was created this frame.
                            if (SkipDistant.Value && (created > 0 || nd > 0) &&
                                (spawnMs + (frameSw.Elapsed.TotalMilliseconds - start) > budget || hold))
                            {
                                over = true;
                                sDistantSkips++;
                                break;
                            }
                            if (Create(__instance, z, true) != null)
                            {
                                created++;
                                nd++;
                                // Only successful creations count toward distCap.
                                if (nd >= distCap)
                                    break;
                            }
                        }
                        tmpD.Clear();
                    }
                }
            }
            catch (Exception e)
            {
                // On any exception the budgeted path is switched off for the session and the
                // original runs for this call.
                tmp.Clear();
                objOk = false;
                Log("object budget threw, falling back to vanilla/other mods for the rest of the session: " +
                    e);
                return true;
            }
            double took = frameSw.Elapsed.TotalMilliseconds - start;
            // The pass's time adds to spawnMs, which the location, zone and heightmap throttles
            // read for the rest of the frame.
            spawnMs += took;
            if (arrival)
            {
                // Arrival frames go only to the arrival counters.
                sArrFrames++;
                sArrObjs += created;
                if (took > sArrMax)
                    sArrMax = took;
                if (over)
                    sArrHit++;
                currentNearObjects = empty;
                currentDistantObjects = empty;
                return false;
            }
            sSpawnTotal += took;
            sActiveFrames++;
            if (spawnMs > sMaxSpawn)
                sMaxSpawn = spawnMs; // arrival frames do not pollute the in-game telemetry
            if (over)
                sBudgetHitFrames++;
            // Frames inside the post-load tail are also tallied separately.
            if (InTail())
            {
                sTailFrames++;
                if (spawnMs > sTailMax)
                    sTailMax = spawnMs;
                if (over)
                    sTailHit++;
            }
            currentNearObjects = empty;
            currentDistantObjects = empty;
            return false; // owner lists stay vanilla; whatever we created has Created == true
        }
    }
}
