// Stand-in for the DropNSpawn companion plug-in: the location-spawn context, which names the location whose spawn is in progress.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DropNSpawn
{
    public static class SpawnerManager
    {
        private static readonly Stack<string> locationContexts = new Stack<string>();

        // the location whose spawn is in progress; null outside any
        public static string CurrentLocation => locationContexts.Count > 0 ? locationContexts.Peek() : null;

        internal static void Reset() => locationContexts.Clear();

        // A dungeon's spawn belongs to the location the generator stands in: that location's context is opened.
        public static bool TryBeginDerivedLocationSpawnContext(DungeonGenerator generator)
        {
            Location location = generator != null ? generator.GetComponentInParent<Location>() : null;
            if (location == null) return false;
            locationContexts.Push(ObjectDropManager.GetPrefabName(location.gameObject));
            return true;
        }

        public static void EndLocationSpawnContext()
        {
            if (locationContexts.Count > 0) locationContexts.Pop();
        }

        // Patched around DungeonGenerator.Spawn: the dungeon's rooms are built in its location's context.
        internal static void DungeonSpawnPre(DungeonGenerator __instance, out bool __state) => __state = TryBeginDerivedLocationSpawnContext(__instance);

        internal static Exception DungeonSpawnFin(bool __state, Exception __exception)
        {
            if (__state) EndLocationSpawnContext();
            return __exception;
        }
    }
}
