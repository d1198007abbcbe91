// Stand-in for the BepInEx loader's build of Harmony: the members it has that Lib.Harmony lacks.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Applies the patch methods of one class; Lib.Harmony's class processor also takes a class
        // whose methods alone carry [HarmonyPatch].
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
