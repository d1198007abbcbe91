// Stand-in for FGN's effective settings (its AutoTune): what its patches go by.
namespace FiresGhettoNetworkMod.AutoTune
{
    public static class EffectiveConfig
    {
        public static bool TimeSliceInstantiationEnabled() => global::FiresGhettoNetworkMod.FiresGhettoNetworkMod.ConfigEnableTimeSliceInstantiation.Value;
    }
}
