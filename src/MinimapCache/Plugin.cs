/*
 * Redirects Valheim's minimap texture cache into a per-world directory whose name hashes the world
 * name, seed, game version and worldgen-related plugins with their configs, so a map generated
 * once can be reloaded on later joins. A prefix on Minimap.Update builds that key once per Minimap
 * after the world is ready, may copy in a complete older cache, and rewrites the Minimap's cache
 * path fields. It also sets the shared statics usingOurDir and ourDir, which the other patches
 * read. Around TryLoadMinimapTextureData a prefix and finalizer overwrite the world version for
 * the load and restore it afterwards, while the generate and save patches only time and verify.
 * MissReason is the common test of whether a directory holds a usable cache.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValheimPerformanceFixes;

namespace MinimapCache
{
    // Cache dir is <Application.persistentDataPath>\MinimapCache (outside the BepInEx tree): survives
    // profile resyncs, is warmed once, and is shared by every login on this machine.
    public class Plugin : ModuleBehaviour
    {
        private static ManualLogSource L;
        /// <summary>
        /// The four files a directory must hold, all non-empty and with a matching meta seed, to
        /// count as a hit; also the set copied during migration.
        /// </summary>
        private static readonly string[] Files = { "cacheMinimapMask", "cacheMinimapBiome", "cacheMinimapHeight", "cacheMinimapMeta" };
        /// <summary>
        /// Last Minimap that Pre set up, compared by reference, so a new Minimap instance triggers
        /// setup again.
        /// </summary>
        private static Minimap done;
        /// <summary>
        /// True only after Pre has pointed the current Minimap at ourDir; the load, generate and
        /// save patches stay silent or passive while it is false.
        /// </summary>
        private static bool usingOurDir;
        private static string ourDir;
        /// <summary>
        /// Plain-text key that was hashed into the directory name; written to key.txt after a
        /// complete save so verbose logging can show what other directories were keyed on.
        /// </summary>
        private static string keyStr;
        private static ConfigEntry<bool> BypassVer, Migrate, Verbose;
        private static ConfigEntry<string> Root;
        /// <summary>
        /// World version overwritten by TryPre, kept so TryFin can put it back; null means there is
        /// nothing to restore.
        /// </summary>
        private static Version.World? savedVer = null;
        /// <summary>
        /// Times the cache load from TryPre to TryFin; gsw below times GenerateWorldMap.
        /// </summary>
        private static readonly Stopwatch sw = new Stopwatch();
        private static readonly Stopwatch gsw = new Stopwatch();

        private void Awake()
        {
            L = Logger;
            BypassVer = Config.Bind("Minimap Cache - General", "BypassClientWorldVersionCheck", true,
                "Vanilla rejects the minimap cache when ZNet.World.m_worldVersion != current world version. On a dedicated-server client that value is 0, so the cache NEVER hits and the minimap is regenerated (~11 s) every join. When true, the check is bypassed only while loading from this mod's own keyed cache dir (key = world name+seed+game version+worldgen mods+their configs).");
            Root = Config.Bind("Minimap Cache - General", "CacheRoot", "",
                "1.1.1: folder that holds the keyed cache dirs. Empty = <Valheim persistent data>\\MinimapCache (LocalLow\\IronGate\\Valheim\\MinimapCache), which the modpack launcher does not wipe. Do NOT point it inside the the modpack launcher BepInEx folder: that is re-synced every launch (the cause of the 1.1.0 miss on every join).");
            Migrate = Config.Bind("Minimap Cache - General", "MigrateOldCache", true,
                "1.1.1: if the new dir is empty, copy a complete 1.1.0 cache (BepInEx\\cache\\MinimapCache\\<world>_*) for the same world and seed into it.");
            Verbose = Config.Bind("Minimap Cache - Diagnostics", "LogKeyDetails", true,
                "1.1.1: log the full cache key and the other cache dirs found for this world (to spot key drift).");
            // Each patch has its own try, so a missing target disables only that feature; the
            // Update prefix is the one the rest depend on, because without it usingOurDir never
            // becomes true.
            var h = new Harmony("vpf.ValheimPerformanceFixes.MinimapCache");
            try { h.Patch(AccessTools.DeclaredMethod(typeof(Minimap), "Update"), prefix: new HarmonyMethod(typeof(Plugin), nameof(Pre))); }
            catch (Exception e) { L.LogError("patch failed: " + e.Message); }
            try
            {
                var tryLoad = AccessTools.DeclaredMethod(typeof(Minimap), "TryLoadMinimapTextureData");
                if (tryLoad != null)
                    h.Patch(tryLoad, prefix: new HarmonyMethod(typeof(Plugin), nameof(TryPre)),
                            finalizer: new HarmonyMethod(typeof(Plugin), nameof(TryFin)));
                else L.LogWarning("TryLoadMinimapTextureData not found; version bypass inactive");
            } catch (Exception e) { L.LogError("version-bypass patch failed: " + e.Message); }
            try
            {
                h.Patch(AccessTools.DeclaredMethod(typeof(Minimap), "GenerateWorldMap"),
                        prefix: new HarmonyMethod(typeof(Plugin), nameof(GenPre)),
                        postfix: new HarmonyMethod(typeof(Plugin), nameof(GenPost)));
            } catch (Exception e) { L.LogWarning("generate timing patch failed: " + e.Message); }
            try
            {
                h.Patch(AccessTools.DeclaredMethod(typeof(Minimap), "SaveMapTextureDataToDisk"),
                        postfix: new HarmonyMethod(typeof(Plugin), nameof(SavePost)));
            } catch (Exception e) { L.LogWarning("save verify patch failed: " + e.Message); }
            SaveFix.Init(Config, h, L);
        }

        private void Update()
        {
            // Exceptions from SaveFix.Tick are swallowed so they cannot break this component's
            // per-frame Update.
            try { SaveFix.Tick(); } catch { }
        }

        private static void TryPre()
        {
            // Cleared first so a value left from an earlier load is never written back by TryFin.
            savedVer = null; sw.Restart();
            try
            {
                // The bypass applies only when loading from this mod's keyed dir and the option is
                // on; the vanilla path keeps its own check.
                if (!usingOurDir || !BypassVer.Value || ZNet.World == null) return;
                Version.World correct = (Version.World)42;
                // Rewrites only on a mismatch, so savedVer stays null and TryFin restores nothing
                // when the version already matches.
                if (ZNet.World.m_worldVersion != correct)
                {
                    savedVer = ZNet.World.m_worldVersion;
                    ZNet.World.m_worldVersion = correct;
                    L.LogInfo("bypassing client worldVersion check (" + savedVer + " -> " + correct + ") for cached minimap");
                }
            }
            catch (Exception ex) { L.LogWarning("bypass skipped: " + ex.Message); }
        }
        /// <summary>
        /// Runs after TryLoadMinimapTextureData whether it returned or threw; returning __exception
        /// unchanged keeps the original outcome, so this only restores state and logs the hit or
        /// miss.
        /// </summary>
        private static System.Exception TryFin(System.Exception __exception, bool __result)
        {
            // Restored before logging so the world version is put back even if the log line fails.
            try { if (savedVer != null && ZNet.World != null) ZNet.World.m_worldVersion = savedVer.Value; } catch { }
            if (usingOurDir)
                L.LogMessage("Minimap cache " +
                    (__result ? "HIT: loaded in " + sw.ElapsedMilliseconds + " ms (skipped regeneration)"
                              : "MISS at load: " + MissReason(ourDir) + "; vanilla will regenerate") +
                    (__exception != null ? " (exception " + __exception.Message + ")" : ""));
            savedVer = null;
            return __exception;
        }
        private static void GenPre() { gsw.Restart(); }
        /// <summary>
        /// Reads FileHelpers.LocalStorageSupport by reflection, trying a property and then a field;
        /// fhMode stays -1 when neither is found or the conversion throws.
        /// </summary>
        private static void GenPost()
        {
            if (!usingOurDir) return;
            int fhMode = -1;
            try
            {
                object v = AccessTools.Property(AccessTools.TypeByName("FileHelpers"), "LocalStorageSupport")?.GetValue(null)
                           ?? AccessTools.Field(AccessTools.TypeByName("FileHelpers"), "LocalStorageSupport")?.GetValue(null)
                           ?? -1;
                fhMode = Convert.ToInt32(v);
            }
            catch { }
            // Only the value 2 is reported as saved; any other value is logged as vanilla skipping
            // the save.
            L.LogMessage("Minimap regenerated in " + gsw.ElapsedMilliseconds + " ms" +
                (fhMode == 2 ? " (saved to " + ourDir + ")"
                             : " but vanilla did NOT save it: FileHelpers.LocalStorageSupport=" + fhMode + " (needs 2)"));
        }
        private static void SavePost()
        {
            if (!usingOurDir) return;
            try
            {
                // Reruns the same completeness check after vanilla's save to confirm all four
                // files were written and the meta is consistent.
                string why = MissReason(ourDir);
                if (why == null)
                {
                    // key.txt is written only after a complete save, so its presence marks a
                    // directory this mod populated successfully.
                    File.WriteAllText(ourDir + "key.txt", keyStr);
                    L.LogMessage("Minimap cache SAVED: " + string.Join(", ", Files.Select(f => f + "=" + new FileInfo(ourDir + f).Length)));
                }
                else L.LogWarning("Minimap cache save FAILED/incomplete (" + why + ") in " + ourDir + " (see vanilla SaveMapTextureDataToDisk error above)");
            }
            catch (Exception e) { L.LogWarning("save verify failed: " + e.Message); }
        }

        /// <summary>
        /// Returns null for a usable cache, otherwise a readable reason; any IO exception becomes a
        /// "check failed" reason instead of propagating. dir must end with a separator because file
        /// names are concatenated onto it. Example: if only cacheMinimapMeta is absent,
        /// missing.Count is 1 of 4, giving "missing cacheMinimapMeta (incomplete save)".
        /// </summary>
        private static string MissReason(string dir)
        {
            try
            {
                var missing = Files.Where(f => !File.Exists(dir + f)).ToList();
                if (missing.Count == Files.Length) return "no cache files in dir (first join with this key, or the dir was wiped)";
                if (missing.Count > 0) return "missing " + string.Join(",", missing) + " (incomplete save)";
                byte[] meta = File.ReadAllBytes(dir + "cacheMinimapMeta");
                if (meta.Length < 8) return "meta file truncated (" + meta.Length + " bytes)";
                // Two 32-bit integers are read from the meta file: the seed at offset 0 and a
                // format version at offset 4.
                int seed = BitConverter.ToInt32(meta, 0), ver = BitConverter.ToInt32(meta, 4);
                if (ZNet.World != null && seed != ZNet.World.m_seed) return "meta seed " + seed + " != world seed " + ZNet.World.m_seed;
                if (ver != 1) return "meta version " + ver + " != 1";
                // With the bypass off, a client world version that differs from the value TryPre
                // would write is reported as a miss, since TryPre leaves it alone.
                if (ZNet.World != null && !BypassVer.Value && ZNet.World.m_worldVersion != (Version.World)42)
                    return "client worldVersion " + ZNet.World.m_worldVersion + " (BypassClientWorldVersionCheck is off)";
                // Emptiness is checked last, after existence and meta content have passed.
                foreach (string f in Files) if (new FileInfo(dir + f).Length == 0) return f + " is empty";
                return null;
            }
            catch (Exception e) { return "check failed: " + e.Message; }
        }

        // worldgen mod cfg, comments stripped, first 12 hex of SHA1
        private static string CfgHash(string path)
        {
            // A missing config yields the fixed token "nocfg", so the key stays stable and still
            // distinguishes a plugin having no config.
            if (!File.Exists(path)) return "nocfg";
            var sb = new StringBuilder();
            foreach (var ln in File.ReadAllLines(path))
            {
                string t = ln.Trim();
                // Lines are trimmed before hashing, so indentation and blank-line edits do not
                // change the hash while value edits do.
                if (t.Length == 0 || t.StartsWith("#") || t.StartsWith(";")) continue;
                sb.Append(t).Append('\n');
            }
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", "").Substring(0, 12);
        }

        private static void Pre(Minimap __instance)
        {
            // done holds the Minimap set up once its world is ready, so the setup and key hashing run
            // at most once per Minimap (each world joined has its own) even though Update fires every frame.
            if (done == __instance) return;
            try
            {
                var t = Traverse.Create(__instance);
                // Returns before setting done while the world or generator is not ready yet, so
                // the check repeats on the next frame; an already generated map is also left
                // alone.
                if (t.Field<bool>("m_hasGenerated").Value || WorldGenerator.instance == null || ZNet.World == null) return;
                // done is set before the remaining work, so an exception further on stops retries
                // for this Minimap and the catch logs it as disabled for the session.
                done = __instance; usingOurDir = false;
                string current = t.Field<string>("m_cachedMinimapMaskTexturePath").Value;
                // When vanilla already points at an existing cache file it is left in charge, and
                // usingOurDir stays false.
                if (!string.IsNullOrEmpty(current) && File.Exists(current))
                { L.LogMessage("vanilla cache path already set and present (" + current + "); leaving it to vanilla"); return; }

                var sb = new StringBuilder();
                sb.Append(ZNet.World.m_name).Append('|').Append(ZNet.World.m_seed).Append('|').Append(Version.GetVersionString(false));
                // Plugins are sorted by GUID ordinally so the key does not depend on load order.
                foreach (var p in Chainloader.PluginInfos.Values.OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal))
                {
                    string g = p.Metadata.GUID.ToLowerInvariant();
                    // The cache mods themselves are skipped before the worldgen substring test, so
                    // their own version or config changes never change the key.
                    if (g.Contains("riverheimcache") || g.Contains("minimapcache")) continue;
                    // Each matching plugin appends "|GUID@version#cfghash", so changing its
                    // version or config values produces a new directory.
                    if (g.Contains("riverheim") || g.Contains("worldgen") || g.Contains("expandworld") ||
                        g.Contains("betterbiome") || g.Contains("customseed"))
                        sb.Append('|').Append(p.Metadata.GUID).Append('@').Append(p.Metadata.Version)
                          .Append('#').Append(CfgHash(Path.Combine(Paths.ConfigPath, p.Metadata.GUID + ".cfg")));
                }
                keyStr = sb.ToString();
                // The first 16 hex characters (8 bytes) of the SHA1 of keyStr form the directory
                // suffix.
                string hex; using (var sha = SHA1.Create()) hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(keyStr))).Replace("-", "").Substring(0, 16);

                string root = Root.Value.Trim();
                if (root.Length == 0) root = Path.Combine(Application.persistentDataPath, "MinimapCache");
                // The world name with invalid file-name characters replaced; this prefix also
                // selects sibling directories for migration and verbose logging.
                string prefix = Safe(ZNet.World.m_name) + "_";
                string dir = Path.Combine(root, prefix + hex) + Path.DirectorySeparatorChar;
                Directory.CreateDirectory(dir);

                string miss = MissReason(dir);
                // Migration is tried only when the new directory is not already usable.
                if (miss != null && Migrate.Value)
                {
                    try
                    {
                        string oldRoot = Path.Combine(BepInEx.Paths.CachePath, "MinimapCache");
                        if (Directory.Exists(oldRoot))
                        {
                            // Candidates are visited newest first; MissReason rejects incomplete
                            // ones and those whose meta seed differs from the current world, and
                            // the first that passes is copied over the new files before the loop
                            // stops.
                            foreach (string d in Directory.GetDirectories(oldRoot, prefix + "*").OrderByDescending(Directory.GetLastWriteTimeUtc))
                            {
                                string od = d + Path.DirectorySeparatorChar;
                                if (MissReason(od) != null) continue;
                                foreach (string f in Files) File.Copy(od + f, dir + f, true);
                                L.LogMessage("migrated 1.1.0 cache " + d + " -> " + dir +
                                    " (same world+seed; worldgen cfg drift since then would show as wrong terrain colours: delete the dir to force a rebuild)");
                                // Rechecked so the expected hit or miss logged below reflects the
                                // migrated files.
                                miss = MissReason(dir);
                                break;
                            }
                        }
                    }
                    catch (Exception ex) { L.LogWarning("migration skipped: " + ex.Message); }
                }

                // The save directory and four cache paths on the Minimap are replaced; the file
                // names match Files, so MissReason checks the same files vanilla loads and saves.
                t.Field("m_saveDirectory").SetValue(dir);
                t.Field("m_cachedMinimapMaskTexturePath").SetValue(dir + "cacheMinimapMask");
                t.Field("m_cachedMinimapBiomeTexturePath").SetValue(dir + "cacheMinimapBiome");
                t.Field("m_cachedMinimapHeightTexturePath").SetValue(dir + "cacheMinimapHeight");
                t.Field("m_cachedMinimapMetaPath").SetValue(dir + "cacheMinimapMeta");
                usingOurDir = true; ourDir = dir;
                L.LogMessage("Minimap cache " + (miss == null ? "HIT expected" : "MISS expected: " + miss) + " dir=" + dir);
                if (Verbose.Value)
                {
                    L.LogInfo("Minimap cache key=" + keyStr);
                    try
                    {
                        // Other directories sharing this world prefix, excluding this one by
                        // comparing paths with trailing separators trimmed and case ignored; each
                        // is logged with its write time and stored key when key.txt exists.
                        var dirs = Directory.GetDirectories(root, prefix + "*").Where(d => !d.TrimEnd('\\', '/').Equals(dir.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)).ToList();
                        if (dirs.Count > 0)
                            L.LogInfo("other cache dirs for this world (key drift if they are recent): " + string.Join(" ; ", dirs.Select(d => Path.GetFileName(d) + " " + Directory.GetLastWriteTime(d).ToString("yyyy-MM-dd HH:mm") + (File.Exists(Path.Combine(d, "key.txt")) ? " key=" + File.ReadAllText(Path.Combine(d, "key.txt")) : ""))));
                    }
                    catch { }
                }
            }
            catch (Exception ex) { L.LogWarning("MinimapCache disabled this session: " + ex.Message); }
        }
        /// <summary>
        /// Replaces every character that is invalid in file names with '_'.
        /// </summary>
        private static string Safe(string s) { foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_'); return s; }
    }
}
