/*
 * Exercises RenderTrim end to end inside a simulated game host, with xUnit checks on what each job
 * leaves behind. Each test starts Host, sometimes after writing a config or persistent file, then
 * builds scene objects with the helper factories. It advances frames with Engine.Run or RunFrame,
 * or time with Host.RunFor, and then checks renderer, camera and quality state, config values,
 * files and the log text. Entry reads the plug-in's live config, so a test can flip a setting
 * mid-run and watch later frames react. Process-wide state such as LOD bias, batch mode, held keys
 * and pause flags is put back in finally blocks, because it outlives a single test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace PerformanceFixes.Tests
{
    // RenderTrim's jobs run from Plugin.cs (object registration, shadows, props, trees, layers, LOD, grass,
    // combat and pressure, UI warm-up, quick setup, kept settings, log filter), each driven from the plug-in's start.
    public class RenderTrimTests
    {
        /// <summary>
        /// Looks an entry up by section and key in the running plug-in's config and casts it. The
        /// section and key must have been bound at start, and T must match the bound type, or the
        /// lookup or cast fails.
        /// </summary>
        internal static ConfigEntry<T> Entry<T>(string section, string key) =>
            (ConfigEntry<T>)ValheimPerformanceFixes.PerformanceFixesPlugin.Instance.Config[new ConfigDefinition(section, key)];

        /// <summary>
        /// Returns a setup step, not a write: Host.Start calls it with the host's root folder, and
        /// it writes the text as the plug-in's config file under BepInEx/config. A test can also
        /// call the returned action itself inside a larger setup lambda and add more files there.
        /// </summary>
        internal static Action<string> WriteCfg(string text) =>
            root => File.WriteAllText(Path.Combine(root, "BepInEx", "config", "vpf.ValheimPerformanceFixes.cfg"), text);

        /// <summary>
        /// The Animator goes on before the Player component, and SetLocalPlayer makes this the
        /// local player. Combat, the spawn and loading-screen holds, and the sleep-driven black
        /// screen all act on that player.
        /// </summary>
        internal static Player SpawnPlayer(Vector3 pos)
        {
            var go = new GameObject("Player");
            go.transform.position = pos;
            go.AddComponent<Animator>();
            var p = go.AddComponent<Player>();
            p.SetLocalPlayer();
            return p;
        }

        /// <summary>
        /// Only the mesh bounds are set: a cube size metres on each side around the origin. The
        /// size-based shadow rule reads this, so 0.5 loses the shadow and 3 keeps it. Extra
        /// components such as Pickable or TreeBase go on first and pick which job treats the
        /// object.
        /// </summary>
        internal static GameObject Prefab(string name, float size, params Type[] components)
        {
            var go = new GameObject(name);
            foreach (Type t in components) go.AddComponent(t);
            var mesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(size, size, size)) };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            return go;
        }

        /// <summary>
        /// Creates the object the way the game does, from a ZDO that carries the prefab's stable
        /// hash and a position. The shadow trim is checked straight after this call with no frames
        /// run, so it acts on this creation path.
        /// </summary>
        internal static GameObject Create(ZNetScene scene, string prefab, Vector3 pos)
        {
            var zdo = new ZDO();
            zdo.SetPrefab(prefab.GetStableHashCode());
            zdo.SetPosition(pos);
            return scene.CreateObject(zdo);
        }

        /// <summary>
        /// Collects the text of every message logged from now on, ignoring stack and type, so a
        /// test can see what reached the game log apart from Host.Log.
        /// </summary>
        internal static List<string> CaptureGameLog()
        {
            var lines = new List<string>();
            Application.logMessageReceived += (text, stack, type) => lines.Add(text);
            return lines;
        }

        /// <summary>
        /// Rock_small (0.5 m) loses its shadow at creation while Rock_big (3 m) keeps it. The berry
        /// is 300 m from the camera at the origin, so it is hidden once the cull has run. With the
        /// camera moved to 290 m the berry is only 10 m away and is shown again.
        /// </summary>
        [Fact]
        public void Created_objects_lose_small_shadows_and_far_pickables_are_hidden_until_near()
        {
            Host.Start();
            Engine.Run(2);
            var cam = new GameObject("Main Camera").AddComponent<Camera>();
            var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
            scene.AddPrefab(Prefab("Rock_small", 0.5f));
            scene.AddPrefab(Prefab("Rock_big", 3f));
            scene.AddPrefab(Prefab("Pickable_Berry", 0.5f, typeof(Pickable)));

            GameObject small = Create(scene, "Rock_small", new Vector3(5f, 0f, 0f));
            GameObject big = Create(scene, "Rock_big", new Vector3(5f, 0f, 0f));
            GameObject berry = Create(scene, "Pickable_Berry", new Vector3(300f, 0f, 0f));
            Assert.Equal(ShadowCastingMode.Off, small.GetComponent<MeshRenderer>().shadowCastingMode);
            Assert.Equal(ShadowCastingMode.On, big.GetComponent<MeshRenderer>().shadowCastingMode);

            // Sixty frames give the distance cull time to reach the berry, since the hide is not
            // applied at creation.
            Engine.Run(60);
            Assert.False(berry.GetComponent<MeshRenderer>().enabled);
            cam.transform.position = new Vector3(290f, 0f, 0f);
            Engine.Run(60);
            Assert.True(berry.GetComponent<MeshRenderer>().enabled);
        }

        /// <summary>
        /// SkipPrefabPrefixes exempts Rock_keep even though it is as small as Rock_small. The
        /// General switch, turned off mid-run, then stops the trim for objects created afterwards.
        /// </summary>
        [Fact]
        public void Shadow_rules_skip_listed_names_and_a_master_switch_off()
        {
            Host.Start(WriteCfg("[1. Shadows]\nSkipPrefabPrefixes = Rock_keep, Other\n"));
            Engine.Run(2);
            var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
            scene.AddPrefab(Prefab("Rock_keep", 0.5f));
            scene.AddPrefab(Prefab("Rock_small", 0.5f));
            Assert.Equal(ShadowCastingMode.On, Create(scene, "Rock_keep", Vector3.zero).GetComponent<MeshRenderer>().shadowCastingMode);
            Assert.Equal(ShadowCastingMode.Off, Create(scene, "Rock_small", Vector3.zero).GetComponent<MeshRenderer>().shadowCastingMode);
            // No frames run between the switch and the next Create, so the shadow rule reads the
            // switch at creation time.
            Entry<bool>("0. General", "Enabled").Value = false;
            Assert.Equal(ShadowCastingMode.On, Create(scene, "Rock_small", Vector3.zero).GetComponent<MeshRenderer>().shadowCastingMode);
        }

        /// <summary>
        /// With HideStatsPrintout on by default, AddStats still fills m_statsText but its log line
        /// never reaches the game log. Once the setting is off, the next call logs it. The start-up
        /// line reports how many log calls the patch redirected.
        /// </summary>
        [Fact]
        public void Statistics_printout_is_kept_out_of_the_log_unless_turned_off()
        {
            Host.Start();
            var lines = CaptureGameLog();
            var dialog = new GameObject("TextsDialog").AddComponent<TextsDialog>();
            dialog.AddStats();
            Assert.StartsWith("Statistics", dialog.m_statsText);
            Assert.DoesNotContain(lines, l => l.StartsWith("Statistics"));
            Entry<bool>("19. Log Filter", "HideStatsPrintout").Value = false;
            dialog.AddStats();
            Assert.Contains(lines, l => l.StartsWith("Statistics"));
            Assert.Contains("stats log filter: patched, 1 log call(s) redirected;", Host.Log);
        }

        /// <summary>
        /// The saved slider value and saved single settings are written before start. The slider
        /// applies only after it has rested: at 0.3 s after the move nothing has changed, and by
        /// 0.8 s preset 0's values are in place and written to the config file.
        /// </summary>
        [Fact]
        public void Quick_setup_slider_applies_once_it_rests_and_keeps_single_settings_until_moved()
        {
            Host.Start(WriteCfg("[0. Quick Setup]\nPreset = 30\n\n[1b. Tree Shadows]\nTreeShadowDistance = 99\n\n[5b. Smart GC]\nIdleSec = 5\n"));
            var tree = Entry<float>("1b. Tree Shadows", "TreeShadowDistance");
            // Sixty frames is long enough for a pending apply to show, so an unchanged tree value
            // proves the saved preset of 30 is ignored at start.
            Engine.Run(60);
            // a saved slider value is not applied at start: the saved single values stay
            Assert.Equal(99f, tree.Value);
            Assert.DoesNotContain("Quick Setup: preset", Host.Log);

            Entry<int>("0. Quick Setup", "Preset").Value = 0;
            // Still 99 here: the apply waits for the slider to stay put longer than 0.3 s.
            Host.RunFor(0.3f);
            Assert.Equal(99f, tree.Value);
            Host.RunFor(0.5f);
            Assert.Equal(45f, tree.Value);
            Assert.Equal(70f, Entry<float>("3. Small Prop Cull", "Distance").Value);
            Assert.Equal("Default_small=110,item=70,effect=70,piece_nonsolid=110", Entry<string>("2. Layer Cull", "Distances").Value);
            Assert.Equal(20f, Entry<float>("5b. Smart GC", "IdleSec").Value);
            Assert.StartsWith("0 (Performance side)", Entry<string>("0. Quick Setup", "LastAppliedPreset").Value);
            Assert.Contains("Quick Setup: preset 0 applied", Host.Log);
            // Host.Cfg is the config file's text, so the applied preset is saved, not just held in
            // memory.
            Assert.Contains("TreeShadowDistance = 45", Host.Cfg);

            // a single setting changed afterwards stays until the slider moves again
            tree.Value = 99f;
            // Sixty frames without a slider move leave the hand-set 99 alone; only a new slider
            // value re-applies.
            Engine.Run(60);
            Assert.Equal(99f, tree.Value);

            // between the endpoints: straight lines meeting at 50; int settings round half to even
            Entry<int>("0. Quick Setup", "Preset").Value = 75;
            Engine.Run(50);
            Assert.Equal(95f, tree.Value);
            Assert.Equal(6, Entry<int>("15. Teleport Terrain Prefetch", "MaxZones").Value);
            Assert.Equal("Default_small=190,item=120,effect=120,piece_nonsolid=190", Entry<string>("2. Layer Cull", "Distances").Value);
            // SpawnBudget's budgets move with the slider too
            Assert.Equal(6.5f, Entry<float>("Spawn Budget - General", "BudgetMs").Value);
            // The apply message lists the RenderTrim values and the SpawnBudget budgets it
            // changed.
            Assert.Contains("Quick Setup: preset 75 applied: ", Host.Log);
            Assert.Contains(" RenderTrim values, SpawnBudget ", Host.Log);
        }

        /// <summary>
        /// The remembered-settings file holds a comment, a line under the long plug-in id, one
        /// under rendertrim, one naming an unknown key and one with no equals sign. The log counts
        /// 3 remembered, so the comment and the line without an equals sign are dropped. Only 2 are
        /// re-applied, because NoSuchKey matches no setting.
        /// </summary>
        [Fact]
        public void Remembered_settings_are_reapplied_at_start_and_changes_are_remembered()
        {
            string file = null;
            Host.Start(root =>
            {
                Directory.CreateDirectory(Path.Combine(root, "persistent"));
                file = Path.Combine(root, "persistent", "RenderTrim.local.txt");
                File.WriteAllLines(file, new[]
                {
                    "# header",
                    "vpf.ValheimPerformanceFixes.RenderTrim|3. Small Prop Cull|Distance=123",
                    "rendertrim|1b. Tree Shadows|TreeShadowDistance=88",
                    "rendertrim|1b. Tree Shadows|NoSuchKey=1",
                    "no equals sign",
                });
            });
            // Right after start the default of 100 is still in place; the remembered values land
            // within the first frames.
            Assert.Equal(100f, Entry<float>("3. Small Prop Cull", "Distance").Value);
            Engine.Run(2);
            Assert.Equal(123f, Entry<float>("3. Small Prop Cull", "Distance").Value);
            Assert.Equal(88f, Entry<float>("1b. Tree Shadows", "TreeShadowDistance").Value);
            Assert.Contains("Local settings: 3 remembered, re-applied 2 RenderTrim", Host.Log);

            // Any change is recorded at once as rendertrim|section|key=value. Entries read at
            // start stay in the file, rewritten under the rendertrim prefix even when they were
            // read under the long id.
            Entry<float>("3. Small Prop Cull", "HideHysteresis").Value = 22f;
            Assert.Contains("rendertrim|3. Small Prop Cull|HideHysteresis=22", File.ReadAllText(file));
            Assert.Contains("rendertrim|3. Small Prop Cull|Distance=123", File.ReadAllText(file));

            // With KeepMySettingsOnThisPC off, later changes are no longer written to the file.
            Entry<bool>("0. Quick Setup", "KeepMySettingsOnThisPC").Value = false;
            Entry<float>("3. Small Prop Cull", "HideHysteresis").Value = 33f;
            Assert.DoesNotContain("HideHysteresis=33", File.ReadAllText(file));

            // ForgetMySettings works like a button: setting it true clears every remembered entry
            // and turns the value straight back to false.
            var forget = Entry<bool>("0. Quick Setup", "ForgetMySettings");
            forget.Value = true;
            Assert.False(forget.Value);
            Assert.DoesNotContain("rendertrim|", File.ReadAllText(file));
            Assert.Contains("Local settings: forgotten", Host.Log);
        }

        /// <summary>
        /// The berry is 90 m away, within the default Distance of 100, so it shows at first. Damage
        /// to the local player enters combat mode within 240 frames, and the tighter distance hides
        /// the berry. About 600 frames later combat ends and the distance eases back, so the berry
        /// shows again.
        /// </summary>
        [Fact]
        public void Combat_tightens_prop_distance_and_eases_back_after_it()
        {
            Host.Start();
            Player p = SpawnPlayer(Vector3.zero);
            var cam = new GameObject("Main Camera").AddComponent<Camera>();
            var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
            scene.AddPrefab(Prefab("Pickable_Berry", 0.5f, typeof(Pickable)));
            GameObject berry = Create(scene, "Pickable_Berry", new Vector3(90f, 0f, 0f));
            Engine.Run(60);
            Assert.True(berry.GetComponent<MeshRenderer>().enabled);

            p.ApplyDamage(new HitData { m_damage = 5f }, false, false);
            Engine.Run(240);
            Assert.Contains("combat mode ENTER", Host.Log);
            Assert.False(berry.GetComponent<MeshRenderer>().enabled);
            Engine.Run(600);
            Assert.Contains("combat mode EXIT", Host.Log);
            Assert.True(berry.GetComponent<MeshRenderer>().enabled);
        }

        /// <summary>
        /// The berry sits at 110 m, inside the default 100 m range plus the 15 m hysteresis, so it
        /// shows at first. The short ShiftSec, RiseSec and FallSec make the adaptive range follow
        /// SpawnBudget pressure within a few hundred frames. PriorityRadius 0 is set in the same
        /// config.
        /// </summary>
        [Fact]
        public void Spawn_budget_pressure_pulls_the_prop_distance_in()
        {
            SpawnBudgetWorld.Start(WriteCfg("[Adaptive]\nShiftSec = 1\n\n[Spawn Budget - Adaptive]\nRiseSec = 0.5\nFallSec = 0.5\n\n[Spawn Budget - General]\nPriorityRadius = 0\n"));
            new GameObject("Main Camera").AddComponent<Camera>();
            GameObject boulder = SpawnBudgetWorld.Prefab("Boulder", 2, typeof(ZNetView));
            SpawnBudgetWorld w = SpawnBudgetWorld.Build(rocks: 0, proxy: false, prefabs: boulder);
            w.Scene.AddPrefab(Prefab("Pickable_Berry", 0.5f, typeof(Pickable)));
            MeshRenderer berry = Create(w.Scene, "Pickable_Berry", new Vector3(110f, 0f, 0f)).GetComponent<MeshRenderer>();
            Engine.Run(60);
            Assert.True(berry.enabled);
            // a backlog of objects to create nearby: SpawnBudget's pressure pulls the distance in, and lets it out once it is gone
            var backlog = new List<ZDO>();
            // Builds 600 Boulder ZDOs around the origin, at angles Cos(i) and Sin(i) in radians
            // and radii 5 + i % 90. That puts them 5 to 94 m out, all nearby, as a backlog waiting
            // to be created.
            for (int i = 0; i < 600; i++)
                backlog.Add(SpawnBudgetWorld.Zdo("Boulder", new Vector3(Mathf.Cos(i) * (5f + i % 90), 0f, Mathf.Sin(i) * (5f + i % 90))));
            // Stops on the first frame the berry is hidden, with 300 frames as the cap.
            for (int i = 0; i < 300 && berry.enabled; i++) Engine.RunFrame();
            Assert.False(berry.enabled);
            Assert.True(RenderTrim.Adaptive.fromSB);
            // A range under 95 puts the hide line under 95 + 15 = 110 m, so the berry at 110 m
            // falls beyond it.
            Assert.True(RenderTrim.Adaptive.range < 95f);   // hidden beyond the range + HideHysteresis (15 m)
            // Runs until the range has grown back to 119 or 900 frames have passed, once the
            // backlog is gone.
            for (int i = 0; i < 900 && RenderTrim.Adaptive.range < 119f; i++) Engine.RunFrame();
            Assert.True(berry.enabled);
        }

        // The game, a black loading screen and an inventory screen, as at a world load before the player spawns.
        internal static InventoryGui SpawnWorld(out CanvasGroup loading)
        {
            new GameObject("_Game").AddComponent<Game>();
            loading = new GameObject("Hud").AddComponent<Hud>().m_loadingScreen;
            var invGo = new GameObject("InventoryGui");
            var root = new GameObject("root");
            root.transform.SetParent(invGo.transform, false);
            // The inventory root starts inactive, so the inventory counts as closed until
            // something shows it.
            root.SetActive(false);
            var inv = invGo.AddComponent<InventoryGui>();
            inv.m_inventoryRoot = root.transform;
            inv.m_animator = invGo.AddComponent<Animator>();
            return inv;
        }

        /// <summary>
        /// The player spawns, but the loading screen is held at full alpha while the inventory is
        /// warmed up behind it. After that the screen goes away and the inventory is closed again,
        /// with each warm-up step logged. A second warm-up follows after arrival, and the player's
        /// first real open gets a one-time state check.
        /// </summary>
        [Fact]
        public void Inventory_is_warmed_up_behind_the_loading_screen_after_spawn()
        {
            Host.Start();
            InventoryGui inv = SpawnWorld(out CanvasGroup loading);
            SpawnPlayer(Vector3.zero);
            Engine.Run(10);
            // the player is there, yet the screen stays black while the warm-up runs
            Assert.Equal(1f, loading.alpha);
            Engine.Run(200);
            Assert.False(loading.gameObject.activeSelf);
            Assert.False(InventoryGui.IsVisible());
            string log = Host.Log;
            Assert.Contains("loading screen hold: keeping the screen black until the inventory warm-up is done", log);
            Assert.Contains("UI warm-up step 2b (behind loading screen): inventory(show/hide part)", log);
            Assert.Contains("UI warm-up step 2c (behind loading screen): inventory(update part)", log);
            Assert.Contains("UI warm-up step 2e (behind loading screen): inventory opened for real", log);
            Assert.Contains("UI warm-up step 2e (open 2/2) (behind loading screen): real open done", log);
            Assert.Contains("UI warm-up step 3/3 (behind loading screen)", log);
            Assert.Contains("spawn hold: done after", log);
            // RewarmAfterArrivalSec (4) after the arrival, on a calm frame (within the 60 s after), the inventory is warmed up again
            for (float until = Time.unscaledTime + 64f; Time.unscaledTime < until && !Host.Log.Contains("UI re-warm after arrival ("); ) Engine.RunFrame();
            Assert.Contains("UI re-warm after arrival (4 s, calm frame): ", Host.Log);

            // the player's first open after it is checked once
            inv.Show(null, 1);
            Assert.True(InventoryGui.IsVisible());
            Assert.Contains("inventory first-open safety check: state OK", Host.Log);
        }

        /// <summary>
        /// Beech1 trees (8 m, TreeBase) keep shadows within range of the camera. With the camera at
        /// the origin the tree at 30 m keeps its shadow and the one at 200 m loses it. With the
        /// camera moved to 190 m, the near tree is 160 m away and loses it while the far one, now
        /// 10 m away, gets it back.
        /// </summary>
        [Fact]
        public void Far_trees_lose_their_shadows_and_get_them_back_in_range()
        {
            Host.Start();
            var cam = new GameObject("Main Camera").AddComponent<Camera>();
            var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
            scene.AddPrefab(Prefab("Beech1", 8f, typeof(TreeBase)));
            MeshRenderer near = Create(scene, "Beech1", new Vector3(30f, 0f, 0f)).GetComponent<MeshRenderer>();
            MeshRenderer far = Create(scene, "Beech1", new Vector3(200f, 0f, 0f)).GetComponent<MeshRenderer>();
            Engine.Run(90);
            Assert.Equal(ShadowCastingMode.On, near.shadowCastingMode);
            Assert.Equal(ShadowCastingMode.Off, far.shadowCastingMode);
            cam.transform.position = new Vector3(190f, 0f, 0f);
            Engine.Run(90);
            Assert.Equal(ShadowCastingMode.Off, near.shadowCastingMode);
            Assert.Equal(ShadowCastingMode.On, far.shadowCastingMode);
            // the master switch off at runtime gives the shadow back; on again trims it again
            Entry<bool>("0. General", "Enabled").Value = false;
            Engine.Run(2);
            Assert.Equal(ShadowCastingMode.On, near.shadowCastingMode);
            Entry<bool>("0. General", "Enabled").Value = true;
            Engine.Run(90);
            Assert.Equal(ShadowCastingMode.Off, near.shadowCastingMode);
        }

        /// <summary>
        /// Of the configured distances, effect=abc does not parse and NoSuchLayer is not a layer,
        /// so both are skipped and effect keeps the camera's 0. With raising allowed,
        /// piece_nonsolid goes from the camera's 120 up to 160. With raising off, the camera's own
        /// 120 comes back. Item stays at 100, because 0 on a camera means the far clip plane and
        /// 100 is below it.
        /// </summary>
        [Fact]
        public void Layer_cull_distances_are_set_on_the_camera_and_only_lowered_when_raising_is_off()
        {
            Host.Start(WriteCfg("[2. Layer Cull]\nDistances = item=100,effect=abc,NoSuchLayer=50,piece_nonsolid=160\n"));
            var cam = new GameObject("Main Camera").AddComponent<Camera>();
            int item = LayerMask.NameToLayer("item"), piece = LayerMask.NameToLayer("piece_nonsolid"), effect = LayerMask.NameToLayer("effect");
            float[] d = cam.layerCullDistances;
            d[piece] = 120f;
            cam.layerCullDistances = d;
            Engine.Run(2);
            Assert.Equal(100f, cam.layerCullDistances[item]);
            Assert.Equal(160f, cam.layerCullDistances[piece]);
            Assert.Equal(0f, cam.layerCullDistances[effect]);
            // lower-only: the camera's own shorter distance is kept
            Entry<bool>("2. Layer Cull", "AllowRaise").Value = false;
            Engine.Run(3);
            Assert.Equal(100f, cam.layerCullDistances[item]);
            Assert.Equal(120f, cam.layerCullDistances[piece]);
        }

        /// <summary>
        /// The LOD bias is saved first and put back in finally, because it is a process-wide
        /// quality setting.
        /// </summary>
        [Fact]
        public void Lod_bias_follows_the_multiplier_and_steps_down_while_fps_stays_below_target()
        {
            float before = QualitySettings.lodBias;
            try
            {
                QualitySettings.lodBias = 1f;
                Host.Start(WriteCfg("[6. LOD]\nLodBiasMultiplier = 2\n\n[6b. Auto Scale]\nEnabled = false\nHoldSec = 0.5\n"));
                new GameObject("Main Camera").AddComponent<Camera>();
                SpawnPlayer(Vector3.zero);
                // Over 1.1 s the bias becomes 1 x 2 = 2 from the multiplier alone, with auto scale
                // off.
                Host.RunFor(1.1f);   // (auto scale off: a scale left from an earlier start in this process goes back to 1)
                Assert.Equal(2f, QualitySettings.lodBias);
                Assert.Contains("lodBias 1 x 2 -> 2", Host.Log);
                // a scene whose scripts take 30 ms a frame: under the default TargetFps 45
                Entry<bool>("6b. Auto Scale", "Enabled").Value = true;
                var slow = new GameObject("SlowScene").AddComponent<SlowScene>();
                // Runs frames with the slow scene until the first downward step is logged, with
                // 300 frames as the cap. The slow scene is then removed so later frames run at
                // normal speed.
                for (int i = 0; i < 300 && !Host.Log.Contains("AutoScale DOWN"); i++) Engine.RunFrame();
                UnityEngine.Object.Destroy(slow.gameObject);
                // The first step is 0.95 for both scales. The captured fps, with one decimal, must
                // be under the 45 target.
                var m = System.Text.RegularExpressions.Regex.Match(Host.Log, @"AutoScale DOWN fps=(\d+\.\d) < 45: lodScale=0.95 farScale=0.95");
                Assert.True(m.Success && float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) < 45f);
                Assert.True(QualitySettings.lodBias < 2f);
                Entry<bool>("6b. Auto Scale", "Enabled").Value = false;
                Entry<float>("6. LOD", "LodBiasMultiplier").Value = 1f;
                // With auto scale off and the multiplier back at 1, the bias returns to 1 x 1 = 1.
                Engine.Run(70);
                Assert.Equal(1f, QualitySettings.lodBias);
            }
            finally { QualitySettings.lodBias = before; }
        }

        /// <summary>
        /// Busy-waits 30 ms in every Update, so each frame takes at least 30 ms, about 33 fps at
        /// most, which is below the 45 target.
        /// </summary>
        sealed class SlowScene : MonoBehaviour
        {
            void Update() { var sw = System.Diagnostics.Stopwatch.StartNew(); while (sw.Elapsed.TotalMilliseconds < 30) { } }
        }

        /// <summary>
        /// Ctrl+F12 switches every RenderTrim effect off at once: the small rock's shadow and the
        /// far berry come back in the same frame. Pressing it again turns the trims back on, and
        /// after the next pass both are trimmed again.
        /// </summary>
        [Fact]
        public void The_ab_key_switches_everything_off_and_back_on()
        {
            Host.Start();
            new GameObject("Main Camera").AddComponent<Camera>();
            var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
            scene.AddPrefab(Prefab("Rock_small", 0.5f));
            scene.AddPrefab(Prefab("Pickable_Berry", 0.5f, typeof(Pickable)));
            MeshRenderer rock = Create(scene, "Rock_small", Vector3.zero).GetComponent<MeshRenderer>();
            MeshRenderer berry = Create(scene, "Pickable_Berry", new Vector3(300f, 0f, 0f)).GetComponent<MeshRenderer>();
            Engine.Run(60);
            Assert.False(berry.enabled);
            try
            {
                // F12 is held for one frame with LeftControl down, then released, so the second
                // press counts as a new key press.
                Input.SetKey(KeyCode.LeftControl, true);
                Input.SetKey(KeyCode.F12, true);
                Engine.RunFrame();
                Input.SetKey(KeyCode.F12, false);
                Assert.Contains("A/B TOGGLE -> RenderTrim OFF", Host.Log);
                Assert.Equal(ShadowCastingMode.On, rock.shadowCastingMode);
                Assert.True(berry.enabled);
                Input.SetKey(KeyCode.F12, true);
                Engine.Run(60);
            }
            finally { Input.SetKey(KeyCode.F12, false); Input.SetKey(KeyCode.LeftControl, false); }
            Assert.Contains("A/B TOGGLE -> RenderTrim ON", Host.Log);
            Assert.Equal(ShadowCastingMode.Off, rock.shadowCastingMode);
            Assert.False(berry.enabled);
        }

        /// <summary>
        /// With the grass override on, the clutter system gets 60 m and half density. Turning the
        /// override off at runtime puts back the 40 m and x1.00 that the log marks as restored.
        /// </summary>
        [Fact]
        public void Grass_distance_and_density_follow_the_override_and_come_back_when_it_is_off()
        {
            Host.Start(WriteCfg("[3b. Grass]\nOverride = true\nDistance = 60\nDensityScale = 0.5\n"));
            var clutter = new GameObject("_Clutter").AddComponent<ClutterSystem>();
            Engine.Run(2);
            Assert.Equal(60f, clutter.m_distance);
            Assert.Equal(0.5f, clutter.m_amountScale);
            Assert.Contains("grass -> distance 60 m, density x0.50", Host.Log);
            Entry<bool>("3b. Grass", "Override").Value = false;
            Engine.Run(2);
            Assert.Equal(40f, clutter.m_distance);
            Assert.Equal(1f, clutter.m_amountScale);
            Assert.Contains("grass -> distance 40 m, density x1.00 (restored)", Host.Log);
        }

        /// <summary>
        /// Background loading priority is Low while the local player is in the world and High once
        /// the player is teleporting. With InWorldBackgroundLoadingLow off it is Normal.
        /// WorldGenerator.Deitialize in finally undoes the world state that ZNet and Game set up
        /// here.
        /// </summary>
        [Fact]
        public void Background_loading_is_low_in_the_world_and_high_behind_a_loading_screen()
        {
            Host.Start();
            new GameObject("_ZNet").AddComponent<ZNet>();
            try
            {
                new GameObject("_Game").AddComponent<Game>();
                Player p = SpawnPlayer(Vector3.zero);
                Engine.Run(2);
                Assert.Equal(UnityEngine.ThreadPriority.Low, Application.backgroundLoadingPriority);
                p.m_teleporting = true;
                Engine.Run(1);
                Assert.Equal(UnityEngine.ThreadPriority.High, Application.backgroundLoadingPriority);
                Entry<bool>("8. Streaming", "InWorldBackgroundLoadingLow").Value = false;
                Engine.Run(1);
                Assert.Equal(UnityEngine.ThreadPriority.Normal, Application.backgroundLoadingPriority);
            }
            finally { WorldGenerator.Deitialize(); }
        }

        /// <summary>
        /// HeadroomMB 0 and MinGapSec 0 leave time with the pause menu open as the only condition.
        /// Thirty frames with the menu up are too few, and by 120 frames a collection is forced and
        /// tagged pauseMenu.
        /// </summary>
        [Fact]
        public void Memory_is_cleaned_up_once_the_pause_menu_has_been_open_long_enough()
        {
            Host.Start(WriteCfg("[5. GC]\nHeadroomMB = 0\nMinGapSec = 0\n"));
            SpawnPlayer(Vector3.zero);
            Engine.Run(2);
            var menu = new GameObject("Menu").AddComponent<Menu>();
            try
            {
                // m_visible and Game.m_paused are reset in finally, because the open menu would
                // otherwise leave the game paused for later tests.
                menu.m_visible = true;
                Engine.Run(30);
                Assert.DoesNotContain("GC forced (menu:", Host.Log);
                Engine.Run(90);
                Assert.Contains("GC forced (menu:pauseMenu)", Host.Log);
            }
            finally { menu.m_visible = false; Game.m_paused = false; }
        }

        [Fact]
        public void Memory_is_cleaned_up_behind_the_next_black_screen()
        {
            // (growth threshold 0: a natural collection in between would otherwise make the growth a matter of timing)
            Host.Start(WriteCfg("[5. GC]\nScreenMinGrowMB = 0\n"));
            SpawnWorld(out CanvasGroup loading);
            Player p = SpawnPlayer(Vector3.zero);
            // Three hundred frames let the spawn hold and warm-up finish and the loading screen
            // close, with no forced collection yet.
            Engine.Run(300);
            Assert.False(loading.gameObject.activeSelf);
            Assert.DoesNotContain("GC forced (behind loading", Host.Log);
            // Sleeping brings up a black screen, and the collection is forced behind it within 60
            // frames.
            p.m_sleeping = true;
            Engine.Run(60);
            Assert.Contains("GC forced (behind loading / teleport / respawn screen) grown=", Host.Log);
        }

        /// <summary>
        /// Both warm-ups are off here, so the collection behind the black screen does not wait on
        /// any warm-up.
        /// </summary>
        [Fact]
        public void Memory_is_cleaned_up_behind_a_black_screen_with_both_warm_ups_off()
        {
            Host.Start(WriteCfg("[5. GC]\nScreenMinGrowMB = 0\n[9. UI Warm-up]\nWarmupCanvases = false\nInventoryPreload = false\n"));
            SpawnWorld(out _);
            SpawnPlayer(Vector3.zero).m_sleeping = true;
            Engine.Run(60);
            Assert.Contains("GC forced (behind loading / teleport / respawn screen) grown=", Host.Log);
        }

        /// <summary>
        /// On the first start a saved true for SmallIncrementalSlice is moved to the new default
        /// false once, and the move is recorded in persistent/HitchFix.defaults.txt. On a second
        /// start where that record already exists, the saved true is kept and the 1.00 ms slice is
        /// applied.
        /// </summary>
        [Fact]
        public void One_time_default_moves_switch_a_saved_small_gc_slice_off_only_once()
        {
            Host.Start(WriteCfg("[5. GC]\nSmallIncrementalSlice = true\n"));
            Assert.False(Entry<bool>("5. GC", "SmallIncrementalSlice").Value);
            Assert.Contains("setting moved to the new default: SmallIncrementalSlice true -> false", Host.Log);
            Assert.Contains("2.3.8 SmallIncrementalSlice true->false", File.ReadAllText(Path.Combine(Host.Root, "persistent", "HitchFix.defaults.txt")));

            Host.Start(root =>
            {
                WriteCfg("[5. GC]\nSmallIncrementalSlice = true\n")(root);
                Directory.CreateDirectory(Path.Combine(root, "persistent"));
                File.WriteAllText(Path.Combine(root, "persistent", "HitchFix.defaults.txt"), "2.3.8 SmallIncrementalSlice true->false\n");
            });
            Assert.True(Entry<bool>("5. GC", "SmallIncrementalSlice").Value);
            Assert.Contains("GC slice: incremental garbage collector time per frame small 1.00 ms", Host.Log);
        }

        [Fact]
        public void On_a_headless_server_only_the_drop_fixes_start()
        {
            try
            {
                // Batch mode stands for a headless server: only the drop fixes start, RenderTrim's
                // start line never appears, and a small rock keeps its shadow. The flag is reset
                // in finally.
                Application.isBatchMode = true;
                Host.Start();
                Assert.Contains("RenderTrim: headless/dedicated server - disabled (only [12. Drop Fixes] runs)", Host.Log);
                Assert.DoesNotContain("RenderTrim 2.2.1 start", Host.Log);
                var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
                scene.AddPrefab(Prefab("Rock_small", 0.5f));
                Assert.Equal(ShadowCastingMode.On, Create(scene, "Rock_small", Vector3.zero).GetComponent<MeshRenderer>().shadowCastingMode);
            }
            finally { Application.isBatchMode = false; }
        }

        /// <summary>
        /// The loading screen is cleared before the player spawns, so the warm-up runs with the
        /// world visible. It falls back for step 2b, skips the real open in 2e and marks a full
        /// pass as pending. Nothing is redone until a black screen appears. Once the player sleeps,
        /// the redo runs behind that screen, including a real open, and leaves the inventory
        /// closed.
        /// </summary>
        [Fact]
        public void A_warm_up_that_ran_with_the_world_visible_is_redone_behind_the_next_black_screen()
        {
            Host.Start();
            SpawnWorld(out CanvasGroup loading);
            loading.alpha = 0f;
            loading.gameObject.SetActive(false);
            Player p = SpawnPlayer(Vector3.zero);
            Engine.Run(120);
            string log = Host.Log;
            Assert.Contains("UI warm-up step 2b (fallback ", log);
            Assert.Contains("UI warm-up step 2e skipped (screen no longer black): it runs behind the next loading / teleport screen", log);
            Assert.Contains("a full pass is redone behind the next loading screen", log);
            Assert.DoesNotContain("UI warm-up redo", log);
            p.m_sleeping = true;
            Engine.Run(120);
            log = Host.Log;
            Assert.Contains("UI warm-up redo (behind loading screen): inventory(show/hide)", log);
            Assert.Contains("UI warm-up redo (behind loading screen): inventory opened for real", log);
            Assert.Contains("UI warm-up redo (behind loading screen): real open done", log);
            Assert.False(InventoryGui.IsVisible());
        }
    }
}
