// Stand-in for the BepInEx loader: the folders of the game and the loader, under a root the host chooses.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string CachePath { get; private set; }

        // <root>/BepInEx with its config, plugins and cache folders.
        internal static void SetRoot(string rootFolder)
        {
            GameRootPath = Path.GetFullPath(rootFolder);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
            Directory.CreateDirectory(CachePath);
        }
    }
}
