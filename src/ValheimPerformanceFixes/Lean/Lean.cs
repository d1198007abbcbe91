/*
 * Installs client-only Harmony patches that cut per-frame allocations and repeated work, and keeps
 * counters of what they saved. Init stops early on a headless process. Otherwise it binds every
 * setting, runs each patch installer through Hook so one failure only costs that feature, applies
 * the physics callback flag, and then creates a hidden persistent object whose Runner drives timed
 * housekeeping. Alloc holds three of these features. Grass matrix arrays are parked when a
 * renderer is disabled, pooled once it is destroyed, and rented by the patched constructor.
 * Collision contacts are read into cached buffers, and ZDO setters compare typed values before
 * storing. Stats reads every counter and resets it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimPerformanceFixes.Lean
{
    /// <summary>
    /// Holds the bound settings, the single Harmony instance and the log delegate that the feature
    /// classes read, so Init must run before any installer uses L, h or a setting's Value.
    /// </summary>
    internal static class Lean
    {
        /// <summary>
        /// Owner id given to every patch made through h.
        /// </summary>
        internal const string HarmonyId = "vpf.ValheimPerformanceFixes.lean";

        /// <summary>
        /// Config section names shared by the entries bound in Init.
        /// </summary>
        private const string SA = "20. Allocation Cuts";
        private const string SM = "21. Terrain Mesh Reuse";
        private const string SO = "22. Object Pass";
        private const string SC = "23. Combat Housekeeping";

        /// <summary>
        /// Set by Init to add the "[Lean] " prefix to every line; it is null until then, so logging
        /// before Init throws.
        /// </summary>
        internal static Action<string> L;
        private static Harmony h;

        /// <summary>
        /// These stay null on a headless process because Init returns before binding, which is why
        /// Stats checks reuseOn for null.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> grassOn, reuseOn, contactOn, zdoOn, meshOn, idleOn, projOn, quietOn, mistOn, renCheckOn, editForgetOn, lateOn;
        private const string ST = "25. Terrain Edit Protection";
        internal static BepInEx.Configuration.ConfigEntry<bool> firstOn, joinOn;

        internal static void Init(BepInEx.Configuration.ConfigFile c, Action<string> log)
        {
            L = s => log("[Lean] " + s);
            // The returned count is only used for the log line below.
            int dropped = Removed.Forget(c);
            if (dropped > 0) L("dropped " + dropped + " old setting(s) of a removed feature (24. Support Lookups) from the .cfg");
            // Batch mode or a null graphics device means no rendering. Returning here leaves h,
            // every setting and the Runner uncreated.
            if (Application.isBatchMode
                || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                L("headless/server process: lean savings are client-only, nothing patched");
                return;
            }

            // All entries are bound before the first Hook, because the installers read their Value
            // and subscribe to SettingChanged.
            grassOn = c.Bind(SA, "GrassArrays", true,
                "The 64 KB instance array of each grass/clutter patch is handed back when the patch is destroyed and given (cleared) to the next new patch instead of a fresh one. Fewer garbage collections while you move. Off = vanilla.");
            reuseOn = c.Bind(SA, "CollisionReuse", true,
                "Unity reuses one collision callback object instead of making a new one for every contact callback (Physics.reuseCollisionCallbacks). Off = the game's own setting.");
            contactOn = c.Bind(SA, "ContactBuffer", true,
                "The character, impact-effect and floating-terrain collision handlers read their contact points into a reused array instead of a new array per callback. Same points, same order. Off = vanilla.");
            zdoOn = c.Bind(SA, "ZdoSetNoBox", true,
                "Setting a number, vector or rotation on a network object compares it with the stored value without boxing (vanilla allocates for every compare). Same result and same 'changed' answer. Off = vanilla.");

            meshOn = c.Bind(SM, "Enabled", true,
                "When a terrain tile is rebuilt but its heights, size and biomes are exactly the same as last time, the existing collision and render meshes are kept instead of being rebuilt (no collider re-cook). Any height change rebuilds as vanilla. Off = vanilla.");
            renCheckOn = c.Bind(SM, "RenderHeightCheck", true,
                "The render mesh is only kept when the tile's heights are checked again at that moment and match the heights it was built from, and the collision check ran in the same rebuild. Off = the render mesh follows the collision check alone.");
            editForgetOn = c.Bind(SM, "ForgetOnTerrainEdit", true,
                "Whenever a tile's terrain-edit data loads, is saved, or its terrain-edit object goes away, the kept meshes of that tile are forgotten so the next rebuild is a full one. Off = only the height compare decides.");
            lateOn = c.Bind(SM, "LateConflictCheck", true,
                "Every 2 s the terrain rebuild methods are checked again for other mods' patches, including mods that add or remove their patches while the game runs (for example a terrain mesh cache). While another mod is there, mesh reuse pauses and vanilla rebuilds run; it resumes when the other patch is gone. Off = checked once at start only.");

            firstOn = c.Bind(ST, "LoadEditsFirst", true,
                "Terrain-edit objects (dig, raise, level, paint and older terrain modifiers) are created as soon as their zone is ready, ahead of the per-frame object budget and never held back by the idle object pass. Edits made right after you arrive land on the existing edits instead of a fresh copy. Off = they load in the normal order.");
            joinOn = c.Bind(ST, "JoinExistingEdits", true,
                "When you dig, raise, level or paint a tile whose terrain-edit object is known but not created yet, it is created on the spot and your edit is added to it, instead of the game starting a second empty one that later replaces it. Off = vanilla.");
            idleOn = c.Bind(SO, "SkipIdlePasses", true,
                "The object create/remove pass (30 times a second) is skipped while nothing it looks at changed: same zone, same view range, every nearby object already created, no object added, removed or changed type, nothing held back by the removal cap or location keep-alive. Runs at least every 0.5 s anyway. Player builds and everything else still load in the game's own order. Off = vanilla.");
            projOn = c.Bind(SC, "ProjectileLook", true,
                "A projectile whose velocity is exactly zero keeps the same rotation the game would give it without Unity logging a 'Look rotation viewing vector is zero' warning each physics step. Off = vanilla.");
            quietOn = c.Bind(SC, "QuietLogs", true,
                "The per-request chest open/stack/take-all lines and 'Failed to send data' network lines are counted instead of written to the log. Off = vanilla logging.");
            mistOn = c.Bind(SC, "MistOnce", true,
                "Mist emitters read the mist volumes' positions once per frame instead of once per particle test. Same tests, same order, same results. Off = vanilla.");

            h = new Harmony(HarmonyId);

            // Each installer runs in turn; a throw is logged under its label and later installers
            // still run.
            Hook("grass arrays", Alloc.PatchGrass);
            Hook("contact buffer", Alloc.PatchContacts);
            Hook("zdo set", Alloc.PatchZdo);
            Hook("terrain mesh reuse", MeshKeep.Patch);
            Hook("projectile look", Combat.PatchProjectile);
            Hook("quiet logs", Combat.PatchQuiet);
            Hook("mist once", Combat.PatchMist);
            Hook("object pass", IdlePass.Prepare);
            Hook("terrain edit protection", TerrainGuard.Patch);

            // Applied once now, and again on every toggle of the setting.
            Alloc.ApplyReuse();
            reuseOn.SettingChanged += (s, e) => Alloc.ApplyReuse();

            // The object survives scene loads and is hidden and never saved, so its Runner keeps
            // ticking for the whole session.
            var go = new GameObject("vpf_lean");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Runner>();
            L("lean savings set up");
        }

        /// <summary>
        /// Any patches an installer made before throwing stay in place; only the exception message
        /// is logged.
        /// </summary>
        private static void Hook(string what, Action<Harmony> f)
        {
            try { f(h); } catch (Exception e) { L(what + " patch FAILED: " + e.Message); }
        }

        /// <summary>
        /// Returns true when the caller must not patch. A null method counts as not found. Each
        /// rival name is dropped if it contains any allowed string, ignoring case, and any name
        /// left over causes a stand-down. For example, with allowed "cache", a rival
        /// "TerrainCacheMod" is ignored but "OtherMod" stops the patch. With no allowed strings,
        /// any rival stops it.
        /// </summary>
        internal static bool StandDown(MethodBase m, string what, params string[] allowed)
        {
            if (m == null) { L(what + ": target method not found (game update?) - off"); return true; }
            var rivals = PatchGuard.Rivals(m, true, true);
            var others = new List<string>();
            foreach (string r in rivals)
            {
                bool ok = false;
                foreach (string a in allowed)
                    if (r.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0) ok = true;
                if (!ok) others.Add(r);
            }
            if (others.Count == 0) return false;
            L(what + " stands down: " + PatchGuard.Name(m) + " is also changed by " + string.Join(", ", others));
            return true;
        }

        // matches a Call or Callvirt of the given method
        internal static bool IsCall(CodeInstruction ci, MethodInfo target)
        {
            // Other opcodes, including ldftn, never match.
            if (ci.opcode != OpCodes.Call && ci.opcode != OpCodes.Callvirt) return false;
            var mi = ci.operand as MethodInfo;
            // The operand is compared by reference; a non-method operand becomes null and fails.
            return mi != null && mi == target;
        }

        /// <summary>
        /// Builds one report line and then zeroes the counters it read, so each call covers only
        /// the span since the previous call.
        /// </summary>
        internal static string Stats()
        {
            string s =
                "allocCuts grassArrays new=" + Alloc.sRentNew + " reused=" + Alloc.sRentReused
                + " handedBack=" + Alloc.sReturned + " pooled=" + Alloc.PoolCount()
                + " contactArraysSaved=" + Alloc.sContacts
                + " zdoSetUnboxed=" + Alloc.sZdoSame + "same/" + Alloc.sZdoSet + "changed"
                + " collisionReuse=" + (reuseOn != null && reuseOn.Value ? "on" : "off")
                + " | terrainMesh collisionKept=" + MeshKeep.sColKept + " renderKept=" + MeshKeep.sRenKept
                + " rebuilt=" + MeshKeep.sColBuilt + "/" + MeshKeep.sRenBuilt
                + " forgotten=" + MeshKeep.sForgot + (MeshKeep.Paused ? " (paused: other mod)" : "")
                + " | terrainEdits first=" + TerrainGuard.sFirst + " joined=" + TerrainGuard.sJoined
                + (TerrainGuard.waiting ? " (waiting for zone)" : "")
                + " | objectPass skipped=" + IdlePass.sSkipped + " ran=" + IdlePass.sRan + " (" + IdlePass.State() + ")"
                + " | combat zeroLook=" + Combat.sZeroLook + " quietLines=" + Combat.sQuiet
                + " mistSnapshots=" + Combat.sMistSnaps + " mistTests=" + Combat.sMistTests;
            // These two are incremented with Interlocked in RentMatrices, so they are reset the
            // same way; the other counters use plain writes.
            Interlocked.Exchange(ref Alloc.sRentNew, 0);
            Interlocked.Exchange(ref Alloc.sRentReused, 0);
            Alloc.sReturned = 0;
            Alloc.sContacts = 0;
            Alloc.sZdoSame = Alloc.sZdoSet = 0;
            MeshKeep.sForgot = MeshKeep.sRenBuilt = MeshKeep.sColBuilt = MeshKeep.sRenKept = MeshKeep.sColKept = 0;
            TerrainGuard.sFirst = TerrainGuard.sJoined = 0;
            IdlePass.sSkipped = IdlePass.sRan = 0;
            Combat.sMistSnaps = Combat.sQuiet = Combat.sZeroLook = 0;
            Combat.sMistTests = 0L;
            return s;
        }

        // Housekeeping on the main thread.
        private sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// Both timers start at zero, so the first Update runs both checks at once.
            /// </summary>
            private float nextCede;
            private float nextMesh;
            /// <summary>
            /// Runs every frame. Alloc.Tick only does real work every 15th frame, and any throw
            /// from it turns grass pooling off for good. IdlePass.Drive runs once a second and
            /// MeshKeep.Recheck every 2 s, both on real time, so game time scaling does not change
            /// them.
            /// </summary>
            private void Update()
            {
                try { Alloc.Tick(); }
                catch (Exception e) { L("grass array return failed, pooling off: " + e.Message); Alloc.grassBroken = true; }
                float now = Time.realtimeSinceStartup;
                // Example: at now=10.3 with nextCede=10.0 Drive runs and the next run is due at
                // 11.3. A failed Drive is logged and retried a second later.
                if (now >= nextCede) { nextCede = now + 1f; try { IdlePass.Drive(); } catch (Exception e) { L("object pass check failed: " + e.Message); } }
                if (now >= nextMesh) { nextMesh = now + 2f; try { MeshKeep.Recheck(); } catch (Exception e) { L("terrain mesh conflict check failed: " + e.Message); } }
            }
            /// <summary>
            /// Puts the game's collision callback setting back when the object is destroyed; any
            /// exception is swallowed.
            /// </summary>
            private void OnDestroy()
            {
                try { Alloc.RestoreReuse(); } catch { }
            }
        }
    }

    /// <summary>
    /// Allocation cuts. Grass arrays take the path constructor → RentMatrices, then OnDisable →
    /// parked, then destroy → Tick → pool.
    /// </summary>
    internal static class Alloc
    {
        /// <summary>
        /// Read and reset by Lean.Stats.
        /// </summary>
        internal static int sRentNew;
        internal static int sRentReused;
        internal static int sReturned;
        internal static int sContacts;
        internal static int sZdoSame;
        internal static int sZdoSet;

        /// <summary>
        /// Mirrors the grassOn setting. RentMatrices takes poolLock and uses Interlocked, so it is
        /// written for callers on any thread.
        /// </summary>
        internal static volatile bool grassLive;
        /// <summary>
        /// Set when the constructor transpile fails or Tick throws; nothing here clears it.
        /// </summary>
        internal static bool grassBroken;
        private static readonly object poolLock = new object();

        /// <summary>
        /// Holds cleared arrays of length GrassLen, at most PoolCap of them.
        /// </summary>
        private static readonly Stack<Matrix4x4[]> pool = new Stack<Matrix4x4[]>();
        /// <summary>
        /// Keyed by instance id. A disabled renderer's array waits here until the renderer is
        /// destroyed, and re-enabling it removes the entry, so an array still in use is never
        /// pooled.
        /// </summary>
        private static readonly Dictionary<int, Parked> parked = new Dictionary<int, Parked>();
        /// <summary>
        /// Reused scratch list. Keys are collected first because removing from a Dictionary while
        /// enumerating it throws.
        /// </summary>
        private static readonly List<int> parkedGone = new List<int>();
        /// <summary>
        /// Accessor for the renderer's m_instances field; it stays null when PatchGrass bails out,
        /// and GrassOff checks for that.
        /// </summary>
        private static AccessTools.FieldRef<InstanceRenderer, Matrix4x4[]> irArr;
        /// <summary>
        /// Only arrays of exactly this length are rented from or returned to the pool: 1024
        /// matrices of 64 bytes each is 64 KB.
        /// </summary>
        private const int GrassLen = 1024;
        /// <summary>
        /// Arrays beyond this cap are left to the garbage collector, so the pool holds at most 96 ×
        /// 64 KB = 6 MB.
        /// </summary>
        private const int PoolCap = 96;
        /// <summary>
        /// The renderer reference is kept so Tick can tell, through Unity's null check, when the
        /// renderer has been destroyed.
        /// </summary>
        private struct Parked { public InstanceRenderer r; public Matrix4x4[] a; }

        internal static int PoolCount() { lock (poolLock) return pool.Count; }

        /// <summary>
        /// Requires the constructor, OnEnable, OnDisable and the m_instances field to exist, and
        /// backs off if another mod patches the constructor. The three patches then go in together.
        /// </summary>
        internal static void PatchGrass(Harmony h)
        {
            var ctor = AccessTools.DeclaredConstructor(typeof(InstanceRenderer), Type.EmptyTypes, false);
            var on = AccessTools.DeclaredMethod(typeof(InstanceRenderer), "OnEnable");
            var off = AccessTools.DeclaredMethod(typeof(InstanceRenderer), "OnDisable");
            if (ctor == null || on == null || off == null || AccessTools.DeclaredField(typeof(InstanceRenderer), "m_instances") == null)
            {
                Lean.L("grass arrays: InstanceRenderer members not found - off");
                return;
            }
            if (Lean.StandDown(ctor, "grass arrays")) return;
            irArr = AccessTools.FieldRefAccess<InstanceRenderer, Matrix4x4[]>("m_instances");
            grassLive = Lean.grassOn.Value;
            // The volatile copy is what the patched code reads, so changing the setting takes
            // effect without any repatching.
            Lean.grassOn.SettingChanged += (s, e) => grassLive = Lean.grassOn.Value;
            h.Patch(ctor, transpiler: new HarmonyMethod(typeof(Alloc), "GrassCtorT"));
            h.Patch(off, prefix: new HarmonyMethod(typeof(Alloc), "GrassOff"));
            h.Patch(on, postfix: new HarmonyMethod(typeof(Alloc), "GrassOn"));
        }

        /// <summary>
        /// Swaps the Matrix4x4 newarr for a static call to RentMatrices. Both take an int length
        /// off the stack and leave an array, so the code around them is unchanged. If the swap does
        /// not happen, grassBroken keeps pooling off.
        /// </summary>
        private static IEnumerable<CodeInstruction> GrassCtorT(IEnumerable<CodeInstruction> ins)
        {
            var rent = AccessTools.Method(typeof(Alloc), "RentMatrices");
            bool done;
            var list = PatchGuard.ReplaceCalls(ins,
                ci => ci.opcode == OpCodes.Newarr && ci.operand is Type t && t == typeof(Matrix4x4),
                rent, 1, "grass arrays", Lean.L, out done);
            if (done) Lean.L("grass arrays patched"); else grassBroken = true;
            return list;
        }

        /// <summary>
        /// Public so the rewritten constructor can call it. Example: n=1024 with 3 pooled arrays
        /// pops one and counts it as reused; with an empty pool it counts a new one and allocates;
        /// n=512 just allocates and counts nothing. Pooled arrays were cleared by Tick, so they
        /// look like fresh ones.
        /// </summary>
        public static Matrix4x4[] RentMatrices(int n)
        {
            if (n == GrassLen && grassLive && !grassBroken)
            {
                lock (poolLock)
                    if (pool.Count > 0)
                    {
                        Interlocked.Increment(ref sRentReused);
                        return pool.Pop();
                    }
                Interlocked.Increment(ref sRentNew);
            }
            return new Matrix4x4[n];
        }

        /// <summary>
        /// Prefix on OnDisable. It only records the array, overwriting any earlier entry for the
        /// same id. The array is not taken from the renderer here, and any exception is swallowed
        /// so the disable still runs.
        /// </summary>
        private static void GrassOff(InstanceRenderer __instance)
        {
            if (!grassLive || grassBroken || irArr == null) return;
            try
            {
                var arr = irArr(__instance);
                if (arr != null && arr.Length == GrassLen)
                    parked[__instance.GetInstanceID()] = new Parked { r = __instance, a = arr };
            }
            catch { }
        }

        /// <summary>
        /// A re-enabled renderer still uses its array, so it must not reach the pool.
        /// </summary>
        private static void GrassOn(InstanceRenderer __instance)
        {
            if (parked.Count > 0) parked.Remove(__instance.GetInstanceID());
        }

        // main thread only
        private static int tickFrame;
        /// <summary>
        /// The counter only advances while something is parked, so the scan runs on every 15th call
        /// that finds entries. Entries whose renderer has been destroyed are removed; while pooling
        /// is on their arrays are cleared and pushed if the pool is under PoolCap, otherwise they
        /// are simply dropped.
        /// </summary>
        internal static void Tick()
        {
            if (parked.Count == 0 || ++tickFrame % 15 != 0) return;
            parkedGone.Clear();
            foreach (var kv in parked)
                if (kv.Value.r == null) parkedGone.Add(kv.Key);
            for (int i = 0; i < parkedGone.Count; i++)
            {
                var p = parked[parkedGone[i]];
                parked.Remove(parkedGone[i]);
                if (!grassLive || grassBroken) continue;
                // Pooled arrays are handed out cleared.
                Array.Clear(p.a, 0, p.a.Length);
                // RentMatrices pops under the same lock, so the count check and the push cannot
                // interleave with a pop.
                lock (poolLock)
                    if (pool.Count < PoolCap) { pool.Push(p.a); sReturned++; }
            }
            // With pooling switched off, entries of live renderers are discarded as well, so no
            // arrays are held back.
            if (!grassLive && parked.Count > 0) parked.Clear(); // pooling off: drop parked arrays
        }

        // -------- collision callback reuse

        private static bool reuseHeld;
        private static bool reuseOrig;
        /// <summary>
        /// Does nothing before Init binds the setting. The game's own value is saved only on the
        /// first enable, so repeated calls never save our own true by mistake. Turning the setting
        /// off restores the saved value.
        /// </summary>
        internal static void ApplyReuse()
        {
            if (Lean.reuseOn == null) return;
            if (Lean.reuseOn.Value)
            {
                if (!reuseHeld)
                {
                    reuseOrig = Physics.reuseCollisionCallbacks;
                    reuseHeld = true;
                }
                Physics.reuseCollisionCallbacks = true;
            }
            else RestoreReuse();
        }
        /// <summary>
        /// Does nothing unless a value was saved. Clearing reuseHeld lets the next enable save the
        /// game's value again.
        /// </summary>
        internal static void RestoreReuse()
        {
            if (!reuseHeld) return;
            reuseHeld = false;
            Physics.reuseCollisionCallbacks = reuseOrig;
        }

        // -------- collision contact arrays

        private static readonly ContactPoint[] noContacts = new ContactPoint[0];
        /// <summary>
        /// One cached buffer per exact count from 1 to 64. A buffer is handed out again to the next
        /// callback with the same count and overwritten; index 0 is unused because noContacts
        /// covers zero.
        /// </summary>
        private static readonly ContactPoint[][] byCount = new ContactPoint[65][]; // 0..64 only
        /// <summary>
        /// Mirrors contactOn for the replacement method.
        /// </summary>
        private static volatile bool contactLive;

        /// <summary>
        /// The third argument is the number of contacts property reads expected in each handler,
        /// passed on to ReplaceCalls.
        /// </summary>
        internal static void PatchContacts(Harmony h)
        {
            contactLive = Lean.contactOn.Value;
            Lean.contactOn.SettingChanged += (s, e) => contactLive = Lean.contactOn.Value;
            Contact(h, AccessTools.DeclaredMethod(typeof(Character), "OnCollisionStay"), 1);
            Contact(h, AccessTools.DeclaredMethod(typeof(ImpactEffect), "OnCollisionEnter"), 2);
            Contact(h, AccessTools.DeclaredMethod(typeof(FloatingTerrain), "OnCollisionStay"), 1);
        }

        /// <summary>
        /// The expected count is stored before h.Patch because Harmony runs the transpiler during
        /// that call, and ContactT looks the count up there.
        /// </summary>
        private static void Contact(Harmony h, MethodInfo m, int n)
        {
            if (Lean.StandDown(m, "contact buffer")) return;
            contactExpect[PatchGuard.Name(m)] = n;
            h.Patch(m, transpiler: new HarmonyMethod(typeof(Alloc), "ContactT"));
        }

        private static readonly Dictionary<string, int> contactExpect = new Dictionary<string, int>();

        /// <summary>
        /// Replaces each read of Collision.contacts with a call to Contacts, which takes the same
        /// Collision from the stack. A method with no stored count is looked up as 0.
        /// </summary>
        private static IEnumerable<CodeInstruction> ContactT(IEnumerable<CodeInstruction> ins, MethodBase original)
        {
            var get = AccessTools.PropertyGetter(typeof(Collision), "contacts");
            var rep = AccessTools.Method(typeof(Alloc), "Contacts");
            int n;
            contactExpect.TryGetValue(PatchGuard.Name(original), out n);
            bool done;
            return PatchGuard.ReplaceCalls(ins, ci => Lean.IsCall(ci, get), rep, n,
                "contact buffer " + PatchGuard.Name(original), Lean.L, out done);
        }

        // Reads the contacts into a reused array of the exact count; anything
        // unexpected falls straight back to the real property getter.
        public static ContactPoint[] Contacts(Collision c)
        {
            // With the feature off, the handler gets the normal getter's result.
            if (!contactLive || c == null) return c.contacts;
            int n = c.contactCount;
            // A shared empty array is returned for zero contacts and still counts as a saved
            // allocation.
            if (n == 0) { sContacts++; return noContacts; }
            // Counts above 64 have no cached buffer and take the normal getter.
            if (n > 64) return c.contacts;
            // The buffer is created on first use, for example byCount[3] with length 3, and reused
            // after that.
            var buf = byCount[n] ?? (byCount[n] = new ContactPoint[n]);
            if (c.GetContacts(buf) != n) return c.contacts; // changed between the two calls
            sContacts++;
            return buf;
        }

        // -------- ZDO setters

        private static Dictionary<ZDOID, BinarySearchDictionary<int, float>> sF;
        private static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> sV;
        private static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> sQ;
        private static Dictionary<ZDOID, BinarySearchDictionary<int, int>> sI;
        private static Dictionary<ZDOID, BinarySearchDictionary<int, long>> sL;
        private static bool zdoLive;

        /// <summary>
        /// Returns null when the field is missing, is not static, or holds a different type.
        /// </summary>
        private static T StaticField<T>(string name) where T : class
        {
            var f = AccessTools.DeclaredField(typeof(ZDOExtraData), name);
            return f == null || !f.IsStatic ? null : f.GetValue(null) as T;
        }

        /// <summary>
        /// All five stores must be found or nothing is patched. Set and Update for Vector3 share
        /// the same prefix logic.
        /// </summary>
        internal static void PatchZdo(Harmony h)
        {
            sF = StaticField<Dictionary<ZDOID, BinarySearchDictionary<int, float>>>("s_floats");
            sV = StaticField<Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>>("s_vec3");
            sQ = StaticField<Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>>("s_quats");
            sI = StaticField<Dictionary<ZDOID, BinarySearchDictionary<int, int>>>("s_ints");
            sL = StaticField<Dictionary<ZDOID, BinarySearchDictionary<int, long>>>("s_longs");
            if (sF == null || sV == null || sQ == null || sI == null || sL == null)
            {
                Lean.L("zdo set: ZDOExtraData stores not found - off");
                return;
            }
            zdoLive = Lean.zdoOn.Value;
            Lean.zdoOn.SettingChanged += (s, e) => zdoLive = Lean.zdoOn.Value;
            var t = typeof(ZDOExtraData);
            var zid = typeof(ZDOID);
            var key = typeof(int);
            int n = 0;
            n += One(h, AccessTools.DeclaredMethod(t, "Set", new[] { zid, key, typeof(float) }), "SetF");
            n += One(h, AccessTools.DeclaredMethod(t, "Set", new[] { zid, key, typeof(Vector3) }), "SetV");
            n += One(h, AccessTools.DeclaredMethod(t, "Update", new[] { zid, key, typeof(Vector3) }), "UpdV");
            n += One(h, AccessTools.DeclaredMethod(t, "Set", new[] { zid, key, typeof(Quaternion) }), "SetQ");
            n += One(h, AccessTools.DeclaredMethod(t, "Set", new[] { zid, key, typeof(int) }), "SetI");
            n += One(h, AccessTools.DeclaredMethod(t, "Set", new[] { zid, key, typeof(long) }), "SetL");
            Lean.L("zdo set: " + n + "/6 setters patched");
        }

        /// <summary>
        /// Only setters that return bool are patched, because the prefixes set __result.
        /// Priority.Last makes this prefix run after the others, so __runOriginal already reflects
        /// their decisions.
        /// </summary>
        private static int One(Harmony h, MethodInfo m, string pre)
        {
            if (m == null || m.ReturnType != typeof(bool))
            {
                Lean.L("zdo set: a ZDOExtraData setter was not found");
                return 0;
            }
            if (Lean.StandDown(m, "zdo set")) return 0;
            h.Patch(m, prefix: new HarmonyMethod(typeof(Alloc), pre) { priority = Priority.Last });
            return 1;
        }

        // The typed compares run without boxing; nothing is stored when the value already matches.
        private static bool SetF(ZDOID zid, int hash, float value, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            if (!zdoLive) return true;
            BinarySearchDictionary<int, float> d;
            if (!sF.TryGetValue(zid, out d) || d == null || !d.TryGetValue(hash, out float cur)) return true;
            // float.Equals treats NaN as equal to NaN, so a stored NaN set to NaN again counts as
            // unchanged.
            if (cur.Equals(value)) { sZdoSame++; __result = false; return false; }
            d[hash] = value; sZdoSet++; __result = true; return false;
        }
        private static bool SetV(ZDOID zid, int hash, Vector3 value, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            if (!zdoLive) return true;
            BinarySearchDictionary<int, Vector3> d;
            if (!sV.TryGetValue(zid, out d) || d == null || !d.TryGetValue(hash, out Vector3 cur)) return true;
            // Equals compares the components exactly, unlike Unity's == operator, which allows a
            // small tolerance.
            if (cur.Equals(value)) { sZdoSame++; __result = false; return false; }
            d[hash] = value; sZdoSet++; __result = true; return false;
        }
        private static bool UpdV(ZDOID zid, int hash, Vector3 value, ref bool __result, bool __runOriginal)
        {
            // Update and Set share one check-and-store path.
            return SetV(zid, hash, value, ref __result, __runOriginal);
        }
        private static bool SetQ(ZDOID zid, int hash, Quaternion value, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            if (!zdoLive) return true;
            BinarySearchDictionary<int, Quaternion> d;
            if (!sQ.TryGetValue(zid, out d) || d == null || !d.TryGetValue(hash, out Quaternion cur)) return true;
            // Exact component compare, unlike Quaternion's == operator, which compares by dot
            // product.
            if (cur.Equals(value)) { sZdoSame++; __result = false; return false; }
            d[hash] = value; sZdoSet++; __result = true; return false;
        }
        private static bool SetI(ZDOID zid, int hash, int value, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            if (!zdoLive) return true;
            BinarySearchDictionary<int, int> d;
            if (!sI.TryGetValue(zid, out d) || d == null || !d.TryGetValue(hash, out int cur)) return true;
            // Integer values compare directly, so no boxing takes place.
            if (cur == value) { sZdoSame++; __result = false; return false; }
            d[hash] = value; sZdoSet++; __result = true; return false;
        }
        private static bool SetL(ZDOID zid, int hash, long value, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            if (!zdoLive) return true;
            BinarySearchDictionary<int, long> d;
            if (!sL.TryGetValue(zid, out d) || d == null || !d.TryGetValue(hash, out long cur)) return true;
            if (cur == value) { sZdoSame++; __result = false; return false; }
            d[hash] = value; sZdoSet++; __result = true; return false;
        }
    }
}
