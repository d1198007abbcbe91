/*
 * Provides a MonoBehaviour base that exposes the main plugin's config and info together with a
 * lazily created log source, a config migration, and the section-name prefixes of the modules. Run
 * parses every other .cfg file in the BepInEx config folder into section/key/value rows. For each
 * source, it picks the unused file whose "section|key" pairs best match that source's key set. It
 * then rewrites this plugin's config file from the chosen rows, placing the source prefix before
 * each section name, and reloads it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace ValheimPerformanceFixes
{
    public abstract class ModuleBehaviour : MonoBehaviour
    {
        private ManualLogSource _log;

        public ConfigFile Config => PerformanceFixesPlugin.Instance.Config;
        public PluginInfo Info => PerformanceFixesPlugin.Instance.Info;
        /// <summary>
        /// The log source is created on first access and cached in _log, and it is named after the
        /// subclass's namespace.
        /// </summary>
        public ManualLogSource Logger => _log ?? (_log = BepInEx.Logging.Logger.CreateLogSource(GetType().Namespace));
    }

    // One-time migration: settings of the previous standalone plugins are copied from their own
    // config files into this plugin's config file; the old files are left untouched.
    internal static class ConfigMigration
    {
        internal sealed class Source
        {
            public readonly string Module;
            public readonly string Prefix;
            public readonly HashSet<string> Keys;
            public Source(string module, string prefix, string[] keys)
            {
                Module = module;
                Prefix = prefix;
                Keys = new HashSet<string>(keys, System.StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// Files are sorted case-insensitively, and a later file must beat the current best
        /// strictly, so on a tie the alphabetically first file wins. Unreadable files are skipped
        /// silently, and when nothing matches the config file is left untouched.
        /// </summary>
        internal static void Run(ConfigFile cfg, ManualLogSource log, IList<Source> sources)
        {
            try
            {
                string ours = Path.GetFullPath(cfg.ConfigFilePath);
                var files = new List<KeyValuePair<string, List<string[]>>>();
                string[] all = Directory.GetFiles(Paths.ConfigPath, "*.cfg");
                System.Array.Sort(all, System.StringComparer.OrdinalIgnoreCase);
                foreach (var p in all)
                {
                    if (string.Equals(Path.GetFullPath(p), ours, System.StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        var entries = Parse(p);
                        if (entries.Count > 0) files.Add(new KeyValuePair<string, List<string[]>>(p, entries));
                    }
                    catch { }
                }
                var consumed = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                var sb = new StringBuilder();
                sb.AppendLine(
                    "## Settings copied on first run from the old standalone plugin config files.");
                int copiedFiles = 0, copiedEntries = 0;
                foreach (Source src in sources)
                {
                    string bestPath = null;
                    List<string[]> bestEntries = null;
                    int best = 0;
                    // For example, 12 keys require 4 matches, while 5 keys still require 2.
                    int minMatch = System.Math.Max(2, src.Keys.Count / 3);
                    foreach (var f in files)
                    {
                        if (consumed.Contains(f.Key)) continue;
                        int match = 0;
                        foreach (var e in f.Value)
                            if (src.Keys.Contains(e[0] + "|" + e[1])) match++;
                        // good match: enough keys found, and most of the file belongs to this module
                        if (match < minMatch || match * 10 < f.Value.Count * 6 || match <= best) continue;
                        bestPath = f.Key;
                        bestEntries = f.Value;
                        best = match;
                    }
                    if (bestPath == null) continue;
                    // Marked as consumed so one file cannot feed two modules.
                    consumed.Add(bestPath);
                    string section = null;
                    foreach (var e in bestEntries)
                    {
                        // A header is written whenever the section changes in file order, so a
                        // section that appears again later gets a second header.
                        if (e[0] != section)
                        {
                            sb.AppendLine().AppendLine("[" + src.Prefix + e[0] + "]");
                            section = e[0];
                        }
                        sb.AppendLine(e[1] + " = " + e[2]);
                    }
                    copiedFiles++;
                    copiedEntries += bestEntries.Count;
                    log.LogInfo("Config migration: copied " + bestEntries.Count + " settings from " +
                                Path.GetFileName(bestPath) + " (" + src.Module + ")");
                }
                if (copiedEntries == 0)
                {
                    log.LogInfo("Config migration: no old config files found, using defaults");
                    return;
                }
                // Replaces the whole file with the copied rows; Reload then makes the already
                // bound entries read those values.
                File.WriteAllText(cfg.ConfigFilePath, sb.ToString());
                cfg.Reload();
                log.LogInfo("Config migration: " + copiedEntries + " settings from " + copiedFiles +
                            " old file(s) copied into " + Path.GetFileName(cfg.ConfigFilePath) +
                            ". The old files were left untouched and are no longer read.");
            }
            catch (System.Exception e)
            {
                log.LogWarning("Config migration failed, defaults are used: " + e.Message);
            }
        }

        /// <summary>
        /// Splits at the first '=', so values may contain '='. Lines before any section header,
        /// lines without '=' and lines starting with '=' are dropped.
        /// </summary>
        private static List<string[]> Parse(string path)
        {
            var list = new List<string[]>();
            string section = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0 && section != null) list.Add(new string[] { section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim() });
            }
            return list;
        }
    }

    internal static class Sections
    {
        internal const string SB = "Spawn Budget - ";
        internal const string MC = "Minimap Cache - ";
        internal const string DNS = "Optional - DropNSpawn Cache - ";
        internal const string RH = "Optional - Riverheim Cache - ";

        private static readonly string[] Others = { SB, MC, DNS, RH };
        // by exclusion, so items added later default to Render Trim without touching this one
        internal static bool IsRenderTrim(string section)
        {
            foreach (string s in Others) if (section.StartsWith(s, System.StringComparison.Ordinal)) return false;
            return true;
        }
    }
}
