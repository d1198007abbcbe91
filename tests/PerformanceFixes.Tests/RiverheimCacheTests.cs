/*
 * Tests the Riverheim world-generation cache end to end, then its GraphSerializer payload format.
 * Each cache test starts a fresh host root with RiverheimPlugin, sets ZNet.World, and simulates
 * world loads by replacing the ZNet object, then reads the plug-in's renderer and the log. Cache
 * files are written on a background thread, so assertions poll the log for SAVED or VERIFIED lines
 * before touching disk. Files are found by world name and seed hash in the cache folder, beside
 * their .verified and .bad marker files. The serializer tests check exact round-trips of shared
 * and cyclic graphs, and which object kinds are refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using BepInEx;
using Riverheim;
using Riverheim.Pipeline;
using Riverheim.Rendering;
using Riverheim.World;
using RiverheimCache;
using UnityEngine;
using ValheimPerformanceFixes;
using Xunit;

namespace PerformanceFixes.Tests
{
    public class RiverheimCacheTests : IDisposable
    {
        /// <summary>
        /// Clears the world so the next test's host does not start with this test's world already
        /// set.
        /// </summary>
        public void Dispose() => ZNet.World = null;

        /// <summary>
        /// The stable hash of the seed text used by Start; it appears both in cache file names
        /// (world_seed_*) and in the key string as "seed=" followed by this number.
        /// </summary>
        static readonly int Seed = "seed".GetStableHashCode();

        static RiverheimPlugin Start(string world, string cfg = null)
        {
            // With a cfg, the text is written into the fresh root's config file before the plug-in
            // starts, so the plug-in reads it at bind time.
            if (cfg == null) Host.Start(typeof(RiverheimPlugin));
            else Host.Start(root => File.WriteAllText(Path.Combine(root, "BepInEx", "config", "vpf.ValheimPerformanceFixes.cfg"), cfg), typeof(RiverheimPlugin));
            ZNet.World = new World(world, "seed");
            return RiverheimPlugin.Instance;
        }

        // a world load as the game does it: the session for ZNet.World makes the world's generator (the last session left first)
        static WorldRenderer Load()
        {
            // DestroyImmediate is used because no frame runs here; a deferred Destroy would leave
            // the old ZNet alive while the new one wakes.
            if (ZNet.instance != null) UnityEngine.Object.DestroyImmediate(ZNet.instance.gameObject);
            new GameObject("_ZNet").AddComponent<ZNet>();
            return RiverheimPlugin.Instance.renderer;
        }

        static string CacheDir => Path.Combine(Paths.CachePath, "RiverheimCache");

        /// <summary>
        /// Matches every file of one world and seed, whatever the key suffix; the tests use
        /// Single() on it to prove that only one cache file exists per world.
        /// </summary>
        static string[] Files(string world, string ext = ".rhc") => Directory.GetFiles(CacheDir, world + "_" + Seed + "_*" + ext);

        // the cache is written by a background thread: wait for its log line
        static void WaitFor(string line)
        {
            // Polls for up to 600 × 50 ms = 30 s, then asserts so that a timeout fails with the
            // missing line.
            for (int i = 0; i < 600 && !Host.Log.Contains(line); i++) Thread.Sleep(50);
            Assert.Contains(line, Host.Log);
        }

        /// <summary>
        /// Counts log lines rather than occurrences, so a line logged twice counts as 2.
        /// </summary>
        static int Count(string line) => Host.Log.Split('\n').Count(l => l.Contains(line));

        static void AssertSameWorld(WorldRenderer a, WorldRenderer b)
        {
            // Eleven sample points from (−8501.5, 4503.5) through the origin to (8501.5, −4503.5),
            // spread across the map in both axes.
            for (int i = -5; i <= 5; i++)
            {
                var p = new Rfloat2(i * 1700.3, i * -900.7);
                WorldPoint x = a.RenderPoint(p), y = b.RenderPoint(p);
                // Compares all five sampled fields as one tuple, so a failure shows every
                // differing value together.
                Assert.Equal((x.biome, x.height, x.fertility, x.lava, x.snow), (y.biome, y.height, y.fertility, y.lava, y.snow));
            }
        }

        [Fact]
        public void World_load_misses_saves_verifies_and_then_skips_the_pipeline()
        {
            Start("Riverworld");
            WorldRenderer computed = Load();
            Assert.Contains("Riverheim cache MISS (", Host.Log);
            WaitFor("Riverheim cache SAVED");
            string file = Files("Riverworld").Single();
            // The save line carries the file path, which ties the log to the single file found on
            // disk.
            Assert.Contains("(round-trip + 4096 samples OK): " + file, Host.Log);

            AssertSameWorld(computed, Load());                       // next load: verified against a normal compute
            Assert.Contains("VERIFY run: computing normally too and comparing", Host.Log);
            WaitFor("Riverheim cache VERIFIED");
            Assert.True(File.Exists(file + ".verified"));

            WorldRenderer cached = Load();                           // later loads: from the cache
            Assert.Contains("(skipped pipeline) " + file, Host.Log);
            AssertSameWorld(computed, cached);
            // Exactly one VERIFIED and one SAVED over three loads: verification happens once, and
            // the cached load writes nothing new.
            Assert.Equal(1, Count("Riverheim cache VERIFIED"));
            Assert.Equal(1, Count("Riverheim cache SAVED"));
        }

        [Fact]
        public void A_damaged_or_foreign_cache_file_is_refused_and_replaced()
        {
            Start("Damaged");
            WorldRenderer computed = Load();
            WaitFor("Riverheim cache SAVED");
            string file = Files("Damaged").Single();
            byte[] good = File.ReadAllBytes(file);

            // Each case overwrites the file, loads, expects the named InvalidDataException, waits
            // up to 5 s for one more SAVED, and checks that the rewrite matches the first save
            // byte for byte, which also shows that the save is deterministic.
            void Expect(string why, byte[] bytes)
            {
                int saves = Count("Riverheim cache SAVED");
                File.WriteAllBytes(file, bytes);
                AssertSameWorld(computed, Load());
                Assert.Contains("Riverheim cache load failed, computing normally: System.IO.InvalidDataException: " + why, Host.Log);
                for (int i = 0; i < 100 && Count("Riverheim cache SAVED") == saves; i++) Thread.Sleep(50);
                Assert.Equal(saves + 1, Count("Riverheim cache SAVED"));
                Assert.Equal(good, File.ReadAllBytes(file));        // rewritten from the normal compute
            }
            byte[] flipped = (byte[])good.Clone();
            // The payload is written last, so flipping the low bit of the final byte damages only
            // the payload, and the checksum catches it.
            flipped[flipped.Length - 1] ^= 1;
            Expect("checksum mismatch", flipped);
            // Ten bytes short of the length recorded in the header.
            Expect("truncated", good.Take(good.Length - 10).ToArray());
            byte[] magic = (byte[])good.Clone();
            // Byte 1 lies in the leading magic string, which is read before anything else.
            magic[1] = (byte)'X';
            Expect("bad magic", magic);
            var other = new MemoryStream();
            using (var r = new BinaryReader(new MemoryStream(good)))
            using (var w = new BinaryWriter(other))
            {
                w.Write(r.ReadString());
                // BinaryWriter writes a new length prefix for the changed string, so the file
                // still parses and reaches the key comparison.
                w.Write(r.ReadString().Replace("seed=" + Seed, "seed=1"));
                // ReadBytes returns only what remains, so the rest of the file is copied
                // unchanged.
                w.Write(r.ReadBytes(good.Length));
            }
            Expect("key mismatch", other.ToArray());
        }

        [Fact]
        public void A_cache_that_differs_from_the_normal_compute_is_marked_bad_for_good()
        {
            RiverheimPlugin rh = Start("Tampered");
            Load();
            WaitFor("Riverheim cache SAVED");
            string file = Files("Tampered").Single();

            // same key, well-formed, but another seed's data
            var pipeline = new GeneratorPipeline();
            // Seed + 1 under the same generation config yields different world data to store under
            // this seed's key.
            pipeline.Compute(Seed + 1, rh.generationConfig);
            WaitFor("Riverheim cache SAVED");
            byte[] payload = GraphSerializer.Serialize(new object[] { pipeline.GetResult<WorldState>("World/WorldState"), pipeline.GetResult<HeightMap>("World/HeightMap") });
            string magic, key;
            using (var r = new BinaryReader(File.OpenRead(file))) { magic = r.ReadString(); key = r.ReadString(); }
            using (var w = new BinaryWriter(File.Create(file)))
            {
                // The header order matches the plug-in's own files, with a correct SHA-256, so the
                // format and checksum checks pass and only the compare against a normal compute
                // can catch the swap.
                w.Write(magic); w.Write(key); w.Write(payload.Length); w.Write(SHA256.HashData(payload)); w.Write(payload);
            }

            Load();                                                  // first use: verify run
            WaitFor("Riverheim cache verification FAILED (data differs); cache disabled for this key");
            // Both the round-trip bytes and the sampled points were found to differ.
            Assert.Equal("mismatch bytes=False samples=False", File.ReadAllText(file + ".bad"));
            Assert.False(File.Exists(file));

            int saves = Count("Riverheim cache SAVED");
            Load();
            Assert.Contains("cache key previously failed verification; computing normally", Host.Log);
            // Gives a background save time to appear; no new SAVED line shows that nothing was
            // written for the bad key.
            Thread.Sleep(300);
            Assert.Equal(saves, Count("Riverheim cache SAVED"));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void A_changed_generation_config_gets_its_own_key_and_the_old_file_is_pruned()
        {
            RiverheimPlugin rh = Start("Tuned");
            Load();
            WaitFor("Riverheim cache SAVED");
            string first = Files("Tuned").Single();

            rh.generationConfig.heights.noiseHeight = 31f;
            Load();
            // Searches only the log after the first save, so the first load's own MISS does not
            // satisfy the check.
            Assert.Contains("Riverheim cache MISS (", Host.Log.Substring(Host.Log.IndexOf("Riverheim cache SAVED")));
            for (int i = 0; i < 600 && Count("Riverheim cache SAVED") < 2; i++) Thread.Sleep(50);
            string second = Files("Tuned").Single();
            Assert.NotEqual(first, second);
            // The new key's file replaced the old one: Single() above held, and the first path is
            // gone.
            Assert.False(File.Exists(first));
        }

        [Fact]
        public void Verify_settings_and_the_switch_decide_when_the_pipeline_still_runs()
        {
            Start("Checked", "[Optional - Riverheim Cache - Safety]\nVerifyFirstLoad = false\nVerifyEveryLoad = true\nSamplePoints = 64\n");
            Load();
            WaitFor("Riverheim cache SAVED");
            Load();
            WaitFor("Riverheim cache VERIFIED");
            // With the marker gone and VerifyEveryLoad on, the next load must verify again, so no
            // load ever skips the pipeline.
            File.Delete(Files("Checked").Single() + ".verified");
            Load();
            for (int i = 0; i < 600 && Count("Riverheim cache VERIFIED") < 2; i++) Thread.Sleep(50);
            Assert.Equal(2, Count("Riverheim cache VERIFIED"));
            Assert.DoesNotContain("(skipped pipeline)", Host.Log);

            // Bind on an already bound definition returns the existing entry, so this changes the
            // live setting.
            PerformanceFixesPlugin.Instance.Config.Bind("Optional - Riverheim Cache - Safety", "VerifyEveryLoad", false, "").Value = false;
            Load();                                                  // VerifyFirstLoad off: trusted at once
            Assert.Contains("(skipped pipeline)", Host.Log);

            PerformanceFixesPlugin.Instance.Config.Bind("Optional - Riverheim Cache - General", "Enabled", true, "").Value = false;
            int lines = Host.Log.Split('\n').Length;
            Load();
            // An unchanged line count means the cache logged nothing at all for this load.
            Assert.Equal(lines, Host.Log.Split('\n').Length);        // off: the pipeline runs untouched
        }

        [Fact]
        public void Cache_files_shipped_beside_the_plugin_are_seeded_unless_marked_bad()
        {
            string dll = Path.GetDirectoryName(typeof(PerformanceFixesPlugin).Assembly.Location);
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            // Names follow the world_seed_suffix.rhc pattern with seed 1; the random tag keeps
            // runs apart in the shared plugin folder.
            string good = Path.Combine(dll, "Seeded" + tag + "_1_a.rhc"), bad = Path.Combine(dll, "Seeded" + tag + "_1_b.rhc");
            try
            {
                File.WriteAllText(good, "cache");
                File.WriteAllText(good + ".verified", "2026-01-01");
                File.WriteAllText(bad, "cache");
                Host.Start(root =>
                {
                    string dir = Path.Combine(root, "BepInEx", "cache", "RiverheimCache");
                    Directory.CreateDirectory(dir);
                    // A .bad marker already in the cache folder for one shipped file, written
                    // before start so seeding sees it.
                    File.WriteAllText(Path.Combine(dir, Path.GetFileName(bad) + ".bad"), "mismatch");
                }, typeof(RiverheimPlugin));
                // Two files: the good cache and its .verified marker; the file marked bad is not
                // copied.
                Assert.Contains("RiverheimCache seeded 2 file(s) from plugin folder into " + CacheDir, Host.Log);
                Assert.True(File.Exists(Path.Combine(CacheDir, Path.GetFileName(good))));
                Assert.True(File.Exists(Path.Combine(CacheDir, Path.GetFileName(good) + ".verified")));
                Assert.False(File.Exists(Path.Combine(CacheDir, Path.GetFileName(bad))));
            }
            finally
            {
                // The plugin folder outlives each test's temp root, so the shipped files are
                // removed here.
                File.Delete(good); File.Delete(good + ".verified"); File.Delete(bad);
            }
        }

        // --- the payload format ---

        public class Node
        {
            public string name;
            public Node next;
            public int[] values;
            public int[,] grid;
            public List<Node> kids = new List<Node>();
            public Dictionary<string, Node> byName = new Dictionary<string, Node>();
            public HashSet<int> set = new HashSet<int>();
            public Biome biome;
            public decimal money;
            public Rfloat2 at;
            public int? count;
        }

        public class Holder { public object value; }
        public class TypeHolder { public Type type; }
        public class UnityHolder { public GameObject go; }
        public delegate int Maker();
        public class FuncHolder { public Maker f; }
        public class DictHolder { public Dictionary<string, int> d; }

        [Fact]
        public void Graph_serializer_round_trips_shared_and_cyclic_graphs_exactly()
        {
            var a = new Node { name = "a", values = new[] { 1, 2, 3 }, grid = new int[2, 3], biome = Biome.Swamp, money = 1.5m, at = new Rfloat2(1, 2), count = 4 };
            var b = new Node { name = "b", next = a };
            a.next = b;
            a.grid[1, 2] = 7;
            // b twice and a null entry test shared references and nulls inside a list.
            a.kids.Add(b); a.kids.Add(b); a.kids.Add(null);
            a.byName["self"] = a;
            a.set.Add(5);
            byte[] bytes = GraphSerializer.Serialize(new object[] { a, b });
            // Serializing the same graph twice must give identical bytes.
            Assert.Equal(bytes, GraphSerializer.Serialize(new object[] { a, b }));

            var back = (object[])GraphSerializer.Deserialize(bytes);
            var a2 = (Node)back[0];
            Assert.Same(back[1], a2.next);
            Assert.Same(a2, ((Node)back[1]).next);
            Assert.Same(a2.kids[0], a2.kids[1]);
            Assert.Null(a2.kids[2]);
            Assert.Same(a2, a2.byName["self"]);
            Assert.Equal(new[] { 1, 2, 3 }, a2.values);
            Assert.Equal(7, a2.grid[1, 2]);
            Assert.Contains(5, a2.set);
            // The last element checks that b's unset nullable comes back as null and not as a
            // default value.
            Assert.Equal((Biome.Swamp, 1.5m, 2.0, 4, (int?)null), (a2.biome, a2.money, a2.at.y, a2.count, ((Node)back[1]).count));
            // Re-serializing the rebuilt graph reproduces the original bytes.
            Assert.Equal(bytes, GraphSerializer.Serialize(back));

            // One trailing byte must make Deserialize throw, so a payload has to be consumed
            // exactly.
            Assert.ThrowsAny<Exception>(() => GraphSerializer.Deserialize(bytes.Concat(new byte[] { 0 }).ToArray()));
        }

        [Fact]
        public void Graph_serializer_refuses_what_it_cannot_rebuild_exactly()
        {
            int local = 3;
            foreach (object bad in new object[]
            {
                new TypeHolder { type = typeof(int) },
                new UnityHolder { go = new GameObject("x") },
                new Holder { value = 5 },
                new Holder { value = new System.Text.StringBuilder() },
                new FuncHolder { f = () => local },
                new DictHolder { d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) }
            })
                Assert.ThrowsAny<Exception>(() => GraphSerializer.Serialize(bad));
            // A lambda capturing nothing serializes, unlike the one capturing local above; a
            // dictionary with the default comparer also serializes, unlike the case-insensitive
            // one.
            GraphSerializer.Serialize(new FuncHolder { f = () => 3 });   // a static lambda is fine
            GraphSerializer.Serialize(new DictHolder { d = new Dictionary<string, int> { ["a"] = 1 } });
        }
    }
}
