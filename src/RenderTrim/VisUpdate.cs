/*
 * Skips redundant per-frame work on equipment visuals. Harmony prefixes on two other mods' methods
 * compare a signature of what each method reads with the one recorded after its last real run, and
 * cancel the call when nothing changed; a third prefix throttles VisEquipment.CustomUpdate by
 * camera distance. Init binds the settings, resolves VisEquipment's private fields and installs
 * the hooks in that order, so each prefix can rely on the field refs. State is kept per
 * VisEquipment instance id in two dictionaries, and each prefix hands a flag to its postfix, which
 * records a fresh snapshot only when the original really ran. Stale entries are purged by age, and
 * Stats reports and zeroes the session counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
#pragma warning disable CS0618

namespace RenderTrim
{
    // Skips of the per-frame reactions to the equipment visual update, each switchable, each keyed on an
    // unchanged-input signature and each with a periodic safety rerun:
    // - InventorySlots' UpdateCustomEquipmentVisualsFromZdo, which rebuilds the custom-slot visuals. Its
    //   inputs are the slots' ZDO values, the character's shown items and the visual list.
    // - BalrondAbsoluteOverhaul's RepairArmorBones. Its inputs are the body mesh, its root bone and the
    //   chest / leg item instances.
    // - An optional distance throttle on VisEquipment.CustomUpdate for characters far from the camera.
    public static class VisUpdate
    {
        /// <summary>
        /// Config section name shared by every setting bound in Init.
        /// </summary>
        private const string S = "24. Equipment Visual Updates";

        /// <summary>
        /// The switches and intervals are read through .Value on each call, so changing them in the
        /// config takes effect without re-hooking.
        /// </summary>
        private static ConfigEntry<bool> slotsOn;
        private static ConfigEntry<bool> bonesOn;
        private static ConfigEntry<bool> distOn;
        private static ConfigEntry<float> slotsSec;
        private static ConfigEntry<float> bonesSec;
        private static ConfigEntry<float> distM;
        private static ConfigEntry<int> distEvery;
        /// <summary>
        /// Logger passed to Init; the hook helpers use it because Init stores it before calling
        /// them.
        /// </summary>
        private static Action<string> log;

        // Forced-refresh epoch: bumping it makes the next skippable call run for every character even
        // when its inputs are unchanged.
        public static int Epoch;

        // VisEquipment's private fields, read directly.
        private static AccessTools.FieldRef<VisEquipment, ZNetView> fNview;
        /// <summary>
        /// Item hashes, model index and variant / quality values that VisEquipment keeps for what
        /// it currently shows; Shown folds all fifteen into one signature.
        /// </summary>
        private static AccessTools.FieldRef<VisEquipment, int> fChest;
        private static AccessTools.FieldRef<VisEquipment, int> fLeg;
        private static AccessTools.FieldRef<VisEquipment, int> fHelmet;
        private static AccessTools.FieldRef<VisEquipment, int> fShoulder;
        private static AccessTools.FieldRef<VisEquipment, int> fUtility;
        private static AccessTools.FieldRef<VisEquipment, int> fLeft;
        private static AccessTools.FieldRef<VisEquipment, int> fRight;
        private static AccessTools.FieldRef<VisEquipment, int> fTrinket;
        private static AccessTools.FieldRef<VisEquipment, int> fLeftBack;
        private static AccessTools.FieldRef<VisEquipment, int> fRightBack;
        private static AccessTools.FieldRef<VisEquipment, int> fModel;
        private static AccessTools.FieldRef<VisEquipment, int> fShVar;
        private static AccessTools.FieldRef<VisEquipment, int> fShQ;
        private static AccessTools.FieldRef<VisEquipment, int> fLeftVar;
        private static AccessTools.FieldRef<VisEquipment, int> fLeftBackVar;
        /// <summary>
        /// Lists of spawned chest and leg item objects, fingerprinted by Inst for the armor bone
        /// check.
        /// </summary>
        private static AccessTools.FieldRef<VisEquipment, List<GameObject>> fChestInst;
        private static AccessTools.FieldRef<VisEquipment, List<GameObject>> fLegInst;

        /// <summary>
        /// Set only once the matching hook is installed; they decide what Init's summary line and
        /// Stats report as not available.
        /// </summary>
        internal static bool slotsOk;
        internal static bool bonesOk;
        internal static bool distOk;

        /// <summary>
        /// Dropping the cached entries makes the next call of either skippable method take the
        /// new-character path and record a fresh snapshot; the distance throttle keeps no
        /// per-character state and is unaffected.
        /// </summary>
        public static void ForceRefresh(VisEquipment vis)
        {
            if (vis == null) return;
            // Remove on a missing key does nothing, so this can be called for a character that was
            // never seen.
            int k = vis.GetInstanceID();
            slotState.Remove(k);
            boneState.Remove(k);
        }

        /// <summary>
        /// Must run once before any hooked method is called: the prefixes dereference the config
        /// entries and field refs set here.
        /// </summary>
        internal static void Init(ConfigFile cfg, Harmony h, Action<string> L)
        {
            log = L;
            slotsOn = cfg.Bind(S, "InventorySlotsSkip", true, new ConfigDescription("Skip InventorySlots' per-frame custom-slot visual rebuild (it allocates garbage every frame for every character) while nothing it reads has changed: its ZDO values, the items the character shows (transmog included), the body model and its visual list. A full refresh still runs every InventorySlotsRefreshSec. Off = it runs every frame."));
            slotsSec = cfg.Bind(S, "InventorySlotsRefreshSec", 2f, new ConfigDescription("Safety refresh: the InventorySlots update runs at least this often per character even when nothing changed.", new AcceptableValueRange<float>(0.25f, 10f)));
            bonesOn = cfg.Bind(S, "ArmorBonesSkip", true, new ConfigDescription("Skip BalrondAbsoluteOverhaul's per-frame armor bone check while the body mesh, root bone and shown chest / leg items are unchanged. It still runs every ArmorBonesRecheckSec. Off = it runs every frame."));
            bonesSec = cfg.Bind(S, "ArmorBonesRecheckSec", 1f, new ConfigDescription("Safety recheck: the armor bone check runs at least this often per character.", new AcceptableValueRange<float>(0.25f, 10f)));
            distOn = cfg.Bind(S, "DistanceThrottle", false, new ConfigDescription("Characters farther than DistanceMeters from the camera update their equipment visuals (and every mod hooked on that) only every DistanceEveryNthFrame frames. Your own character always updates every frame. Equipment changes of far characters show up a few frames later. Off by default."));
            distM = cfg.Bind(S, "DistanceMeters", 40f, new ConfigDescription("Distance from the camera beyond which DistanceThrottle applies.", new AcceptableValueRange<float>(10f, 200f)));
            distEvery = cfg.Bind(S, "DistanceEveryNthFrame", 4, new ConfigDescription("Far characters update their equipment visuals once every this many frames.", new AcceptableValueRange<int>(2, 30)));
            // All eighteen field refs are resolved together; if any name is missing, Init returns
            // before any hook, so none of the three patches is installed.
            try
            {
                fNview = AccessTools.FieldRefAccess<VisEquipment, ZNetView>("m_nview");
                fChest = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
                fLeg = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
                fHelmet = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash");
                fShoulder = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemHash");
                fUtility = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentUtilityItemHash");
                fLeft = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftItemHash");
                fRight = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
                fTrinket = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentTrinketItemHash");
                fLeftBack = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftBackItemHash");
                fRightBack = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightBackItemHash");
                fModel = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentModelIndex");
                fShVar = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemVariant");
                fShQ = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemQuality");
                fLeftVar = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftItemVariant");
                fLeftBackVar = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftBackItemVariant");
                fChestInst = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_chestItemInstances");
                fLegInst = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_legItemInstances");
            }
            catch (Exception e)
            {
                L("[Equipment Visuals] VisEquipment fields not found, both skips off: " + e.Message);
                return;
            }
            // Each mod hook probes for its own target and logs and returns on its own when it is
            // absent, so one missing mod does not stop the other hook.
            HookSlots(h);
            HookBones(h);
            try
            {
                // DeclaredMethod only finds CustomUpdate when VisEquipment itself declares it; a
                // null result leaves distOk false.
                var cu = AccessTools.DeclaredMethod(typeof(VisEquipment), "CustomUpdate");
                if (cu != null)
                {
                    h.Patch(cu, prefix: new HarmonyMethod(typeof(VisUpdate), "DistPre") { priority = Priority.High });
                    distOk = true;
                }
                else L("[Equipment Visuals] VisEquipment.CustomUpdate not found, DistanceThrottle off");
            }
            catch (Exception e) { L("[Equipment Visuals] distance throttle hook failed: " + e.Message); }
            // Reports for each feature whether its hook exists and, if so, the current switch
            // value.
            L("[Equipment Visuals] InventorySlotsSkip " + (slotsOk ? (slotsOn.Value ? "on" : "off (switch)") : "not available")
                + ", ArmorBonesSkip " + (bonesOk ? (bonesOn.Value ? "on" : "off (switch)") : "not available")
                + ", DistanceThrottle " + (distOk ? (distOn.Value ? "on" : "off") : "not available"));
        }

        // ---- shared ----

        private static int Shown(VisEquipment v)
        {
            // Seed 17 with multiplier 31: each field shifts the running value before the next is
            // added, so swapped values give different results, e.g. chest 5 and leg 0 versus chest
            // 0 and leg 5.
            int k = 17;
            // The result is only a signature: two different equipment states can collide, and then
            // the change waits for the periodic rerun.
            k = (((((((((((((unchecked(k * 31 + fChest(v)) * 31 + fLeg(v)) * 31 + fHelmet(v)) * 31 + fShoulder(v)) * 31 + fUtility(v)) * 31 + fLeft(v)) * 31 + fRight(v)) * 31 + fTrinket(v)) * 31 + fLeftBack(v)) * 31 + fRightBack(v)) * 31 + fModel(v)) * 31 + fShVar(v)) * 31 + fShQ(v)) * 31 + fLeftVar(v)) * 31 + fLeftBackVar(v);
            return k;
        }
        /// <summary>
        /// Returns null when the view is missing or no longer valid, so callers compare and hash a
        /// null ZDO instead of failing; Inputs gives 0 for it.
        /// </summary>
        private static ZDO ZdoOf(VisEquipment v)
        {
            var nv = fNview(v);
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }
        /// <summary>
        /// Fingerprints a list of spawned objects by count and object identity, so a rebuilt list
        /// with new instances changes the value even if its count stays the same.
        /// </summary>
        private static int Inst(List<GameObject> l)
        {
            if (l == null) return 0;
            // Seeding with Count + 1 keeps an empty list (1) apart from a null list (0); a list
            // holding one null reference gives 2 * 31 + 0 = 62.
            int k = l.Count + 1;
            for (int i = 0; i < l.Count; i++)
            {
                var o = l[i];
                // The cast to object makes this a plain reference check, so a destroyed Unity
                // object still contributes its instance id rather than 0.
                k = k * 31 + ((object)o == null ? 0 : o.GetInstanceID());
            }
            return k;
        }
        /// <summary>
        /// Reused buffer for keys to delete, since a Dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<int> purgeTmp = new List<int>();
        /// <summary>
        /// Runs at most once a minute, from either prefix; nextPurge starts at 0, so the first call
        /// passes the gate.
        /// </summary>
        private static void MaybePurge(float t)
        {
            if (t < nextPurge) return;
            nextPurge = t + 60f;
            purgeTmp.Clear();
            // Entries neither skipped nor run for over 30 seconds belong to characters whose
            // hooked method stopped being called; dropping them bounds both dictionaries.
            foreach (var e in slotState) { if (t - e.Value.seen > 30f) purgeTmp.Add(e.Key); }
            foreach (var k in purgeTmp) slotState.Remove(k);
            purgeTmp.Clear();
            foreach (var e in boneState) { if (t - e.Value.seen > 30f) purgeTmp.Add(e.Key); }
            foreach (var k in purgeTmp) boneState.Remove(k);
        }

        // ---- InventorySlots: the per-frame custom-slot visual rebuild ----

        private struct SlotState
        {
            /// <summary>
            /// The ZDO object seen at the last run; a different reference, or null versus non-null,
            /// forces a run.
            /// </summary>
            public ZDO zdo;
            /// <summary>
            /// ZDO data revision at which inputs was last confirmed; while it is unchanged the slot
            /// values are not rehashed.
            /// </summary>
            public uint rev;
            /// <summary>
            /// Inputs hash of the custom-slot ZDO values.
            /// </summary>
            public int inputs;
            public int shown;
            /// <summary>
            /// Count of the InventorySlots visual collection, which all characters share.
            /// </summary>
            public int visCount;
            public int epoch;
            /// <summary>
            /// Value of isOwnEpoch at record time; clears and slot-definition changes bump it.
            /// </summary>
            public int ownEpoch;
            /// <summary>
            /// Time of the last real run; the safety refresh is measured from here, and skips do
            /// not move it.
            /// </summary>
            public float at;
            /// <summary>
            /// Time of the last run or skip, used only for purging.
            /// </summary>
            public float seen;
        }
        /// <summary>
        /// Keyed by VisEquipment instance id.
        /// </summary>
        private static readonly Dictionary<int, SlotState> slotState = new Dictionary<int, SlotState>();

        /// <summary>
        /// Delegate for the mod's readiness check; SlotsPost records state only when it returns
        /// true.
        /// </summary>
        private static Func<bool> isReady;
        /// <summary>
        /// The mod's visual collection; only its Count is read.
        /// </summary>
        private static ICollection isVisuals;
        private static PropertyInfo isSlotDefs;
        private static FieldInfo isDefsHolder;
        private static FieldInfo isDefsVersion;
        private static object isDefsObj;
        /// <summary>
        /// Stable hashes of the ZDO keys for every custom equipment slot, three per slot.
        /// </summary>
        private static int[] isKeys = new int[0];
        /// <summary>
        /// Starts at int.MinValue so the first RefreshKeys sees a changed version and builds the
        /// list.
        /// </summary>
        private static int isKeysVersion = int.MinValue;
        /// <summary>
        /// Starts far in the past so the first RefreshKeys passes its one-second gate; ClrPost
        /// resets it to the same value to force a recheck.
        /// </summary>
        private static float isKeysAt = -100f;
        /// <summary>
        /// Bumped whenever the cached signatures can no longer be trusted as a whole; every
        /// SlotState holding an older value runs once.
        /// </summary>
        private static int isOwnEpoch;

        /// <summary>
        /// The patch is applied only when the readiness check, the visual collection and the slot
        /// definitions are all found; the definitions version is optional, and without it
        /// RefreshKeys keeps the first non-empty key list.
        /// </summary>
        private static void HookSlots(Harmony h)
        {
            try
            {
                var t = AccessTools.TypeByName("InventorySlots.InventorySlotsPlugin");
                var m = t == null ? null : AccessTools.DeclaredMethod(t, "UpdateCustomEquipmentVisualsFromZdo", new Type[] { typeof(VisEquipment) });
                if (m == null) { log("[Equipment Visuals] InventorySlots update method not found (mod not installed or changed): InventorySlotsSkip off"); return; }
                // CreateDelegate without a target binds a static method; a failure here lands in
                // the outer catch and leaves the skip off.
                var rd = AccessTools.DeclaredMethod(t, "IsEquipmentMaterialManagerReady", Type.EmptyTypes);
                if (rd != null && rd.ReturnType == typeof(bool))
                    isReady = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), rd);
                try
                {
                    // Reads the static EquipmentVisuals object and its Visuals field once; that
                    // collection reference is then watched for its count for the rest of the
                    // session.
                    var evF = AccessTools.Field(t, "EquipmentVisuals");
                    var ev = evF == null ? null : evF.GetValue(null);
                    if (ev != null)
                    {
                        var vf = AccessTools.Field(ev.GetType(), "Visuals");
                        isVisuals = vf == null ? null : vf.GetValue(ev) as ICollection;
                    }
                }
                catch { }
                try
                {
                    isSlotDefs = AccessTools.Property(t, "SlotDefinitions");
                    isDefsHolder = AccessTools.Field(t, "InventoryDefinitions");
                    isDefsObj = isDefsHolder == null ? null : isDefsHolder.GetValue(null);
                    // The version field is looked up on the runtime type of the definitions holder
                    // captured here.
                    if (isDefsObj != null) isDefsVersion = AccessTools.Field(isDefsObj.GetType(), "SlotDefinitionVersion");
                }
                catch { }
                if (isReady == null || isVisuals == null || isSlotDefs == null)
                {
                    log("[Equipment Visuals] InventorySlots internals not found (ready=" + (isReady != null) + " visuals=" + (isVisuals != null) + " slots=" + (isSlotDefs != null) + "): InventorySlotsSkip off");
                    return;
                }
                // The prefix decides whether the original runs and passes that decision to the
                // postfix through __state; Priority.Last runs the postfix after other postfixes,
                // so the snapshot includes their changes.
                h.Patch(m,
                    prefix: new HarmonyMethod(typeof(VisUpdate), "SlotsPre") { priority = Priority.High },
                    postfix: new HarmonyMethod(typeof(VisUpdate), "SlotsPost") { priority = Priority.Last });
                // A change of the visual count while clearing forces the next runs.
                foreach (var ts in new Type[][] { Type.EmptyTypes, new Type[] { typeof(VisEquipment) } })
                {
                    // Both the parameterless and the per-character overload are patched when
                    // present; a missing one is passed over.
                    var cl = AccessTools.DeclaredMethod(t, "ClearCustomEquipmentVisuals", ts);
                    if (cl != null)
                        h.Patch(cl, prefix: new HarmonyMethod(typeof(VisUpdate), "ClrPre"),
                            postfix: new HarmonyMethod(typeof(VisUpdate), "ClrPost"));
                }
                slotsOk = true;
            }
            catch (Exception e) { slotsOk = false; log("[Equipment Visuals] InventorySlots hook failed, InventorySlotsSkip off: " + e.Message); }
        }

        // A count change in a clear forces the next runs for everyone and a key refresh.
        private static void ClrPre(out int __state) { __state = isVisuals != null ? isVisuals.Count : -1; }
        /// <summary>
        /// Harmony hands the count recorded by ClrPre to this postfix; it is -1 when the collection
        /// is unknown.
        /// </summary>
        private static void ClrPost(int __state)
        {
            if (isVisuals != null && isVisuals.Count != __state)
            {
                // Invalidates every cached slot state at once, since the shared collection changed
                // under all of them.
                isOwnEpoch++;
                // Lets the next RefreshKeys run immediately instead of waiting out its one-second
                // gate.
                isKeysAt = -100f;
                sResets++;
            }
        }

        /// <summary>
        /// Rebuilds the watched ZDO keys from the mod's slot definitions, at most once a second and
        /// only when the definitions version changed or the list is still empty.
        /// </summary>
        private static void RefreshKeys(float t)
        {
            if (t - isKeysAt < 1f) return;
            isKeysAt = t;
            // Stays 0 when the version field is missing or unreadable.
            int v = 0;
            try { if (isDefsVersion != null && isDefsObj != null) v = (int)isDefsVersion.GetValue(isDefsObj); }
            catch { }
            // An empty list is retried each second, so slots defined after startup are picked up
            // even without a version field.
            if (v == isKeysVersion && isKeys.Length != 0) return;
            var ks = new List<int>();
            try
            {
                var defs = isSlotDefs.GetValue(null) as IEnumerable;
                if (defs != null)
                    foreach (var d in defs)
                    {
                        if (d == null) continue;
                        var dt = d.GetType();
                        // Definitions are read by property name; only those whose Kind prints as
                        // CustomEquipment and that have a string Id contribute keys.
                        if (dt.GetProperty("Kind")?.GetValue(d)?.ToString() != "CustomEquipment") continue;
                        string id = dt.GetProperty("Id")?.GetValue(d) as string;
                        if (id == null) continue;
                        // The three ZDO keys read per custom equipment slot.
                        ks.Add(StringExtensionMethods.GetStableHashCode("InventorySlots_CustomEquipmentVisual_Item_" + id));
                        ks.Add(StringExtensionMethods.GetStableHashCode("InventorySlots_CustomEquipmentVisual_Variant_" + id));
                        ks.Add(StringExtensionMethods.GetStableHashCode("InventorySlots_CustomEquipmentVisual_Quality_" + id));
                    }
            }
            catch { }
            // A new version invalidates all slot states, since their Inputs hashes were made over
            // the old key list.
            if (v != isKeysVersion) isOwnEpoch++;
            // If enumeration throws partway, the keys gathered so far are still stored along with
            // the new version.
            isKeys = ks.ToArray();
            isKeysVersion = v;
        }
        /// <summary>
        /// Hashes the current int value at each watched key, 0 when unset; e.g. one slot's three
        /// keys holding 7, 0 and 2 give ((10 * 31 + 7) * 31 + 0) * 31 + 2 = 304639, the seed being
        /// 3 + 7.
        /// </summary>
        private static int Inputs(ZDO z)
        {
            if (z == null) return 0;
            int k = isKeys.Length + 7;
            for (int i = 0; i < isKeys.Length; i++) k = k * 31 + z.GetInt(isKeys[i], 0);
            return k;
        }

        /// <summary>
        /// Decides per call whether the rebuild may be skipped; the checks run from cheapest to
        /// costliest, and each early return counts its reason for Stats.
        /// </summary>
        private static bool SlotsPre(VisEquipment __0, out bool __state)
        {
            // True means the original runs and SlotsPost must record; every early return below
            // leaves it so.
            __state = true;
            // With the switch off, SlotsPost also drops this character's entry; with the plugin
            // inactive, it keeps recording.
            if (!slotsOn.Value || !Plugin.Active || __0 == null) return true;
            float t = Time.unscaledTime;
            MaybePurge(t);
            RefreshKeys(t);
            int k = __0.GetInstanceID();
            SlotState e;
            // A character without an entry always runs once so there is a snapshot to compare
            // against.
            if (!slotState.TryGetValue(k, out e)) { mNew++; return true; }
            // Safety refresh: with the 2-second default, an entry recorded at t = 10 forces a run
            // at t >= 12, however many frames were skipped.
            if (t - e.at >= slotsSec.Value) { mTime++; return true; }
            if (e.epoch != Epoch) { mEpoch++; return true; }
            if (e.ownEpoch != isOwnEpoch) { mOwn++; return true; }
            var z = ZdoOf(__0);
            // A different or vanished ZDO means the stored revision and inputs refer to another
            // object.
            if (z != e.zdo) { mZdo++; return true; }
            if (isVisuals.Count != e.visCount || Shown(__0) != e.shown) { mVis++; return true; }
            // Only a changed data revision triggers the costlier hash of the slot values; equal
            // values just advance the stored revision, so later frames skip the hash again.
            if (z != null && z.DataRevision != e.rev)
            {
                if (Inputs(z) != e.inputs) { mInputs++; return true; }
                e.rev = z.DataRevision;
            }
            e.seen = t;
            // The struct is a copy, so it is written back to keep the new seen time and revision.
            slotState[k] = e;
            sSlotsSkip++;
            // False tells SlotsPost not to record, since Harmony still runs postfixes after a
            // prefix cancels the original.
            __state = false;
            return false;
        }
        /// <summary>
        /// Stores a full snapshot after a real run; at and seen both start at now, so the refresh
        /// interval restarts.
        /// </summary>
        private static void SlotsPost(VisEquipment __0, bool __state)
        {
            if (!__state || __0 == null) return;
            sSlotsRun++;
            int k = __0.GetInstanceID();
            bool ready = false;
            // A missing ObjectDB or a throwing readiness check both count as not ready.
            try { ready = ObjectDB.instance != null && isReady(); }
            catch { }
            // Without an entry the next call runs as new, so a rebuild the mod skipped is not
            // mistaken for one that was done.
            if (!ready || !slotsOn.Value) { slotState.Remove(k); return; } // the game skipped the rebuild this time
            var z = ZdoOf(__0);
            float t = Time.unscaledTime;
            slotState[k] = new SlotState
            {
                zdo = z, rev = z != null ? z.DataRevision : 0u, inputs = Inputs(z), shown = Shown(__0),
                visCount = isVisuals.Count, epoch = Epoch, ownEpoch = isOwnEpoch, at = t, seen = t
            };
        }

        // ---- Balrond's RepairArmorBones ----

        private struct BoneState
        {
            public int body;      // body mesh renderer id
            public int mesh;      // its shared mesh
            public int root;      // its root bone
            public int chest;
            public int legs;
            public int shown;     // the full shown-item signature, the safety net
            public int epoch;
            public float at;
            public float seen;
        }
        private static readonly Dictionary<int, BoneState> boneState = new Dictionary<int, BoneState>();

        /// <summary>
        /// Installs prefix and postfix on the Balrond method; unlike the slots hook, it needs no
        /// other members of that mod.
        /// </summary>
        private static void HookBones(Harmony h)
        {
            try
            {
                var t = AccessTools.TypeByName("Balrond.Equipment.EquipmentVisualService");
                var m = t == null ? null : AccessTools.DeclaredMethod(t, "RepairArmorBones", new Type[] { typeof(VisEquipment) });
                if (m == null) { log("[Equipment Visuals] BalrondAbsoluteOverhaul RepairArmorBones not found (mod not installed or changed): ArmorBonesSkip off"); return; }
                h.Patch(m,
                    prefix: new HarmonyMethod(typeof(VisUpdate), "BonesPre") { priority = Priority.High },
                    postfix: new HarmonyMethod(typeof(VisUpdate), "BonesPost") { priority = Priority.Last });
                bonesOk = true;
            }
            catch (Exception e) { bonesOk = false; log("[Equipment Visuals] armor bones hook failed, ArmorBonesSkip off: " + e.Message); }
        }

        /// <summary>
        /// Snapshots what the bone check depends on; body, mesh and root stay 0 when the body model
        /// or its parts are absent.
        /// </summary>
        private static BoneState BonesNow(VisEquipment v, float t)
        {
            var b = v.m_bodyModel;
            // Epoch and both times are filled so the same value can serve as a stored entry in
            // BonesPost.
            var s = new BoneState { shown = Shown(v), chest = Inst(fChestInst(v)), legs = Inst(fLegInst(v)), epoch = Epoch, at = t, seen = t };
            if (b != null && b != null) // Unity null check
            {
                s.body = b.GetInstanceID();
                var m = b.sharedMesh; s.mesh = m != null ? m.GetInstanceID() : 0;
                var r = b.rootBone; s.root = r != null ? r.GetInstanceID() : 0;
            }
            return s;
        }

        /// <summary>
        /// Unlike SlotsPre, this builds the full current snapshot on every call that is not forced
        /// and compares all six parts, with no cheaper first test.
        /// </summary>
        private static bool BonesPre(VisEquipment __0, out bool __state)
        {
            __state = true;
            if (!bonesOn.Value || !Plugin.Active || __0 == null) return true;
            float t = Time.unscaledTime;
            MaybePurge(t);
            int k = __0.GetInstanceID();
            BoneState e;
            // No entry yet: run so that BonesPost records one.
            if (!boneState.TryGetValue(k, out e)) return true;
            // Safety recheck, by default one second after the last real run, or a changed Epoch.
            if (t - e.at >= bonesSec.Value || e.epoch != Epoch) return true;
            var n = BonesNow(__0, t);
            if (n.body != e.body || n.mesh != e.mesh || n.root != e.root ||
                n.chest != e.chest || n.legs != e.legs || n.shown != e.shown) return true;
            // Only seen moves on a skip; at keeps the last real run, so the recheck interval still
            // counts from it.
            e.seen = t;
            boneState[k] = e;
            sBonesSkip++;
            __state = false;
            return false;
        }
        /// <summary>
        /// Runs for every real call; with the switch off it counts the run but stores nothing.
        /// </summary>
        private static void BonesPost(VisEquipment __0, bool __state)
        {
            if (!__state || __0 == null) return;
            sBonesRun++;
            if (!bonesOn.Value) return;
            boneState[__0.GetInstanceID()] = BonesNow(__0, Time.unscaledTime);
        }

        // ---- distance throttle ----

        private static int camFrame = -1;
        private static Vector3 camPos;
        private static bool camOk;
        /// <summary>
        /// Lets CustomUpdate through for the local player and anyone within DistanceMeters; farther
        /// characters run on one frame in every DistanceEveryNthFrame and are cancelled on the
        /// rest.
        /// </summary>
        private static bool DistPre(VisEquipment __instance)
        {
            if (!distOn.Value || !Plugin.Active || __instance == null) return true;
            int f = Time.frameCount;
            // The camera position is read once per frame and reused for every character checked in
            // it; camFrame starts at -1, so the first call reads it.
            if (f != camFrame)
            {
                camFrame = f;
                camOk = false;
                try
                {
                    var cam = GameCamera.instance;
                    if (cam != null) { camPos = cam.transform.position; camOk = true; }
                }
                catch { }
            }
            // Without a camera position nothing is throttled.
            if (!camOk) return true;
            var lp = Player.m_localPlayer;
            if (lp != null && lp.gameObject == __instance.gameObject) return true; // you always update every frame
            float thr = distM.Value;
            // Squared distances avoid a square root: with 40 m the cut is 1600, so a character 41
            // m away (1681) counts as far.
            if ((__instance.transform.position - camPos).sqrMagnitude <= thr * thr) return true;
            // Never below 2, the lower end of the setting's range.
            int every = Math.Max(2, distEvery.Value);
            // The instance id spreads the far characters' updates over the frames.
            if ((f + (__instance.GetInstanceID() & 0x7FFF)) % every == 0) { sDistRun++; return true; }
            sDistSkip++;
            return false;
        }

        // ---- session counters ----

        private static int sSlotsRun, sSlotsSkip, sBonesRun, sBonesSkip, sDistRun, sDistSkip;
        /// <summary>
        /// Reasons SlotsPre let the original run, one counter per check, in check order.
        /// </summary>
        private static int mNew, mTime, mEpoch, mOwn, mZdo, mVis, mInputs;
        /// <summary>
        /// Count of clears that changed the visual count, shown next to mOwn.
        /// </summary>
        private static int sResets;
        /// <summary>
        /// Time of the next purge in MaybePurge.
        /// </summary>
        private static float nextPurge;
        /// <summary>
        /// Returns the counters gathered since the previous call and then zeroes them, so each
        /// report covers one interval; the tracked sizes are live dictionary counts and are not
        /// reset.
        /// </summary>
        internal static string Stats()
        {
            string stats = "invSlots " + (slotsOk ? (slotsOn.Value ? "on" : "off") : "n/a")
                + " run=" + sSlotsRun + " skipped=" + sSlotsSkip
                + " (ran because: new=" + mNew + " refresh=" + mTime + " forced=" + mEpoch
                + " cleared=" + mOwn + "/" + sResets
                + " zdo=" + mZdo + " shown=" + mVis + " slotData=" + mInputs + ")"
                + " | armorBones " + (bonesOk ? (bonesOn.Value ? "on" : "off") : "n/a")
                + " run=" + sBonesRun + " skipped=" + sBonesSkip
                + " | distance " + (distOk ? (distOn.Value ? "on" : "off") : "n/a")
                + " farRun=" + sDistRun + " farSkipped=" + sDistSkip
                + " | tracked " + slotState.Count + "/" + boneState.Count;
            sDistRun = sDistSkip = sBonesRun = sBonesSkip = sSlotsRun = sSlotsSkip = 0;
            sResets = mInputs = mVis = mZdo = mOwn = mEpoch = mTime = mNew = 0;
            return stats;
        }
    }
}
