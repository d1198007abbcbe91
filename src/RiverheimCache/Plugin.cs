/*
 * Serves a cached world-generation result in place of running the generation pipeline. A prefix on
 * the pipeline's Compute builds a key, loads and checksum-checks a file, and either injects a
 * renderer and skips the pipeline, or lets it run. Postfixes on the world-state and height-map
 * stages capture their outputs during that run. A final postfix hands them to a background thread,
 * which verifies them against the loaded file or proves a fresh one before writing it. The
 * per-call static fields tie the prefix to the postfix, so each Compute must finish before the
 * next one starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Riverheim;
using Riverheim.Pipeline;
using Riverheim.Rendering;
using Riverheim.Util.Random;
using Riverheim.World;
using ValheimPerformanceFixes;

namespace RiverheimCache
{
    // Caches Riverheim's worldgen computation on disk so later joins can skip the pipeline.
    // The cache key folds in the seed, the resolved generation config, the game version, the
    // Riverheim version and a hash of riverheim.dll; the payload itself is SHA256-checked.
    //
    //  - Enabled=false (or any problem) -> full pipeline every join.
    //  - MISS: the pipeline runs normally, the state + height map are captured, round-tripped,
    //    a renderer is built from them and compared sample-for-sample, then saved.
    //  - First use of a saved file (VerifyFirstLoad): computes normally too and requires the data to be
    //    byte-identical and the renderers to match (.verified marker). Later joins are served from cache.
    //  - VerifyEveryLoad: every join still computes normally and compares against the cache.
    // A mismatch writes a .bad marker and disables that key; any load error falls back to normal compute.
    public class Plugin : ModuleBehaviour
    {
        internal static ManualLogSource L;
        /// <summary>
        /// Part of the key, so changing it gives every world a new file name and no old file is
        /// read.
        /// </summary>
        const int FORMAT = 1;
        /// <summary>
        /// Written as the first length-prefixed string of every file and checked first on read.
        /// </summary>
        const string MAGIC = "RHCACHE1";

        static ConfigEntry<bool> Enabled;
        static ConfigEntry<bool> VerifyFirstLoad;
        static ConfigEntry<bool> VerifyEveryLoad;
        static ConfigEntry<int> SamplePoints;

        void Awake()
        {
            L = Logger;
            Enabled = Config.Bind("Optional - Riverheim Cache - General",
                "Enabled", true,
                "Cache Riverheim worldgen results on disk (BepInEx/cache/RiverheimCache). Disable to always compute normally.");
            VerifyFirstLoad = Config.Bind("Optional - Riverheim Cache - Safety",
                "VerifyFirstLoad", true,
                "The first time a newly written cache file would be used, also compute normally and require " +
                "the computed data to be byte-identical to the cache (proves determinism). The computed result " +
                "is used for that join. Afterwards the cache is trusted (still SHA256-checked on every load).");
            VerifyEveryLoad = Config.Bind("Optional - Riverheim Cache - Safety",
                "VerifyEveryLoad", false,
                "Debug: verify against a full computation on every join (no time saving).");
            SamplePoints = Config.Bind("Optional - Riverheim Cache - Safety",
                "SamplePoints", 4096,
                "Number of world points sampled to compare the cache-built renderer against the computed one when a cache is written/verified.");

            // Runs before patching, so copied files are already in place when the first Compute
            // looks for them.
            SeedFromPluginFolder();
            try
            {
                // If any Patch call throws, later patches are not applied and the error is logged;
                // the game still generates worlds normally.
                var h = new Harmony("vpf.ValheimPerformanceFixes.RiverheimCache");
                h.Patch(AccessTools.Method(typeof(GeneratorPipeline), "Compute", new[] { typeof(int), typeof(object) }),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(ComputePre)) { priority = Priority.First },
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(ComputePost)));
                h.Patch(AccessTools.Method(typeof(WorldStateCompiler), "Compute"),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(WsPost)));
                h.Patch(AccessTools.Method(typeof(HeightMapBuilder), "Compute"),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(HmPost)));
                L.LogInfo("RiverheimCache patches applied");
            }
            catch (Exception e)
            {
                L.LogError("RiverheimCache disabled (patch failed): " + e);
            }
        }

        /// <summary>
        /// Filled by the stage postfixes during one Compute and read by ComputePost; ComputePre and
        /// ComputePost's finally block reset them to null so a later run cannot reuse them.
        /// </summary>
        static volatile WorldState capWs;
        static volatile HeightMap capHm;
        static void WsPost(WorldState __result) { capWs = __result; }
        static void HmPost(HeightMap __result) { capHm = __result; }

        // Set per Compute call, read by the background saver.
        static string curKey, curPath;
        static int curSeed;
        static bool curVerifyRun;
        static byte[] curLoadedSha;
        static WorldRenderer curLoadedRenderer;

        static string Sha(byte[] b) { using (var s = SHA256.Create()) return Hex(s.ComputeHash(b)); }

        // Best-effort: copy any .rhc shipped in the plugin folder into the cache dir (a pre-baked
        // cache then needs no first-run compute at all). Never overwrites an existing file;
        // failures are logged and ignored.
        void SeedFromPluginFolder()
        {
            try
            {
                // Folder holding this plugin's own assembly, which is where pre-baked files are
                // looked for.
                var src = Path.GetDirectoryName(Info.Location);
                if (string.IsNullOrEmpty(src) || !Directory.Exists(src)) return;
                var dir = Path.Combine(Paths.CachePath, "RiverheimCache");
                Directory.CreateDirectory(dir);
                int n = 0;
                // Takes both cache files and their .verified markers, so a shipped, already
                // verified file is served as a HIT on first use.
                foreach (var f in Directory.GetFiles(src).Where(x => x.EndsWith(".rhc", StringComparison.OrdinalIgnoreCase)
                    || x.EndsWith(".rhc.verified", StringComparison.OrdinalIgnoreCase)))
                {
                    var d = Path.Combine(dir, Path.GetFileName(f));
                    // Both checks hit the same marker: for x.rhc, d + ".bad" is x.rhc.bad; for
                    // x.rhc.verified, removing the extension gives x.rhc, then x.rhc.bad.
                    if (File.Exists(d) || File.Exists(d + ".bad") || File.Exists(Path.ChangeExtension(d, null) + ".bad")) continue;
                    try { File.Copy(f, d); n++; } catch (Exception e) { L.LogWarning("RiverheimCache seed copy failed (harmless): " + Path.GetFileName(f) + " " + e.Message); }
                }
                if (n > 0) L.LogMessage("RiverheimCache seeded " + n + " file(s) from plugin folder into " + dir);
            }
            catch (Exception e) { L.LogWarning("RiverheimCache seeding failed (harmless): " + e.Message); }
        }

        /// <summary>
        /// BitConverter gives "AB-CD-..."; dropping the dashes leaves uppercase hex, 64 characters
        /// for a SHA256 hash.
        /// </summary>
        static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", ""); }

        /// <summary>
        /// Any change in seed, config, game, package or dll bytes changes the key string and so the
        /// file name derived from it.
        /// </summary>
        static string BuildKey(int seed, WorldGenerationConfig cfg)
        {
            var sb = new StringBuilder();
            sb.Append("fmt=").Append(FORMAT).Append("|seed=").Append(seed);
            // The indexer throws if that plugin is not loaded; ComputePre catches this and
            // computes normally.
            var rhInfo = Chainloader.PluginInfos["dev.gurebu.riverheim.stable"];
            sb.Append("|rh=").Append(rhInfo.Metadata.Version);                       // riverheim package version
            sb.Append("|rhdll=").Append(Sha(File.ReadAllBytes(typeof(GeneratorPipeline).Assembly.Location))); // full dll identity
            sb.Append("|game=").Append(Version.GetVersionString(false));             // game version
            sb.Append("|cfg=").Append(Sha(GraphSerializer.Serialize(cfg)));          // exact resolved config
            return sb.ToString();
        }

        // Prefix on GeneratorPipeline.Compute. Returns false => HIT, skip the whole pipeline.
        static bool ComputePre(GeneratorPipeline __instance, int seed, object masterConfig)
        {
            // Clears everything left over from the previous Compute before anything can return
            // early.
            capWs = null; capHm = null;
            curKey = null; curPath = null; curVerifyRun = false; curLoadedSha = null; curLoadedRenderer = null;
            if (!Enabled.Value) return true;
            try
            {
                var cfg = masterConfig as WorldGenerationConfig;
                if (cfg == null) return true;
                curSeed = seed;
                curKey = BuildKey(seed, cfg);
                string k16;
                // Only the first 16 hex characters (64 bits) go into the file name; the full key
                // is stored inside the file, so a name collision is rejected as a key mismatch.
                using (var s = SHA256.Create()) k16 = Hex(s.ComputeHash(Encoding.UTF8.GetBytes(curKey))).Substring(0, 16);
                var dir = Path.Combine(Paths.CachePath, "RiverheimCache");
                Directory.CreateDirectory(dir);
                var san = "world";
                // Falls back to "world" if the world name cannot be read; San keeps it a legal
                // file name.
                try { san = San(ZNet.World?.m_name ?? "world"); } catch { }
                curPath = Path.Combine(dir, san + "_" + seed + "_" + k16 + ".rhc");
                // Clearing curPath makes ComputePost skip this run, so a disabled key is never
                // rewritten.
                if (File.Exists(curPath + ".bad")) { L.LogWarning("cache key previously failed verification; computing normally"); curPath = null; return true; }
                if (!File.Exists(curPath)) { L.LogMessage("Riverheim cache MISS (" + curPath + "); computing normally, will save"); return true; }

                var sw = Stopwatch.StartNew();
                // ReadFile throws on wrong magic, wrong key, truncation or checksum mismatch; all
                // of these land in the catch below.
                var arr = (object[])GraphSerializer.Deserialize(ReadFile(curPath, curKey, out var sha));
                var ws = (WorldState)arr[0]; var hm = (HeightMap)arr[1];
                var r = MakeRenderer(seed, cfg, ws, hm);
                long loadMs = sw.ElapsedMilliseconds;

                // Verify run: compute normally as well and compare against the loaded data
                if (VerifyEveryLoad.Value || (VerifyFirstLoad.Value && !File.Exists(curPath + ".verified")))
                {
                    // The loaded hash and renderer are kept so ComputePost can compare them after
                    // the pipeline has computed normally.
                    curVerifyRun = true; curLoadedSha = sha; curLoadedRenderer = r;
                    L.LogMessage(string.Format("Riverheim cache loaded in {0}ms; VERIFY run: computing normally too and comparing", loadMs));
                    return true;
                }

                // Puts the loaded renderer into the pipeline's result cache under the name that
                // ComputePost reads with GetResult.
                PutResult(__instance, r);
                L.LogMessage(string.Format("Riverheim cache HIT: loaded world gen from cache in {0}ms (skipped pipeline) {1}", loadMs, curPath));
                // Harmony still runs the postfix when a prefix skips the original, so clearing
                // curPath makes ComputePost return at once.
                curPath = null; // nothing to save for this run
                return false;
            }
            catch (Exception e)
            {
                L.LogWarning("Riverheim cache load failed, computing normally: " + e);
                // Deleting the unreadable file turns the next join into a MISS; curPath stays set,
                // so this run's postfix saves a fresh copy.
                try { if (curPath != null && File.Exists(curPath)) File.Delete(curPath); } catch { }
                curVerifyRun = false; curLoadedRenderer = null;
                return true;
            }
        }

        // Postfix on GeneratorPipeline.Compute for cache misses and verify runs.
        static void ComputePost(GeneratorPipeline __instance, int seed, object masterConfig)
        {
            WorldState ws = null; HeightMap hm = null;
            try
            {
                // A null curPath means caching is off, the key is marked bad, the run was a HIT,
                // or setup failed before a path was built.
                if (curPath == null || !(masterConfig is WorldGenerationConfig cfg)) return;
                ws = capWs; hm = capHm;
                if (ws == null || hm == null) { L.LogWarning("did not capture WorldState/HeightMap; not caching"); return; }
                var real = __instance.GetResult<WorldRenderer>("Rendering/WorldRenderer");

                // Copied into locals because the thread outlives this call and the next ComputePre
                // resets the statics.
                var path = curPath; var key = curKey; var verifyRun = curVerifyRun;
                var loadedSha = curLoadedSha; var loadedR = curLoadedRenderer;
                new Thread(() =>
                {
                    try
                    {
                        var sw = Stopwatch.StartNew();
                        var payload = GraphSerializer.Serialize(new object[] { ws, hm });
                        byte[] sha; using (var s = SHA256.Create()) sha = s.ComputeHash(payload);
                        if (verifyRun)
                        {
                            // Compares the hash of the freshly computed payload with the hash
                            // stored in the loaded file.
                            bool bytesEq = loadedSha != null && sha.SequenceEqual(loadedSha);
                            // The sample comparison runs only when the bytes already match,
                            // because of the short-circuit.
                            bool sampEq = bytesEq && SamplesEqual(real, loadedR, SamplePoints.Value, out var why);
                            if (bytesEq && sampEq)
                            {
                                // The marker holds the current time; from the next join on,
                                // ComputePre takes the HIT path for this file.
                                File.WriteAllText(path + ".verified", DateTime.Now.ToString("o"));
                                L.LogMessage(string.Format("Riverheim cache VERIFIED: computed data byte-identical to cache ({0:0.0} MB) and {1} samples match; future joins use cache", payload.Length / 1048576.0, SamplePoints.Value));
                            }
                            else
                            {
                                // Records which check failed, and the file is deleted, so
                                // ComputePre refuses this key from then on.
                                File.WriteAllText(path + ".bad", "mismatch bytes=" + bytesEq + " samples=" + sampEq);
                                TryDel(path);
                                L.LogError("Riverheim cache verification FAILED (data " + (bytesEq ? "same" : "differs") + "); cache disabled for this key");
                            }
                            return;
                        }
                        // normal miss: prove round-trip, prove cache-built renderer == computed renderer, save
                        var arrRt = (object[])GraphSerializer.Deserialize(payload);
                        // Deserializing and re-serializing must give the same bytes, or the file
                        // would not reproduce what was computed.
                        if (!GraphSerializer.Serialize(arrRt).SequenceEqual(payload)) { L.LogError("round-trip mismatch; not caching"); return; }
                        // Built from the round-tripped objects, the same way a HIT builds it, so
                        // the comparison checks the exact path a later load takes.
                        var built = MakeRenderer(seed, cfg, (WorldState)arrRt[0], (HeightMap)arrRt[1]);
                        // The pipeline's own renderer is the reference; a difference marks the key
                        // bad without writing the file.
                        if (!SamplesEqual(real, built, SamplePoints.Value, out var renderDiff)) { L.LogError("cache-built renderer differs from computed (" + renderDiff + "); not caching"); File.WriteAllText(path + ".bad", renderDiff); return; }
                        WriteFile(path, key, payload, sha);
                        // Runs only after a successful write, so older keys for this world are
                        // removed only once a new file exists.
                        Prune(path);
                        L.LogMessage(string.Format("Riverheim cache SAVED {0:0.0} MB in {1}ms (round-trip + {2} samples OK): {3}", payload.Length / 1048576.0, sw.ElapsedMilliseconds, SamplePoints.Value, path));
                    }
                    catch (Exception e) { L.LogWarning("Riverheim cache save failed (harmless): " + e); }
                })
                { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "RiverheimCacheSave" }.Start();
            }
            catch (Exception e) { L.LogWarning("Riverheim cache post failed (harmless): " + e); }
            finally { capWs = null; capHm = null; }
        }

        static WorldRenderer MakeRenderer(int seed, WorldGenerationConfig cfg, WorldState ws, HeightMap hm)
        {
            // Used by both the HIT path and the save check, so the same seed and config always
            // give the same construction.
            return new WorldRenderer(new RandomDirectory(seed).Sub("Rendering"), cfg.common, cfg.rendering.renderer, ws, hm);
        }

        static void PutResult(GeneratorPipeline p, WorldRenderer r)
        {
            // The pipeline's result cache is reached by reflection through its "cache" field and
            // "Put" method.
            var cache = AccessTools.Field(typeof(GeneratorPipeline), "cache").GetValue(p);
            var put = AccessTools.Method(cache.GetType(), "Put");
            put.Invoke(cache, new object[] { "Rendering/WorldRenderer", r });
        }

        // Compares both renderers at pseudo-random world points; reports the first difference found.
        static bool SamplesEqual(WorldRenderer a, WorldRenderer b, int n, out string why)
        {
            why = null;
            // A fixed seed gives the same sequence of points on every call, so both renderers are
            // probed at identical coordinates.
            var rnd = new Random(12345);
            const double HALF = 10600.0;
            for (int i = 0; i < n; i++)
            {
                // NextDouble lies in [0, 1); times 2 minus 1 gives [-1, 1); times HALF gives each
                // coordinate in [-10600, 10600).
                var p = new Rfloat2((rnd.NextDouble() * 2 - 1) * HALF, (rnd.NextDouble() * 2 - 1) * HALF);
                var va = a.RenderPoint(p); var vb = b.RenderPoint(p);
                // Exact equality is required, so any floating-point drift counts as a mismatch;
                // the message reports only the two heights.
                if (va.biome != vb.biome || va.height != vb.height || va.fertility != vb.fertility ||
                    va.lava != vb.lava || va.snow != vb.snow) { why = "RenderPoint differs at " + p + ": " + va.height + " vs " + vb.height; return false; }
                if (a.GetBiome(p) != b.GetBiome(p)) { why = "GetBiome differs at " + p; return false; }
                if (a.GetForestation(p) != b.GetForestation(p)) { why = "GetForestation differs at " + p; return false; }
            }
            return true;
        }

        static void WriteFile(string path, string key, byte[] payload, byte[] sha)
        {
            // Writing to .tmp and then moving means an interrupted write leaves a stray .tmp,
            // never a partial .rhc.
            var tmp = path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write)) using (var bw = new BinaryWriter(fs))
            {
                // Layout: magic string, key string, Int32 payload length, 32 raw hash bytes, then
                // the payload; ReadFile reads them in this order.
                bw.Write(MAGIC); bw.Write(key);
                bw.Write(payload.Length);
                bw.Write(sha); bw.Write(payload);
            }
            // The old .verified marker is removed because it vouched for the previous file, not
            // this one; File.Move also fails if the target already exists.
            TryDel(path); TryDel(path + ".verified");
            File.Move(tmp, path);
        }
        static byte[] ReadFile(string path, string key, out byte[] sha)
        {
            using (var fs = File.OpenRead(path)) using (var br = new BinaryReader(fs))
            {
                // ReadString reads the same length prefix that BinaryWriter.Write(string) wrote.
                if (br.ReadString() != MAGIC) throw new InvalidDataException("bad magic");
                if (br.ReadString() != key) throw new InvalidDataException("key mismatch");
                int len = br.ReadInt32();
                // The hash was written without a length prefix, so exactly 32 bytes, the SHA256
                // size, are read back.
                sha = br.ReadBytes(32);
                var payload = br.ReadBytes(len);
                if (payload.Length != len) throw new InvalidDataException("truncated");
                // The payload is hashed again and compared with the stored hash; the caller also
                // keeps this hash for verify runs.
                using (var s = SHA256.Create()) if (!s.ComputeHash(payload).SequenceEqual(sha)) throw new InvalidDataException("checksum mismatch");
                return payload;
            }
        }
        static void Prune(string keep)
        {
            try
            {
                var keepName = Path.GetFileName(keep);
                // For "world_123_ABCD.rhc" the prefix is "world_123_"; every file with that prefix
                // not starting with the kept path is deleted, so the kept file's .verified and
                // .bad markers survive.
                var baseName = keepName.Substring(0, keepName.LastIndexOf('_') + 1);
                foreach (var f in Directory.GetFiles(Path.GetDirectoryName(keep), baseName + "*"))
                    if (!f.StartsWith(keep)) TryDel(f);
            }
            catch { }
        }
        /// <summary>
        /// Missing files and delete errors are both ignored.
        /// </summary>
        static void TryDel(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }
        /// <summary>
        /// Replaces each character the platform forbids in file names with '_'; the hex part after
        /// the last '_' contains none, so Prune's split is unaffected.
        /// </summary>
        static string San(string s) { foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_'); return s; }
    }
}
