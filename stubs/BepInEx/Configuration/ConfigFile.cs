// Stand-in for the BepInEx loader: a plug-in's .cfg file, read and written as [Section] / Key = Value lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        private readonly object ioLock = new object();
        // set while Bind applies a value read from the file, and while Reload runs
        private bool binding, reloading;

        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        // values read from the file whose setting is not bound (yet); they are written back by Save
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public BepInPlugin OwnerMetadata { get; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description, null));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// BepInEx writes the file at the end of Bind when SaveOnConfigSet is true, so a new
        /// setting shows in the file at once; this stub does not save here.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string text))
                {
                    binding = true;
                    try { entry.SetSerializedValue(text); }
                    finally { binding = false; }
                    OrphanedEntries.Remove(configDefinition);
                }
                // The file is written by Save (or by a later change of a value), not by binding.
                return entry;
            }
        }

        // Reads the file again: bound settings take the file's values (raising SettingChanged where
        // one changes), the other rows are kept as orphaned entries.
        public void Reload()
        {
            // BepInEx raises a ConfigReloaded event once the file has been read; this stub has no
            // such event.
            lock (ioLock)
            {
                OrphanedEntries.Clear();
                reloading = true;
                try
                {
                    string section = "";
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                        if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                        {
                            section = line.Substring(1, line.Length - 2);
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                        string value = line.Substring(eq + 1).Trim();
                        if (Entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                        else OrphanedEntries[def] = value;
                    }
                }
                finally { reloading = false; }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            lock (ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using (var w = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (OwnerMetadata != null)
                    {
                        w.WriteLine("## Settings file was created by plugin " + OwnerMetadata.Name + " v" + OwnerMetadata.Version);
                        w.WriteLine("## Plugin GUID: " + OwnerMetadata.GUID);
                        w.WriteLine();
                    }
                    var rows = Entries.Select(x => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(x.Key, x.Value))
                        .Concat(OrphanedEntries.Keys.Select(k => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(k, null)));
                    foreach (var section in rows.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
                    {
                        w.WriteLine("[" + section.Key + "]");
                        foreach (var row in section.OrderBy(x => x.Key.Key, StringComparer.Ordinal))
                        {
                            w.WriteLine();
                            row.Value?.WriteDescription(w);
                            w.WriteLine(row.Key.Key + " = " + (row.Value != null ? row.Value.GetSerializedValue() : OrphanedEntries[row.Key]));
                        }
                        w.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (binding) return;
            // BepInEx calls each handler separately and logs an exception one throws, then goes
            // on; here a throwing handler stops the later handlers and the save, and the exception
            // reaches the code that set Value.
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !reloading) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (ioLock) return Entries[key]; }
            set => throw new InvalidOperationException("Directly setting a config entry is not supported, use Bind");
        }

        public ICollection<ConfigDefinition> Keys { get { lock (ioLock) return Entries.Keys.ToList(); } }

        public ICollection<ConfigEntryBase> Values { get { lock (ioLock) return Entries.Values.ToList(); } }

        public int Count { get { lock (ioLock) return Entries.Count; } }

        public bool IsReadOnly => false;

        public bool ContainsKey(ConfigDefinition key) { lock (ioLock) return Entries.ContainsKey(key); }

        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { lock (ioLock) return Entries.TryGetValue(key, out value); }

        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).Contains(item); }

        public bool Remove(ConfigDefinition key) { lock (ioLock) return Entries.Remove(key); }

        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).Remove(item); }

        public void Clear() { lock (ioLock) Entries.Clear(); }

        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Directly adding a config entry is not supported, use Bind");

        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);

        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex) { lock (ioLock) ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).CopyTo(array, arrayIndex); }

        // A copy, so settings may be bound or removed while it is walked.
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { lock (ioLock) return Entries.ToList().GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
