/*
 * Hooks the DropNSpawn plugin through Harmony patches whose targets are all found by reflection
 * and by name, and logs a warning and skips a feature when one of its members is missing. Init
 * finds the assembly and sets up pacing and the sync watch first. It then installs the signature
 * cache, the pickable reconcile skip and the drop table guard, each only when its config switch is
 * on. The cache prefixes and postfixes share the Slot structs, the computing flag and one
 * stopwatch. The pacing prefix and finalizer share psw, paceT0 and skipFrames, and the sync prefix
 * and finalizer share a nesting depth. LogStats reports the counters from all features.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ValheimPerformanceFixes;
using Debug=UnityEngine.Debug;

namespace DropNSpawnCache
{
	/*
	 * DropNSpawn integration:
	 *
	 *  1. COMPUTE CACHES. Its signature recompute methods are memoized on a fingerprint of
	 *     everything the result depends on: the prefab tables and the item table, keyed by
	 *     instance. Never caches 0. Revalidates after a configurable interval. Cleared by:
	 *     the game-data refresh queue, ZNetScene/ObjectDB.Awake, CopyOtherDB.
	 *
	 *  2. PICKABLE RECONCILE SKIP. If the prefab is condition-free, a full refresh has been
	 *     applied, and the live component matches the prefab template on every property
	 *     DropNSpawn can set, tracking suffices and the queue call is skipped.
	 *
	 *  3. CLONEDROPTABLE NULL GUARD. A DropTable without a drop list made CloneDropTable throw.
	 *     Such a clone is now built here with an empty list, and the occurrence is counted and logged.
	 *
	 *  4. ADAPTIVE PACING. A prefix and a finalizer on ProcessUpdateFrame measure each pass.
	 *     A pass over the slice makes a proportional number of the following frames skip.
	 *     On clients the passes can be deferred until the world has been visible for a while,
	 *     and optionally held while a world build is busy (capped). While the loading screen
	 *     hides it, further queued work is run in the same frame up to a budget.
	 */
	internal static class DNS
	{
		// cached members
		private static Type odm, plugin;
		/// <summary>
		/// Reflected members used by PreQueue and ConditionFree. They stay null when Init returns
		/// early or the pickable feature is off, and PreQueue is only patched once all of them were
		/// found.
		/// </summary>
		private static FieldInfo fPending, fLastApplied, fSyncReady, fProfile, fRuntime;
		private static MethodInfo mTryKinds, mHasCond, mDeferred, mTrack;
		private static PropertyInfo pActive, pCfgSig;
		private static Func<GameObject, string> getPrefabName;
		/// <summary>
		/// Boxed ReloadDomain value passed to IsGameDataRefreshDeferred on every PreQueue call,
		/// built once with Enum.ToObject from the number 1.
		/// </summary>
		private static object reloadObject;

		// stats
		private static long sigHits, sigMiss, pickSkip, pickQueue, nullGuards;
		/// <summary>
		/// Total milliseconds spent in cache misses; LogStats divides it by sigMiss to get the
		/// average.
		/// </summary>
		private static double sigMissMs;

		/// <summary>
		/// Does nothing unless the DropNSpawn assembly is already loaded into the AppDomain. Pacing
		/// and the sync watch are set up before the ObjectDropManager check and inside their own
		/// try blocks, so either can work, or fail, on its own.
		/// </summary>
		public static void Init(Harmony h)
		{
			Assembly asm = null;
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
				if (a.GetName().Name == "DropNSpawn") { asm = a; break; }
			if (asm == null) { Plugin.Log.LogWarning("DropNSpawn assembly not loaded; nothing to do."); return; }
			try { InitPacing(h, asm); } catch (Exception pe) { Plugin.Log.LogWarning("pacing init failed: " + pe.Message); }
			try { InitSync(h, asm); } catch (Exception se) { Plugin.Log.LogWarning("sync watch init failed: " + se.Message); }

			odm = asm.GetType("DropNSpawn.ObjectDropManager");
			plugin = asm.GetType("DropNSpawn.DropNSpawnPlugin");
			if (odm == null) { Plugin.Log.LogWarning("DropNSpawn.ObjectDropManager not found; nothing to do."); return; }
			// Reads the Version of the BepInPlugin attribute on the plugin type and falls back to
			// "?" when the type or the attribute is absent. Any version other than the one named
			// in the message is flagged in the log.
			string ver = plugin?.GetCustomAttribute<BepInEx.BepInPlugin>()?.Version?.ToString() ?? "?";
			Plugin.Log.LogInfo("DropNSpawn " + ver + " detected" + (ver != "1.4.8" ? " (written for 1.4.8 - patches are guarded, check log)" : ""));

			Type me = typeof(DNS);

			// ---------------- 1. signature / snapshot cache
			if (Plugin.cSig.Value)
			{
				// n counts how many of the two parameterless signature methods were patched. Each
				// prefix gets first priority, so the cache lookup comes before other prefixes on
				// the same method.
				int n = 0;
				foreach (string name in new[] { "ComputeGameDataSignatureCore", "ComputeSnapshotSignatureCore" })
				{
					MethodInfo m = AccessTools.Method(odm, name, Type.EmptyTypes);
					// A method that is missing or no longer returns int is skipped, because Pre
					// writes the cached value through an int __result.
					if (m == null || m.ReturnType != typeof(int))
					{
						Plugin.Log.LogWarning("signature cache: " + name + " not found, skipped");
						continue;
					}
					// The game-data method is paired with PreGame/PostGame and the snapshot method
					// with PreSnap/PostSnap, so each keeps its own Slot.
					h.Patch(m,
						prefix: new HarmonyMethod(me.GetMethod(name == "ComputeGameDataSignatureCore" ? "PreGame" : "PreSnap",
							BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)) { priority = Priority.First },
						postfix: new HarmonyMethod(me.GetMethod(name == "ComputeGameDataSignatureCore" ? "PostGame" : "PostSnap",
							BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)));
					n++;
				}
				// invalidation
				Type rwc = asm.GetType("DropNSpawn.PluginRuntimeWorkCoordinator");
				// Invalidate is attached as a postfix to the refresh queue, to ZNetScene and
				// ObjectDB Awake, and to ObjectDB.CopyOtherDB. A target that is not found is left
				// out without a log line.
				MethodInfo enq = rwc == null ? null : AccessTools.Method(rwc, "QueueGameDataRefresh");
				if (enq != null)
					h.Patch(enq, postfix: new HarmonyMethod(me.GetMethod("Invalidate",
						BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)));

				foreach (Type t in new[] { typeof(ZNetScene), typeof(ObjectDB) })
				{
					MethodInfo m = AccessTools.Method(t, "Awake");
					if (m != null) h.Patch(m, postfix: new HarmonyMethod(me.GetMethod("Invalidate",
						BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)));
				}
				MethodInfo ci = AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
				if (ci != null)
					h.Patch(ci, postfix: new HarmonyMethod(me.GetMethod("Invalidate",
						BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)));
				Plugin.Log.LogInfo("signature cache: " + n + "/2 patched");
			}

			// ---------------- 2. pickable reconcile skip
			if (Plugin.cPick.Value)
			{
				try
				{
					// Each lookup returns null instead of throwing when the member is absent; the
					// combined check below decides whether the prefix is installed at all.
					fPending = AccessTools.Field(odm, "_pendingSnapshotBuild");
					fLastApplied = AccessTools.Field(odm, "_lastAppliedGameDataSignature");
					fSyncReady = AccessTools.Field(odm, "_synchronizedPayloadReady");
					fProfile = AccessTools.Field(odm, "PrefabProfileCatalogState");
					fRuntime = AccessTools.Field(odm, "RuntimeState");
					// TryGetReconcileKinds is looked up on the catalog field's own type, and the
					// two properties on the runtime state field's type, so a null field leaves
					// them null too.
					mTryKinds = fProfile == null ? null : AccessTools.Method(fProfile.FieldType, "TryGetReconcileKinds");
					pActive = fRuntime == null ? null : AccessTools.Property(fRuntime.FieldType, "ActiveEntriesByPrefab");
					pCfgSig = fRuntime == null ? null : AccessTools.Property(fRuntime.FieldType, "ConfigurationSignature");
					Type ce = asm.GetType("DropNSpawn.DropConditionEvaluator");
					mHasCond = ce == null ? null : AccessTools.Method(ce, "HasConditions");
					mDeferred = plugin == null ? null : AccessTools.Method(plugin, "IsGameDataRefreshDeferred");
					// reload domain passed to IsGameDataRefreshDeferred
					Type rdt = plugin?.GetNestedType("ReloadDomain", BindingFlags.NonPublic | BindingFlags.Public);
					// The enum is built from its number alone, with no member name matched.
					reloadObject = rdt == null ? null : Enum.ToObject(rdt, 1);
					mTrack = AccessTools.Method(odm, "TrackObjectInstance", new[] { typeof(GameObject) });
					var gpn = AccessTools.Method(odm, "GetPrefabName", new[] { typeof(GameObject) });
					// The delegate is built only when the return type is string. CreateDelegate
					// throws on a signature it cannot bind, and the catch below turns that into a
					// skipped feature.
					if (gpn != null && gpn.ReturnType == typeof(string))
						getPrefabName = (Func<GameObject, string>)Delegate.CreateDelegate(typeof(Func<GameObject, string>), gpn);
					// the reconcile request names a component kind; only Pickable is skipped
					Type lokind = odm.GetNestedType("LiveObjectComponentKind", BindingFlags.NonPublic | BindingFlags.Public);
					MethodInfo qor = lokind == null ? null : AccessTools.Method(odm, "QueueObjectInstanceReconcile",
						new[] { typeof(GameObject), lokind });
					// Every reflected member must be present. The last-applied signature must be a
					// nullable int, because PreQueue pattern-matches it. The Pickable member of
					// the kind enum must equal 64, the number PreQueue compares both kind values
					// against.
					if (qor != null && fPending != null && fLastApplied != null
						&& fLastApplied.FieldType == typeof(int?) && fSyncReady != null
						&& mTryKinds != null && pActive != null && pCfgSig != null && mHasCond != null
						&& mDeferred != null && reloadObject != null && mTrack != null
						&& getPrefabName != null
						&& lokind != null && Convert.ToInt32(Enum.Parse(lokind, "Pickable")) == 64)
					{
						h.Patch(qor, prefix: new HarmonyMethod(me.GetMethod("PreQueue",
							BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)));
						Plugin.Log.LogInfo("pickable reconcile skip: patched");
					}
					else Plugin.Log.LogWarning("pickable reconcile skip: a required member is missing, skipped");
				}
				catch (Exception ex) { Plugin.Log.LogWarning("pickable reconcile skip: setup failed, skipped: " + ex.Message); }
			}

			// ---------------- 3. CloneDropTable / CaptureSnapshot null guards
			if (Plugin.cNull.Value)
			{
				// CaptureSnapshot is patched only to record which prefab is being captured, for
				// PreClone's log line. It is attached only when the clone guard itself is
				// installed.
				MethodInfo cdt = AccessTools.Method(odm, "CloneDropTable", new[] { typeof(DropTable) });
				MethodInfo cs = AccessTools.Method(odm, "CaptureSnapshot", new[] { typeof(GameObject) });
				if (cdt != null && cdt.ReturnType == typeof(DropTable))
				{
					h.Patch(cdt, prefix: new HarmonyMethod(me.GetMethod("PreClone",
						BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)));
					if (cs != null) h.Patch(cs,
						prefix: new HarmonyMethod(me.GetMethod("PreCapture", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)),
						postfix: new HarmonyMethod(me.GetMethod("PostCapture", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)));
					Plugin.Log.LogInfo("CloneDropTable null guard: patched");
				}
				else Plugin.Log.LogWarning("CloneDropTable null guard: target missing, skipped");
			}
		}

		// Clear the computation cache
		private static void Invalidate() { sGame.valid = false; sSnap.valid = false; }

		// Fingerprint of everything the cached value depends on. Cheap to compute.
		private static long Fingerprint()
		{
			// Returns 0 when either singleton is missing or destroyed, which Pre treats as
			// uncacheable. Otherwise it folds the two instance IDs and the three prefab and item
			// lists, element by element, into a 64-bit xor-then-multiply hash.
			ZNetScene sc = ZNetScene.instance;
			ObjectDB db = ObjectDB.instance;
			// Both the == null test and the implicit bool test use Unity's object checks, so a
			// destroyed scene or database also yields 0.
			if (sc == null || db == null || !sc || !db) return 0;
			long hsh = 1469598103934665603L;
			hsh = (hsh ^ sc.GetInstanceID()) * 1099511628211L;
			hsh = (hsh ^ db.GetInstanceID()) * 1099511628211L;
			hsh = Mix(hsh, sc.m_prefabs);
			hsh = Mix(hsh, sc.m_nonNetViewPrefabs);
			hsh = Mix(hsh, db.m_items);
			// A fingerprint that happens to hash to 0 becomes 1, so a real world state is never
			// mistaken for the uncacheable case.
			return hsh == 0 ? 1 : hsh;
		}

		/// <summary>
		/// Hashes the list length and then each element's instance ID in order, so adding,
		/// removing, replacing or reordering prefabs changes the result. A null list only
		/// multiplies by 31, which differs from an empty list's XOR with 0 followed by the prime
		/// multiply.
		/// </summary>
		private static long Mix(long hsh, List<GameObject> l)
		{
			if (l == null) return hsh * 31;
			hsh = (hsh ^ l.Count) * 1099511628211L;
			for (int i = 0; i < l.Count; i++)
			{
				GameObject g = l[i];
				// The cast to object makes this a plain reference test, so a destroyed but still
				// referenced GameObject keeps contributing its instance ID.
				hsh = (hsh ^ ((object)g == null ? 0 : g.GetInstanceID())) * 1099511628211L;
			}
			return hsh;
		}
		/// <summary>
		/// One cache entry: whether it holds a value, the fingerprint it was computed for, the
		/// returned signature, and the realtime second it was stored, used for revalidation.
		/// </summary>
		private struct Slot { public bool valid; public long key; public int value; public float at; }
		private static Slot sGame, sSnap;
		/// <summary>
		/// Fingerprint taken by Pre on a miss and stored into the slot by Post once the original
		/// returns.
		/// </summary>
		private static long pendingKey;

		// Generic cache for one or both computation methods.
		private static bool computing;

		/// <summary>
		/// Serves a hit when the slot is valid, its key equals the current fingerprint, and either
		/// revalidation is off (interval 0 or less) or the entry is younger than the interval.
		/// Example: with a 30 s interval and a value stored at 100 s, a call at 125 s with the same
		/// fingerprint returns the stored value, while a call at 131 s runs the original again. On
		/// a miss Pre records the key, sets computing and starts the stopwatch.
		/// </summary>
		private static bool Pre(ref Slot s, ref int __result)
		{
			long key = Fingerprint();
			// Without a fingerprint the slot is dropped and the original runs untimed; with
			// computing cleared, the postfix stores nothing.
			if (key == 0) { s.valid = false; computing = false; return true; }
			float iv = Plugin.cRevalidate.Value;
			if (s.valid && s.key == key && (iv <= 0 || Time.realtimeSinceStartup - s.at < iv))
			{
				__result = s.value;
				sigHits++;
				return false;
			}
			pendingKey = key;
			computing = true;
			sw.Restart();
			return true;
		}
		/// <summary>
		/// Harmony runs this postfix after hits too, so the computing flag is what tells it the
		/// original actually ran. A result of 0 leaves the slot invalid, so 0 is recomputed on
		/// every call instead of cached.
		/// </summary>
		private static void Post(ref Slot s, int __result)
		{
			if (!computing) return;
			computing = false;
			sw.Stop();
			sigMiss++;
			sigMissMs += sw.Elapsed.TotalMilliseconds;
			if (__result == 0) { s.valid = false; return; }
			// The timestamp uses realtimeSinceStartup, the same clock Pre compares against, so
			// time scale does not affect revalidation.
			s.valid = true; s.key = pendingKey; s.value = __result; s.at = Time.realtimeSinceStartup;
		}
		private static readonly Stopwatch sw = new Stopwatch();
		/// <summary>
		/// Per-prefab result of ConditionFree, keyed without regard to case and emptied whenever
		/// the configuration signature changes.
		/// </summary>
		private static readonly Dictionary<string, bool> condFree = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Shared argument array for TryGetReconcileKinds; reflection writes the out parameter back
		/// into the second slot.
		/// </summary>
		private static readonly object[] kindArgs = new object[2];
		/// <summary>
		/// Configuration signature that the condFree entries were computed under.
		/// </summary>
		private static string condCacheSig;

		/// <summary>
		/// Each patched method gets its own Slot through these wrappers, so the two signatures
		/// never overwrite each other's cached value.
		/// </summary>
		private static bool PreGame(ref int __result) { return Pre(ref sGame, ref __result); }
		private static void PostGame(int __result) { Post(ref sGame, __result); }
		private static bool PreSnap(ref int __result) { return Pre(ref sSnap, ref __result); }
		private static void PostSnap(int __result) { Post(ref sSnap, __result); }

		// ------------------------------------------------------------------ pickable reconcile skip
		[ThreadStatic] private static string capturing;
		/// <summary>
		/// Names already reported by PreClone. Each prefab, or the runtime marker, is logged once,
		/// while nullGuards keeps counting every occurrence.
		/// </summary>
		private static readonly HashSet<string> warned = new HashSet<string>();

		/// <summary>
		/// Returning true lets DropNSpawn queue the reconcile as usual, and every check below falls
		/// back to that. The call is replaced only when the kind is Pickable, no snapshot build is
		/// pending, a full signature has been applied, the synced payload is ready, refreshes are
		/// not deferred, the prefab's reconcile kinds equal Pickable, its entries carry no
		/// conditions, and the live Pickable matches the template. In that case the instance is
		/// only tracked.
		/// </summary>
		private static bool PreQueue(object[] __args)
		{
			try
			{
				// The second argument is the component-kind enum; Convert reads its numeric value,
				// which Init checked equals Pickable at 64.
				if (Convert.ToInt32(__args[1]) != 64) return true; // only Pickable

				GameObject target = __args[0] as GameObject;
				if (!target) return true;
				if (fPending.GetValue(null) != null) return true;            // build in flight
				if (!(fLastApplied.GetValue(null) is int _)) return true;    // no full baseline yet
				if (!(bool)fSyncReady.GetValue(null)) return true;

				// If DropNSpawn reports refreshes deferred for this reload domain, the normal
				// queue handles the object.
				if ((bool)mDeferred.Invoke(null, new[] { reloadObject })) return true;

				string prefab = getPrefabName(target);
				if (string.IsNullOrEmpty(prefab)) return true;

				object cat = fProfile.GetValue(null);
				kindArgs[0] = prefab; kindArgs[1] = null;
				// Both slots of the shared kindArgs are overwritten before each call. The kinds
				// read back must be exactly 64; any other value goes to the normal queue.
				if (!(bool)mTryKinds.Invoke(cat, kindArgs) || Convert.ToInt32(kindArgs[1]) != 64) return true;
				if (!ConditionFree(prefab)) return true;

				// live instance vs prefab template
				ZNetScene scene = ZNetScene.instance;
				if (!scene) return true;
				GameObject template = scene.GetPrefab(prefab);
				// The template must exist and be a different object from the target, because
				// comparing an object with itself would always match.
				if (!template || template == target) return true;
				Pickable a = target.GetComponent<Pickable>();
				Pickable b = template.GetComponent<Pickable>();
				// A missing Pickable on either side falls back to the normal reconcile.
				if (!a || !b || !Same(a, b)) return true;

				// Identical on every DropNSpawn-settable property: the full reconcile would change
				// nothing and only re-register the instance, which tracking does anyway.
				mTrack.Invoke(null, new object[] { target });
				// Returning false skips QueueObjectInstanceReconcile itself; pickSkip counts these
				// for LogStats.
				pickSkip++;
				return false;
			}
			catch (Exception ex)
			{
				// Any reflection or cast failure is logged, and the original still runs, so a
				// member that stops matching only costs the skip.
				Plugin.Log.LogWarning("pickable skip error, falling back: " + ex.Message);
				return true;
			}
		}

		/// <summary>
		/// Treats a prefab as condition-free only when it has a non-empty list of active entries
		/// and none of them has a Conditions value for which HasConditions returns true. An entry
		/// that is null or lacks the property counts as conditional. Results are memoized per
		/// prefab until the runtime ConfigurationSignature string changes, and a null signature is
		/// treated as empty.
		/// </summary>
		private static bool ConditionFree(string prefab)
		{
			object state = fRuntime.GetValue(null);
			string sig = pCfgSig.GetValue(state) as string ?? "";
			if (!string.Equals(sig, condCacheSig, StringComparison.Ordinal))
			{
				condFree.Clear();
				condCacheSig = sig;
			}
			if (condFree.TryGetValue(prefab, out bool cached)) return cached;

			bool free = false;
			IDictionary actives = pActive.GetValue(state) as IDictionary;
			// A prefab with no entry, a value that is not a list, or an empty list is not
			// condition-free, so PreQueue leaves it to DropNSpawn.
			if (actives != null && actives.Contains(prefab) && actives[prefab] is IList list && list.Count > 0)
			{
				free = true;
				foreach (object e in list)
				{
					PropertyInfo pcond = e?.GetType().GetProperty("Conditions",
						BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
					if (e == null || pcond == null || (bool)mHasCond.Invoke(null, new[] { pcond.GetValue(e) }))
					{ free = false; break; }
				}
			}
			// Negative results are cached too, so a rejected prefab is not re-examined until the
			// signature changes.
			condFree[prefab] = free;
			return free;
		}

		/// <summary>
		/// Compares the Pickable fields below plus the extra drop table. The item prefab is
		/// compared with Unity's object equality, and the override name ordinally, so a difference
		/// in case alone counts as a change.
		/// </summary>
		private static bool Same(Pickable a, Pickable b)
		{
			if (a.m_itemPrefab != b.m_itemPrefab || a.m_amount != b.m_amount
				|| a.m_minAmountScaled != b.m_minAmountScaled || a.m_dontScale != b.m_dontScale
				|| !string.Equals(a.m_overrideName, b.m_overrideName, StringComparison.Ordinal))
				return false;
			return SameTable(a.m_extraDrops, b.m_extraDrops);
		}

		/// <summary>
		/// Two null tables match and one null does not. Then the scalar settings and every drop
		/// entry are compared position by position with exact float equality, so the same drops in
		/// another order count as different. Two drop lists that are both null match.
		/// </summary>
		private static bool SameTable(DropTable x, DropTable y)
		{
			if (x == null || y == null) return x == y;
			if (x.m_dropMin != y.m_dropMin || x.m_dropMax != y.m_dropMax
				|| x.m_dropChance != y.m_dropChance || x.m_oneOfEach != y.m_oneOfEach) return false;
			List<DropTable.DropData> dx = x.m_drops, dy = y.m_drops;
			if (dx == null || dy == null) return dx == dy;
			if (dx.Count != dy.Count) return false;
			for (int i = 0; i < dx.Count; i++)
			{
				DropTable.DropData p = dx[i], q = dy[i];
				if (p.m_item != q.m_item || p.m_stackMin != q.m_stackMin || p.m_stackMax != q.m_stackMax
					|| p.m_weight != q.m_weight || p.m_dontScale != q.m_dontScale) return false;
			}
			return true;
		}

		// ------------------------------------------------------------------ CloneDropTable guard

		private static void PreCapture(GameObject prefab) { capturing = prefab ? prefab.name : "?"; }
		/// <summary>
		/// capturing is thread-static and set by PreCapture around CaptureSnapshot ("?" for a null
		/// prefab), so PreClone can name the prefab being captured. Outside a capture it is null,
		/// and PreClone reports the runtime marker instead.
		/// </summary>
		private static void PostCapture() { capturing = null; }

		/// <summary>
		/// Lets the original run for a table that has a drop list. For a null table it returns null
		/// without calling the original. For a table whose list is null it returns a new table with
		/// the same drop settings and an empty list.
		/// </summary>
		private static bool PreClone(DropTable source, ref DropTable __result)
		{
			if (source != null && source.m_drops != null) return true;
			nullGuards++;
			string who = capturing ?? "(runtime)";
			if (warned.Add(who))
				Plugin.Log.LogInfo("CloneDropTable guard: " + (source == null ? "null DropTable" : "DropTable with null m_drops")
					+ " on " + who + " (DropNSpawn would have thrown NRE)");
			if (source == null) { __result = null; return false; }
			// Same fields as a clone, with an empty drop list in place of the missing one.
			__result = new DropTable
			{
				m_dropMin = source.m_dropMin,
				m_dropMax = source.m_dropMax,
				m_dropChance = source.m_dropChance,
				m_oneOfEach = source.m_oneOfEach,
				m_drops = new List<DropTable.DropData>()
			};
			return false;
		}

		// ==================== adaptive pacing ====================
		private static readonly Stopwatch psw = new Stopwatch();
		/// <summary>
		/// Realtime second at which Ready first turned true in the current visible stretch; -1
		/// while the world is not ready.
		/// </summary>
		private static float readySince = -1f;

		// Patch ProcessUpdateFrame
		public static void InitPacing(Harmony h, Assembly asm)
		{
			// ProcessUpdateFrame gets a prefix that can skip a pass and a finalizer that times it.
			// The finalizer runs even when the pass throws, and returning the exception it
			// receives lets that exception propagate unchanged.
			Type rwc = asm.GetType("DropNSpawn.PluginRuntimeWorkCoordinator");
			MethodInfo upd = rwc != null ? AccessTools.Method(rwc, "ProcessUpdateFrame") : null;
			if (upd == null)
			{
				Plugin.Log.LogWarning("pacing: PluginRuntimeWorkCoordinator.ProcessUpdateFrame not found; pacing inactive");
				return;
			}
			h.Patch(upd,
				prefix: new HarmonyMethod(typeof(DNS).GetMethod("PacePre", BindingFlags.Static | BindingFlags.NonPublic)),
				finalizer: new HarmonyMethod(typeof(DNS).GetMethod("PaceFin", BindingFlags.Static | BindingFlags.NonPublic)));
			Plugin.Log.LogInfo("pacing: patched ProcessUpdateFrame");
		}

		// True while the game is leaving a world: the shutdown flag, or the network object gone
		private static bool LoggingOut()
		{
			try
			{
				// Any exception from the game singletons is read as leaving, so this check itself
				// never throws.
				return Game.instance == null || Game.instance.IsShuttingDown() || ZNet.instance == null;
			}
			catch { return true; }
		}

		// Has the world become visible? Deliberately a Hud/Player property, not any DropNSpawn type.
		private static bool Ready()
		{
			// Not ready without a local player or while it is teleporting. Also not ready while
			// Hud's loading screen object is active with an alpha above 0.01. Traverse reads
			// m_loadingScreen and its alpha by name, and a failure there is ignored, which counts
			// as ready.
			Player local = Player.m_localPlayer;
			if (local == null || local.IsTeleporting()) return false;
			Hud hud = Hud.instance;
			if (hud != null)
			{
				try
				{
					var tr = Traverse.Create(hud).Field("m_loadingScreen");
					Component ls = tr.GetValue() as Component;
					if (ls != null && ls.gameObject.activeInHierarchy && tr.Property("alpha").GetValue<float>() > 0.01f)
						return false;
				}
				catch { }
			}
			return true;
		}

		/// <summary>
		/// Frame-cost total taken when the timed pass began, handed to FrameCost.AddOwn with the
		/// measured time.
		/// </summary>
		private static double paceT0;
		/// <summary>
		/// Number of upcoming ProcessUpdateFrame calls to skip after a slow pass; cleared whenever
		/// the world is not ready.
		/// </summary>
		private static int skipFrames;
		/// <summary>
		/// Consecutive passes held back for a busy world build. After 300 in a row one pass runs
		/// and the count resets, so a long build gives 300 holds, one pass, 300 holds again.
		/// </summary>
		private static int buildSkipRun;
		private static long paceSkipped, slowSteps, deferredFrames, buildYielded;
		private static double slowMs, maxMs;

		// True while PaceFin is running the frame's remaining chain passes.
		private static bool extraRun;

		/// <summary>
		/// Decides, in order, whether this ProcessUpdateFrame call runs. Extra passes from PaceFin,
		/// and passes while SyncWatch.Holding is set, always run and are timed. Otherwise, on a
		/// client with deferral on, passes are skipped until the world has been ready for cDeferSec
		/// seconds. Then pending pace skips are used up one per call, and then, with build pausing
		/// on, a busy world build holds the pass.
		/// </summary>
		private static bool PacePre()
		{
			// keep measuring while PaceFin runs the extra passes
			double outer = FrameCost.Total;
			if (extraRun || (Plugin.cSyncBehind != null && Plugin.cSyncBehind.Value && SyncWatch.Holding))
			{
				paceT0 = outer;
				psw.Restart();
				return true;
			}
			bool ready = Ready();
			float now = Time.realtimeSinceStartup;
			// Losing readiness restarts the deferral clock and drops pending pace skips, so skips
			// never carry over a stretch where the world is not ready.
			if (!ready) { readySince = -1f; skipFrames = 0; }
			else if (readySince < 0) readySince = now;

			// A server is never deferred. Example: with cDeferSec 5, a client that becomes ready
			// at 20.0 s skips every pass until 25.0 s.
			if (Plugin.cDefer.Value && ZNet.instance != null && !ZNet.instance.IsServer()
				&& (!ready || now - readySince < Plugin.cDeferSec.Value))
			{
				deferredFrames++;
				return false;
			}
			// Only counted down while ready; a loss of readiness has already cleared it.
			if (Plugin.cPace.Value && ready && skipFrames > 0) { skipFrames--; paceSkipped++; return false; }

			if (Plugin.cPauseBuilds != null && Plugin.cPauseBuilds.Value && ready
				&& FrameCost.WorldBuildBusy && buildSkipRun < 300)
			{
				buildSkipRun++;
				buildYielded++;
				return false;
			}
			buildSkipRun = 0;
			paceT0 = outer;
			psw.Restart();
			return true;
		}

		/// <summary>
		/// Handles three cases. During its own extra passes it only records each pass's time. After
		/// a normal pass while SyncWatch.Holding is set, it records the pass and then calls the
		/// original again on the same instance while work is pending, within limits. Otherwise it
		/// records the pass and, with pacing on, arms skipFrames for a pass longer than cSlice. The
		/// incoming exception is returned in every case.
		/// </summary>
		private static Exception PaceFin(object __instance, System.Reflection.MethodBase __originalMethod, Exception __exception)
		{
			// inside PaceFin's own catch-up loop: count the pass without re-arming anything
			if (extraRun)
			{
				if (psw.IsRunning) { psw.Stop(); FrameCost.AddOwn("DNS", psw.Elapsed.TotalMilliseconds, paceT0, "sync work behind the loading screen"); }
				return __exception;
			}
			if (psw.IsRunning && __exception == null && __instance != null
				&& Plugin.cSyncBehind != null && Plugin.cSyncBehind.Value && SyncWatch.Holding)
			{
				psw.Stop();
				double head = psw.Elapsed.TotalMilliseconds;
				FrameCost.AddOwn("DNS", head, paceT0, "sync work behind the loading screen");
				// keep going with the rest of the queued work while the loading screen hides it
				Stopwatch extra = Stopwatch.StartNew();
				int done = 0;
				extraRun = true;
				try
				{
					// Stops at 500 extra passes, at the cSyncFrameMs budget, which includes the
					// first pass, or when no work is pending. Example: with a 12 ms budget and a 5
					// ms first pass, more passes start while the extra time is under 7 ms. The
					// budget is checked before each pass, so the last one can overrun it.
					while (done < 500 && head + extra.Elapsed.TotalMilliseconds < Plugin.cSyncFrameMs.Value && WorkPending(__instance))
					{
						done++;
						// MethodBase.Invoke runs the patched method, so PacePre and PaceFin run
						// again for each extra pass; extraRun makes them only time it.
						__originalMethod.Invoke(__instance, null);
					}
				}
				catch (Exception ex)
				{
					// Reflection wraps the pass's exception in TargetInvocationException, so the
					// inner message is logged; the failure ends the extra passes and does not
					// change the return value.
					Plugin.Log.LogWarning("sync work behind the loading screen stopped: " + (ex.InnerException ?? ex).Message);
				}
				finally { extraRun = false; }
				// These SyncWatch totals include the first pass as well as the extra ones.
				SyncWatch.behindFrames++;
				SyncWatch.behindMs += head + extra.Elapsed.TotalMilliseconds;
				return __exception;
			}
			if (psw.IsRunning)
			{
				psw.Stop();
				double ms = psw.Elapsed.TotalMilliseconds;
				if (ms > maxMs) maxMs = ms;
				// the chain has no tag of its own: without this its passes are missing from a spike's cost sum
				FrameCost.AddOwn("DNS", ms, paceT0, "runtime work");
				if (Plugin.cPace.Value && ms > Plugin.cSlice.Value)
				{
					slowSteps++;
					slowMs += ms;
					// Skips are only armed while ready. Example: a 7 ms pass with a 2 ms slice
					// sets skipFrames to ceil(3.5) = 4, so the next four calls are skipped.
					if (Ready()) skipFrames = (int)Math.Ceiling(ms / Plugin.cSlice.Value);
				}
			}
			return __exception;
		}

		// ==================== sync watch ====================
		// Times DropNSpawn's config passes, found by name, and reports whether its queued
		// work is still pending.
		private static readonly Stopwatch ssw = new Stopwatch();
		/// <summary>
		/// Unscaled time of the last finished outermost sync pass; the start value keeps
		/// SyncBusyWhat's 0.3 s window closed at startup.
		/// </summary>
		private static float lastPassAt = -100f;
		/// <summary>
		/// Nesting depth of timed sync passes on the main thread; only the outermost pass is timed,
		/// so nested patched calls are not counted twice.
		/// </summary>
		private static int syncDepth;
		private static double syncT0;
		/// <summary>
		/// Number of slow-pass log lines written, capped at 60.
		/// </summary>
		private static int syncLines;
		/// <summary>
		/// Thread recorded by InitSync; SyncPre and SyncFin ignore calls from any other thread.
		/// </summary>
		private static int mainThread = -1;
		/// <summary>
		/// Every method named in SyncNames that is declared on one of these types is timed, for all
		/// overloads, static or instance.
		/// </summary>
		private static readonly string[] SyncTypes = { "ObjectDropManager", "CharacterDropManager", "SpawnerManager", "SpawnSystemManager", "EventManager" };
		private static readonly string[] SyncNames = { "ApplySyncedPayload", "OnGameDataReady", "NotifyGameDataReady", "RunApplyCoordinator", "ApplyIfReady" };
		private static PropertyInfo pInst;
		/// <summary>
		/// Coordinator fields and coroutine handles read by SyncBusyWhat; a non-null handle is
		/// reported as busy.
		/// </summary>
		private static FieldInfo fRwc, fRlc, fGdr, fCfgR, fRuleR, fVnei;
		private static MethodInfo mNetPending, mSnapPending;

		/// <summary>
		/// Always resolves the busy-check members and installs SyncBusy and SyncBusyWhat as
		/// SyncWatch callbacks. The timing patches are added only when cSyncMeasure is on.
		/// </summary>
		private static void InitSync(Harmony h, Assembly asm)
		{
			mainThread = Thread.CurrentThread.ManagedThreadId;
			Type plugin = asm.GetType("DropNSpawn.DropNSpawnPlugin");
			Type rwc = asm.GetType("DropNSpawn.PluginRuntimeWorkCoordinator");
			Type rec = asm.GetType("DropNSpawn.PluginReloadCoordinator");
			Type net = asm.GetType("DropNSpawn.NetworkPayloadSyncSupport");
			Type vnei = asm.GetType("DropNSpawn.VneiCompatibility");
			pInst = plugin?.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			fRwc = plugin?.GetField("_runtimeWorkCoordinator", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			fRlc = plugin?.GetField("_reloadCoordinator", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			mNetPending = net?.GetMethod("HasPendingWork", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
			mSnapPending = rwc?.GetMethod("HasPendingSnapshotBuildWork", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
			fGdr = rwc?.GetField("_gameDataRefreshCoroutine", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			fCfgR = rec?.GetField("_configReloadCoroutine", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			fRuleR = rec?.GetField("_rulesReloadCoroutine", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			fVnei = vnei?.GetField("_pendingRefreshCoroutine", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			SyncWatch.Busy = SyncBusy;
			SyncWatch.What = SyncBusyWhat;

			// Lists which busy checks resolved, for the log line.
			string busy = (mNetPending != null ? "payload " : "") + (mSnapPending != null ? "snapshot " : "")
				+ (fGdr != null ? "refresh " : "") + (fCfgR != null ? "reload " : "") + (fVnei != null ? "vnei" : "");
			// Patching is opt-in.
			if (Plugin.cSyncMeasure == null || !Plugin.cSyncMeasure.Value)
			{
				Plugin.Log.LogInfo("sync watch: measuring off; busy checks: " + busy);
				return;
			}
			// The prefix runs first and the finalizer last among patches on the same method, so
			// the measured span wraps other patches too.
			HarmonyMethod pre = new HarmonyMethod(typeof(DNS).GetMethod("SyncPre", BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.First };
			HarmonyMethod fin = new HarmonyMethod(typeof(DNS).GetMethod("SyncFin", BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.Last };
			int n = 0;
			List<string> missing = new List<string>();
			List<MethodBase> patch = new List<MethodBase>();
			foreach (string tn in SyncTypes)
			{
				Type t = asm.GetType("DropNSpawn." + tn);
				if (t == null) { missing.Add(tn); continue; }
				foreach (string nm in SyncNames)
				{
					// DeclaringType must match, so inherited methods are not patched under a
					// derived type; abstract and open generic methods are left out.
					foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static))
						if (m.Name == nm && m.DeclaringType == t && !m.IsAbstract && !m.ContainsGenericParameters)
							patch.Add(m);
				}
			}
			// The coroutine bodies: the reload paths run as MoveNext outside
			// ProcessUpdateFrame.
			foreach (var co in new[]
			{
				new { t = rwc, n = "ProcessQueuedGameDataRefresh" },
				new { t = rec, n = "ProcessQueuedConfigReload" },
				new { t = rec, n = "ProcessQueuedRuleReload" },
				new { t = vnei, n = "ProcessQueuedRefreshesCoroutine" }
			})
			{
				if (co.t == null) { missing.Add(co.n); continue; }
				MethodInfo m = AccessTools.Method(co.t, co.n);
				// AccessTools.EnumeratorMoveNext finds the iterator's MoveNext, where the
				// coroutine body runs step by step; a method without one is listed as missing.
				MethodInfo mn = m != null ? AccessTools.EnumeratorMoveNext(m) : null;
				if (mn == null) { missing.Add(co.n); continue; }
				patch.Add(mn);
			}
			foreach (MethodBase m in patch)
			{
				// Each patch is tried on its own, so a failure is added to the missing names and
				// the rest still install.
				try { h.Patch(m, prefix: pre, finalizer: fin); n++; }
				catch (Exception ex) { missing.Add(m.Name + "(" + ex.Message + ")"); }
			}
			Plugin.Log.LogInfo("sync watch: timing " + n + " DropNSpawn config passes"
				+ (missing.Count > 0 ? " (not found: " + string.Join(", ", missing) + ")" : "")
				+ "; busy checks: " + busy);
		}

		// "PluginRuntimeWorkCoordinator.ProcessQueuedGameDataRefresh" instead of "MoveNext"
		private static string PassName(MethodBase m)
		{
			// For a MoveNext it takes the text between the first '<' and '>' of the iterator type
			// name and reports it under the type that declares the iterator. Example: MoveNext on
			// "<ProcessQueuedConfigReload>d__7" nested in PluginReloadCoordinator gives
			// "PluginReloadCoordinator.ProcessQueuedConfigReload". Without brackets the whole type
			// name is used.
			Type t = m.DeclaringType;
			string n = m.Name;
			if (n == "MoveNext" && t != null)
			{
				// iterator types are named like "<Method>d__12" - keep the angle-bracket part
				string tn = t.Name;
				int a1 = tn.IndexOf('<'), a2 = tn.IndexOf('>');
				n = a1 >= 0 && a2 > a1 ? tn.Substring(a1 + 1, a2 - a1 - 1) : tn;
				t = t.DeclaringType;
			}
			return (t != null ? t.Name + "." : "") + n;
		}

		// Only the main thread is measured; a pass on another thread would unbalance the depth count.
		private static void SyncPre()
		{
			if (Thread.CurrentThread.ManagedThreadId != mainThread) return;
			// Only the outermost entry records the frame-cost start and restarts the stopwatch;
			// nested passes only deepen the count.
			if (syncDepth++ == 0) { syncT0 = FrameCost.Total; ssw.Restart(); }
		}

		private static Exception SyncFin(MethodBase __originalMethod, Exception __exception)
		{
			// Ignores other threads and exits without a matching entry. When the outermost pass
			// ends, it drops passes under 0.5 ms and reports the rest to FrameCost and SyncWatch.
			// For 8 ms or more it also adds a frame tag and, for the first 60, a log line saying
			// whether the world was visible.
			if (Thread.CurrentThread.ManagedThreadId != mainThread || syncDepth <= 0) return __exception;
			if (--syncDepth != 0) return __exception;
			ssw.Stop();
			double ms = ssw.Elapsed.TotalMilliseconds;
			// Stamped before the 0.5 ms cut, so even a short pass keeps SyncBusyWhat busy for 0.3
			// s.
			lastPassAt = Time.unscaledTime;
			if (ms < 0.5) return __exception;
			string nm = PassName(__originalMethod);
			FrameCost.AddOwn("DNS-sync", ms, syncT0, nm);
			SyncWatch.Pass(nm, ms);
			if (ms >= 8)
			{
				FrameCost.Tag("DNS-sync", "DropNSpawn config pass " + nm + " " + ms.ToString("0") + " ms", 1);
				if (syncLines < 60)
				{
					syncLines++;
					bool hidden = SyncWatch.Holding || !Ready();
					Plugin.Log.LogInfo("sync watch: " + nm + " took " + ms.ToString("0") + " ms ("
						+ (LoggingOut() ? "logging out" : hidden ? "behind the loading screen" : "world visible") + ")");
				}
			}
			return __exception;
		}

		/// <summary>
		/// Reads a coordinator field from the plugin's Instance property. It returns null when the
		/// property, the field or the instance is missing, or when reading throws.
		/// </summary>
		private static object Coord(FieldInfo f)
		{
			try
			{
				object plugin = pInst?.GetValue(null, null);
				return plugin == null || f == null ? null : f.GetValue(plugin);
			}
			catch { return null; }
		}

		// Whether queued payload or snapshot work remains for the chain.
		private static bool WorkPending(object rwc)
		{
			// PaceFin uses this to end its extra passes. A check that is missing or throws counts
			// as no work, so a failing check ends the loop.
			try { if (mNetPending != null && (bool)mNetPending.Invoke(null, null)) return true; } catch { }
			try { if (mSnapPending != null && rwc != null && (bool)mSnapPending.Invoke(rwc, null)) return true; } catch { }
			return false;
		}

		/// <summary>
		/// Busy means SyncBusyWhat found anything to report.
		/// </summary>
		private static bool SyncBusy() { return SyncBusyWhat() != ""; }

		// What is still queued; a pass that ran within the last 0.3 s also counts as busy.
		private static string SyncBusyWhat()
		{
			// Builds a space-separated list from five independent checks, each in its own try, so
			// one failing read cannot hide the others. The result is trimmed, and an empty string
			// means idle. Example: a pending payload plus a running config reload give "payload
			// reload".
			string s = "";
			object rwc = Coord(fRwc), rec = Coord(fRlc);
			try { if (mNetPending != null && (bool)mNetPending.Invoke(null, null)) s += "payload "; } catch { }
			try { if (mSnapPending != null && rwc != null && (bool)mSnapPending.Invoke(rwc, null)) s += "snapshots "; } catch { }
			try { if (fGdr != null && rwc != null && fGdr.GetValue(rwc) != null) s += "game-data refresh "; } catch { }
			try { if (rec != null && ((fCfgR != null && fCfgR.GetValue(rec) != null) || (fRuleR != null && fRuleR.GetValue(rec) != null))) s += "reload "; } catch { }
			try { if (fVnei != null && fVnei.GetValue(null) != null) s += "vnei refresh "; } catch { }
			if (s == "" && Time.unscaledTime - lastPassAt < 0.3f) s = "pass just ran ";
			return s.Trim();
		}

		/// <summary>
		/// The pacing line is written whenever any pacing counter is non-zero. The stats line is
		/// written only when the sum of cache, skip and guard counters has changed since the last
		/// call. lastTotal starts at -1, so the first call always logs, even with every counter at
		/// zero.
		/// </summary>
		public static void LogStats()
		{
			if (slowSteps + paceSkipped + deferredFrames + buildYielded > 0)
				Plugin.Log.LogInfo("pacing: slow steps=" + slowSteps + " (avg " + (slowSteps > 0 ? (slowMs / slowSteps).ToString("F1") : "-")
					+ " ms, max " + maxMs.ToString("F1") + " ms) frames skipped=" + paceSkipped + " deferred=" + deferredFrames
					+ " yieldedToWorldBuilds=" + buildYielded);
			long total = sigHits + sigMiss + pickSkip + nullGuards;
			if (total == lastTotal) return;
			lastTotal = total;
			Plugin.Log.LogInfo("stats: signature cache hits=" + sigHits + " misses=" + sigMiss
				+ " (avg miss " + (sigMiss > 0 ? (sigMissMs / sigMiss).ToString("F2") : "-") + " ms)"
				+ " | pickable reconciles skipped=" + pickSkip
				+ " | CloneDropTable guards=" + nullGuards);
		}
		private static long lastTotal = -1;
	}
}
