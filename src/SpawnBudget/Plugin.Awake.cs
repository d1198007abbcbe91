/*
 * Sets up the spawn-budget plugin once at startup and then runs its per-frame bookkeeping. Awake
 * records the instance and logger, and returns early in a batch-mode or null-graphics process.
 * Otherwise it binds every config entry, reads the previous session's log, and then opens a fresh
 * one. It then runs the config helpers and applies each Harmony patch inside its own try block. A
 * failed hook only switches its own feature off, through flags such as objOk, locSplitOk, slOk,
 * dgOk and commitOk. Update calls the per-frame ticks and a timed STATS report, and InGame,
 * Loading and Settled share per-frame state that decides when spreading applies.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SpawnBudget
{
    public partial class Plugin : ValheimPerformanceFixes.ModuleBehaviour
    {
        /// <summary>
        /// Unity calls this once when the plugin component starts. The order inside it is fixed by
        /// its dependencies. Entries must exist before the helpers and status lines read them, the
        /// old log must be read before the writer truncates it, and split activation must be
        /// patched before slim models copy its flag.
        /// </summary>
        void Awake()
        {
            // These are assigned before the headless check, so they hold values even in a process
            // that patches nothing.
            inst = this;
            // BLog gives static methods such as Log a way to reach this instance's BepInEx logger.
            BLog = Logger;
            // A batch-mode or null-graphics process returns before any config entry is bound and
            // before SpawnBudget.log is opened. In such a process none of this mod's config fields
            // are assigned and none of its patches exist.
            if (Application.isBatchMode || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                // This goes straight to the BepInEx logger, because Log would write nowhere here:
                // the log writer and Mirror are both still unset.
                Logger.LogInfo("SpawnBudget 2.2.1: headless/server process detected, not patching anything.");
                // Unity still calls Update every frame in this case. ReportSec then stays null,
                // which is why Update returns before any report, while each guarded tick runs on
                // unbound state inside its own try.
                return;
            }
            // Every entry is bound before the config helpers and before any patch, so the status
            // lines written while patching can read their values.
            Mirror = Config.Bind("Spawn Budget - Diagnostics", "MirrorToLogOutput", true,
                "Also write patch status, ENGAGED and the STATS headline to BepInEx LogOutput.log (full detail stays in BepInEx/SpawnBudget.log).");
            // Each Bind registers section, key, default and description. A value already saved in
            // the config file takes precedence over the default, so changing a default here does
            // not touch existing installs. Where an AcceptableValueRange is given, BepInEx clamps
            // a stored value into that range.
            DgSpread = Config.Bind("Spawn Budget - Dungeon", "SpreadRooms", false,
                "EXPERIMENTAL, off by default. Client only, world visible: place a dungeon's rooms over several frames (RoomBudgetMs per frame, >=1 room/frame) instead of all in one frame. Rooms are seeded per position, so the result is identical; the zone stays 'loading' until done (as vanilla during asset load). Disabled automatically if another mod patches DungeonGenerator.Spawn.");
            DgStagger = Config.Bind("Spawn Budget - Dungeon", "StaggerRoomLoads", true,
                "Client, world visible: issue a dungeon's room prefab async loads a few unique assets at a time instead of all at once, so Unity integrates them on the main thread over several frames. Room list/positions come from the ZDO (unchanged); only load timing changes.");
            DgUnSpread = Config.Bind("Spawn Budget - Dungeon", "SpreadDungeonUnloads", true,
                "When several dungeon interiors leave the area at once, let them go one at a time (DungeonUnloadGapFrames apart, at most 2 s later than vanilla) so their destroy cost does not land in one frame.");
            // The range 1 to 60 keeps at least one frame between two interior unloads. With the
            // default 5, three interiors that leave together are spread across about ten frames
            // instead of one.
            DgUnGap = Config.Bind("Spawn Budget - Dungeon", "DungeonUnloadGapFrames", 5,
                new ConfigDescription("Frames between two dungeon interior unloads when SpreadDungeonUnloads is on.", new AcceptableValueRange<int>(1, 60)));
            DgVerify = Config.Bind("Spawn Budget - Dungeon", "VerifyRoomsAfterStagger", true,
                "After a dungeon's room loads were staggered, check that every planned room was built and is switched on; missing rooms are built at once (vanilla PlaceRoom), switched-off ones switched on, and both are logged. A dungeon still waiting for rooms after 20 s is finished.");
            DgStagModded = Config.Bind("Spawn Budget - Dungeon", "StaggerModdedDungeons", true,
                "Also stagger room loads of dungeons that are not in VanillaDungeonNames (mod dungeons). Off = mod dungeons load their rooms the vanilla way.");
            // The entries are name prefixes. A vanilla dungeon whose generator name matches none
            // of them is treated as modded.
            DgVanillaNames = Config.Bind("Spawn Budget - Dungeon", "VanillaDungeonNames",
                "DG_ForestCrypt,DG_SunkenCrypt,DG_Cave,DG_DvergrTown,DG_DvergrBoss,DG_Hildir,DG_MeadowsFarm,DG_MeadowsVillage,DG_PlainsFortress,DG_AshlandsCastle,DG_CharredFortress,DG_PutridHole",
                "Comma list of dungeon generator name prefixes treated as vanilla by StaggerModdedDungeons (a name rule: edit it if a vanilla dungeon is named differently).");
            DgStagExclude = Config.Bind("Spawn Budget - Dungeon", "StaggerExcludeList", "",
                "Comma list; a dungeon whose generator or location name contains one of these (any case) loads its rooms the vanilla way. Empty = none.");
            // Clamped to 1..16. The default of 1 means one unique room prefab load at a time while
            // staggering. Whether that count is per dungeon or shared depends on
            // GlobalLoadsInFlight, bound further down.
            DgMaxLoads = Config.Bind("Spawn Budget - Dungeon", "MaxRoomLoadsInFlight", 1,
                new ConfigDescription("Unique room prefabs loading at the same time while staggering. Default 1 so SoftEntry crypt loads do not stack EarlyUpdate spikes.", new AcceptableValueRange<int>(1, 16)));
            LocHoldFrame = Config.Bind("Spawn Budget - Locations", "HoldOneFrameAfterLoad", true,
                "When a location's asset has just finished loading, delay its instantiate to the next frame so asset integration and instantiate do not land in the same frame.");
            LocPrewarm = Config.Bind("Spawn Budget - Locations", "PrewarmFromQueue", true,
                "Request the location asset load (vanilla PokeCanSpawnLocation via ShouldDelayProxyLocationSpawning) as soon as a LocationProxy ZDO is in the pending creation queue, before the proxy is instantiated.");
            LocSplit = Config.Bind("Spawn Budget - Locations", "SplitHeavyLocationActivation", true,
                "Client, settled in-game only: a heavy location is instantiated inactive in one frame and activated (Awake/OnEnable, renderers, SnapToGround) in the next frame, so its cost is spread over 2 frames. The next location is held until the activation is done.");
            // This entry has no AcceptableValueRange, so whatever float the file holds is used
            // unclamped. The same holds for the other plain-default entries below, such as
            // HeavyLocationTransforms, PostponeIfLastFrameOverMs, MaxDeferFrames and
            // MaxDeferTicks.
            LocHeavyMs = Config.Bind("Spawn Budget - Locations", "HeavyLocationMs", 8f,
                "Generic rule for ALL locations (vanilla and modded): a location whose last unsplit spawn took longer than this is treated as heavy (learned per session).");
            // An integer transform-count threshold. Per its description, 0 makes every location
            // count as heavy, so every one goes through split activation when that patch is
            // available.
            LocHeavyPieces = Config.Bind("Spawn Budget - Locations", "HeavyLocationTransforms", 80,
                "A location prefab with more than this many child transforms is treated as heavy from its first spawn (0 = split every location). Lower = more POIs split across frames; default 80 covers more swamp/MWL buildings.");
            LocHeavyList = Config.Bind("Spawn Budget - Locations", "HeavyLocations", "",
                "Optional extra names (normally empty; the ms/transform rules already cover every location).");
            LocSoftCap = Config.Bind("Spawn Budget - Locations", "SoftCapHeavyActivation", true,
                "After a heavy location is instantiated inactive, activate it under SoftCapBudgetMs and defer SnapToGround to the next frame so activation does not hitch. Off = old 2-frame split only.");
            LocPreInst = Config.Bind("Spawn Budget - Locations", "PreInstantiateHeavy", true,
                "For heavy overworld LocationProxy locations, start Unity InstantiateAsync while approaching AND during arrival/teleport screens so SoftReferenceableAssets.Instantiate is not paid on the spawn frame. Spawn waits (up to MaxDeferFrames) for the clone.");
            // Clamped to 4..40 ms. A smaller stored value such as 2 is raised to 4 when read.
            LocSoftCapMs = Config.Bind("Spawn Budget - Locations", "SoftCapBudgetMs", 5f,
                new ConfigDescription("Per-frame ms budget for deferred heavy-location activation (Awake/OnEnable). SnapToGround runs on the following frame. Default 5 (was 10 before 2.2.0).", new AcceptableValueRange<float>(4f, 40f)));
            LocProxySoftMs = Config.Bind("Spawn Budget - Locations", "SoftCapProxyCreateMs", 12f,
                new ConfigDescription("If creating a LocationProxy (or its location spawn) took longer than this many ms, SoftCap that location on the next activation path so Awake/SnapToGround do not stack on the same hitch.", new AcceptableValueRange<float>(4f, 40f)));
            DgSoftEntry = Config.Bind("Spawn Budget - Dungeon", "SoftEntry", true,
                "When entering a crypt/dungeon, stagger room asset loads AND place rooms across frames with SoftEntryWallMs as a hard per-frame wall (~18 ms) so opening a crypt does not freeze for hundreds of ms. Starts as soon as the world is visible (loads before you can reach the next rooms). Independent of SpreadRooms; leave SpreadRooms off unless you want spread without SoftEntry.");
            DgWallMs = Config.Bind("Spawn Budget - Dungeon", "SoftEntryWallMs", 18f,
                new ConfigDescription("Hard per-frame wall (ms) for SoftEntry room loads and room placement. Aim: no dungeon wall above ~20 ms.", new AcceptableValueRange<float>(6f, 40f)));
            DistBacklogAware = Config.Bind("Spawn Budget - General", "BacklogAwareDistantSkip", true,
                "Also skip distant object creation (LocationProxy etc.) while many nearby objects are still waiting (NearBacklogThreshold), so nearby scenery fills in first.");
            NearBacklog = Config.Bind("Spawn Budget - General", "NearBacklogThreshold", 40,
                new ConfigDescription("With BacklogAwareDistantSkip, skip distant creation while at least this many nearby objects are still waiting to appear.", new AcceptableValueRange<int>(5, 300)));
            // The four hysteresis values below work together. KeepLoadedSec and KeepExtraZones
            // bound how long and how far a location may outlive the loaded area. ReloadCooldownSec
            // and AlwaysReloadWithinMeters bound when it may come back.
            HyOn = Config.Bind("Spawn Budget - Location Hysteresis", "Enabled", true,
                "Client, settled in-game only: stop the unload/reload loop of locations at the rim of the loaded area when you move back and forth over a zone line (fights, kiting). A location that just left the area stays loaded for KeepLoadedSec if it is within KeepExtraZones of the rim, and one that was unloaded anyway is not re-created for ReloadCooldownSec unless it is within AlwaysReloadWithinMeters. Nearby objects are never affected.");
            // Clamped to 0..300 s. Zero is the documented way back to immediate, unmodded
            // unloading.
            HyKeepSec = Config.Bind("Spawn Budget - Location Hysteresis", "KeepLoadedSec", 30f,
                new ConfigDescription("Seconds a location that left the loaded area is kept loaded before it is unloaded (0 = unload immediately, vanilla).", new AcceptableValueRange<float>(0f, 300f)));
            // With the default of 1, a location may stay loaded up to 64 m beyond the loaded area.
            // The maximum of 3 allows 192 m.
            HyExtra = Config.Bind("Spawn Budget - Location Hysteresis", "KeepExtraZones", 1,
                new ConfigDescription("Only keep a location loaded while it is at most this many zones (64 m) beyond the vanilla loaded area.", new AcceptableValueRange<int>(0, 3)));
            // Clamped to 0..120 s, with 0 switching the cooldown off. AlwaysReloadWithinMeters,
            // next, overrides it for close locations.
            HyCooldown = Config.Bind("Spawn Budget - Location Hysteresis", "ReloadCooldownSec", 10f,
                new ConfigDescription("After a location was unloaded, do not re-create it for this many seconds unless you are close to it (0 = off).", new AcceptableValueRange<float>(0f, 120f)));
            HyClose = Config.Bind("Spawn Budget - Location Hysteresis", "AlwaysReloadWithinMeters", 128f,
                new ConfigDescription("A location within this distance (XZ) of you is always re-created immediately, cooldown or not.", new AcceptableValueRange<float>(0f, 500f)));
            // Settled reads this on every call, so a change applies at once. With the default 10,
            // Settled turns true 10 s after the first in-game call with a player present.
            SettleGrace = Config.Bind("Spawn Budget - General", "SettleGraceSec", 10f,
                new ConfigDescription("Zone throttle / location hold+prewarm / room-load stagger stay vanilla until the player has spawned and the loading screen has been gone this long.", new AcceptableValueRange<float>(0f, 120f)));
            // Compared with the previous frame's length, together with the object budget and
            // location spawns named in the description, to decide whether a client zone spawn is
            // postponed.
            ZoneHeavyMs = Config.Bind("Spawn Budget - Zones", "PostponeIfLastFrameOverMs", 40f,
                "Postpone a client zone spawn if the previous frame took longer than this (or spent the object budget, or spawned a location).");
            DgBudgetMs = Config.Bind("Spawn Budget - Dungeon", "RoomBudgetMs", 5f,
                new ConfigDescription("Per-frame ms for dungeon room placement when SoftEntry/SpreadRooms is on. SoftEntry also clamps to SoftEntryWallMs.", new AcceptableValueRange<float>(1f, 50f)));
            LocSerialize = Config.Bind("Spawn Budget - Locations", "SerializeProxySpawns", true,
                "Client only, world visible: at most one LocationProxy location spawn per frame, and none while this frame's object budget is spent or a dungeon is being spread (uses vanilla's own ShouldDelayProxyLocationSpawning retry).");
            LocBudgetMs = Config.Bind("Spawn Budget - Locations", "DelayWhenFrameSpawnOverMs", 5f,
                "Delay a location spawn if object creation this frame already exceeded this. Default 5 (was 6 before 2.2.0).");
            LocMaxDefer = Config.Bind("Spawn Budget - Locations", "MaxDeferFrames", 30,
                "After this many consecutive delayed frames one location is let through regardless.");
            // MaxDeferTicks, bound two entries below, caps how often one zone can be postponed in
            // a row. With the default 10 and the 0.1 s retry, a zone waits about 1 s at most.
            ZoneThrottle = Config.Bind("Spawn Budget - Zones", "ThrottleClientZoneSpawns", true,
                "Client only, world visible: postpone ZoneSystem.SpawnZone (client mode) to a later tick if a zone or location already spawned this frame or the object budget is spent (vanilla retries every 0.1 s).");
            ZoneMaxDefer = Config.Bind("Spawn Budget - Zones", "MaxDeferTicks", 10,
                "After this many consecutive postponed attempts a zone spawns regardless.");
            // This value is read again on every query of the SpawnBudget overlap lambda further
            // down, together with objOk.
            Enabled = Config.Bind("Spawn Budget - General", "Enabled", true,
                "Limit time spent creating objects per frame while in-game (never during the loading screen, never on a server).");
            // Clamped to 1..50 ms. While the adaptive budget is on, its lenient and aggressive
            // values stand in for this one, per the Adaptive description.
            BudgetMs = Config.Bind("Spawn Budget - General", "BudgetMs", 5f,
                new ConfigDescription("Per-frame milliseconds for object creation (near + distant combined). Default 5 (was 6 before 2.2.0). At least one near object is always created per frame.", new AcceptableValueRange<float>(1f, 50f)));
            // Clamped to 0..100 m, where 0 turns the priority radius off. PriorityMaxPerFrame,
            // next, bounds how many objects it can force through in one frame.
            PrioRadius = Config.Bind("Spawn Budget - General", "PriorityRadius", 40f,
                new ConfigDescription("Objects within this many meters of you are never deferred by the time budget or count cap (up to PriorityMaxPerFrame per frame); spreading only happens farther out. Live. 0 = off.", new AcceptableValueRange<float>(0f, 100f)));
            // The third argument of ConfigDescription is a tag. Here it marks the entry as
            // advanced for a configuration manager that reads ConfigurationManagerAttributes.
            PrioMax = Config.Bind("Spawn Budget - General", "PriorityMaxPerFrame", 40,
                new ConfigDescription("Safety cap for priority-radius objects created in one frame.", new AcceptableValueRange<int>(5, 200), new ConfigurationManagerAttributes { IsAdvanced = true }));
            // The entries of this section form a pressure-to-budget mapping. At or below
            // LowPressure the lenient value is used, at or above HighPressure the aggressive one,
            // and Strength scales how far full pressure moves toward it.
            AdOn = Config.Bind("Spawn Budget - Adaptive", "Enabled", true,
                "Out of combat, scale the per-frame object budget with load pressure (pending near/distant objects, postponed zones/locations, frame time, active instance count -> 0..1, smoothed). Low pressure = LenientBudgetMs (near vanilla), high = AggressiveBudgetMs. Replaces General/BudgetMs while on. PriorityRadius objects are never deferred either way.");
            AdLen = Config.Bind("Spawn Budget - Adaptive", "LenientBudgetMs", 5f,
                new ConfigDescription("Object creation ms/frame at low pressure.", new AcceptableValueRange<float>(2f, 50f)));
            AdAgg = Config.Bind("Spawn Budget - Adaptive", "AggressiveBudgetMs", 4f,
                new ConfigDescription("Object creation ms/frame at high pressure.", new AcceptableValueRange<float>(1f, 50f)));
            AdLow = Config.Bind("Spawn Budget - Adaptive", "LowPressure", 0.25f,
                new ConfigDescription("Pressure at/below which the lenient value is used.", new AcceptableValueRange<float>(0f, 1f)));
            AdHigh = Config.Bind("Spawn Budget - Adaptive", "HighPressure", 0.75f,
                new ConfigDescription("Pressure at/above which the aggressive value is used.", new AcceptableValueRange<float>(0f, 1f)));
            AdStr = Config.Bind("Spawn Budget - Adaptive", "Strength", 1f,
                new ConfigDescription("How far toward the aggressive value full pressure goes (0 = always lenient, 1 = all the way).", new AcceptableValueRange<float>(0f, 1f)));
            // RiseSec and FallSec are separate EMA time constants. With the defaults, pressure is
            // followed upward in about 4 s and downward in about 10 s.
            AdRise = Config.Bind("Spawn Budget - Adaptive", "RiseSec", 4f,
                new ConfigDescription("Smoothing time (EMA) when pressure rises.", new AcceptableValueRange<float>(0.5f, 30f)));
            AdFall = Config.Bind("Spawn Budget - Adaptive", "FallSec", 10f,
                new ConfigDescription("Smoothing time (EMA) when pressure falls (slower = no flip-flopping while traveling).", new AcceptableValueRange<float>(0.5f, 60f)));
            // The default 16.7 ms is one frame at 60 fps (1000 / 60).
            AdFrameMs = Config.Bind("Spawn Budget - Adaptive", "TargetFrameMs", 16.7f,
                new ConfigDescription("Frame time treated as 'no headroom left' starts above this (16.7 = 60 fps).", new AcceptableValueRange<float>(5f, 50f), new ConfigurationManagerAttributes { IsAdvanced = true }));
            // Combat Mode has two budgets. CombatBudgetMs applies beyond PriorityRadius while in
            // combat, with EaseSec blending in and out. CombatEnterHoldSec and CombatExitDelaySec,
            // bound later, time the entry and exit.
            CmbOn = Config.Bind("Spawn Budget - Combat Mode", "Enabled", true,
                "While in combat (alerted hostile within DetectRange, or you took/dealt damage) use CombatBudgetMs for object creation beyond PriorityRadius, so spawning far stuff does not steal frame time mid-fight. Checked 4x/s; eases back over EaseSec after ExitDelaySec.");
            CmbBudget = Config.Bind("Spawn Budget - Combat Mode", "CombatBudgetMs", 3f,
                new ConfigDescription("Per-frame object creation ms while in combat (normal: General/BudgetMs).", new AcceptableValueRange<float>(1f, 50f)));
            CmbDetect = Config.Bind("Spawn Budget - Combat Mode", "DetectRange", 30f,
                new ConfigDescription("Alerted hostiles within this many meters count as combat.", new AcceptableValueRange<float>(10f, 80f)));
            // This entry is still bound, with range 1..30, so the key keeps its place in existing
            // files. Its replacement, CombatExitDelaySec, is bound further down as CmbExit2.
            CmbExit = Config.Bind("Spawn Budget - Combat Mode", "ExitDelaySec", 5f,
                new ConfigDescription("Ignored (kept so existing configs stay valid); see CombatExitDelaySec.", new AcceptableValueRange<float>(1f, 30f)));
            CmbEase = Config.Bind("Spawn Budget - Combat Mode", "EaseSec", 3f,
                new ConfigDescription("Seconds to blend between normal and combat budget.", new AcceptableValueRange<float>(0.5f, 10f)));
            SkipDistant = Config.Bind("Spawn Budget - General", "DeferDistantWhenOverBudget", true,
                "Skip distant-object creation once the frame budget is spent.");
            // No range is attached. Per its description, the near cap follows max(pending / 100,
            // this), so with 2,500 pending objects and the default 10 the near cap is 25.
            MaxPerFrame = Config.Bind("Spawn Budget - General", "MaxObjectsPerFrame", 10,
                "Count cap per frame (vanilla 10; near cap is max(pending/100, this) like vanilla). The time budget usually stops earlier.");
            LogSlow = Config.Bind("Spawn Budget - Diagnostics", "LogSlowObjects", true,
                "Log single objects whose creation exceeds SlowObjectMs to BepInEx/SpawnBudget.log (+ a top list every 60 s).");
            // Bound with a default but, per its description, not used. ListObjectsOverMs is the
            // threshold actually listed in STATS.
            SlowMs = Config.Bind("Spawn Budget - Diagnostics", "SlowObjectMs", 3f,
                "Unused (kept so existing configs stay valid); see ListObjectsOverMs.");
            // Update never waits less than 5 s between reports, so a stored value of 2 behaves
            // like 5.
            ReportSec = Config.Bind("Spawn Budget - Diagnostics", "ReportIntervalSeconds", 60f,
                "Interval of the STATS summary line.");
            // This value and SliceAllRegeneratePaths are printed in the heightmap patch status
            // lines below. That is why they must be bound before patching.
            HmEnabled = Config.Bind("Spawn Budget - Heightmap", "Enabled", true,
                "Time-slice delayed terrain (Heightmap) rebuilds so they don't stack with each other or with object spawns.");
            HmBudgetMs = Config.Bind("Spawn Budget - Heightmap", "HeightmapBudgetMs", 4f,
                "After the first rebuild of a frame, further rebuilds only run while heightmap time this frame is below this.");
            FrameBudgetMs = Config.Bind("Spawn Budget - Heightmap", "CombinedFrameBudgetMs", 5f,
                "Defer a (non-protected) rebuild if object creation + heightmap rebuilds already used this much of the frame.");
            // Measured on the XZ plane, with height ignored. A heightmap whose center lies within
            // 96 m of the player is never deferred with the default.
            HmProtect = Config.Bind("Spawn Budget - Heightmap", "ProtectRadius", 96f,
                "Heightmaps whose center is within this many metres (XZ) of the player are never deferred.");
            HmMaxDefer = Config.Bind("Spawn Budget - Heightmap", "MaxDeferFrames", 20,
                "A heightmap is never deferred more than this many frames in a row.");
            HmAllPaths = Config.Bind("Spawn Budget - Heightmap", "SliceAllRegeneratePaths", true,
                "Also route immediate rebuilds (TerrainComp load / Poke(0), re-enable) of already-built heightmaps beyond ProtectRadius through the sliced path. Heightmaps that have never been built (no collider) are never deferred.");
            // InGame uses this when the loading screen goes away, setting tailUntil to the current
            // unscaled time plus this many seconds.
            TailSec = Config.Bind("Spawn Budget - Diagnostics", "TailSeconds", 15f,
                "Seconds after a loading screen / teleport / respawn ends that count as the 'tail' in STATS.");
            // Arrival mode covers only teleport and respawn screens. A first world load has no
            // local player yet and stays unmodded.
            ArOn = Config.Bind("Spawn Budget - Arrival", "Enabled", true,
                "Client only: while a teleport/respawn screen is up and the local player exists and is alive, create objects nearest-first within ArrivalBudgetMs per frame instead of vanilla's 100+ objects per frame (fewer 100-200 ms frames). The first world load (no player yet) stays vanilla. Can make the black screen last slightly longer because the game waits for nearby objects.");
            ArBudget = Config.Bind("Spawn Budget - Arrival", "ArrivalBudgetMs", 25f,
                new ConfigDescription("Object creation ms/frame during the arrival screen.", new AcceptableValueRange<float>(5f, 200f)));
            // Clamped to 0..30 s. With the default 4, the arrival budget of 25 ms blends down to
            // the normal budget over the 4 s after the screen clears.
            ArRamp = Config.Bind("Spawn Budget - Arrival", "ArrivalRampSec", 4f,
                new ConfigDescription("After the screen clears, blend from ArrivalBudgetMs down to the normal budget over this many seconds (0 = switch at once).", new AcceptableValueRange<float>(0f, 30f)));
            ArDistMax = Config.Bind("Spawn Budget - Arrival", "ArrivalDistantMaxPerFrame", 40,
                new ConfigDescription("Distant objects (location proxies etc.) created per frame during the arrival screen.", new AcceptableValueRange<int>(1, 500)));
            DistMax = Config.Bind("Spawn Budget - General", "DistantMaxPerFrame", 10,
                new ConfigDescription("In-game cap on distant objects (LocationProxy etc.) created per frame; they are now created nearest-first. The time budget still applies.", new AcceptableValueRange<int>(1, 200)));
            // Clamped to 0..600 s. Zero keeps every un-created distant object in the pressure
            // count, however long it has waited.
            PendStale = Config.Bind("Spawn Budget - Adaptive", "PendDistStaleSec", 30f,
                new ConfigDescription("A distant object that stayed un-created this long (invalid prefab, suppressed reload, zone not ready) stops counting toward pendDist pressure (0 = count all un-created).", new AcceptableValueRange<float>(0f, 600f)));
            // Clamped to 1..10. The floor of 1 keeps at least one location spawn possible per
            // frame.
            LocMaxPF = Config.Bind("Spawn Budget - Locations", "LocationMaxPerFrame", 1,
                new ConfigDescription("At most this many LocationProxy location spawns per frame (also during the arrival screen once the player exists).", new AcceptableValueRange<int>(1, 10)));
            LocOverMs = Config.Bind("Spawn Budget - Locations", "LocationDeferIfFrameOverMs", 15f,
                new ConfigDescription("In-game, delay a location spawn while the previous frame took longer than this (still bounded by MaxDeferFrames; 0 = off). Default 15 so heavy swamp locations do not stack on a slow frame.", new AcceptableValueRange<float>(0f, 200f)));
            // Clamped to 0..15 s. Damage signals skip this hold; only the alerted-hostile signal
            // has to last.
            CmbEnterHold = Config.Bind("Spawn Budget - Combat Mode", "CombatEnterHoldSec", 3f,
                new ConfigDescription("An alerted-hostile signal must last this long before combat mode starts (taking or dealing damage enters at once).", new AcceptableValueRange<float>(0f, 15f)));
            CmbExit2 = Config.Bind("Spawn Budget - Combat Mode", "CombatExitDelaySec", 12f,
                new ConfigDescription("Seconds without any combat signal before combat mode ends (replaces ExitDelaySec).", new AcceptableValueRange<float>(1f, 60f)));
            // The timing this threshold is compared with comes from the CoPre and CoPost pair
            // patched around CreateObject further down.
            ListObjMs = Config.Bind("Spawn Budget - Diagnostics", "ListObjectsOverMs", 10f,
                "STATS lists every prefab with a single creation over this many ms (whole CreateObject incl. all mods' patches).");
            // World Budget replaces separate per-system budgets with one shared per-frame figure.
            // The first job of a frame always runs, so a single job larger than the budget still
            // makes progress.
            WbOn = Config.Bind("Spawn Budget - World Budget", "Enabled", true,
                "Share ONE time budget per frame between everything that builds the world while you play: locations, dungeon rooms, new zones and terrain pieces. Before, each had its own budget, so two of them could still land in the same frame and add up to a hitch. The first job in a frame always runs (nothing waits forever) and nothing is held back while a loading screen is up.");
            WbMs = Config.Bind("Spawn Budget - World Budget", "BudgetMs", 5f,
                new ConfigDescription("How many milliseconds per frame all world building together may use (the first job of a frame always runs). Higher = the world fills in faster, lower = smoother frames.",
                    new AcceptableValueRange<float>(3f, 40f)));
            // Described as keying the one-job-per-frame check per dungeon instance rather than by
            // name. Two identically named dungeons then no longer both build rooms in one frame.
            DgPerInstance = Config.Bind("Spawn Budget - Dungeon", "OneDungeonPerFrame", true,
                "Fix: when two dungeons load at the same time (e.g. two crypts next to each other), only one of them may build rooms in a given frame. Without this both could, because they shared the same name in the one-job-per-frame check.");
            // The backlog sort is reused until the player has moved ResortAfterMeters or
            // ResortAfterFrames have passed, whichever comes first. Those two follow.
            BlKeep = Config.Bind("Spawn Budget - General", "KeepSortedBacklog", true,
                "Remember the nearest-first order of the objects that are still waiting to appear, and reuse it while you have barely moved, instead of sorting the whole waiting list again every frame. Saves time when a lot is still loading in.");
            BlMeters = Config.Bind("Spawn Budget - General", "ResortAfterMeters", 4f,
                new ConfigDescription("Sort the waiting list again once you have moved this many metres since the last sort.",
                    new AcceptableValueRange<float>(0.5f, 32f), new ConfigurationManagerAttributes { IsAdvanced = true }));
            // Clamped to 1..600 frames. At 60 fps the default 30 means a fresh sort at least every
            // half second.
            BlFrames = Config.Bind("Spawn Budget - General", "ResortAfterFrames", 30,
                new ConfigDescription("...and at the latest after this many frames.",
                    new AcceptableValueRange<int>(1, 600), new ConfigurationManagerAttributes { IsAdvanced = true }));
            // With the default on, the leftover-object check runs only when cleanup trips over
            // one. Off restores a check of every loaded object each frame.
            RmGuardOnly = Config.Bind("Spawn Budget - Cleanup", "RepairOnlyOnError", true,
                "Look for broken leftover objects only when the game's clean-up actually trips over one (then remove them and carry on), instead of checking every loaded object every frame. Off = the old check every frame.");
            // Also read by the RemovalCap overlap lambda, which reports the cap as active only
            // while rmCapOk is still true as well.
            RmCapOn = Config.Bind("Spawn Budget - Cleanup", "LimitRemovalsPerFrame", true,
                "While you play (not on a loading screen), unload at most RemovalsPerFrame out-of-range objects per frame and do the rest on the next frames. Stops the freeze when a big area unloads at once, e.g. when you run or sail away from a large base. Turns itself off if another mod changes the same clean-up code.");
            // Clamped to 25..5000. With the default 250, an unload of 1,000 objects is spread
            // across four frames.
            RmCapN = Config.Bind("Spawn Budget - Cleanup", "RemovalsPerFrame", 250,
                new ConfigDescription("Most objects unloaded per frame when LimitRemovalsPerFrame is on.", new AcceptableValueRange<int>(25, 5000)));
            SfFlush = Config.Bind("Spawn Budget - Safety", "FlushBeforeSave", true,
                "Before every world save (manual save, autosave, logout, quit, shutdown) finish right away whatever this mod is still building over several frames: locations waiting to be switched on, dungeons whose rooms are still being placed, and dungeon room loads still waiting to be requested. So a save or a shutdown never catches a building half done.");
            // Only takes effect when commitOk survives both patch blocks at the end of Awake:
            // generation tracking on SpawnZone and the rival check on PrepareSave.
            SfCommit = Config.Bind("Spawn Budget - Safety", "CommitOnComplete", true,
                "A world save never records an area as generated (or its location as placed) while that area is still being built. If the game stops halfway, the area counts as new and is generated again the next time someone goes there. Turns itself off if another mod replaces the same save code.");
            // The value is printed as the last status line of Awake. InGame also returns false
            // whenever OwnerAtOnce() is true.
            SfOwner = Config.Bind("Spawn Budget - Safety", "HostSpawnsAtOnce", true,
                "On the PC that owns the world (dedicated server, the host, or single player) build locations, dungeons and zones all at once, exactly like the unmodded game. Only players who joined someone else's world get the spread-out building. Off = EXPERIMENTAL: the host also spreads out what it shows on screen. Generating new world data is always done in one go, whatever this says. A dedicated server never loads this part of the mod at all.");
            SfBuilds = Config.Bind("Spawn Budget - Safety", "LeavePlayerBuildsVanilla", true,
                "Anything a player built (every object that has a creator) loads and unloads exactly like the unmodded game, in the game's own order and timing: while such an object is waiting to load, this mod hands object loading back to the game; it never holds back, caps or reorders unloading of player builds; and the ground (terrain and its rebuilds) and the locations in and right next to an area with player builds are built without spreading or postponing. Exploration areas without player builds still get the smooth spread-out loading. See also PlaceLocationsBeforeBuilds and SpreadDungeonInteriorsNearBuilds. Off = player builds are spread out like everything else.");
            // This entry depends on LeavePlayerBuildsVanilla, per its first sentence. With that
            // one off, this has no effect of its own.
            SfExtFirst = Config.Bind("Spawn Budget - Safety", "PlaceLocationsBeforeBuilds", true,
                "Needs LeavePlayerBuildsVanilla. In the frame the game starts loading player builds in an area (the same or a neighbouring 64 m zone), first create what belongs under and around them: the location exteriors there (for example a dungeon entrance and its stonework), the location walls and stonework that are separate objects, and the terrain edits (the ground shape). So these never appear after the player pieces that stand on or against them. The player pieces themselves keep the game's order and timing. A location whose model is not loaded yet still appears as soon as the game has loaded it. Off = these objects come in the game's normal order, mixed with the player pieces.");
            SfDgInterior = Config.Bind("Spawn Budget - Safety", "SpreadDungeonInteriorsNearBuilds", true,
                "Dungeon interiors (the rooms of a crypt, cave or similar, built far below the world) keep the smooth spread-out loading even when the dungeon entrance is next to player builds. Only the interior rooms are spread; the entrance outside is handled by PlaceLocationsBeforeBuilds. Off = a dungeon next to player builds builds its interior all at once, like the unmodded game.");
            DgStrict = Config.Bind("Spawn Budget - Dungeon", "StrictWorldBudget", true,
                "A spread-out dungeon never places a room in a frame whose shared world-building budget (WorldBudgetMs) is already used up, and a room that is known to be slow waits for a frame that nothing else has used yet. It still goes after MaxWaitFrames so it can never get stuck. Off = old behaviour (after 3 waiting frames a room is placed anyway).");
            // Clamped to 3..300 frames. Any dungeon step that waits for budget goes ahead after
            // this many frames, so no step stays blocked.
            DgMaxWait = Config.Bind("Spawn Budget - Dungeon", "MaxWaitFrames", 30,
                new ConfigDescription("Most frames a dungeon step (room, final ground snap, room load requests) waits for budget before it goes anyway.", new AcceptableValueRange<int>(3, 300)));
            DgSnapOwn = Config.Bind("Spawn Budget - Dungeon", "SnapInOwnFrame", true,
                "After the last room of a spread-out dungeon, the final ground snap and the release of the room assets run in a frame of their own, are timed, and count against the shared world-building budget. Off = they run right after the last room, in the same frame.");
            DgLearn = Config.Bind("Spawn Budget - Dungeon", "LearnRoomCost", true,
                "Remember how long each kind of dungeon room took to place. A room that is known to be slower than what is left of this frame's budget is placed in the next frame instead (as the first room there). Off = rooms are placed until the frame budget is used, whatever they cost.");
            DgGlobalFlight = Config.Bind("Spawn Budget - Dungeon", "GlobalLoadsInFlight", true,
                "MaxRoomLoadsInFlight counts the room loads of all dungeons together, not per dungeon, so two dungeons loading at once cannot double the load spikes. Off = per dungeon (old behaviour).");
            DgBudgetIssue = Config.Bind("Spawn Budget - Dungeon", "BudgetLoadRequests", true,
                "The time spent requesting dungeon room loads counts against the shared world-building budget, waits when that budget is used up (at most MaxWaitFrames), and stays within RoomBudgetMs per frame. Off = only SoftEntryWallMs limits it (old behaviour).");
            // HitchTick reads this entry each frame. When it is on, every frame in which a room
            // asset landed is counted and its maximum kept, slow or not.
            DgMeasureLand = Config.Bind("Spawn Budget - Diagnostics", "MeasureRoomLoadFrames", true,
                "Measure how long the frame took in which a dungeon room asset finished loading, and name it in hitch lines and STATS.");
            HyDg = Config.Bind("Spawn Budget - Location Hysteresis", "IncludeDungeons", true,
                "Also keep a dungeon interior (DG_ objects) loaded for KeepLoadedSec after it leaves the loaded area, and apply ReloadCooldownSec to it, so walking back and forth near a crypt does not rebuild all its rooms each time. Off = dungeon interiors unload and rebuild like the unmodded game.");
            // HitchTick returns before counting or writing anything further while this is off. The
            // dungeon-landing counters updated before that check keep running.
            HitchOn = Config.Bind("Spawn Budget - Diagnostics", "LogHitches", true,
                "Write a line to SpawnBudget.log for every frame longer than HitchMs while the world is visible, naming what world work ran in it (dungeon, location, zone, object, heightmap, DropNSpawn, GC, save) and how long each took.");
            // Clamped to 16..500 ms. With the default 33, a 40 ms frame is written as a hitch and
            // a 30 ms frame is not.
            HitchMs = Config.Bind("Spawn Budget - Diagnostics", "HitchMs", 33f,
                new ConfigDescription("Frame time (ms) above which LogHitches writes a line.", new AcceptableValueRange<float>(16f, 500f)));
            HyLight = Config.Bind("Spawn Budget - Location Hysteresis", "LightScan", true,
                "Work out which locations are still in range from the far-object list only, instead of re-marking every loaded object each frame. Same result, less work. Off = old full marking.");
            // The remembered list is kept in a settings-folder file whose name is given in the
            // description. Off limits it to the current session.
            LaKeep = Config.Bind("Spawn Budget - Location Assets", "RememberSlowAssets", true,
                "Remember the location assets (big buildings such as swamp crypts or fortresses) that froze the game for a moment when they finished loading, and keep that list in a small file on this PC (HitchFix.slowlocations.txt in the game's settings folder), so it is known from the first loading screen of the next session. Off = remembered for this session only.");
            LaPre = Config.Bind("Spawn Budget - Location Assets", "PreloadBehindLoadingScreens", true,
                "Behind the first loading screen of a session and behind every teleport / respawn screen, start loading every remembered slow location asset and keep it loaded until you log out, so it is not loaded (and does not freeze the game) when you walk up to it. Costs some memory (a few MB per asset). Each loading screen writes one line saying what it requested, or why nothing was requested.");
            // Clamped to 4..64 entries. When the list is full, the oldest remembered asset is
            // dropped first.
            LaMax = Config.Bind("Spawn Budget - Location Assets", "MaxRememberedAssets", 16,
                new ConfigDescription("How many slow location assets are remembered and kept loaded at most (the oldest is dropped first).", new AcceptableValueRange<int>(4, 64)));
            LaCalm = Config.Bind("Spawn Budget - Location Assets", "CalmSecAfterAssetHitch", 0.5f,
                new ConfigDescription("After a location asset finished loading with a hitch, a hidden location copy (pre-instantiate) may only start or be let into the world after this many seconds of smooth frames (none longer than LocationDeferIfFrameOverMs), so two heavy steps never land back to back. 0 = off.",
                    new AcceptableValueRange<float>(0f, 5f)));
            // The previous session's log has to be read before the writer below opens the same
            // path. FileMode.Create truncates the file, so reading it afterwards would find it
            // empty. Files of 64 * 1024 * 1024 = 67,108,864 bytes or more are skipped, so an
            // oversized log is never pulled into memory.
            string[] priorLog = null;
            // Failures while checking the size or reading the file are swallowed below, leaving
            // priorLog null. LocStallImport then receives null.
            try
            {
                // The same path is opened again by the writer below, so the reading and the
                // writing both refer to this single file under the BepInEx root.
                string logPath = Path.Combine(Paths.BepInExRootPath, "SpawnBudget.log");
                // The size test comes before the read. A missing file, or one at or above the 64
                // MB limit, leaves priorLog null instead of loading it.
                if (File.Exists(logPath) && new FileInfo(logPath).Length < 64 * 1024 * 1024) priorLog = File.ReadAllLines(logPath);
            }
            catch { } // remembering is best effort: a log that cannot be read just is not remembered
            // FileShare.ReadWrite lets the log be opened by other readers while this process
            // writes it. AutoFlush pushes each line to disk at once, so lines written just before
            // a crash are kept. If opening fails, the writer stays unassigned and patching still
            // goes ahead.
            try { log = new StreamWriter(new FileStream(Path.Combine(Paths.BepInExRootPath, "SpawnBudget.log"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8) { AutoFlush = true }; } catch { }

            // The remaining entries are bound after the writer opens. Their values are still set
            // before ReserveConfig and the other helpers below run.
            LaPrebuild = Config.Bind("Spawn Budget - Location Assets", "PrebuildRememberedBehindLoadingScreens", true,
                "Needs PreloadBehindLoadingScreens and PreInstantiateHeavy. Once a remembered slow location asset has loaded behind a loading / teleport screen, also make one hidden, switched-off copy of that location there (the same hidden copy pre-instantiate makes while you approach). When that location then appears in the world the copy is used and nothing has to be built while you play. Only world locations (crypts, towers, ruins ...), never anything players built.");
            LaPrebuildMax = Config.Bind("Spawn Budget - Location Assets", "MaxPrebuiltCopies", 8,
                new ConfigDescription("Most hidden copies PrebuildRememberedBehindLoadingScreens keeps ready at a time (each one uses some memory until it is used or you quit). Default 8; copies are built worst hitch first and one slot is always kept for the worst one.", new AcceptableValueRange<int>(1, 16)));
            LaEdge = Config.Bind("Spawn Budget - Location Assets", "PrebuildRememberedAtLoadedAreaEdge", true,
                "While you play, also start the hidden copy of a remembered slow location as soon as its spot comes into the loaded area at the edge and its asset is loaded (not only for locations measured as heavy), so it is ready before the location is placed.");
            LaWaitCopy = Config.Bind("Spawn Budget - Locations", "WaitForHiddenCopySec", 3f,
                new ConfigDescription("When a hidden copy of a location is already being built, placing that location waits for the copy beyond MaxDeferFrames, up to this many seconds, so the build cost is not paid twice. When the time is up the copy is dropped and the location is placed the normal way. 0 = old behaviour (wait MaxDeferFrames only).",
                    new AcceptableValueRange<float>(0f, 10f)));
            // Per its description, a 0 ms entry in the remembered file marks a location whose cost
            // is not yet measured.
            LaMeasure = Config.Bind("Spawn Budget - Location Assets", "MeasureBeforeCopy", true,
                "A remembered slow location whose cost is not known yet (0 ms in HitchFix.slowlocations.txt) gets no hidden copy until it has been placed the normal way once and timed (that one placement can hitch). Measured ones get the copy slots first, worst first, so the hidden copies go where they help most. Off = unmeasured ones get copies too, ranked after the measured ones, and stay unmeasured.");
            LaSpare = Config.Bind("Spawn Budget - Location Assets", "SpareSlotsForUnmeasured", true,
                "Copy slots (MaxPrebuiltCopies) that the measured slow locations leave free behind a loading screen go to remembered locations whose cost is not measured yet, those with the biggest remembered load stall first (see KnownLoadStalls). They never take a slot a measured one needs, and are dropped first when one does. A location placed from such a copy is not timed at placement. Off = no copy until measured.");
            // The format is name=ms pairs separated by commas. Per its description, stalls read
            // from the previous session's log by LocStallImport are added to these, and the
            // ranking only orders unmeasured locations for spare copy slots.
            LaStalls = Config.Bind("Spawn Budget - Location Assets", "KnownLoadStalls", "MWL_SwampComplex1=355",
                "Location load stalls seen in earlier logs, as name=ms separated by commas. Used only to rank unmeasured locations for spare copy slots; stalls found in the previous session's SpawnBudget.log are added by themselves. Empty = none.");
            // ReserveConfig, DefaultsBump and LocSlowLoad run only after every entry above is
            // bound, so they can read any of them.
            ReserveConfig();
            DefaultsBump();
            LocSlowLoad();
            // By this point every config entry above is bound. A failure while importing the prior
            // log is only logged, so a malformed log can never stop the patches below.
            try { LocStallImport(priorLog); }
            catch (Exception e) { Log("load stall import failed: " + e.Message); }
            priorLog = null;     // the prior log has been read (or could not be); nothing is kept for it
            // These helpers run after the stall import and before any Harmony patch, so whatever
            // they prepare is in place by the time the patch handlers can first be called.
            BakeConfig();
            SlimConfig();
            ArrivalConfig();
            CopiesConfig();
            DropQueueConfig();
            CollectConfig();
            // All of this mod's patches are registered under this ID.
            var h = new Harmony("vpf.ValheimPerformanceFixes.SpawnBudget");

            // combat-mode signal: damage taken and dealt
            try
            {
                // A failure here only loses the damage signal for combat mode; everything else is
                // still patched.
                h.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"), postfix: new HarmonyMethod(typeof(Plugin), nameof(DmgPost)));
            }
            catch (Exception e) { Log("combat damage hook FAILED: " + e.Message); }

            // object budget: CreateObjects(near, distant), prefix/postfix
            try
            {
                // createObj is bound before the patch. If CreateObject cannot be resolved, the
                // catch sets objOk false and the object budget is not applied.
                createObj = AccessTools.MethodDelegate<Func<ZNetScene, ZDO, GameObject>>(AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) }));
                // CreateObjects is resolved by its exact (List<ZDO>, List<ZDO>) parameter list,
                // the near and distant lists. An overload with other parameters would not match.
                var m = AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateObjects", new[] { typeof(List<ZDO>), typeof(List<ZDO>) });
                // The prefix is First and ordered before FgnGuid, so it runs ahead of that patch.
                // The postfix is Last, so it sees the result after all other postfixes have run.
                h.Patch(m, prefix: new HarmonyMethod(typeof(Plugin), nameof(CreateObjectsPre)) { priority = Priority.First, before = new[] { FgnGuid } },
                        postfix: new HarmonyMethod(typeof(Plugin), nameof(CreateObjectsPost)) { priority = Priority.Last });
                // This line is written only after both patches succeed. The value printed is the
                // plain BudgetMs, even when the adaptive or combat budgets later replace it.
                Log("SpawnBudget 2.2.1 object budget patched on ZNetScene.CreateObjects (first prefix), " + BudgetMs.Value + " ms/frame");
            }
            catch (Exception e) { Log("object patch failed, disabling that part: " + e); objOk = false; }
            // The lambdas are evaluated whenever they are queried, not here. They therefore follow
            // later changes to the config values and whatever objOk and rmCapOk hold at that
            // moment.
            ValheimPerformanceFixes.Overlap.SetOurs(ValheimPerformanceFixes.Feature.SpawnBudget, () => objOk && Enabled != null && Enabled.Value);
            // This lambda is evaluated at query time, like the one above, so a later failure path
            // that clears rmCapOk also turns the reported RemovalCap feature off.
            ValheimPerformanceFixes.Overlap.SetOurs(ValheimPerformanceFixes.Feature.RemovalCap,  () => rmCapOk && RmCapOn != null && RmCapOn.Value);

            // diagnostics: whole-CreateObject timer
            try
            {
                // The same CreateObject(ZDO) overload the object budget delegate is bound to
                // above, this time as the target of the timer patches.
                var m = AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) });
                // Ordering before and after Others puts this timer outside every other listed
                // patch on CreateObject. The measured time therefore includes their work, as
                // ListObjectsOverMs describes.
                h.Patch(m, prefix: new HarmonyMethod(typeof(Plugin), nameof(CoPre)) { priority = Priority.First, before = Others },
                        postfix: new HarmonyMethod(typeof(Plugin), nameof(CoPost)) { priority = Priority.Last, after = Others });
                // Reaching this line means both the First prefix and the Last postfix were applied
                // in a single Patch call.
                Log("whole-CreateObject timer patched (First prefix / Last postfix)");
            }
            catch (Exception e) { Log("CreateObject timer patch failed: " + e); }

            // time-slice terrain rebuilds
            try
            {
                // The Regenerate prefix runs first among prefixes, so its decision to defer a
                // rebuild is made before other mods' prefixes run.
                h.Patch(AccessTools.DeclaredMethod(typeof(Heightmap), "Regenerate"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(RegenPre)) { priority = Priority.First });
                // The finalizer runs on every exit from ForceGenerateAll, including an exception.
                // Whatever ForcePre set up is therefore always closed out.
                h.Patch(AccessTools.DeclaredMethod(typeof(Heightmap), "ForceGenerateAll"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(ForcePre)),
                    finalizer: new HarmonyMethod(typeof(Plugin), nameof(ForceFin)));
                // The status line prints SliceAllRegeneratePaths as it stands now. A later change
                // in the config file alters behaviour only where the handlers read it again.
                Log("heightmap all-path slicing patch ok (enabled=" + HmAllPaths.Value + ")");
            }
            catch (Exception e) { Log("heightmap all-path patch failed: " + e); }
            try
            {
                // The heightmap time slicing hooks CustomLateUpdate with a prefix and postfix
                // pair, separately from the Regenerate hook above. A failure of one leaves the
                // other in place.
                h.Patch(AccessTools.DeclaredMethod(typeof(Heightmap), "CustomLateUpdate"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(HmPre)),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(HmPost)));
                Log("heightmap slicing patch ok (enabled=" + HmEnabled.Value + ")");
            }
            catch (Exception e) { Log("heightmap patch failed: " + e); }

            // delayed terrain collider bake
            try { BakeInit(h); }
            catch (Exception e) { Log("terrain collider bake setup failed: " + e.Message); }

            // spread locations
            try
            {
                // ShouldDelayProxyLocationSpawning gets only a postfix, which can change the
                // answer after the original has decided. Vanilla then retries the delayed location
                // later.
                h.Patch(AccessTools.DeclaredMethod(typeof(ZoneSystem), "ShouldDelayProxyLocationSpawning"),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(DelayPost)));
                // LocFin is a finalizer, so unlike LocPost it also runs when SpawnProxyLocation
                // throws.
                h.Patch(AccessTools.DeclaredMethod(typeof(ZoneSystem), "SpawnProxyLocation"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(LocPre)),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(LocPost)),
                    finalizer: new HarmonyMethod(typeof(Plugin), nameof(LocFin)));
                // removal guard, removal cap and location edge hysteresis on ZNetScene.RemoveObjects
                try
                {
                    // RemoveObjectsPre runs first and ahead of FgnGuid's patch. RemoveObjectsFin
                    // runs on normal return and on exception alike.
                    h.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene), "RemoveObjects"),
                        prefix: new HarmonyMethod(typeof(Plugin), nameof(RemoveObjectsPre)) { priority = Priority.First, before = new[] { FgnGuid } },
                        finalizer: new HarmonyMethod(typeof(Plugin), nameof(RemoveObjectsFin)));
                    // This line is logged only when both the prefix and the finalizer on
                    // RemoveObjects are applied.
                    Log("ZNetScene.RemoveObjects guard + removal cap + location edge hysteresis patched");
                }
                catch (Exception e) { Log("RemoveObjects guard patch failed: " + e.Message); }
                // split heavy location activation, stands down for other transpilers
                try
                {
                    // SpawnLocation is checked for rival transpilers before this mod adds its own.
                    // Two transpilers rewriting the same IL could break each other's pattern.
                    var m = AccessTools.DeclaredMethod(typeof(ZoneSystem), "SpawnLocation");
                    // If any other transpiler is found on SpawnLocation, the split is never
                    // applied and locSplitOk stays false. Slim location models then become
                    // unavailable as well.
                    var rs = ValheimPerformanceFixes.PatchGuard.Rivals(m, false, true);
                    if (rs.Count > 0) { locSplitOk = false; Log("location split-activation patch stands down: ZoneSystem.SpawnLocation is also transpiled by " + string.Join(", ", rs)); }
                    else
                    {
                        // The transpiler runs inside Patch and can clear locSplitOk when its
                        // pattern is not found. That is why the flag is read for the status line
                        // only after this call.
                        h.Patch(m, transpiler: new HarmonyMethod(typeof(Plugin), nameof(LocTranspiler)) { priority = Priority.Last });
                        // locSplitHarmony is assigned only on the path where the transpiler was
                        // applied. The stand-down and failure paths leave it unset here.
                        locSplitHarmony = h;
                        // The printed result reflects locSplitOk after the transpiler has run. A
                        // pattern miss shows as NOT applied even though Patch itself succeeded.
                        Log("location split-activation patch " + (locSplitOk ? "ok" : "NOT applied (pattern not found)") + " (enabled=" + LocSplit.Value + ")");
                    }
                }
                catch (Exception e) { locSplitOk = false; Log("location split-activation patch failed: " + e); }
                // slim location models
                try
                {
                    // The same SpawnLocation resolved again. The slim-model prefix and finalizer
                    // are added beside the split transpiler, not instead of it.
                    var m = AccessTools.DeclaredMethod(typeof(ZoneSystem), "SpawnLocation");
                    h.Patch(m,
                        prefix: new HarmonyMethod(typeof(Plugin), nameof(SlSpawnPre)) { priority = Priority.First },
                        finalizer: new HarmonyMethod(typeof(Plugin), nameof(SlSpawnFin)));
                    // This block has to stay after the split-activation block, because slOk copies
                    // locSplitOk as it stands at that point. The prefix and finalizer are applied
                    // even when the split is not available; only slOk reports whether slim models
                    // can be used.
                    slOk = locSplitOk;   // needs the split-activation patch
                    // SlOn is printed here but not bound in Awake's list above, so it has to be in
                    // place after the helper calls run.
                    Log("slim location models " + (slOk ? "ready" : "NOT available (needs the split-activation patch)") + " (enabled=" + SlOn.Value + ")");
                }
                catch (Exception e) { slOk = false; Log("slim location models patch failed: " + e.Message); }
                // LocationProxy duplicate-spawn guard
                try
                {
                    // If either field or the patch cannot be resolved, the catch resets lpInst to
                    // null.
                    lpInst = AccessTools.FieldRefAccess<LocationProxy, GameObject>("m_instance");
                    // Both field accessors are created before the patch, so the patched prefix
                    // never meets them unbound.
                    lpNeeds = AccessTools.FieldRefAccess<LocationProxy, bool>("m_locationNeedsSpawn");
                    // The duplicate-spawn prefix runs at priority First on
                    // LocationProxy.SpawnLocation. The player-build prefix patched just below sits
                    // one step higher.
                    h.Patch(AccessTools.DeclaredMethod(typeof(LocationProxy), "SpawnLocation"),
                        prefix: new HarmonyMethod(typeof(Plugin), nameof(ProxySpawnPre)) { priority = Priority.First });
                    // Priority 801 is one above Harmony's Priority.First (800), so this prefix
                    // runs before ProxySpawnPre on the same method. It has its own try, so a
                    // failure here leaves the duplicate-spawn guard patched.
                    try
                    {
                        // player builds: runs ahead of the duplicate-spawn guard
                        h.Patch(AccessTools.DeclaredMethod(typeof(LocationProxy), "SpawnLocation"),
                            prefix: new HarmonyMethod(typeof(Plugin), nameof(ProxySpawnCtx)) { priority = 801 },
                            finalizer: new HarmonyMethod(typeof(Plugin), nameof(ProxySpawnFin)));
                        // A failure of the player-build guard is logged but not rethrown. lpInst
                        // and the duplicate-spawn guard therefore stay in place.
                        Log("player-build guard patched on LocationProxy.SpawnLocation");
                    }
                    catch (Exception e) { Log("player-build guard for locations FAILED (locations are spread everywhere): " + e.Message); }
                    // This is logged after the nested player-build block, so it appears even when
                    // that inner block failed.
                    Log("LocationProxy duplicate-spawn guard patched");
                }
                catch (Exception e) { lpInst = null; Log("LocationProxy duplicate-spawn guard patch failed: " + e.Message); }
                // Written only if the outer location block did not throw. Failures in the inner
                // blocks were caught and logged on their own.
                Log("location serialization patch ok (enabled=" + LocSerialize.Value + ")");
            }
            catch (Exception e) { Log("location patch failed: " + e); }

            // postpone client zone spawns
            try
            {
                // ZonePre has priority Last, so it runs after other prefixes on SpawnZone,
                // including GenPre, which is patched First further down.
                h.Patch(AccessTools.DeclaredMethod(typeof(ZoneSystem), "SpawnZone"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(ZonePre)) { priority = Priority.Last },
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(ZonePost)));
                // The status line shows ThrottleClientZoneSpawns as read at patch time.
                Log("zone throttle patch ok (enabled=" + ZoneThrottle.Value + ")");
            }
            catch (Exception e) { Log("zone patch failed: " + e); }

            // dungeon room placement spread
            try
            {
                // GetPatchInfo returns null for a method nobody has patched yet. Both checks below
                // therefore treat a null result as no rivals and no other mod.
                var dgInfo = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(DungeonGenerator), "Spawn"));
                // dgOthers collects every owner ID that blocks spreading. A single entry is enough
                // to switch all dungeon patches off.
                var dgOthers = new List<string>();
                // Every owner except DropNSpawn counts as a rival. DropNSpawn itself is accepted
                // only if both of its context methods resolve. Otherwise it is added to the rival
                // list under a descriptive label, which also switches spreading off.
                if (dgInfo != null) foreach (var o in dgInfo.Owners) if (o != DnsId) dgOthers.Add(o);
                // Contains is checked on the same owners list, so this branch runs only when the
                // mod with ID DnsId has already patched DungeonGenerator.Spawn.
                if (dgInfo != null && dgInfo.Owners.Contains(DnsId))
                {
                    // TypeByName returns null when that mod's manager type is not loaded. Both
                    // method lookups then yield null, and the placeholder label is added below.
                    var dnsMgrT = AccessTools.TypeByName("DropNSpawn.SpawnerManager");
                    // The begin method is looked up with a single DungeonGenerator parameter.
                    // Another overload would not match, and dnsBegin would stay null.
                    dnsBegin = dnsMgrT == null ? null : AccessTools.Method(dnsMgrT, "TryBeginDerivedLocationSpawnContext", new[] { typeof(DungeonGenerator) });
                    dnsEnd = dnsMgrT == null ? null : AccessTools.Method(dnsMgrT, "EndLocationSpawnContext");
                    // A missing context method becomes a rival entry, so dungeon spreading is
                    // disabled instead of running without that mod's context around PlaceRoom.
                    if (dnsBegin == null || dnsEnd == null) dgOthers.Add("sighsorry.DropNSpawn(context API not found)");
                    else Log("DungeonGenerator.Spawn is patched by DropNSpawn: its location-spawn context will be pushed around spread PlaceRoom batches");
                }
                // Any rival on DungeonGenerator.Spawn leaves every dungeon patch below unapplied,
                // since they all sit in the else branch. That includes the room-load stagger and
                // the build timer, not only room spreading.
                if (dgOthers.Count > 0) { dgOk = false; Log("DungeonGenerator.Spawn is patched by " + string.Join(",", dgOthers) + " - dungeon spreading disabled"); }
                else
                {
                    // PlaceRoom is resolved by its full five-parameter signature. placeRoomD below
                    // is bound to the same shape, returning the placed Room.
                    placeRoom = AccessTools.DeclaredMethod(typeof(DungeonGenerator), "PlaceRoom",
                        new[] { typeof(DungeonDB.RoomData), typeof(Vector3), typeof(Quaternion), typeof(RoomConnection), typeof(ZoneSystem.SpawnMode) });
                    release = AccessTools.DeclaredMethod(typeof(DungeonGenerator), "ReleaseHeldReferences");
                    // RoomPlacementData is a nested type of DungeonGenerator. Its three fields are
                    // read by reflection because the type is not accessible by name.
                    var inner = AccessTools.Inner(typeof(DungeonGenerator), "RoomPlacementData");
                    fRd = AccessTools.Field(inner, "m_roomData"); fPos = AccessTools.Field(inner, "m_position"); fRot = AccessTools.Field(inner, "m_rotation");
                    // All five members must resolve together. A missing one throws into the outer
                    // catch, which sets dgOk false and leaves dungeon spawning vanilla.
                    if (placeRoom == null || release == null || fRd == null || fPos == null || fRot == null) throw new Exception("dungeon members not found");
                    // These are bound as delegates once, so each room placement is a direct call
                    // instead of a reflection Invoke.
                    placeRoomD = AccessTools.MethodDelegate<Func<DungeonGenerator, DungeonDB.RoomData, Vector3, Quaternion, RoomConnection, ZoneSystem.SpawnMode, Room>>(placeRoom);
                    // releaseD is used for ReleaseHeldReferences, which releases a dungeon's held
                    // room references after its rooms are placed.
                    releaseD = AccessTools.MethodDelegate<Action<DungeonGenerator>>(release);
                    // Delegates are built only when both context methods were found. Otherwise
                    // dnsBeginD and dnsEndD stay unassigned here.
                    if (dnsBegin != null && dnsEnd != null)
                    {
                        try
                        {
                            // MethodDelegate fails if the method's signature does not match the
                            // delegate type. The catch below then falls back to reflection calls
                            // of the same methods.
                            dnsBeginD = AccessTools.MethodDelegate<Func<DungeonGenerator, bool>>(dnsBegin);
                            dnsEndD = AccessTools.MethodDelegate<Action>(dnsEnd);
                        }
                        catch (Exception e)
                        {
                            // The MethodInfos are copied into locals, so the lambdas capture these
                            // exact methods even if the fields are reassigned later. Both methods
                            // are invoked as static, with a null target, and Convert.ToBoolean
                            // turns the boxed result back into a bool.
                            var beginM = dnsBegin; var endM = dnsEnd;
                            // Each fallback call allocates an argument array and boxes the bool
                            // result. It is slower than the delegates, but behaves the same.
                            dnsBeginD = g => Convert.ToBoolean(beginM.Invoke(null, new object[] { g })); dnsEndD = () => endM.Invoke(null, null);
                            Log("DropNSpawn context delegates not available (" + e.Message + "), using reflection");
                        }
                    }
                    // RoomLoadedPre is Last, so it runs after any other prefix on OnRoomLoaded.
                    // DgTimePre (First) and DgTimeFin bracket the whole call, and the finalizer
                    // also runs when the call throws.
                    h.Patch(AccessTools.DeclaredMethod(typeof(DungeonGenerator), "OnRoomLoaded"),
                        prefix: new HarmonyMethod(typeof(Plugin), nameof(RoomLoadedPre)) { priority = Priority.Last });
                    // The timer patch is attempted only after the RoomLoadedPre patch above has
                    // been applied. An exception there skips this block through the outer catch.
                    try
                    {
                        // The timer has its own try, so if it fails the room-loaded prefix above
                        // stays in place.
                        h.Patch(AccessTools.DeclaredMethod(typeof(DungeonGenerator), "OnRoomLoaded"),
                            prefix: new HarmonyMethod(typeof(Plugin), nameof(DgTimePre)) { priority = Priority.First },
                            finalizer: new HarmonyMethod(typeof(Plugin), nameof(DgTimeFin)));
                    }
                    catch (Exception e) { Log("dungeon build timer patch failed: " + e.Message); }
                    try
                    {
                        // LoadRoomsPre has priority Last, so it runs after other prefixes on
                        // LoadRoomPrefabsAsync and sees the call as they leave it.
                        h.Patch(AccessTools.DeclaredMethod(typeof(DungeonGenerator), "LoadRoomPrefabsAsync"),
                            prefix: new HarmonyMethod(typeof(Plugin), nameof(LoadRoomsPre)) { priority = Priority.Last });
                        // The owners are read back after patching, so the status line lists this
                        // mod's own ID beside any other owners of LoadRoomPrefabsAsync.
                        var loadInfo = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(DungeonGenerator), "LoadRoomPrefabsAsync"));
                        Log("dungeon room-load stagger patch ok (enabled=" + DgStagger.Value + ", inFlight=" + DgMaxLoads.Value + ", owners=" + (loadInfo == null ? "-" : string.Join(",", loadInfo.Owners)) + ")");
                    }
                    catch (Exception e) { Log("dungeon room-load stagger patch failed: " + e.Message); }
                    // This line is reached even if the stagger or timer patches failed, since
                    // their catches are local. It reports the spread settings only.
                    Log("dungeon spread patch ok (enabled=" + DgSpread.Value + ", " + DgBudgetMs.Value + " ms/frame)");
                }
            }
            catch (Exception e) { dgOk = false; Log("dungeon patch failed, vanilla dungeon spawning: " + e); }

            // save safety: flush-before-save on the save and shutdown methods
            HookFlush(h, typeof(ZNet), "SaveWorld", "FlushSaveWorld");
            // HookFlush is called for four save and shutdown methods. The status line below
            // reports how many of them ended up in flushHooks.
            HookFlush(h, typeof(ZNet), "Save",      "FlushSave");
            HookFlush(h, typeof(ZNet), "Shutdown",  "FlushNetShutdown");
            HookFlush(h, typeof(Game), "Shutdown",  "FlushGameShutdown");
            // DropQueuePatch and CollectPatch take the same Harmony instance, so their patches
            // carry this mod's ID too.
            DropQueuePatch(h);
            CollectPatch(h);
            // Shown as a count out of four, matching the four HookFlush calls above. For example,
            // 3/4 means one hook could not be attached.
            Log("save safety: flush-before-save patched on " + flushHooks.Count + "/4 save and shutdown methods (enabled=" + SfFlush.Value + ")");
            // save timer
            foreach (var mn in new MethodInfo[] { AccessTools.DeclaredMethod(typeof(ZNet), "SaveWorld"),
                                                  AccessTools.DeclaredMethod(typeof(ZNet), "Save"),
                                                  AccessTools.DeclaredMethod(typeof(Game), "SavePlayerProfile") })
                if (mn != null) try { h.Patch(mn, prefix: new HarmonyMethod(typeof(Plugin), nameof(SaveTimePre)) { priority = Priority.First },
                                                     finalizer: new HarmonyMethod(typeof(Plugin), nameof(SaveTimeFin))); }
                catch (Exception e) { Log("save timer patch on " + mn.Name + " failed: " + e.Message); }
            // save safety: commit gate, zone generation tracking
            try
            {
                // GenPre is First, while ZonePre is Last on the same SpawnZone, so generation
                // tracking's prefix runs before the throttle's. A failure here sets commitOk
                // false. The PrepareSave block below checks commitOk, so the commit gate is never
                // patched without this tracking.
                h.Patch(AccessTools.DeclaredMethod(typeof(ZoneSystem), "SpawnZone"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(GenPre)) { priority = Priority.First },
                    finalizer: new HarmonyMethod(typeof(Plugin), nameof(GenFin)));
                // Logged only when the generation-tracking prefix and finalizer were both applied.
                // Otherwise the catch clears commitOk.
                Log("save safety: zone generation tracking patched on ZoneSystem.SpawnZone");
            }
            catch (Exception e) { commitOk = false; Log("save safety: zone generation tracking patch failed, commit gate off: " + e.Message); }
            // This block reads commitOk, so it must stay after the generation-tracking block that
            // may clear it.
            try
            {
                // PrepareSave is checked for rivals with both boolean options set to true. Any
                // result stops the commit gate from being patched.
                var psm = AccessTools.DeclaredMethod(typeof(ZoneSystem), "PrepareSave");
                // If any other mod changes PrepareSave, the commit gate is not patched at all and
                // commitOk becomes false.
                var rv = ValheimPerformanceFixes.PatchGuard.Rivals(psm, true, true);
                // The stand-down also sets commitOk false, so later readers see the gate as
                // unavailable even though tracking on SpawnZone was patched.
                if (rv.Count > 0) { commitOk = false; Log("save safety: commit gate stands down: ZoneSystem.PrepareSave is also changed by " + string.Join(", ", rv)); }
                else if (commitOk)
                {
                    // This postfix is Last, so it runs after every other postfix on PrepareSave.
                    h.Patch(psm, postfix: new HarmonyMethod(typeof(Plugin), nameof(CommitPost)) { priority = Priority.Last });
                    // Reached only with no rivals and commitOk still true. The line shows whether
                    // CommitOnComplete is currently on.
                    Log("save safety: commit gate patched on ZoneSystem.PrepareSave (enabled=" + SfCommit.Value + ")");
                }
            }
            catch (Exception e) { commitOk = false; Log("save safety: commit gate patch failed: " + e.Message); }
            // This is the last line of the startup status. A reader of SpawnBudget.log can tell
            // from it whether the host builds everything in one go.
            Log("save safety: host spawns at once=" + SfOwner.Value);
            // The first STATS report is due at 60, whatever ReportIntervalSeconds is set to.
            nextReport = 60f;
        }

        /// <summary>
        /// Unity calls this every frame. Each tick has its own try, so an exception in one tick
        /// never stops the ones after it or the report.
        /// </summary>
        void Update()
        {
            // First: the hitch line reads the stamps the last frame left, before this frame's ticks set new ones.
            try { HitchTick(); } catch { }
            // CalmTick runs right after HitchTick and before the location work, so that work sees
            // its state already updated for this frame.
            try { CalmTick(); } catch { }
            try
            {
                // Pre-instantiate results are collected and deferred activations run every frame,
                // before the report check, so they are not tied to the reporting interval.
                PollPreInst();
                // This runs after PollPreInst within the same try. An exception in PollPreInst
                // therefore skips the pending activations for that frame.
                RunPendingLocActivation();
            }
            catch { }
            // The remaining ticks run in a fixed order, each guarded separately. A failing tick
            // loses only its own work for that frame.
            try { LocWatchTick(); } catch { }
            try { ReserveTick(); } catch { }
            try { DropQueueTick(); } catch { }
            try { SlimTick(); } catch { }
            try { CollectTick(); } catch { }
            try { ArFrameTick(); } catch { }
            // ReportSec is null only in a process that returned early from Awake. No report is
            // ever produced there.
            if (ReportSec == null)
                return;
            // realtimeSinceStartup keeps advancing while the game is paused or time-scaled, so
            // reports stay on wall-clock spacing.
            if (Time.realtimeSinceStartup < nextReport)
                return;
            // The report interval has a floor of 5 s, even if ReportIntervalSeconds is set lower.
            nextReport = Time.realtimeSinceStartup + Mathf.Max(5f, ReportSec.Value);
            // Report runs at most once per interval, after the next due time has already been
            // moved forward.
            Report();
        }

        // LogHitches: read one frame later, so the delta is the length of the frame named. The owner is an asset
        // that landed in that frame (location asset, dungeon room), else the suspect tagged for it, else the
        // heaviest entry of its frame ledger.
        static void HitchTick()
        {
            // While not in game, nothing is measured, so loading-screen frames never count as
            // hitches or landings.
            if (!InGame()) return;
            // Stamps recorded for the previous frame are compared against frameCount minus one,
            // because this runs at the start of the next frame.
            int f = Time.frameCount - 1;
            // unscaledDeltaTime is the previous frame's length in seconds, unaffected by time
            // scale. For example, 0.048 s becomes 48 ms.
            double ms = Time.unscaledDeltaTime * 1000.0;
            // MeasureRoomLoadFrames: every frame a room asset landed in is measured, slow or not.
            bool dgLand = DgMeasureLand != null && DgMeasureLand.Value && dgLandFrame == f;
            // The landing counters are updated before the HitchMs test, so their count and maximum
            // include landing frames that were not slow.
            if (dgLand)
            {
                sDgLandFrames++;
                if (ms > sDgLandMax) sDgLandMax = ms;
            }
            // With HitchMs 33, a 50 ms frame continues and a 20 ms frame returns here. A null
            // HitchMs also returns, since no threshold exists.
            if (HitchMs == null || ms <= HitchMs.Value) return;
            // sDgLandSlow is counted before the HitchOn test. Slow landing frames are therefore
            // counted even when hitch lines are off.
            if (dgLand) sDgLandSlow++;
            if (HitchOn == null || !HitchOn.Value) return;
            // A location landing outranks a dungeon landing, which outranks the frame tag, then
            // the first ledger entry, then "unknown".
            bool locLand = locLandFrame == f;
            double acct;
            string first, what;
            // Describe fills acct and first and returns a text breakdown. An empty result drops
            // the breakdown segment from the line.
            string breakdown = ValheimPerformanceFixes.FrameCost.Describe(f, 0.5, out acct, out first);
            string tag = ValheimPerformanceFixes.FrameCost.TagAt(f, out what);
            // For example, a frame in which both a location asset and a room landed is owned by
            // "location-load". With neither and no tag, it is owned by the first name from the
            // breakdown.
            string owner = locLand ? "location-load" : dgLand ? "dungeon-load" : tag ?? first ?? "unknown";
            sHitches++;
            if (ms > sHitchMax) sHitchMax = ms;
            int c;
            // TryGetValue leaves c at 0 for a new owner, so the first hitch of an owner is stored
            // as 1.
            hitchOwners.TryGetValue(owner, out c);
            hitchOwners[owner] = c + 1;
            // sLandHitch counts slow frames with either kind of landing, while sLocLandHitch below
            // counts location landings only.
            if (locLand || dgLand) sLandHitch++;
            if (locLand)
            {
                sLocLandHitch++;
                // Only location landings are passed on to be remembered with their frame time.
                // Dungeon landings are not.
                LocRememberSlow(locLandHash, ms);
            }
            // The counts go on past 60 lines in a report interval; only the lines stop.
            if (hitchLines >= 60) return;
            // The counter is incremented only when a line is actually written. The 60-line limit
            // therefore applies to written lines, not to hitches.
            hitchLines++;
            // LocStallImport reads these lines back next session: "owner=location-load | ... location asset: NAME".
            Log("HITCH " + ms.ToString("0") + " ms (frame " + f + "): owner=" + owner +
                (locLand ? " | location asset: " + locLandName : "") +
                (dgLand ? " | dungeon room asset landed: " + dgLandName : "") +
                (tag != null ? " | suspect " + tag + (what != null ? " (" + what + ")" : "") : "") +
                (breakdown.Length > 0 ? " | " + breakdown : ""));
        }

        /// <summary>
        /// Log is static and swallows its own exceptions, so patch handlers and ticks can call it
        /// at any time, even before the writer or Mirror exists.
        /// </summary>
        static void Log(string s)
        {
            // Each line is stamped with the local time of day as hours, minutes, seconds and
            // milliseconds. Nothing is written while the writer is null.
            try { log?.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + s); }
            catch { }
            // Mirroring is chosen by line prefix or substring. Any line containing "patch" or
            // "threw" reaches the BepInEx log, wherever it comes from.
            if (Mirror != null && Mirror.Value)
            {
                // Only patch status, engagement, dungeon, slow-location and error lines are
                // mirrored to the BepInEx log; everything else goes only to SpawnBudget.log.
                if (s.Contains("patch") || s.StartsWith("budget ENGAGED") || s.StartsWith("dungeon spread") ||
                    s.StartsWith("dungeon room loads") || s.StartsWith("dungeon stagger") || s.StartsWith("SLOW location") ||
                    s.StartsWith("DungeonGenerator") || s.Contains("threw"))
                {
                    // BLog is called with a null check, so a missing logger only skips the mirror
                    // copy.
                    try { BLog?.LogInfo(s); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns true for every state in which the player cannot see the world yet: no local
        /// player, dead, teleporting, or an opaque loading screen.
        /// </summary>
        static bool Loading()
        {
            // A missing, dead or teleporting local player counts as loading whatever the HUD
            // shows. That covers the first world load and respawns.
            Player lp = Player.m_localPlayer;
            if (lp == null || lp.IsDead() || lp.IsTeleporting())
                return true;
            // Without a Hud instance, or without a loading screen object, this returns false once
            // the player checks above have passed.
            Hud hud = Hud.instance;
            // The loading screen only counts while it is fully opaque (alpha >= 0.99), so a fading
            // screen already counts as in-game.
            return hud != null && hud.m_loadingScreen != null &&
                   hud.m_loadingScreen.gameObject.activeInHierarchy &&
                   hud.m_loadingScreen.alpha >= 0.99f;
        }

        /// <summary>
        /// Several handlers may call this in one frame. Only the first call of a frame evaluates
        /// it, and the rest read phaseIn.
        /// </summary>
        static bool InGame()
        {
            // The result is cached per frame so that the loading-to-in-game edge, which starts the
            // STATS tail, is counted once per frame. Repeated calls within a frame return the same
            // answer.
            int f = Time.frameCount;
            // phaseFrame and phaseIn form the per-frame cache. They are updated together in the
            // lines that follow.
            if (f == phaseFrame)
                return phaseIn;
            // phaseFrame is written before the try, so even a frame whose evaluation throws caches
            // phaseIn as false.
            phaseFrame = f;
            try
            {
                // No network instance, or an owner that builds everything at once, means never in
                // game. wasLoading is left untouched on this path.
                if (ZNet.instance == null || OwnerAtOnce())
                {
                    phaseIn = false;
                    return false;
                }
                // Loading is evaluated once per frame, and its result feeds both the edge test and
                // wasLoading.
                bool l = Loading();
                // The edge is detected only when the previous evaluated frame was loading and this
                // one is not. A fresh start therefore opens no tail until a loading phase has
                // ended.
                if (wasLoading && !l)
                {
                    // With TailSec at 15, a screen that clears at unscaled time 200 s sets the
                    // tail to end at 215 s, and the count of tails goes up by one.
                    tailUntil = Time.unscaledTime + TailSec.Value;
                    sTails++;
                }
                // wasLoading keeps the previous evaluated frame's state for the next edge test.
                wasLoading = l;
                phaseIn = !l;
            }
            catch { phaseIn = false; }
            // The cached answer is returned, including false after a caught exception.
            return phaseIn;
        }

        // 1.5.1: before the player has spawned / before the loading screen has been gone for a short grace,
        // heavy serialization, prewarm, room-load stagger and the zone throttle stay off.
        static bool Settled()
        {
            // Leaving the game resets the grace timer, so every loading screen starts a fresh
            // settle period.
            if (!InGame())
            {
                // -1 marks "not started". The timer starts on the first call that finds the player
                // in game again.
                settledSince = -1f;
                return false;
            }
            // A missing player, or an exception while checking, also resets the timer, so settling
            // waits for a real player.
            try { if (Player.m_localPlayer == null) { settledSince = -1f; return false; } }
            catch { settledSince = -1f; return false; }
            // Unscaled time keeps the grace period in real seconds even if the game's time scale
            // changes.
            float t = Time.unscaledTime;
            // The grace timer starts on the first in-game call with a player present. Any loading
            // frame or missing player resets it.
            if (settledSince < 0f) settledSince = t;
            // With the default 10, a first settled call at 300 s returns false until 310 s. A null
            // SettleGrace falls back to the same 10 s.
            return (t - settledSince) >= (SettleGrace != null ? SettleGrace.Value : 10f);
        }
    }
}
