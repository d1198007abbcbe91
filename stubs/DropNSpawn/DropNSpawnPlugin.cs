// Stand-in for the DropNSpawn companion plug-in: the plug-in class, which binds its settings, patches the game, starts its
// coordinators and runs their per-frame work.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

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
        internal static ConfigEntry<float> RuntimeWorkMs;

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
            SpawnerManager.Reset();
            RuntimeWorkMs = Config.Bind("General", "RuntimeWorkMsPerFrame", 1f, "Time per frame for the runtime work (synced payloads, snapshots, live reconciles); at least one step a frame.");
            Config.Save();
            var harmony = new Harmony(Info.Metadata.GUID);
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.CreateObject)),
                postfix: new HarmonyMethod(typeof(ObjectDropManager), nameof(ObjectDropManager.ObjectCreated)));
            harmony.Patch(AccessTools.Method(typeof(DungeonGenerator), nameof(DungeonGenerator.Spawn)),
                prefix: new HarmonyMethod(typeof(SpawnerManager), nameof(SpawnerManager.DungeonSpawnPre)),
                finalizer: new HarmonyMethod(typeof(SpawnerManager), nameof(SpawnerManager.DungeonSpawnFin)));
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
