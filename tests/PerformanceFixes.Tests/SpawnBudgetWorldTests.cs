/*
 * Drives a simulated game world through each spawn-budget feature and checks two things: the frame
 * in which something happens, and the lines the features write to SpawnBudgetWorld.Log. Every test
 * builds its world in a fixed order: Start, then config values set by section and key, then any
 * prefabs, then Build. Time is advanced with Engine.RunFrame, Engine.Run, Host.RunFor or RunUntil.
 * The assertions read scene instance counts, Heightmap and ZDO state, and log substrings. Static
 * state such as Order.Seen and Game.m_paused is cleared or restored by the test that changes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PerformanceFixes.Tests
{
    // SpawnBudget's world jobs: terrain, locations, zones, clean-up, saves, loot, asset unload, collider bake.
    public class SpawnBudgetWorldTests
    {
        /// <summary>
        /// Section names passed as the first argument of SpawnBudgetWorld.Set; rarer sections are
        /// written inline in the tests that use them.
        /// </summary>
        const string General = "Spawn Budget - General";
        const string Hm = "Spawn Budget - Heightmap";
        const string Zones = "Spawn Budget - Zones";
        const string Cleanup = "Spawn Budget - Cleanup";
        const string Locs = "Spawn Budget - Locations";
        const string Hyst = "Spawn Budget - Location Hysteresis";

        // a client world, settled at once (no grace after the loading screen)
        static SpawnBudgetWorld World(int rocks = 30, bool proxy = true, Action prefabs = null)
        {
            // The order is Start, config, optional prefab callback, Build; the slow-list tests
            // that skip this helper repeat the same sequence by hand.
            SpawnBudgetWorld.Start();
            SpawnBudgetWorld.Set(General, "SettleGraceSec", 0f);
            prefabs?.Invoke();   // before the world: a prefab made now gets no ZDO of its own
            // rocks is how many rock objects the world gets, for example 60 rocks plus 5 pieces
            // give the 65 instances counted in the removal test; proxy false leaves out the
            // location proxy that ProxyOf looks up.
            return SpawnBudgetWorld.Build(rocks, proxy);
        }

        /// <summary>
        /// Builds a bare terrain tile at pos; the MeshCollider added here is the one whose
        /// sharedMesh the collider-bake test reads.
        /// </summary>
        static Heightmap Tile(Vector3 pos)
        {
            var go = new GameObject("Terrain");
            go.transform.position = pos;
            go.AddComponent<MeshCollider>();
            return go.AddComponent<Heightmap>();
        }

        // the builder thread has the tile's data ready, so the next rebuild takes it at once
        static void TerrainReady(Heightmap h)
        {
            // Polls at most 500 times with 2 ms sleeps, about a second, and returns quietly if the
            // builder never reports ready, so a slow builder shows up as a failed assertion later
            // rather than here.
            for (int i = 0; i < 500 && !HeightmapBuilder.instance.IsTerrainReady(h.transform.position, h.m_width, h.m_scale, h.m_isDistantLod, WorldGenerator.instance); i++)
                Thread.Sleep(2);
        }

        /// <summary>
        /// Counts root objects by exact name; instantiated copies get the "(Clone)" suffix, so
        /// "Coin(Clone)" counts dropped coins but never the source Coin object.
        /// </summary>
        static int Roots(string name) => SceneManager.GetActiveScene().GetRootGameObjects().Count(g => g != null && g.name == name);

        /// <summary>
        /// Checks done before every frame, so no frame runs if it is already true, and returns
        /// without failing when the frame limit is hit, leaving the caller's assertion to catch a
        /// timeout.
        /// </summary>
        static void RunUntil(Func<bool> done, int frames = 300)
        {
            for (int i = 0; i < frames && !done(); i++) Engine.RunFrame();
        }

        [Fact]
        public void Heightmap_rebuilds_beyond_the_protect_radius_are_deferred_and_sliced_one_per_frame()
        {
            var w = World(rocks: 0, proxy: false);
            SpawnBudgetWorld.Set(Hm, "HeightmapBudgetMs", 0f);
            w.Zones.m_activeArea = 0; w.Zones.m_activeDistantArea = 0;   // no zone loads in the frames below
            Engine.Run(10);
            new GameObject("MonoUpdaters").AddComponent<MonoUpdaters>();
            // Two tiles 300 m out on either side of the origin and one at 32 m; the asserts treat
            // 32 m as inside ProtectRadius and 300 m as outside it.
            Heightmap a = Tile(new Vector3(300f, 0f, 0f)), b = Tile(new Vector3(-300f, 0f, 0f)), near = Tile(new Vector3(32f, 0f, 0f));
            // ForceGenerateAll and one frame give each tile its first heights; TerrainReady then
            // waits so that the Regenerate calls below can take builder data at once instead of
            // waiting on the thread.
            Heightmap.ForceGenerateAll();
            Engine.RunFrame();
            foreach (Heightmap h in new[] { a, b, near }) TerrainReady(h);
            // The height arrays are kept by reference: a rebuild replaces the array, so Same and
            // NotSame on these references tell whether a tile was rebuilt.
            float[] ha = a.m_heights, hb = b.m_heights, hn = near.m_heights;

            a.Regenerate(); b.Regenerate(); near.Regenerate();
            Assert.NotSame(hn, near.m_heights);          // within ProtectRadius: rebuilt now
            Assert.Same(ha, a.m_heights);                // far: handed to the late update
            // 2 is the value both far tiles hold while their rebuild waits for the late update;
            // after the next two frames the sum is back to 0.
            Assert.Equal(2, a.m_doLateUpdate);
            Assert.Equal(2, b.m_doLateUpdate);

            Engine.RunFrame();                           // one rebuild this frame (HeightmapBudgetMs 0), the other waits
            // Either far tile may go first, so the check only counts how many of the two arrays
            // were replaced, which must be exactly one.
            Assert.Equal(1, new[] { !ReferenceEquals(ha, a.m_heights), !ReferenceEquals(hb, b.m_heights) }.Count(x => x));
            Engine.RunFrame();
            Assert.NotSame(ha, a.m_heights);
            Assert.NotSame(hb, b.m_heights);
            Assert.Equal(0, a.m_doLateUpdate + b.m_doLateUpdate);
        }

        [Fact]
        public void Client_zone_spawn_is_postponed_after_a_zone_spawned_and_goes_after_MaxDeferTicks()
        {
            var w = World(rocks: 0, proxy: false);
            // With MaxDeferTicks 2 a client spawn for the same zone is turned down twice and goes
            // through on the third call, traced below as false, false, true for zone (6,5).
            SpawnBudgetWorld.Set(Zones, "MaxDeferTicks", 2);
            // Active areas of 0 stop the zone system from loading zones by itself, so only the
            // explicit SpawnZone calls below count.
            w.Zones.m_activeArea = 0; w.Zones.m_activeDistantArea = 0;
            Engine.Run(20);

            // The first client spawn of the frame goes through and hands back the zone root; a
            // second one in the same frame, for the neighbouring zone, is postponed and hands back
            // null.
            Assert.True(w.Zones.SpawnZone(new Vector2s(5, 5), ZoneSystem.SpawnMode.Client, out GameObject first));
            Assert.NotNull(first);
            Assert.False(w.Zones.SpawnZone(new Vector2s(6, 5), ZoneSystem.SpawnMode.Client, out GameObject second));
            Assert.Null(second);
            Assert.Contains("zone spawn postponed (zoneLastFrame", SpawnBudgetWorld.Log);
            Assert.False(w.Zones.SpawnZone(new Vector2s(6, 5), ZoneSystem.SpawnMode.Client, out second));
            Assert.True(w.Zones.SpawnZone(new Vector2s(6, 5), ZoneSystem.SpawnMode.Client, out second));   // third try: MaxDeferTicks reached
            Assert.NotNull(second);
            // the world owner's generation (Full) is never postponed
            Assert.True(w.Zones.SpawnZone(new Vector2s(7, 5), ZoneSystem.SpawnMode.Full, out GameObject full));

            // next to player builds zones spawn the game's way
            ZDO piece = ZDOMan.instance.CreateNewZDO(new Vector3(10f, 0f, 10f), SpawnBudgetWorld.RockHash);
            // A non-zero creator marks this ZDO as a player build; once it is created and two more
            // frames have run, client spawns of zones next to it are not postponed, even two in a
            // row.
            piece.Set(ZDOVars.s_creator, 42L);
            RunUntil(() => piece.Created);
            Engine.Run(2);
            Assert.True(w.Zones.SpawnZone(new Vector2s(1, 0), ZoneSystem.SpawnMode.Client, out _));
            Assert.True(w.Zones.SpawnZone(new Vector2s(1, 1), ZoneSystem.SpawnMode.Client, out _));
        }

        [Fact]
        public void Removal_cap_unloads_at_most_RemovalsPerFrame_objects_a_pass_but_player_builds_at_once()
        {
            var w = World(rocks: 60, proxy: false);
            // A cap of 25 per pass: the 60 rocks leave in passes of 25, 25 and 10, seen in the
            // counts 35, 10 and 0 below.
            SpawnBudgetWorld.Set(Cleanup, "RemovalsPerFrame", 25);
            for (int i = 0; i < 5; i++)
                ZDOMan.instance.CreateNewZDO(new Vector3(i * 2f, 0f, -5f), SpawnBudgetWorld.RockHash).Set(ZDOVars.s_creator, 42L);
            RunUntil(() => w.Scene.NrOfInstances() >= 65);
            Assert.Equal(65, w.Scene.NrOfInstances());

            w.Player.transform.position = new Vector3(3000f, 0f, 3000f);   // everything left the area at once
            RunUntil(() => w.Scene.NrOfInstances() < 65);
            Assert.Equal(35, w.Scene.NrOfInstances());                 // 25 rocks + the 5 player pieces in one pass
            Assert.Contains("removal cap: active (no other mod changes ZNetScene.RemoveObjects)", SpawnBudgetWorld.Log);
            RunUntil(() => w.Scene.NrOfInstances() < 35);
            Assert.Equal(10, w.Scene.NrOfInstances());
            RunUntil(() => w.Scene.NrOfInstances() < 10);
            Assert.Equal(0, w.Scene.NrOfInstances());
        }

        [Fact]
        public void Loot_of_several_creatures_in_one_frame_is_spread_over_the_next_frames()
        {
            var w = World(proxy: false);
            var coin = new GameObject("Coin");
            // Each DropItems call below is one creature's loot of 5 coins.
            var drops = new List<KeyValuePair<GameObject, int>> { new KeyValuePair<GameObject, int>(coin, 5) };
            Engine.Run(10);

            CharacterDrop.DropItems(drops, Vector3.zero, 1f, false);   // first creature this frame: as the game does
            CharacterDrop.DropItems(drops, Vector3.zero, 1f, false);   // over ItemsPerFrame (8): held
            CharacterDrop.DropItems(drops, Vector3.zero, 1f, false);
            // Only the first creature's 5 coins exist; the two other calls are held whole, not
            // split item by item.
            Assert.Equal(5, Roots("Coin(Clone)"));
            Assert.Contains("drop queue ready", SpawnBudgetWorld.Log);
            Engine.RunFrame();
            // After one frame there are 10 coins and after the next 15, so a held creature's loot
            // comes out whole, one creature per frame.
            Assert.Equal(10, Roots("Coin(Clone)"));                   // one held creature a frame (5 + 5 > 8)
            Engine.RunFrame();
            Assert.Equal(15, Roots("Coin(Clone)"));

            // a teleport drops what is held at once, where it was
            Engine.RunFrame();
            CharacterDrop.DropItems(drops, Vector3.zero, 1f, false);
            CharacterDrop.DropItems(drops, Vector3.zero, 1f, false);
            Assert.Equal(20, Roots("Coin(Clone)"));
            w.Player.TeleportTo(new Vector3(500f, 0f, 500f), Quaternion.identity, true);
            Assert.Equal(25, Roots("Coin(Clone)"));
            Assert.Contains("drop queue flush (teleport): 1 creature drop(s), 5 item(s)", SpawnBudgetWorld.Log);
        }

        [Fact]
        public void Hourly_asset_unload_is_held_in_play_and_runs_once_at_the_next_pause()
        {
            var w = World(proxy: false);
            // A Game component so that its collect timer and m_collectCount can be driven and read
            // directly.
            var game = new GameObject("Game").AddComponent<Game>();
            Engine.Run(5);
            game.m_collectTimer = game.m_collectResourcesInterval;     // the hour is up
            Engine.Run(3);
            // Three frames after the timer ran out there is still no collection: the unload is
            // being held, not run late.
            Assert.Equal(0, game.m_collectCount);
            Assert.Contains("hourly asset unload held until a loading screen, teleport or pause", SpawnBudgetWorld.Log);

            // m_paused is static; the finally clears it even if Run throws, so the flag does not
            // leak into later tests.
            Game.m_paused = true;
            try { Engine.Run(3); }
            finally { Game.m_paused = false; }
            // Exactly one collection over three paused frames: the held unload runs once, not once
            // per frame.
            Assert.Equal(1, game.m_collectCount);
        }

        /// <summary>
        /// Looks up the scene instance of the world's proxy ZDO; this is null until the proxy is
        /// created and null again once it is unloaded, which the hysteresis test relies on.
        /// </summary>
        static LocationProxy ProxyOf(SpawnBudgetWorld w)
        {
            ZNetView v = w.Scene.FindInstance(w.Proxy);
            return v != null ? v.GetComponent<LocationProxy>() : null;
        }

        [Fact]
        public void Heavy_location_is_instantiated_switched_off_and_switched_on_in_a_later_frame()
        {
            var w = World();
            SpawnBudgetWorld.Set(Locs, "HeavyLocationTransforms", 0);   // every location counts as heavy
            // Waits until the proxy exists and has its location instance, whether or not that
            // instance is switched on yet.
            RunUntil(() => ProxyOf(w) != null && ProxyOf(w).m_instance != null);
            GameObject loc = ProxyOf(w).m_instance;
            Assert.NotNull(loc);
            Assert.False(loc.activeSelf);                                // instantiated in this frame, not switched on
            Assert.True(w.Crypt.m_prefab.Asset.activeSelf);              // the asset is switched back on
            Assert.Contains("location split: Crypt4 instantiate", SpawnBudgetWorld.Log);
            // One frame later the location is switched on, and one frame after that it is snapped
            // to the ground, so the split spreads the work over three frames.
            Engine.RunFrame();
            Assert.True(loc.activeSelf);
            Assert.Contains("location SoftCap activation Crypt4", SpawnBudgetWorld.Log);
            Engine.RunFrame();
            Assert.Contains("location SoftCap SnapToGround Crypt4", SpawnBudgetWorld.Log);
        }

        [Fact]
        public void Location_that_left_the_area_stays_loaded_for_KeepLoadedSec_and_is_not_recreated_during_the_cooldown()
        {
            var w = World();
            // A distant, persistent proxy and a distant area of 2 zones, so the player's move
            // below takes the location's zone out of the area.
            w.Proxy.Distant = true; w.Proxy.Persistent = true;
            w.Net.m_distantArea = 2;
            // KeepLoadedSec 1 keeps the location for one second past the edge;
            // AlwaysReloadWithinMeters 0 gives no distance that forces an early reload, so the
            // cooldown decides alone.
            SpawnBudgetWorld.Set(Hyst, "KeepLoadedSec", 1f);
            SpawnBudgetWorld.Set(Hyst, "AlwaysReloadWithinMeters", 0f);
            RunUntil(() => ProxyOf(w) != null && ProxyOf(w).m_instance != null);
            Assert.NotNull(ProxyOf(w));

            w.Player.transform.position = new Vector3(192f, 0f, 0f);   // the location's zone is now 3 zones away: out of the area
            // Half a second in: still within the one-second keep window, so the proxy is still
            // there.
            Host.RunFor(0.5f);
            Assert.NotNull(ProxyOf(w));
            Assert.Contains("location(s) kept loaded at area edge (hysteresis): 1 -> Crypt4", SpawnBudgetWorld.Log);
            // At most 120 frames, about two seconds at 16.7 ms a frame, for the keep window to run
            // out.
            RunUntil(() => ProxyOf(w) == null, 120);
            Assert.Null(ProxyOf(w));                                   // unloaded once KeepLoadedSec is over

            w.Player.transform.position = new Vector3(100f, 0f, 0f);   // back in range within ReloadCooldownSec
            // Half a second later the proxy is still absent: the cooldown holds even though the
            // player is in range again.
            Host.RunFor(0.5f);
            Assert.Null(ProxyOf(w));
            Assert.Contains("location re-spawn suppressed (hysteresis, unloaded", SpawnBudgetWorld.Log);
            // ReloadCooldownSec keeps its default here; up to 900 frames give it room to run out.
            RunUntil(() => ProxyOf(w) != null, 900);
            Assert.NotNull(ProxyOf(w));                                // after the cooldown it comes back
        }

        [Fact]
        public void Save_finishes_a_location_waiting_to_be_switched_on_and_drops_held_loot_first()
        {
            var w = World();
            SpawnBudgetWorld.Set(Locs, "HeavyLocationTransforms", 0);
            var coin = new GameObject("Coin");
            var drops = new List<KeyValuePair<GameObject, int>> { new KeyValuePair<GameObject, int>(coin, 5) };
            RunUntil(() => ProxyOf(w) != null && ProxyOf(w).m_instance != null);
            GameObject loc = ProxyOf(w).m_instance;
            // The heavy-location split leaves the location instantiated but switched off, and of
            // the two drop calls below in one frame the second creature's loot is held.
            Assert.False(loc.activeSelf);
            CharacterDrop.DropItems(drops, Vector3.zero, 1f, false);
            CharacterDrop.DropItems(drops, Vector3.zero, 1f, false);
            Assert.Equal(5, Roots("Coin(Clone)"));

            // The save first finishes pending work: the switched-off location is turned on and the
            // held 5 coins are dropped, giving 10.
            w.Net.Save(false);
            Assert.True(loc.activeSelf);
            Assert.Equal(10, Roots("Coin(Clone)"));
            Assert.Contains("save safety: flushed before save: 1 location(s) switched on, 0 dungeon(s) finished, 0 room load(s) requested, 1 held drop(s)", SpawnBudgetWorld.Log);
            Assert.Contains("save safety: flush-before-save patched on 4/4 save and shutdown methods", SpawnBudgetWorld.Log);
            // the save's own time goes to the frame ledger as "save"
            Assert.Contains("save ", ValheimPerformanceFixes.FrameCost.Describe(Time.frameCount, 0d, out _, out _));
        }

        /// <summary>
        /// Adding Order to an active object already runs its Awake, so the prefabs themselves land
        /// in Order.Seen; the test clears the list before each check.
        /// </summary>
        static GameObject NetPrefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.AddComponent<ZNetView>();
            foreach (Type t in components) go.AddComponent(t);
            return go;
        }

        [Fact]
        public void Player_builds_load_the_game_way_with_location_stonework_first()
        {
            GameObject wall = null, piece = null;
            var w = World(rocks: 0, proxy: false, prefabs: () =>
            {
                wall = NetPrefab("Wall", typeof(WearNTear), typeof(Order));
                piece = NetPrefab("Piece", typeof(WearNTear), typeof(Order));
            });
            // Registered with the scene so that ZDOs carrying these names' stable hashes can be
            // instantiated.
            w.Scene.AddPrefab(wall); w.Scene.AddPrefab(piece);
            SpawnBudgetWorld.Set(General, "PriorityRadius", 0f);
            w.Zones.m_activeArea = 0; w.Zones.m_activeDistantArea = 0;
            // Waits until the empty active area counts as loaded, before the budget is measured.
            RunUntil(() => w.Zones.IsActiveAreaLoaded());
            var rocks = new List<ZDO>();
            // 100 rocks on a 10 by 10 grid 3 m apart, from -15 to 12 on both axes: i 0 gives -15
            // and i 9 gives 12.
            for (int i = 0; i < 100; i++)
                rocks.Add(ZDOMan.instance.CreateNewZDO(new Vector3(i % 10 * 3f - 15f, 0f, i / 10 * 3f - 15f), SpawnBudgetWorld.RockHash));
            // A direct CreateObjects call with no distant ZDOs; with no player build waiting, only
            // part of the 100 rocks is created in this one call.
            w.Scene.CreateObjects(rocks, new List<ZDO>());
            Assert.InRange(rocks.Count(z => z.Created), 1, 10);          // no player builds: within the budget and count cap

            ZDO p = ZDOMan.instance.CreateNewZDO(new Vector3(1f, 0f, 1f), "Piece".GetStableHashCode());
            p.Set(ZDOVars.s_creator, 42L);
            ZDOMan.instance.CreateNewZDO(new Vector3(2f, 0f, 1f), "Wall".GetStableHashCode());
            // Cleared right before the run, so only the instances made for the wall and the piece
            // are recorded.
            Order.Seen.Clear();
            RunUntil(() => p.Created);
            Assert.All(rocks, z => Assert.True(z.Created));               // a player build was waiting: the game's own pass, all at once
            Assert.Equal(new[] { "Wall(Clone)", "Piece(Clone)" }, Order.Seen);   // the stonework it stands against first

            // PlaceLocationsBeforeBuilds off: the game's order
            SpawnBudgetWorld.Set("Spawn Budget - Safety", "PlaceLocationsBeforeBuilds", false);
            // A second piece-and-wall pair 4 m further along z, created after the setting change.
            ZDO p2 = ZDOMan.instance.CreateNewZDO(new Vector3(1f, 0f, 5f), "Piece".GetStableHashCode());
            p2.Set(ZDOVars.s_creator, 42L);
            ZDOMan.instance.CreateNewZDO(new Vector3(2f, 0f, 5f), "Wall".GetStableHashCode());
            Order.Seen.Clear();
            RunUntil(() => p2.Created);
            Assert.Equal(new[] { "Piece(Clone)", "Wall(Clone)" }, Order.Seen);
        }

        // records the order objects come into the world
        public class Order : MonoBehaviour
        {
            /// <summary>
            /// Shared by every Order instance in the process; the test clears it before each step
            /// it checks.
            /// </summary>
            internal static readonly List<string> Seen = new List<string>();
            public void Awake() { Seen.Add(gameObject.name); }
        }

        [Fact]
        public void Heavy_location_next_to_player_builds_is_placed_whole()
        {
            var w = World();
            SpawnBudgetWorld.Set(Locs, "HeavyLocationTransforms", 0);
            // A player build at (25,0,25) near the location; with it there, the heavy location is
            // placed in one go, not split over frames.
            ZDOMan.instance.CreateNewZDO(new Vector3(25f, 0f, 25f), SpawnBudgetWorld.RockHash).Set(ZDOVars.s_creator, 42L);
            RunUntil(() => ProxyOf(w) != null && ProxyOf(w).m_instance != null);
            Assert.True(ProxyOf(w).m_instance.activeSelf);
            Assert.DoesNotContain("location split: Crypt4", SpawnBudgetWorld.Log);
        }

        [Fact]
        public void Host_save_keeps_generated_zones_and_a_zone_whose_generation_threw_stays_ungenerated()
        {
            var w = World(proxy: false);
            // As the server, this world saves its generated zones, which is what
            // m_tempGeneratedZonesSaveClone is checked for after Save.
            w.Net.m_isServer = true;
            var done = new Vector2s(3, 3);
            Assert.True(w.Zones.SpawnZone(done, ZoneSystem.SpawnMode.Full, out _));
            w.Net.Save(false);
            Assert.Contains(done, w.Zones.m_tempGeneratedZonesSaveClone);   // its generation window closed: saved as generated
            Assert.DoesNotContain("is still being generated", SpawnBudgetWorld.Log);

            var broken = new ZoneSystem.ZoneLocation { m_prefabName = "Broken" };   // its asset is gone
            w.Zones.AddLocation(broken);
            var zone = new Vector2s(4, 4);
            // The instance is put straight into the zone's entry, so SpawnZone for (4,4) has to
            // place the broken location and throws.
            w.Zones.m_locationInstances[zone] = new ZoneSystem.LocationInstance { m_location = broken, m_position = ZoneSystem.GetZonePos(zone) };
            Assert.ThrowsAny<Exception>(() => w.Zones.SpawnZone(zone, ZoneSystem.SpawnMode.Full, out _));
            // The throw leaves the zone out of m_generatedZones, so it counts as not generated
            // instead of being saved as done.
            Assert.DoesNotContain(zone, w.Zones.m_generatedZones);
            Assert.Contains("zone generation threw in zone " + zone, SpawnBudgetWorld.Log);
            Assert.Contains("zone generated=False, it will be generated again on the next visit", SpawnBudgetWorld.Log);
        }

        [Fact]
        public void Arrival_timing_window_closes_after_its_configured_seconds()
        {
            var w = World();
            // Five seconds of arrival timing; 600 frames at about 16.7 ms each give ten seconds,
            // enough for the window to close.
            SpawnBudgetWorld.Set("Spawn Budget - Arrival Timing", "Seconds", 5f);
            Engine.Run(10);
            w.Player.TeleportTo(new Vector3(500f, 0f, 500f), Quaternion.identity, true);
            RunUntil(() => SpawnBudgetWorld.Log.Contains("arrival timing done"), 600);
            Assert.Contains("arrival timing on for 5 s", SpawnBudgetWorld.Log);
            Assert.Contains("arrival timing done (5 s after arrival)", SpawnBudgetWorld.Log);
        }

        /// <summary>
        /// The remembered slow-location list under the host's persistent folder; tests write it
        /// before Build and read it back to see what was saved.
        /// </summary>
        static string SlowList => Path.Combine(Host.Root, "persistent", "HitchFix.slowlocations.txt");

        [Fact]
        public void Remembered_slow_location_is_loaded_and_built_ahead_behind_a_loading_screen_and_the_list_is_kept_on_disk()
        {
            // Start takes a callback with the root folder, so the slow list is on disk before the
            // world reads it.
            SpawnBudgetWorld.Start(root =>
            {
                Directory.CreateDirectory(Path.Combine(root, "persistent"));
                // Tab-separated: name, then three numbers, and the first number, 120, comes back
                // as "worst 120 ms"; the line starting with # is not counted, since the log
                // reports one remembered entry.
                File.WriteAllText(Path.Combine(root, "persistent", "HitchFix.slowlocations.txt"), "# saved last session\nCrypt4\t120\t0\t0\n");
            });
            SpawnBudgetWorld.Set(General, "SettleGraceSec", 0f);
            var w = SpawnBudgetWorld.Build(proxy: false);
            Assert.Contains("slow location assets: 1 remembered from earlier sessions (Crypt4", SpawnBudgetWorld.Log);
            Engine.Run(5);
            // Remembered, but still not loaded during normal play: loading waits for a loading
            // screen.
            Assert.False(w.Crypt.m_prefab.IsLoaded);

            w.Player.m_health = 0f;   // the respawn screen: a loading screen that lasts however long the frames take
            RunUntil(() => SpawnBudgetWorld.Log.Contains("location pre-instantiate ready: Crypt4"), 120);
            Assert.True(w.Crypt.m_prefab.IsLoaded);
            Assert.Contains("location assets behind this loading screen: requested 1 (Crypt4), 1 not in this world", SpawnBudgetWorld.Log);
            Assert.Contains("location copy being pre-built behind the loading screen: Crypt4 (worst 120 ms, rank 1", SpawnBudgetWorld.Log);
            GameObject asset = w.Crypt.m_prefab.Asset;
            // Two Location objects exist now, the loaded asset and the copy built from it; Single
            // fails if there are more or fewer.
            GameObject copy = Resources.FindObjectsOfTypeAll<Location>().Select(l => l.gameObject).Single(g => g != asset);
            Assert.False(copy.activeInHierarchy);                      // a hidden copy waits for the location
            // the list on disk: the saved entry and the stall from KnownLoadStalls
            string list = File.ReadAllText(SlowList);
            Assert.Contains("Crypt4\t120\t0\t0", list);
            Assert.Contains("MWL_SwampComplex1\t0\t355\t0", list);
        }

        [Fact]
        public void Location_asset_that_landed_in_a_hitch_is_remembered_and_saved()
        {
            var w = World();
            SpawnBudgetWorld.Set("Spawn Budget - Diagnostics", "HitchMs", 16f);            // every frame (1/60 s at least) counts as a hitch
            SpawnBudgetWorld.Set("Spawn Budget - Location Assets", "BigLocationMs", 0f);
            RunUntil(() => SpawnBudgetWorld.Log.Contains("slow location asset remembered: Crypt4"), 300);
            Assert.Matches(@"HITCH \d+ ms \(frame \d+\): owner=location-load \| location asset: Crypt4", SpawnBudgetWorld.Log);
            // The remembered time is read back from the log and must be at least 17 ms, just over
            // the 16 ms hitch limit set above.
            int ms = int.Parse(Regex.Match(SpawnBudgetWorld.Log, @"slow location asset remembered: Crypt4 \((\d+) ms").Groups[1].Value);
            Assert.True(ms >= 17, ms + " ms");
            RunUntil(() => File.Exists(SlowList) && File.ReadAllText(SlowList).Contains("Crypt4"), 400);   // saved ~3 s later
            // The saved line repeats the measured ms in the first two number columns and has 0 in
            // the third.
            Assert.Contains("Crypt4\t" + ms + "\t" + ms + "\t0", File.ReadAllText(SlowList));
        }

        [Fact]
        public void Heavy_location_is_built_ahead_as_a_hidden_copy_and_the_copy_is_placed()
        {
            var w = World();
            SpawnBudgetWorld.Set(Locs, "HeavyLocationTransforms", 0);
            SpawnBudgetWorld.Set("Spawn Budget - Location Assets", "CalmSecAfterAssetHitch", 0f);
            SpawnBudgetWorld.Set(Locs, "LocationDeferIfFrameOverMs", 200f);   // the engine's frames are 16.7 ms or a little longer
            RunUntil(() => SpawnBudgetWorld.Log.Contains("location pre-instantiate ready: Crypt4"));
            Assert.Contains("location pre-instantiate started: Crypt4", SpawnBudgetWorld.Log);
            GameObject asset = w.Crypt.m_prefab.Asset;
            // Besides the asset exactly one Location object exists: the copy built ahead, still
            // switched off.
            GameObject copy = Resources.FindObjectsOfTypeAll<Location>().Select(l => l.gameObject).Single(g => g != asset);
            Assert.False(copy.activeSelf);
            RunUntil(() => ProxyOf(w) != null && ProxyOf(w).m_instance != null);
            // The proxy's instance is that same copy, not a new instantiation.
            Assert.Same(copy, ProxyOf(w).m_instance);
        }

        [Fact]
        public void Far_terrain_collider_is_cooked_in_the_background_and_put_in_place_next_frame()
        {
            var w = World(proxy: false);
            new GameObject("MonoUpdaters").AddComponent<MonoUpdaters>();
            // far at 300 m lies outside ProtectRadius, near at (32,32) inside it.
            Heightmap far = Tile(new Vector3(300f, 0f, 0f)), near = Tile(new Vector3(32f, 0f, 32f));
            TerrainReady(far); TerrainReady(near);
            MeshCollider farCol = far.GetComponent<MeshCollider>(), nearCol = near.GetComponent<MeshCollider>();
            // Waits at most ten frames for both tiles to get a collision mesh.
            RunUntil(() => far.m_collisionMesh != null && near.m_collisionMesh != null, 10);
            Assert.NotNull(far.m_collisionMesh);
            Assert.Null(farCol.sharedMesh);                          // the worker is cooking it
            Assert.Same(near.m_collisionMesh, nearCol.sharedMesh);   // within ProtectRadius: at once
            Engine.RunFrame();
            Assert.Same(far.m_collisionMesh, farCol.sharedMesh);     // in place at the start of the next frame
            Assert.Contains("terrain collider bake patched (enabled=True, ground queries guarded=4, next-frame assign hooked into EarlyUpdate)", SpawnBudgetWorld.Log);

            // a ground query where a bake is pending lands it first
            TerrainReady(far);
            far.Clear(); far.Poke(true);                             // the ground there changed: rebuilt in a late update
            RunUntil(() => far.m_heights != null, 10);
            // The far tile has new heights but its collider is empty again while the new bake is
            // pending.
            Assert.Null(farCol.sharedMesh);
            // A ground query at the far tile's position makes the pending bake land before the
            // query reads the collider.
            w.Zones.GetGroundHeight(new Vector3(300f, 0f, 0f));
            Assert.Same(far.m_collisionMesh, farCol.sharedMesh);
        }

        [Fact]
        public void Hidden_copy_of_a_remembered_location_is_refilled_after_it_was_placed()
        {
            SpawnBudgetWorld.Start(root =>
            {
                Directory.CreateDirectory(Path.Combine(root, "persistent"));
                // With Crypt4 already remembered, its copy is built ahead before the first
                // placement.
                File.WriteAllText(Path.Combine(root, "persistent", "HitchFix.slowlocations.txt"), "Crypt4\t20\t0\t0\n");
            });
            SpawnBudgetWorld.Set(General, "SettleGraceSec", 0f);
            SpawnBudgetWorld.Set("Spawn Budget - Location Assets", "CalmSecAfterAssetHitch", 0f);
            SpawnBudgetWorld.Set(Locs, "LocationDeferIfFrameOverMs", 200f);
            var w = SpawnBudgetWorld.Build();
            RunUntil(() => ProxyOf(w) != null && ProxyOf(w).m_instance != null);
            GameObject placed = ProxyOf(w).m_instance;
            Assert.Contains("location pre-instantiate ready: Crypt4", SpawnBudgetWorld.Log);   // the copy placed was made ahead

            // Once the copy built ahead has been used for a placement, another one is built.
            RunUntil(() => SpawnBudgetWorld.Log.Contains("location copy refilled after use: Crypt4"));
            Assert.Contains("location copy refilled after use: Crypt4", SpawnBudgetWorld.Log);
            GameObject asset = w.Crypt.m_prefab.Asset;
            // Waits for a third Location object besides the asset and the placed one.
            RunUntil(() => Resources.FindObjectsOfTypeAll<Location>().Any(l => l.gameObject != asset && l.gameObject != placed));
            GameObject spare = Resources.FindObjectsOfTypeAll<Location>().Select(l => l.gameObject).Single(g => g != asset && g != placed);
            Assert.False(spare.activeInHierarchy);                     // a new hidden copy waits for the next placement
            Assert.Contains("memory: RAM ", SpawnBudgetWorld.Log);
        }

        [Fact]
        public void Location_placed_twice_gets_a_light_copy_without_its_networked_copies()
        {
            GameObject ruin = null;
            var w = World(rocks: 0, proxy: false, prefabs: () =>
            {
                // Ruin is a Location root with 12 children that carry ZNetView; these children are
                // what the light copy strips out.
                ruin = new GameObject("Ruin");
                ruin.AddComponent<Location>();
                for (int i = 0; i < 12; i++)
                {
                    var c = new GameObject("Piece" + i);
                    c.AddComponent<ZNetView>();
                    c.transform.SetParent(ruin.transform, false);
                }
            });
            // Ruin's 12 networked children exceed the MinDeadObjects value of 10 set here.
            SpawnBudgetWorld.Set("Spawn Budget - Slim Location Models", "MinDeadObjects", 10);
            // The Ruin object is registered as an asset so the location reaches it through a
            // SoftReference, like its other locations.
            var loc = new ZoneSystem.ZoneLocation { m_prefabName = "Ruin", m_prefab = new SoftReference<GameObject>(AssetBundleLoader.Instance.Register("Ruin", ruin, "locations")) };
            w.Zones.AddLocation(loc);
            ZDO Place(Vector3 p)
            {
                // A proxy ZDO whose location value is loc's hash, so its proxy places Ruin.
                ZDO z = ZDOMan.instance.CreateNewZDO(p, SpawnBudgetWorld.ProxyHash);
                z.Set(ZDOVars.s_location, loc.Hash);
                return z;
            }
            GameObject Instance(ZDO z) => w.Scene.FindInstance(z)?.GetComponent<LocationProxy>()?.m_instance;
            // Two placements of Ruin; after these the light copy is built, and both instances keep
            // all 12 children.
            ZDO a = Place(new Vector3(20f, 0f, -20f)), b = Place(new Vector3(-20f, 0f, 20f));
            RunUntil(() => Instance(a) != null && Instance(b) != null);
            Assert.Equal(12, Instance(a).transform.childCount);
            RunUntil(() => SpawnBudgetWorld.Log.Contains("slim location models: light copy of Ruin ready"));
            // 13 objects is the root plus its 12 children, and all 12 children are removed from
            // the light copy.
            Assert.Contains("slim location models: light copy of Ruin ready: 13 objects, 12 never-woken copies, 12 removed", SpawnBudgetWorld.Log);

            ZDO c3 = Place(new Vector3(40f, 0f, 40f));
            RunUntil(() => Instance(c3) != null);
            Assert.Equal(0, Instance(c3).transform.childCount);        // placed from the light copy
        }

        [Fact]
        public void Removal_guard_purges_broken_instance_entries_every_pass_only_when_RepairOnlyOnError_is_off()
        {
            var w = World(rocks: 3, proxy: false);
            SpawnBudgetWorld.Set(Cleanup, "LimitRemovalsPerFrame", false);
            RunUntil(() => w.Scene.NrOfInstances() == 3);
            // The first instance entry; destroying its object directly leaves the scene's table
            // holding an entry for a destroyed object.
            ZNetView broken = w.Scene.m_instances.Values.First();
            UnityEngine.Object.DestroyImmediate(broken.gameObject);   // destroyed behind the scene's back
            // 40 frames with the entry still broken, while no error has tripped a scan.
            Engine.Run(40);
            Assert.Equal(3, w.Scene.NrOfInstances());                 // RepairOnlyOnError (default): no scan while nothing trips

            SpawnBudgetWorld.Set(Cleanup, "RepairOnlyOnError", false);
            Engine.Run(40);
            // With the scan run every pass, the dead entry is purged and the count goes from 3 to
            // 2.
            Assert.Equal(2, w.Scene.NrOfInstances());
            Assert.Contains("ZNetScene.RemoveObjects guard: purged 1 dead instance(s) (total 1)", SpawnBudgetWorld.Log);
        }

        [Fact]
        public void Locations_ready_in_the_same_frame_are_placed_one_per_frame()
        {
            var w = World();
            // A second proxy for the same location, so two instances become ready around the same
            // frame.
            ZDO second = ZDOMan.instance.CreateNewZDO(new Vector3(-20f, 0f, 20f), SpawnBudgetWorld.ProxyHash);
            second.Set(ZDOVars.s_location, w.Crypt.Hash);
            int fa = -1, fb = -1;
            GameObject Instance(ZDO z) => w.Scene.FindInstance(z)?.GetComponent<LocationProxy>()?.m_instance;
            // Notes the first frame in which each instance appears, for at most 400 frames.
            for (int i = 0; i < 400 && (fa < 0 || fb < 0); i++)
            {
                Engine.RunFrame();
                if (fa < 0 && Instance(w.Proxy) != null) fa = Time.frameCount;
                if (fb < 0 && Instance(second) != null) fb = Time.frameCount;
            }
            Assert.True(fa > 0 && fb > 0);
            Assert.NotEqual(fa, fb);                                   // LocationMaxPerFrame 1
        }

        [Fact]
        public void Removal_cap_stands_down_when_another_mod_changes_the_removal()
        {
            var w = World(rocks: 40, proxy: false);
            SpawnBudgetWorld.Set(Cleanup, "RemovalsPerFrame", 25);
            // A prefix from another Harmony id on RemoveObjects; with it in place the cap stands
            // down and removal happens all at once.
            new HarmonyLib.Harmony("other.mod").Patch(HarmonyLib.AccessTools.DeclaredMethod(typeof(ZNetScene), "RemoveObjects"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(SpawnBudgetWorldTests), nameof(OtherModPrefix)));
            RunUntil(() => w.Scene.NrOfInstances() >= 40);
            w.Player.transform.position = new Vector3(3000f, 0f, 3000f);
            RunUntil(() => w.Scene.NrOfInstances() < 40);
            Assert.Equal(0, w.Scene.NrOfInstances());                  // the game's removal: all at once
            Assert.Contains("removal cap stands down: ZNetScene.RemoveObjects is also changed by other.mod", SpawnBudgetWorld.Log);
        }

        /// <summary>
        /// Returning true lets the original method run, so the all-at-once removal seen in the test
        /// is the game's own.
        /// </summary>
        static bool OtherModPrefix() => true;   // may skip the original: a rival
    }
}
