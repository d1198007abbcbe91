using System;
using System.IO;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The engine, the loader and the Harmony patches are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PerformanceFixes.Tests
{
    // Starts the plug-in the way the example host does, in a fresh root folder each time.
    internal static class Host
    {
        internal static string Root;

        internal static string Start(params Type[] companions) => Start(null, companions);

        // beforeStart gets the new root folder, e.g. to write a .cfg the plug-in then reads
        internal static string Start(Action<string> beforeStart, params Type[] companions)
        {
            // undo an earlier start in this process: its patches and its objects
            foreach (var method in Harmony.GetAllPatchedMethods())
                foreach (string owner in Harmony.GetPatchInfo(method).Owners)
                    new Harmony(owner).Unpatch(method, HarmonyPatchType.All, owner);
            foreach (GameObject go in SceneManager.GetActiveScene().GetRootGameObjects())
                UnityEngine.Object.DestroyImmediate(go);
            Root = Path.Combine(Path.GetTempPath(), "vpf-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
            beforeStart?.Invoke(Root);
            var types = new Type[companions.Length + 1];
            companions.CopyTo(types, 0);
            types[companions.Length] = typeof(ValheimPerformanceFixes.PerformanceFixesPlugin);
            Chainloader.Start(Root, types);
            return Root;
        }

        // frames until the engine's clock has moved on by the seconds given (a frame lasts 1/60 s or longer)
        internal static void RunFor(float seconds)
        {
            float until = Time.unscaledTime + seconds;
            while (Time.unscaledTime < until) Engine.RunFrame();
        }

        internal static string Log => File.ReadAllText(Path.Combine(Root, "BepInEx", "LogOutput.log"));
        internal static string Cfg => File.ReadAllText(Path.Combine(Root, "BepInEx", "config", "vpf.ValheimPerformanceFixes.cfg"));
    }
}
