/*
 * Keeps a per-PC copy of settings changed in-game and writes it back over the loaded config. Bind
 * must run first: it binds the two quick-setup entries, loads the file into vals and subscribes to
 * every SettingChanged of the config file. From then on, each change under a RenderTrim section is
 * stored under a plugin|section|key name and the whole file is rewritten; Spawn Budget sections
 * are stored the same way once Start has enabled them. Start pushes the stored values back into
 * the config, and the applying flag keeps those writes from being recorded again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace RenderTrim
{
    // Settings changed in-game are written to a per-PC file under the Unity persistentDataPath
    // (LocalLow\IronGate\Valheim on Windows) and re-applied after each config load. A server pack
    // update replaces the BepInEx config files next to the plugins, and the pack ships its own
    // defaults, so without this every shared setting reverts.
    // The file is keyed by plugin + config section + key (RenderTrim, SpawnBudget).
    // "ForgetMySettings" removes the remembered values.
    internal static class LocalStore
    {
        internal static ConfigEntry<bool> useLocal, clearLocal;
        private static readonly Dictionary<string, string> vals = new Dictionary<string, string>();
        private static string path;
        /// <summary>
        /// True while ApplyTo writes values, so the SettingChanged events raised by those writes
        /// are not recorded back.
        /// </summary>
        private static bool applying;
        /// <summary>
        /// Spawn Budget changes are recorded only after Start has set this, which happens after
        /// their stored values were re-applied.
        /// </summary>
        private static bool sbHooked;
        private static System.Action<string> log;
        private static ConfigFile rt;

        internal static void Bind(ConfigFile c, System.Action<string> l)
        {
            rt = c; log = l;
            useLocal = c.Bind("0. Quick Setup", "KeepMySettingsOnThisPC", true,
                new ConfigDescription("Remember every setting you change in-game on this PC (in AppData\\LocalLow\\IronGate\\Valheim\\RenderTrim.local.txt) so a server update does not reset it. Off = always use the server pack's values.", null,
                    new ConfigurationManagerAttributes { Order = 97 }));
            clearLocal = c.Bind("0. Quick Setup", "ForgetMySettings", false,
                new ConfigDescription("Tick to delete the remembered settings of this PC (takes effect at next start; the box un-ticks itself).", null,
                    new ConfigurationManagerAttributes { Order = 96 }));
            // A null path turns Load and Save into no-ops, so changes are then kept in memory for
            // this run only.
            try { path = Path.Combine(Application.persistentDataPath, "RenderTrim.local.txt"); } catch { path = null; }
            Load();
            // Clearing writes a file with only the header line. Setting the box back to false
            // raises this handler again, which then returns at once, and Record ignores this key.
            clearLocal.SettingChanged += (s, e) =>
            {
                if (!clearLocal.Value) return;
                vals.Clear();
                Save();
                log("Local settings: forgotten (pack values are used from next start)");
                clearLocal.Value = false;
            };
            c.SettingChanged += (s, e) => OnChanged(e.ChangedSetting);
        }

        // keys written with a full plugin guid are normalized to the short plugin name
        private static void Load()
        {
            vals.Clear();
            if (path == null || !File.Exists(path)) return;
            foreach (var ln in File.ReadAllLines(path))
            {
                int i = ln.IndexOf('=');
                // Lines without '=' or starting with it, and '#' comment lines, are skipped; a
                // repeated key keeps its last value.
                if (i <= 0 || ln.StartsWith("#")) continue;
                // The value is everything after the first '=', so a value may itself contain '='.
                vals[Normalize(ln.Substring(0, i))] = ln.Substring(i + 1);
            }
        }
        private static string Normalize(string k)
        {
            // Example: 'a.b.RenderTrim|Sec|Key' becomes 'rendertrim|Sec|Key'. Keys with no '|' or
            // with any other prefix stay as they are.
            int bar = k.IndexOf('|');
            if (bar <= 0) return k;
            string g = k.Substring(0, bar), rest = k.Substring(bar);
            if (g.EndsWith(".rendertrim", StringComparison.OrdinalIgnoreCase)) return "rendertrim" + rest;
            if (g.EndsWith(".spawnbudget", StringComparison.OrdinalIgnoreCase)) return "spawnbudget" + rest;
            return k;
        }

        private static void Save()
        {
            if (path == null) return;
            try
            {
                var lines = new List<string> { "# RenderTrim per-PC settings (changed in-game). Format: plugin|section|key=value. Delete this file to use the server pack values." };
                foreach (var kv in vals) lines.Add(kv.Key + "=" + kv.Value);
                File.WriteAllLines(path, lines.ToArray());
            }
            catch (Exception e) { log("Local settings save failed: " + e.Message); }
        }

        private static void OnChanged(ConfigEntryBase e)
        {
            if (e == null) return;
            string sec = e.Definition.Section;
            // Spawn Budget entries are stored without their 'Spawn Budget - ' prefix, and ApplyTo
            // adds it back.
            if (sec.StartsWith("Spawn Budget - ", StringComparison.Ordinal))
            { if (sbHooked) Record("spawnbudget", e, sec.Substring("Spawn Budget - ".Length)); }
            else if (ValheimPerformanceFixes.Sections.IsRenderTrim(sec)) Record("rendertrim", e, sec);
        }
        private static void Record(string guid, ConfigEntryBase e, string section)
        {
            // Nothing is recorded while values are being re-applied or while remembering is turned
            // off.
            if (applying || e == null || !useLocal.Value) return;
            ConfigDefinition d = e.Definition;
            // The two quick-setup boxes themselves are never remembered.
            if (section == "0. Quick Setup" && (d.Key == "ForgetMySettings" || d.Key == "KeepMySettingsOnThisPC")) return;
            string v = e.GetSerializedValue();
            string full = guid + "|" + section + "|" + d.Key;
            vals[full] = v;
            Save();
        }
        // returns how many values were re-applied
        private static int ApplyTo(string guid, ConfigFile c, string sectionPrefix = "")
        {
            int n = 0;
            applying = true;
            try
            {
                foreach (var kv in vals)
                {
                    var p = kv.Key.Split('|');
                    // Keys that are not of the form plugin|section|key, or that belong to the
                    // other plugin, are left alone.
                    if (p.Length != 3 || p[0] != guid) continue;
                    var def = new ConfigDefinition(sectionPrefix + p[1], p[2]);
                    // Stored entries that are missing from the current config stay in vals and in
                    // the file.
                    if (!c.ContainsKey(def)) continue;
                    var e = c[def];
                    // Values that are already equal are not set, so the returned count includes
                    // only changed entries.
                    if (e.GetSerializedValue() == kv.Value) continue;
                    try { e.SetSerializedValue(kv.Value); n++; }
                    catch { /* unknown/removed setting */ }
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
                    int t = ApplyTo("rendertrim", rt);
                    int s = 0;
                    if (ValheimPerformanceFixes.PerformanceFixesPlugin.SpawnBudgetLoaded) s = ApplyTo("spawnbudget", rt, "Spawn Budget - ");
                    log("Local settings: " + vals.Count + " remembered, re-applied " + t + " RenderTrim + " + s + " SpawnBudget values (" + path + ")");
                }
                // Set only after the Spawn Budget values were applied; from here on, changes to
                // them are recorded.
                if (!sbHooked && ValheimPerformanceFixes.PerformanceFixesPlugin.SpawnBudgetLoaded) sbHooked = true;
            }
            catch (Exception e) { log("Local settings start failed: " + e.Message); }
        }
    }
}
