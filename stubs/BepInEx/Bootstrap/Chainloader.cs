// Stand-in for the BepInEx loader: its start, which registers the given plug-in classes and creates them in dependency order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static ConsoleLogListener console;
        private static DiskLogListener disk;

        // the loaded plug-ins by GUID
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Points the paths at <rootFolder>/BepInEx, logs to the console and to <rootFolder>/BepInEx/LogOutput.log, and
        // creates each plug-in class on its own GameObject, dependencies first. Calling it again starts over in the new
        // root: the plug-in list is emptied and the log file moves (plug-ins created before are left as they are).
        public static void Start(string rootFolder, params Type[] pluginTypes)
        {
            if (rootFolder == null) throw new ArgumentNullException(nameof(rootFolder));
            Paths.SetRoot(rootFolder);
            // the game's data folders sit under its root too
            UnityEngine.Application.dataRoot = Paths.GameRootPath;
            if (console == null)
            {
                console = new ConsoleLogListener();
                BepInEx.Logging.Logger.Listeners.Add(console);
                // the engine's own log goes into the loader's log
                ManualLogSource unityLog = BepInEx.Logging.Logger.CreateLogSource("Unity Log");
                Application.logMessageReceived += (text, stackTrace, type) => unityLog.Log(
                    type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, text);
            }
            if (disk != null)
            {
                BepInEx.Logging.Logger.Listeners.Remove(disk);
                disk.Dispose();
            }
            disk = new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            BepInEx.Logging.Logger.Listeners.Add(disk);
            PluginInfos.Clear();

            BepInEx.Logging.Logger.Log(LogLevel.Message, "Chainloader started in " + Paths.GameRootPath);
            var infos = new List<KeyValuePair<Type, PluginInfo>>();
            foreach (Type t in pluginTypes ?? new Type[0])
            {
                BepInPlugin meta = t?.GetCustomAttribute<BepInPlugin>();
                if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t))
                {
                    BepInEx.Logging.Logger.Log(LogLevel.Warning, "Skipping type " + t + ": not a BaseUnityPlugin with a BepInPlugin attribute");
                    continue;
                }
                if (infos.Any(x => x.Value.Metadata.GUID == meta.GUID))
                {
                    BepInEx.Logging.Logger.Log(LogLevel.Warning, "Skipping [" + meta.Name + "] because a plugin with GUID " + meta.GUID + " is already given");
                    continue;
                }
                infos.Add(new KeyValuePair<Type, PluginInfo>(t, NewPluginInfo(t, meta)));
            }
            BepInEx.Logging.Logger.Log(LogLevel.Info, infos.Count + " plugin" + (infos.Count == 1 ? "" : "s") + " to load");

            int loaded = 0;
            foreach (KeyValuePair<Type, PluginInfo> p in DependencyOrder(infos))
            {
                PluginInfo info = p.Value;
                string[] missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    BepInEx.Logging.Logger.Log(LogLevel.Error, "Could not load [" + info + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }
                BepInEx.Logging.Logger.Log(LogLevel.Info, "Loading [" + info + "]");
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    new GameObject(info.Metadata.Name).AddComponent(p.Key);
                    loaded++;
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    BepInEx.Logging.Logger.Log(LogLevel.Error, "Error loading [" + info + "]: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }
            BepInEx.Logging.Logger.Log(LogLevel.Message, "Chainloader startup complete (" + loaded + " loaded)");
        }

        internal static PluginInfo NewPluginInfo(Type type, BepInPlugin meta) => new PluginInfo
        {
            Metadata = meta,
            Dependencies = type.GetCustomAttributes<BepInDependency>().ToList(),
            TypeName = type.FullName,
            Location = type.Assembly.Location
        };

        // Given order, except that a plug-in comes after the given plug-ins it depends on (hard or soft).
        private static List<KeyValuePair<Type, PluginInfo>> DependencyOrder(List<KeyValuePair<Type, PluginInfo>> infos)
        {
            var byGuid = infos.ToDictionary(x => x.Value.Metadata.GUID);
            var order = new List<KeyValuePair<Type, PluginInfo>>();
            var seen = new HashSet<string>();
            void Visit(KeyValuePair<Type, PluginInfo> p)
            {
                if (!seen.Add(p.Value.Metadata.GUID)) return;
                foreach (BepInDependency d in p.Value.Dependencies)
                    if (byGuid.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep);
                order.Add(p);
            }
            foreach (var p in infos) Visit(p);
            return order;
        }
    }
}
