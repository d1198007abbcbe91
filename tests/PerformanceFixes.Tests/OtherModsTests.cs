using System;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimEngineOptimizer;
using ValheimEngineOptimizer.Modules;
using ValheimPerformanceFixes.Lean;
using VPO_WATER.Modules.ENGINE;
using Xunit;
using Fgn = FiresGhettoNetworkMod.FiresGhettoNetworkMod;
using L = ValheimPerformanceFixes.Lean.Lean;

namespace PerformanceFixes.Tests
{
    // The jobs that act on the two other performance mods (stubs/FiresGhettoNetworkMod, stubs/ValheimPerformanceOverhaul):
    // SpawnBudget hands work to FGN, RenderTrim acts on VPO's modules, Lean cedes its idle pass to VPO's sector cache.
    public class OtherModsTests : IDisposable
    {
        // leaves no findings of the other mods to the next test
        public void Dispose() => CoreTests.FreshOverlap();

        const string Ov = "0. Mod Overlap";

        static int Instances(SpawnBudgetWorld w) => w.Scene.m_instances.Count;

        static BaseUnityPlugin Vpo => Chainloader.PluginInfos[VpoPlugin.GUID].Instance;

        static void RunUntil(Func<bool> done, int frames)
        {
            for (int i = 0; i < frames && !done(); i++) Engine.RunFrame();
        }

        [Fact]
        public void Spawn_budget_hands_object_creation_and_removals_to_fgn_when_ceded()
        {
            SpawnBudgetWorld.Start(RenderTrimTests.WriteCfg("[0. Mod Overlap]\nCede_SpawnBudget = true\nCede_RemovalCap = true\n"), typeof(Fgn));
            SpawnBudgetWorld.Set("Spawn Budget - General", "SettleGraceSec", 0f);
            SpawnBudgetWorld.Set("Spawn Budget - Diagnostics", "ReportIntervalSeconds", 5f);
            GameObject boulder = SpawnBudgetWorld.Prefab("Boulder", 2, typeof(ZNetView));
            SpawnBudgetWorld w = SpawnBudgetWorld.Build(rocks: 0, proxy: false, prefabs: boulder);
            Engine.Run(30);
            for (int i = 0; i < 20; i++) SpawnBudgetWorld.Zdo("Boulder", new Vector3(i * 2f - 20f, 0f, 5f));
            // FGN's time slice: about one 2 ms boulder a pass
            Engine.Run(6);
            Assert.InRange(Instances(w), 1, 6);
            RunUntil(() => Instances(w) == 20, 120);
            Assert.Equal(20, Instances(w));

            // out of range: FGN's cap of 5 a pass
            w.Player.transform.position = new Vector3(500f, 0f, 0f);
            RunUntil(() => Instances(w) < 20, 5);
            Assert.Equal(15, Instances(w));
            Assert.Contains("removal cap stands down while FiresGhettoNetworkMod 'Max Destroys Per Frame' = 5", SpawnBudgetWorld.Log);

            Engine.Run(Math.Max(0, (int)Math.Ceiling((60f - Time.realtimeSinceStartup) / Engine.FrameTime)) + 320);
            int ms = Regex.Matches(SpawnBudgetWorld.Log, @"otherModSpawnMs=(\d+)").Sum(m => int.Parse(m.Groups[1].Value));
            Assert.True(ms >= 20, "otherModSpawnMs " + ms);
        }

        [Fact]
        public void Orphan_repair_is_left_to_fgn_on_a_dedicated_server_when_ceded()
        {
            SpawnBudgetWorld.Start(null, typeof(Fgn));
            SpawnBudgetWorld w = SpawnBudgetWorld.Build(rocks: 3, proxy: false);
            w.Net.m_isDedicated = true;
            SpawnBudgetWorld.Set("Spawn Budget - Cleanup", "RepairOnlyOnError", false);
            L.idleOn.Value = false;   // every object pass runs
            SpawnBudgetWorld.Set(Ov, "Cede_OrphanPrune", true);
            SpawnBudgetWorld.Set(Ov, "Cede_RemovalCap", true);
            RunUntil(() => Instances(w) == 3, 600);
            Engine.Run(20);
            Assert.Contains("[Mod Overlap] OrphanPrune ceded: steps aside, FiresGhettoNetworkMod instance orphan prune is on (server)", Host.Log);
            // an object destroyed behind the scene's back leaves a dead entry
            UnityEngine.Object.DestroyImmediate(w.Scene.m_instances.Values.First().gameObject);
            Engine.Run(4);
            Assert.Equal(2, Instances(w));
            Assert.Contains("pruned 1 orphan instance(s)", Host.Log);
            Assert.DoesNotContain("RemoveObjects guard: purged", SpawnBudgetWorld.Log);
        }

        [Fact]
        public void Vpo_scene_lod_far_distance_follows_the_override()
        {
            Host.Start(typeof(VpoPlugin));
            new GameObject("Main Camera").AddComponent<Camera>();
            var tree = new GameObject("Tree");
            tree.transform.position = new Vector3(130f, 0f, 0f);
            LODGroup lod = tree.AddComponent<LODGroup>();
            // RenderTrim's FarDistanceOverride (160 m) replaces VPO's 110 m: the tree at 130 m is not frozen
            Engine.Run(150);
            Assert.Equal(160f, SceneLODOptimizer.FarDistance);
            Assert.True(lod.enabled);
            RenderTrimTests.Entry<float>("3c. VPO Scene LOD", "FarDistanceOverride").Value = 0f;
            Engine.Run(150);
            Assert.Equal(110f, SceneLODOptimizer.FarDistance);
            Assert.False(lod.enabled);
        }

        // the plug-in with VPO, a camera and a net scene with a "Fire" particle prefab
        static (Camera, ZNetScene) FireScene()
        {
            Host.Start(typeof(VpoPlugin));
            Engine.Run(2);
            var cam = new GameObject("Main Camera").AddComponent<Camera>();
            var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
            var fire = new GameObject("Fire");
            fire.AddComponent<ParticleSystem>();
            scene.AddPrefab(fire);
            return (cam, scene);
        }

        [Fact]
        public void Vpo_particle_tags_are_replaced_and_far_emission_is_culled()
        {
            (Camera cam, ZNetScene scene) = FireScene();
            GameObject f = RenderTrimTests.Create(scene, "Fire", new Vector3(200f, 0f, 0f));
            // VPO tags the new system, RenderTrim takes the tag off and culls the far emission itself
            Engine.Run(60);
            Assert.Null(f.GetComponent<VPOParticleOptimizerTag>());
            Assert.False(f.GetComponent<ParticleSystem>().emission.enabled);
            // the replacement off at runtime: VPO's tag is back; on again: RenderTrim takes it off and culls
            RenderTrimTests.Entry<bool>("4. Particles", "ReplaceVpoParticleTags").Value = false;
            Engine.Run(2);
            Assert.NotNull(f.GetComponent<VPOParticleOptimizerTag>());
            RenderTrimTests.Entry<bool>("4. Particles", "ReplaceVpoParticleTags").Value = true;
            Engine.Run(60);
            Assert.Null(f.GetComponent<VPOParticleOptimizerTag>());
            cam.transform.position = new Vector3(190f, 0f, 0f);
            Engine.Run(60);
            Assert.True(f.GetComponent<ParticleSystem>().emission.enabled);
        }

        [Fact]
        public void Vpo_tagged_particles_are_culled_again_after_an_ab_cycle()
        {
            (Camera cam, ZNetScene scene) = FireScene();
            ParticleSystem far = RenderTrimTests.Create(scene, "Fire", new Vector3(100f, 0f, 0f)).GetComponent<ParticleSystem>();
            ParticleSystem near = RenderTrimTests.Create(scene, "Fire", new Vector3(5f, 0f, 0f)).GetComponent<ParticleSystem>();
            Engine.Run(60);
            try
            {
                // A/B off: VPO's tags are back and cull the fire at 100 m; A/B on: RenderTrim takes over again
                Input.SetKey(KeyCode.LeftControl, true);
                Input.SetKey(KeyCode.F12, true);
                Engine.RunFrame();
                Input.SetKey(KeyCode.F12, false);
                Engine.Run(60);
                Assert.False(far.emission.enabled);
                Input.SetKey(KeyCode.F12, true);
                Engine.RunFrame();
            }
            finally { Input.SetKey(KeyCode.F12, false); Input.SetKey(KeyCode.LeftControl, false); }
            Assert.Contains("A/B TOGGLE -> RenderTrim ON", Host.Log);
            Engine.Run(60);
            // the camera 5 m from the far fire: it emits, and the other one, now 90 m away, is culled
            cam.transform.position = new Vector3(95f, 0f, 0f);
            Engine.Run(60);
            Assert.True(far.emission.enabled);
            Assert.False(near.emission.enabled);
        }

        [Fact]
        public void Vpo_asset_unload_and_memory_cleanup_wait_in_the_world_for_the_next_loading_screen()
        {
            SpawnBudgetWorld.Start(null, typeof(VpoPlugin));
            SpawnBudgetWorld w = SpawnBudgetWorld.Build(rocks: 0, proxy: false);
            new GameObject("_Game").AddComponent<Game>();
            ConfigFile vpo = Vpo.Config;
            vpo[new ConfigDefinition("GC", "Asset Unload Interval")].BoxedValue = 5f;
            vpo[new ConfigDefinition("Memory", "Cleanup Interval")].BoxedValue = 5f;
            // VPO's schedule comes due in the world: held back
            Engine.Run(360);
            string log = Host.Log;
            Assert.Contains("VPO asset unload (GCPatches) DEFERRED - in world", log);
            Assert.Contains("VPO memory cleanup (VPOMemoryManager) DEFERRED - in world", log);
            Assert.DoesNotContain("unused assets unloaded", log);
            Assert.DoesNotContain("memory cleaned up", log);

            // the teleport's loading screen runs both
            w.Player.TeleportTo(new Vector3(400f, 0f, 0f), Quaternion.identity, true);
            Engine.Run(3);
            log = Host.Log;
            Assert.Contains("pending VPO asset unload run (loading)", log);
            Assert.Contains("pending VPO memory cleanup run (loading)", log);
            Assert.Contains("unused assets unloaded", log);
            Assert.Contains("memory cleaned up", log);
        }

        [Fact]
        public void Vpo_light_culling_runs_every_third_frame()
        {
            AccessTools.StaticFieldRefAccess<bool>(typeof(RenderTrim.ModThrottles), "patched") = false;
            Host.Start(typeof(VpoPlugin));
            RenderTrimTests.SpawnPlayer(Vector3.zero);
            new GameObject("ObjectDB").AddComponent<ObjectDB>();
            var torch = new GameObject("Torch").AddComponent<Light>();
            Engine.Run(3);
            Assert.Contains("[Mod Throttles] hooked VPOLightCullingManager.LateUpdate", Host.Log);
            var culling = Vpo.GetComponent<VPOLightCullingManager>();
            // the manager's spheres follow the moving light only on every third frame
            int fresh = 0;
            for (int i = 1; i <= 30; i++)
            {
                torch.transform.position = new Vector3(i, 0f, 0f);
                Engine.RunFrame();
                if (culling.spheres[0].center.x == i) fresh++;
            }
            Assert.Equal(10, fresh);
        }

        [Fact]
        public void Idle_object_pass_cedes_to_vpo_sector_cache()
        {
            SpawnBudgetWorld.Start(RenderTrimTests.WriteCfg("[0. Mod Overlap]\nCede_IdlePass = true\n"), typeof(VpoPlugin));
            SpawnBudgetWorld w = SpawnBudgetWorld.Build(rocks: 5, proxy: false);
            RunUntil(() => Instances(w) == 5, 600);
            Assert.Contains("[Mod Overlap] IdlePass ceded: steps aside, VPO sector scene cache skips idle object passes", Host.Log);
            Assert.Equal("ceded", IdlePass.State());
            // the world settled: VPO's cache skips the passes (30 a second)
            Engine.Run(4);
            int skipped = SectorSceneCache.skipped;
            Engine.Run(60);
            Assert.InRange(SectorSceneCache.skipped - skipped, 28, 30);
        }
    }
}
