/*
 * Tests the spawn budget, which caps how much object creation, dungeon room building and location
 * work happens per frame, plus its diagnostics log. Every test calls SpawnBudgetWorld.Start,
 * changes settings with Set (section, key, value), builds a fake world with Build, and advances
 * frames with Engine.RunFrame, Engine.Run or Host.RunFor. It then checks which ZDOs were created
 * and which lines reached SpawnBudget.log, read through Lines. The number passed to Prefab is that
 * prefab's creation cost in ms, and the tests' arithmetic compares it against the ms budgets.
 * Engine time is process-wide, so the report tests run the clock up to an absolute 60 s.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimPerformanceFixes;
using Xunit;

namespace PerformanceFixes.Tests
{
    public class SpawnBudgetTests
    {
        /// <summary>
        /// Config section names. Set looks settings up by section and key, so these must match the
        /// plugin's sections exactly.
        /// </summary>
        const string Diag = "Spawn Budget - Diagnostics";
        const string General = "Spawn Budget - General";
        const string Adaptive = "Spawn Budget - Adaptive";
        const string Combat = "Spawn Budget - Combat Mode";
        const string Arrival = "Spawn Budget - Arrival";
        const string Dungeon = "Spawn Budget - Dungeon";

        // SpawnBudget.log lines without their "HH:mm:ss.fff " stamp
        static string[] Lines => SpawnBudgetWorld.Log.Split('\n').Select(l => l.TrimEnd('\r')).Select(l => l.Length > 13 ? l.Substring(13) : l).ToArray();

        /// <summary>
        /// Array.FindIndex returns -1 when no line starts with the prefix, so Skip(Index(...)) then
        /// skips nothing.
        /// </summary>
        static int Index(string[] lines, string start) => Array.FindIndex(lines, l => l.StartsWith(start));

        // ---- a result of the joined jobs ----

        [Fact]
        public void First_stats_report_comes_at_60_seconds_in_game()
        {
            SpawnBudgetWorld.Start();
            SpawnBudgetWorld.Build();
            // engine time is process-wide: when this process is still short of 60 s, no report comes before
            if (Time.realtimeSinceStartup < 59f)
            {
                // Runs up to 59 s of process time, just short of the first report.
                Host.RunFor(59f - Time.realtimeSinceStartup);
                Assert.DoesNotContain(Lines, l => l.StartsWith("STATS "));
            }
            RunToFirstReport();
            // The first report gives 60 s as its interval and states that the game is in progress
            // with the object budget on.
            Assert.Contains(Lines, l => l.StartsWith("STATS 60s inGame=True objBudget=on |"));
        }

        // ---- the jobs ----

        // n ZDOs of a prefab near the player (origin), 5..100 m away, made in shuffled order
        static List<ZDO> Near(string prefab, int n)
        {
            // A fixed seed makes the shuffle repeatable. Because the creation order is shuffled,
            // nearest-first ordering has to come from the budget itself, not from the order the
            // ZDOs were made.
            var rnd = new System.Random(5);
            var list = new List<ZDO>();
            foreach (int i in Enumerable.Range(0, n).OrderBy(_ => rnd.Next()))
            {
                // Distance rises evenly from 5 m; for n = 20, i = 0 is at 5 m and i = 19 at 95.25
                // m. Each step turns 2.4 radians, so neighbours land on different sides of the
                // origin.
                float d = 5f + 95f * i / n, a = i * 2.4f;
                list.Add(SpawnBudgetWorld.Zdo(prefab, new Vector3(d * Mathf.Cos(a), 0f, d * Mathf.Sin(a))));
            }
            return list;
        }

        static float Dist(ZDO z) => z.GetPosition().magnitude;

        static void RunUntil(Func<bool> done, int maxFrames)
        {
            // Stops at the first frame where done() holds, so frame counts in the asserts are
            // "frames until", capped by maxFrames.
            for (int i = 0; i < maxFrames && !done(); i++) Engine.RunFrame();
        }

        [Fact]
        public void Object_budget_creates_the_nearest_first_within_the_ms_budget_and_holds_distant_ones_back()
        {
            SpawnBudgetWorld.Start();
            // A priority radius of 0 turns off the near-player bypass, so every object goes
            // through the ms budget.
            SpawnBudgetWorld.Set(General, "PriorityRadius", 0f);
            GameObject boulder = SpawnBudgetWorld.Prefab("Boulder", 2, typeof(ZNetView));
            SpawnBudgetWorld w = SpawnBudgetWorld.Build(rocks: 0, proxy: false, prefabs: boulder);
            RunUntil(() => w.Zones.IsActiveAreaLoaded(), 900);
            List<ZDO> near = Near("Boulder", 20);
            // Marked distant, 200 m or more away, so they belong to the distant pass, not the near
            // one.
            List<ZDO> far = Enumerable.Range(0, 5).Select(i => SpawnBudgetWorld.Zdo("Boulder", new Vector3(200f, 0f, 10f * i), distant: true)).ToList();
            RunUntil(() => near.Any(z => z.Created), 10);
            // one pass: 5 ms budget at 2 ms an object, the first one always goes
            int made = near.Count(z => z.Created);
            // 5 ms at 2 ms each allows two or three, with slack for timing: at least one, at most
            // four.
            Assert.InRange(made, 1, 4);
            // The farthest created object is still closer than the nearest pending one.
            Assert.True(near.Where(z => z.Created).Max(Dist) < near.Where(z => !z.Created).Min(Dist), "not nearest first");
            Assert.DoesNotContain(far, z => z.Created);
            // Sixty more frames are enough to create everything, held-back distant objects
            // included.
            Engine.Run(60);
            Assert.All(near.Concat(far), z => Assert.True(z.Created));
            Assert.Contains("budget ENGAGED (in-game, player spawned)", Lines);
        }

        [Fact]
        public void Adaptive_pressure_follows_the_backlog_moves_the_budget_and_reaches_RenderTrim()
        {
            SpawnBudgetWorld.Start();
            SpawnBudgetWorld.Set(General, "PriorityRadius", 0f);
            SpawnBudgetWorld.Set(Adaptive, "RiseSec", 0.5f);
            SpawnBudgetWorld.Set(Adaptive, "FallSec", 0.5f);
            // A 50 ms target is above any frame in this test, so only the backlog drives the
            // pressure.
            SpawnBudgetWorld.Set(Adaptive, "TargetFrameMs", 50f);   // the frame-time term stays out of it
            GameObject boulder = SpawnBudgetWorld.Prefab("Boulder", 1, typeof(ZNetView));
            SpawnBudgetWorld w = SpawnBudgetWorld.Build(rocks: 0, proxy: false, prefabs: boulder);
            RunUntil(() => w.Zones.IsActiveAreaLoaded(), 900);
            // With no backlog and no pressure, the budget starts at 5 ms.
            Assert.Equal(5f, SpawnBudgetPressure.BudgetMs);
            List<ZDO> near = Near("Boulder", 400);
            Engine.Run(60);
            // a backlog over 150 near objects is half the pressure; the smoothed value follows within RiseSec
            Assert.True(SpawnBudgetPressure.PendingNear > 150, "pending " + SpawnBudgetPressure.PendingNear);
            Assert.InRange(SpawnBudgetPressure.Raw, 0.45f, 0.6f);
            Assert.InRange(SpawnBudgetPressure.Value, 0.3f, 0.6f);
            // A pressure of about one half brings the budget down from 5 ms to between 4 and 4.9
            // ms.
            Assert.InRange(SpawnBudgetPressure.BudgetMs, 4f, 4.9f);
            // RenderTrim takes its pressure from the spawn budget and follows its smoothed value
            // within 0.05.
            Assert.True(RenderTrim.Adaptive.fromSB);
            Assert.InRange(RenderTrim.Adaptive.pressure, SpawnBudgetPressure.Value - 0.05f, SpawnBudgetPressure.Value + 0.05f);
            // backlog gone: pressure falls back and the budget returns to LenientBudgetMs
            RunUntil(() => near.All(z => z.Created), 600);
            Engine.Run(120);
            Assert.True(SpawnBudgetPressure.Value < 0.25f, "pressure " + SpawnBudgetPressure.Value);
            // Pressure below 0.25 puts the budget back at the full 5 ms.
            Assert.Equal(5f, SpawnBudgetPressure.BudgetMs);
        }

        [Fact]
        public void Combat_mode_enters_on_damage_or_a_held_alerted_hostile_and_exits_after_the_delay()
        {
            SpawnBudgetWorld.Start();
            SpawnBudgetWorld.Set(Combat, "CombatEnterHoldSec", 1f);
            SpawnBudgetWorld.Set(Combat, "CombatExitDelaySec", 1f);
            SpawnBudgetWorld w = SpawnBudgetWorld.Build(rocks: 0, proxy: false);
            // Lets the world settle before the hostile appears.
            Engine.Run(30);
            var go = new GameObject("Greyling");
            go.transform.position = new Vector3(10f, 0f, 0f);
            // An alerted BaseAI with a Character, 10 m from the player, is the held hostile
            // signal.
            go.AddComponent<BaseAI>().SetAlerted(true);
            go.AddComponent<Character>();
            Engine.Run(30);
            Assert.False(SpawnBudgetPressure.Combat);   // seen for 0.5 s of the 1 s hold
            Engine.Run(60);
            Assert.True(SpawnBudgetPressure.Combat);
            Assert.Contains(Lines, l => l.StartsWith("combat mode ENTER (alerted hostile for 1."));
            // Unity's Destroy takes effect at the end of the frame. The 90 frames that follow
            // cover the 1 s exit delay.
            UnityEngine.Object.Destroy(go);
            Engine.Run(90);
            Assert.False(SpawnBudgetPressure.Combat);
            Assert.Contains(Lines, l => l.StartsWith("combat mode EXIT after ") && l.EndsWith("s (no signal for 1s)"));
            // damage dealt by the local player enters at once, and so does damage taken
            new GameObject("Boar").AddComponent<Character>().Damage(new HitData { m_damage = 1f, m_attackerCharacter = w.Player });
            Engine.Run(30);
            Assert.True(SpawnBudgetPressure.Combat);
            Engine.Run(150);   // a hit signals for 1 s, then CombatExitDelaySec without one
            Assert.False(SpawnBudgetPressure.Combat);
            // Damage taken with no attacker set also counts.
            w.Player.Damage(new HitData { m_damage = 1f });
            Engine.Run(30);
            Assert.True(SpawnBudgetPressure.Combat);
            // Exactly two damage entries, one per hit; the alerted-hostile entry is logged with
            // its own reason.
            Assert.Equal(2, Lines.Count(l => l == "combat mode ENTER (damage)"));
        }

        [Fact]
        public void Arrival_creates_objects_at_the_destination_nearest_first_under_its_own_budget()
        {
            SpawnBudgetWorld.Start();
            GameObject boulder = SpawnBudgetWorld.Prefab("Boulder", 2, typeof(ZNetView));
            SpawnBudgetWorld w = SpawnBudgetWorld.Build(rocks: 0, proxy: false, prefabs: boulder);
            RunUntil(() => w.Zones.IsActiveAreaLoaded(), 900);
            // distant objects around the destination: the arrival frames create them while the screen is up
            var rnd = new System.Random(3);
            // Boulders from x = 570 to 648, 170 to 248 m past the teleport target at x = 400. They
            // are shuffled so that creation order has to come from distance.
            List<ZDO> far = Enumerable.Range(0, 40).OrderBy(_ => rnd.Next())
                .Select(i => SpawnBudgetWorld.Zdo("Boulder", new Vector3(570f + 2f * i, 0f, 0f), distant: true)).ToList();
            w.Player.TeleportTo(new Vector3(400f, 0f, 0f), Quaternion.identity, true);
            RunUntil(() => far.Any(z => z.Created), 10);
            // The player is still mid-teleport, so these creations happened in arrival frames.
            Assert.True(w.Player.IsTeleporting());
            // one pass: 25 ms at 2 ms an object
            int made = far.Count(z => z.Created);
            // 25 ms at 2 ms each allows about 12; 5 to 14 leaves room for timing.
            Assert.InRange(made, 5, 14);
            // All objects lie on the x axis beyond the destination, so a larger x means farther
            // away.
            Assert.True(far.Where(z => z.Created).Max(z => z.GetPosition().x) < far.Where(z => !z.Created).Min(z => z.GetPosition().x), "not nearest first");
        }

        [Fact]
        public void Arrival_budget_stays_off_when_disabled_or_the_player_is_dead()
        {
            SpawnBudgetWorld.Start();
            SpawnBudgetWorld.Set(Arrival, "Enabled", false);
            GameObject boulder = SpawnBudgetWorld.Prefab("Boulder", 1, typeof(ZNetView));
            SpawnBudgetWorld w = SpawnBudgetWorld.Build(rocks: 0, proxy: false, prefabs: boulder);
            RunUntil(() => w.Zones.IsActiveAreaLoaded(), 900);
            List<ZDO> far = Enumerable.Range(0, 40).Select(i => SpawnBudgetWorld.Zdo("Boulder", new Vector3(570f + 2f * i, 0f, 0f), distant: true)).ToList();
            w.Player.TeleportTo(new Vector3(400f, 0f, 0f), Quaternion.identity, true);
            RunUntil(() => far.Any(z => z.Created), 10);
            Assert.All(far, z => Assert.True(z.Created));   // the game's own loop: all in one pass
            // on again, but the player is dead (respawn screen before the new body): still the game's loop
            SpawnBudgetWorld.Set(Arrival, "Enabled", true);
            // Zero health counts as dead, as on the respawn screen.
            w.Player.m_health = 0f;
            // New distant objects from x = 210 down to 132, created while the player is dead.
            List<ZDO> more = Enumerable.Range(0, 40).Select(i => SpawnBudgetWorld.Zdo("Boulder", new Vector3(210f - 2f * i, 0f, 0f), distant: true)).ToList();
            RunUntil(() => more.Any(z => z.Created), 10);
            Assert.All(more, z => Assert.True(z.Created));
            // Neither case engaged the arrival budget.
            Assert.DoesNotContain(Lines, l => l.StartsWith("arrival budget ENGAGED"));
        }

        [Fact]
        public void Near_objects_inside_the_priority_radius_skip_the_budget()
        {
            SpawnBudgetWorld.Start();
            GameObject boulder = SpawnBudgetWorld.Prefab("Boulder", 2, typeof(ZNetView));
            SpawnBudgetWorld w = SpawnBudgetWorld.Build(rocks: 0, proxy: false, prefabs: boulder);
            RunUntil(() => w.Zones.IsActiveAreaLoaded(), 900);
            // PriorityRadius 40 m, PriorityMaxPerFrame 40: 15 objects within 30 m all go in one pass (30 ms)
            var rnd = new System.Random(1);
            // Fifteen boulders at x = 0..28, z = 5; the farthest is about 28.4 m away, inside the
            // 40 m radius. They cost 15 × 2 = 30 ms, far over the 5 ms budget, yet all go in one
            // pass.
            List<ZDO> close = Enumerable.Range(0, 15).Select(i => SpawnBudgetWorld.Zdo("Boulder", new Vector3(2f * i, 0f, 5f))).OrderBy(_ => rnd.Next()).ToList();
            RunUntil(() => close.Any(z => z.Created), 10);
            Assert.All(close, z => Assert.True(z.Created));
        }

        [Fact]
        public void A_near_backlog_caps_the_wave_and_holds_the_distant_pass()
        {
            SpawnBudgetWorld.Start();
            SpawnBudgetWorld.Set(General, "PriorityRadius", 0f);
            SpawnBudgetWorld w = SpawnBudgetWorld.Build(rocks: 0, proxy: false);
            RunUntil(() => w.Zones.IsActiveAreaLoaded(), 900);
            // one object first, so the first creation's one-time costs (JIT) are behind us
            ZDO first = SpawnBudgetWorld.Zdo("Rock", new Vector3(3f, 0f, 3f));
            RunUntil(() => first.Created, 10);
            // cheap objects: the budget does not bite; MaxObjectsPerFrame 10 and NearBacklogThreshold 40 do
            List<ZDO> near = Near("Rock", 50);
            List<ZDO> far = Enumerable.Range(0, 5).Select(i => SpawnBudgetWorld.Zdo("Rock", new Vector3(200f, 0f, 10f * i), distant: true)).ToList();
            RunUntil(() => near.Any(z => z.Created), 10);
            // Exactly MaxObjectsPerFrame, 10, in the first pass.
            Assert.Equal(10, near.Count(z => z.Created));
            // Fifty were waiting at the pass start, at or above the threshold of 40, so the
            // distant pass waits.
            Assert.DoesNotContain(far, z => z.Created);
            // the next passes: once fewer than 40 were waiting at a pass start, the distant ones go too
            RunUntil(() => far.Any(z => z.Created), 10);
            // After the first pass 40 are still waiting, which is not fewer than 40. After the
            // second pass 30 are waiting, so distant creation starts no earlier than the third
            // pass, by which time 20 or more near objects exist.
            Assert.True(near.Count(z => z.Created) >= 20);
            RunUntil(() => near.All(z => z.Created) && far.All(z => z.Created), 30);
            Assert.All(near.Concat(far), z => Assert.True(z.Created));
        }

        [Fact]
        public void A_host_spawns_at_once_unless_HostSpawnsAtOnce_is_off()
        {
            SpawnBudgetWorld.Start();
            SpawnBudgetWorld.Set(General, "PriorityRadius", 0f);
            GameObject boulder = SpawnBudgetWorld.Prefab("Boulder", 2, typeof(ZNetView));
            SpawnBudgetWorld w = SpawnBudgetWorld.Build(rocks: 0, proxy: false, prefabs: boulder);
            // The local session acts as the server, which is what the host rule checks.
            w.Net.m_isServer = true;
            RunUntil(() => w.Zones.IsActiveAreaLoaded(), 900);
            List<ZDO> near = Near("Boulder", 20);
            RunUntil(() => near.Any(z => z.Created), 10);
            // The host creates all 20 at once and never engages the budget.
            Assert.All(near, z => Assert.True(z.Created));
            Assert.DoesNotContain("budget ENGAGED (in-game, player spawned)", Lines);
            // off: the host gets the in-game budget like a client
            SpawnBudgetWorld.Set("Spawn Budget - Safety", "HostSpawnsAtOnce", false);
            // Twenty new boulders from x = -10 to -67 at z = -10, all near and not distant.
            List<ZDO> more = Enumerable.Range(0, 20).Select(i => SpawnBudgetWorld.Zdo("Boulder", new Vector3(-10f - 3f * i, 0f, -10f))).ToList();
            RunUntil(() => more.Any(z => z.Created), 10);
            // Like a client: the 5 ms budget allows one to four 2 ms objects in the first pass.
            Assert.InRange(more.Count(z => z.Created), 1, 4);
            Assert.Contains("budget ENGAGED (in-game, player spawned)", Lines);
            Assert.DoesNotContain(Lines, l => l.StartsWith("arrival budget ENGAGED"));
        }

        [Fact]
        public void Diagnostics_log_starts_empty_each_start_after_the_prior_copy_was_read_and_logs_slow_objects()
        {
            // An old log is placed before startup. Its lines must not survive, but its location
            // stall is carried over into the new log.
            SpawnBudgetWorld.Start(root => File.WriteAllText(Path.Combine(root, "BepInEx", "SpawnBudget.log"),
                "11:00:00.000 line of the earlier run\n" +
                "11:00:01.000 HITCH 400 ms (frame 9): owner=location-load | location asset: MWL_SwampComplex1 (asset ready after 0.0 s)\n"));
            string[] lines = Lines;
            Assert.DoesNotContain(lines, l => l.Contains("earlier run"));
            Assert.Contains(lines, l => l.StartsWith("remembered location load stalls") && l.Contains("MWL_SwampComplex1 400 ms (last session's log)"));
            // an object slower than ListObjectsOverMs (10) to create in the world
            GameObject statue = SpawnBudgetWorld.Prefab("Statue", 12, typeof(ZNetView));
            SpawnBudgetWorld w = SpawnBudgetWorld.Build(rocks: 0, proxy: false, prefabs: statue);
            RunUntil(() => w.Zones.IsActiveAreaLoaded(), 900);
            ZDO z = SpawnBudgetWorld.Zdo("Statue", new Vector3(5f, 0f, 5f));
            RunUntil(() => z.Created, 10);
            // One more frame lets the slow-object line be written.
            Engine.Run(1);
            // The line gives the cost with one decimal place and ends with "(vanilla)".
            Assert.Contains(Lines, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^SLOW \[world\] Statue \d+\.\d ms \(vanilla\)$"));
            // MirrorToLogOutput copies patch status lines to LogOutput.log, not the slow-object lines
            Assert.Contains("[Info   :SpawnBudget] SpawnBudget 2.2.1 object budget patched", Host.Log);
            Assert.DoesNotContain("SLOW [world]", Host.Log);
        }

        [Fact]
        public void Dungeon_rooms_load_one_new_prefab_at_a_time_and_are_placed_a_frame_each_when_slow()
        {
            SpawnBudgetWorld.Start();
            // Four rooms of 6 ms each, in a ForestCrypt dungeon reached through the location
            // proxy.
            SpawnBudgetWorld w = SpawnBudgetWorld.Build(rocks: 0, rooms: 4, roomMs: 6, dungeon: "DG_ForestCrypt");
            // the proxy spawns Crypt4 and its generator starts the room loads
            DungeonGenerator dg = null;
            // The ?. chain stays null until the proxy has spawned its instance and that instance
            // has a generator, so the loop keeps polling until then.
            RunUntil(() => (dg = w.Scene.FindInstance(w.Proxy)?.GetComponent<LocationProxy>().m_instance?.GetComponentInChildren<DungeonGenerator>()) != null, 900);
            // Room loads have only been requested; no room is placed yet.
            Assert.Empty(dg.GetComponentsInChildren<Room>(true));
            // RoomBudgetMs 5: a 6 ms room fills a frame on its own
            RunUntil(() => dg.GetComponentsInChildren<Room>(true).Length > 0, 30);
            Assert.Single(dg.GetComponentsInChildren<Room>(true));
            Engine.RunFrame();
            // The next frame places exactly one more room.
            Assert.Equal(2, dg.GetComponentsInChildren<Room>(true).Length);
            Engine.Run(30);
            Assert.Equal(4, dg.GetComponentsInChildren<Room>(true).Length);
            string[] lines = Lines;
            // MaxRoomLoadsInFlight 1: one frame of load requests per new room prefab
            string stag = lines.Single(l => l.StartsWith("dungeon room loads staggered: DG_ForestCrypt rooms=4 "));
            var m = System.Text.RegularExpressions.Regex.Match(stag, @"uniquePrefabs=(\d+) issueFrames=(\d+)");
            Assert.True(int.Parse(m.Groups[1].Value) > 1, stag);
            // As many issue frames as unique room prefabs: one frame of requests for each new
            // prefab.
            Assert.Equal(m.Groups[1].Value, m.Groups[2].Value);
            Assert.Contains(lines, l => l.StartsWith("dungeon spread start: DG_ForestCrypt rooms=4 "));
            // Four rooms spread over four frames, one per frame.
            Assert.Contains(lines, l => l.StartsWith("dungeon spread done: DG_ForestCrypt rooms=4 frames=4 "));
        }

        // notes the location-spawn context DropNSpawn has open while a room is built
        sealed class ContextProbe : MonoBehaviour
        {
            internal static readonly List<string> Seen = new List<string>();
            /// <summary>
            /// Awake runs when a room is instantiated, so this records the location context that is
            /// open at that moment.
            /// </summary>
            void Awake() => Seen.Add(DropNSpawn.SpawnerManager.CurrentLocation);
        }

        [Fact]
        public void Dungeon_spread_with_DropNSpawn_builds_each_room_batch_in_the_location_spawn_context()
        {
            // Starts DropNSpawn's plugin as well, so its spawn context is live.
            SpawnBudgetWorld.Start(null, typeof(DropNSpawn.DropNSpawnPlugin));
            SpawnBudgetWorld.Build(rocks: 0, proxy: false, rooms: 0);
            // Registers four 6 ms rooms, RoomA to RoomD, each carrying the probe, as
            // soft-referenced assets in the dungeon database.
            for (char c = 'A'; c < 'E'; c++)
                DungeonDB.instance.m_rooms.Add(new DungeonDB.RoomData { m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(SoftReferenceableAssets.AssetBundleLoader.Instance.Register(
                    "Room" + c, SpawnBudgetWorld.Prefab("Room" + c, 6, typeof(Room), typeof(ContextProbe)), "rooms")) });
            // Gives the room assets time to register and load before generation.
            Engine.Run(120);
            // A parent object with a Location, so the generator sits inside a location named
            // Crypt4.
            var crypt = new GameObject("Crypt4");
            crypt.AddComponent<Location>();
            DungeonGenerator dg = SpawnBudgetWorld.Dungeon("DG_ForestCrypt", new Vector3(-20f, -100f, -20f));
            dg.transform.SetParent(crypt.transform, true);
            ContextProbe.Seen.Clear();
            dg.Generate(3, ZoneSystem.SpawnMode.Client);
            Engine.Run(60);
            Assert.Contains(Lines, l => l.StartsWith("dungeon spread done: DG_ForestCrypt rooms=4 frames=4 "));
            // Every room, though built in a later frame, saw the Crypt4 context.
            Assert.Equal(new[] { "Crypt4", "Crypt4", "Crypt4", "Crypt4" }, ContextProbe.Seen);
            // The context is closed again once the spread is done.
            Assert.Null(DropNSpawn.SpawnerManager.CurrentLocation);
        }

        [Fact]
        public void Dungeon_stagger_skips_excluded_and_modded_dungeons()
        {
            SpawnBudgetWorld.Start();
            // "sunken" in the exclude list leaves DG_SunkenCrypt unstaggered. With modded dungeons
            // off, a name outside the vanilla list is left unstaggered too.
            SpawnBudgetWorld.Set(Dungeon, "StaggerExcludeList", "sunken");
            SpawnBudgetWorld.Set(Dungeon, "StaggerModdedDungeons", false);
            SpawnBudgetWorld.Build(rocks: 0, proxy: false);
            Engine.Run(120);
            DungeonGenerator sunken = SpawnBudgetWorld.Dungeon("DG_SunkenCrypt", new Vector3(-20f, -100f, 20f));
            DungeonGenerator modded = SpawnBudgetWorld.Dungeon("DG_MyModDungeon", new Vector3(20f, -100f, 20f));
            DungeonGenerator forest = SpawnBudgetWorld.Dungeon("DG_ForestCrypt", new Vector3(-20f, -100f, -20f));
            foreach (DungeonGenerator dg in new[] { sunken, modded, forest }) dg.Generate(11, ZoneSystem.SpawnMode.Client);
            Engine.Run(30);
            string[] lines = Lines;
            Assert.Contains("dungeon room loads not staggered: DG_SunkenCrypt in StaggerExcludeList (sunken)", lines);
            Assert.Contains("dungeon room loads not staggered: DG_MyModDungeon not in VanillaDungeonNames and StaggerModdedDungeons is off", lines);
            Assert.Contains(lines, l => l.StartsWith("dungeon room loads staggered: DG_ForestCrypt "));
            Assert.DoesNotContain(lines, l => l.StartsWith("dungeon room loads staggered: DG_SunkenCrypt") || l.StartsWith("dungeon room loads staggered: DG_MyMod"));
            // All three still get their two rooms, so skipping the stagger changes only how rooms
            // load, not what is built.
            foreach (DungeonGenerator dg in new[] { sunken, modded, forest }) Assert.Equal(2, dg.GetComponentsInChildren<Room>(true).Length);
        }

        [Fact]
        public void World_budget_makes_a_second_dungeon_wait_for_a_frame_with_budget_left()
        {
            SpawnBudgetWorld.Start();
            // No grace period and no soft entry or staggered loads, so the rooms of both dungeons
            // arrive together and only the shared world budget decides.
            SpawnBudgetWorld.Set(General, "SettleGraceSec", 0f);
            SpawnBudgetWorld.Set(Dungeon, "SoftEntry", false);
            SpawnBudgetWorld.Set(Dungeon, "StaggerRoomLoads", false);
            SpawnBudgetWorld.Set(Dungeon, "SpreadRooms", true);
            SpawnBudgetWorld.Build(rocks: 0, proxy: false, roomMs: 6);
            Engine.Run(120);
            DungeonGenerator a = SpawnBudgetWorld.Dungeon("DG_ForestCrypt", new Vector3(-20f, -100f, -20f));
            DungeonGenerator b = SpawnBudgetWorld.Dungeon("DG_SunkenCrypt", new Vector3(20f, -100f, 20f));
            a.Generate(11, ZoneSystem.SpawnMode.Client);
            b.Generate(12, ZoneSystem.SpawnMode.Client);
            // both dungeons' rooms arrive in the same frame; World Budget BudgetMs 5: the first job of a frame
            // (a 6 ms room) uses it up, the other dungeon's room waits for a later frame
            Func<int> placed = () => a.GetComponentsInChildren<Room>(true).Length + b.GetComponentsInChildren<Room>(true).Length;
            RunUntil(() => placed() > 0, 30);
            // Exactly one room in the first frame with any room placed.
            Assert.Equal(1, placed());
            Engine.Run(30);
            // Both dungeons finish their spread.
            Assert.Equal(2, Lines.Count(l => l.StartsWith("dungeon spread done: ")));
            Assert.Equal(2, a.GetComponentsInChildren<Room>(true).Length);
            Assert.Equal(2, b.GetComponentsInChildren<Room>(true).Length);
        }

        // engine time is process-wide: the frames still missing to the first STATS report at 60 s
        static void RunToFirstReport()
        {
            // Runs the remaining process time up to 60 s. The two frames after it let the report
            // be written.
            Host.RunFor(60f - Time.realtimeSinceStartup);
            Engine.Run(2);
        }

        [Fact]
        public void Stats_reports_repeat_no_more_often_than_every_5_seconds()
        {
            SpawnBudgetWorld.Start();
            // The interval asks for 1 s, but reports still come at least 5 s apart.
            SpawnBudgetWorld.Set(Diag, "ReportIntervalSeconds", 1f);
            SpawnBudgetWorld.Build();
            RunToFirstReport();
            Assert.Single(Lines, l => l.StartsWith("STATS "));
            Host.RunFor(4f);
            // Four seconds after the first report, still one.
            Assert.Single(Lines, l => l.StartsWith("STATS "));
            Host.RunFor(1.5f);
            // After 5.5 s there is a second report. Both reports give the configured 1 s interval
            // in their headers.
            Assert.Equal(2, Lines.Count(l => l.StartsWith("STATS 1s inGame=True")));
        }

        [Fact]
        public void Hitch_lines_only_for_frames_over_HitchMs_and_at_most_60_per_report_interval()
        {
            SpawnBudgetWorld.Start();
            // A very long interval means no second report starts a new hitch allowance during this
            // test.
            SpawnBudgetWorld.Set(Diag, "ReportIntervalSeconds", 1000f);
            SpawnBudgetWorld.Set(General, "PriorityRadius", 0f);
            GameObject statue = SpawnBudgetWorld.Prefab("Statue", 60, typeof(ZNetView));
            SpawnBudgetWorld.Build(prefabs: statue);
            RunToFirstReport();
            // HitchMs 33: a frame that creates a 60 ms object is a hitch, and every line is for a frame over 33 ms
            ZDO z = SpawnBudgetWorld.Zdo("Statue", new Vector3(5f, 0f, 5f));
            // The statue's 60 ms creation makes its frame a hitch of at least 60 ms.
            RunUntil(() => z.Created, 300);
            Engine.Run(2);
            Assert.True(z.Created);
            // Pulls the ms value out of each HITCH line.
            var hitches = Lines.Select(l => System.Text.RegularExpressions.Regex.Match(l, @"^HITCH (\d+) ms \(frame ")).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).ToList();
            Assert.Contains(hitches, ms => ms >= 60);
            Assert.All(hitches, ms => Assert.True(ms >= 33, ms + " ms"));
            // HitchMs 16: every frame (1/60 s at least) is a hitch; the lines since the first report are capped
            SpawnBudgetWorld.Set(Diag, "HitchMs", 16f);
            Engine.Run(100);
            // Counts only the lines after the first STATS line. Over 100 frames, all of which are
            // hitches, the cap holds the count at 60.
            Assert.Equal(60, Lines.Skip(Index(Lines, "STATS ")).Count(l => l.StartsWith("HITCH ")));
        }

        [Fact]
        public void Room_check_after_a_stagger_builds_a_missing_room_and_switches_an_off_one_on()
        {
            SpawnBudgetWorld.Start();
            SpawnBudgetWorld.Build(rocks: 0, proxy: false, roomMs: 6);
            Engine.Run(120);
            DungeonGenerator dg = SpawnBudgetWorld.Dungeon("DG_ForestCrypt", new Vector3(-20f, -100f, -20f));
            dg.Generate(11, ZoneSystem.SpawnMode.Client);
            // Waits until both rooms are placed, before the check runs.
            RunUntil(() => dg.GetComponentsInChildren<Room>(true).Length == 2, 60);
            // both rooms placed, the ground snap and the check still to come: lose one room, switch the other off
            Room[] rooms = dg.GetComponentsInChildren<Room>(true);
            // One room kept but inactive, the other destroyed, to give the check one case of each.
            rooms[0].gameObject.SetActive(false);
            UnityEngine.Object.DestroyImmediate(rooms[1].gameObject);
            Engine.Run(40);
            // Two planned, one still present, one missing and rebuilt, one switched back on.
            Assert.Contains(Lines, l => l.StartsWith("dungeon room check: DG_ForestCrypt ") && l.Contains(" planned=2 created=1 missing=1 rebuilt=1 switchedOn=1 -> "));
            rooms = dg.GetComponentsInChildren<Room>(true);
            Assert.Equal(2, rooms.Length);
            Assert.All(rooms, r => Assert.True(r.gameObject.activeSelf));
        }
    }
}
