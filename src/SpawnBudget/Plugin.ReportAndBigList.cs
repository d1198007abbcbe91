/*
 * Builds the periodic statistics report and keeps the remembered list of big world locations whose
 * assets and hidden copies are held ready. Report reads the interval counters, writes them to the
 * log and then zeroes most of them, so each report covers one interval while the counters marked
 * "since start" keep growing. ReserveConfig binds the config entries that the other helpers read
 * through null-checked accessors. A location counts as big through a measured placement time or
 * asset-load stall, and is added with LocBigAdd and judged after each placement by BigFastCheck,
 * which may remove it again. The refill queue, request times and the top-protected set decide
 * which copies may be remade and which must not be let go when RAM is low.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using ValheimPerformanceFixes;
using ValheimPerformanceFixes.Lean;
using ValheimPerformanceFixes.WorldLoad;

namespace SpawnBudget
{
    public partial class Plugin : ModuleBehaviour
    {
        /// <summary>
        /// Builds one multi-line text from the current counters and from other modules' Stats
        /// calls, logs it, and then clears the interval counters. It must run after the counters
        /// were filled for the interval: every counter it prints is reset here, except the ones
        /// labelled "since start".
        /// </summary>
        static void Report()
        {
            // one line per interval: spawn-loop split counters, the slowest spawn point, heightmap work since last report
            StringBuilder sb = new StringBuilder();
            // Each section is a run of Append calls on one builder; nothing is reset until the
            // whole text is built, so every printed number belongs to the same interval.
            sb.Append("STATS ").Append(ReportSec.Value.ToString("0")).Append("s inGame=").Append(InGame())
                .Append(" objBudget=").Append(objOk ? "on" : "OFF")
                .Append(" | activeFrames=").Append(sActiveFrames).Append(" objs=").Append(sObjs)
                .Append(" budgetHitFrames=").Append(sBudgetHitFrames).Append(" nearDeferred=").Append(sNearDeferred)
                .Append(" prioExtra=").Append(sPrio).Append(" combatFrames=").Append(sCombatFrames)
                .Append(" distantSkips=").Append(sDistantSkips)
                .Append(" maxFrameSpawn=").Append(sMaxSpawn.ToString("0.0")).Append("ms")
                .Append(" totalSpawn=").Append(sSpawnTotal.ToString("0")).Append("ms")
                .Append(" singleObjOverBudget=").Append(sOverOne)
                .Append(" | heightmap runs=").Append(sHmRuns)
                .Append(" avg=").Append((sHmRuns > 0 ? sHmTotal / sHmRuns : 0.0).ToString("0.0")).Append("ms")
                .Append(" max=").Append(sHmMax.ToString("0.0")).Append("ms")
                .Append(" deferrals=").Append(sHmDeferrals).Append(" forcedAfterMaxDefer=").Append(sHmForced)
                .Append(" pendingDeferred=").Append(deferred.Count)
                .Append(" otherPathRegensSliced=").Append(sRegenDeferred)
                .Append("\n   loading-screen (vanilla speed): frames=").Append(sLoadFrames)
                .Append(" objs=").Append(sLoadObjs).Append(" totalCreate=").Append(sLoadTotal.ToString("0")).Append("ms")
                .Append(" maxFrameCreate=").Append(Math.Max(sLoadMax, coFrameMs).ToString("0.0")).Append("ms")
                .Append(" | post-load tail (").Append(TailSec.Value.ToString("0")).Append("s): entered=").Append(sTails)
                .Append(" frames=").Append(sTailFrames).Append(" budgetHit=").Append(sTailHit)
                .Append(" maxFrameSpawn=").Append(sTailMax.ToString("0.0")).Append("ms");
            // Owner lookup needs the scene instance; when there is none, for example outside a
            // world, each owner prints as "?".
            ZNetScene zs = ZNetScene.instance;
            // Copying the values into a list lets it be sorted without touching the pstats
            // dictionary, which is cleared only after logging.
            List<PStat> list = new List<PStat>(pstats.Values);
            // Sorted by total create time, largest first, so the loop below prints the most
            // expensive prefabs.
            list.Sort((a, b) => b.total.CompareTo(a.total));
            if (list.Count > 0)
            {
                sb.Append("\n   top prefabs by total create time [n(loading)/totalMs(loading)/maxMs owner]:");
                // At most the first 15 prefabs are printed; with fewer entries the loop stops at
                // the list's end.
                for (int i = 0; i < list.Count && i < 15; i++)
                {
                    PStat p = list[i];
                    sb.Append("\n     ").Append(p.name).Append(" ").Append(p.n).Append("(").Append(p.nLoad).Append(")/")
                        .Append(p.total.ToString("0")).Append("(").Append(p.totalLoad.ToString("0")).Append(")/")
                        .Append(p.max.ToString("0.0")).Append(" ")
                        .Append(zs != null ? Owner(zs, p.hash, p.name) : "?");
                }
                // This second list is drawn from every prefab, not only the top 15, and keeps
                // those whose single worst create exceeded ListObjMs; it is ordered by that worst
                // value, largest first.
                List<PStat> over = list.FindAll(p => p.max > ListObjMs.Value);
                over.Sort((a, b) => b.max.CompareTo(a.max));
                if (over.Count > 0)
                {
                    sb.Append("\n   objects over ").Append(ListObjMs.Value.ToString("0")).Append(" ms (max):");
                    foreach (PStat p in over)
                    {
                        sb.Append(" ").Append(p.name).Append(" ").Append(p.max.ToString("0.0")).Append(" [")
                            .Append(zs != null ? Owner(zs, p.hash, p.name) : "?").Append("] |");
                    }
                }
            }
            // Location, zone and dungeon counters follow; several entries here are live sizes
            // (proxies.Count, roomCost.Count) or state flags rather than interval counters, so
            // they are not reset below.
            sb.Append("\n   locations: spawned=").Append(sLocSpawns).Append(" maxMs=").Append(sLocMax.ToString("0.0"))
              .Append(" delayedFrames=").Append(sLocDelayed).Append(" forced=").Append(sLocForced)
              .Append(" | zones: spawned=").Append(sZones).Append(" postponed=").Append(sZoneDeferred)
              .Append(" | dungeons spread=").Append(sDungeons).Append(" frames=").Append(sDgFrames)
              .Append(" maxFrameMs=").Append(sDgMaxFrame.ToString("0.0")).Append(" aborted=").Append(sDgAborted)
              .Append(" active=").Append(dgActive)
              .Append(" roomLoadsStaggered=").Append(sDgStaggered)
              .Append(" maxStaggerWall=").Append(sDgStaggerWall.ToString("0")).Append("ms")
              .Append(" | locHeld1Frame=").Append(sLocHeld)
              .Append(" locPrewarm=").Append(sLocPrewarm)
              .Append(" locSplit=").Append(sLocSplit)
              .Append(" locPreInst=").Append(sLocPreInst).Append("/").Append(sLocPreInstUsed)
              .Append("u/").Append(sLocPreInstSync).Append("sync maxLocName=").Append(sLocMaxName)
              .Append(" | locEdgeKept=").Append(sLocKept).Append(" locEdgeKeptFrames=").Append(sLocKeptFrames)
              .Append(" locRespawnSuppressed=").Append(sLocSuppressed).Append(" locUnloaded=").Append(sLocUnloaded)
              .Append(" locDupSpawnBlocked=").Append(sLocDup).Append(" proxiesTracked=").Append(proxies.Count)
              .Append(" dupViewsDropped=").Append(sLocDupTracked).Append(" samePosZdos=").Append(sLocSamePos)
              .Append(" locCapDelayed=").Append(sLocCapDelayed)
              .Append(" locSlowFrameDelayed=").Append(sLocSlowFrameDelayed)
              .Append("\n   worldBudget jobs=").Append(sWbJobs).Append(" deferred=").Append(sWbDeferred)
              .Append(" maxFrame=").Append(sWbMaxFrame.ToString("0.0")).Append("ms")
              .Append(" (budget ").Append(WbMs.Value.ToString("0")).Append(WbOn.Value ? "" : ", OFF").Append(")")
              .Append(" | backlog reused=").Append(sBlReused).Append(" sorted=").Append(sBlSorted)
              .Append(" | removalCap ").Append(RmCapOn.Value ? (rmCapOk ? "on" : "STOOD DOWN") : "off")
              .Append(" cappedFrames=").Append(sRmCapFrames).Append(" postponed=").Append(sRmCapped)
              .Append(" | cleanupTrips=").Append(sRmTrips).Append(" purged=").Append(sRmPurged)
              .Append("\n   arrival: entered=").Append(sArrEntered).Append(" frames=").Append(sArrFrames)
              .Append(" objs=").Append(sArrObjs).Append(" budgetHit=").Append(sArrHit)
              .Append(" maxFrameSpawn=").Append(sArrMax.ToString("0.0")).Append("ms")
              .Append(" | pendDist=").Append(lastPendDist).Append(" stale=").Append(lastPendDistStale).Append(" combat=").Append(cmbIn)
              .Append("\n   save safety (since start): flushes=").Append(sFlushes)
              .Append(" zonesKeptOpenInSave=").Append(sCommitCuts).Append(" zoneGenThrew=").Append(sGenThrew)
              .Append(" commitGate=").Append(commitOk ? "on" : "OFF").Append(" hostAtOnce=").Append(SfOwner.Value)
              .Append("\n   dungeons: waitFrames=").Append(sDgWaitFrames).Append(" wentAnyway=").Append(sDgForcedStarts)
              .Append(" splitByKnownCost=").Append(sDgCostSplits).Append(" slowRoomOwnFrame=").Append(sDgOwnFrameRooms)
              .Append(" maxSnap=").Append(sDgSnapMax.ToString("0.0")).Append("ms knownRooms=").Append(roomCost.Count)
              .Append(" loadsInFlight=").Append(dgInFlightAll).Append(" loadLandedFrames=").Append(sDgLandFrames)
              .Append(" slow=").Append(sDgLandSlow).Append(" max=").Append(sDgLandMax.ToString("0")).Append("ms")
              .Append(" | interiors keptAtEdge=").Append(sDgKept).Append(" reloadSuppressed=").Append(sDgSuppressed)
              .Append(" unloaded=").Append(sDgUnloaded)
              .Append("\n   hitches over ").Append(HitchMs.Value.ToString("0")).Append(" ms: ").Append(sHitches)
              .Append(" max=").Append(sHitchMax.ToString("0")).Append("ms byOwner=").Append(HitchOwners())
              .Append("\n   player builds vanilla (since start): on=").Append(PbOn())
              .Append(" placedFirst loc/stone/terrain=").Append(sPbFirstLoc).Append("/")
              .Append(sPbFirstStone).Append("/").Append(sPbFirstTerrain)
              .Append(" zonesWithBuilds=").Append(pbZones.Count)
              .Append(" vanillaPasses=").Append(sPbVanilla)
              .Append(" zonesNotPostponed=").Append(sPbZoneKept)
              .Append(" locationsNotSplit=").Append(sPbLocKept)
              .Append(" dungeonsNotSpread=").Append(sPbDgKept)
              .Append(" groundNotSliced=").Append(sPbHmKept)
              .Append(" unloadsPastCap=").Append(sPbRmKept)
              .Append("\n   bake/slim: ").Append(BakeStats()).Append(" | ").Append(SlimStats())
              .Append("\n   overlapYield=").Append(Overlap.Summary()).Append(" sbYieldCalls=").Append(sOvYield)
              .Append(" otherModSpawnMs=").Append(sOvMs.ToString("0")).Append(" orphanRepairLeftToFgn=").Append(sOvOrphan)
               .Append(" | preInst startWaits=").Append(sPreStartWait).Append(" letInWaits=").Append(sPreLetInWait)
               .Append(" letInForced=").Append(sPreLetInForced).Append(" | locAssetReady=").Append(sLocLandFrames)
               .Append(" locLoadHitches=").Append(sLocLandHitch).Append(" requestedBehindScreen=").Append(sLocReloads)
               .Append("\n   rememberedSlow=").Append(locSlowNames.Count).Append(" keptLoaded=").Append(locHeldRefs.Count)
               .Append(" loadingScreens=").Append(sLocScreens)
               .Append(" screensNothingRequested=").Append(sLocScreensNone).Append(" lastScreen=").Append(locLastWhy)
               .Append(" | ").Append(SyncWatch.Stats())
               .Append(" | ").Append(RenderTrim.GlyphFix.Stats())
               .Append(" | ").Append(ValheimPerformanceFixes.WorldLoad.WorldLoad.Stats())
               .Append("\n   preInst calmWaits=").Append(sPreCalmWait)
               .Append(" lastRoughFrame=").Append(roughAt < 0f ? "-" : (Time.unscaledTime - roughAt).ToString("0.0") + "s ago")
               .Append(" | prebuiltCopies started=").Append(sPrebuilt).Append(" used=").Append(sPrebuiltUsed)
               .Append(" readyNow=").Append(PrebuiltReady())
               .Append(" | ").Append(RenderTrim.Plugin.HoldStats())
               .Append("\n   prebuild worstFirst waitedForLoading=").Append(sPrebuildWaits)
               .Append(" limitHit=").Append(sPrebuildLimit)
               .Append(" droppedForWorse=").Append(sPrebuildEvicted)
               .Append(" atLoadedEdge=").Append(sPreEdge)
               .Append(" | copyWait longWaits=").Append(sPreWaitLong).Append(" dropped=").Append(sPreDiscarded)
               .Append(" droppedObjects=").Append(sPreDiscardDestroyed).Append(" pendingDrops=").Append(preDiscardOps.Count)
               .Append(" | ").Append(RenderTrim.Plugin.IdleGcStats())
               .Append("\n   locations measuredAtPlacement=").Append(sLocMeasured).Append(" notMeasuredYet=").Append(LocUnmeasured())
               .Append(" noCopyUntilMeasured=").Append(sPrebuildUnmeasured)
               .Append(" | ").Append(RenderTrim.Plugin.ScreenGcStats())
               .Append("\n   lean: ").Append(Lean.Stats())
               .Append("\n   prebuild spareSlotsToUnmeasured=").Append(sPrebuildSpare)
               .Append(" (").Append(LaSpare != null && LaSpare.Value ? "on" : "off").Append(")")
               .Append(" loadStallsKnown=").Append(locStallMs.Count)
               .Append(" importedFromLastLog=").Append(sStallsImported)
               .Append(" | slimLocations ").Append(slOk ? "on" : "off for this session (checked before building)")
               .Append(" | ").Append(ArStats())
               .Append(" | ").Append(RenderTrim.Plugin.WorldGcStats())
              .Append("\n   copies: ").Append(CopiesStats())
              .Append(" | ").Append(DropQueueStats())
              .Append(" | ").Append(CollectStats())
              .Append("\n   memory smoothing: ").Append(RenderTrim.GcSmooth.Stats())
              .Append("\n   reserve: ").Append(ReserveStats())
              .Append(" | ").Append(RenderTrim.Plugin.GcSliceStats())
              .Append(" | ").Append(MinimapCache.SaveFix.ScreenSaveStats())
              .Append(" | ").Append(Overlap.RecheckStats())
              .Append("\n   ramFloor/hold: ").Append(RamFloorStats())
              .Append(" | ").Append(RenderTrim.Plugin.SpawnHoldStats())
              .Append(" | ").Append(MinimapCache.SaveFix.SaveTotalStats());
            // Resets start only after the text is fully built; a reset moved above the builder
            // would print zeros for that counter.
            sOvYield = sOvOrphan = 0; sOvMs = 0;
            sPreLetInForced = sPreLetInWait = sPreStartWait = 0; sLocReloads = sLocLandHitch = sLocLandFrames = 0;
            sLocScreensNone = sLocScreens = sPreCalmWait = 0;
            sPrebuilt = sPrebuiltUsed = 0; sPreDiscardDestroyed = sPreDiscarded = sPreWaitLong = sPreEdge = sPrebuildUnmeasured = sLocMeasured = sPrebuildEvicted = sPrebuildLimit = sPrebuildWaits = 0;
            SyncWatch.Reset(); BakeStatsReset(); SlimStatsReset();
            // The hysteresis summary is logged as its own line before its counters are zeroed on
            // the next line, so it has to stay above that reset.
            Log("location hysteresis " + ReportSec.Value.ToString("0") + "s: kept at edge=" + sLocKept + " suppressed re-spawns=" + sLocSuppressed + " unloaded=" + sLocUnloaded + " duplicate spawns blocked=" + sLocDup + " (enabled=" + HyOn.Value + ")");
            sLocSamePos = sLocDupTracked = sLocDup = sLocUnloaded = sLocSuppressed = sLocKeptFrames = sLocKept = 0;
            // hitchLines is cleared here together with the hitch counters, and hitchOwners right
            // after, so the next interval starts with no per-owner hitch totals.
            sLandHitch = hitchLines = sHitches = sDgUnloaded = sDgSuppressed = sDgKept = sDgLandSlow = sDgLandFrames = sDgOwnFrameRooms = sDgCostSplits = sDgForcedStarts = sDgWaitFrames = 0;
            sHitchMax = sDgLandMax = sDgSnapMax = 0;
            hitchOwners.Clear();
            // The mirror line reuses the first report line and adds location and dungeon counters;
            // those counters are zeroed only after this block, which is why their reset comes
            // later than the others.
            if (Mirror.Value)
            {
                try
                {
                    // Split('\n')[0] takes just the first STATS line of the report; any exception
                    // while writing to this log is caught and dropped so the report still goes to
                    // Log.
                    BLog.LogInfo(sb.ToString().Split('\n')[0] + " | loc=" + sLocSpawns + "/" + sLocDelayed + "d maxLoc="
                        + sLocMax.ToString("0") + "ms(" + sLocMaxName + ") held=" + sLocHeld + " prewarm=" + sLocPrewarm
                        + " zonesPostponed=" + sZoneDeferred + " dungeons=" + sDungeons
                        + " dgMaxFrame=" + sDgMaxFrame.ToString("0.0") + "ms");
                }
                catch { }
            }
            // These location and dungeon counters are reset here, after the mirror line used them.
            sLocPreInstSync = sLocPreInstUsed = sLocPreInst = sLocSplit = sLocPrewarm = sLocHeld = sDgStaggered = sDgAborted = sDgFrames = sDungeons = sZoneDeferred = sZones = sLocForced = sLocDelayed = sLocSpawns = 0;
            sDgStaggerWall = 0;
            // sLocMaxName goes back to "-" so that the next report shows "-" when no location was
            // placed in the interval.
            sLocMaxName = "-"; sLocMax = sDgMaxFrame = 0;
            Log(sb.ToString());
            // pstats is cleared only after logging, so the per-prefab lists always cover exactly
            // one interval.
            pstats.Clear();
            sRegenDeferred = sTailHit = sTailFrames = sTails = sLoadObjs = sLoadFrames = 0;
            sTailMax = sLoadTotal = sLoadMax = 0; coFrameMs = 0;
            sRmTrips = sRmCapped = sRmCapFrames = sBlSorted = sBlReused = sWbDeferred = sWbJobs = 0; sWbMaxFrame = 0;
            sPrio = sCombatFrames = 0;
            sOverOne = sActiveFrames = sHmRuns = sHmForced = sHmDeferrals = sDistantSkips = sNearDeferred = sBudgetHitFrames = sObjs = 0;
            sSpawnTotal = sMaxSpawn = sHmTotal = sHmMax = 0;
            // drop deferred entries from heightmaps destroyed meanwhile
            List<Heightmap> dead = new List<Heightmap>();
            // Unity's == treats a destroyed object as null, so this finds entries whose heightmap
            // is gone; they are gathered first and removed afterwards, because removing from a
            // dictionary while enumerating it would throw.
            foreach (Heightmap h in deferred.Keys)
            {
                if (h == null) dead.Add(h);
            }
            foreach (Heightmap h in dead) deferred.Remove(h);
        }

        /// <summary>
        /// Binds the config entries of the location-asset section; the static fields set here are
        /// what BigV, ResMaxV, BigFastCheck and the other helpers read, and those helpers fall back
        /// to defaults while a field is still null. The AcceptableValueRange and
        /// AcceptableValueList arguments keep each value inside the given range or list.
        /// </summary>
        void ReserveConfig()
        {
            const string A = "Spawn Budget - Location Assets";
            // BigLocationMs is the threshold that BigV returns; with 0, BigFastCheck and
            // RefillIsBig never judge anything as big or fast.
            BigMs = Config.Bind(A, "BigLocationMs", 40f,
                new ConfigDescription("A world location whose normal placement takes this many ms or more " +
                    "(or whose asset load froze the game this long) is put on the remembered list " +
                    "(HitchFix.slowlocations.txt) for this PC, so from then on its asset is loaded and " +
                    "a hidden copy made behind loading screens. 0 = every location-load hitch is " +
                    "remembered, nothing is taken off.",
                    new AcceptableValueRange<float>(0f, 500f)));
            // Read by BigFastCheck as the number of fast placements in a row that takes a name off
            // the list; 0 disables removal for speed.
            FastDrop = Config.Bind(A, "DropAfterFastPlacements", 5,
                new ConfigDescription("A remembered location placed the normal way under BigLocationMs " +
                    "this many times in a row is taken off the list (and remembered as not big). One " +
                    "whose asset load itself froze the game over BigLocationMs stays. 0 = never take one off.",
                    new AcceptableValueRange<int>(0, 50)));
            RefillCopyAfterUse = Config.Bind(A, "RefillCopyAfterUse", true,
                "When a hidden copy of a remembered big location is used, start a new one on the next " +
                "calm frames so the next one is ready too (within MaxReserveCopies and the memory " +
                "budget). Off = a used copy is gone until the next loading screen.");
            // RefillOn points to the same entry object as RefillCopyAfterUse, so ResAfterUse sees
            // changes to this setting at once.
            RefillOn = RefillCopyAfterUse;
            // The 1 to 16 range is clamped again in ResMaxV, where GrowCopies can still raise the
            // effective limit.
            ResMax = Config.Bind(A, "MaxReserveCopies", 10,
                new ConfigDescription("Most hidden location copies (ready or being made) at a time, of " +
                    "every kind (behind loading screens, at the loaded-area edge, refills). " +
                    "MaxPrebuiltCopies still limits the ones made behind loading screens.",
                    new AcceptableValueRange<int>(1, 16)));
            BudgetMode = Config.Bind(A, "MemoryBudgetMode", "Auto",
                new ConfigDescription("How much memory hidden location copies may use. Auto = about " +
                    "AutoBudgetPercent of this PC's RAM, less on small PCs (8 GB or less: none, 16 GB: " +
                    "about 1.5 GB, 32 GB or more: the full percentage). Manual = ManualBudgetMB. Copies " +
                    "are also let go when free RAM gets low.",
                    new AcceptableValueList<string>("Auto", "Manual")));
            AutoPct = Config.Bind(A, "AutoBudgetPercent", 15,
                new ConfigDescription("Auto memory budget in percent of RAM (for 32 GB or more; scaled " +
                    "down on smaller PCs).",
                    new AcceptableValueRange<int>(0, 50)));
            ManualMB = Config.Bind(A, "ManualBudgetMB", 2048,
                new ConfigDescription("Memory budget in MB for hidden location copies when " +
                    "MemoryBudgetMode = Manual. 0 = no hidden copies.",
                    new AcceptableValueRange<int>(0, 65536)));
            ScanOn = Config.Bind(A, "SizeScanBehindLoadingScreen", true,
                "Behind the first loading screen, give every location a rough size (a few ms per frame; " +
                "cached in HitchFix.locationsizes.txt until the game or a mod changes). Used to estimate " +
                "copy memory and to rank first guesses. Off = no scan.");
            GuessSeeds = Config.Bind(A, "SizeGuessCandidates", 0,
                new ConfigDescription("How many of the biggest locations by size scan, not known yet, are " +
                    "tried as big for this session (not saved). One placed under BigLocationMs is dropped " +
                    "at once, one over it is kept and saved. 0 = guesses only rank, nothing is tried.",
                    new AcceptableValueRange<int>(0, 10)));
            FloorMaxMB = Config.Bind(A, "LowRamFloorMaxMB", 2560,
                new ConfigDescription("Hidden copies and kept assets are let go (one per 5 s) when " +
                    "Windows' available memory (free + standby) is under 10% of RAM, but never a higher " +
                    "floor than this many MB.",
                    new AcceptableValueRange<int>(512, 16384)));
            RamSkipUseless = Config.Bind(A, "LowRamSkipWhenUseless", true,
                "When available memory is under the floor but the hidden copies and kept assets of this " +
                "mod together are less than half of what is missing, nothing is let go (it would not " +
                "help, and they would only be loaded again). Off = always let one go.");
            // TopProtected reads this count to build its set of protected location hashes.
            ProtectTop = Config.Bind(A, "ProtectTopCopies", 3,
                new ConfigDescription("The copies and kept assets of this many worst remembered locations " +
                    "are never let go or refused for low RAM. 0 = none protected.",
                    new AcceptableValueRange<int>(0, 10)));
            // ScreenReq returns false for every hash while this is off.
            ProtectScreen = Config.Bind(A, "ProtectScreenRequests", true,
                "Assets and copies asked for behind the current loading screen are never let go for low " +
                "RAM while it is up and for 30 s after it ends.");
            RefillBigBehind = Config.Bind(A, "RefillBigOnlyBehindScreens", true,
                "A used copy of a location whose worst placement is BigLocationMs or more is made again " +
                "only behind the next loading screen (making it in play costs frames too). Smaller ones " +
                "are refilled on calm frames. Off = all on calm frames.");
            // MinCopySmall compares a location's worst known time with this value; 0 makes it
            // return false for everything.
            MinCopyMs = Config.Bind(A, "MinCopyWorstMs", 10.0f,
                new ConfigDescription("A remembered location whose measured worst placement is under this " +
                    "many ms gets no hidden copy (its asset is still kept loaded). 0 = no limit.",
                    new AcceptableValueRange<float>(0f, 200f)));
            // GuessRank returns 0 for every name while this is off.
            RankGuess = Config.Bind(A, "RankBySizeGuess", false,
                "Rank unmeasured remembered locations by the file-size guess too. Off = only measured " +
                "hitches and remembered load stalls rank; the size scan is kept for the memory estimate " +
                "and the log.");
            LoadPrioLow = Config.Bind(A, "AsyncLoadPriorityLowInWorld", true,
                "Keep Unity's background loading priority at Low while you play (vanilla's own in-world " +
                "value; less main-thread time per frame goes to finishing loads). Another mod's higher " +
                "value is undone in the world and put back behind loading screens.");
            EarlyLoad = Config.Bind(A, "EarlyLoadNearGameRequest", true,
                "When the game builds a zone, remembered big locations not placed yet in that zone and " +
                "the 8 around it get their asset load started at once (within the RAM floor; the top " +
                "ProtectTopCopies always), so it is ready when the game places them.");
        }

        /// <summary>
        /// Returns 0 before the config is bound, which callers treat as "no threshold".
        /// </summary>
        static float BigV() { return BigMs != null ? BigMs.Value : 0f; }
        /// <summary>
        /// The limit is ResMax clamped to 1..16, or 16 while unbound, raised to GrowCopies()+2 when
        /// GrowCopies is positive and larger; for example ResMax 10 with GrowCopies 12 gives 14,
        /// and with GrowCopies 0 gives 10.
        /// </summary>
        static int ResMaxV() { int r = ResMax != null ? Mathf.Clamp(ResMax.Value, 1, 16) : 16; int b = GrowCopies(); return b > 0 ? Math.Max(r, b + 2) : r; }
        /// <summary>
        /// Hash 0 stands for no location and gives null, and any exception from the lookup gives
        /// null as well, so callers only need a null check.
        /// </summary>
        static string LocNameOf(int h)
        {
            if (h == 0) return null;
            try { ZoneSystem.ZoneLocation l = GetLoc(h); return l != null ? l.m_prefabName : null; } catch { return null; }
        }
        // on the big list by a real measurement (not only a file-size guess)
        static bool LocListedReal(int h)
        {
            // A name listed only as a size guess fails this test; an unknown hash gives a null
            // name and also fails.
            string n = LocNameOf(h);
            return n != null && locSlowNames.Contains(n) && !locGuess.Contains(n);
        }
        static float GuessRank(string n)
        {
            // With ranking by size guess off, or no size row for the name, the rank is 0.
            if (RankGuess == null || !RankGuess.Value) return 0f;
            VpfSizeRow s;
            if (n == null || !locSize.TryGetValue(n, out s)) return 0f;
            // rank only, never a real measurement
            return Math.Min(0.99f, s.Guess() / 100000f);
        }
        // add / remove a name on the big list
        static void LocBigAdd(string n, int h, float m, string why)
        {
            // Adding clears any "not big" mark and any fast-placement streak, so a re-added name
            // starts a fresh count in BigFastCheck.
            locNotBig.Remove(n); locFast.Remove(n);
            locSlowNames.Add(n); locSlowMs[n] = m;
            // Hash 0 leaves the name-to-hash map untouched, so an earlier known hash for the name
            // is kept.
            if (h != 0) locByName[n] = h;
            while (locSlowNames.Count > (LaMax != null ? LaMax.Value : 16)) LocSlowDropOne();
            // The list is marked dirty and the save is scheduled 3 seconds later on the unscaled
            // clock, so several changes in a row lead to one save.
            locSlowDirty = true; locSaveAt = Time.unscaledTime + 3f;
            sBigAdded++;
            Log("big location remembered: " + n + " (" + why + ", BigLocationMs=" + BigV().ToString("0")
                + "; " + locSlowNames.Count.ToString()
                + " on the list" + (LaKeep != null && LaKeep.Value ? ", saved for every later session" : "") + ")");
        }
        static void LocBigRemove(string n, string why)
        {
            // TryGetValue leaves h at 0 when the name has no known hash, which skips the
            // hash-based cleanup below.
            int h; locByName.TryGetValue(n, out h);
            locSlowNames.Remove(n); locSlowMs.Remove(n); locStallMs.Remove(n); locFast.Remove(n);
            // The name moves from every big-list structure to locNotBig; guess records whether it
            // had only been a size guess, for the log line.
            bool guess = locGuess.Remove(n); locNotBig.Add(n);
            // a held (kept) copy of it has no more use either, let it go
            if (h != 0)
            {
                // Walks backwards so that RemoveAt does not skip the next entry; a failing Release
                // is caught and the entry is still removed.
                for (int i = locHeldRefs.Count - 1; i >= 0; i--)
                    if (locHeldRefs[i].Key == h) { try { locHeldRefs[i].Value.Release(); } catch { } locHeldRefs.RemoveAt(i); }
                // A pending refill for this hash is dropped too, so the calm-frame queue does not
                // make a copy of something no longer listed.
                resQueue.Remove(h);
            }
            locSlowDirty = true; locSaveAt = Time.unscaledTime + 3f;
            Log("location taken off the big list: " + n + " (" + why + ")" + (guess ? " (it was a size guess)" : "") + "; remembered as not big");
        }
        // a known big location was just placed in m ms: judge whether it stays on the list;
        // returns true when it was taken off
        static bool BigFastCheck(string n, float m)
        {
            // With no threshold (0 or unbound) nothing is ever judged, and the name stays on the
            // list.
            float big = BigV();
            if (big <= 0f) return false;
            if (m >= big)
            {
                // A slow placement breaks the fast streak by removing its count, which is what
                // makes the drop rule count placements "in a row".
                if (locFast.Remove(n)) locSlowDirty = true;
                if (locGuess.Remove(n))  // a size guess proved big: names with a real number list first
                {
                    sGuessKept++; locSlowDirty = true; locSaveAt = Time.unscaledTime + 3f;
                    Log("size guess confirmed: " + n + " placed in " + m.ToString("0") + " ms (kept and saved)");
                }
                return false;
            }
            // A guess placed under the threshold is removed at once, without waiting for FastDrop
            // placements.
            if (locGuess.Contains(n))  // a size guess placed under BigLocationMs is wrong, drop it at once
            {
                sGuessDropped++;
                LocBigRemove(n, "size guess, but placed in " + m.ToString("0") + " ms");
                return true;
            }
            // LocStallMs at or over the threshold keeps the name no matter how fast placements
            // are.
            if (LocStallMs(n) >= big) { sBigKeptStall++; return false; }  // its asset load itself froze big earlier: never dropped for placement speed
            // Trace with BigLocationMs 40 and FastDrop 5: a placement in 25 ms with a stored
            // streak of 4 gives fc 5, which reaches the drop count, and the name is removed; a
            // placement in 45 ms earlier would have removed the streak and restarted it at 1.
            int c; int fc = (locFast.TryGetValue(n, out c) ? c : 0) + 1; locFast[n] = fc;
            sBigFast++; locSlowDirty = true; locSaveAt = Time.unscaledTime + 3f;
            // FastDrop 0, or unbound, means the streak is still counted and saved but nothing is
            // ever removed for it.
            int drop = FastDrop != null ? FastDrop.Value : 0;
            if (drop > 0 && fc >= drop)
            {
                sBigDropped++;
                LocBigRemove(n, fc.ToString() + " normal placements in a row under BigLocationMs, last " + m.ToString("0.0") + " ms");
                return true;
            }
            return false;
        }
        // a hidden copy of a remembered location was just used: line up another one (the queue is tried on calm frames)
        static void ResAfterUse(int h)
        {
            // A used copy that was itself a refill is counted, whether or not a new one is queued.
            if (refilled.Remove(h)) sRefillUsed++;
            // Nothing is queued when refilling is off or unbound, for hash 0, or when the location
            // is listed only by a size guess.
            if (RefillOn == null || !RefillOn.Value || h == 0 || !LocListedReal(h)) return;
            // The minimum worth of a copy is checked again here, so a worst time measured after
            // the first copy can stop the refill.
            if (MinCopySmall(h)) return;
            // The Contains check keeps the queue free of duplicates, so repeated uses before a
            // refill still give one entry.
            if (!resQueue.Contains(h)) { resQueue.Add(h); sRefillQueued++; }
        }
        static bool RefillIsBig(int h)
        {
            // With no threshold nothing counts as big for refill purposes.
            float big = BigV();
            if (big <= 0f) return false;
            string n = LocNameOf(h);
            // Uses the larger of the worst placement and the asset-load stall; for example worst
            // 30 ms and stall 55 ms against a threshold of 40 makes it big.
            return Math.Max(LocWorstMs(n), LocStallMs(n)) >= big;
        }
        // same per-PC minimum as when the copy was first queued: not worth the memory when its worst
        // placement is only a small frame (read here too, so a measured worst added meanwhile counts)
        static bool MinCopySmall(int h)
        {
            // Off when MinCopyWorstMs is 0 or the config is unbound.
            if (MinCopyMs == null || MinCopyMs.Value <= 0f) return false;
            string n = LocNameOf(h);
            if (n == null) return false;
            // An unmeasured location (0) is never called small, so it can still get a copy; with a
            // minimum of 10, a worst of 6 ms is small and one of 12 ms is not.
            float w = Math.Max(LocWorstMs(n), LocStallMs(n));
            return w > 0f && w < MinCopyMs.Value;
        }
        // when each remembered location was last asked for (the record is cleared past 512 entries)
        static void NoteReq(int h)
        {
            // Hash 0 is never recorded.
            if (h == 0) return;
            // Past 512 entries the whole record is emptied at once, so older requests are
            // forgotten and ScreenReq returns false for them until they are asked for again.
            if (reqAt.Count > 512) reqAt.Clear();
            reqAt[h] = Time.unscaledTime;
        }
        // asked for since the current or last loading screen started, while it is up or within 30 s after it ended:
        // it will be placed within seconds, do not free what was paid for
        static bool ScreenReq(int h)
        {
            float st = 0f;
            // False when the option is off, no loading screen has started yet (negative start
            // time), the hash was never asked for, or it was asked for before the current or last
            // screen began.
            if (ProtectScreen == null || !ProtectScreen.Value || locScreenStartT < 0f || !reqAt.TryGetValue(h, out st) || st < locScreenStartT)
                return false;
            // For example, a screen shown from 100 s to 130 s with a request at 110 s keeps the
            // hash protected until 160 s, and ScreenReq returns false from then on.
            return locScreenOn || Time.unscaledTime - locScreenEndT < 30f;
        }
        // the ProtectTopCopies most expensive remembered ones never let go or refused for low RAM
        // (TopProtected rebuilt at most every second)
        static bool TopProtected(int h)
        {
            // A count of 0 or less, or hash 0, protects nothing.
            int n = ProtectTop != null ? ProtectTop.Value : 0;
            if (n <= 0 || h == 0) return false;
            // The set is rebuilt when more than one second has passed since the last build, so
            // frequent calls reuse the same set.
            if (Time.unscaledTime - topAt > 1f)
            {
                topAt = Time.unscaledTime; topSet.Clear();
                List<string> r = new List<string>();
                // Only names with a real measurement, not size guesses, and a worst or stall time
                // above 0 are ranked.
                foreach (string k in locSlowNames) if (!locGuess.Contains(k) && Math.Max(LocWorstMs(k), LocStallMs(k)) > 0f) r.Add(k);
                // Sorted by the larger of worst placement and stall, largest first.
                r.Sort((x, y) => Math.Max(LocWorstMs(y), LocStallMs(y)).CompareTo(Math.Max(LocWorstMs(x), LocStallMs(x))));
                ZoneSystem zs = ZoneSystem.instance;
                // Names whose hash cannot be found are skipped without using a slot, so the set
                // may hold fewer than ProtectTop hashes; without a ZoneSystem instance it stays
                // empty.
                for (int i = 0; i < r.Count && topSet.Count < n; i++)
                {
                    int k2 = zs != null ? LocHashByName(zs, r[i]) : 0;
                    if (k2 != 0) topSet.Add(k2);
                }
            }
            return topSet.Contains(h);
        }
        /// <summary>
        /// A hash is protected from low-RAM release when it is one of the top remembered locations
        /// or was requested behind the current or last loading screen.
        /// </summary>
        static bool RamProtected(int h) { return TopProtected(h) || ScreenReq(h); }
        // memory held by kept assets only (not those with a hidden copy ready or being made)
        static float HeldMB()
        {
            // Sums CopyMB for each held reference whose hash has neither a ready copy nor one in
            // progress; a hash held more than once is summed once per entry.
            float s = 0f;
            foreach (KeyValuePair<int, SoftReferenceableAssets.SoftReference<GameObject>> kv in locHeldRefs)
                if (!preReady.ContainsKey(kv.Key) && !preOps.ContainsKey(kv.Key)) s += CopyMB(kv.Key, null);
            return s;
        }
    }
}
