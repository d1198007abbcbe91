// Stand-in for FGN's patches on the game's object pass: time-sliced creation, the destroy cap and the orphan prune.
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using FiresGhettoNetworkMod.AutoTune;

namespace FiresGhettoNetworkMod
{
    [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
    static class TimeSliceInstantiation
    {
        const double SliceMs = 2.0;
        static readonly List<ZDO> pending = new List<ZDO>();
        static readonly Stopwatch sw = new Stopwatch();

        // creates the missing objects in range nearest first until the slice is used (at least one a pass), instead of all at once
        static bool Prefix(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects, bool __runOriginal)
        {
            if (!__runOriginal || !EffectiveConfig.TimeSliceInstantiationEnabled()) return __runOriginal;
            sw.Restart();
            foreach (ZDO z in currentNearObjects)
                if (!z.Created && (ZoneSystem.instance == null || ZoneSystem.instance.IsZoneReadyForType(z.GetSector(), z.Type))) pending.Add(z);
            foreach (ZDO z in currentDistantObjects) if (!z.Created) pending.Add(z);
            Vector3 refPos = ZNet.instance.GetReferencePosition();
            pending.Sort((a, b) => (a.GetPosition() - refPos).sqrMagnitude.CompareTo((b.GetPosition() - refPos).sqrMagnitude));
            foreach (ZDO z in pending)
            {
                __instance.CreateObject(z);
                if (sw.Elapsed.TotalMilliseconds >= SliceMs) break;
            }
            pending.Clear();
            return false;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
    static class DestroyCap
    {
        static readonly HashSet<ZDO> inRange = new HashSet<ZDO>();
        static readonly List<ZNetView> gone = new List<ZNetView>();

        // on a client with 'Max Destroys Per Frame' above 0: destroys at most that many out-of-range objects a pass, the rest wait
        static bool Prefix(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects, bool __runOriginal)
        {
            int max = FiresGhettoNetworkMod.ConfigClientMaxDestroysPerFrame.Value;
            if (!__runOriginal || max <= 0 || ZNet.instance.IsDedicated()) return __runOriginal;
            inRange.UnionWith(currentNearObjects);
            inRange.UnionWith(currentDistantObjects);
            foreach (KeyValuePair<ZDO, ZNetView> kv in __instance.m_instances)
                if (kv.Value != null && kv.Value.GetZDO() != null && !inRange.Contains(kv.Key) && gone.Count < max) gone.Add(kv.Value);
            foreach (ZNetView v in gone)
            {
                ZDO z = v.GetZDO();
                v.ResetZDO();
                Object.Destroy(v.gameObject);
                if (!z.Persistent && z.IsOwner()) ZDOMan.instance.DestroyZDO(z);
                __instance.m_instances.Remove(z);
            }
            inRange.Clear();
            gone.Clear();
            return false;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
    static class InstanceOrphanPrune
    {
        static readonly List<ZDO> orphans = new List<ZDO>();

        // on a dedicated server, after the pass: drops the instance entries whose object or ZDO is gone
        static void Postfix(ZNetScene __instance)
        {
            if (!FiresGhettoNetworkMod.ConfigEnableInstanceOrphanPrune.Value || ZNet.instance == null || !ZNet.instance.IsDedicated()) return;
            foreach (KeyValuePair<ZDO, ZNetView> kv in __instance.m_instances)
                if (kv.Value == null || kv.Value.GetZDO() == null) orphans.Add(kv.Key);
            foreach (ZDO z in orphans) __instance.m_instances.Remove(z);
            if (orphans.Count > 0) FiresGhettoNetworkMod.Log.LogInfo("pruned " + orphans.Count + " orphan instance(s)");
            orphans.Clear();
        }
    }
}
