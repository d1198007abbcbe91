/*
 * Keeps a per-machine copy of changed settings in a text file and writes them back over the
 * shipped values at start. Bind loads the file into the shared vals dictionary and hooks
 * SettingChanged, so each later change flows through OnChanged and Record into vals and a full
 * rewrite of the file. Start must run after Bind: it pushes the stored values into the config
 * through ApplyTo, with the applying flag keeping those writes from being recorded again. Only
 * after that does it enable recording of SpawnBudget sections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace RenderTrim
{
    // Per-PC Configuration Manager settings. The modpack ships its OWN BepInEx.cfg (these
    // DLLs live inside it), so a pack update resets every in-game tweak. Any setting changed
    // while "KeepMySettingsOnThisPC" is on is remembered in <persistentDataPath>\RenderTrim.
    // local.txt and re-applied at client start. Delete the file to fall back to the pack's
    // values after the next update. SpawnBudget settings are captured once SpawnBudget is loaded.
    internal static class LocalStore
    {
        internal static ConfigEntry<bool> useLocal, clearLocal;
        static string path;
        /// <summary>
        /// Keys have the form plugin|section|key, with the plugin part reduced to rendertrim or
        /// spawnbudget; values are serialized config strings.
        /// </summary>
        static readonly Dictionary<string, string> vals = new Dictionary<string, string>();
        static bool applying, sbHooked;
        static Action<string> log;
        static ConfigFile rt;

        internal static void Bind(ConfigFile c, Action<string> l)
        {
            rt = c; log = l;
            useLocal = c.Bind("0. Quick Setup", "KeepMySettingsOnThisPC", true,
                new ConfigDescription("Remember every setting you change in-game on this PC (in AppData\\LocalLow\\IronGate\\Valheim\\RenderTrim.local.txt) so a server update does not reset it. Off = always use the server pack's values.",
                    null, new ConfigurationManagerAttributes { Order = 97 }));
            clearLocal = c.Bind("0. Quick Setup", "ForgetMySettings", false,
                new ConfigDescription("Tick to delete the remembered settings of this PC (takes effect at next start; the box un-ticks itself).",
                    null, new ConfigurationManagerAttributes { Order = 96 }));
            try { path = Path.Combine(Application.persistentDataPath, "RenderTrim.local.txt"); }
            catch { path = null; }
            Load();
            clearLocal.SettingChanged += (s, e) =>
            {
                // Setting the value back to false below raises this event again, which returns
                // here; Record also skips this key, so the untick is not stored.
                if (!clearLocal.Value) return;
                // Saving the emptied dictionary leaves a file holding only its header line.
                vals.Clear(); Save();
                log("Local settings: forgotten (pack values are used from next start)");
                clearLocal.Value = false;
            };
            c.SettingChanged += (s, e) => OnChanged(e.ChangedSetting);
        }

        static void Load()
        {
            vals.Clear();
            if (path == null || !File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path))
            {
                int i = line.IndexOf('=');
                // Lines split at the first =, so values may contain =; comment lines and lines
                // without a key are skipped, and a later duplicate key overwrites an earlier one.
                if (i > 0 && !line.StartsWith("#")) vals[Normalize(line.Substring(0, i))] = line.Substring(i + 1);
            }
        }

        // Keys whose plugin part is a full plugin guid ending in ".rendertrim" or ".spawnbudget"
        // are mapped to the short ids used when storing.
        static string Normalize(string k)
        {
            int b = k.IndexOf('|');
            // With no bar, or a bar at position 0, the key is returned unchanged; for example
            // com.x.spawnbudget|S|K becomes spawnbudget|S|K.
            if (b <= 0) return k;
            string id = k.Substring(0, b), rest = k.Substring(b);
            if (id.EndsWith(".rendertrim", StringComparison.OrdinalIgnoreCase)) return "rendertrim" + rest;
            if (id.EndsWith(".spawnbudget", StringComparison.OrdinalIgnoreCase)) return "spawnbudget" + rest;
            return k;
        }

        static void Save()
        {
            if (path == null) return;
            try
            {
                var lines = new List<string> { "# RenderTrim per-PC settings (changed in-game). Format: plugin|section|key=value. Delete this file to use the server pack values." };
                foreach (var kv in vals) lines.Add(kv.Key + "=" + kv.Value);
                // The whole file is rewritten from vals on every save.
                File.WriteAllLines(path, lines.ToArray());
            }
            catch (Exception e) { log("Local settings save failed: " + e.Message); }
        }

        static void OnChanged(ConfigEntryBase e)
        {
            if (e == null) return;
            string sec = e.Definition.Section;
            // SpawnBudget entries live in this same config under a section prefix, which is
            // stripped before storing and added back by ApplyTo; they are ignored until Start sets
            // sbHooked.
            if (sec.StartsWith(ValheimPerformanceFixes.Sections.SB, StringComparison.Ordinal))
            {
                if (!sbHooked) return;
                Record("spawnbudget", e, sec.Substring(ValheimPerformanceFixes.Sections.SB.Length));
            }
            else if (ValheimPerformanceFixes.Sections.IsRenderTrim(sec)) Record("rendertrim", e, sec);
        }

        static void Record(string guid, ConfigEntryBase e, string section)
        {
            // applying keeps the writes made by ApplyTo from being stored again; with the keep
            // option off, nothing is recorded.
            if (applying || e == null || !useLocal.Value) return;
            ConfigDefinition d = e.Definition;
            if (section == "0. Quick Setup" && (d.Key == "ForgetMySettings" || d.Key == "KeepMySettingsOnThisPC")) return;
            vals[guid + "|" + section + "|" + d.Key] = e.GetSerializedValue();
            Save();
        }

        static int ApplyTo(string guid, ConfigFile c, string sectionPrefix = "")
        {
            int n = 0;
            applying = true;
            try
            {
                foreach (var kv in vals)
                {
                    var parts = kv.Key.Split('|');
                    // Keys that do not split into exactly three parts, such as ones whose section
                    // or key contains a bar, are skipped.
                    if (parts.Length != 3 || parts[0] != guid) continue;
                    var cd = new ConfigDefinition(sectionPrefix + parts[1], parts[2]);
                    if (!c.ContainsKey(cd)) continue;
                    var entry = c[cd];
                    // Only values that differ are set, and a value that fails to apply is skipped
                    // without counting toward the returned total.
                    if (entry.GetSerializedValue() == kv.Value) continue;
                    try { entry.SetSerializedValue(kv.Value); n++; } catch { }
                }
            }
            finally { applying = false; }
            return n;
        }

        internal static void Start()
        {
            try
            {
                if (useLocal.Value)
                {
                    int a = ApplyTo("rendertrim", rt);
                    int s = 0;
                    if (ValheimPerformanceFixes.PerformanceFixesPlugin.SpawnBudgetLoaded) s = ApplyTo("spawnbudget", rt, ValheimPerformanceFixes.Sections.SB);
                    log("Local settings: " + vals.Count + " remembered, re-applied " + a + " RenderTrim + " + s + " SpawnBudget values (" + path + ")");
                }
                // sbHooked is set after the apply, so SpawnBudget changes are recorded only from
                // this point on.
                if (!sbHooked && ValheimPerformanceFixes.PerformanceFixesPlugin.SpawnBudgetLoaded) { sbHooked = true; }
            }
            catch (Exception e) { log("Local settings start failed: " + e.Message); }
        }
    }
}
