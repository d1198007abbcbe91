using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimPerformanceFixes;
using Xunit;
using WL = ValheimPerformanceFixes.WorldLoad.WorldLoad;

namespace PerformanceFixes.Tests
{
    public class WorldLoadTests
    {
        static ConfigEntryBase Entry(string section, string key) => PerformanceFixesPlugin.Instance.Config[new ConfigDefinition(section, key)];

        // A server session with its zone system and the loading screen fully up, as while joining.
        static ZoneSystem World(out Hud hud)
        {
            new GameObject("ZNet").AddComponent<ZNet>();
            ZoneSystem zs = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            hud = new GameObject("Hud").AddComponent<Hud>();
            WL.Stats();
            return zs;
        }

        [Fact]
        public void Loading_zones_are_set_up_back_to_back_only_behind_the_full_loading_screen()
        {
            Host.Start();
            Assert.Contains("[WorldLoad] loading zones patched (enabled=True)", Host.Log);
            Entry("17. Loading Zones", "MaxZonesPerFrame").BoxedValue = 3;
            Entry("17. Loading Zones", "BudgetMs").BoxedValue = 200f;
            Engine.Run(2);   // the first frames after a start (their time is no zone's: the next frame lasts as long as the last one's work)
            ZoneSystem zs = World(out Hud hud);

            // the game itself sets up one zone every 0.1 s, none in the first frame
            Engine.RunFrame();
            Assert.Equal(3, zs.m_zones.Count);
            Assert.StartsWith("loadZones=3/1fr ", WL.Stats());

            // a server whose locations are not placed yet builds no zones
            zs.m_locationsGenerated = false;
            Engine.RunFrame();
            Assert.StartsWith("loadZones=0/0fr ", WL.Stats());
            zs.m_locationsGenerated = true;

            // switched off: the game's pace
            Entry("17. Loading Zones", "Enabled").BoxedValue = false;
            Engine.RunFrame();
            Assert.StartsWith("loadZones=0/0fr ", WL.Stats());
            Entry("17. Loading Zones", "Enabled").BoxedValue = true;
            Engine.RunFrame();
            Assert.StartsWith("loadZones=3/1fr ", WL.Stats());

            // the player has arrived and the screen fades out: the game's pace again
            new GameObject("player").AddComponent<Player>().SetLocalPlayer();
            Engine.RunFrame();
            Assert.True(hud.m_loadingScreen.alpha < 0.99f);
            WL.Stats();
            Engine.RunFrame();
            Assert.StartsWith("loadZones=0/0fr ", WL.Stats());
        }

        [Fact]
        public void Loading_zones_turn_themselves_off_after_an_error()
        {
            Host.Start();
            ZoneSystem zs = World(out _);
            // a location whose asset is missing in the first zone to be set up
            zs.m_locationInstances[new Vector2s(0, 0)] = new ZoneSystem.LocationInstance
            {
                m_location = new ZoneSystem.ZoneLocation { m_prefabName = "MissingLocation" },
                m_position = Vector3.zero
            };
            Engine.RunFrame();
            Assert.Contains("[WorldLoad] loading zones turned off after an error: ", Host.Log);
            Assert.Equal(false, Entry("17. Loading Zones", "Enabled").BoxedValue);
            string cfg = Host.Cfg;
            string zones = cfg.Substring(cfg.IndexOf("[17. Loading Zones]"));
            Assert.Contains("Enabled = false", zones.Substring(0, zones.IndexOf("[", 1)));
        }

        static bool IsTrue() => true;

        static void Nothing() { }

        static IEnumerable<CodeInstruction> Same(IEnumerable<CodeInstruction> ins) => ins;

        [Fact]
        public void A_part_stands_down_for_other_mods_code_changes_and_only_audits_their_other_patches()
        {
            Host.Start(root =>
            {
                var other = new Harmony("other.mod");
                other.Patch(AccessTools.DeclaredMethod(typeof(ZoneSystem), "CreateLocalZones"),
                    transpiler: new HarmonyMethod(typeof(WorldLoadTests), nameof(Same)));
                other.Patch(AccessTools.DeclaredMethod(typeof(ZoneSystem), "Update"),
                    prefix: new HarmonyMethod(typeof(WorldLoadTests), nameof(Nothing)), postfix: new HarmonyMethod(typeof(WorldLoadTests), nameof(Nothing)));
                new Harmony(PatchGuard.OwnPrefix + ".test").Patch(AccessTools.DeclaredMethod(typeof(ZoneSystem), "Update"),
                    prefix: new HarmonyMethod(typeof(WorldLoadTests), nameof(IsTrue)));
                other.Patch(AccessTools.DeclaredMethod(typeof(HeightmapBuilder), "BuildThread"),
                    prefix: new HarmonyMethod(typeof(WorldLoadTests), nameof(IsTrue)));
            });
            string log = Host.Log;
            // a void prefix and a postfix are only listed; our own patch not even that
            Assert.Contains("[WorldLoad] patch audit: ZoneSystem.Update is also patched by other.mod (prefix), other.mod (postfix)\n", log.Replace("\r", ""));
            Assert.Contains("[WorldLoad] loading zones stands down: ZoneSystem.CreateLocalZones is also changed by other.mod (transpiler)", log);
            Assert.Contains("[WorldLoad] terrain worker stands down: HeightmapBuilder.BuildThread is also changed by other.mod (prefix)", log);
            Assert.DoesNotContain("loading zones patched", log);
            Assert.DoesNotContain("terrain worker: idle-only pause", log);
        }

        // Queues tiles for the terrain worker and waits until it has built them all.
        static int BuildTiles(HeightmapBuilder hb, int n, int x0)
        {
            for (int i = 0; i < n; i++) hb.RequestTerrain(new Vector3((x0 + i) * 64f, 0f, 0f), 8, 1f, false, null);
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 10000)
            {
                lock (hb.m_lock) if (hb.m_toBuild.Count == 0) break;
                Thread.Sleep(5);
            }
            Thread.Sleep(50);
            lock (hb.m_lock) return hb.m_ready.Count;
        }

        [Fact]
        public void Terrain_worker_keeps_every_finished_tile_and_pauses_only_when_idle()
        {
            Host.Start();
            Assert.Contains("[WorldLoad] terrain worker: idle-only pause ok, ready list ok (enabled=True, ReadyTiles=128)", Host.Log);
            HeightmapBuilder.m_instance?.Dispose();
            HeightmapBuilder hb = HeightmapBuilder.instance;
            try
            {
                WL.Stats();
                Assert.Equal(40, BuildTiles(hb, 40, 0));
                string stats = WL.Stats();
                Assert.DoesNotContain("terrainBusy=0 ", stats);
                Assert.DoesNotContain("terrainIdle=0", stats);

                // switched off: the game's own limit of 16 and its pause after every tile
                Entry("18. Terrain Worker", "Enabled").BoxedValue = false;
                lock (hb.m_lock) hb.m_ready.Clear();
                // the worker may be inside a nap it counted before the switch
                Thread.Sleep(30);
                WL.Stats();
                Assert.Equal(16, BuildTiles(hb, 30, 100));
                Assert.Contains("terrainBusy=0 terrainIdle=0", WL.Stats());
            }
            finally { hb.Dispose(); }
        }
    }
}
