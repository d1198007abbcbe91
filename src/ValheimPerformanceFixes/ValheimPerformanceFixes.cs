/*
 * PatchGuard reads Harmony's patch info for a game method and lists the patches owned by anyone
 * else, so a feature can log them and decide whether to patch at all. It also rewrites IL by
 * swapping matched instructions for calls, and it returns the untouched input whenever the match
 * count or the label check fails. Signatures holds the "section|name" setting keys of each group
 * as plain string arrays. SyncWatch adds up timing counters for a stats line, tracks a one-frame
 * "holding" mark, and reads two optional delegates whose failures are caught and turned into
 * defaults.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ValheimPerformanceFixes
{
    // =======================================================================
    //  PatchGuard : finds out which other mods patch the same methods as we
    //  do, so a feature can stand down instead of fighting them, and rewrites
    //  call sites in game code only when the code looks as expected.
    // =======================================================================
    internal static class PatchGuard
    {
        // Our own patches are recognised by their owner prefix and are never
        // reported.
        internal const string OwnPrefix = "vpf.ValheimPerformanceFixes";

        /// <summary>
        /// A null owner is never ours, and the match is an ordinal prefix test, so an id like
        /// "vpf.ValheimPerformanceFixes.WorldLoad" also counts as ours.
        /// </summary>
        private static bool Own(string owner)
        {
            return owner != null && owner.StartsWith(OwnPrefix, StringComparison.Ordinal);
        }

        // Everything that counts as a fight: a transpiler that replaces code
        // and a prefix that may skip the original.
        internal static List<string> Rivals(MethodBase m, bool skippingPrefixes = true, bool transpilers = true)
        {
            var r = new List<string>();
            if (m == null) return r;
            Patches info;
            // If the lookup throws or returns null, the result is an empty list, so the caller
            // goes ahead as if nobody else patched the method.
            try { info = Harmony.GetPatchInfo(m); }
            catch { return r; }
            if (info == null) return r;
            if (transpilers) foreach (var p in info.Transpilers) Add(r, p.owner, "transpiler");
            // Only prefixes that return bool are counted, because Harmony lets such a prefix skip
            // the original by returning false; void prefixes cannot skip it and are ignored.
            if (skippingPrefixes) foreach (var p in info.Prefixes)
                if (p.PatchMethod != null && p.PatchMethod.ReturnType == typeof(bool)) Add(r, p.owner, "prefix");
            return r;
        }

        /// <summary>
        /// Unlike Rivals, this lists foreign patches of all four kinds, so it is suited to
        /// reporting rather than to deciding.
        /// </summary>
        internal static List<string> Others(MethodBase m)
        {
            var r = new List<string>();
            if (m == null) return r;
            Patches info;
            try { info = Harmony.GetPatchInfo(m); }
            catch { return r; }
            if (info == null) return r;
            foreach (var p in info.Prefixes) Add(r, p.owner, "prefix");
            foreach (var p in info.Postfixes) Add(r, p.owner, "postfix");
            foreach (var p in info.Transpilers) Add(r, p.owner, "transpiler");
            foreach (var p in info.Finalizers) Add(r, p.owner, "finalizer");
            return r;
        }

        /// <summary>
        /// Our own patches are dropped here, so both lists leave them out.
        /// </summary>
        private static void Add(List<string> r, string owner, string kind)
        {
            if (Own(owner)) return;
            var s = owner + " (" + kind + ")";
            // Each "owner (kind)" string appears once: an owner with two prefixes gives one "X
            // (prefix)" entry, while a prefix plus a postfix gives two entries.
            if (!r.Contains(s)) r.Add(s);
        }

        /// <summary>
        /// Gives "ZoneSystem.Update" for a method with a declaring type, just the method name
        /// without one, and "?" for null.
        /// </summary>
        internal static string Name(MethodBase m) => m == null ? "?" : (m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name;

        // Looked up by name; without it the label check is skipped.
        private static readonly FieldInfo fLabels = typeof(CodeInstruction).GetField("labels");

        // -------------------------------------------------------------------
        //  Replaces every matching instruction with a call to the replacement,
        //  moving its labels and exception blocks over.  If the number of
        //  matches is not the expected one, or the result fails the label
        //  check, the original code is returned unchanged.
        // -------------------------------------------------------------------
        internal static List<CodeInstruction> ReplaceCalls(
            IEnumerable<CodeInstruction> original,
            Func<CodeInstruction, bool> match,
            MethodInfo replacement, int expected, string what, Action<string> log, out bool ok)
        {
            var list = new List<CodeInstruction>(original);
            var result = new List<CodeInstruction>(list.Count);
            // Edits are made on clones, because MoveLabelsFrom and MoveBlocksFrom empty the source
            // instruction, and the instructions in list must stay whole for the fallback return.
            foreach (var c in list) result.Add(new CodeInstruction(c));   // unchanged value if we bail
            int hit = 0;
            for (int i = 0; i < result.Count; i++)
            {
                if (!match(result[i])) continue;
                // Each match becomes a plain call, so the replacement must use the same stack as
                // the code it replaces: IdleSleep(int) takes the int that Thread.Sleep(int) took,
                // and ReadyCap() pushes one int where ldc 16 did.
                var ins = new CodeInstruction(OpCodes.Call, replacement);
                // Labels move so that branches aimed at the old instruction land on the call, and
                // blocks move so that try/catch boundaries stay where they were.
                result[i] = ins.MoveLabelsFrom(result[i]).MoveBlocksFrom(result[i]);
                hit++;
            }
            // The count must match exactly: with expected 1, finding 0 or 2 matches gives ok false
            // and hands back the original code.
            ok = hit == expected;
            if (!ok)
            {
                log?.Invoke(what + ": expected " + expected + " match(es) but found " + hit +
                    " - left unchanged (another mod or a game update changed this code)");
                // The copy of the input is returned, not the partly edited result.
                return list;
            }
            // The label check runs only after the count has passed, and a failure there also
            // resets ok to false.
            var bad = CheckLabels(result);
            if (bad != null)
            {
                ok = false;
                log?.Invoke(what + ": result failed the label check (" + bad + ") - left unchanged");
                return list;
            }
            return result;
        }

        // Checks that exception blocks are balanced and that every branch and
        // switch target is marked on some instruction.  Returns null when the
        // code is sound, otherwise what is wrong.
        internal static string CheckLabels(List<CodeInstruction> list)
        {
            // Without the labels field the check cannot run, and null is reported as sound.
            if (fLabels == null) return null;
            var defined = new HashSet<object>();
            // open counts exception-block begins minus ends, and it is reported as soon as it
            // drops below zero at any point.
            int open = 0;
            foreach (var c in list)
            {
                var ls = fLabels?.GetValue(c) as IEnumerable;
                // Every label attached to any instruction counts as defined, whatever its
                // position.
                if (ls != null) foreach (var l in ls) defined.Add(l);
                foreach (var b in c.blocks)
                {
                    if (b.blockType == ExceptionBlockType.BeginExceptionBlock) open++;
                    else if (b.blockType == ExceptionBlockType.EndExceptionBlock) { open--; if (open < 0) return "exception block closed before it was opened"; }
                }
            }
            if (open != 0) return "unbalanced exception blocks (" + open + " left open)";
            // Operands are checked in a second pass, after all labels are collected, so forward
            // branches are found too.
            foreach (var c in list)
            {
                var o = c.operand;
                if (o == null) continue;
                var t = o.GetType();
                // The operand type is compared by its full name.
                if (t.FullName == "System.Reflection.Emit.Label")
                {
                    if (!defined.Contains(o)) return "branch target not marked at " + c.opcode;
                }
                else if (t.IsArray && t.GetElementType().FullName == "System.Reflection.Emit.Label")   // 'switch' jump table
                {
                    foreach (var l in (Array)o) if (!defined.Contains(l)) return "switch target not marked";
                }
            }
            return null;
        }
    }

    // =======================================================================
    //   The setting keys (section|name) of each group.
    // =======================================================================
    internal static class Signatures
    {
        /// <summary>
        /// Each key is "section|name". Some keys appear in more than one array, such as "Combat
        /// Mode|DetectRange" and "Adaptive|Enabled" in both RenderTrim and SpawnBudget, so a key
        /// names a setting only together with its array.
        /// </summary>
        internal static readonly string[] RenderTrim = { "0. General|Enabled", "0. General|ABToggleKey", "0. General|StatsIntervalSec", "0. General|PrefabCensusOn", "0. General|PrefabCensusIntervalSec", "0. General|PrefabCensus", "0. General|PrefabCensusSec", "0. Quick Setup|Preset", "0. Quick Setup|AlsoSetSpawnBudget", "0. Quick Setup|LastAppliedPreset", "0. Quick Setup|KeepMySettingsOnThisPC", "0. Quick Setup|ForgetMySettings", "1. Shadows|SmallShadowsOff", "1. Shadows|SmallShadowMaxSize", "1. Shadows|SkipPrefabPrefixes", "10. Audio Routing|Enabled", "10. Audio Routing|RemapForeignMixers", "10. Audio Routing|AssignUnroutedToSfx", "11. Animation Fixes|FixStuckAnimatorSpeed", "11. Animation Fixes|GraceSec", "11. Animation Fixes|LogResets", "11. Animation Fixes|ResetDualMasteryLease", "12. Drop Fixes|DisableMonsterMayhemDropCap", "12. Drop Fixes|ExtraSlotsInsteadOfDisable", "12. Drop Fixes|LogCapBypass", "1b. Tree Shadows|TreeShadowTrim", "1b. Tree Shadows|TreeShadowDistance", "1b. Tree Shadows|TreePrefixes", "2. Layer Cull|Enabled", "2. Layer Cull|Distances", "2. Layer Cull|AllowRaise", "3. Small Prop Cull|Enabled", "3. Small Prop Cull|Distance", "3. Small Prop Cull|HideHysteresis", "3. Small Prop Cull|PickableMaxSize", "3. Small Prop Cull|ExtraPrefixes", "3b. Grass|Override", "3b. Grass|Distance", "3b. Grass|DensityScale", "3b. Grass|PatchesPerFrame", "3c. VPO Scene LOD|FarDistanceOverride", "4. Particles|ReplaceVpoParticleTags", "4. Particles|CullDistance", "4. Particles|RateFalloff", "4. Particles|PauseCulledLooping", "5. GC|CollectInMenus", "5. GC|MenuMinOpenSec", "5. GC|HeadroomMB", "5. GC|MinGapSec", "5. GC|CollectWhenIdle", "5. GC|IdleSec", "5b. Smart GC|Enabled", "5b. Smart GC|IdleSec", "5b. Smart GC|MinGapSec", "5b. Smart GC|HeadroomMB", "5b. Smart GC|CombatRange", "5b. Smart GC|AllowInMapOrInventory", "5b. Smart GC|MoveEpsilon", "6. LOD|LodBiasMultiplier", "6b. Auto Scale|Enabled", "6b. Auto Scale|TargetFps", "6b. Auto Scale|MinLodBiasScale", "6b. Auto Scale|MinFarDistanceScale", "6b. Auto Scale|StepDown", "6b. Auto Scale|StepUp", "6b. Auto Scale|HoldSec", "6b. Auto Scale|RecoverHoldSec", "6b. Auto Scale|RecoverFpsMargin", "7. VPO Unload|DeferVpoAssetUnload", "7. VPO Unload|RunInPauseMenu", "7. VPO Unload|DeathScreenCountsAsLoading", "7. VPO Unload|TeleportGraceSec", "8. Loot Stacking|EarlyAutoStack", "8. Loot Stacking|StackThreshold", "8. Loot Stacking|VanillaItemTerrainSnap", "8. Streaming|InWorldBackgroundLoadingLow", "9. UI Warm-up|WarmupCanvases", "9. UI Warm-up|InventoryPreload", "9. UI Warm-up|InventoryPreloadCraftingPanel", "9. UI Warm-up|InventoryPreloadGc", "9. UI Warm-up|InventoryPreloadFallbackSec", "9. UI Warm-up|InventoryPreloadSplit", "9. UI Warm-up|InventoryPreloadPreGc", "9. UI Warm-up|SpreadOverFrames", "9b. Loading Warm-up|Enabled", "9b. Loading Warm-up|BudgetMsPerFrame", "9b. Loading Warm-up|EquippedWeaponEffects", "9b. Loading Warm-up|PlayerEffects", "9b. Loading Warm-up|ContainerGrid", "9b. Loading Warm-up|CurrentBiome", "9b. Loading Warm-up|WarmupAllShaders", "9c. Biome Prewarm|Enabled", "9c. Biome Prewarm|BudgetMsPerFrame", "9c. Biome Prewarm|LookaheadDistance", "9c. Biome Prewarm|MaxItemsPerFrame", "Adaptive|Enabled", "Adaptive|LenientRange", "Adaptive|AggressiveRange", "Adaptive|LowPressure", "Adaptive|HighPressure", "Adaptive|Strength", "Adaptive|ShiftSec", "Adaptive|ShowOverlay", "Combat Mode|Enabled", "Combat Mode|DetectRange", "Combat Mode|ExitDelaySec", "Combat Mode|EaseSec", "Combat Mode|PropDistance", "Combat Mode|TreeShadowDistance", "Combat Mode|ParticleCullDistance", "Combat Mode|NeverHideWithin", "Mod Throttles|VPOLightCulling_Throttle", "Mod Throttles|VPOLightCulling_EveryNFrames", "Mod Throttles|ItemRarityVFX_FarSkip", "Mod Throttles|ItemRarityVFX_Distance", "Mod Throttles|AnimalFeeding_Throttle", "Mod Throttles|AnimalFeeding_Distance", "Mod Throttles|AnimalFeeding_EveryNFrames", "Mod Throttles|ZenHoverItem_Throttle", "Mod Throttles|ZenHoverItem_EveryNFrames", "Mod Throttles|BAO_InspiredRunestone_Prewarm", "Mod Throttles|FullRateInCombat" };

        internal static readonly string[] SpawnBudget = { "Adaptive|Enabled", "Adaptive|LenientBudgetMs", "Adaptive|AggressiveBudgetMs", "Adaptive|LowPressure", "Adaptive|HighPressure", "Adaptive|Strength", "Adaptive|RiseSec", "Adaptive|FallSec", "Adaptive|TargetFrameMs", "Adaptive|PendDistStaleSec", "Arrival|Enabled", "Arrival|ArrivalBudgetMs", "Arrival|ArrivalRampSec", "Arrival|ArrivalDistantMaxPerFrame", "Combat Mode|Enabled", "Combat Mode|CombatBudgetMs", "Combat Mode|DetectRange", "Combat Mode|ExitDelaySec", "Combat Mode|EaseSec", "Combat Mode|CombatEnterHoldSec", "Combat Mode|CombatExitDelaySec", "Diagnostics|MirrorToLogOutput", "Diagnostics|LogSlowObjects", "Diagnostics|SlowObjectMs", "Diagnostics|ReportIntervalSeconds", "Diagnostics|TailSeconds", "Diagnostics|ListObjectsOverMs", "Dungeon|SpreadRooms", "Dungeon|StaggerRoomLoads", "Dungeon|MaxRoomLoadsInFlight", "Dungeon|SoftEntry", "Dungeon|SoftEntryWallMs", "Dungeon|RoomBudgetMs", "General|BacklogAwareDistantSkip", "General|NearBacklogThreshold", "General|SettleGraceSec", "General|Enabled", "General|BudgetMs", "General|PriorityRadius", "General|PriorityMaxPerFrame", "General|DeferDistantWhenOverBudget", "General|MaxObjectsPerFrame", "General|DistantMaxPerFrame", "Heightmap|Enabled", "Heightmap|HeightmapBudgetMs", "Heightmap|CombinedFrameBudgetMs", "Heightmap|ProtectRadius", "Heightmap|MaxDeferFrames", "Heightmap|SliceAllRegeneratePaths", "Location Hysteresis|Enabled", "Location Hysteresis|KeepLoadedSec", "Location Hysteresis|KeepExtraZones", "Location Hysteresis|ReloadCooldownSec", "Location Hysteresis|AlwaysReloadWithinMeters", "Locations|HoldOneFrameAfterLoad", "Locations|PrewarmFromQueue", "Locations|SplitHeavyLocationActivation", "Locations|HeavyLocationMs", "Locations|HeavyLocationTransforms", "Locations|HeavyLocations", "Locations|SoftCapHeavyActivation", "Locations|PreInstantiateHeavy", "Locations|SoftCapBudgetMs", "Locations|SoftCapProxyCreateMs", "Locations|SerializeProxySpawns", "Locations|DelayWhenFrameSpawnOverMs", "Locations|MaxDeferFrames", "Locations|LocationMaxPerFrame", "Locations|LocationDeferIfFrameOverMs", "Zones|PostponeIfLastFrameOverMs", "Zones|ThrottleClientZoneSpawns", "Zones|MaxDeferTicks" };

        internal static readonly string[] MinimapCache =
        {
            "2. Save Hitch Fix|Enabled", "2. Save Hitch Fix|CacheCompressedMap", "2. Save Hitch Fix|FastMapSerialize", "2. Save Hitch Fix|VerifyAtJoin",
            "2. Save Hitch Fix|PrewarmIntervalSec", "2. Save Hitch Fix|DedupWindowSec", "2. Save Hitch Fix|DeferSaveInCombatSec", "2. Save Hitch Fix|LogSaves",
            "Diagnostics|LogKeyDetails", "General|BypassClientWorldVersionCheck", "General|CacheRoot", "General|MigrateOldCache"
        };

        internal static readonly string[] DropNSpawnCache =
        {
            "Diagnostics|LogStats", "Features|CacheSignatures", "Features|RevalidateSeconds", "Features|SkipRedundantPickableReconcile", "Features|GuardCloneDropTable", "Pacing|PaceRuntimeWork", "Pacing|RefreshSliceMs", "Pacing|DeferUntilAfterSpawn", "Pacing|DeferSec"
        };

        internal static readonly string[] RiverheimCache =
        {
            "General|Enabled", "Safety|VerifyFirstLoad", "Safety|VerifyEveryLoad", "Safety|SamplePoints"
        };
    }

    // -----------------------------------------------------------------------
    //  SyncWatch : counts the main-thread sync passes (dnsSync) and the
    //  frames held behind the loading screen, for the stats line.
    // -----------------------------------------------------------------------
    internal static class SyncWatch
    {
        /// <summary>
        /// While Busy is null, IsBusy reports false; BusyWhat reports "-" while What is null.
        /// </summary>
        internal static Func<bool> Busy;                 // whether there is work to wait for
        internal static Func<string> What;               // and what it is, for the diagnostic
        /// <summary>
        /// These pile up until Reset. In this class only Pass writes passes, slowPasses and maxMs;
        /// behindFrames, behindMs and holdExtraSec are only read by Stats and cleared by Reset.
        /// </summary>
        internal static int passes, slowPasses, behindFrames;
        internal static double passMs, maxMs, behindMs, holdExtraSec;
        /// <summary>
        /// Starting at -10 keeps Holding false until the first mark: at frame 0, 0 - (-10) = 10,
        /// which is more than 1.
        /// </summary>
        private static int holdFrame = -10;
        internal static string maxWhat = "-";
        /// <summary>
        /// Example: a mark at frame 100 makes Holding true at frames 100 and 101 and false from 102
        /// on. If reading Time.frameCount throws, the old mark stays.
        /// </summary>
        internal static void MarkHolding() { try { holdFrame = Time.frameCount; } catch { } }
        // True in the frame marked by MarkHolding and in the one after it.
        internal static bool Holding { get { try { return Time.frameCount - holdFrame <= 1; } catch { return false; } } }
        /// <summary>
        /// The delegate is copied to a local before the null check and the call, and an exception
        /// from it counts as not busy.
        /// </summary>
        internal static bool IsBusy() { var b = Busy; if (b == null) return false; try { return b(); } catch { return false; } }
        /// <summary>
        /// "-" means no delegate and "?" means the delegate threw, so the two cases can be told
        /// apart in the stats.
        /// </summary>
        internal static string BusyWhat() { var w = What; if (w == null) return "-"; try { return w(); } catch { return "?"; } }
        /// <summary>
        /// A pass of 8 ms or more counts as slow. The max uses a strict &gt;, so with passes of 5,
        /// 12 and 12 ms: slow=2, max=12 from the first 12 ms pass.
        /// </summary>
        internal static void Pass(string what, double ms)
        {
            passes++; passMs += ms;
            if (ms >= 8.0) slowPasses++;
            if (ms > maxMs) { maxMs = ms; maxWhat = what; }
        }
        internal static string Stats()
        {
            // "n/a" appears only while no Busy delegate is set and no pass has been recorded.
            if (Busy == null && passes == 0) return "dnsSync=n/a";
            return "dnsSync passes=" + passes + " slow=" + slowPasses + " ms=" + passMs.ToString("0") +
                " max=" + maxMs.ToString("0") + "ms(" + maxWhat + ") ranBehindScreen=" + behindFrames + "f/" + behindMs.ToString("0") +
                "ms holdExtra=" + holdExtraSec.ToString("0.0") + "s";
        }
        /// <summary>
        /// Only the counters and maxWhat are cleared; Busy, What and the holding mark are kept.
        /// </summary>
        internal static void Reset()
        {
            passes = slowPasses = behindFrames = 0;
            passMs = maxMs = behindMs = holdExtraSec = 0.0;
            maxWhat = "-";
        }
    }
}
