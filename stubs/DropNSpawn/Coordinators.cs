// Stand-in for the DropNSpawn companion plug-in: its queued work (game-data refresh, per-frame runtime work, config and rule reloads, payload sync, VNEI listing).
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DropNSpawn
{
    public class PluginRuntimeWorkCoordinator
    {
        private readonly DropNSpawnPlugin plugin;
        public Coroutine _gameDataRefreshCoroutine;
        private bool refreshAgain;

        public PluginRuntimeWorkCoordinator(DropNSpawnPlugin plugin)
        {
            this.plugin = plugin;
        }

        // Runs a refresh of the rules against the game's prefab tables, or waits for those tables to exist.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QueueGameDataRefresh(DropNSpawnPlugin.ReloadDomain domain, string reason)
        {
            if (ZNetScene.instance == null || ObjectDB.instance == null) { DropNSpawnPlugin.Defer(domain); return; }
            DropNSpawnPlugin.ClearDeferred();
            if (_gameDataRefreshCoroutine != null) { refreshAgain = true; return; }
            _gameDataRefreshCoroutine = plugin.StartCoroutine(ProcessQueuedGameDataRefresh(reason));
        }

        private IEnumerator ProcessQueuedGameDataRefresh(string reason)
        {
            do
            {
                refreshAgain = false;
                yield return null;
                int snap = ObjectDropManager.ComputeSnapshotSignatureCore();
                if (snap != 0 && snap != ObjectDropManager._snapshotSignature)
                {
                    ObjectDropManager._snapshotSignature = snap;
                    ObjectDropManager.BeginSnapshotBuild();
                }
                // the snapshots are captured a few a frame by ProcessUpdateFrame
                while (ObjectDropManager._pendingSnapshotBuild != null) yield return null;
                int sig = ObjectDropManager.ComputeGameDataSignatureCore();
                string cfg = ObjectDropManager.RuntimeState.ConfigurationSignature;
                if (sig != 0 && (sig != ObjectDropManager._lastAppliedGameDataSignature || cfg != ObjectDropManager._lastAppliedConfigurationSignature))
                {
                    int n = ObjectDropManager.ApplyToPrefabs();
                    ObjectDropManager._lastAppliedGameDataSignature = sig;
                    ObjectDropManager._lastAppliedConfigurationSignature = cfg;
                    ObjectDropManager.QueueTrackedReconciles();
                    VneiCompatibility.QueueRefresh();
                    DropNSpawnPlugin.Log.LogInfo("game data refresh (" + reason + "): rules applied to " + n + " prefab(s)");
                }
            } while (refreshAgain);
            _gameDataRefreshCoroutine = null;
        }

        // The per-frame runtime work: synced payloads, snapshot captures, live reconciles, about 1 ms a frame (at least one step).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessUpdateFrame()
        {
            Stopwatch sw = Stopwatch.StartNew();
            do
            {
                if (NetworkPayloadSyncSupport.TryTake(out List<ObjectDropEntry> payload))
                {
                    ObjectDropManager.ApplySyncedPayload(payload);
                    QueueGameDataRefresh(DropNSpawnPlugin.ReloadDomain.Object, "synced payload");
                }
                else if (!ObjectDropManager.BuildNextSnapshot() && !ObjectDropManager.ReconcileNext()) break;
            } while (sw.Elapsed.TotalMilliseconds < 1.0);
        }

        public bool HasPendingSnapshotBuildWork() => ObjectDropManager._pendingSnapshotBuild != null;
    }

    public class PluginReloadCoordinator
    {
        private readonly DropNSpawnPlugin plugin;
        public Coroutine _configReloadCoroutine, _rulesReloadCoroutine;
        private List<ObjectDropEntry> queuedRules;

        public PluginReloadCoordinator(DropNSpawnPlugin plugin)
        {
            this.plugin = plugin;
        }

        private IEnumerator ProcessQueuedConfigReload()
        {
            yield return null;
            plugin.Config.Reload();
            _configReloadCoroutine = null;
            plugin._runtimeWorkCoordinator.QueueGameDataRefresh(DropNSpawnPlugin.ReloadDomain.All, "config reload");
        }

        // The rules the rule files hold (the stand-in takes them as objects); the latest of several queued wins.
        public void QueueRuleReload(List<ObjectDropEntry> rules)
        {
            queuedRules = rules;
            if (_rulesReloadCoroutine == null) _rulesReloadCoroutine = plugin.StartCoroutine(ProcessQueuedRuleReload());
        }

        private IEnumerator ProcessQueuedRuleReload()
        {
            yield return null;
            List<ObjectDropEntry> rules = queuedRules;
            queuedRules = null;
            _rulesReloadCoroutine = null;
            // the loaded rules go out as the synchronized payload, which this game applies like any other
            NetworkPayloadSyncSupport.Receive(rules);
        }
    }

    // Rule payloads received from the server (or made by the local rule reload), applied by the runtime work one a frame.
    public static class NetworkPayloadSyncSupport
    {
        private static readonly Queue<List<ObjectDropEntry>> pending = new Queue<List<ObjectDropEntry>>();

        internal static void Reset() => pending.Clear();

        public static void Receive(List<ObjectDropEntry> payload) => pending.Enqueue(payload ?? new List<ObjectDropEntry>());

        public static bool HasPendingWork() => pending.Count > 0;

        internal static bool TryTake(out List<ObjectDropEntry> payload) => pending.TryDequeue(out payload);
    }

    // The drop listing shown by the VNEI item browser: the items each ruled prefab's Pickable gives.
    public static class VneiCompatibility
    {
        public static Coroutine _pendingRefreshCoroutine;
        public static readonly Dictionary<string, List<string>> _dropListing = new Dictionary<string, List<string>>();

        internal static void Reset()
        {
            _pendingRefreshCoroutine = null;
            _dropListing.Clear();
        }

        internal static void QueueRefresh()
        {
            if (_pendingRefreshCoroutine == null && DropNSpawnPlugin.Instance != null)
                _pendingRefreshCoroutine = DropNSpawnPlugin.Instance.StartCoroutine(ProcessQueuedRefreshesCoroutine());
        }

        private static IEnumerator ProcessQueuedRefreshesCoroutine()
        {
            yield return null;
            _dropListing.Clear();
            foreach (string name in ObjectDropManager.RuntimeState.ActiveEntriesByPrefab.Keys)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                Pickable p = prefab != null ? prefab.GetComponent<Pickable>() : null;
                if (p == null) continue;
                var items = new List<string>();
                if (p.m_itemPrefab != null) items.Add(p.m_itemPrefab.name);
                if (p.m_extraDrops != null && p.m_extraDrops.m_drops != null)
                    foreach (DropTable.DropData d in p.m_extraDrops.m_drops) if (d.m_item != null) items.Add(d.m_item.name);
                _dropListing[name] = items;
            }
            _pendingRefreshCoroutine = null;
        }
    }
}
