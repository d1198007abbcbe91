/*
 * Installs Harmony patches into the DropNSpawn assembly, which is located by reflection at
 * startup, and each feature is switched on by its own config flag. Two parameterless signature
 * methods are memoised: a prefix computes a cheap fingerprint of the scene and item database and
 * returns the cached int when it matches, and the postfix stores fresh results. Refresh hooks and
 * game-database Awake calls clear that cache. Pickable reconcile requests are dropped when the
 * live object's component data equals its prefab's and no conditions apply, and drop-table cloning
 * gets a substitute result for null input. The per-frame work step is deferred on clients and
 * throttled after slow steps, and LogStats reports the counters these patches update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using BepInEx.Bootstrap;
using UnityEngine;

namespace DropNSpawnCache
{
    internal static class DNS
    {
        // ---------------- reflection handles (resolved once in Init) ----------------

        private static Type odm;
        private static Type plugin;

        private static FieldInfo fPending;        // ObjectDropManager._pendingSnapshotBuild
        private static FieldInfo fLastApplied;    // ObjectDropManager._lastAppliedGameDataSignature (int?)
        private static FieldInfo fSyncReady;      // ObjectDropManager._synchronizedPayloadReady
        private static FieldInfo fProfile;        // ObjectDropManager.PrefabProfileCatalogState
        private static FieldInfo fRuntime;        // ObjectDropManager.RuntimeState
        private static MethodInfo mTryKinds;      // PrefabProfileCatalogState.TryGetReconcileKinds
        private static MethodInfo mHasCond;       // DropConditionEvaluator.HasConditions
        private static PropertyInfo pActive;      // runtime ActiveEntriesByPrefab
        private static PropertyInfo pCfgSig;      // runtime ConfigurationSignature
        /// <summary>
        /// Bound as a typed delegate so PreQueue calls the static method directly instead of
        /// through MethodInfo.Invoke. It is set only when the method returns string.
        /// </summary>
        private static Func<GameObject, string> getPrefabName;
        private static MethodInfo mDeferred;      // DropNSpawnPlugin.IsGameDataRefreshDeferred(ReloadDomain)
        private static object reloadObject;       // ReloadDomain value 1
        private static MethodInfo mTrack;         // ObjectDropManager.TrackObjectInstance(GameObject)

        // ---------------- state ----------------

        // One-deep slot per cached value.
        private struct Slot { public bool valid; public long key; public int value; public float at; }
        /// <summary>
        /// sGame holds the last game-data signature and sSnap the last snapshot signature. Each
        /// keeps one fingerprint/value pair, so a new fingerprint overwrites the old pair rather
        /// than adding to it.
        /// </summary>
        private static Slot sGame, sSnap;
        /// <summary>
        /// pendingKey carries the fingerprint from a missed prefix to its postfix.
        /// </summary>
        private static long pendingKey;
        /// <summary>
        /// computing stays false on a cache hit, which is how Post tells the two paths apart.
        /// </summary>
        private static bool computing;

        private static readonly Stopwatch sw = new Stopwatch();
        /// <summary>
        /// Counters for LogStats. lastTotal starts at -1, so the first call still logs once even
        /// when every counter is zero.
        /// </summary>
        private static long sigHits, sigMiss, pickSkip, pickQueue, nullGuards, lastTotal = -1;
        private static double sigMissMs;

        /// <summary>
        /// Per-prefab ConditionFree answers, looked up case-insensitively. They are valid only for
        /// the configuration signature stored in condCacheSig.
        /// </summary>
        private static readonly Dictionary<string, bool> condFree = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static string condCacheSig;
        /// <summary>
        /// Reused argument array for TryGetReconcileKinds. The second slot is read back after the
        /// call, where reflection places the by-ref result.
        /// </summary>
        private static readonly object[] kindArgs = new object[2];
        /// <summary>
        /// Contexts PreClone has already logged, so each prefab name or "(runtime)" is reported
        /// only once.
        /// </summary>
        private static readonly HashSet<string> warned = new HashSet<string>();
        /// <summary>
        /// Name of the prefab being captured on this thread, set around CaptureSnapshot so a guard
        /// hit can name its source. It is null outside a capture.
        /// </summary>
        [ThreadStatic] private static string capturing;

        // ---------------- setup ----------------

        public static void Init(Harmony h)
        {
            // Matched by simple assembly name. If no such assembly is loaded, nothing is patched,
            // pacing included.
            Assembly asm = null;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == "DropNSpawn") { asm = a; break; }
            if (asm == null) { Plugin.Log.LogWarning("DropNSpawn assembly not loaded; nothing to do."); return; }

            // Pacing runs before the ObjectDropManager lookup and in its own try block, so it is
            // installed even if later steps fail.
            try { InitPacing(h, asm); }
            catch (Exception e) { Plugin.Log.LogWarning("pacing init failed: " + e.Message); }

            odm = asm.GetType("DropNSpawn.ObjectDropManager");
            plugin = asm.GetType("DropNSpawn.DropNSpawnPlugin");
            if (odm == null) { Plugin.Log.LogWarning("DropNSpawn.ObjectDropManager not found; nothing to do."); return; }

            // The version is only used for the log line. A mismatch does not stop patching,
            // because each patch below checks its own target.
            string ver = plugin?.GetCustomAttribute<BepInEx.BepInPlugin>()?.Version?.ToString() ?? "?";
            Plugin.Log.LogInfo("DropNSpawn " + ver + " detected" + (ver == "1.4.8" ? "" : " (written for 1.4.8 - patches are guarded, check log)"));

            var me = typeof(DNS);
            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

            if (Plugin.cSig.Value)
            {
                int n = 0;
                foreach (var name in new[] { "ComputeGameDataSignatureCore", "ComputeSnapshotSignatureCore" })
                {
                    // Only the parameterless overloads returning int are patched, since Pre and
                    // Post handle the result as an int.
                    var m = AccessTools.Method(odm, name, Type.EmptyTypes);
                    if (m == null || m.ReturnType != typeof(int)) { Plugin.Log.LogWarning("signature cache: " + name + " not found, skipped"); continue; }
                    // The game-data core maps to PreGame/PostGame and the snapshot core to
                    // PreSnap/PostSnap, so each method fills its own slot.
                    h.Patch(m, prefix: new HarmonyMethod(me.GetMethod(name == "ComputeGameDataSignatureCore" ? "PreGame" : "PreSnap", flags)) { priority = Priority.First },
                               postfix: new HarmonyMethod(me.GetMethod(name == "ComputeGameDataSignatureCore" ? "PostGame" : "PostSnap", flags)));
                    n++;
                }
                // Invalidation
                {
                    // These prefixes clear both slots before the patched method runs: queuing a
                    // game-data refresh, a new ZNetScene or ObjectDB, and copying another
                    // ObjectDB. Changes inside existing objects do not alter the fingerprint, so
                    // these hooks are what force a recompute then.
                    var rt = asm.GetType("DropNSpawn.PluginRuntimeWorkCoordinator");
                    var q = rt == null ? null : AccessTools.Method(rt, "QueueGameDataRefresh", null, null);
                    if (q != null) h.Patch(q, prefix: new HarmonyMethod(me.GetMethod("Invalidate", flags)));
                    foreach (var t in new[] { typeof(ZNetScene), typeof(ObjectDB) })
                    {
                        var aw = AccessTools.Method(t, "Awake");
                        if (aw != null) h.Patch(aw, prefix: new HarmonyMethod(me.GetMethod("Invalidate", flags)));
                    }
                    var cp = AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
                    if (cp != null) h.Patch(cp, prefix: new HarmonyMethod(me.GetMethod("Invalidate", flags)));
                }
                Plugin.Log.LogInfo("signature cache: " + n + "/2 patched");
            }

            if (Plugin.cPick.Value)
            {
                try
                {
                    // All members are resolved first, and the patch is applied only if every one
                    // exists with the expected shape. This way PreQueue never meets a null handle.
                    fPending = AccessTools.Field(odm, "_pendingSnapshotBuild");
                    fLastApplied = AccessTools.Field(odm, "_lastAppliedGameDataSignature");
                    fSyncReady = AccessTools.Field(odm, "_synchronizedPayloadReady");
                    fProfile = AccessTools.Field(odm, "PrefabProfileCatalogState");
                    fRuntime = AccessTools.Field(odm, "RuntimeState");
                    mTryKinds = fProfile == null ? null : AccessTools.Method(fProfile.FieldType, "TryGetReconcileKinds");
                    pActive = fRuntime == null ? null : AccessTools.Property(fRuntime.FieldType, "ActiveEntriesByPrefab");
                    pCfgSig = fRuntime == null ? null : AccessTools.Property(fRuntime.FieldType, "ConfigurationSignature");
                    var evalType = asm.GetType("DropNSpawn.DropConditionEvaluator");
                    mHasCond = evalType == null ? null : AccessTools.Method(evalType, "HasConditions");
                    mDeferred = plugin == null ? null : AccessTools.Method(plugin, "IsGameDataRefreshDeferred");
                    var rdType = plugin?.GetNestedType("ReloadDomain", BindingFlags.Public | BindingFlags.NonPublic);
                    reloadObject = rdType == null ? null : Enum.ToObject(rdType, 1);
                    mTrack = AccessTools.Method(odm, "TrackObjectInstance", new[] { typeof(GameObject) });

                    var gpn = AccessTools.Method(odm, "GetPrefabName", new[] { typeof(GameObject) });
                    if (gpn != null && gpn.ReturnType == typeof(string))
                        getPrefabName = (Func<GameObject, string>)Delegate.CreateDelegate(typeof(Func<GameObject, string>), gpn);
                    var kindT = odm.GetNestedType("LiveObjectComponentKind", BindingFlags.Public | BindingFlags.NonPublic);
                    var qM = kindT == null ? null : AccessTools.Method(odm, "QueueObjectInstanceReconcile", new[] { typeof(GameObject), kindT });
                    // The kind enum must map Pickable to 64, the value PreQueue compares against
                    // both the queued kind and the profile's reconcile kinds.
                    bool ok = qM != null && fPending != null && fLastApplied != null
                        && fLastApplied.FieldType == typeof(int?) && fSyncReady != null && mTryKinds != null
                        && pActive != null && pCfgSig != null && mHasCond != null && mDeferred != null && reloadObject != null && mTrack != null && getPrefabName != null
                        && kindT != null && Convert.ToInt32(Enum.Parse(kindT, "Pickable")) == 64;
                    if (ok)
                    {
                        h.Patch(qM, prefix: new HarmonyMethod(me.GetMethod("PreQueue", flags)));
                        Plugin.Log.LogInfo("pickable reconcile skip: patched");
                    }
                    else Plugin.Log.LogWarning("pickable reconcile skip: a required member is missing, skipped");
                }
                catch (Exception e) { Plugin.Log.LogWarning("pickable reconcile skip: setup failed, skipped: " + e.Message); }
            }

            if (Plugin.cNull.Value)
            {
                // The capture hooks are added only when the clone guard itself is patched. Their
                // only job is to supply log context.
                var m = AccessTools.Method(odm, "CloneDropTable", new[] { typeof(DropTable) });
                var cap = AccessTools.Method(odm, "CaptureSnapshot", new[] { typeof(GameObject) });
                if (m != null && m.ReturnType == typeof(DropTable))
                {
                    h.Patch(m, prefix: new HarmonyMethod(me.GetMethod("PreClone", flags)));
                    if (cap != null) h.Patch(cap, prefix: new HarmonyMethod(me.GetMethod("PreCapture", flags)), postfix: new HarmonyMethod(me.GetMethod("PostCapture", flags)));
                    Plugin.Log.LogInfo("CloneDropTable null guard: patched");
                }
                else Plugin.Log.LogWarning("CloneDropTable null guard: target missing, skipped");
            }
        }

        // ---------------- invalidation + fingerprint ----------------

        private static void Invalidate() { sGame.valid = false; sSnap.valid = false; }

        private static long Fingerprint()
        {
            // Returns 0 when the scene or database is absent or destroyed, which makes Pre bypass
            // the cache.
            var scene = ZNetScene.instance;
            var db = ObjectDB.instance;
            if (scene == null || db == null || !scene || !db) return 0;
            // XOR-then-multiply hash over both instance IDs and over every prefab and item object
            // ID, in list order.
            long h = unchecked(1469598103934665603L);
            h = unchecked((h ^ scene.GetInstanceID()) * 1099511628211L);
            h = unchecked((h ^ db.GetInstanceID()) * 1099511628211L);
            h = Mix(h, scene.m_prefabs);
            h = Mix(h, scene.m_nonNetViewPrefabs);
            h = Mix(h, db.m_items);
            // A computed hash of 0 is moved to 1 so that 0 stays reserved for "unavailable".
            return h == 0 ? 1 : h;
        }

        private static long Mix(long h, List<GameObject> l)
        {
            // A null list is mixed differently from an empty one. For a real list, the count is
            // mixed in before the elements.
            if (l == null) return unchecked(h * 31);
            h = unchecked((h ^ l.Count) * 1099511628211L);
            for (int i = 0; i < l.Count; i++)
            {
                var g = l[i];
                // Only object identity counts. The key changes when objects are added, removed or
                // reordered, but not when their fields change.
                h = unchecked((h ^ ((object)g == null ? 0 : g.GetInstanceID())) * 1099511628211L);
            }
            return h;
        }

        /// <summary>
        /// Returns false with __result set to skip the original on a hit, or true to let it run.
        /// For example, with cRevalidate at 5, a value stored at 100 s under the same key is served
        /// at 104 s but recomputed at 106 s. A cap of 0 or below never expires entries by age.
        /// </summary>
        private static bool Pre(ref Slot s, ref int __result)
        {
            long key = Fingerprint();
            // With no fingerprint, the slot is dropped and computing is cleared, so Post ignores
            // the result and nothing is cached.
            if (key == 0) { s.valid = false; computing = false; return true; }
            float cap = Plugin.cRevalidate.Value;
            if (s.valid && s.key == key && (cap <= 0 || Time.realtimeSinceStartup - s.at < cap))
            { __result = s.value; sigHits++; return false; }
            // Miss path: the key is remembered and timing starts, and Post stores the result under
            // this key.
            pendingKey = key; computing = true;
            sw.Restart();
            return true;
        }

        private static void Post(ref Slot s, int __result)
        {
            // Also returns early when Pre found no fingerprint.
            if (!computing) return; // hit path
            computing = false;
            sw.Stop();
            sigMiss++; sigMissMs += sw.Elapsed.TotalMilliseconds;
            if (__result == 0) { s.valid = false; return; } // 0 means "could not compute" - never pin
            s.valid = true; s.key = pendingKey; s.value = __result; s.at = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Harmony entry points that bind each signature method to its own slot.
        /// </summary>
        private static bool PreGame(ref int __result) => Pre(ref sGame, ref __result);
        private static void PostGame(int __result) => Post(ref sGame, __result);
        private static bool PreSnap(ref int __result) => Pre(ref sSnap, ref __result);
        private static void PostSnap(int __result) => Post(ref sSnap, __result);

        // ---------------- pickable reconcile skip ----------------

        private static bool PreQueue(object[] __args)
        {
            try
            {
                // Kinds other than 64 (Pickable, as checked in Init) take the real path.
                if (Convert.ToInt32(__args[1]) != 64) return true;
                var instance = __args[0] as GameObject;
                if (!instance) return true;
                if (fPending.GetValue(null) != null) return true;               // a refresh is in flight: real path
                if (!(fLastApplied.GetValue(null) is int)) return true;         // nothing applied yet: real path
                // The synchronized payload must be ready, and game-data refresh must not be
                // deferred for the reload domain held in reloadObject.
                if (!(bool)fSyncReady.GetValue(null)) return true;
                if ((bool)mDeferred.Invoke(null, new[] { reloadObject })) return true;
                string prefab = getPrefabName(instance);
                if (string.IsNullOrEmpty(prefab)) return true;
                var profile = fProfile.GetValue(null);
                // The out slot is cleared so a kind left over from the previous call cannot pass
                // the check.
                kindArgs[0] = prefab; kindArgs[1] = null;
                // The profile must report exactly the Pickable kind for this prefab. Any other or
                // combined kind, or a failed lookup, goes through the real reconcile.
                if (!(bool)mTryKinds.Invoke(profile, kindArgs) || Convert.ToInt32(kindArgs[1]) != 64) return true;
                if (!ConditionFree(prefab)) return true;
                var scene = ZNetScene.instance;
                if (!scene) return true;
                var prefabGo = scene.GetPrefab(prefab);
                // The instance must be a separate object from the registered prefab, otherwise the
                // comparison would match itself.
                if (!prefabGo || prefabGo == instance) return true;
                var live = instance.GetComponent<Pickable>();
                var src = prefabGo.GetComponent<Pickable>();
                if (!live || !src || !Same(live, src)) return true;
                // TrackObjectInstance is still called on the instance; only the queued reconcile
                // is skipped.
                mTrack.Invoke(null, new object[] { instance });
                pickSkip++;
                return false;
            }
            catch (Exception e)
            {
                // Any reflection or cast error runs the original, so a failure here costs only the
                // shortcut.
                Plugin.Log.LogWarning("pickable skip error, falling back: " + e.Message);
                return true;
            }
        }

        // Any prefab whose active entries carry conditions takes the real path.
        private static bool ConditionFree(string prefab)
        {
            // Cache validity follows ConfigurationSignature, and a null signature counts as empty.
            // A change of signature clears every cached answer.
            var runtime = fRuntime.GetValue(null);
            string sig = pCfgSig.GetValue(runtime) as string ?? "";
            if (!string.Equals(sig, condCacheSig, StringComparison.Ordinal)) { condFree.Clear(); condCacheSig = sig; }
            if (condFree.TryGetValue(prefab, out bool v)) return v;
            // A prefab with no entry list, or an empty one, is treated as not free.
            bool free = false;
            if (pActive.GetValue(runtime) is IDictionary dict && dict.Contains(prefab))
            {
                var list = dict[prefab] as IList;
                if (list != null && list.Count > 0)
                {
                    free = true;
                    foreach (var e in list)
                    {
                        var pCond = e?.GetType().GetProperty("Conditions", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        // The prefab is marked as conditional by a null entry, an entry without a
                        // Conditions property, or an entry for which HasConditions returns true.
                        if (e == null || pCond == null || (bool)mHasCond.Invoke(null, new[] { pCond.GetValue(e) })) { free = false; break; }
                    }
                }
            }
            // Both outcomes are cached, so later requests for the prefab skip the reflection walk.
            condFree[prefab] = free;
            return free;
        }

        // Any component data that differs from the prefab's is rejected.
        private static bool Same(Pickable a, Pickable b)
        {
            // Override names compare ordinally, so a difference in letter case counts as a
            // mismatch.
            if (a.m_itemPrefab != b.m_itemPrefab || a.m_amount != b.m_amount || a.m_minAmountScaled != b.m_minAmountScaled
                || a.m_dontScale != b.m_dontScale || !string.Equals(a.m_overrideName, b.m_overrideName, StringComparison.Ordinal)) return false;
            return SameTable(a.m_extraDrops, b.m_extraDrops);
        }

        private static bool SameTable(DropTable x, DropTable y)
        {
            // Two null tables are equal and a single null is not; the drops lists below follow the
            // same rule.
            if (x == null || y == null) return x == y;
            if (x.m_dropMin != y.m_dropMin || x.m_dropMax != y.m_dropMax || x.m_dropChance != y.m_dropChance || x.m_oneOfEach != y.m_oneOfEach) return false;
            var xs = x.m_drops; var ys = y.m_drops;
            if (xs == null || ys == null) return xs == ys;
            if (xs.Count != ys.Count) return false;
            // Entries are compared by position, so the same drops in another order count as a
            // difference.
            for (int i = 0; i < xs.Count; i++)
            {
                var a = xs[i]; var b = ys[i];
                if (a.m_item != b.m_item || a.m_stackMin != b.m_stackMin || a.m_stackMax != b.m_stackMax || a.m_weight != b.m_weight || a.m_dontScale != b.m_dontScale) return false;
            }
            return true;
        }

        /// <summary>
        /// A null or destroyed prefab is recorded as "?" so the guard still has a context to log.
        /// </summary>
        private static void PreCapture(GameObject prefab) { capturing = prefab ? prefab.name : "?"; }
        private static void PostCapture() { capturing = null; }

        private static bool PreClone(DropTable source, ref DropTable __result)
        {
            // Normal input goes to the original clone untouched.
            if (source != null && source.m_drops != null) return true;
            nullGuards++;
            // Outside a CaptureSnapshot call the context is "(runtime)".
            string ctx = capturing ?? "(runtime)";
            if (warned.Add(ctx)) Plugin.Log.LogInfo("CloneDropTable guard: " + (source == null ? "null DropTable" : "DropTable with null m_drops") + " on " + ctx + " (DropNSpawn would have thrown NRE)");
            // Null input yields null, and a table with null drops yields a copy of its four
            // settings with an empty drops list. In both cases the original is skipped.
            if (source == null) { __result = null; return false; }
            __result = new DropTable { m_dropMin = source.m_dropMin, m_dropMax = source.m_dropMax, m_dropChance = source.m_dropChance, m_oneOfEach = source.m_oneOfEach, m_drops = new List<DropTable.DropData>() };
            return false;
        }

        // ---------------- compute pacing ----------------
        //
        // ProcessUpdateFrame is held back on clients until the local player is in the
        // world and the loading screen is gone (plus an optional delay), and after a
        // slow step a number of following frames, sized by its cost, are skipped.

        public static void InitPacing(Harmony h, Assembly asm)
        {
            // This is the same coordinator type the refresh hook uses. If it is missing, only
            // pacing is disabled.
            var rt = asm.GetType("DropNSpawn.PluginRuntimeWorkCoordinator");
            var m = rt != null ? AccessTools.Method(rt, "ProcessUpdateFrame") : null;
            if (m == null) { Plugin.Log.LogWarning("pacing: PluginRuntimeWorkCoordinator.ProcessUpdateFrame not found; pacing inactive"); return; }
            // A finalizer is used so the timing is closed even when the step throws or a prefix
            // skipped it.
            h.Patch(m,
                prefix: new HarmonyMethod(typeof(DNS).GetMethod("PacePre", BindingFlags.NonPublic | BindingFlags.Static)),
                finalizer: new HarmonyMethod(typeof(DNS).GetMethod("PaceFin", BindingFlags.NonPublic | BindingFlags.Static)));
            Plugin.Log.LogInfo("pacing: patched ProcessUpdateFrame");
        }

        /// <summary>
        /// Time at which Ready() became true in the current ready streak, or -1 while not ready.
        /// </summary>
        private static float readySince = -1f;
        private static readonly Stopwatch psw = new Stopwatch();

        private static bool Ready()
        {
            var p = Player.m_localPlayer;
            // No local player, or a teleport in progress, counts as not ready.
            if (p == null || p.IsTeleporting()) return false;
            var hud = Hud.instance;
            if (hud != null)
            {
                try
                {
                    // The loading screen is read by field name and blocks only while it is active
                    // with an alpha above 0.01. Lookup errors are swallowed and treated as ready.
                    var field = Traverse.Create(hud).Field("m_loadingScreen");
                    var ls = field.GetValue() as Component;
                    if (ls != null && ls.gameObject.activeInHierarchy && field.Property("alpha").GetValue<float>() > 0.01f) return false;
                }
                catch { }
            }
            return true;
        }

        private static bool PacePre()
        {
            bool ready = Ready();
            float now = Time.realtimeSinceStartup;
            // Losing readiness restarts the delay and drops pending skips, so a backlog from
            // before a load does not carry over.
            if (!ready) { readySince = -1f; skipFrames = 0; }
            else if (readySince < 0) readySince = now;

            // Deferral applies only to clients with a ZNet instance. For example, with cDeferSec
            // at 3 and readiness reached at 50 s, frames run from 53 s on.
            if (Plugin.cDefer.Value && ZNet.instance != null && !ZNet.instance.IsServer() && (!ready || now - readySince < Plugin.cDeferSec.Value))
            { deferredFrames++; return false; }

            // Skips are used up one per frame, and only while ready.
            if (Plugin.cPace.Value && ready && skipFrames > 0)
            { skipFrames--; paceSkipped++; return false; }

            // Timing starts only when the original will run. PaceFin checks IsRunning to ignore
            // frames that were deferred or skipped.
            psw.Restart();
            return true;
        }

        private static Exception PaceFin(Exception __exception)
        {
            if (!psw.IsRunning) return __exception;
            psw.Stop();
            double ms = psw.Elapsed.TotalMilliseconds;
            if (ms > maxMs) maxMs = ms;
            // A step longer than cSlice ms sets a skip count of ms/slice rounded up; for example,
            // 25 ms with a 10 ms slice skips the next 3 frames. The count is replaced, not added
            // to.
            if (Plugin.cPace.Value && ms > Plugin.cSlice.Value)
            {
                slowSteps++; slowMs += ms;
                // Skips are armed only while ready, matching PacePre, which clears them otherwise.
                if (Ready()) skipFrames = (int)Math.Ceiling(ms / Plugin.cSlice.Value);
            }
            // Returning the incoming exception leaves Harmony's handling unchanged: an exception
            // from the step is rethrown, and null means none was thrown.
            return __exception;
        }

        private static int skipFrames;
        private static long paceSkipped, slowSteps, deferredFrames;
        private static double slowMs, maxMs;

        public static void LogStats()
        {
            // The pacing line logs on every call once any pacing event has happened. The stats
            // line below logs only when a cache, skip or guard counter has moved since the last
            // log.
            if (slowSteps + paceSkipped + deferredFrames > 0)
                Plugin.Log.LogInfo("pacing: slow steps=" + slowSteps + " (avg " + (slowSteps > 0 ? (slowMs / slowSteps).ToString("F1") : "-") + " ms, max " + maxMs.ToString("F1") + " ms) frames skipped=" + paceSkipped + " deferred=" + deferredFrames);
            long total = sigHits + sigMiss + pickSkip + nullGuards;
            if (total == lastTotal) return;
            lastTotal = total;
            Plugin.Log.LogInfo("stats: signature cache hits=" + sigHits + " misses=" + sigMiss + " (avg miss " + (sigMiss > 0 ? (sigMissMs / sigMiss).ToString("F2") : "-") + " ms) | pickable reconciles skipped=" + pickSkip + " | CloneDropTable guards=" + nullGuards);
        }
    }
}
