using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ValheimPerformanceFixes
{
    // One time copy of the settings found in the old standalone plugin config files into this plugin's config file,
    // done on the first run (no config file of this plugin yet). Each copied section gets the module's prefix.
    // A file is taken for a module only if its known keys reach a third of the module's keys (at least two) and make up
    // at least 60% of the file's keys; the file with the most hits wins, and every file is used at most once.
    // The old files are never deleted.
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
                Keys = new HashSet<string>(keys, StringComparer.Ordinal);
            }
        }

        internal static void Run(ConfigFile cfg, ManualLogSource log, IList<Source> sources)
        {
            try
            {
                string self = Path.GetFullPath(cfg.ConfigFilePath);

                var files = new List<KeyValuePair<string, List<string[]>>>();
                string[] paths = Directory.GetFiles(Paths.ConfigPath, "*.cfg");
                // Sorted so the choice below does not depend on the order the file system lists
                // files in.
                Array.Sort(paths, StringComparer.OrdinalIgnoreCase);
                foreach (string p in paths)
                {
                    // This plugin's own file is never read as a source.
                    if (string.Equals(Path.GetFullPath(p), self, StringComparison.OrdinalIgnoreCase)) continue;
                    // An unreadable or malformed file is skipped without stopping the others.
                    try
                    {
                        List<string[]> keys = Parse(p);
                        // Files without any key can never match and are dropped here.
                        if (keys.Count > 0) files.Add(new KeyValuePair<string, List<string[]>>(p, keys));
                    }
                    catch { }
                }

                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var body = new StringBuilder();
                body.AppendLine("## Settings copied on first run from the old standalone plugin config files.");
                int copied = 0, copiedFiles = 0;
                // Sources are served in list order, so an earlier module takes a file before a
                // later one can compete for it.
                foreach (Source s in sources)
                {
                    string best = null;
                    List<string[]> bestKeys = null;
                    int bestHits = 0;
                    // Example: a module with 12 keys needs 4 hits; with 4 keys, 4 / 3 is 1, so the
                    // floor of 2 applies.
                    int minHits = Math.Max(2, s.Keys.Count / 3);
                    // Only a strictly higher hit count replaces the best, so on a tie the file
                    // that sorts first wins.
                    foreach (KeyValuePair<string, List<string[]>> f in files)
                    {
                        if (used.Contains(f.Key)) continue;
                        int hits = 0;
                        // Keys are matched as "section|key" with exact case, so sources must list
                        // them in that form with the old section names.
                        foreach (string[] k in f.Value) if (s.Keys.Contains(k[0] + "|" + k[1])) hits++;
                        // hits must reach a third of this module's keys and at least 60% of the file's keys,
                        // which keeps big foreign files out
                        if (hits < minHits || hits * 10 < f.Value.Count * 6 || hits <= bestHits) continue;
                        // Example: a file of 20 keys passes the 60% rule only with 12 or more
                        // hits, since 12 * 10 >= 20 * 6.
                        best = f.Key; bestKeys = f.Value; bestHits = hits;
                    }
                    if (best == null) continue;
                    used.Add(best);
                    string lastSection = null;
                    // Every row of the chosen file is copied, including keys the module does not
                    // know, with its value text unchanged.
                    foreach (string[] k in bestKeys)
                    {
                        // Rows keep file order, so a header is written whenever the section name
                        // changes.
                        if (k[0] != lastSection)
                        {
                            // The prefix keeps sections of different modules apart in the merged
                            // file.
                            body.AppendLine().AppendLine("[" + s.Prefix + k[0] + "]");
                            lastSection = k[0];
                        }
                        body.AppendLine(k[1] + " = " + k[2]);
                    }
                    copiedFiles++; copied += bestKeys.Count;
                    log.LogInfo("Config migration: copied " + bestKeys.Count.ToString() + " settings from " +
                        Path.GetFileName(best) + " (" + s.Module + ")");
                }
                // When nothing matched, nothing is written and the defaults stay.
                if (copied == 0)
                {
                    log.LogInfo("Config migration: no old config files found, using defaults");
                    return;
                }
                // This overwrites this plugin's config file with only the copied settings. Reload
                // then reads them back, and any unlisted entry keeps its default.
                File.WriteAllText(cfg.ConfigFilePath, body.ToString());
                // Reading the written file back lets settings bound afterwards take the copied
                // values instead of defaults.
                cfg.Reload();
                log.LogInfo("Config migration: " + copied.ToString() + " settings from " + copiedFiles.ToString() +
                    " old file(s) copied into " + Path.GetFileName(cfg.ConfigFilePath) +
                    ". The old files were left untouched and are no longer read.");
            }
            catch (Exception e)
            {
                // Any failure here is only logged, so plugin startup goes on.
                log.LogWarning("Config migration failed, defaults are used: " + e.Message);
            }
        }

        // every not-commented key as row of section, key, value
        private static List<string[]> Parse(string path)
        {
            var rows = new List<string[]>();
            string section = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // Only lines starting with '#' are comments; text after a value stays part of that
                // value.
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                // Lines with nothing before '=' and keys above the first section header are
                // ignored.
                if (eq <= 0 || section == null) continue;
                // Only the first '=' splits, so a value may itself contain '='.
                rows.Add(new[] { section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim() });
            }
            return rows;
        }
    }
}
