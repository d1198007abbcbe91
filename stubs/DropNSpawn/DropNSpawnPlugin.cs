// Stand-in for the DropNSpawn companion plug-in: the plug-in class, which starts its coordinators and runs their per-frame work.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;

namespace DropNSpawn
{
    [BepInPlugin("sighsorry.DropNSpawn", "DropNSpawn", "1.4.8")]
    public class DropNSpawnPlugin : BaseUnityPlugin
    {
        // what a game-data refresh covers; the stand-in has the object domain only, so All and Object do the same
        public enum ReloadDomain { All = 0, Object = 1 }

        public static DropNSpawnPlugin Instance { get; private set; }
        internal static ManualLogSource Log;

        public PluginRuntimeWorkCoordinator _runtimeWorkCoordinator;
        public PluginReloadCoordinator _reloadCoordinator;

        // refreshes asked for before the prefab tables existed; they run once the tables are there
        private static readonly HashSet<ReloadDomain> deferred = new HashSet<ReloadDomain>();
        private ZNetScene seenScene;
        private ObjectDB seenDb;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            deferred.Clear();
            ObjectDropManager.Reset();
            NetworkPayloadSyncSupport.Reset();
            VneiCompatibility.Reset();
            _runtimeWorkCoordinator = new PluginRuntimeWorkCoordinator(this);
            _reloadCoordinator = new PluginReloadCoordinator(this);
        }

        private void Update()
        {
            // a new scene or object database (world load) brings new prefab tables: refresh against them
            if (ZNetScene.instance != seenScene || ObjectDB.instance != seenDb)
            {
                seenScene = ZNetScene.instance;
                seenDb = ObjectDB.instance;
                if (seenScene != null && seenDb != null) _runtimeWorkCoordinator.QueueGameDataRefresh(ReloadDomain.All, "game data loaded");
            }
            _runtimeWorkCoordinator.ProcessUpdateFrame();
        }

        public static bool IsGameDataRefreshDeferred(ReloadDomain domain) => deferred.Contains(domain) || deferred.Contains(ReloadDomain.All);

        internal static void Defer(ReloadDomain domain) => deferred.Add(domain);

        internal static void ClearDeferred() => deferred.Clear();
    }
}
