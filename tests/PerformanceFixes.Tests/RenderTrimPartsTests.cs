/*
 * Tests RenderTrim's own game-side parts one behaviour at a time. Each test calls Host.Start,
 * sometimes with a config written by WriteCfg, builds just the game objects the part touches,
 * advances Engine frames and checks game state, the parts' Stats() strings and Host.Log. Several
 * parts keep static state or running counters across the tests of one process, so tests reset that
 * state by reflection or compare counter values taken before and after the action. Count pulls one
 * name=number field out of a stats string, and LargestSlice records the biggest GC time slice over
 * a run of frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting;
using Xunit;
using static PerformanceFixes.Tests.RenderTrimTests;

namespace PerformanceFixes.Tests
{
    // RenderTrim's parts beside Plugin.cs (glyph fix, animation, audio, inventory split, loot stack,
    // travel, extras, memory smoothing, samplers, equipment visuals, prewarm), each driven from the plug-in's start.
    public class RenderTrimPartsTests
    {
        [Fact]
        public void Stuck_animator_speed_is_reset_after_an_attack_ends_but_a_freeze_is_kept()
        {
            // The 1.6 speed set during the attack is left alone while the attack runs and is reset
            // to 1 only after it has ended. A speed of 0 is treated as a freeze and kept, even 33
            // frames after the next attack.
            Host.Start();
            Player p = SpawnPlayer(Vector3.zero);
            Animator anim = p.GetComponent<Animator>();
            p.StartAttack(new Attack { m_duration = 0.1f });
            anim.speed = 1.6f;
            Engine.Run(3);
            Assert.Equal(1.6f, anim.speed);
            Engine.Run(30);
            Assert.Equal(1f, anim.speed);
            Assert.Contains("[Animation Fixes] reset #", Host.Log);
            Assert.Contains("animator speed 1.6 -> 1", Host.Log);

            p.StartAttack(new Attack { m_duration = 0.1f });
            anim.speed = 0f;
            Engine.Run(33);
            Assert.Equal(0f, anim.speed);
        }

        [Fact]
        public void First_frame_after_an_inventory_open_leaves_the_side_panels_to_the_next_frame()
        {
            Host.Start();
            SpawnPlayer(Vector3.zero);
            var inv = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            Engine.Run(2);
            // On the frame the inventory opens, the stats text stays empty and is filled on the
            // next frame.
            inv.Show(null, 1);
            Engine.RunFrame();
            Assert.Equal("", inv.m_stats);
            Engine.RunFrame();
            Assert.Equal("hp 100", inv.m_stats);
            Engine.Run(3);
            string log = Host.Log;
            Assert.Contains("inventory open +1 frame: Update=", log);
            Assert.Contains("(split: container/stats/weights/recipe/repair left to the next frame)", log);

            // With SplitOpenUpdate off the same open fills the stats on its first frame. m_stats
            // is cleared by hand before the reopen, so the check cannot see the text left by the
            // first open.
            Entry<bool>("9. UI Warm-up", "SplitOpenUpdate").Value = false;
            inv.Hide();
            Engine.RunFrame();
            inv.m_stats = "";
            inv.Show(null, 1);
            Engine.RunFrame();
            Assert.Equal("hp 100", inv.m_stats);
        }

        [Fact]
        public void Audio_sources_are_routed_to_the_vanilla_mixer_when_the_scene_loads()
        {
            Host.Start();
            // The vanilla mixer comes from AudioMan's m_masterMixer and has SFX and GUI groups.
            // The second mixer, named as a copy, has a lowercase gui group and a group whose name
            // matches nothing vanilla.
            var mixer = new UnityEngine.Audio.AudioMixer { name = "Master" };
            var sfx = mixer.AddGroup("SFX");
            var gui = mixer.AddGroup("GUI");
            var am = new GameObject("AudioMan");
            am.AddComponent<AudioMan>().m_masterMixer = mixer;
            var amSource = am.AddComponent<AudioSource>();
            var foreign = new UnityEngine.Audio.AudioMixer { name = "Master(copy)" };
            var modGui = foreign.AddGroup("gui");
            var modOdd = foreign.AddGroup("ModGroup");
            AudioSource unrouted = new GameObject("ModTorch").AddComponent<AudioSource>();
            AudioSource modded = new GameObject("ModHorn").AddComponent<AudioSource>();
            modded.outputAudioMixerGroup = modGui;
            AudioSource odd = new GameObject("ModDrum").AddComponent<AudioSource>();
            odd.outputAudioMixerGroup = modOdd;
            AudioSource vanilla = new GameObject("Fire").AddComponent<AudioSource>();
            vanilla.outputAudioMixerGroup = gui;

            // The sweep runs when ZNetScene wakes. A source with no group, or one in an unknown
            // foreign group, goes to SFX. A source in the foreign gui group moves to vanilla GUI
            // by name, ignoring case. A source already on vanilla GUI is kept, and AudioMan's own
            // source is left with no group.
            new GameObject("_NetScene").AddComponent<ZNetScene>();
            Assert.Same(sfx, unrouted.outputAudioMixerGroup);
            Assert.Same(gui, modded.outputAudioMixerGroup);
            Assert.Same(sfx, odd.outputAudioMixerGroup);
            Assert.Same(gui, vanilla.outputAudioMixerGroup);
            Assert.Null(amSource.outputAudioMixerGroup);
            Assert.Contains("audio routing sweep (ZNetScene.Awake): sources=", Host.Log);

            // a sound effect made later is checked as it wakes
            var fx = new GameObject("sfx_late");
            // The object stays inactive while its components are added, so ZSFX wakes only at
            // SetActive(true), after the foreign group has been set.
            fx.SetActive(false);
            AudioSource late = fx.AddComponent<AudioSource>();
            fx.AddComponent<ZSFX>();
            late.outputAudioMixerGroup = modOdd;
            fx.SetActive(true);
            Assert.Same(sfx, late.outputAudioMixerGroup);
        }

        static TMP_FontAsset Font(string name, bool dynamic, string tableChars, string fileChars)
        {
            // Font builds a TMP font asset named with a random six-character suffix, so every call
            // gives a new cache key. tableChars fill the asset's character table, and fileChars
            // fill the character info of its source font file.
            var f = new TMP_FontAsset { name = name + Guid.NewGuid().ToString("N").Substring(0, 6), atlasPopulationMode = dynamic ? AtlasPopulationMode.Dynamic : AtlasPopulationMode.Static };
            foreach (char c in tableChars) f.characterTable.Add(new TMP_Character { unicode = c });
            var file = new UnityEngine.Font(name);
            var infos = new List<CharacterInfo>();
            foreach (char c in fileChars) infos.Add(new CharacterInfo { index = c });
            file.characterInfo = infos.ToArray();
            f.sourceFontFile = file;
            return f;
        }

        [Fact]
        public void Missing_diamond_glyph_gets_the_cached_fix_the_frame_after_a_text_warns()
        {
            TMP_FontAsset font = Font("ItemFont", false, "\u25C6Rare ", "");
            // The glyph cache file is written before the start, marking this font as alias, so the
            // fix already has a stored method for it.
            Host.Start(root =>
            {
                Directory.CreateDirectory(Path.Combine(root, "persistent"));
                File.WriteAllText(Path.Combine(root, "persistent", "HitchFix.glyphs.txt"), font.name + "=alias\n");
            });
            var lines = CaptureGameLog();
            RenderTrim.GlyphFix.Stats();
            var text = new GameObject("ItemName").AddComponent<TextMeshProUGUI>();
            text.font = font;
            text.text = "\u25C8 Rare";
            // Within three frames the text warns once about the missing glyph, and the cached
            // alias is then applied to the font. A forced mesh rebuild raises no second warning,
            // and the warning count reads 1.
            Engine.Run(3);
            Assert.Single(lines, l => l.Contains("u25C8"));
            Assert.Contains("glyph: \u25C8 missing in font " + font.name + " (text ItemName), cached: alias", Host.Log);
            Assert.True(font.HasCharacter('\u25C8'));
            text.ForceMeshUpdate();
            Assert.Single(lines, l => l.Contains("u25C8"));
            Assert.StartsWith("glyph warnings=1 ", RenderTrim.GlyphFix.Stats());
        }

        [Fact]
        public void Diamond_glyph_fix_tries_the_font_file_then_a_similar_glyph_then_a_fallback_font_then_replaces_it()
        {
            // The system font that has the glyph is added to the process-wide OS font list for
            // this test only, and it is removed in finally.
            var symbols = new UnityEngine.Font("DejaVu Sans") { characterInfo = new[] { new CharacterInfo { index = '\u25C8' } } };
            UnityEngine.Font.osInstalled.Add(symbols);
            try
            {
                Host.Start();
                // symbolTried is a private static; clearing it lets this test's run search the OS
                // fonts again.
                typeof(RenderTrim.GlyphFix).GetField("symbolTried", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
                Engine.Run(1);
                TMP_FontAsset fromFile = Font("FileFont", true, "", "\u25C8");
                TMP_FontAsset similar = Font("AliasFont", false, "\u25C6", "");
                TMP_FontAsset bare = Font("BareFont", false, "", "");
                // One pass handles all three fonts. The dynamic font whose file has the glyph gets
                // it added. The static font with the similar diamond gets its lookup entry pointed
                // at that same character. The bare font gets the system font as a fallback asset.
                // Each outcome is written to the cache file as file, alias or fallback.
                RenderTrim.GlyphFix.Run(false);
                Assert.True(fromFile.HasCharacter('\u25C8'));
                Assert.Same(similar.characterLookupTable['\u25C6'], similar.characterLookupTable['\u25C8']);
                Assert.Contains(bare.fallbackFontAssetTable, f => f.name == "RenderTrim symbols (DejaVu Sans)");
                Assert.True(bare.HasCharacter('\u25C8', true));
                string cache = File.ReadAllText(Path.Combine(Host.Root, "persistent", "HitchFix.glyphs.txt"));
                Assert.Contains(fromFile.name + "=file", cache);
                Assert.Contains(similar.name + "=alias", cache);
                Assert.Contains(bare.name + "=fallback", cache);

                // font files and the fallback font switched off: the texts get a replacement
                Entry<bool>("9. UI Warm-up", "DiamondGlyphFromFontFiles").Value = false;
                Entry<bool>("9. UI Warm-up", "DiamondGlyphFallbackFont").Value = false;
                Engine.Run(1);
                TMP_FontAsset fileOff = Font("FileFont", true, "x", "\u25C8");
                var text = new GameObject("Label").AddComponent<TextMeshProUGUI>();
                text.font = fileOff;
                text.text = "\u25C8 Epic";
                // With both sources switched off, the font whose file has the glyph is not given
                // it. The glyph is replaced with * in the label's text, also in text assigned
                // after the run, and the cache records none for that font.
                RenderTrim.GlyphFix.Run(false);
                Assert.Equal("* Epic", text.text);
                Assert.False(fileOff.HasCharacter('\u25C8'));
                text.text = "\u25C8 Legendary";
                Assert.Equal("* Legendary", text.text);
                Assert.Contains(fileOff.name + "=none:", File.ReadAllText(Path.Combine(Host.Root, "persistent", "HitchFix.glyphs.txt")));
            }
            finally { UnityEngine.Font.osInstalled.Remove(symbols); }
        }

        /// <summary>
        /// Drops makes n coin drops 1 cm apart along x, each with its own ZDO owned by this
        /// session's id and a max stack of 999.
        /// </summary>
        static List<ItemDrop> Drops(int n)
        {
            var drops = new List<ItemDrop>();
            for (int i = 0; i < n; i++)
            {
                var go = new GameObject("Coins");
                go.transform.position = new Vector3(i * 0.01f, 0f, 0f);
                var nv = go.AddComponent<ZNetView>();
                nv.m_zdo = new ZDO { m_owner = ZDOMan.GetSessionID() };
                var d = go.AddComponent<ItemDrop>();
                d.m_itemData.m_shared.m_name = "$item_coins";
                d.m_itemData.m_shared.m_maxStackSize = 999;
                drops.Add(d);
            }
            return drops;
        }

        [Fact]
        public void A_loot_burst_above_the_threshold_is_stacked_at_once()
        {
            Host.Start();
            // s_instances is cleared so only this test's drops are counted. The prefab has no ZDO
            // of its own, and the last assertion checks that stacking never merged coins into it.
            ItemDrop.s_instances.Clear();
            var coins = new GameObject("Coins");   // the item's prefab, made before the session: no ZDO of its own
            coins.AddComponent<ZNetView>();
            ItemDrop prefab = coins.AddComponent<ItemDrop>();
            prefab.m_itemData.m_shared.m_name = "$item_coins";
            prefab.m_itemData.m_shared.m_maxStackSize = 999;
            new GameObject("_ZNet").AddComponent<ZNet>();
            new GameObject("_NetScene").AddComponent<ZNetScene>();
            void Kill(int n)
            {
                var troll = new GameObject("Troll");
                troll.AddComponent<Character>();
                troll.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = coins, m_amountMin = n, m_amountMax = n });
                troll.GetComponent<Character>().Damage(new HitData { m_damage = 1000f });
            }
            List<ItemDrop> Dropped() => ItemDrop.s_instances.Where(d => d != prefab).ToList();
            // The 50 coins of the first kill stay as 50 items after 70 frames, but after the
            // second kill all 70 are merged into one stack. So the count that starts the stacking
            // is more than 50 and at most 70.
            Kill(50);
            Engine.Run(70);
            Assert.Equal(50, Dropped().Count);
            Kill(20);
            Engine.Run(70);
            Assert.Equal(70, Assert.Single(Dropped()).m_itemData.m_stack);
            Assert.Equal(1, prefab.m_itemData.m_stack);
        }

        [Fact]
        public void A_drop_under_the_ground_is_lifted_and_one_resting_on_a_piece_is_left_alone()
        {
            Host.Start();
            ZoneSystem zs = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
            List<ItemDrop> drops = Drops(2);
            var floor = new GameObject("wood_floor") { layer = LayerMask.NameToLayer("piece") };
            floor.AddComponent<MeshCollider>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(2f, 0.2f, 2f)) };
            // Both drops start 3 m below their ground height; the second one is placed just above
            // a wood floor on the piece layer.
            float fell = zs.GetGroundHeight(Vector3.zero) - 3f, sunk = zs.GetGroundHeight(new Vector3(10f, 0f, 0f)) - 3f;
            drops[0].transform.position = new Vector3(0f, fell, 0f);
            drops[1].transform.position = new Vector3(10f, sunk, 0f);     // on a floor below the ground (a dug-in base)
            floor.transform.position = new Vector3(10f, sunk - 0.6f, 0f);
            int snaps = RenderTrim.ItemSnap.snaps, supported = RenderTrim.ItemSnap.supported;
            // The unsupported drop is lifted to 0.5 m above the ground, while the one resting on
            // the floor keeps its height. Each case adds exactly one to its own counter.
            Engine.Run(70);
            Assert.Equal(fell + 3.5f, drops[0].transform.position.y, 3);
            Assert.Equal(sunk, drops[1].transform.position.y);
            Assert.Equal((snaps + 1, supported + 1), (RenderTrim.ItemSnap.snaps, RenderTrim.ItemSnap.supported));
        }

        [Fact]
        public void Distant_terrain_is_rebuilt_a_few_tiles_per_frame()
        {
            Host.Start();
            WorldGenerator.Initialize(new World("w", "seed"));
            try
            {
                SpawnPlayer(Vector3.zero);
                var go = new GameObject("TerrainLod");
                go.SetActive(false);
                var lod = go.AddComponent<TerrainLod>();
                // With a 300 m terrain size, the first frame finishes 3 heightmaps and leaves the
                // LOD as a whole unfinished; two frames later every heightmap is done.
                lod.m_terrainSize = 300f;
                go.SetActive(true);
                Engine.RunFrame();
                Assert.Equal(3, lod.m_heightmaps.FindAll(h => h.m_state == TerrainLod.HeightmapState.Done).Count);
                Assert.NotEqual(TerrainLod.HeightmapState.Done, lod.m_heightmapState);
                Engine.Run(2);
                Assert.True(lod.m_heightmaps.TrueForAll(h => h.m_state == TerrainLod.HeightmapState.Done));
                Assert.Equal(TerrainLod.HeightmapState.Done, lod.m_heightmapState);
            }
            finally { WorldGenerator.Deitialize(); }
        }

        /// <summary>
        /// Count reads the first name=digits field of a stats string. If the field is missing, the
        /// empty group value makes int.Parse throw a FormatException.
        /// </summary>
        static int Count(string stats, string name) =>
            int.Parse(System.Text.RegularExpressions.Regex.Match(stats, name + "=(\\d+)").Groups[1].Value);

        [Fact]
        public void Map_fog_uploads_only_the_changed_square_with_a_full_upload_every_30th_time()
        {
            Host.Start();
            var map = new GameObject("Minimap").AddComponent<Minimap>();
            // The fog texture is RGBA32 without mipmaps, which is the kind that may be uploaded in
            // part.
            map.m_fogTexture = new Texture2D(map.m_textureSize, map.m_textureSize, TextureFormat.RGBA32, false);
            RenderTrim.Travel.Stats();
            string before = RenderTrim.Travel.Stats();
            // Thirty explores 300 m apart each change a different square, giving 29 partial
            // uploads and 1 full one.
            for (int i = 0; i < 30; i++) map.Explore(new Vector3(i * 300f - 4000f, 0f, 0f), 100f);
            string after = RenderTrim.Travel.Stats();
            Assert.Equal(29, Count(after, "partial") - Count(before, "partial"));
            Assert.Equal(1, Count(after, "full") - Count(before, "full"));
            // The index on the centre row for x = -4000 must be marked, which shows that exploring
            // still writes m_explored.
            Assert.True(map.m_explored[(map.m_textureSize / 2) * map.m_textureSize + map.m_textureSize / 2 - 4000 / 64]);

            // a fog texture with mipmaps is always uploaded whole
            map.m_fogTexture = new Texture2D(map.m_textureSize, map.m_textureSize);
            map.Explore(new Vector3(0f, 0f, 3000f), 100f);
            string last = RenderTrim.Travel.Stats();
            Assert.Equal(Count(after, "partial"), Count(last, "partial"));
            Assert.Equal(Count(after, "full") + 1, Count(last, "full"));
        }

        [Fact]
        public void Far_characters_update_their_equipment_visuals_every_nth_frame()
        {
            Host.Start(WriteCfg("[24. Equipment Visual Updates]\nDistanceThrottle = true\n"));
            new GameObject("GameCamera").AddComponent<GameCamera>();
            new GameObject("_MonoUpdaters").AddComponent<MonoUpdaters>();
            var near = new GameObject("Greyling").AddComponent<VisEquipment>();
            near.transform.position = new Vector3(10f, 0f, 0f);
            var far = new GameObject("Troll").AddComponent<VisEquipment>();
            far.transform.position = new Vector3(100f, 0f, 0f);
            Engine.Run(40);
            // With DistanceThrottle on, the character at 10 m updates every frame and the one at
            // 100 m updates on every fourth frame, 10 times in 40.
            Assert.Equal(40, near.m_updates);
            Assert.Equal(10, far.m_updates);
        }

        static ulong LargestSlice(int frames)
        {
            // The largest slice over the run is taken, so even one frame with a raised slice shows
            // up.
            ulong max = 0;
            for (int i = 0; i < frames; i++)
            {
                Engine.RunFrame();
                max = Math.Max(max, GarbageCollector.incrementalTimeSliceNanoseconds);
            }
            return max;
        }

        [Fact]
        public void Calm_frames_get_a_larger_incremental_gc_slice_unless_the_small_slice_is_on()
        {
            Host.Start(WriteCfg("[20. Memory Cleanup Smoothing]\nFrameBudgetMs = 16.7\n"));
            SpawnPlayer(Vector3.zero);
            // (the engine and this module's slice record live on from earlier starts in this process:
            // the small slice first hands the slice back, as it would in a session)
            Entry<bool>("5. GC", "SmallIncrementalSlice").Value = true;
            // With the small slice on, no frame goes above 1,000,000 ns and the value stays there
            // afterwards; with it off, calm frames reach 5,000,000 ns.
            Assert.Equal(1000000ul, LargestSlice(60));
            Assert.Equal(1000000ul, GarbageCollector.incrementalTimeSliceNanoseconds);
            Entry<bool>("5. GC", "SmallIncrementalSlice").Value = false;
            Assert.Equal(5000000ul, LargestSlice(120));
        }

        [Fact]
        public void A_finished_material_fade_is_not_updated_again_until_it_restarts()
        {
            Host.Start();
            var fader = new GameObject("Portal").AddComponent<MaterialFader>();
            var prop = new MaterialFader.FadeProperty { m_start = 0f, m_end = 1f, m_duration = 0.5f };
            fader.m_fadeProperties.Add(prop);
            fader.StartFade();
            // The fade is stepped until its value reaches 1, for at most 60 frames.
            for (int i = 0; i < 60 && prop.m_value < 1f; i++) Engine.RunFrame();
            Assert.Equal(1f, prop.m_value);
            Engine.RunFrame();   // the frame that sees it finished
            RenderTrim.Extras.Stats();
            Engine.Run(26);
            // Once the fade is finished, every frame is skipped, 26 in 26 frames, until StartFade
            // makes the value move again.
            Assert.Equal(26, Count(RenderTrim.Extras.Stats(), "fadeFramesSkipped"));
            fader.StartFade();
            Engine.Run(2);
            Assert.True(prop.m_value > 0f && prop.m_value < 1f);
        }

        [Fact]
        public void Travel_and_fade_counters_reach_the_stats_line()
        {
            // A one-second interval makes STATS lines appear within 70 frames. The last line must
            // carry the fog, terrain, grass and travel sections in this order.
            Host.Start(WriteCfg("[0. General]\nStatsIntervalSec = 1\n"));
            new GameObject("Main Camera").AddComponent<Camera>();
            var fader = new GameObject("Portal").AddComponent<MaterialFader>();
            fader.m_fadeProperties.Add(new MaterialFader.FadeProperty { m_start = 0f, m_end = 1f, m_duration = 0.05f });
            fader.StartFade();
            Engine.Run(70);
            string stats = Host.Log.Split('\n').Last(l => l.Contains("STATS "));
            Assert.Matches(@" \| fog partial=\d+ full=\d+ \| farTerrainSpreads=\d+ \| grassSpreadFrames=\d+ \| teleports=0 zonesPrefetched=0 fadeFramesSkipped=", stats);
            // The 0.05 s fade finishes early, so most of the 70 frames count as skipped.
            Assert.True(Count(stats, "fadeFramesSkipped") > 50);
        }

        [Fact]
        public void Effects_are_drawn_once_behind_the_loading_screen()
        {
            Host.Start();
            Engine.Run(1);
            new GameObject("_ZNet").AddComponent<ZNet>();
            try
            {
                new GameObject("Hud").AddComponent<Hud>();
                var fx = Prefab("vfx_player_hit", 1f);
                // The hit effect has two shader materials, so the warm-up queue logs 1 prefab and
                // 2 material draws.
                fx.GetComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Custom/Blood")), new Material(Shader.Find("Custom/Spark")) };
                Player p = SpawnPlayer(Vector3.zero);
                p.m_hitEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = fx } };
                Engine.Run(5);
                string log = Host.Log;
                Assert.Contains("Loading warm-up queued (equipped x0, player fx, container: no gui, biome ", log);
                Assert.Contains("): 1 prefabs", log);
                Assert.Contains("Prewarm queue done: 1 prefabs, 2 material draws", log);
            }
            finally { WorldGenerator.Deitialize(); }
        }

        [Fact]
        public void A_teleport_starts_building_the_terrain_of_the_nearest_destination_zones()
        {
            Host.Start();
            WorldGenerator.Initialize(new World("w", "seed"));
            try
            {
                var zonePrefab = new GameObject("_ZonePrefab");
                var hmGo = new GameObject("Terrain");
                hmGo.transform.SetParent(zonePrefab.transform, false);
                Heightmap hm = hmGo.AddComponent<Heightmap>();
                var zsGo = new GameObject("_ZoneSystem");
                zsGo.AddComponent<ZoneSystem>().m_zonePrefab = zonePrefab;
                HeightmapBuilder hb = HeightmapBuilder.instance;
                // The builder's queues are cleared under its lock, so only the requests made by
                // the teleport are found afterwards.
                lock (hb.m_lock) { hb.m_toBuild.Clear(); hb.m_ready.Clear(); }
                Player p = SpawnPlayer(Vector3.zero);
                Engine.Run(2);

                var target = new Vector3(6420f, 0f, 6400f);
                Assert.True(p.TeleportTo(target, Quaternion.identity, true));
                Vector2s zone = ZoneSystem.GetZone(target);
                var requested = new List<Vector2s>();
                // For the 3x3 zones around the destination, a zone counts as requested when a
                // queued or ready build matches its position and the Terrain heightmap's width,
                // scale and LOD flag. Five or six of the nine must be requested, including the
                // destination zone and its neighbour on +x.
                lock (hb.m_lock)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            var z = new Vector2s(zone.x + dx, zone.y + dy);
                            Vector3 c = ZoneSystem.GetZonePos(z);
                            if (hb.m_toBuild.Exists(d => d.IsEqual(c, hm.m_width, hm.m_scale, hm.IsDistantLod, WorldGenerator.instance))
                                || hb.m_ready.Exists(d => d.IsEqual(c, hm.m_width, hm.m_scale, hm.IsDistantLod, WorldGenerator.instance)))
                                requested.Add(z);
                        }
                Assert.InRange(requested.Count, 5, 6);
                Assert.Contains(zone, requested);
                Assert.Contains(new Vector2s(zone.x + 1, zone.y), requested);
            }
            finally { WorldGenerator.Deitialize(); }
        }

        [Fact]
        public void Per_type_sampler_reports_the_calls_of_the_hooked_methods_in_the_memory_stats()
        {
            // The hook list names two real methods and one type that does not exist. The start log
            // lists what is measured and what was not found. After 30 frames the memory stats
            // count the lone VisEquipment as a creature and show call counts for both hooked
            // methods.
            Host.Start(WriteCfg("[20. Memory Cleanup Smoothing]\nTypeSampler = true\nTypeSamplerHooks = VisEquipment.CustomUpdate, VisEquipment.UpdateColors, NoSuchType.Update\n"));
            Assert.Contains("[Memory] per-type sampler on. Measuring: VisEquipment.CustomUpdate, VisEquipment.UpdateColors. Not found: NoSuchType.Update", Host.Log);
            new GameObject("_MonoUpdaters").AddComponent<MonoUpdaters>();
            new GameObject("Troll").AddComponent<VisEquipment>();
            RenderTrim.GcSmooth.Stats();
            Engine.Run(30);
            string stats = RenderTrim.GcSmooth.Stats();
            Assert.Contains("per-type: VisEquipment players=0 armorStands=0 creatures=1 |", stats);
            Assert.Contains(" VisEquipment.CustomUpdate calls=", stats);
            Assert.Contains(" VisEquipment.UpdateColors calls=", stats);
        }

        [Fact]
        public void The_first_open_makes_a_left_over_unresponsive_inventory_usable_again()
        {
            Host.Start();
            SpawnPlayer(Vector3.zero);
            var invGo = new GameObject("InventoryGui");
            var root = new GameObject("root");
            root.transform.SetParent(invGo.transform, false);
            var group = root.AddComponent<CanvasGroup>();
            // The inventory root starts with its CanvasGroup fully hidden and unresponsive. The
            // first Show restores alpha, raycast blocking and interactable, and it logs the old
            // values.
            group.alpha = 0f;
            group.blocksRaycasts = false;
            group.interactable = false;
            var inv = invGo.AddComponent<InventoryGui>();
            inv.m_inventoryRoot = root.transform;
            Engine.Run(2);
            inv.Show(null, 1);
            Assert.Equal(1f, group.alpha);
            Assert.True(group.blocksRaycasts);
            Assert.True(group.interactable);
            Assert.Contains("inventory open safety check", Host.Log);
            Assert.Contains("rootCG fixed (was alpha=0 blocksRaycasts=False interactable=False", Host.Log);

            // in the frames after the open only the buttons are made to respond again
            group.interactable = false;
            group.alpha = 0.5f;
            // On the next frame only interactable is set back, and the alpha of 0.5 is kept.
            Engine.RunFrame();
            Assert.True(group.interactable);
            Assert.Equal(0.5f, group.alpha);
        }

        [Fact]
        public void A_full_grass_rebuild_is_built_nearest_first_a_few_patches_per_frame()
        {
            Host.Start();
            var center = new Vector3(5f, 0f, 5f);
            SpawnPlayer(center);
            var cs = new GameObject("_ClutterSystem").AddComponent<ClutterSystem>();
            // Thirty frames let the first grass build complete. The grid counts the patch cells on
            // a 10 m step that lie within m_distance.
            Engine.Run(30);
            // the grass override's 50 m radius over 10 m patches: 81 patches
            var grid = new List<Vector2i>();
            for (int y = -5; y <= 5; y++)
                for (int x = -5; x <= 5; x++)
                    if (new Vector2(x * 10f, y * 10f).magnitude <= cs.m_distance) grid.Add(new Vector2i(x, y));
            Assert.Equal(81, grid.Count);
            Assert.Equal(grid.Count, cs.m_patches.Count);

            int before = Count(RenderTrim.Travel.Stats(), "grassSpreadFrames");
            // ResetGrass forces a full rebuild. Each frame the loop records how many patches were
            // added and checks that no built patch lies farther out than any missing one. The
            // limit of 20 frames ends the loop if the rebuild stalls.
            cs.ResetGrass(center, 0f);
            var made = new List<int>();
            while (cs.m_patches.Count < grid.Count && made.Count < 20)
            {
                int n = cs.m_patches.Count;
                Engine.RunFrame();
                made.Add(cs.m_patches.Count - n);
                float farthestBuilt = 0f, nearestMissing = float.MaxValue;
                foreach (Vector2i c in grid)
                {
                    float d = new Vector2(c.x, c.y).magnitude;
                    if (cs.m_patches.ContainsKey(c)) farthestBuilt = Math.Max(farthestBuilt, d);
                    else nearestMissing = Math.Min(nearestMissing, d);
                }
                Assert.True(farthestBuilt <= nearestMissing);
            }
            // The 81 patches are built 8 per frame over ten frames, with 1 left for an eleventh;
            // the stats count ten spread frames.
            Assert.Equal(new[] { 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 1 }, made);
            Assert.Equal(10, Count(RenderTrim.Travel.Stats(), "grassSpreadFrames") - before);
            Engine.Run(3);
            Assert.Equal(grid.Count, cs.m_patches.Count);
            // Once the rebuild has finished, m_forceRebuild is cleared.
            Assert.False(cs.m_forceRebuild);
        }

        [Fact]
        public void A_full_grass_rebuild_stays_in_one_frame_in_the_main_menu_or_with_the_spread_off()
        {
            Host.Start();
            var center = new Vector3(5f, 0f, 5f);
            SpawnPlayer(center);
            var cs = new GameObject("_ClutterSystem").AddComponent<ClutterSystem>();
            Engine.Run(30);
            int full = cs.m_patches.Count;
            string before = RenderTrim.Travel.Stats();
            cs.m_menuHack = true;
            // With m_menuHack set, or with SpreadFullRebuild off, the whole rebuild finishes in
            // the frame after ResetGrass, and no Travel counter changes.
            cs.ResetGrass(center, 0f);
            Engine.RunFrame();
            Assert.Equal(full, cs.m_patches.Count);

            cs.m_menuHack = false;
            Entry<bool>("3b. Grass", "SpreadFullRebuild").Value = false;
            cs.ResetGrass(center, 0f);
            Engine.RunFrame();
            Assert.Equal(full, cs.m_patches.Count);
            Assert.Equal(before, RenderTrim.Travel.Stats());
        }
    }
}
