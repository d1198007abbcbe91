/*
 * Maps config sections to modules by prefix, and when the plugin wakes it starts the modules.
 * Awake first sets Instance and Log, then copies old standalone config files only when this
 * plugin's config file does not exist yet. After that it binds Overlap and adds each module as a
 * component on the plugin's own GameObject. The two optional modules start only when their
 * companion plugin is loaded, and any module is skipped when its old standalone plugin is present.
 * WorldLoad and Lean are started last, each inside its own try block, and the config is then
 * saved.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimPerformanceFixes
{
    // Config section prefixes of the modules; RenderTrim uses the unprefixed sections.
    internal static class Sections
    {
        /// <summary>
        /// These strings match the prefixes given to OldConfigs, so migrated sections come back
        /// under these same prefixes.
        /// </summary>
        internal const string SB = "Spawn Budget - ";
        internal const string MC = "Minimap Cache - ";
        internal const string DNS = "Optional - DropNSpawn Cache - ";
        internal const string RH = "Optional - Riverheim Cache - ";

        private static readonly string[] Others = { SB, MC, DNS, RH };

        internal static bool IsRenderTrim(string section)
        {
            // The match is ordinal and case-sensitive, so "Spawn Budget - Limits" gives false,
            // while "General" or any other unprefixed section gives true.
            foreach (string prefix in Others)
                if (section.StartsWith(prefix, StringComparison.Ordinal))
                    return false;
            return true;
        }
    }

    [BepInPlugin(GUID, NAME + " (build " + BUILD + ")", VERSION)]
    [BepInDependency("com.Skarif.ValheimPerformanceOverhaul_WATER", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(DropNSpawnGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(RiverheimGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class PerformanceFixesPlugin : BaseUnityPlugin
    {
        public const string GUID = "vpf.ValheimPerformanceFixes";
        public const string NAME = "Valheim Performance Fixes";
        public const string VERSION = "2.2.1";
        public const string BUILD = "2.2.1";
        /// <summary>
        /// These GUIDs are checked in Chainloader.PluginInfos, and they are also soft dependencies,
        /// so BepInEx loads those plugins first when they are installed.
        /// </summary>
        private const string DropNSpawnGuid = "sighsorry.DropNSpawn";
        private const string RiverheimGuid = "dev.gurebu.riverheim.stable";

        // old standalone config files and the module and section prefix they are copied into
        private static readonly ConfigMigration.Source[] OldConfigs =
        {
            new ConfigMigration.Source("RenderTrim", "", Signatures.RenderTrim),
            new ConfigMigration.Source("SpawnBudget", "Spawn Budget - ", Signatures.SpawnBudget),
            new ConfigMigration.Source("MinimapCache", "Minimap Cache - ", Signatures.MinimapCache),
            new ConfigMigration.Source("DropNSpawnCache", "Optional - DropNSpawn Cache - ", Signatures.DropNSpawnCache),
            new ConfigMigration.Source("RiverheimCache", "Optional - Riverheim Cache - ", Signatures.RiverheimCache),
        };

        /// <summary>
        /// ModuleBehaviour reads Config and Info through this field, so Awake assigns it before
        /// adding any module.
        /// </summary>
        internal static PerformanceFixesPlugin Instance;
        internal static ManualLogSource Log;
        // whether the SpawnBudget module was started
        internal static bool SpawnBudgetLoaded;

        private void Awake()
        {
            Instance = this;
            Log = global::BepInEx.Logging.Logger.CreateLogSource(NAME);
            Log.LogInfo(NAME + " " + BUILD + " (plugin version " + VERSION + ")");

            // Migration runs only when no config file exists yet; the Config.Save at the end of
            // Awake writes the file, so later starts skip this step.
            if (!System.IO.File.Exists(Config.ConfigFilePath))
                ConfigMigration.Run(Config, Log, OldConfigs);

            Overlap.Bind(Config);

            // The optional modules are only started when their companion plugin is loaded.
            if (Chainloader.PluginInfos.ContainsKey(DropNSpawnGuid)) AddDropNSpawnCache();
            else Log.LogInfo("Optional module DropNSpawn Cache is off: DropNSpawn (" + DropNSpawnGuid + ") is not loaded.");

            // Modules are added in this order, each on this plugin's own GameObject.
            Add<MinimapCache.Plugin>("Minimap Cache + Save Hitch Fix", "MinimapCache");
            Add<RenderTrim.Plugin>("RenderTrim", "RenderTrim");

            if (Chainloader.PluginInfos.ContainsKey(RiverheimGuid)) AddRiverheimCache();
            else Log.LogInfo("Optional module Riverheim Cache is off: Riverheim (" + RiverheimGuid + ") is not loaded.");

            // This is false when the module was skipped because of an old standalone plugin or
            // when AddComponent threw.
            SpawnBudgetLoaded = Add<SpawnBudget.Plugin>("SpawnBudget", "SpawnBudget");
            // Each init has its own try block, so a failure is logged and does not stop the other
            // init or the final save.
            try
            {
                WorldLoad.WorldLoad.Init(Config, s => Log.LogInfo(s));
            }
            catch (Exception e) { Log.LogError("World loading fixes failed to start: " + e); }
            try
            {
                Lean.Lean.Init(Config, s => Log.LogInfo(s));
            }
            catch (Exception e) { Log.LogError("lean fixes failed to start: " + e); }

            // The save comes after every module start, including failed ones.
            Config.Save();
        }

        // An old standalone plugin of the same module still installed would apply the module twice, so the module is skipped then.
        private bool Add<T>(string module, string oldName) where T : Component
        {
            // A skipped module gives false, the same result as a failed start.
            if (StandaloneLoaded(oldName))
            {
                Log.LogWarning(module + " module is off because the old standalone " + oldName +
                               " plugin is still installed. Remove the old DLL.");
                return false;
            }
            // An exception from adding the component is logged and gives false instead of stopping
            // Awake.
            try { gameObject.AddComponent<T>(); return true; }
            catch (Exception e) { Log.LogError(module + " module failed to start: " + e); return false; }
        }

        private static bool StandaloneLoaded(string oldName)
        {
            if (oldName == null) return false;
            // Plugins are matched by metadata Name, and this plugin's own GUID is excluded so it
            // never counts itself: a "RenderTrim" plugin with another GUID gives true.
            foreach (PluginInfo p in Chainloader.PluginInfos.Values)
                if (p.Metadata.Name == oldName && p.Metadata.GUID != GUID)
                    return true;
            return false;
        }

        // Kept in separate non-inlined methods so the optional module's types are only loaded when its companion plugin is present.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void AddDropNSpawnCache() => Add<DropNSpawnCache.Plugin>("DropNSpawn Cache", "DropNSpawnCache");

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void AddRiverheimCache() => Add<RiverheimCache.Plugin>("Riverheim Cache", "RiverheimCache");
    }
}
