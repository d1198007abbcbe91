/*
 * Drives the Lean module through a simulated game host and checks its counters, the host log and
 * the resulting game state. Each test starts the plug-in afresh with Start, builds a small world
 * or a few terrain tiles, and advances time with Engine frames. L.Stats() is called to zero Lean's
 * counters, so each assertion counts only what happened since the last call. Several tests switch
 * a Lean config entry off while running to confirm that the feature then behaves as the game does
 * without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using ValheimPerformanceFixes.Lean;
using Xunit;
using L = ValheimPerformanceFixes.Lean.Lean;

namespace PerformanceFixes.Tests
{
    // Lean savings: allocation cuts, terrain mesh reuse, idle object pass, combat housekeeping,
    // terrain edit protection and the removed feature's settings.
    public class LeanTests
    {
        /// <summary>
        /// Stable hash of the terrain-edit prefab's name. ZDOs created with it are matched to the
        /// prefab that TerrainCompPrefab registers with the scene.
        /// </summary>
        static readonly int TerrainCompHash = "_TerrainCompiler".GetStableHashCode();

        // the plug-in started with Lean's counters zeroed; SpawnBudget's STATS report (which reads and zeroes them) put off
        static void Start(Action<string> beforeStart = null)
        {
            SpawnBudgetWorld.Start(beforeStart);
            // With nextReport at float.MaxValue the periodic report never comes due. It therefore
            // cannot zero Lean's counters between an action and the assertion that follows it.
            AccessTools.StaticFieldRefAccess<float>(typeof(SpawnBudget.Plugin), "nextReport") = float.MaxValue;
            // Zeroes whatever the start-up frames counted, so every test begins from zero.
            L.Stats();
        }

        // the terrain-edit prefab, made after the start (which clears the scene) and before the network (so it gets no ZDO)
        static GameObject TerrainCompPrefab()
        {
            var go = new GameObject("_TerrainCompiler");
            // Terrain object type, so the edit ZDOs the tests create with ObjectType.Terrain are
            // handled as terrain edits.
            go.AddComponent<ZNetView>().m_type = ZDO.ObjectType.Terrain;
            go.AddComponent<TerrainComp>();
            return go;
        }

        /// <summary>
        /// Builds a terrain tile at pos with a MeshCollider and a Heightmap, and builds it once, so
        /// later Build calls on it are rebuilds of meshes that already exist. terrainComp is stored
        /// as the tile's terrain compiler prefab; with null the tile has none.
        /// </summary>
        static Heightmap Tile(Vector3 pos, GameObject terrainComp = null)
        {
            var go = new GameObject("Terrain");
            go.transform.position = pos;
            go.AddComponent<MeshCollider>();
            var hm = go.AddComponent<Heightmap>();
            hm.m_terrainCompilerPrefab = terrainComp;
            Build(hm);
            return hm;
        }

        // the tile rebuilt from its terrain data, as the game does once the builder has it
        static void Build(Heightmap hm)
        {
            // Requests the build data synchronously, so it is ready before Generate runs within
            // the same call.
            hm.m_buildData = HeightmapBuilder.instance.RequestTerrainSync(hm.transform.position, hm.m_width, hm.m_scale, false, WorldGenerator.instance);
            hm.Generate();
        }

        /// <summary>
        /// The index w/2*(w+2) equals w/2*(w+1)+w/2. With rows of w+1 vertices it picks row w/2,
        /// column w/2. For example, w=64 gives 2112 = 32*65+32.
        /// </summary>
        static float Middle(Heightmap hm) => hm.m_collisionMesh.vertices[hm.m_width / 2 * (hm.m_width + 2)].y;

        /// <summary>
        /// Stops as soon as done holds or the frame limit is used up. It never fails on its own;
        /// the caller's assertions catch a timeout.
        /// </summary>
        static void RunUntil(Func<bool> done, int frames = 600)
        {
            for (int i = 0; i < frames && !done(); i++) Engine.RunFrame();
        }

        // a world whose object pass has settled, just after a pass ran (the next forced run is 0.5 s away)
        static SpawnBudgetWorld IdleWorld()
        {
            Start();
            var w = SpawnBudgetWorld.Build(rocks: 5, proxy: false);
            RunUntil(() => IdlePass.State() == "idle");
            // Remembers the run count, so the next loop waits for a fresh pass instead of one
            // already counted.
            int ran = IdlePass.sRan;
            RunUntil(() => IdlePass.sRan > ran);
            // From here on, sRan and sSkipped count only the frames that the calling test runs.
            L.Stats();
            return w;
        }

        // the engine's log lines while f runs
        static List<string> EngineLog(Action f)
        {
            var lines = new List<string>();
            Application.LogCallback cb = (text, stack, type) => lines.Add(text);
            // The callback is attached only while f runs and is removed in finally, so an
            // exception thrown by f cannot leave it collecting later lines.
            Application.logMessageReceived += cb;
            try { f(); } finally { Application.logMessageReceived -= cb; }
            return lines;
        }

        [Fact]
        public void Settings_of_the_removed_support_lookups_are_dropped_from_the_cfg()
        {
            // The cfg is written into the host root before the plug-in starts. The old section
            // holds two keys (Enabled, MaxRadius), which gives the "dropped 2" line. The Equipment
            // section is still in use and must survive.
            Start(root => File.WriteAllText(Path.Combine(root, "BepInEx", "config", "vpf.ValheimPerformanceFixes.cfg"),
                "[24. Support Lookups]\n\nEnabled = true\nMaxRadius = 5\n\n[24. Equipment Visual Updates]\n\nEnabled = false\n"));
            Assert.Contains("[Lean] dropped 2 old setting(s)", Host.Log);
            Assert.DoesNotContain("Support Lookups", Host.Cfg);
            Assert.Contains("[24. Equipment Visual Updates]", Host.Cfg);
        }

        [Fact]
        public void Terrain_tile_rebuilt_with_the_same_heights_keeps_its_meshes_and_an_edited_one_is_rebuilt()
        {
            Start();
            GameObject tcPrefab = TerrainCompPrefab();
            SpawnBudgetWorld.Build(rocks: 0, proxy: false).Scene.AddPrefab(tcPrefab);
            Heightmap hm = Tile(Vector3.zero, tcPrefab);
            float before = Middle(hm);
            Build(hm);
            // The tile's first build counted as built, and this identical rebuild counted as kept.
            // The result is one of each for both the collision mesh and the render mesh.
            Assert.Equal((1, 1, 1, 1), (MeshKeep.sColKept, MeshKeep.sRenKept, MeshKeep.sColBuilt, MeshKeep.sRenBuilt));

            // With forgetting switched off, the edit below must be caught by comparing the new
            // heights rather than by dropping the tile on the edit, so sForgot stays 0.
            L.editForgetOn.Value = false;
            hm.GetAndCreateTerrainCompiler().DoOperation(hm.transform.position, 4f, 2f);
            Build(hm);
            Assert.True(MeshKeep.sColBuilt > 1 && MeshKeep.sRenBuilt > 1);
            Assert.Equal(before + 2f, Middle(hm), 3);
            Assert.Equal(0, MeshKeep.sForgot);
        }

        [Fact]
        public void Terrain_mesh_reuse_forgets_edited_or_cleared_tiles_and_pauses_while_another_mod_patches_the_rebuild()
        {
            Start();
            GameObject tcPrefab = TerrainCompPrefab();
            SpawnBudgetWorld.Build(rocks: 0, proxy: false).Scene.AddPrefab(tcPrefab);
            Heightmap hm = Tile(Vector3.zero, tcPrefab);
            TerrainComp tc = hm.GetAndCreateTerrainCompiler();
            Build(hm);
            L.Stats();
            // ForgetOnTerrainEdit: saved, loaded or gone edit data makes the next rebuild a full one
            tc.Save();
            Build(hm);
            tc.Load();
            Build(hm);
            Build(hm);
            UnityEngine.Object.Destroy(tc.gameObject);
            // Destroy only takes effect at the end of a frame, so the edit data is really gone
            // before the rebuild.
            Engine.RunFrame();
            Build(hm);
            // Trace since the last Stats: the Save rebuild is forgotten+built (1,1); the Load
            // rebuild is forgotten+built (2,2); the repeat rebuild is kept (kept 1); the rebuild
            // after Destroy is forgotten+built (3,3).
            Assert.Equal((3, 3, 1), (MeshKeep.sForgot, MeshKeep.sColBuilt, MeshKeep.sColKept));
            // a cleared tile keeps its (now empty) mesh objects: rebuilt, not kept
            hm.Clear();
            Build(hm);
            Assert.Equal(4, MeshKeep.sColBuilt);
            Assert.NotEmpty(hm.m_collisionMesh.vertices);

            // another mod on the rebuild: paused within the 2 s re-check, vanilla rebuilds; resumed once it is gone
            var other = new Harmony("other.terrain.cache");
            // The prefix returns true, so the game's rebuild still runs; only the presence of a
            // second patch owner matters.
            other.Patch(AccessTools.DeclaredMethod(typeof(Heightmap), "RebuildCollisionMesh"), prefix: new HarmonyMethod(typeof(LeanTests), nameof(OtherPrefix)));
            // At 60 frames a second, 150 frames is 2.5 s, past the 2 s re-check.
            Engine.Run(150);
            Assert.True(MeshKeep.Paused);
            Assert.Contains("terrain mesh reuse paused: the terrain rebuild is also changed by other.terrain.cache", Host.Log);
            L.Stats();
            // Two identical rebuilds while paused; neither is counted as kept.
            Build(hm);
            Build(hm);
            Assert.Equal(0, MeshKeep.sColKept);
            other.UnpatchAll("other.terrain.cache");
            // Again 2.5 s, so the re-check sees that the other owner is gone.
            Engine.Run(150);
            Assert.False(MeshKeep.Paused);
            Assert.Contains("terrain mesh reuse resumed", Host.Log);
        }

        /// <summary>
        /// Returning true from a Harmony prefix lets the original method run.
        /// </summary>
        static bool OtherPrefix() => true;

        [Fact]
        public void Projectile_at_rest_turns_to_identity_without_the_engine_warning()
        {
            Start();
            var p = new GameObject("arrow").AddComponent<Projectile>();
            p.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            // No velocity is set, so the arrow is at rest. FixedUpdate must turn it to identity
            // once, without the engine's zero-vector warning.
            List<string> log = EngineLog(p.FixedUpdate);
            Assert.Equal(1, Combat.sZeroLook);
            Assert.Equal(Quaternion.identity, p.transform.rotation);
            Assert.DoesNotContain(log, l => l.Contains("Look rotation viewing vector is zero"));
            p.m_vel = new Vector3(0f, 0f, 5f);
            // With a velocity of 5 along z the arrow is moving, so the counter stays at 1.
            p.FixedUpdate();
            Assert.Equal(1, Combat.sZeroLook);
        }

        [Fact]
        public void Chest_request_and_failed_send_lines_are_counted_instead_of_logged()
        {
            Start();
            var chest = new GameObject("chest").AddComponent<Container>();
            chest.m_items.Add("Wood");
            List<string> log = EngineLog(() =>
            {
                chest.RPC_RequestOpen(1, 2);
                chest.RPC_RequestStack(1, 2);
                chest.RPC_RequestTakeAll(1, 2);
                ZLog.Log("Failed to send data 7");
                ZLog.Log("Another line");
            });
            // The three chest requests and the send-failure line are counted, giving 4; only
            // "Another line" reaches the engine log.
            Assert.Equal(4, Combat.sQuiet);
            Assert.Equal(new[] { "Another line" }, log);
            // Quieting the log line does not stop the take-all: the single Wood item is taken.
            Assert.Equal("took 1", chest.m_lastResponse);
        }

        [Fact]
        public void Mist_volume_positions_are_read_once_a_frame()
        {
            Start();
            new GameObject("mist").AddComponent<Mister>();
            // Ten tests within one frame share a single snapshot of the mist volume positions.
            for (int i = 0; i < 10; i++) Mister.InsideMister(new Vector3(i * 3f, 1f, 0f), 0.5f);
            Assert.Equal((10L, 1), (Combat.sMistTests, Combat.sMistSnaps));
            // Answers still come from that snapshot: a point near the mister is inside, and one
            // 100 away is outside, with no new snapshot taken.
            Assert.True(Mister.InsideMister(new Vector3(1f, 1f, 1f), 0f));
            Assert.False(Mister.InsideMister(new Vector3(100f, 1f, 1f), 0f));
            Assert.Equal(1, Combat.sMistSnaps);
            // A new frame makes the next test take a fresh snapshot, so the count reaches 2.
            Engine.RunFrame();
            Mister.InsideMister(Vector3.zero, 0f);
            Assert.Equal(2, Combat.sMistSnaps);
        }

        [Fact]
        public void Combat_housekeeping_switched_off_is_vanilla()
        {
            Start();
            // Switches all three housekeeping parts off at once.
            L.projOn.Value = L.quietOn.Value = L.mistOn.Value = false;
            var p = new GameObject("arrow").AddComponent<Projectile>();
            var chest = new GameObject("chest").AddComponent<Container>();
            new GameObject("mist").AddComponent<Mister>();
            List<string> log = EngineLog(() =>
            {
                p.FixedUpdate();
                chest.RPC_RequestOpen(1, 2);
                ZLog.Log("Failed to send data 7");
                Mister.InsideMister(Vector3.zero, 0f);
            });
            // With everything off, the engine warning and both chest and send lines reach the log
            // unchanged.
            Assert.Equal(new[] { "Look rotation viewing vector is zero", "Player 1 wants to open chest", "Failed to send data 7" }, log);
            // The game's own handling also leaves the resting arrow at identity; only the warning
            // and the counters differ.
            Assert.Equal(Quaternion.identity, p.transform.rotation);
            Assert.Equal((0, 0, 0, 0L), (Combat.sZeroLook, Combat.sQuiet, Combat.sMistSnaps, Combat.sMistTests));
        }

        [Fact]
        public void Object_pass_is_skipped_while_idle_and_runs_for_a_new_object()
        {
            var w = IdleWorld();
            // One new rock 20 units away changes the set of objects, which ends the idle state.
            w.Rocks(new Vector3(0f, 0f, 20f), 1);
            Engine.Run(2);
            // The new object forces a run within 2 frames, with no skip counted.
            Assert.Equal((1, 0), (IdlePass.sRan, IdlePass.sSkipped));
            // 5 rocks from IdleWorld plus the new one.
            Assert.Equal(6, w.Scene.m_instances.Count);
            Engine.Run(60);
            // 30 passes a second; an idle one still runs every 0.5 s
            Assert.InRange(IdlePass.sRan, 2, 4);
            Assert.InRange(IdlePass.sSkipped, 26, 29);
        }

        [Fact]
        public void Object_pass_runs_when_the_view_moves_and_its_skip_comes_off_when_switched_off()
        {
            var w = IdleWorld();
            // Moving the player 200 away puts every rock out of range, so the pass must run rather
            // than be skipped.
            w.Player.transform.position = new Vector3(200f, 0f, 0f);
            Engine.Run(2);
            Assert.Equal((1, 0), (IdlePass.sRan, IdlePass.sSkipped));
            // That pass destroyed every rock instance.
            Assert.Empty(w.Scene.m_instances);

            var pass = AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateDestroyObjects");
            L.idleOn.Value = false;
            // 70 frames give the module time to notice the setting and take its patch off the
            // pass.
            Engine.Run(70);
            Assert.Equal("off", IdlePass.State());
            // GetPatchInfo returns null once no patches remain; the empty list stands in for it.
            Assert.DoesNotContain(L.HarmonyId, Harmony.GetPatchInfo(pass)?.Owners ?? new List<string>().AsReadOnly());
            Assert.Contains("object pass: every pass runs (SkipIdlePasses off)", Host.Log);
            L.idleOn.Value = true;
            // Switched back on, the module patches the pass again within 70 frames.
            Engine.Run(70);
            Assert.Contains(L.HarmonyId, Harmony.GetPatchInfo(pass).Owners);
        }

        [Fact]
        public void Terrain_edit_object_is_created_first_once_its_zone_is_ready()
        {
            Start();
            GameObject tcPrefab = TerrainCompPrefab();
            var w = SpawnBudgetWorld.Build(rocks: 0, proxy: false);
            w.Scene.AddPrefab(tcPrefab);
            // With the zone system disabled, the zone at pos is never loaded on its own.
            w.Zones.enabled = false;
            var pos = new Vector3(64f, 0f, 0f);
            Tile(pos, tcPrefab);
            ZDO edits = ZDOMan.instance.CreateNewZDO(pos, TerrainCompHash);
            edits.Type = ZDO.ObjectType.Terrain;
            Engine.Run(4);
            // The edit ZDO exists, but its object is not created while its zone has no data.
            Assert.True(TerrainGuard.waiting);
            Assert.False(edits.Created);
            // Supplying the zone's data by hand lets the guard create the edit object first.
            w.Zones.m_zones[ZoneSystem.GetZone(pos)] = new ZoneSystem.ZoneData();
            Engine.Run(4);
            Assert.True(edits.Created);
            Assert.False(TerrainGuard.waiting);
            Assert.Equal(1, TerrainGuard.sFirst);
        }

        [Fact]
        public void Edit_on_a_tile_joins_its_known_uncreated_edit_object_instead_of_a_second_one()
        {
            Start();
            GameObject tcPrefab = TerrainCompPrefab();
            SpawnBudgetWorld.Build(rocks: 0, proxy: false).Scene.AddPrefab(tcPrefab);
            Heightmap a = Tile(new Vector3(0f, 0f, 640f), tcPrefab), b = Tile(new Vector3(0f, 0f, -640f), tcPrefab);
            ZDO za = ZDOMan.instance.CreateNewZDO(a.transform.position, TerrainCompHash);
            ZDO zb = ZDOMan.instance.CreateNewZDO(b.transform.position, TerrainCompHash);
            // ZDO count before the edit, to show that joining adds none.
            int zdos = ZDOMan.instance.m_objectsByID.Count;
            // The compiler created for tile a is attached to the already existing ZDO za, not to a
            // new one.
            Assert.Same(za, a.GetAndCreateTerrainCompiler().m_nview.GetZDO());
            Assert.Equal(1, TerrainGuard.sJoined);
            Assert.Equal(zdos, ZDOMan.instance.m_objectsByID.Count);

            // JoinExistingEdits off: the game starts a second one
            L.joinOn.Value = false;
            Assert.NotSame(zb, b.GetAndCreateTerrainCompiler().m_nview.GetZDO());
            // The game's own path adds one ZDO, and the join counter stays at 1.
            Assert.Equal(zdos + 1, ZDOMan.instance.m_objectsByID.Count);
            Assert.Equal(1, TerrainGuard.sJoined);
        }

        [Fact]
        public void Allocation_cuts_reuse_grass_arrays_and_contact_arrays_and_skip_unchanged_zdo_sets()
        {
            Start();
            // CollisionReuse is on by default and turns the physics setting on.
            Assert.True(Physics.reuseCollisionCallbacks);
            // arrays of grass from earlier starts in this process are handed back first; then the pool starts empty
            Engine.Run(30);
            // The pool is cleared through reflection after earlier patches are handed back, so the
            // rent counts below start from an empty pool.
            AccessTools.StaticFieldRefAccess<Stack<Matrix4x4[]>>(typeof(Alloc), "pool").Clear();
            L.Stats();

            // a destroyed grass patch's array goes, cleared, to the next new patch
            var first = new GameObject("grass").AddComponent<InstanceRenderer>();
            first.AddInstance(Vector3.one, Quaternion.identity, 1f);
            Matrix4x4[] arr = first.m_instances;
            UnityEngine.Object.Destroy(first.gameObject);
            // The 30 frames let the destroyed patch hand its array back to the pool.
            Engine.Run(30);
            var next = new GameObject("grass").AddComponent<InstanceRenderer>();
            Assert.Same(arr, next.m_instances);
            Assert.Equal(default(Matrix4x4), arr[0]);
            // One new array rented (the first patch), one reused (the next patch) and one returned
            // (the destroyed patch).
            Assert.Equal((1, 1, 1), (Alloc.sRentNew, Alloc.sRentReused, Alloc.sReturned));

            // contact points read into a reused array: same points
            var c = new GameObject("viking").AddComponent<Character>();
            // A single contact with an upward normal must still mark the character as on the
            // ground when read through the reused array.
            c.OnCollisionStay(new Collision(null, new[] { new ContactPoint { normal = Vector3.up } }));
            Assert.True(c.m_onGround);
            Assert.Equal(1, Alloc.sContacts);

            // setting the stored value again is no change
            new GameObject("ZNet").AddComponent<ZNet>();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, 1);
            int hash = "health".GetStableHashCode();
            zdo.Set(hash, 10f);
            uint rev = zdo.DataRevision;
            // Setting the same value again leaves DataRevision unchanged; the change to 5 that
            // follows raises it by exactly 1.
            zdo.Set(hash, 10f);
            Assert.Equal(rev, zdo.DataRevision);
            zdo.Set(hash, 5f);
            Assert.Equal(rev + 1, zdo.DataRevision);
            Assert.Equal(5f, zdo.GetFloat(hash));
            Assert.Equal((1, 1), (Alloc.sZdoSame, Alloc.sZdoSet));

            // CollisionReuse off hands the game's own setting back
            L.reuseOn.Value = false;
            Assert.False(Physics.reuseCollisionCallbacks);
        }
    }
}
