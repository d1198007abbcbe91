// Stand-in for the DropNSpawn companion plug-in: the object drop rules (pickables and creature drops), their prefab snapshots and live reconciles.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DropNSpawn
{
    public static class ObjectDropManager
    {
        [Flags]
        public enum LiveObjectComponentKind { None = 0, CharacterDrop = 1, Pickable = 64 }

        // prefabs whose baseline is still to be captured; null while no snapshot build is in flight
        public static Queue<GameObject> _pendingSnapshotBuild;
        // game-data signature the rules were last applied against; null until the first full apply
        public static int? _lastAppliedGameDataSignature;
        public static string _lastAppliedConfigurationSignature;
        public static int _snapshotSignature;
        // the active rules are the synchronized (server) payload
        public static bool _synchronizedPayloadReady;
        public static PrefabProfileCatalog PrefabProfileCatalogState = new PrefabProfileCatalog(null);
        public static ObjectDropRuntimeState RuntimeState = new ObjectDropRuntimeState(null);
        // each prefab's values before any rule, by prefab name
        public static readonly Dictionary<string, PrefabSnapshot> _snapshots = new Dictionary<string, PrefabSnapshot>();
        public static readonly HashSet<GameObject> _trackedInstances = new HashSet<GameObject>();
        public static readonly Queue<KeyValuePair<GameObject, LiveObjectComponentKind>> _reconcileQueue = new Queue<KeyValuePair<GameObject, LiveObjectComponentKind>>();

        internal static void Reset()
        {
            _pendingSnapshotBuild = null;
            _lastAppliedGameDataSignature = null;
            _lastAppliedConfigurationSignature = null;
            _snapshotSignature = 0;
            _synchronizedPayloadReady = false;
            PrefabProfileCatalogState = new PrefabProfileCatalog(null);
            RuntimeState = new ObjectDropRuntimeState(null);
            _snapshots.Clear();
            _trackedInstances.Clear();
            _reconcileQueue.Clear();
        }

        // Names of every prefab and item: changes when the game's tables change. 0 while they do not exist.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ComputeGameDataSignatureCore()
        {
            ZNetScene scene = ZNetScene.instance;
            ObjectDB db = ObjectDB.instance;
            if (scene == null || db == null) return 0;
            uint h = 2166136261;
            h = Hash(h, scene.m_prefabs, false);
            h = Hash(h, scene.m_nonNetViewPrefabs, false);
            h = Hash(h, db.m_items, false);
            return (int)h;
        }

        // Names of the prefabs that carry a component the rules can change: what the snapshots cover.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ComputeSnapshotSignatureCore()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return 0;
            return (int)Hash(2166136261, scene.m_prefabs, true);
        }

        private static uint Hash(uint h, List<GameObject> list, bool ruledOnly)
        {
            foreach (GameObject go in list)
            {
                if (go == null || (ruledOnly && KindsOf(go) == LiveObjectComponentKind.None)) continue;
                foreach (char c in go.name) h = (h ^ c) * 16777619;
                h = (h ^ '\n') * 16777619;
            }
            return h;
        }

        internal static LiveObjectComponentKind KindsOf(GameObject go)
            => (go.GetComponent<Pickable>() != null ? LiveObjectComponentKind.Pickable : 0)
             | (go.GetComponent<CharacterDrop>() != null ? LiveObjectComponentKind.CharacterDrop : 0);

        public static string GetPrefabName(GameObject go)
        {
            if (go == null) return null;
            string n = go.name;
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return i >= 0 ? n.Substring(0, i).TrimEnd() : n;
        }

        // The rules of a synchronized payload become the active rules.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplySyncedPayload(List<ObjectDropEntry> entries)
        {
            RuntimeState = new ObjectDropRuntimeState(entries);
            PrefabProfileCatalogState = new PrefabProfileCatalog(entries);
            _synchronizedPayloadReady = true;
        }

        internal static void BeginSnapshotBuild()
        {
            var q = new Queue<GameObject>();
            foreach (GameObject p in ZNetScene.instance.m_prefabs)
                if (p != null && KindsOf(p) != LiveObjectComponentKind.None && !_snapshots.ContainsKey(p.name)) q.Enqueue(p);
            _pendingSnapshotBuild = q.Count > 0 ? q : null;
        }

        // One step of the snapshot build; false when there is none.
        internal static bool BuildNextSnapshot()
        {
            if (_pendingSnapshotBuild == null) return false;
            GameObject p = _pendingSnapshotBuild.Dequeue();
            if (_pendingSnapshotBuild.Count == 0) _pendingSnapshotBuild = null;
            if (p != null) CaptureSnapshot(p);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CaptureSnapshot(GameObject prefab)
        {
            var s = new PrefabSnapshot();
            Pickable pk = prefab.GetComponent<Pickable>();
            if (pk != null)
                s.Pickable = new PickableValues
                {
                    Item = pk.m_itemPrefab, Amount = pk.m_amount, MinAmountScaled = pk.m_minAmountScaled, DontScale = pk.m_dontScale,
                    OverrideName = pk.m_overrideName, ExtraDrops = CloneDropTable(pk.m_extraDrops)
                };
            CharacterDrop cd = prefab.GetComponent<CharacterDrop>();
            if (cd != null) s.CharacterDrops = new List<CharacterDrop.Drop>(cd.m_drops);
            _snapshots[prefab.name] = s;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DropTable CloneDropTable(DropTable source)
        {
            var copy = new DropTable { m_dropMin = source.m_dropMin, m_dropMax = source.m_dropMax, m_dropChance = source.m_dropChance, m_oneOfEach = source.m_oneOfEach, m_drops = new List<DropTable.DropData>() };
            foreach (DropTable.DropData d in source.m_drops) copy.m_drops.Add(d);
            return copy;
        }

        // Each captured prefab gets its baseline back plus the rules without conditions (conditions are judged per live object).
        internal static int ApplyToPrefabs()
        {
            int n = 0;
            foreach (KeyValuePair<string, PrefabSnapshot> s in _snapshots)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(s.Key);
                if (prefab == null) continue;
                List<ObjectDropEntry> entries = RuntimeState.EntriesFor(s.Key);
                Pickable pk = prefab.GetComponent<Pickable>();
                if (pk != null && s.Value.Pickable != null)
                {
                    s.Value.Pickable.CopyTo(pk);
                    foreach (ObjectDropEntry e in entries)
                        if (e.Pickable != null && !DropConditionEvaluator.HasConditions(e.Conditions)) e.Pickable.ApplyTo(pk);
                }
                CharacterDrop cd = prefab.GetComponent<CharacterDrop>();
                if (cd != null && s.Value.CharacterDrops != null)
                {
                    cd.m_drops = new List<CharacterDrop.Drop>(s.Value.CharacterDrops);
                    foreach (ObjectDropEntry e in entries)
                        if (e.CharacterDrops != null && !DropConditionEvaluator.HasConditions(e.Conditions)) cd.m_drops = new List<CharacterDrop.Drop>(e.CharacterDrops);
                }
                if (entries.Count > 0) n++;
            }
            return n;
        }

        // Patched after ZNetScene.CreateObject: a ruled object the game creates is reconciled, when the rules were applied
        // against the game data as it is now; otherwise it is tracked and a refresh (which reconciles the tracked ones) queued.
        internal static void ObjectCreated(GameObject __result)
        {
            if (__result == null || !PrefabProfileCatalogState.TryGetReconcileKinds(GetPrefabName(__result), out LiveObjectComponentKind kinds)) return;
            if (ComputeGameDataSignatureCore() == _lastAppliedGameDataSignature) QueueObjectInstanceReconcile(__result, kinds);
            else
            {
                TrackObjectInstance(__result);
                DropNSpawnPlugin.Instance._runtimeWorkCoordinator.QueueGameDataRefresh(DropNSpawnPlugin.ReloadDomain.Object, "game data changed");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void QueueObjectInstanceReconcile(GameObject target, LiveObjectComponentKind kinds)
        {
            TrackObjectInstance(target);
            _reconcileQueue.Enqueue(new KeyValuePair<GameObject, LiveObjectComponentKind>(target, kinds));
        }

        public static void TrackObjectInstance(GameObject target)
        {
            if (target != null) _trackedInstances.Add(target);
        }

        // After the rules changed, every tracked live object is reconciled again.
        internal static void QueueTrackedReconciles()
        {
            _trackedInstances.RemoveWhere(go => go == null);
            foreach (GameObject go in _trackedInstances)
                if (PrefabProfileCatalogState.TryGetReconcileKinds(GetPrefabName(go), out LiveObjectComponentKind k))
                    _reconcileQueue.Enqueue(new KeyValuePair<GameObject, LiveObjectComponentKind>(go, k));
        }

        // One live reconcile: the object takes its prefab's values, then the rules whose conditions hold where it stands.
        internal static bool ReconcileNext()
        {
            if (_reconcileQueue.Count == 0) return false;
            KeyValuePair<GameObject, LiveObjectComponentKind> r = _reconcileQueue.Dequeue();
            GameObject go = r.Key;
            string name = GetPrefabName(go);
            GameObject template = go != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (template == null || template == go) return true;
            List<ObjectDropEntry> entries = RuntimeState.EntriesFor(name);
            Vector3 pos = go.transform.position;
            Pickable live = go.GetComponent<Pickable>(), tp = template.GetComponent<Pickable>();
            if ((r.Value & LiveObjectComponentKind.Pickable) != 0 && live != null && tp != null)
            {
                PickableValues.From(tp).CopyTo(live);
                foreach (ObjectDropEntry e in entries)
                    if (e.Pickable != null && DropConditionEvaluator.HasConditions(e.Conditions) && DropConditionEvaluator.IsMet(e.Conditions, pos)) e.Pickable.ApplyTo(live);
            }
            CharacterDrop liveCd = go.GetComponent<CharacterDrop>(), tcd = template.GetComponent<CharacterDrop>();
            if ((r.Value & LiveObjectComponentKind.CharacterDrop) != 0 && liveCd != null && tcd != null)
            {
                liveCd.m_drops = new List<CharacterDrop.Drop>(tcd.m_drops);
                foreach (ObjectDropEntry e in entries)
                    if (e.CharacterDrops != null && DropConditionEvaluator.HasConditions(e.Conditions) && DropConditionEvaluator.IsMet(e.Conditions, pos)) liveCd.m_drops = new List<CharacterDrop.Drop>(e.CharacterDrops);
            }
            return true;
        }
    }
}
