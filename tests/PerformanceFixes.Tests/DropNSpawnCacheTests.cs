/*
 * Drives the DropNSpawn cache layer through the test host and checks the results in DropNSpawn's
 * static state and in the host log. Each test starts the host with the DropNSpawn plug-in,
 * sometimes writing a config file first, and builds a small world from an ObjectDB and a ZNetScene
 * holding its prefabs. It then queues rules through DropNSpawn's reload coordinator and advances
 * simulated frames with Engine. The tests cover the signature cache and its invalidation, skipping
 * unchanged Pickable reconciles, the CloneDropTable guard, pacing and deferring of runtime work,
 * and how SyncWatch's busy check sees DropNSpawn's queues. DropNSpawn's static state outlives a
 * single test, so Dispose clears the SyncWatch hooks and the stats test zeroes its counters first.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DropNSpawn;
using UnityEngine;
using ValheimPerformanceFixes;
using Xunit;
using Kind = DropNSpawn.ObjectDropManager.LiveObjectComponentKind;

namespace PerformanceFixes.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test and calls Dispose after it, so the SyncWatch
    /// reset runs once per test.
    /// </summary>
    public class DropNSpawnCacheTests : System.IDisposable
    {
        // the busy check DNS installs is process-wide: later tests without DropNSpawn must not see it
        public void Dispose()
        {
            SyncWatch.Busy = null;
            SyncWatch.What = null;
        }

        /// <summary>
        /// With no text the plug-in starts on its defaults; otherwise the text is written as the
        /// plug-in's config file under the host root before start, so the settings are in place
        /// when the plug-in first reads them.
        /// </summary>
        static void StartWith(string cfg = null)
        {
            if (cfg == null) Host.Start(typeof(DropNSpawnPlugin));
            else Host.Start(root => File.WriteAllText(Path.Combine(root, "BepInEx", "config", "vpf.ValheimPerformanceFixes.cfg"), cfg), typeof(DropNSpawnPlugin));
        }

        /// <summary>
        /// A bare GameObject with only a Pickable; tests use it as a registered prefab and, through
        /// Instantiate, as live instances that start as exact copies of it.
        /// </summary>
        static GameObject Bush(string name, int amount = 1)
        {
            var go = new GameObject(name);
            go.AddComponent<Pickable>().m_amount = amount;
            return go;
        }

        // what a world load brings: the object database and the scene with its prefabs
        static ZNetScene World(params GameObject[] prefabs)
        {
            var db = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
            // The single item gives the game-data signature something to hash; later tests rename
            // it to show whether a cached value was reused or recomputed.
            db.m_items.Add(new GameObject("Raspberry"));
            db.UpdateRegisters();
            var scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
            foreach (GameObject p in prefabs) scene.AddPrefab(p);
            return scene;
        }

        /// <summary>
        /// Rules only enter the reload queue here; nothing is applied until frames run, which is
        /// why every call is followed by Engine.Run.
        /// </summary>
        static void Rules(params ObjectDropEntry[] rules)
            => DropNSpawnPlugin.Instance._reloadCoordinator.QueueRuleReload(new List<ObjectDropEntry>(rules));

        /// <summary>
        /// Tests for pacing and deferral need a local player, because the defer test shows runtime
        /// work held until one exists.
        /// </summary>
        static void LocalPlayer() => new GameObject("Player").AddComponent<Player>().SetLocalPlayer();

        [Fact]
        public void Signature_cache_answers_repeat_computes_until_the_game_data_changes()
        {
            StartWith();
            ZNetScene scene = World(Bush("RaspberryBush"));
            Engine.Run(5);   // DropNSpawn's game-data refresh computes both signatures
            // "2/2" means both signature computations, game data and snapshot, were patched.
            Assert.Contains("signature cache: 2/2 patched", Host.Log);
            // A non-null signature shows the first refresh finished and stored its result.
            Assert.NotNull(ObjectDropManager._lastAppliedGameDataSignature);

            int sig = ObjectDropManager.ComputeGameDataSignatureCore();
            ObjectDB.instance.m_items[0].name = "Blueberries";   // not in the cache key: still the cached answer
            Assert.Equal(sig, ObjectDropManager.ComputeGameDataSignatureCore());

            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);     // the game rebuilt its item table: recomputed
            int renamed = ObjectDropManager.ComputeGameDataSignatureCore();
            Assert.NotEqual(sig, renamed);

            scene.AddPrefab(Bush("BlueberryBush"));                // another prefab changes the key
            int added = ObjectDropManager.ComputeGameDataSignatureCore();
            Assert.NotEqual(renamed, added);
            // Calling again with nothing changed returns the same value, so the recomputed result
            // was stored again.
            Assert.Equal(added, ObjectDropManager.ComputeGameDataSignatureCore());
        }

        [Fact]
        public void Signature_cache_invalidation_rules()
        {
            StartWith();
            ZNetScene scene = World(Bush("RaspberryBush"));
            Engine.Run(5);
            // A one-second revalidation window, which the 70 frames run below must exceed.
            DropNSpawnCache.Plugin.cRevalidate.Value = 1f;

            // a queued game-data refresh drops the cached values
            int snap = ObjectDropManager.ComputeSnapshotSignatureCore();
            // Renaming the scene's prefab does not change the cache key, so the stored snapshot
            // signature is still returned.
            scene.m_prefabs[0].name = "CloudberryBush";
            Assert.Equal(snap, ObjectDropManager.ComputeSnapshotSignatureCore());
            // Queuing the refresh is enough to drop the stored values; no frames run before the
            // recompute.
            DropNSpawnPlugin.Instance._runtimeWorkCoordinator.QueueGameDataRefresh(DropNSpawnPlugin.ReloadDomain.Object, "test");
            int renamed = ObjectDropManager.ComputeSnapshotSignatureCore();
            Assert.NotEqual(snap, renamed);

            // a new ZNetScene (next world load) drops them as well
            int game = ObjectDropManager.ComputeGameDataSignatureCore();
            ObjectDB.instance.m_items[0].name = "Cloudberries";
            Assert.Equal(game, ObjectDropManager.ComputeGameDataSignatureCore());
            // Calling Awake again acts as a new ZNetScene, which clears the cache just as a world
            // load would.
            scene.Awake();
            int fresh = ObjectDropManager.ComputeGameDataSignatureCore();
            Assert.NotEqual(game, fresh);

            // RevalidateSeconds forces a recompute once the value is that old
            ObjectDB.instance.m_items[0].name = "Lingonberries";
            Assert.Equal(fresh, ObjectDropManager.ComputeGameDataSignatureCore());
            // Engine.Run(70) moves time past the one-second window, so the next call recomputes
            // and picks up the rename.
            Engine.Run(70);
            Assert.NotEqual(fresh, ObjectDropManager.ComputeGameDataSignatureCore());

            // without a scene there is no key: the compute runs (and gives 0) every time, nothing is stored
            Object.DestroyImmediate(scene.gameObject);
            Assert.Equal(0, ObjectDropManager.ComputeSnapshotSignatureCore());
        }

        [Fact]
        public void Pickable_reconcile_of_an_unchanged_instance_is_skipped_and_only_tracked()
        {
            StartWith();
            GameObject bush = Bush("RaspberryBush");
            World(bush);
            // Amount 3 is applied to the prefab itself, so a fresh copy of the prefab already
            // matches the rule.
            Rules(new ObjectDropEntry { Prefab = "RaspberryBush", Pickable = new PickableOverride { Amount = 3 } });
            Engine.Run(10);
            Assert.Equal(3, bush.GetComponent<Pickable>().m_amount);
            Assert.Contains("pickable reconcile skip: patched", Host.Log);

            // a bush spawns: DropNSpawn queues its reconcile
            GameObject live = Object.Instantiate(bush, new Vector3(0, 10, 0), Quaternion.identity);
            ObjectDropManager.QueueObjectInstanceReconcile(live, Kind.Pickable);
            // On a skip nothing enters the reconcile queue, but the instance still lands in the
            // tracked set.
            Assert.Empty(ObjectDropManager._reconcileQueue);
            Assert.Contains(live, ObjectDropManager._trackedInstances);
        }

        [Fact]
        public void Pickable_reconcile_takes_the_full_path_unless_every_condition_for_the_skip_holds()
        {
            StartWith();
            GameObject bush = Bush("RaspberryBush"), high = Bush("HighBush"), troll = Bush("BerryTroll");
            troll.AddComponent<CharacterDrop>();
            World(bush, high, troll);
            int queued = 0;
            // Queues one reconcile and checks that the queue length equals the running count of
            // calls expected not to skip, so a skip shows as an unchanged count.
            void Expect(GameObject go, Kind kind, bool skipped)
            {
                ObjectDropManager.QueueObjectInstanceReconcile(go, kind);
                if (!skipped) queued++;
                Assert.Equal(queued, ObjectDropManager._reconcileQueue.Count);
            }
            Engine.Run(5);
            // no rules applied yet (no synced payload)
            Expect(Object.Instantiate(bush), Kind.Pickable, false);

            Rules(new ObjectDropEntry { Prefab = "RaspberryBush", Pickable = new PickableOverride { Amount = 3 } },
                  new ObjectDropEntry { Prefab = "HighBush", Pickable = new PickableOverride { Amount = 5 }, Conditions = new DropConditions { MinAltitude = 50 } },
                  new ObjectDropEntry { Prefab = "BerryTroll", Pickable = new PickableOverride { Amount = 2 }, CharacterDrops = new List<CharacterDrop.Drop>() });
            Engine.Run(10);
            // The rule reload has drained the queue, so the count starts again from zero.
            queued = 0;
            Assert.Empty(ObjectDropManager._reconcileQueue);
            Expect(Object.Instantiate(bush), Kind.Pickable, true);
            Expect(Object.Instantiate(bush), Kind.CharacterDrop, false);       // not a Pickable reconcile
            Expect(Object.Instantiate(high), Kind.Pickable, false);            // a rule with conditions
            Expect(Object.Instantiate(troll), Kind.Pickable, false);           // rules for more than the Pickable
            // The prefab itself is never skipped, only instances of it.
            Expect(bush, Kind.Pickable, false);                                // the prefab itself
            GameObject changed = Object.Instantiate(bush);
            // 7 differs from the prefab's 3, so this instance has to go through the full path.
            changed.GetComponent<Pickable>().m_amount = 7;                     // differs from the prefab
            Expect(changed, Kind.Pickable, false);
            GameObject otherDrops = Object.Instantiate(bush);
            // A non-empty extra-drops list differs from the prefab's drops, so this instance is
            // also queued.
            otherDrops.GetComponent<Pickable>().m_extraDrops = new DropTable { m_drops = { new DropTable.DropData { m_stackMin = 1, m_stackMax = 1, m_weight = 1 } } };
            Expect(otherDrops, Kind.Pickable, false);
            Engine.Run(2);
            // The instance's 7 was set back to 3, which only the full reconcile does.
            Assert.Equal(3, changed.GetComponent<Pickable>().m_amount);        // the full reconcile ran

            // new rules give the bush a condition: the cached condition-free answer must not survive
            queued = 0;
            Rules(new ObjectDropEntry { Prefab = "RaspberryBush", Pickable = new PickableOverride { Amount = 3 }, Conditions = new DropConditions { MaxAltitude = 5 } });
            Engine.Run(10);
            Assert.Empty(ObjectDropManager._reconcileQueue);
            // The rule now carries MaxAltitude, so the cached answer from before the reload must
            // not lead to a skip.
            Expect(Object.Instantiate(bush), Kind.Pickable, false);

            // a refresh waiting for the game data (no ObjectDB) keeps the full path
            Engine.Run(2);
            queued = 0;
            Rules(new ObjectDropEntry { Prefab = "RaspberryBush", Pickable = new PickableOverride { Amount = 3 } });
            Engine.Run(10);
            Expect(Object.Instantiate(bush), Kind.Pickable, true);
            // Without an ObjectDB the queued refresh cannot run and stays deferred; while it
            // waits, the skip is turned off.
            Object.DestroyImmediate(ObjectDB.instance.gameObject);
            DropNSpawnPlugin.Instance._runtimeWorkCoordinator.QueueGameDataRefresh(DropNSpawnPlugin.ReloadDomain.All, "test");
            Assert.True(DropNSpawnPlugin.IsGameDataRefreshDeferred(DropNSpawnPlugin.ReloadDomain.Object));
            Expect(Object.Instantiate(bush), Kind.Pickable, false);
        }

        [Fact]
        public void CloneDropTable_guard_turns_the_snapshot_of_a_table_without_drops_into_an_empty_copy()
        {
            StartWith();
            GameObject noList = Bush("GuardBushNoList"), noTable = Bush("GuardBushNoTable");
            // The other fields are non-default, so the test can check that the guard copies them
            // over.
            noList.GetComponent<Pickable>().m_extraDrops = new DropTable { m_drops = null, m_dropMin = 2, m_dropMax = 4, m_dropChance = 0.5f };
            noTable.GetComponent<Pickable>().m_extraDrops = null;
            World(noList, noTable);
            Engine.Run(10);   // DropNSpawn's snapshot build captures both prefabs

            string log = Host.Log;
            Assert.Contains("CloneDropTable guard: DropTable with null m_drops on GuardBushNoList (DropNSpawn would have thrown NRE)", log);
            Assert.Contains("CloneDropTable guard: null DropTable on GuardBushNoTable (DropNSpawn would have thrown NRE)", log);
            DropTable copy = ObjectDropManager._snapshots["GuardBushNoList"].Pickable.ExtraDrops;
            // The guarded copy gets an empty list where the source had none, and keeps min 2, max
            // 4 and chance 0.5.
            Assert.Empty(copy.m_drops);
            Assert.Equal((2, 4, 0.5f), (copy.m_dropMin, copy.m_dropMax, copy.m_dropChance));
            // A missing table stays missing in the snapshot instead of becoming an empty one.
            Assert.Null(ObjectDropManager._snapshots["GuardBushNoTable"].Pickable.ExtraDrops);
            Assert.NotNull(ObjectDropManager._lastAppliedGameDataSignature);   // the refresh got through
        }

        [Fact]
        public void CloneDropTable_guard_leaves_full_tables_alone_and_logs_each_place_once()
        {
            StartWith();
            var item = new GameObject("Stone");
            var full = new DropTable { m_drops = new List<DropTable.DropData> { new DropTable.DropData { m_item = item, m_stackMin = 1, m_stackMax = 3, m_weight = 1 } } };
            DropTable copy = ObjectDropManager.CloneDropTable(full);
            // The copy gets its own list, but the entries in it are equal to the source's.
            Assert.NotSame(full.m_drops, copy.m_drops);
            Assert.Equal(full.m_drops, copy.m_drops);

            // a rule's extra-drops table without a list, applied to two prefabs: guarded at run time, logged once
            var noList = new DropTable { m_drops = null };
            World(Bush("BushA"), Bush("BushB"));
            Rules(new ObjectDropEntry { Prefab = "BushA", Pickable = new PickableOverride { ExtraDrops = noList } },
                  new ObjectDropEntry { Prefab = "BushB", Pickable = new PickableOverride { ExtraDrops = noList } });
            Engine.Run(10);
            string log = Host.Log;
            int first = log.IndexOf("on (runtime)");
            // The same table reaches two prefabs, yet the run-time guard message appears exactly
            // once.
            Assert.True(first >= 0 && log.IndexOf("on (runtime)", first + 1) < 0);
        }

        [Fact]
        public void Pacing_skips_frames_after_a_slow_pass()
        {
            // A 2 ms slice, which the large snapshot capture below runs well past.
            StartWith("[Optional - DropNSpawn Cache - Pacing]\nRefreshSliceMs = 2\n");
            LocalPlayer();
            GameObject huge = Bush("HugeBush");
            var drops = huge.GetComponent<Pickable>().m_extraDrops.m_drops;
            // Half a million drop entries make capturing this prefab's snapshot slow.
            for (int i = 0; i < 500000; i++) drops.Add(new DropTable.DropData { m_stackMin = 1, m_stackMax = 1, m_weight = 1 });
            World(huge);
            Assert.Contains("pacing: patched ProcessUpdateFrame", Host.Log);
            // Frames run until the capture lands, for at most 20 frames.
            for (int i = 0; i < 20 && !ObjectDropManager._snapshots.ContainsKey("HugeBush"); i++) Engine.RunFrame();
            Assert.True(ObjectDropManager._snapshots.ContainsKey("HugeBush"));

            // the capture took well over the 2 ms slice: the next frame runs no DropNSpawn work
            NetworkPayloadSyncSupport.Receive(new List<ObjectDropEntry>());
            Engine.RunFrame();
            // After one frame the work is still pending, so that frame ran none of it.
            Assert.True(NetworkPayloadSyncSupport.HasPendingWork());
            Engine.Run(300);
            // Given enough frames the paced work drains completely.
            Assert.False(NetworkPayloadSyncSupport.HasPendingWork());
        }

        [Fact]
        public void Runtime_work_yields_the_frame_after_each_zone_build()
        {
            StartWith();
            World(Bush("RaspberryBush"));
            LocalPlayer();
            new GameObject("_ZNet").AddComponent<ZNet>();
            var zones = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
            // buildYielded is a private static counter, so it is read through reflection and
            // compared before and after the run.
            var yielded = typeof(DropNSpawnCache.DNS).GetField("buildYielded", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            long before = (long)yielded.GetValue(null);
            int built;
            try { Engine.Run(60); built = zones.m_zones.Count; Engine.RunFrame(); }
            finally { WorldGenerator.Deitialize(); }
            Assert.True(built > 5);
            // Each zone build gives one yielded frame; the extra RunFrame counts the yield that
            // follows the last build.
            Assert.Equal(built, (long)yielded.GetValue(null) - before);
        }

        [Fact]
        public void Defer_holds_a_clients_runtime_work_until_DeferSec_after_the_world_is_ready()
        {
            StartWith("[Optional - DropNSpawn Cache - Pacing]\nDeferUntilAfterSpawn = true\nDeferSec = 1\n");
            // A client, not a server: the defer setting holds work only on a client.
            new GameObject("_ZNet").AddComponent<ZNet>().m_isServer = false;
            World(Bush("RaspberryBush"));
            NetworkPayloadSyncSupport.Receive(new List<ObjectDropEntry>());
            Engine.Run(30);                       // no local player yet
            Assert.True(NetworkPayloadSyncSupport.HasPendingWork());
            LocalPlayer();
            Engine.Run(30);                       // 0.5 s after spawn
            Assert.True(NetworkPayloadSyncSupport.HasPendingWork());
            // 40 more frames make 70 since the spawn, past DeferSec = 1 at the frame rate implied
            // by the 0.5 s note above.
            Engine.Run(40);
            Assert.False(NetworkPayloadSyncSupport.HasPendingWork());
            Assert.True(ObjectDropManager._synchronizedPayloadReady);
        }

        [Fact]
        public void Sync_work_runs_on_while_the_loading_screen_is_held()
        {
            StartWith("[9. UI Warm-up]\nInventoryPreload = false\n");
            World(Bush("RaspberryBush"));
            new GameObject("_ZNet").AddComponent<ZNet>();
            new GameObject("_Game").AddComponent<Game>();
            new GameObject("Hud").AddComponent<Hud>();   // its loading screen is up
            Engine.Run(5);
            LocalPlayer();
            Engine.RunFrame();                     // RenderTrim keeps the screen black after the spawn
            // behindFrames counts frames in which sync work ran while the loading screen was held.
            int frames = SyncWatch.behindFrames;
            NetworkPayloadSyncSupport.Receive(new List<ObjectDropEntry>());
            // Two payloads in the same frame still add only one behind frame.
            NetworkPayloadSyncSupport.Receive(new List<ObjectDropEntry>());
            Engine.RunFrame();
            Assert.Equal(frames + 1, SyncWatch.behindFrames);
            // Both payloads were processed within that single frame.
            Assert.False(NetworkPayloadSyncSupport.HasPendingWork());
            // SyncWatch's busy check sees DropNSpawn's queued work through the plug-in's coordinators
            NetworkPayloadSyncSupport.Receive(new List<ObjectDropEntry>());
            Assert.Contains("payload", SyncWatch.BusyWhat());
        }

        [Fact]
        public void Sync_measure_patches_the_config_passes_and_times_them()
        {
            StartWith("[Optional - DropNSpawn Cache - Diagnostics]\nMeasureSyncPasses = true\n");
            // Five DropNSpawn config passes get timing hooks when measuring is turned on.
            Assert.Contains("sync watch: timing 5 DropNSpawn config passes", Host.Log);
            GameObject bush = Bush("RaspberryBush");
            World(bush);
            var big = new DropTable();
            // 300000 entries make the config pass that applies this table long enough to be
            // measured.
            for (int i = 0; i < 300000; i++) big.m_drops.Add(new DropTable.DropData { m_stackMin = 1, m_stackMax = 1, m_weight = 1 });
            Engine.Run(5);
            int passes = SyncWatch.passes;
            Rules(new ObjectDropEntry { Prefab = "RaspberryBush", Pickable = new PickableOverride { ExtraDrops = big } });
            Engine.Run(10);
            // The whole table reached the prefab, so the rule pass finished.
            Assert.Equal(300000, bush.GetComponent<Pickable>().m_extraDrops.m_drops.Count);
            Assert.True(SyncWatch.passes > passes);
        }

        [Fact]
        public void Stats_line_counts_the_signature_hits_and_skipped_reconciles_of_the_bushes_the_game_creates()
        {
            foreach (string counter in new[] { "sigHits", "pickSkip" })   // as a new game process has them
                typeof(DropNSpawnCache.DNS).GetField(counter, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0L);
            StartWith();
            World(Bush("RaspberryBush"));
            Rules(new ObjectDropEntry { Prefab = "RaspberryBush", Pickable = new PickableOverride { Amount = 3 } });
            Engine.Run(10);
            new GameObject("_ZNet").AddComponent<ZNet>();
            // The three ZDOs use the bush's stable name hash, so the game creates them as
            // RaspberryBush instances.
            for (int i = 0; i < 3; i++) ZDOMan.instance.CreateNewZDO(new Vector3(i * 3f, 0f, 5f), "RaspberryBush".GetStableHashCode());
            Engine.Run(3700);   // the game creates the bushes, DropNSpawn reconciles each; a minute on, the stats line
            // Hits and misses must both be non-zero, and exactly the three created bushes must
            // count as skipped reconciles.
            Assert.Matches(@"stats: signature cache hits=[1-9]\d* misses=[1-9]\d* \(avg miss [0-9.]+ ms\) \| pickable reconciles skipped=3 \| CloneDropTable guards=\d+", Host.Log);
        }

        [Fact]
        public void DropNSpawn_config_reload_shows_in_the_sync_busy_check_until_it_is_done()
        {
            StartWith();
            World(Bush("RaspberryBush"));
            Engine.Run(5);
            DropNSpawnPlugin.Instance._reloadCoordinator.QueueConfigReload();   // its config file was edited
            // The busy check reports the queued config reload before any frame runs.
            Assert.Contains("reload", SyncWatch.BusyWhat());
            Engine.Run(5);
            // Five frames complete the reload, after which it no longer shows in the busy check.
            Assert.DoesNotContain("reload", SyncWatch.BusyWhat());
        }
    }
}
