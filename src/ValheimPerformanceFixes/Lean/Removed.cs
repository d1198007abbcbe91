using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimPerformanceFixes.Lean
{
    // Settings of features that were taken out. Nothing binds them any more, so the loader keeps them
    // as orphaned entries and writes them back on every save; they are dropped here instead.
    internal static class Removed
    {
        private const string SL = "24. Support Lookups";

        internal static int Forget(ConfigFile c)
        {
            if (c == null) return 0;
            // The loader keeps unbound entries in a non-public dictionary; without it nothing is dropped.
            var p = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
            var orphans = p == null ? null : p.GetValue(c, null) as Dictionary<ConfigDefinition, string>;
            if (orphans == null) return 0;
            var gone = new List<ConfigDefinition>();
            // Only the exact section is matched, so RenderTrim's "24. Equipment Visual Updates" stays.
            foreach (var d in orphans.Keys)
                if (d.Section == SL) gone.Add(d);
            // The plug-in's save at the end of Awake then writes the file without them.
            foreach (var d in gone) orphans.Remove(d);
            return gone.Count;
        }
    }
}
