/*
 * Drives PerformanceFixesPlugin through the Host and Engine harness, then checks the log, the
 * config file and static state. Host.Start loads the plug-in afresh, optionally beside extra
 * plug-in types or after a callback that writes files under the host root. Engine.Run or
 * Engine.RunFrame then advances frames. The cases cover a module kept off by an old standalone
 * plug-in, copying old config files, Overlap switching another mod's settings off in memory or
 * ceding to it, PatchGuard's IL checks, the FrameCost ledger and SyncWatch. Overlap and
 * SpawnBudget keep static state between cases, so FreshOverlap wipes it by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimPerformanceFixes;
using Xunit;

namespace PerformanceFixes.Tests
{
    // An old standalone SpawnBudget plug-in, as the loader would find it next to this one.
    [BepInPlugin("old.standalone.spawnbudget", "SpawnBudget", "1.0")]
    public class OldSpawnBudgetPlugin : BaseUnityPlugin { }

    /// <summary>
    /// xUnit makes a new instance for each case and calls Dispose after it, so every case leaves
    /// the Overlap state fresh, even when one of its assertions fails.
    /// </summary>
    public class CoreTests : IDisposable
    {
        // leaves no findings of these tests' fake mods to the next test
        public void Dispose() => FreshOverlap();

        /// <summary>
        /// Name of the plug-in's own config file; the migration cases expect old files to be copied
        /// only while this file does not exist yet.
        /// </summary>
        const string Ours = "vpf.ValheimPerformanceFixes.cfg";

        /// <summary>
        /// File.WriteAllText does not create folders, so BepInEx/config must already exist under
        /// the given root when this is called.
        /// </summary>
        static void Write(string root, string file, string text) => File.WriteAllText(Path.Combine(root, "BepInEx", "config", file), text);

        /// <summary>
        /// Reads the entry the running plug-in bound, so a value seen here is what the module uses
        /// after start-up, not raw file text.
        /// </summary>
        static ConfigEntryBase Entry(string section, string key) => PerformanceFixesPlugin.Instance.Config[new ConfigDefinition(section, key)];

        [Fact]
        public void Old_standalone_plugin_keeps_its_module_off_and_the_others_start()
        {
            // Starts with the old standalone's plug-in class beside this one; after three frames
            // its module must be off and have no config section, while the other modules run.
            Host.Start(typeof(OldSpawnBudgetPlugin));
            Engine.Run(3);
            string log = Host.Log;
            Assert.Contains("SpawnBudget module is off because the old standalone SpawnBudget plugin is still installed. Remove the old DLL.", log);
            Assert.False(PerformanceFixesPlugin.SpawnBudgetLoaded);
            Assert.Null(PerformanceFixesPlugin.Instance.GetComponent<SpawnBudget.Plugin>());
            Assert.NotNull(PerformanceFixesPlugin.Instance.GetComponent<MinimapCache.Plugin>());
            Assert.NotNull(PerformanceFixesPlugin.Instance.GetComponent<RenderTrim.Plugin>());
            Assert.DoesNotContain("[Spawn Budget - ", Host.Cfg);
            Assert.Contains("[Minimap Cache - ", Host.Cfg);

            // without the old plug-in the module starts
            Host.Start();
            Assert.True(PerformanceFixesPlugin.SpawnBudgetLoaded);
            Assert.NotNull(PerformanceFixesPlugin.Instance.GetComponent<SpawnBudget.Plugin>());
            Assert.DoesNotContain("module is off because", Host.Log);
        }

        [Fact]
        public void First_start_copies_the_old_standalone_settings_into_the_module_sections()
        {
            // Five setting rows (the ## line is a comment, not a setting), which the log must
            // report as 5 copied.
            string minimap = "[General]\nCacheRoot = /old/cache\nMigrateOldCache = false\n\n" +
                "[2. Save Hitch Fix]\n## a comment\nEnabled = false\nDedupWindowSec = 7\nLogSaves = false\n";
            // more Minimap Cache keys than the real old file, but mostly foreign keys: below 60% of its rows
            string foreign = "[General]\nCacheRoot = /foreign\nMigrateOldCache = true\nBypassClientWorldVersionCheck = false\n" +
                "[2. Save Hitch Fix]\nEnabled = true\nLogSaves = true\nVerifyAtJoin = false\n" +
                "[Other]\nA = 1\nB = 2\nC = 3\nD = 4\nE = 5\nF = 6\nG = 7\nH = 8\nI = 9\nJ = 10\n";
            // Two settings, so 5 + 2 = 7 from two files; the foreign file has six Minimap Cache
            // keys among its 17 rows, about 35%, so it is passed over.
            string riverheim = "[General]\nEnabled = false\n[Safety]\nSamplePoints = 9\n";
            // The callback writes the old files before the plug-in loads, so migration finds them
            // at start.
            Host.Start(root =>
            {
                Write(root, "a.foreign.cfg", foreign);
                Write(root, "MinimapCache.cfg", minimap);
                Write(root, "RiverheimCache.cfg", riverheim);
            });
            string log = Host.Log;
            Assert.Contains("Config migration: copied 5 settings from MinimapCache.cfg (MinimapCache)", log);
            Assert.Contains("Config migration: copied 2 settings from RiverheimCache.cfg (RiverheimCache)", log);
            Assert.Contains("Config migration: 7 settings from 2 old file(s) copied into " + Ours + ".", log);
            // The foreign file is neither copied nor named in the log.
            Assert.DoesNotContain("a.foreign.cfg", log);
            // the module reads the copied values; the copied rows of a module not started stay in the file
            Assert.Equal(false, Entry("Minimap Cache - 2. Save Hitch Fix", "Enabled").BoxedValue);
            Assert.Equal(7f, Entry("Minimap Cache - 2. Save Hitch Fix", "DedupWindowSec").BoxedValue);
            Assert.Equal("/old/cache", Entry("Minimap Cache - General", "CacheRoot").BoxedValue);
            // VerifyAtJoin is not in the old file, so it keeps the default the module binds, which
            // must be true.
            Assert.Equal(true, Entry("Minimap Cache - 2. Save Hitch Fix", "VerifyAtJoin").BoxedValue);
            string cfg = Host.Cfg;
            // Riverheim Cache is not started here, so its copied rows stay in the file under a
            // section prefixed Optional.
            Assert.Contains("[Optional - Riverheim Cache - Safety]", cfg);
            Assert.Contains("SamplePoints = 9", cfg);
            // The old file is left exactly as it was written.
            Assert.Equal(minimap, File.ReadAllText(Path.Combine(Host.Root, "BepInEx", "config", "MinimapCache.cfg")));
        }

        [Fact]
        public void Migration_runs_only_while_no_config_of_ours_exists()
        {
            Host.Start();
            // With no old files and no config of ours, the log still reports that migration looked
            // and found nothing.
            Assert.Contains("Config migration: no old config files found, using defaults", Host.Log);

            // Our file exists before start, so the old file's Enabled = false is ignored and the
            // default true stays, while MaxZonesPerFrame = 5 from our file is read.
            Host.Start(root =>
            {
                Write(root, Ours, "[17. Loading Zones]\nMaxZonesPerFrame = 5\n");
                Write(root, "MinimapCache.cfg", "[General]\nCacheRoot = /old\nMigrateOldCache = false\n[2. Save Hitch Fix]\nEnabled = false\nLogSaves = false\n");
            });
            Assert.DoesNotContain("Config migration", Host.Log);
            Assert.Equal(true, Entry("Minimap Cache - 2. Save Hitch Fix", "Enabled").BoxedValue);
            Assert.Equal(5, Entry("17. Loading Zones", "MaxZonesPerFrame").BoxedValue);
        }

        // Overlap keeps its findings in static fields for the life of the process, and so do
        // SpawnBudget's fall-backs after its object budget or removal cap gave up; a fresh start of
        // the game begins without them.
        internal static void FreshOverlap()
        {
            // Fields are found by name with static non-public flags, so renaming one, or making it
            // public, in Overlap or SpawnBudget.Plugin breaks this reset.
            Type t = typeof(Overlap);
            const BindingFlags S = BindingFlags.Static | BindingFlags.NonPublic;
            // Both fall-back flags must start true again, as after a fresh game start.
            typeof(SpawnBudget.Plugin).GetField("objOk", S).SetValue(null, true);
            typeof(SpawnBudget.Plugin).GetField("rmCapOk", S).SetValue(null, true);
            // Array.Clear zeroes each array in place and keeps its length.
            foreach (string a in new[] { "yielding", "known", "reason", "lastState" }) Array.Clear((Array)t.GetField(a, S).GetValue(null));
            ((IDictionary)t.GetField("members", S).GetValue(null)).Clear();
            t.GetField("next", S).SetValue(null, -1f);
            t.GetField("step", S).SetValue(null, -1);
            foreach (string b in new[] { "saveGuard", "fgnLooked", "fgnLimitLooked", "rcLogged" }) t.GetField(b, S).SetValue(null, false);
            t.GetField("fgnLimit", S).SetValue(null, null);
            Overlap.RecheckStats();
            // Each hold is reset through its public fields looked, held and e; GetField gives null
            // for a renamed field, so a rename fails here with a NullReferenceException.
            foreach (object h in (IList)t.GetField("holds", S).GetValue(null))
            {
                h.GetType().GetField("looked").SetValue(h, false);
                h.GetType().GetField("held").SetValue(h, false);
                h.GetType().GetField("e").SetValue(h, null);
            }
        }

        /// <summary>
        /// Binds Cede_&lt;feature&gt; in Overlap's section with default false, then sets it;
        /// BepInEx gives back the entry already bound for that section and key, so this changes the
        /// live setting.
        /// </summary>
        static void Cede(Feature f, bool on) =>
            PerformanceFixesPlugin.Instance.Config.Bind(Overlap.Section, "Cede_" + f, false).Value = on;

        [Fact]
        public void Overlap_switches_the_other_mods_setting_off_in_memory_and_hands_it_back_when_ceded()
        {
            FreshOverlap();
            // Starts with the network mod beside ours; its two entries are kept so their in-memory
            // values can be read and changed later.
            Host.Start(typeof(FiresGhettoNetworkMod.FiresGhettoNetworkMod));
            var timeSlice = FiresGhettoNetworkMod.FiresGhettoNetworkMod.ConfigEnableTimeSliceInstantiation;
            var destroys = FiresGhettoNetworkMod.FiresGhettoNetworkMod.ConfigClientMaxDestroysPerFrame;
            Engine.Run(2);
            string log = Host.Log;
            // SpawnBudget's object budget and removal cap run, so FGN's overlapping settings are off in memory
            Assert.Contains("[Mod Overlap] SpawnBudget: switched off FiresGhettoNetworkMod 'Enable Time-Slice Instantiation' in memory (was True)", log);
            Assert.Contains("[Mod Overlap] RemovalCap: switched off FiresGhettoNetworkMod 'Max Destroys Per Frame' in memory (was 5)", log);
            Assert.Contains("[Mod Overlap] SpawnBudget runs (ours): FiresGhettoNetworkMod 'Enable Time-Slice Instantiation' switched off in memory while it does (was True;", log);
            // In memory the switch is false and the destroy cap is 0, while the values logged as
            // was are True and 5.
            Assert.False(timeSlice.Value);
            Assert.Equal(0, destroys.Value);
            // Yield false means our SpawnBudget keeps running; Summary lists the ceded features
            // first (none), then the features whose other-mod setting is switched off.
            Assert.False(Overlap.Yield(Feature.SpawnBudget));
            Assert.Equal("none othersOff=SpawnBudget,RemovalCap", Overlap.Summary());

            // FGN saving its file writes its own values, and keeps ours in memory
            var fgn = BepInEx.Bootstrap.Chainloader.PluginInfos["com.Fire.FiresGhettoNetworkMod"].Instance;
            // Saving writes the original values, not the switched-off ones, and memory stays
            // switched off afterwards.
            fgn.Config.Save();
            string fgnCfg = File.ReadAllText(fgn.Config.ConfigFilePath);
            Assert.Contains("Enable Time-Slice Instantiation = true", fgnCfg);
            Assert.Contains("Max Destroys Per Frame = 5", fgnCfg);
            Assert.False(timeSlice.Value);

            // FGN's value changed while held: switched off again while ours runs
            destroys.Value = 8;
            // The change to 8 is noticed by a re-check within these 301 frames and overwritten
            // with 0 again.
            Engine.Run(301);
            Assert.Contains("RemovalCap: FiresGhettoNetworkMod 'Max Destroys Per Frame' was changed to 8 while switched off; switched off again in memory", Host.Log);
            Assert.Equal(0, destroys.Value);

            // ceded: FGN gets its value back and its time slice does the job
            Cede(Feature.SpawnBudget, true);
            // One frame is enough to apply the cede: True goes back, Yield turns true and only
            // RemovalCap stays in othersOff.
            Engine.Run(1);
            log = Host.Log;
            Assert.Contains("[Mod Overlap] SpawnBudget: FiresGhettoNetworkMod 'Enable Time-Slice Instantiation' put back to True (Cede_SpawnBudget = true)", log);
            Assert.Contains("[Mod Overlap] SpawnBudget ceded: steps aside, FiresGhettoNetworkMod time-slice instantiation is on", log);
            Assert.True(timeSlice.Value);
            Assert.True(Overlap.Yield(Feature.SpawnBudget));
            Assert.Equal("SpawnBudget othersOff=RemovalCap", Overlap.Summary());

            // ceded, but FGN's own switch is off: ours runs again
            timeSlice.Value = false;
            // With the other mod's own switch off the cede no longer holds, and a re-check within
            // 301 frames lets ours run again.
            Engine.Run(301);
            Assert.Contains("[Mod Overlap] SpawnBudget ceded but runs: FiresGhettoNetworkMod time-slice instantiation is off", Host.Log);
            Assert.False(Overlap.Yield(Feature.SpawnBudget));
        }

        [Fact]
        public void Overlap_cedes_a_feature_only_while_the_other_mod_really_does_the_job()
        {
            FreshOverlap();
            // Starts beside the other mod's plug-in class; its shadow distance is set to 50 m and
            // two features are ceded before any frame runs.
            Host.Start(typeof(ValheimEngineOptimizer.VpoPlugin));
            ValheimEngineOptimizer.Modules.LargeSceneConfig.ShadowDistance.Value = 50f;
            Cede(Feature.TreeShadows, true);
            Cede(Feature.Particles, true);
            Engine.Run(2);
            string log = Host.Log;
            // Auto Scale runs, so VPO's adaptive resolution is off in memory
            Assert.Contains("[Mod Overlap] AutoScale: switched off VPO 'Adaptive Resolution' in memory (was True)", log);
            Assert.False(ValheimEngineOptimizer.Modules.LargeSceneConfig.AdaptiveResolution.Value);
            // VPO's shadow budget ends shadows before ours: the ceded tree trim steps aside
            Assert.Contains("[Mod Overlap] TreeShadows ceded: steps aside, VPO shadow budget already ends all shadows at 50 m", log);
            // Yield true: our tree shadow trim steps aside because the other mod's budget ends
            // shadows at 50 m, before ours.
            Assert.True(Overlap.Yield(Feature.TreeShadows));
            // not ceded: both run
            Assert.Contains("[Mod Overlap] Gc runs (ours): VPO GC control is on; both run (no overlap that needs switching off)", log);
            // Gc is not ceded, so both keep running and Yield stays false.
            Assert.False(Overlap.Yield(Feature.Gc));
            // VPO's particle optimizer hooks object creation under its Harmony id: ceded, ours steps aside
            Assert.Contains("[Mod Overlap] Particles ceded: steps aside, VPO particle optimizer is on", log);
            Assert.True(Overlap.Yield(Feature.Particles));

            // VPO's shadows now reach beyond ours: the trim runs again though ceded
            ValheimEngineOptimizer.Modules.LargeSceneConfig.ShadowDistance.Value = 100f;
            // The raise to 100 m, beyond TreeShadowDistance, is picked up by a re-check within 301
            // frames and undoes the step aside.
            Engine.Run(301);
            Assert.Contains("[Mod Overlap] TreeShadows ceded but runs: VPO shadow budget ends shadows at 100 m, beyond TreeShadowDistance", Host.Log);
            Assert.False(Overlap.Yield(Feature.TreeShadows));
        }

        [Fact]
        public void Overlap_recheck_is_spread_one_piece_a_frame_while_a_player_is_in_the_world()
        {
            FreshOverlap();
            Host.Start();
            Engine.Run(1);
            Overlap.RecheckStats();
            var go = new GameObject("player");
            // A local player in the world makes the re-check run one piece per frame instead of
            // all at once.
            go.AddComponent<Player>().SetLocalPlayer();
            // the pieces are booked as this mod's work in the frame ledger (a piece under 100 ns books nothing)
            int booked = 0;
            for (int i = 0; i < 320; i++)
            {
                Engine.RunFrame();
                // Counts frames whose ledger text names the overlap owner; the 0 threshold leaves
                // no owner that booked time out of the text.
                if (FrameCost.Describe(Time.frameCount, 0, out _, out _).Contains("overlap ")) booked++;
            }
            // 3 switch-off holds and 11 feature checks
            Assert.Contains("[Mod Overlap] SpreadRechecks: re-check pass spread over 14 frames", Host.Log);
            // 14 pieces, but a piece under 100 ns books nothing, so between 1 and 14 frames show
            // it.
            Assert.InRange(booked, 1, 14);
            // One pass, spread, of 14 pieces, and none run whole at once.
            Assert.Contains("spreadRechecks on passes=1 spreadPasses=1 pieces=14 wholeAtOnce=0", Overlap.RecheckStats());
        }

        static void NoSleep(int ms) { }

        [Fact]
        public void Patch_guard_replaces_calls_only_when_count_and_labels_hold()
        {
            // Thread.Sleep(int) is the call to find; NoSleep takes the same int and returns
            // nothing, so the stack stays balanced after the swap.
            var sleep = AccessTools.Method(typeof(Thread), "Sleep", new[] { typeof(int) });
            var rep = AccessTools.Method(typeof(CoreTests), nameof(NoSleep));
            // The throwaway method's generator only provides labels: top is put on the call,
            // nowhere on no instruction.
            ILGenerator il = new DynamicMethod("x", null, null).GetILGenerator();
            Label top = il.DefineLabel(), nowhere = il.DefineLabel();
            var logged = new List<string>();
            Func<CodeInstruction, bool> isSleep = c => c.opcode == OpCodes.Call && Equals(c.operand, sleep);

            // one match: the call is replaced and keeps the label a branch jumps to
            var code = new List<CodeInstruction>
            {
                new CodeInstruction(OpCodes.Ldc_I4_S, (sbyte)10),
                new CodeInstruction(OpCodes.Call, sleep) { labels = { top } },
                new CodeInstruction(OpCodes.Br, top),
            };
            // Expects exactly 1 match; the result is a new list, the input keeps its Sleep call,
            // and the new call keeps the label the branch targets.
            var r = PatchGuard.ReplaceCalls(code, isSleep, rep, 1, "one", logged.Add, out bool ok);
            Assert.True(ok);
            Assert.Same(rep, r[1].operand);
            Assert.Equal(new[] { top }, r[1].labels);
            Assert.Same(sleep, code[1].operand);
            Assert.Empty(logged);

            // another count than expected: unchanged
            r = PatchGuard.ReplaceCalls(code, isSleep, rep, 2, "two", logged.Add, out ok);
            Assert.False(ok);
            Assert.Same(sleep, r[1].operand);
            Assert.Equal("two: expected 2 match(es) but found 1 - left unchanged (another mod or a game update changed this code)", logged[0]);

            // a branch to a label no instruction carries: unchanged
            code[2] = new CodeInstruction(OpCodes.Br, nowhere);
            // A branch to a label no instruction carries fails the check on the result, so nothing
            // is changed.
            r = PatchGuard.ReplaceCalls(code, isSleep, rep, 1, "branch", logged.Add, out ok);
            Assert.False(ok);
            Assert.Same(sleep, r[1].operand);
            Assert.Equal("branch: result failed the label check (branch target not marked at br) - left unchanged", logged[1]);

            // an exception block opened and never closed: unchanged
            code[2] = new CodeInstruction(OpCodes.Nop) { blocks = { new ExceptionBlock(ExceptionBlockType.BeginExceptionBlock) } };
            // A begin block with no end leaves one block open and fails the same check.
            PatchGuard.ReplaceCalls(code, isSleep, rep, 1, "block", logged.Add, out ok);
            Assert.False(ok);
            Assert.Equal("block: result failed the label check (unbalanced exception blocks (1 left open)) - left unchanged", logged[2]);
        }

        [Fact]
        public void Frame_ledger_books_each_owner_per_frame()
        {
            Host.Start();
            int f = Time.frameCount;
            // booked to the next frame, which nothing else has touched yet
            FrameCost.Add("test-a", 3.0, "small", 1);
            FrameCost.Add("test-a", 4.0, "big", 1);
            FrameCost.Add("test-b", 9.0, null, 1);
            FrameCost.Add("test-b", 1.0, null, 1);
            FrameCost.Add("test-c", 0.4, "tiny", 1);
            FrameCost.Add(null, 5.0, null, 1);
            FrameCost.Add("test-d", 0.0, null, 1);
            // Frame f + 1 with a 0.5 ms threshold: test-b 9 + 1 = 10 over two unlabelled records;
            // test-a 3 + 4 = 7, shown by its bigger label plus one more; test-c 0.4 is below the
            // threshold and left out of the text but kept in the sum 17.4; the null owner and the
            // zero record add nothing.
            string d = FrameCost.Describe(f + 1, 0.5, out double sum, out string first);
            Assert.Equal("test-b 10.0 ms (x2), test-a 7.0 ms (big +1 more)", d);
            Assert.Equal(17.4, sum, 6);
            Assert.Equal("test-b", first);
            // Given an owner, FrameMs gives what the others booked in that frame: 17.4 - 10 = 7.4.
            Assert.Equal(7.4, FrameCost.FrameMs(f + 1, "test-b"), 6);

            // work of the current frame: a span books only what nested records did not
            double t0 = FrameCost.Total;
            double before = FrameCost.FrameMs(f, null);
            FrameCost.Add("test-inner", 2.0);
            FrameCost.Add("test-next", 1.0, null, 1);
            // AddOwn books 5 - 2 = 3, the span less what nested records added to Total since t0,
            // so the frame rises by 5 in all.
            Assert.Equal(3.0, FrameCost.AddOwn("test-outer", 5.0, t0, "span"), 6);
            Assert.Equal(before + 5.0, FrameCost.FrameMs(f, null), 6);
            // A 1 ms span after 5 ms of nested work gives 1 - 5 = -4 and books nothing.
            Assert.True(FrameCost.AddOwn("test-outer", 1.0, t0) <= 0);
            Assert.Equal(before + 5.0, FrameCost.FrameMs(f, null), 6);
            Assert.Equal(t0 + 5.0, FrameCost.Total, 6);

            // four frames on, the slot is reused and the old frame reads empty
            FrameCost.Add("test-e", 1.0, null, 5);
            Assert.Equal("", FrameCost.Describe(f + 1, 0, out sum, out first));
            Assert.Equal(0.0, FrameCost.FrameMs(f + 1, null));

            // a world build counts as busy in its frame and the next
            FrameCost.MarkWorldBuild("test");
            Assert.True(FrameCost.WorldBuildBusy);
            Engine.RunFrame();
            Assert.True(FrameCost.WorldBuildBusy);
            Engine.RunFrame();
            Assert.False(FrameCost.WorldBuildBusy);
        }

        [Fact]
        public void Sync_watch_counts_passes_and_the_holding_window()
        {
            Host.Start();
            // Hooks cleared and counters reset so earlier cases leave nothing; with no passes and
            // no Busy hook the stats read n/a.
            SyncWatch.Busy = null;
            SyncWatch.What = null;
            SyncWatch.Reset();
            Assert.Equal("dnsSync=n/a", SyncWatch.Stats());
            SyncWatch.Pass("a", 3.0);
            SyncWatch.Pass("b", 9.0);
            SyncWatch.Pass("c", 9.0);
            SyncWatch.Pass("d", 8.0);
            // ms=29 is 3 + 9 + 9 + 8; three passes count as slow, the 3 ms one does not; the max
            // keeps b, the first of the two 9 ms passes.
            Assert.Equal("dnsSync passes=4 slow=3 ms=29 max=9ms(b) ranBehindScreen=0f/0ms holdExtra=0.0s", SyncWatch.Stats());
            SyncWatch.Reset();
            Assert.Equal("dnsSync=n/a", SyncWatch.Stats());

            // Throwing hooks are caught: IsBusy gives false, BusyWhat gives ?, and the stats show
            // counters rather than n/a; with What null, BusyWhat gives -.
            SyncWatch.Busy = () => throw new InvalidOperationException();
            SyncWatch.What = () => throw new InvalidOperationException();
            Assert.False(SyncWatch.IsBusy());
            Assert.Equal("?", SyncWatch.BusyWhat());
            Assert.StartsWith("dnsSync passes=0 ", SyncWatch.Stats());
            SyncWatch.Busy = null;
            SyncWatch.What = null;
            Assert.Equal("-", SyncWatch.BusyWhat());

            // Like a world build, holding lasts this frame and the next and is gone after the
            // second frame.
            SyncWatch.MarkHolding();
            Assert.True(SyncWatch.Holding);
            Engine.RunFrame();
            Assert.True(SyncWatch.Holding);
            Engine.RunFrame();
            Assert.False(SyncWatch.Holding);
        }
    }
}
