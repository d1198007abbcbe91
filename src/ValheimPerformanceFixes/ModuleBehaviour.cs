using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace ValheimPerformanceFixes
{
    // Base for the module components: config and plugin info come from the main plugin,
    // the logger is named after the module's namespace.
    public abstract class ModuleBehaviour : MonoBehaviour
    {
        private ManualLogSource log;

        public ConfigFile Config => PerformanceFixesPlugin.Instance.Config;

        public PluginInfo Info => PerformanceFixesPlugin.Instance.Info;

        /// <summary>
        /// Each component creates its own log source on first use, named after its namespace, so
        /// one module's classes share a name.
        /// </summary>
        public ManualLogSource Logger => log ?? (log = global::BepInEx.Logging.Logger.CreateLogSource(GetType().Namespace));
    }
}
