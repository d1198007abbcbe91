/*
 * Drives the minimap cache and the SaveHitchFix module through simulated world joins, play
 * sessions, logouts and profile saves. It checks their log lines, the cache files they write and
 * the map data they produce. NewSession puts SaveFix's statics back to their start values before
 * each simulated start, because they persist across tests in one process. Join builds the world,
 * generator, network and minimap; Play adds the game and zone system and waits for the player;
 * Leave logs out and destroys them. Save tests compare map data with Vanilla's output after Inner
 * unpacks both.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using UnityEngine;
using ValheimPerformanceFixes;
using Xunit;

namespace PerformanceFixes.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test and calls Dispose after it, so each test's world
    /// is cleared.
    /// </summary>
    public class MinimapCacheTests : IDisposable
    {
        // the world these tests load is process-wide: later tests get the game's default one again
        public void Dispose()
        {
            ZNet.World = null;
            WorldGenerator.Deitialize();
        }

        /// <summary>
        /// Must match the section header in the cfg strings passed to Start, or those settings land
        /// in a different section.
        /// </summary>
        const string SaveSection = "Minimap Cache - 2. Save Hitch Fix";

        // The modules keep their once-a-session state in statics; a new game process would start with these values.
        static void NewSession()
        {
            // Sets a private static through reflection. A renamed field makes GetField return
            // null, so SetValue throws.
            void Set(Type t, string field, object v) => t.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, v);
            Type sf = typeof(MinimapCache.SaveFix);
            // With verified and fastOk false, the join self-check has to pass again before the
            // fast path is used.
            Set(sf, "verified", false);
            Set(sf, "fastOk", false);
            Set(sf, "cachedResult", null);
            Set(sf, "nextPrewarm", 0f);
            Set(sf, "lastSaveEnd", -999f);
            Set(sf, "pendingSince", -1f);
            Set(sf, "screenPendingSince", -1f);
            Set(sf, "lastBlackAt", -999f);
        }

        static string Start(string cfg = null, params Type[] companions)
        {
            NewSession();
            // Without a cfg the host starts on defaults. Otherwise the cfg file is written before
            // the plug-in reads its config.
            return cfg == null ? Host.Start(companions)
                : Host.Start(root => File.WriteAllText(Path.Combine(root, "BepInEx", "config", "vpf.ValheimPerformanceFixes.cfg"), cfg), companions);
        }

        /// <summary>
        /// Bind hands back the existing entry when the section and key are already bound. Tests can
        /// therefore change a live setting; def is used only for a new entry.
        /// </summary>
        static BepInEx.Configuration.ConfigEntry<T> Setting<T>(string section, string key, T def)
            => PerformanceFixesPlugin.Instance.Config.Bind(section, key, def, "");

        // A world load: the world, its generator, the network session, the map.
        static Minimap Join(string world, bool dedicatedClient = false)
        {
            // The seed string comes from the name, so worlds with different names get different
            // seeds.
            ZNet.World = new World(world, world + "-seed");
            // A client of a dedicated server sees world version 0, which the cache has to handle
            // specially.
            if (dedicatedClient) ZNet.World.m_worldVersion = 0;
            WorldGenerator.Initialize(ZNet.World);
            ZNet znet = new GameObject("_ZNet").AddComponent<ZNet>();
            // A dedicated client is not the server; a local game is.
            znet.m_isServer = !dedicatedClient;
            return new GameObject("_Minimap").AddComponent<Minimap>();
        }

        // The session: the game spawns the player once the zone at the spawn point is loaded.
        static Game Play()
        {
            Game game = new GameObject("_Game").AddComponent<Game>();
            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
            // Up to 60 frames for the spawn zone to load and the player to appear; the assertion
            // fails the test otherwise.
            for (int i = 0; i < 60 && Player.m_localPlayer == null; i++) Engine.RunFrame();
            Assert.NotNull(Player.m_localPlayer);
            return game;
        }

        // the character's profile from an earlier visit of this world, with the map as the game wrote it
        static void Visited(Minimap map)
        {
            var pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(ZNet.World.m_name);
            pkg.Write(Vector3.zero);
            pkg.Write(false);
            // The map is written as the game writes it (SaveFix off), so the later load does not
            // depend on the module.
            pkg.Write(Vanilla(map));
            Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "characters"));
            File.WriteAllBytes(Path.Combine(Application.persistentDataPath, "characters", "player.fch"), pkg.GetArray());
        }

        /// <summary>
        /// Single() throws when no keyed dir or several exist for the world, so the module must
        /// have made exactly one.
        /// </summary>
        static string CacheDir(string root, string world) => Directory.GetDirectories(root, world + "_*").Single() + Path.DirectorySeparatorChar;

        [Fact]
        public void First_join_saves_the_map_in_a_keyed_dir_and_the_next_join_loads_it_despite_the_client_world_version()
        {
            // A fresh temp root per run, so no cache left from an earlier run can turn the first
            // join into a hit.
            string shared = Path.Combine(Path.GetTempPath(), "vpf-tests", "minimap-" + Guid.NewGuid().ToString("N"));
            string cfg = "[Minimap Cache - General]\nCacheRoot = " + shared + "\n";
            Start(cfg);
            Minimap map = Join("Midgard");
            Engine.RunFrame();
            string dir = CacheDir(shared, "Midgard");
            string log = Host.Log;
            Assert.Contains("Minimap cache MISS expected: no cache files in dir (first join with this key, or the dir was wiped) dir=" + dir, log);
            Assert.Contains("Minimap regenerated in", log);
            Assert.Contains("Minimap cache SAVED: cacheMinimapMask=65536, cacheMinimapBiome=65536, cacheMinimapHeight=262144, cacheMinimapMeta=8", log);
            // The key file joins the world name, seed and game version with '|'.
            Assert.Equal("Midgard|" + ZNet.World.m_seed + "|" + global::Version.GetVersionString(false), File.ReadAllText(dir + "key.txt"));
            // The game's mask cache path is pointed into the keyed dir.
            Assert.Equal(dir + "cacheMinimapMask", map.m_cachedMinimapMaskTexturePath);

            // next join, as a client of a dedicated server (world version 0)
            Start(cfg);
            map = Join("Midgard", dedicatedClient: true);
            Engine.RunFrame();
            log = Host.Log;
            Assert.Contains("Minimap cache HIT expected dir=" + dir, log);
            Assert.Contains("bypassing client worldVersion check (0 -> Current) for cached minimap", log);
            Assert.Contains("Minimap cache HIT: loaded in", log);
            Assert.DoesNotContain("Minimap regenerated", log);
            Assert.True(map.m_hasGenerated);
            Assert.Equal(65536, map.m_mapData.Length);
            // The world version was raised only for the load and is back to 0 afterwards.
            Assert.Equal((global::Version.World)0, ZNet.World.m_worldVersion);   // put back after the load
        }

        // the logout saves the profile; the change to the start scene then takes the world's objects
        static void Leave(Game game)
        {
            game.Logout();
            // Destroying these objects lets the next Join create fresh instances of each.
            foreach (MonoBehaviour mb in new MonoBehaviour[] { Player.m_localPlayer, game, Minimap.instance, ZNet.instance, ZoneSystem.instance })
                UnityEngine.Object.Destroy(mb.gameObject);
            // The frame applies the destroys.
            Engine.RunFrame();
        }

        [Fact]
        public void A_second_world_in_the_same_game_gets_its_own_keyed_dir_and_each_world_its_own_map()
        {
            Start();
            Minimap map = Join("Midgard");
            Game game = Play();
            // The explored bits before any exploring, to compare against the second world.
            var spawnArea = new System.Collections.BitArray(map.m_explored);
            map.Explore(new Vector3(3000, 0, 3000), 300);
            var midgard = new System.Collections.BitArray(map.m_explored);
            Leave(game);
            map = Join("Asgard");
            game = Play();
            // Without CacheRoot, the cache lives under MinimapCache in persistentDataPath.
            string dir = CacheDir(Path.Combine(Application.persistentDataPath, "MinimapCache"), "Asgard");
            Assert.Contains("Minimap cache MISS expected: no cache files in dir (first join with this key, or the dir was wiped) dir=" + dir, Host.Log);
            Assert.Equal(dir + "cacheMinimapMask", map.m_cachedMinimapMaskTexturePath);
            Assert.StartsWith("Asgard|", File.ReadAllText(dir + "key.txt"));
            Assert.Equal(spawnArea.Cast<bool>(), map.m_explored.Cast<bool>());    // nothing of Midgard's map
            map.Explore(new Vector3(-3000, 0, -3000), 300);
            Leave(game);
            map = Join("Midgard");
            Play();                                                   // the spawn loads Midgard's map again
            // Midgard's map comes back exactly as it was before leaving, including the area
            // explored at 3000,3000.
            Assert.Equal(midgard.Cast<bool>(), map.m_explored.Cast<bool>());
        }

        [Fact]
        public void Cache_files_are_checked_before_use()
        {
            Start();
            Join("Vanaheim");
            Engine.RunFrame();                                        // a first join saves a good cache
            string dir = CacheDir(Path.Combine(Application.persistentDataPath, "MinimapCache"), "Vanaheim");

            // Each case starts a new session, spoils the saved cache, sets the bypass and joins
            // again. The log must then give the expected miss reason and a miss at load.
            void Expect(string reason, Action spoil, bool bypass = true, bool dedicatedClient = false)
            {
                NewSession();
                spoil();
                Setting("Minimap Cache - General", "BypassClientWorldVersionCheck", true).Value = bypass;
                Join("Vanaheim", dedicatedClient);
                Engine.RunFrame();
                Assert.Contains("Minimap cache MISS expected: " + reason + " dir=" + dir, Host.Log);
                Assert.Contains("Minimap cache MISS at load: ", Host.Log);
            }
            byte[] meta = File.ReadAllBytes(dir + "cacheMinimapMeta");
            Expect("meta seed 7 != world seed " + ZNet.World.m_seed, () => File.WriteAllBytes(dir + "cacheMinimapMeta", BitConverter.GetBytes(7L | 1L << 32)));
            // Byte 4 is the lowest byte of the version field, so setting it to 2 gives version 2
            // against the expected 1.
            Expect("meta version 2 != 1", () => { meta[4] = 2; File.WriteAllBytes(dir + "cacheMinimapMeta", meta); });
            Expect("meta file truncated (4 bytes)", () => File.WriteAllBytes(dir + "cacheMinimapMeta", new byte[4]));
            Expect("missing cacheMinimapHeight (incomplete save)", () => File.Delete(dir + "cacheMinimapHeight"));
            Expect("cacheMinimapBiome is empty", () => File.WriteAllBytes(dir + "cacheMinimapBiome", new byte[0]));
            // Nothing is spoiled; only a dedicated client with the bypass off must miss.
            Expect("client worldVersion 0 (BypassClientWorldVersionCheck is off)", () => { }, bypass: false, dedicatedClient: true);

            // each miss was regenerated and saved again, so the next join hits
            NewSession();
            Setting("Minimap Cache - General", "BypassClientWorldVersionCheck", true).Value = true;
            Join("Vanaheim");
            Engine.RunFrame();
            Assert.Contains("Minimap cache HIT: loaded in", Host.Log);
        }

        [Fact]
        public void Key_covers_worldgen_plugins_and_their_settings_but_not_comments_and_a_present_vanilla_cache_is_left_alone()
        {
            Start(null, typeof(Riverheim.RiverheimPlugin));
            string root = Path.Combine(Application.persistentDataPath, "MinimapCache");
            string JoinDir()
            {
                NewSession();
                Join("Alfheim");
                Engine.RunFrame();
                // Takes the last key line in the log, so each call reads the key of its own join.
                return Host.Log.Split('\n').Last(l => l.Contains("Minimap cache key=")).Trim();
            }
            string k1 = JoinDir();
            // No cfg file exists yet for the companion plug-in, so the key ends with its id, its
            // version and #nocfg.
            Assert.EndsWith("|dev.gurebu.riverheim.stable@1.0.0#nocfg", k1);
            string cfgPath = Path.Combine(Paths.ConfigPath, "dev.gurebu.riverheim.stable.cfg");
            File.WriteAllText(cfgPath, "[World]\nRivers = 6\n");
            string k2 = JoinDir();
            // Same value as k2, with only comments and blank lines added.
            File.WriteAllText(cfgPath, "## rivers\n\n[World]\n; note\nRivers = 6\n");
            string k3 = JoinDir();
            // A changed value, so the key must differ.
            File.WriteAllText(cfgPath, "[World]\nRivers = 7\n");
            string k4 = JoinDir();
            Assert.NotEqual(k1, k2);
            Assert.Equal(k2, k3);
            Assert.NotEqual(k2, k4);
            // k1, k2 (shared with k3) and k4 give three keyed dirs.
            Assert.Equal(3, Directory.GetDirectories(root, "Alfheim_*").Length);

            // vanilla's own cache path already holds a cache: the module stays out
            NewSession();
            ZNet.World = new World("Alfheim", "Alfheim-seed");
            new GameObject("_ZNet").AddComponent<ZNet>();
            Minimap map = new GameObject("_Minimap").AddComponent<Minimap>();
            // A one-byte file at the game's own mask path, so that path already holds a cache.
            Directory.CreateDirectory(map.m_saveDirectory);
            File.WriteAllBytes(map.m_cachedMinimapMaskTexturePath, new byte[1]);
            string before = map.m_cachedMinimapMaskTexturePath;
            Engine.RunFrame();
            Assert.Contains("vanilla cache path already set and present (" + before + "); leaving it to vanilla", Host.Log);
            Assert.Equal(before, map.m_cachedMinimapMaskTexturePath);
        }

        [Fact]
        public void Old_cache_is_migrated_from_the_newest_complete_dir()
        {
            Start();
            Join("Jotunheim");
            string oldRoot = Path.Combine(Paths.CachePath, "MinimapCache");
            // Two old dirs for the same world: one complete, and a newer one holding only the meta
            // file.
            string good = Path.Combine(oldRoot, "Jotunheim_old") + Path.DirectorySeparatorChar;
            string partial = Path.Combine(oldRoot, "Jotunheim_newer") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(good);
            Directory.CreateDirectory(partial);
            var meta = new byte[8];
            // Meta layout: the seed at offset 0, the cache version at offset 4.
            BitConverter.GetBytes(ZNet.World.m_seed).CopyTo(meta, 0);
            BitConverter.GetBytes(Minimap.c_cacheVersion).CopyTo(meta, 4);
            File.WriteAllBytes(good + "cacheMinimapMask", new byte[65536]);
            File.WriteAllBytes(good + "cacheMinimapBiome", new byte[65536]);
            File.WriteAllBytes(good + "cacheMinimapHeight", new byte[262144]);
            File.WriteAllBytes(good + "cacheMinimapMeta", meta);
            File.WriteAllBytes(partial + "cacheMinimapMeta", meta);
            Directory.SetLastWriteTimeUtc(good, DateTime.UtcNow.AddDays(-2));
            // The partial dir is newer (1 day old against 2), so picking the newest dir alone
            // would pick it; the module must take the newest complete one.
            Directory.SetLastWriteTimeUtc(partial, DateTime.UtcNow.AddDays(-1));

            Engine.RunFrame();
            string log = Host.Log;
            Assert.Contains("migrated 1.1.0 cache " + good.TrimEnd(Path.DirectorySeparatorChar) + " -> ", log);
            Assert.Contains("Minimap cache HIT expected", log);
            Assert.Contains("Minimap cache HIT: loaded in", log);
        }

        // --- save hitch fix ---

        static byte[] Inner(byte[] mapData)
        {
            // The first int must be MAPVERSION; the rest is compressed. Comparing the unpacked
            // bytes ignores differences in compression only.
            var pkg = new ZPackage(mapData);
            Assert.Equal(Minimap.MAPVERSION, pkg.ReadInt());
            return pkg.ReadCompressedPackage().GetArray();
        }

        static byte[] Vanilla(Minimap map)
        {
            var on = Setting(SaveSection, "Enabled", true);
            on.Value = false;
            // finally switches SaveFix back on even if GetMapData throws.
            try { return map.GetMapData(); } finally { on.Value = true; }
        }

        [Fact]
        public void Character_save_reuses_the_compressed_map_and_the_fast_path_after_the_join_check()
        {
            Start();
            Minimap map = Join("Niflheim");
            // The pin is added before Visited, so the profile's map includes it.
            map.m_pins.Add(new Minimap.PinData { m_name = "home", m_pos = new Vector3(1, 2, 3), m_author = "me" });
            Visited(map);
            Game game = Play();                                     // the spawn loads the profile's map
            Assert.Contains("SaveHitchFix: join self-check PASSED", Host.Log);

            // The first save after the join hits the cache built from the profile's map.
            game.SavePlayerProfile(false, false);
            Assert.Matches(@"SaveHitchFix: save \(other\) took \d+ ms; map cache hit", Host.Log);

            map.Explore(new Vector3(500, 0, 500), 300);             // the map changed: built by the fast path
            game.SavePlayerProfile(false, false);
            Assert.StartsWith("fast", MinimapCache.SaveFix.lastMapWhy);
            // Skips the header fields in the order Visited wrote them, down to the map bytes.
            var profile = new ZPackage(File.ReadAllBytes(game.m_profilePath));
            profile.ReadInt();
            profile.ReadString();
            profile.ReadVector3();
            profile.ReadBool();
            byte[] saved = profile.ReadByteArray();
            Assert.Equal(Inner(Vanilla(map)), Inner(saved));
        }

        [Fact]
        public void Map_cache_compares_every_input_exactly()
        {
            Start();
            Minimap map = Join("Muspelheim");
            Visited(map);
            Play();
            // Applies a change, asks for map data, checks which path built it, and checks that the
            // content matches the game's own output.
            void Expect(string why, Action change)
            {
                change();
                byte[] data = map.GetMapData();
                Assert.StartsWith(why, MinimapCache.SaveFix.lastMapWhy);
                Assert.Equal(Inner(Vanilla(map)), Inner(data));
            }
            // Trace: unchanged gives a hit; a pin with m_save false gives a hit, so unsaved pins
            // are not an input; other players' exploration, a saved pin, a checked pin and the
            // public position flag each go through the fast path; unchanged again gives a hit.
            Expect("cache hit", () => { });
            Expect("fast", () => map.m_exploredOthers[1000] = true);
            Expect("cache hit", () => map.m_pins.Add(new Minimap.PinData { m_name = "ping", m_save = false }));
            Expect("fast", () => map.m_pins.Add(new Minimap.PinData { m_name = "camp" }));
            Expect("fast", () => map.m_pins[1].m_checked = true);
            Expect("fast", () => ZNet.instance.m_publicReferencePosition = true);
            Expect("cache hit", () => { });

            // without the join check the fast path is never trusted
            NewSession();
            // NewSession cleared verified, and with VerifyAtJoin off no join check runs.
            Setting(SaveSection, "VerifyAtJoin", true).Value = false;
            // Loading the map again sets the state the next change is compared against.
            map.LoadMapData(Vanilla(map));
            Expect("vanilla", () => map.m_explored[5] = true);
            Expect("cache hit", () => { });
        }

        [Fact]
        public void Prewarm_compresses_a_changed_map_in_the_background_so_the_next_save_hits()
        {
            // A 1 s prewarm interval, so the 70 frames below (over 1 s) include a prewarm.
            Start("[Minimap Cache - 2. Save Hitch Fix]\nPrewarmIntervalSec = 1\n");
            Minimap map = Join("Helheim");
            Visited(map);
            Game game = Play();
            map.Explore(new Vector3(-300, 0, 200), 300);
            Engine.Run(70);
            // Waits up to 100 x 20 ms = 2 s for the background worker to finish compressing.
            for (int i = 0; i < 100 && (bool)typeof(MinimapCache.SaveFix).GetField("workerBusy", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null); i++) Thread.Sleep(20);
            game.SavePlayerProfile(false, false);
            Assert.StartsWith("cache hit", MinimapCache.SaveFix.lastMapWhy);
        }

        [Fact]
        public void A_periodic_save_soon_after_another_is_skipped()
        {
            Start();
            Join("Asgard");
            Game game = Play();
            game.SavePlayerProfile(false, false);
            int saves = game.m_profileSaves;

            // A server save within the 20 s window after the save above is skipped.
            game.SavePlayerProfile(false, true);                      // server save rpc
            Assert.Contains("SaveHitchFix: skipped server rpc save, a save completed 0.0 s ago (DedupWindowSec=20)", Host.Log);
            // Makes the local save timer due on the next frame.
            game.m_saveTimer = game.m_saveInterval;                   // the local timer is due
            Engine.RunFrame();
            Assert.Contains("SaveHitchFix: skipped timer save", Host.Log);
            // A skipped timer save still restarts the timer.
            Assert.True(game.m_saveTimer < 1f);
            game.SavePlayerProfile(true, false);                      // logout: never skipped
            Assert.Equal(saves + 1, game.m_profileSaves);

            // 1260 frames at 60 a second is 21 s, past the 20 s window.
            Engine.Run(1260);                                         // 21 s later
            game.SavePlayerProfile(false, true);
            Assert.Equal(saves + 2, game.m_profileSaves);
        }

        [Fact]
        public void A_periodic_save_in_combat_waits_for_calm_or_the_cap()
        {
            // A deferred save waits at most 10 s.
            Start("[Minimap Cache - 2. Save Hitch Fix]\nDeferSaveInCombatSec = 10\n");
            Join("Svartalfheim");
            Game game = Play();
            Player p = Player.m_localPlayer;
            // A zero combat timer means the player has just attacked.
            p.m_lastCombatTimer = 0f;                                 // just attacked
            game.SavePlayerProfile(false, true);
            Assert.Contains("SaveHitchFix: deferring server rpc save (attacking), max 10 s", Host.Log);
            Assert.Equal(0, game.m_profileSaves);
            Host.RunFor(4f);                                          // 3 s to calm down, 2 s more still under 5 s
            Assert.Equal(0, game.m_profileSaves);
            // 6.5 s in total, past the calm threshold, so the deferred save runs.
            Host.RunFor(2.5f);
            Assert.Equal(1, game.m_profileSaves);
            Assert.Contains("SaveHitchFix: running deferred server rpc save after", Host.Log);
            Assert.Contains("(combat over)", Host.Log);

            // combat goes on: the cap runs it
            Engine.Run(1300);
            // Combat is renewed every frame; 700 frames is about 11.7 s, beyond the 10 s cap.
            for (int i = 0; i < 700 && game.m_profileSaves == 1; i++) { p.m_lastCombatTimer = 0f; if (i == 0) game.SavePlayerProfile(false, true); Engine.RunFrame(); }
            Assert.Equal(2, game.m_profileSaves);
            Assert.Contains("(cap reached)", Host.Log);

            // a shutdown drops the pending save: its own save covers it
            Engine.Run(1300);
            p.m_lastCombatTimer = 0f;
            game.SavePlayerProfile(false, true);
            game.Shutdown();
            Assert.Contains("SaveHitchFix: shutdown/logout - the shutdown save also covers the deferred server rpc save", Host.Log);
            Assert.Equal(3, game.m_profileSaves);
            Engine.Run(400);
            Assert.Equal(3, game.m_profileSaves);
        }

        [Fact]
        public void A_save_at_the_end_of_a_loading_screen_is_held_behind_it_or_moved_after_it()
        {
            Start();
            Join("Midgard2");
            Game game = Play();
            // The Hud provides the loading-screen alpha that SaveFix reads.
            Hud hud = new GameObject("_Hud").AddComponent<Hud>();

            game.SavePlayerProfile(false, false);                     // screen still black: save now, keep it black
            Assert.Equal(1, game.m_profileSaves);
            Assert.True(MinimapCache.SaveFix.HoldBlack());
            Assert.Contains("SaveHitchFix: save (at screen end, black screen held)", Host.Log);

            hud.m_loadingScreen.alpha = 0.3f;                         // mostly faded: moved after the screen
            // A logout save while the screen is mostly faded is not run at once.
            game.SavePlayerProfile(true, false);
            Assert.Equal(1, game.m_profileSaves);
            Assert.Contains("moved to 2.0 s after the screen is gone", Host.Log);
            Engine.Run(30);                                           // the Hud fades the screen out
            Assert.Equal(1, game.m_profileSaves);
            // 120 more frames is 2 s after the screen is gone, when the moved save runs.
            Engine.Run(120);
            Assert.Equal(2, game.m_profileSaves);
            Assert.Contains("SaveHitchFix: save (moved from the screen end, 2.0 s after it)", Host.Log);
        }
    }
}
