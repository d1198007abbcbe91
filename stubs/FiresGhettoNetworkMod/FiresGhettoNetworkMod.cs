// Stand-in for FiresGhettoNetworkMod (FGN): the plug-in class with its settings; its Awake applies its patches under its GUID.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace FiresGhettoNetworkMod
{
    [BepInPlugin(GUID, "FiresGhettoNetworkMod", "1.0.0")]
    public class FiresGhettoNetworkMod : BaseUnityPlugin
    {
        public const string GUID = "com.Fire.FiresGhettoNetworkMod";

        public static ConfigEntry<bool> ConfigEnableTimeSliceInstantiation;
        public static ConfigEntry<int> ConfigClientMaxDestroysPerFrame;
        public static ConfigEntry<bool> ConfigEnableInstanceOrphanPrune;
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            ConfigEnableTimeSliceInstantiation = Config.Bind("02 - Client Performance", "Enable Time-Slice Instantiation", true,
                "Create the objects that come into range nearest first, a few milliseconds' worth a frame.");
            ConfigClientMaxDestroysPerFrame = Config.Bind("02 - Client Performance", "Max Destroys Per Frame", 5,
                "Most out-of-range objects destroyed per frame; 0 = no limit (vanilla).");
            ConfigEnableInstanceOrphanPrune = Config.Bind("03 - Server Performance", "Enable Instance Orphan Prune", true,
                "On a dedicated server, drop instance entries whose object or ZDO is gone after each object pass.");
            new Harmony(GUID).PatchAll(typeof(FiresGhettoNetworkMod).Assembly);
        }
    }
}
