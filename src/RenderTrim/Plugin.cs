/*
 * Runs a set of client-side rendering, memory and loading-screen tweaks for the game from one
 * Unity behaviour. Awake binds the config entries, applies one-time default moves and installs
 * Harmony patches, and Update then drives each feature once per frame. New world objects arrive
 * through OnCreated, which records shadow casters, trees, small props and tagged particle systems
 * in static lists. TreeTick, PropTick and PartTick walk those lists round-robin, a slice per
 * frame, against camera distances shaped by Ad (adaptive pressure) and Eff (combat blend). The A/B
 * key and the master switch undo recorded changes through RestoreAll or redo them through
 * ReapplyAll. GcTick watches garbage collections, forces its own only at hidden or quiet moments,
 * and drives the staged UI warm-up, while HoldBlackNow, reached from the Hud.UpdateBlackScreen
 * prefix, keeps the loading screen black until warm-up, sync and spawn holds finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Scripting;
using ValheimPerformanceFixes;

namespace RenderTrim
{
    /// <summary>
    /// Holds the feature state for the running instance. Static members are also reached from the
    /// Harmony prefix HudBlackPre and from the WantHoldBlack and stats entry points, which get
    /// instance state through I.
    /// </summary>
    public class Plugin : ModuleBehaviour
    {
        /// <summary>
        /// Used as the Harmony id for the patches installed here, including the reduced headless
        /// path in Awake.
        /// </summary>
        public const string GUID = "vpf.ValheimPerformanceFixes.RenderTrim";
        internal const string Ver = "2.2.1";
        /// <summary>
        /// Set in Awake only when a graphics device exists. On a headless run it stays null, so
        /// OnCreated, WantHoldBlack and the stats methods that test it return early or leave
        /// instance fields out.
        /// </summary>
        internal static Plugin I;

        // 0. General
        private ConfigEntry<bool> master;
        /// <summary>
        /// Read each frame in Update with IsDown, so one press flips abOff once.
        /// </summary>
        private ConfigEntry<KeyboardShortcut> abKey;
        private ConfigEntry<float> statsSec;
        private ConfigEntry<bool> census;
        private ConfigEntry<float> censusSec;
        // 1. Shadows
        internal static ConfigEntry<bool> shadowsOn;
        internal static ConfigEntry<float> shadowMaxSize;
        internal static ConfigEntry<string> shadowSkipNames;
        // 1b. Tree Shadows
        internal static ConfigEntry<bool> treeOn;
        internal static ConfigEntry<float> treeDist;
        internal static ConfigEntry<string> treePrefixes;
        // 2. Layer Cull
        private ConfigEntry<bool> layerOn, layerRaise;
        private ConfigEntry<string> layerSpec;
        // 3. Small Prop Cull
        internal static ConfigEntry<bool> propOn;
        internal static ConfigEntry<float> propDist, propHyst;
        internal static ConfigEntry<float> propPickableMaxSize;
        internal static ConfigEntry<string> propPrefixes;
        /// <summary>
        /// Raised by the Distance and HideHysteresis change handlers. The next PropTick then checks
        /// the whole prop list in one frame instead of a slice, so a new distance shows at once.
        /// </summary>
        private bool propDirty;
        /// <summary>
        /// Raised when the layer list, AllowRaise or Enabled changes, and by LayerTick itself when
        /// the lower-only mode flips. The next LayerTick first writes the saved camera distances
        /// back and then reapplies without waiting for its 2 s timer.
        /// </summary>
        private bool layerDirty;
        // 3b. Grass
        internal static ConfigEntry<bool> grassOn;
        internal static ConfigEntry<float> grassDist, grassDensity;
        internal static ConfigEntry<int> grassPerFrame;
        /// <summary>
        /// Starts true so the first GrassTick on a ClutterSystem writes the configured or original
        /// values even before any setting changes.
        /// </summary>
        private bool grassDirty = true;
        private float nextVpoLod;
        /// <summary>
        /// Found once by type and field name through reflection. It stays null when that scene LOD
        /// type is not loaded, and VpoLodTick then does nothing after its first lookup.
        /// </summary>
        private System.Reflection.FieldInfo vpoLodField;
        private bool vpoLodLooked;
        /// <summary>
        /// Far distance read on first access, written back when inactive or when lodFar is 0. A
        /// value of -1 means it has not been read yet.
        /// </summary>
        private float vpoLodOrig = -1f;
        private bool grassApplied;
        /// <summary>
        /// Distance and density the current ClutterSystem had when first seen; these are written
        /// back when the override is off or yields. They are captured again for each new
        /// ClutterSystem instance.
        /// </summary>
        private float grassOrigDist = -1f, grassOrigScale = -1f;
        /// <summary>
        /// The ClutterSystem the saved originals belong to. A different instance, for example after
        /// a scene change, triggers a fresh capture and marks grass dirty.
        /// </summary>
        private ClutterSystem grassFor;
        // 3c. VPO Scene LOD
        internal static ConfigEntry<float> lodFar;
        internal static ConfigEntry<bool> vpoInMenu, bgLoad;
        // Combat Mode / Adaptive
        internal static ConfigEntry<float> cmbDetect, cmbExit, cmbEase, cmbProp, cmbTree, cmbPart, cmbKeep;
        internal static ConfigEntry<bool> cmbOn;
        private static ConfigEntry<bool> adOn, adOverlay;
        private static ConfigEntry<float> adLen, adAgg, adLow, adHigh, adStr, adShift;
        // 4. Particles
        internal static ConfigEntry<bool> partOn;
        internal static ConfigEntry<float> partDist;
        internal static ConfigEntry<bool> partFalloff, partPause;
        // 5. GC
        private ConfigEntry<bool> gcMenuOn, gcIdleOn;
        private static ConfigEntry<bool> gcLogEach;
        private ConfigEntry<float> gcMenuMinOpen, gcHeadroomMB, gcMinGapSec, gcIdleSec;
        private ConfigEntry<bool> gcScreenOn;
        private ConfigEntry<float> gcScreenMinMB;
        private static ConfigEntry<bool> gcSliceOn;
        private static ConfigEntry<float> gcSliceMs;
        // 5b. Smart GC
        private ConfigEntry<bool> gcSmartOn, gcSmartUi, gcSmartUiPlay, gcIdlePlay;
        private ConfigEntry<float> gcSmartIdleSec, gcSmartGapSec, gcSmartHeadroomMB, gcSmartCombatRange,
            gcOwedMenuSec, gcMoveEps;
        // 6. LOD / 6b. Auto Scale
        private ConfigEntry<float> lodMul;
        private static ConfigEntry<bool> asOn;
        private static ConfigEntry<float> asFps, asMinLod, asMinFar, asDown, asUp, asHold, asRecHold, asMargin;
        // 7. VPO Unload / 8. Streaming / 8. Loot Stacking
        internal static ConfigEntry<bool> vpoDeferOn, deathLoad;
        internal static ConfigEntry<float> vpoTeleportGrace;
        internal static ConfigEntry<bool> stackOn, terrainSnapOn;
        internal static ConfigEntry<int> stackThreshold;
        // 9. UI Warm-up
        private ConfigEntry<bool> warmOn, invPreOn, invPreCraft, invPreGc;
        private ConfigEntry<float> invPreFallbackSec;
        private static ConfigEntry<bool> invPreSplit, invPrePreGc, warmSpread;
        internal ConfigEntry<float> holdBlackSec;
        internal ConfigEntry<bool> warmRedo, invFxPre, glyphFix;
        internal ConfigEntry<bool> invRealOn;
        internal ConfigEntry<bool> holdSync;
        internal ConfigEntry<bool> glyphDyn, glyphFallback, glyphReplace;
        internal ConfigEntry<int> invRealFrames;
        private ConfigEntry<int> invRealMax, invRealCount;
        internal ConfigEntry<float> holdSyncMax, holdMaxSec;
        private ConfigEntry<float> invRealSettleMs, invRealSettleFrameMs;
        private static ConfigEntry<int> spawnHoldFrames, spawnHoldPending;
        private static ConfigEntry<float> spawnHoldSec, spawnHoldMax, rewarmSec;
        private static ConfigEntry<bool> spawnHoldTp;
        // 19. Log Filter
        internal static ConfigEntry<bool> statsLogOff;

        /// <summary>
        /// Runtime A/B state from the toggle key. It is a plain field, so each start begins with it
        /// false.
        /// </summary>
        private bool abOff;
        /// <summary>
        /// Starts true, so a master switch that is already false at startup calls RestoreAll once
        /// on the first frame. With empty lists that only resets the LOD and auto-scale state.
        /// </summary>
        private bool masterSeen = true;
        /// <summary>
        /// Starts true, so if particle handling is off from the start the first PartTick still runs
        /// RestoreParts once, which does nothing on an empty list. It then waits for the switch to
        /// come back on.
        /// </summary>
        private bool partsWereOn = true;
        private Camera camC;
        private Harmony harmony;
        internal static Type vpoTagType;
        /// <summary>
        /// Own log file opened in Awake. It stays null if opening fails, and L and LFile then skip
        /// the file write.
        /// </summary>
        private StreamWriter log;
        /// <summary>
        /// Last background loading priority written: 1 means High on a loading screen, 0 Low in the
        /// world, -2 the option is off. The start value -1 makes the first Update write whichever
        /// applies, and Normal is only written when the option turns off after a priority was set.
        /// </summary>
        private static int bgState = -1;

        // tracked objects
        internal static readonly List<ShadowRec> shadowRecs = new List<ShadowRec>();
        internal static readonly List<PropRec> props = new List<PropRec>();
        internal static readonly List<PartRec> parts = new List<PartRec>();
        internal static readonly List<TreeRec> trees = new List<TreeRec>();
        /// <summary>
        /// Round-robin cursors into props, parts and trees. Each tick resumes where the last one
        /// stopped and wraps to 0 past the end, so removals only change which record comes next.
        /// </summary>
        private int propIdx, partIdx, treeIdx;
        /// <summary>
        /// Layer cull distances of layerCam as they were before the first change. LayerTick writes
        /// a copy back on setting changes and RestoreAll writes this array back.
        /// </summary>
        private float[] savedLayerCull;
        private Camera layerCam;
        private float nextLayer;
        private bool treesWereOn;

        // LOD bias / auto scale
        private float baseBias = -1f, appliedBias = -1f;
        /// <summary>
        /// Auto-scale factors in the range from their minimums up to 1, stepped by AutoTick. asLod
        /// multiplies lodBias in LodTick, and asFar the scene LOD far distance in VpoLodTick.
        /// </summary>
        internal static float asLod = 1f, asFar = 1f;
        /// <summary>
        /// AutoTick sums frames and unscaled time until asNext, then turns them into one FPS sample
        /// per second.
        /// </summary>
        private float asNext, asAccum;
        private int asFrames;
        /// <summary>
        /// Smoothed FPS. A value of -1 makes the next sample seed it, which is used after holds so
        /// a loading screen's frame rate does not carry over.
        /// </summary>
        private float asEma = -1f;
        /// <summary>
        /// Time the smoothed FPS first went below target or above the recovery threshold; -1 when
        /// not in that state. A step fires once the span reaches HoldSec or RecoverHoldSec, and the
        /// start is then reset to the step time.
        /// </summary>
        private float asLowSince = -1f, asHighSince = -1f;
        private float nextStats;
        /// <summary>
        /// Last computed ownership flag in GrassTick. A change marks grass dirty, so a toggle or a
        /// yield to another mod is applied at once.
        /// </summary>
        private static bool grassWantSeen;
        /// <summary>
        /// Whether AutoTick is currently held back for the other adaptive resolution scaler; used
        /// only to log each change once.
        /// </summary>
        private static bool asVpoHeld;
        /// <summary>
        /// Whether LayerTick is in lower-only mode because another mod owns layer culling. A flip
        /// while raising is allowed forces a restore first.
        /// </summary>
        private static bool lcLowerOnly;

        // watcher state
        private float nextCensus = 900f, dtEma = -1f;
        /// <summary>
        /// Heap size at the end of the last GcTick. It serves as the size before the collection
        /// when the next tick sees a new one.
        /// </summary>
        private long heapLastTick;
        /// <summary>
        /// Gen-0 collection count last seen. It starts at 0, so the first observed count is only
        /// recorded and not logged as a collection.
        /// </summary>
        private int gcCountSeen;
        /// <summary>
        /// Time of the last collection this class forced. Starting at -999 lets every gap check
        /// pass from the start.
        /// </summary>
        private float lastGcForced = -999f;
        /// <summary>
        /// Heap right after the last seen or forced collection. Growth since then is what
        /// HeadroomMB, the smart HeadroomMB and ScreenMinGrowMB are measured against.
        /// </summary>
        private long usedAfterGc;
        private int forcedMenu, forcedIdle, naturalGcs, forcedSmart;
        /// <summary>
        /// When the current blocking screen began, -1 when none. It gives the MenuMinOpenSec
        /// hysteresis and the value of BlockingFor.
        /// </summary>
        private float menuOpenedAt = -1f;
        private Vector3 lastPos;
        /// <summary>
        /// Last time the player moved more than 0.2 m or faster than MoveEpsilon; idle time is
        /// measured from here.
        /// </summary>
        private float stillSince;
        /// <summary>
        /// lastHitAt is set when health drops and counts as combat for 10 s in InCombat. uiOpenedAt
        /// is when the large map or inventory opened, -1 while both are closed.
        /// </summary>
        private float lastHitAt = -999f, uiOpenedAt = -1f;
        private float lastHp;
        private float nextCombatScan;
        private bool combatCached;
        /// <summary>
        /// When the pause menu was first seen open while a clean-up is owed, -1 otherwise.
        /// RunOwedGc under the menu waits OwedGcUnderMenuSec from here.
        /// </summary>
        private float pauseSince = -1f;
        /// <summary>
        /// Name of the blocking screen found by the last BlockingScreen call that matched, used in
        /// the menu collection's reason text.
        /// </summary>
        internal static string blockingWhy = "";
        // stats
        internal static int statShadowOff, statPropCulledNow, statPartCulledNow, statPartPausedNow, statTagsReplaced;
        internal static int statTreeTrimmedCasters, statTreesTrimmed;
        // incremental GC slice
        private static ulong gcSliceOrig;
        private static bool gcSliceSaved;
        private static string gcSliceState = "-";
        /// <summary>
        /// Roll-up of natural collections seen in the world since the last WorldGcStats call, which
        /// reads and zeroes them.
        /// </summary>
        private static int gcWorldN, gcWorldOver;
        private static double gcWorldMax, gcWorldSum;
        // clean-up behind screens / owed from play
        private bool screenGcSeen;
        private float screenGcSince = -1f;
        private static int sScreenGc, sScreenGcSmall, sScreenGcRecent;
        private static long sScreenGcMs;
        /// <summary>
        /// gcIdleOwed marks an idle collection that was not run during play. The Counted flag keeps
        /// its log line and counter to one per idle stretch.
        /// </summary>
        private bool gcIdleOwed, gcIdleOwedCounted;
        /// <summary>
        /// Same pair for a map or inventory collection. The Counted flag is cleared once the map
        /// and inventory are closed, so each opening logs once.
        /// </summary>
        private bool gcUiOwed, gcUiOwedCounted;
        private static int sGcIdleDeferred, sGcIdleBehind, sGcOwedMenu, sGcOwedSkipped;
        private static int sGcUiDeferred, sGcUiBehind;
        // warm-up state
        private bool warmed, warmDone;
        private bool preGcDone;
        private bool invShowDone;
        private bool invPreloaded;
        private bool described;
        private bool glyphEarly;
        private string warmWhat = "";
        private float playerSeenAt = -1f;
        /// <summary>
        /// Last frame WarmTick ran while the warm-up was unfinished. HoldBlackNow only holds for
        /// the warm-up while this is within 2 frames, so a warm-up that stops ticking cannot keep
        /// the screen black; -10 fails that test at start.
        /// </summary>
        private int warmTickFrame = -10;
        private bool holdTimedOut, holdLogged;
        private bool warmVisible, redoPending;
        /// <summary>
        /// Wall-clock start of the warm-up hold, -1 until it begins; measured against
        /// HoldLoadingScreenMaxSec.
        /// </summary>
        private float holdSince = -1f;
        private float realHoldSince = -1f;
        private int holdEffFrame = -1;
        /// <summary>
        /// Hold time counted from capped frame times, so one long frame does not use up
        /// HoldLoadingScreenSec; see HoldBlackNow.
        /// </summary>
        private float holdEff;
        private bool holdExtLogged;
        private bool glyphDone, glyphDeferred;
        private static int sHoldExtended, sGlyphDeferred, sRealRedo, sRealTries;
        private static double sHoldWall;
        /// <summary>
        /// realDone ends step 2e of the warm-up. realPending asks RealRedoTick to repeat the real
        /// open behind a later loading screen.
        /// </summary>
        private bool realDone, realPending;
        /// <summary>
        /// holdOver ends the spawn-time holds for the current Game instance. sawWorld is set by
        /// HudBlackPre once the screen was seen not fully black.
        /// </summary>
        private bool holdOver, syncLogged, sawWorld;
        private float syncSince = -1f;
        /// <summary>
        /// Number of finished real-open rounds during the spawn warm-up, compared with
        /// RealOpenCount.
        /// </summary>
        private int realRound;
        private float spawnHoldSince = -1f;
        /// <summary>
        /// Label for the running hold, "spawn" or "teleport"; it also decides which counter
        /// SpawnHoldWants increases at the end.
        /// </summary>
        private string holdKind = "spawn";
        private int spawnHoldFrame0, spawnHoldLastFrame;
        private float spawnHoldMaxMs;
        private bool spawnHoldDone, pendWaitCounted;
        private static int sSpawnHolds, sSpawnHoldFrames, sTpHolds, sPendWaits, sPendMax, sDnsLogs, sRewarms;
        private static float sSpawnHoldMaxMs, sSpawnHoldSec, sRewarmMs;
        /// <summary>
        /// tpSeen is raised by HudBlackPre during a teleport. tpHolding marks that the teleport
        /// hold was started for it, so its state is reset only once.
        /// </summary>
        private bool tpSeen, tpHolding, syncReported;
        /// <summary>
        /// The Game instance the hold state belongs to. A new instance resets all spawn and
        /// teleport hold state in HoldBlackNow.
        /// </summary>
        private Game holdGame;
        private float arrivedAt = -1f;
        private float rewarmCalmSince = -1f;
        /// <summary>
        /// Starts true so no re-warm runs until a spawn or teleport hold ends and clears it.
        /// </summary>
        private bool rewarmDone = true;
        private string rewarmWhy;
        private int rewarmPutOff;

        /// <summary>
        /// One small mesh renderer whose shadow is switched off, with the mode it had. Given the
        /// filter in RegisterShadows that mode is always On; RestoreAll writes it back.
        /// </summary>
        internal class ShadowRec
        {
            public Renderer r;
            public ShadowCastingMode mode;
        }

        /// <summary>
        /// One decorative prop: its root transform, its non-particle renderers, and per renderer
        /// whether this code disabled it, so renderers turned off by something else are not turned
        /// back on.
        /// </summary>
        internal class PropRec
        {
            public Transform t;
            public Renderer[] rs;
            public bool[] disabledByUs;
            public bool culled;
        }

        /// <summary>
        /// One tagged particle system with the emission state and rate it had when registered.
        /// culled and paused mirror what PartTick changed and keep the stat counters in step.
        /// </summary>
        internal class PartRec
        {
            public ParticleSystem ps;
            public Transform t;
            public bool origEmit;
            public float origRate;
            public bool culled;
            public bool paused;
        }

        /// <summary>
        /// One tree's shadow-casting renderers and their original modes in parallel arrays. trimmed
        /// says whether they are currently set to Off.
        /// </summary>
        internal class TreeRec
        {
            public Transform t;
            public Renderer[] rs;
            public ShadowCastingMode[] modes;
            public bool trimmed;
        }

        // ------------------------------------------------------------------ distances

        private static float Ad(float normal, bool isProp)
        {
            // With adaptive off the configured distance is returned unchanged. For props,
            // Adaptive.range itself becomes the distance, which is how LenientRange replaces the
            // prop Distance; tree shadows and particles scale by range / LenientRange. Example:
            // tree 70 m, range 90, LenientRange 120 gives 70 x 90 / 120 = 52.5 m. Both results are
            // floored at NeverHideWithin.
            if (!adOn.Value) return normal;
            float range = Adaptive.range;
            if (isProp) return Mathf.Max(cmbKeep.Value, range);
            return Mathf.Max(cmbKeep.Value, normal * range / Mathf.Max(1f, adLen.Value));
        }

        private void OnGUI()
        {
            // Drawn only with the overlay option on. It shows the same effective distances the
            // ticks use, built by the same Ad then Eff chain.
            if (!adOverlay.Value) return;
            GUI.Label(new Rect(10f, 10f, 700f, 24f),
                "RenderTrim " + (Active ? "ON" : "OFF(A/B)")
                + " | pressure " + Adaptive.pressure.ToString("0.00") + (Adaptive.fromSB ? " (SpawnBudget)" : " (local)")
                + " | prop " + Eff(Ad(propDist.Value, true), cmbProp.Value).ToString("0")
                + "m tree " + Eff(Ad(treeDist.Value, false), cmbTree.Value).ToString("0")
                + "m part " + Eff(Ad(partDist.Value, false), cmbPart.Value).ToString("0")
                + "m | " + (Combat.factor > 0f ? "COMBAT " + Combat.factor.ToString("0.00") : "normal"));
        }

        private static float Eff(float normal, float combat)
        {
            // Outside combat the distance passes through. In combat the target is the smaller of
            // the normal distance and the combat distance floored at NeverHideWithin, blended in
            // by Combat.factor, so combat can only shorten a distance. Example: normal 100, combat
            // 60, floor 30, factor 0.5 gives Lerp(100, 60, 0.5) = 80 m.
            if (!cmbOn.Value || Combat.factor <= 0f) return normal;
            float floor = Mathf.Max(combat, cmbKeep.Value);
            return Mathf.Lerp(normal, Mathf.Min(normal, floor), Combat.factor);
        }

        /// <summary>
        /// True only with an instance, the master switch on and the A/B toggle not off. It gates
        /// the distance features, the grass override, lodBias and the scene LOD override.
        /// </summary>
        internal static bool Active => I != null && I.master.Value && !I.abOff;

        internal float StillSince => stillSince;
        internal float LastForcedGcAt => lastGcForced;
        internal long UsedAfterGc => usedAfterGc;

        /// <summary>
        /// Exposes the cached combat test to other classes, using unscaled time as GcTick does.
        /// </summary>
        internal bool CombatNow(Player pl) => InCombat(pl, Time.unscaledTime);

        /// <summary>
        /// False while the entry is not bound, which holds before Awake reaches it and for the
        /// whole of a headless run.
        /// </summary>
        internal static bool SmallSliceOn() => gcSliceOn != null && gcSliceOn.Value;

        /// <summary>
        /// Gives Unity's own incremental slice in nanoseconds: the value saved before GcSliceApply
        /// first wrote, else the live value, and 3,000,000 ns (3 ms) if reading it throws.
        /// </summary>
        internal static ulong UnitySliceNs()
        {
            if (gcSliceSaved) return gcSliceOrig;
            try { return GarbageCollector.incrementalTimeSliceNanoseconds; }
            catch { return 3000000ul; }
        }

        private void Awake()
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
                || Application.isBatchMode)
            {
                // Headless dedicated server: none of this is needed and the block below would throw out of Awake.
                try { DropFix.Init(Config, new HarmonyLib.Harmony(Plugin.GUID), s => Logger.LogInfo(s)); }
                catch (System.Exception xe) { Logger.LogWarning("[Drop Fixes] init failed: " + xe.Message); }
                Logger.LogInfo("RenderTrim: headless/dedicated server - disabled (only [12. Drop Fixes] runs)");
                enabled = false;
                return;
            }
            // Set before any binding or patching, so everything Awake starts below can reach this
            // instance through I.
            I = this;
            master = Config.Bind("0. General", "Enabled", true, "Master switch for every RenderTrim feature.");
            abKey = Config.Bind("0. General", "ABToggleKey", new KeyboardShortcut(KeyCode.F12, KeyCode.LeftControl),
                "Toggles ALL RenderTrim features off/on at runtime (A/B test). Each toggle is logged with a timestamp so FrameSpikeLogger 30 s summaries can be compared.");
            statsSec = Config.Bind("0. General", "StatsIntervalSec", 30f, "Seconds between RenderTrim stat lines in BepInEx\\RenderTrim.log.");
            census = Config.Bind("0. General", "PrefabCensusOn", false,
                "New key, old PrefabCensus is ignored. Periodically log top prefabs by renderers / shadow casters / particle systems. Off by default: each census is a 35-45 ms spike.");
            censusSec = Config.Bind("0. General", "PrefabCensusIntervalSec", 900f, new ConfigDescription("Seconds between prefab census (min 900).", new AcceptableValueRange<float>(900f, 86400f)));

            shadowsOn = Config.Bind("1. Shadows", "SmallShadowsOff", true,
                "Disable shadow casting on small, non-skinned MeshRenderers of world objects (not characters, not items).");
            shadowMaxSize = Config.Bind("1. Shadows", "SmallShadowMaxSize", 0.8f, "Largest bounds dimension (m) for a renderer to count as small.");
            shadowSkipNames = Config.Bind("1. Shadows", "SkipPrefabPrefixes", "", "Comma-separated prefab prefixes never touched.");
            treeOn = Config.Bind("1b. Tree Shadows", "TreeShadowTrim", true,
                "Turn shadow casting off on tree renderers (all LODs) beyond TreeShadowDistance; restored when they come back in range. " +
                "Time-sliced (whole list ~once per second), no per-frame scans.");
            treeDist = Config.Bind("1b. Tree Shadows", "TreeShadowDistance", 70f,
                new ConfigDescription("Meters from camera beyond which trees stop casting shadows. Live (applies within ~1 s). Higher = nicer, more GPU shadow cost.",
                    new AcceptableValueRange<float>(20f, 300f)));
            treePrefixes = Config.Bind("1b. Tree Shadows", "TreePrefixes",
                "Beech,Birch,Oak,Pine,Fir,Willow,SwampTree,Poplar,YggaShoot,Ashlands_tree,Ashlands_Tree",
                "Prefab name prefixes treated as trees (anything with a TreeBase component also counts). Stumps/logs are not TreeBase and not matched unless listed.");

            layerOn = Config.Bind("2. Layer Cull", "Enabled", true, "Apply per-layer camera cull distances (only ever lowers the distance; 0 in Unity means far clip).");
            layerSpec = Config.Bind("2. Layer Cull", "Distances", "Default_small=160,item=100,effect=100,piece_nonsolid=160",
                new ConfigDescription(
                    "layer=meters list (Default_small = bushes, rocks, small vegetation). Live: on change the camera's original distances are restored and the list re-applied. " +
                    "VPO sets Default_small=140.", null, new ConfigurationManagerAttributes { IsAdvanced = true }));
            layerRaise = Config.Bind("2. Layer Cull", "AllowRaise", true,
                "Set the listed layers to exactly the given distance, even if another mod (VPO) set them LOWER. Off = only ever lower.");

            propOn = Config.Bind("3. Small Prop Cull", "Enabled", true,
                "Disable renderers (only renderers; colliders/ZDOs untouched) of small decorative props beyond Distance.");
            propDist = Config.Bind("3. Small Prop Cull", "Distance", 100f,
                new ConfigDescription("Meters from camera: props (pickables, ferns, bushes) are always SHOWN inside this range. Live: every tracked prop is re-evaluated on change. Lower = less GPU work, more visible pop-in.",
                    new AcceptableValueRange<float>(30f, 300f)));
            propHyst = Config.Bind("3. Small Prop Cull", "HideHysteresis", 15f,
                new ConfigDescription("A shown prop is only hidden again once it is Distance + this far away, so props at the edge do not flicker as you move.",
                    new AcceptableValueRange<float>(0f, 60f)));
            propPickableMaxSize = Config.Bind("3. Small Prop Cull", "PickableMaxSize", 2f, new ConfigDescription("Pickables up to this size (m) are culled. Applies to objects created after the change.", new AcceptableValueRange<float>(0.5f, 10f), new ConfigurationManagerAttributes { IsAdvanced = true }));
            propPrefixes = Config.Bind("3. Small Prop Cull", "ExtraPrefixes", "ormbunke,BushGreen_bal,Pickable_",
                new ConfigDescription("Additional prefab name prefixes treated as decorative props. Applies to objects created after the change.",
                    null, new ConfigurationManagerAttributes { IsAdvanced = true }));

            grassOn = Config.Bind("3b. Grass", "Override", true,
                "Take control of vanilla ClutterSystem grass (VPO hard-codes distance x0.85 and density x0.8 at startup). Off = put back what VPO/vanilla set (live).");
            grassDist = Config.Bind("3b. Grass", "Distance", 50f,
                new ConfigDescription("Grass/ground-clutter draw radius in meters (vanilla 40, VPO makes that 34). Live: grass is rebuilt on change. Each +10 m costs roughly +50% grass instances.",
                    new AcceptableValueRange<float>(20f, 120f)));
            grassDensity = Config.Bind("3b. Grass", "DensityScale", 1.0f,
                new ConfigDescription("Multiplier on grass amount (vanilla m_amountScale). VPO already cut amounts to 80%, so 1.25 = vanilla density. Live.",
                    new AcceptableValueRange<float>(0.25f, 2f)));
            grassPerFrame = Config.Bind("3b. Grass", "PatchesPerFrame", 3,
                new ConfigDescription("Vanilla builds ONE 8 m grass patch per frame, so when you move fast or after a terrain rebuild grass fills in visibly around you. Build up to this many per frame (nearest first).",
                    new AcceptableValueRange<int>(1, 10), new ConfigurationManagerAttributes { IsAdvanced = true }));
            lodFar = Config.Bind("3c. VPO Scene LOD", "FarDistanceOverride", 160f,
                new ConfigDescription("VPO forces every LODGroup (trees, rocks, bushes) to its lowest LOD and freezes it beyond 'Scene LOD Far Distance' (110 m). " +
                    "This overrides that distance live. 0 = leave VPO's value.", new AcceptableValueRange<float>(0f, 400f)));
            cmbOn = Config.Bind("Combat Mode", "Enabled", true,
                "While in combat (alerted hostile within DetectRange, or you took/dealt damage recently) use the tighter ranges below to free GPU/CPU. " +
                "Checked 4x per second. Values ease in/out over EaseSec; props are re-checked over 0.5 s so hiding is spread out.");
            cmbDetect = Config.Bind("Combat Mode", "DetectRange", 30f, new ConfigDescription("Alerted hostile creatures within this many meters count as combat.", new AcceptableValueRange<float>(10f, 80f)));
            cmbExit = Config.Bind("Combat Mode", "ExitDelaySec", 5f, new ConfigDescription("Seconds without any combat signal before returning to normal ranges.", new AcceptableValueRange<float>(1f, 30f)));
            cmbEase = Config.Bind("Combat Mode", "EaseSec", 3f, new ConfigDescription("Seconds to blend between normal and combat ranges (both directions).", new AcceptableValueRange<float>(0.5f, 10f)));
            cmbProp = Config.Bind("Combat Mode", "PropDistance", 60f, new ConfigDescription("Small prop show distance in combat.", new AcceptableValueRange<float>(30f, 300f)));
            cmbTree = Config.Bind("Combat Mode", "TreeShadowDistance", 45f, new ConfigDescription("Tree shadow distance in combat.", new AcceptableValueRange<float>(20f, 300f)));
            cmbPart = Config.Bind("Combat Mode", "ParticleCullDistance", 50f, new ConfigDescription("Particle emission cull distance in combat.", new AcceptableValueRange<float>(20f, 300f)));
            adOn = Config.Bind("Adaptive", "Enabled", true,
                "Out of combat, shift prop distance between LenientRange (low load) and AggressiveRange (high load); tree-shadow and particle distances scale by the same ratio. " +
                "Pressure 0..1 comes from SpawnBudget (pending objects/zones/locations, frame time, instance count) or, if SpawnBudget is absent, from frame time alone. " +
                "While on, LenientRange replaces '3. Small Prop Cull/Distance'. Combat Mode tightens on top. NeverHideWithin is always respected.");
            adLen = Config.Bind("Adaptive", "LenientRange", 120f, new ConfigDescription("Prop show distance at low pressure (near vanilla).", new AcceptableValueRange<float>(30f, 300f)));
            adAgg = Config.Bind("Adaptive", "AggressiveRange", 60f, new ConfigDescription("Prop show distance at high pressure.", new AcceptableValueRange<float>(30f, 300f)));
            adLow = Config.Bind("Adaptive", "LowPressure", 0.25f, new ConfigDescription("Pressure at/below which LenientRange is used.", new AcceptableValueRange<float>(0f, 1f)));
            adHigh = Config.Bind("Adaptive", "HighPressure", 0.75f, new ConfigDescription("Pressure at/above which AggressiveRange is used.", new AcceptableValueRange<float>(0f, 1f)));
            adStr = Config.Bind("Adaptive", "Strength", 1.0f, new ConfigDescription("How far toward AggressiveRange full pressure goes (0 = always lenient).", new AcceptableValueRange<float>(0f, 1f)));
            adShift = Config.Bind("Adaptive", "ShiftSec", 6f, new ConfigDescription("Seconds to glide the range to a new target (gradual shift while traveling).", new AcceptableValueRange<float>(1f, 30f)));
            adOverlay = Config.Bind("Adaptive", "ShowOverlay", false, "Top-left text overlay: pressure, effective prop/tree/particle distances, mode.");
            cmbKeep = Config.Bind("Combat Mode", "NeverHideWithin", 30f, new ConfigDescription("Hard floor: combat mode never hides props / tree shadows / particles closer than this.", new AcceptableValueRange<float>(10f, 60f)));

            partOn = Config.Bind("4. Particles", "ReplaceVpoParticleTags", true,
                "Replace VPO's per-particle-system Update (VPOParticleOptimizerTag, ~1400 instances) with one time-sliced manager doing the same emission culling.");
            partDist = Config.Bind("4. Particles", "CullDistance", 80f, new ConfigDescription("Emission off beyond this distance (VPO uses 80). Live.", new AcceptableValueRange<float>(20f, 300f)));
            partFalloff = Config.Bind("4. Particles", "RateFalloff", true, "Lerp emission rate to 40% toward the cull distance (VPO behaviour).");
            partPause = Config.Bind("4. Particles", "PauseCulledLooping", true,
                "Also Pause() culled looping systems once they have no live particles (saves simulation); resumed on approach.");

            gcMenuOn = Config.Bind("5. GC", "CollectInMenus", true,
                "Run a GC only behind a genuinely blocking screen (pause/ESC menu or popup, game paused, loading screen) if the heap grew by HeadroomMB since the last GC. "
                + "Never for inventory, containers/tombstones, map, chat or console (you can still be hit while those are open).");
            gcMenuMinOpen = Config.Bind("5. GC", "MenuMinOpenSec", 1.5f, "The blocking screen must have been up continuously this long before a collection (hysteresis; avoids GCs on a quick ESC tap).");
            gcHeadroomMB = Config.Bind("5. GC", "HeadroomMB", 128f, "Minimum growth since last GC before an opportunistic collection. Default 128.");
            gcLogEach = Config.Bind("5. GC", "LogEveryGc", true,
                "Write a line to RenderTrim.log for every garbage collection, also the ones the game (or another mod) runs on its own, "
                + "with the frame time it caused and the heap before and after. Forced ones were always logged.");
            gcMinGapSec = Config.Bind("5. GC", "MinGapSec", 20f, "Minimum seconds between forced collections.");
            gcIdleOn = Config.Bind("5. GC", "CollectWhenIdle", false, "Also collect after standing still for IdleSec (off by default).");
            gcIdleSec = Config.Bind("5. GC", "IdleSec", 4f, "");
            gcSmartOn = Config.Bind("5b. Smart GC", "Enabled", true,
                "Clean up memory only at genuinely quiet moments so it never freezes gameplay. Never while moving (horizontal speed above MoveEpsilon), never in combat, and only after IdleSec of real stillness (or with map/inventory open). " +
                "Needs heap growth above HeadroomMB and is rate-limited by MinGapSec. Loading-screen / teleport GCs are separate and unchanged. Off = no smart clean-ups.");
            gcSmartIdleSec = Config.Bind("5b. Smart GC", "IdleSec", 20f, new ConfigDescription("Seconds of genuine stillness (no position change and horizontal speed below MoveEpsilon) before a smart clean-up may run. Default 20; Quick Setup preset never lowers this floor. Never during move/combat.", new AcceptableValueRange<float>(5f, 120f)));
            gcSmartGapSec = Config.Bind("5b. Smart GC", "MinGapSec", 120f, new ConfigDescription("Minimum seconds between smart clean-ups (and since any forced clean-up). Default 120. Higher = fewer freezes while exploring.", new AcceptableValueRange<float>(15f, 600f)));
            gcSmartHeadroomMB = Config.Bind("5b. Smart GC", "HeadroomMB", 96f, "Only run a smart clean-up if the heap has grown by at least this many MB since the last GC. Default 96 so small drifts while exploring do not trigger freezes.");
            gcSmartCombatRange = Config.Bind("5b. Smart GC", "CombatRange", 40f, "No smart GC while an alerted monster is within this many metres, or for 10 s after taking damage.");
            gcSmartUi = Config.Bind("5b. Smart GC", "AllowInMapOrInventory", true, "Also allow a smart GC while the large map or inventory is open (still not in combat, still not while moving).");
            gcSmartUiPlay = Config.Bind("5b. Smart GC", "MapOrInventoryGcDuringPlay", false,
                "Needs AllowInMapOrInventory. Off (default) = the map / inventory clean-up is not run while you play (it froze the game for about 200 ms with the map or inventory open); it is run behind the next loading / teleport / respawn screen instead, where nobody sees it. On = the old behaviour (run it while the map or inventory is open).");
            gcIdlePlay = Config.Bind("5b. Smart GC", "IdleGcDuringPlay", false,
                "Off (default) = the clean-up after standing still (this section's IdleSec, and 5. GC CollectWhenIdle) is not run while you play with the world visible (it froze the game for about 200 ms); it is run behind the next loading / teleport / respawn screen instead, or under the pause menu after OwedGcUnderMenuSec. If no such screen comes it is skipped (the game still cleans up on its own when it has to). On = the old behaviour.");
            gcOwedMenuSec = Config.Bind("5b. Smart GC", "OwedGcUnderMenuSec", 5f, new ConfigDescription(
                "A map / inventory or idle clean-up that was not run during play may also run once the pause (ESC) menu has been open this many seconds. " +
                "0 = only behind loading / teleport / respawn screens.", new AcceptableValueRange<float>(0f, 60f)));
            gcMoveEps = Config.Bind("5b. Smart GC", "MoveEpsilon", 0.15f, new ConfigDescription(
                "Horizontal speed (m/s) above this counts as moving — smart GC never runs while moving. Small enough that standing still / tiny drift still counts as idle.",
                new AcceptableValueRange<float>(0.05f, 2f)));
            // 9. UI Warm-up
            warmOn = Config.Bind("9. UI Warm-up", "WarmupCanvases", true,
                "Once per session, while the loading screen is still opaque, activate the large map root for one frame-internal pass (SetActive true -> Canvas.ForceUpdateCanvases -> SetActive false, nothing is ever rendered) and force a canvas update for the inventory, so the first real open does not pay the whole layout/mesh rebuild.");
            invPreOn = Config.Bind("9. UI Warm-up", "InventoryPreload", true,
                "Once per session, AFTER the local Player exists (ideally while the loading screen is still black, otherwise ~1 s after spawn), build the player inventory grid invisibly by calling InventoryGui.UpdateInventory(player) " +
                "(the same path a real open uses, including other mods' patches), then Canvas.ForceUpdateCanvases. Never calls Show/Hide: no sounds, cursor or state changes. The inventory root is made active with a CanvasGroup alpha 0 / no raycasts only if it was inactive, and restored exactly.");
            invPreCraft = Config.Bind("9. UI Warm-up", "InventoryPreloadCraftingPanel", false,
                "Also run InventoryGui.UpdateCraftingPanel during the preload (builds the recipe list). Off by default: other mods patch it and it touches tab state.");
            invPreGc = Config.Bind("9. UI Warm-up", "InventoryPreloadGc", false, "IGNORED: the preload never forces a GC.");
            invPreFallbackSec = Config.Bind("9. UI Warm-up", "InventoryPreloadFallbackSec", 1f,
                "If the loading screen is already gone when the Player appears, run the preload this many seconds after spawn (only if not in combat and inventory closed).");
            vpoDeferOn = Config.Bind("7. VPO Unload", "DeferVpoAssetUnload", true,
                "Hold back ValheimPerformanceOverhaul's periodic Resources.UnloadUnusedAssets (GCPatches.TriggerSafeAssetUnload every 300 s, VPOMemoryManager cleanup every 10 min; 370-410 ms freezes) while you are in the world, and run it instead on a loading screen, right after a teleport/respawn, or behind a blocking menu. Vanilla's own unloads are untouched.");
            vpoInMenu = Config.Bind("7. VPO Unload", "RunInPauseMenu", false,
                "Also run deferred VPO cleanup behind the pause menu. Off by default: the 20261025 log showed a 675 ms freeze (VPOMemoryManager.CleanupCoroutine + forced GC) in the ESC menu, and multiplayer keeps running behind it. When off, deferred cleanup runs only on loading screens (teleport/portal/respawn).");
            bgLoad = Config.Bind("8. Streaming", "InWorldBackgroundLoadingLow", true,
                "In world, set Application.backgroundLoadingPriority=Low (max ~2 ms/frame of async asset integration instead of 10-50 ms); High on loading screens. Targets the EarlyUpdate 65-107 ms hitches while traveling.");
            deathLoad = Config.Bind("7. VPO Unload", "DeathScreenCountsAsLoading", false,
                "False = the death screen (dead player, including its fade to black) is NOT a loading screen, so deferred VPO cleanup and the forced menu GC do not fire there (22:11 log: 636 ms GC + cleanup while dead); they run on the real respawn/teleport loading screen instead. true = the death screen counts as a loading screen.");
            vpoTeleportGrace = Config.Bind("7. VPO Unload", "TeleportGraceSec", 3f, "Seconds after a teleport/respawn finishes during which a pending/teleport unload may still run.");
            stackOn = Config.Bind("8. Loot Stacking", "EarlyAutoStack", true,
                "Use vanilla's own ItemDrop auto-stack (same item, same quality, within 4 m, only drops YOU own, never exceeds the max stack) when more than StackThreshold drops exist instead of vanilla's 200. Item counts are unchanged; it only merges piles into fewer physics objects (each loose drop costs a Rigidbody + ZSyncTransform).");
            stackThreshold = Config.Bind("8. Loot Stacking", "StackThreshold", 60,
                new ConfigDescription("Loose ItemDrop count above which auto-stacking runs (vanilla 200).", new AcceptableValueRange<int>(10, 200)));
            terrainSnapOn = Config.Bind("8. Loot Stacking", "VanillaItemTerrainSnap", true,
                "Run the vanilla ItemDrop.TerrainCheck (a drop more than 0.5 m below the terrain is moved to terrain + 0.5 m and stopped) instead of FiresGhettoNetworking's Fix Ground Snap Through Floors raycast, which treats ore veins and cliffs as ground (mined ore stuck under the surface, thrown onto the vein top or up a cliff). A drop resting on a building piece or ship (layers piece/vehicle only) is left alone. Live. Off = FGN/vanilla behaviour unchanged. Independent of the A/B key.");
            // The change handlers only raise flags or zero a timer. The work happens on the next
            // Update, inside the tick that owns that setting.
            propDist.SettingChanged += (a, b) => propDirty = true;
            propHyst.SettingChanged += (a, b) => propDirty = true;
            layerSpec.SettingChanged += (a, b) => layerDirty = true;
            layerRaise.SettingChanged += (a, b) => layerDirty = true;
            layerOn.SettingChanged += (a, b) => layerDirty = true;
            grassOn.SettingChanged += (a, b) => grassDirty = true;
            grassDist.SettingChanged += (a, b) => grassDirty = true;
            grassDensity.SettingChanged += (a, b) => grassDirty = true;
            // Zeroing the timer makes the next VpoLodTick apply the new far distance on the next
            // frame instead of within 2 s.
            lodFar.SettingChanged += (a, b) => nextVpoLod = 0f;

            lodMul = Config.Bind("6. LOD", "LodBiasMultiplier", 1f,
                "Multiplies QualitySettings.lodBias (1 = unchanged; 0.8 = LODs switch ~20% earlier).");
            asOn = Config.Bind("6b. Auto Scale", "Enabled", true,
                "When the smoothed FPS stays below TargetFps, step lodBias and the VPO Scene LOD far distance down (to at most the Min scales), and step back up once FPS recovers. " +
                "Held while loading, behind black/blocking screens and with no player.");
            asFps = Config.Bind("6b. Auto Scale", "TargetFps", 45f, new ConfigDescription("Scale down while the smoothed FPS is below this.", new AcceptableValueRange<float>(20f, 144f)));
            asMinLod = Config.Bind("6b. Auto Scale", "MinLodBiasScale", 0.6f, new ConfigDescription("Lowest lodBias scale auto-scaling may reach.", new AcceptableValueRange<float>(0.3f, 1f)));
            asMinFar = Config.Bind("6b. Auto Scale", "MinFarDistanceScale", 0.7f, new ConfigDescription("Lowest VPO far-distance scale auto-scaling may reach.", new AcceptableValueRange<float>(0.3f, 1f)));
            asDown = Config.Bind("6b. Auto Scale", "StepDown", 0.05f, new ConfigDescription("Scale removed per step down.", new AcceptableValueRange<float>(0.01f, 0.25f)));
            asUp = Config.Bind("6b. Auto Scale", "StepUp", 0.05f, new ConfigDescription("Scale added per step up.", new AcceptableValueRange<float>(0.01f, 0.25f)));
            asHold = Config.Bind("6b. Auto Scale", "HoldSec", 2f, new ConfigDescription("FPS must stay low this long before each step down.", new AcceptableValueRange<float>(0.5f, 30f)));
            asRecHold = Config.Bind("6b. Auto Scale", "RecoverHoldSec", 5f, new ConfigDescription("FPS must stay above TargetFps x RecoverFpsMargin this long before each step up.", new AcceptableValueRange<float>(1f, 60f)));
            asMargin = Config.Bind("6b. Auto Scale", "RecoverFpsMargin", 1.15f, new ConfigDescription("Recovery threshold multiplier on TargetFps (hysteresis).", new AcceptableValueRange<float>(1f, 2f)));
            invPreSplit = Config.Bind("9. UI Warm-up", "InventoryPreloadSplit", true,
                "Needs SpreadOverFrames. Split the inventory preload over two frames: Show/Hide (crafting setup, ~250 ms) and the grid/stats/canvas pass (~200 ms), instead of one ~460 ms frame.");
            invPrePreGc = Config.Bind("9. UI Warm-up", "InventoryPreloadPreGc", true,
                "Needs SpreadOverFrames. If the loading screen is still black, run one GC on its own frame right before the inventory preload, so a natural GC (heap 700+ MB) does not land inside the preload frame (20:32 log: 1683 ms frame = preload + GC). Never runs when the screen is visible.");
            warmSpread = Config.Bind("9. UI Warm-up", "SpreadOverFrames", true,
                "Run the warm-up steps (map, inventory preload, final canvas pass) on separate frames instead of one long frame; the final canvas pass is skipped unless the loading screen is still black.");
            holdBlackSec = Config.Bind("9. UI Warm-up", "HoldLoadingScreenSec", 1.5f, new ConfigDescription(
                "Needs SpreadOverFrames + InventoryPreload. When you spawn, keep the loading screen black for up to this many seconds " +
                "until the inventory warm-up (steps 2b to 3) has finished, so those steps never run on frames you can see. 0 = off.", new AcceptableValueRange<float>(0f, 5f)));
            warmRedo = Config.Bind("9. UI Warm-up", "RedoBehindNextLoadingScreen", true,
                "If part of the inventory warm-up still had to run with the world visible, run one full invisible inventory pass plus the final canvas pass behind the next loading / teleport screen.");
            invFxPre = Config.Bind("9. UI Warm-up", "PreCreateOpenEffects", true,
                "During the warm-up, make one hidden copy of the inventory open / close / move effects and remove it again, so the first real open does not have to load them.");
            glyphFix = Config.Bind("9. UI Warm-up", "FixMissingDiamondGlyph", true,
                "Some item texts use the character ◈ (a diamond with a dot) that the game font does not have; every time such a text is drawn the font and all its fallbacks are searched and a warning is written to the log. "
                + "On = that character is drawn with a similar diamond the font does have.");
            invRealOn = Config.Bind("9. UI Warm-up", "RealOpenBehindLoadingScreen", true,
                "Needs HoldLoadingScreenSec. After the invisible warm-up, open the inventory for real for a few frames while the black loading screen still covers it (sounds and effects muted), then close it. "
                + "The game then draws it once for real (fonts, icons, layout), which the invisible pass cannot do, so the first time you press Tab no longer freezes the game. "
                + "Done again behind a later teleport / respawn screen if it could not run at spawn and you have not opened the inventory yet.");
            invRealFrames = Config.Bind("9. UI Warm-up", "RealOpenFrames", 3,
                new ConfigDescription("How many drawn frames RealOpenBehindLoadingScreen keeps the inventory open behind the black screen (at least).", new AcceptableValueRange<int>(1, 10)));
            invRealMax = Config.Bind("9. UI Warm-up", "RealOpenMaxFrames", 6,
                new ConfigDescription("The real open stays longer than RealOpenFrames while the inventory panels' layout is still being rebuilt (measured each frame), "
                + "up to this many frames, so the whole rebuild happens behind the black screen.", new AcceptableValueRange<int>(1, 20)));
            holdSync = Config.Bind("9. UI Warm-up", "HoldForDropNSpawnSync", true,
                "Only with DropNSpawn installed. When you spawn, also keep the loading screen black while DropNSpawn is still applying the rules synced from the server (its game-data refresh / payload / snapshots), "
                + "at most HoldForSyncMaxSec, so the freezes it causes a few seconds after spawn happen behind the black screen. "
                + "The DropNSpawn module's RunSyncBehindLoadingScreen lets that work run at once meanwhile.");
            holdSyncMax = Config.Bind("9. UI Warm-up", "HoldForSyncMaxSec", 5f,
                new ConfigDescription("Most extra seconds HoldForDropNSpawnSync keeps the loading screen black (after the inventory warm-up). 0 = off.", new AcceptableValueRange<float>(0f, 15f)));
            glyphDyn = Config.Bind("9. UI Warm-up", "DiamondGlyphFromFontFiles", true,
                "Needs FixMissingDiamondGlyph. Most game fonts make their characters at run time from a font file; ask those fonts to add the real ◈ character, or else a similar diamond, from their font file.");
            glyphFallback = Config.Bind("9. UI Warm-up", "DiamondGlyphFallbackFont", true,
                "Needs FixMissingDiamondGlyph. Fonts that still cannot show ◈ get a fallback font made from a system symbol font (Segoe UI Symbol on Windows) that has it.");
            glyphReplace = Config.Bind("9. UI Warm-up", "DiamondGlyphReplaceInTexts", true,
                "Needs FixMissingDiamondGlyph. Last resort: in texts whose font still cannot show ◈ it is replaced by a similar character (◆ or *), so no warning is logged. "
                + "Each warning that still appears is counted in STATS (glyph warnings=, target 0).");
            spawnHoldFrames = Config.Bind("9. UI Warm-up", "SpawnHoldFrames", 15,
                new ConfigDescription("After the spawn warm-up (and the DropNSpawn wait), keep the loading screen black for at least this many more frames, so other mods' set-up when your character appears "
                + "(an 82 ms frame in earlier logs) runs behind it. Whichever of SpawnHoldFrames / SpawnHoldSec ends later counts, at most 2 s. Both 0 = off. First spawn of each game start only.",
                    new AcceptableValueRange<int>(0, 120)));
            spawnHoldPending = Config.Bind("9. UI Warm-up", "SpawnHoldPendingBelow", 50,
                new ConfigDescription("The spawn hold also waits until fewer than this many nearby objects are still waiting to be created "
                    + "(SpawnBudget's count), up to SpawnHoldMaxSec. 0 = do not wait for objects.", new AcceptableValueRange<int>(0, 5000)));
            spawnHoldMax = Config.Bind("9. UI Warm-up", "SpawnHoldMaxSec", 3f,
                new ConfigDescription("The most seconds a spawn or teleport hold keeps the screen black (was a fixed 2 s).", new AcceptableValueRange<float>(0.5f, 10f)));
            spawnHoldTp = Config.Bind("9. UI Warm-up", "SpawnHoldAfterTeleports", true,
                "Run the same hold (frames, seconds, waiting objects) when a teleport ends, before the screen fades in.");
            rewarmSec = Config.Bind("9. UI Warm-up", "RewarmAfterArrivalSec", 4f, new ConfigDescription(
                "This many seconds after you arrive (spawn or teleport), on a calm frame (inventory fully closed for 0.5 s including its close animation, " +
                "not in combat, frame under 25 ms), warm the inventory grid once more so the first open after travel is not slow. 0 = off.", new AcceptableValueRange<float>(0f, 60f)));
            spawnHoldSec = Config.Bind("9. UI Warm-up", "SpawnHoldSec", 0.5f, new ConfigDescription("The same hold in seconds (see SpawnHoldFrames).", new AcceptableValueRange<float>(0f, 2f)));
            holdMaxSec = Config.Bind("9. UI Warm-up", "HoldLoadingScreenMaxSec", 4f,
                new ConfigDescription("Needs HoldLoadingScreenSec above 0. HoldLoadingScreenSec now counts only normal frame time (one long freeze such as a big memory clean-up counts as 0.1 s at most), "
                + "so it is not used up by a single long frame. While warm-up steps are still left the screen stays black for at most this many real seconds in total.",
                    new AcceptableValueRange<float>(1f, 10f)));
            gcScreenOn = Config.Bind("5. GC", "CollectBehindEveryScreen", true,
                "Run one clean-up behind every loading / teleport / respawn screen (once per screen, while it is fully black) when the heap grew by at least ScreenMinGrowMB since the last clean-up, without waiting for HeadroomMB or MinGapSec. "
                + "It is never seen, and you arrive with a clean heap, so the first clean-up during play comes later. Not on the death screen. Off = only when the heap grew by HeadroomMB.");
            gcScreenMinMB = Config.Bind("5. GC", "ScreenMinGrowMB", 16f,
                new ConfigDescription("Needs CollectBehindEveryScreen. The smallest heap growth since the last clean-up for which the clean-up behind a screen is run "
                + "(below that there is nothing worth cleaning).", new AcceptableValueRange<float>(0f, 256f)));
            invRealSettleMs = Config.Bind("9. UI Warm-up", "RealOpenSettledMs", 0.3f,
                new ConfigDescription("The real open behind the black screen counts as settled once the inventory layout pass of a frame takes at most this many ms "
                + "and that frame is not slow (RealOpenSettledFrameMs); until then it stays open, up to RealOpenMaxFrames.", new AcceptableValueRange<float>(0.05f, 5f)));
            invRealSettleFrameMs = Config.Bind("9. UI Warm-up", "RealOpenSettledFrameMs", 25f,
                new ConfigDescription("The frame in which the real open counts as settled must also have taken at most this many ms (the first drawn frames of the open inventory are slow while its fonts, icons and materials are first drawn). "
                + "0 = do not look at the frame time.", new AcceptableValueRange<float>(0f, 200f)));
            invRealCount = Config.Bind("9. UI Warm-up", "RealOpenCount", 2,
                new ConfigDescription("How many times the inventory is opened for real behind the black spawn screen (one after the other, each until settled). "
                + "The second open goes through the whole open path again with everything already loaded, so what other mods do on each open is warm too. 1 = open once.",
                    new AcceptableValueRange<int>(1, 3)));
            // Runs after invRealMax is bound, because it reads and may rewrite that entry. The
            // marker line in the defaults file keeps it to a single run.
            DefaultsBump235();
            statsLogOff = Config.Bind("19. Log Filter", "HideStatsPrintout", true,
                "The game writes the whole player statistics page (\"Difficulty Category: RawStats ...\", hundreds of lines) to the log every time the compendium / texts page is refreshed during play. "
                + "On = that printout is not written to the log (the page itself is unchanged). Off = vanilla.");
            // Looked up by full type name; null when that particle optimizer is not loaded, and
            // particle registration and tag handling are then skipped.
            vpoTagType = AccessTools.TypeByName("ValheimEngineOptimizer.Modules.VPOParticleOptimizerTag");
            // Replaces the previous log file on each start. A failure is swallowed and leaves log
            // null.
            try { log = new StreamWriter(Path.Combine(Paths.BepInExRootPath, "RenderTrim.log"), false) { AutoFlush = true }; } catch { }
            // Start line with the incremental GC state, GC mode and starting lodBias, for
            // comparing runs.
            L($"RenderTrim {Ver} start; vpoTag=" + (vpoTagType != null) + " gcIncremental=" + SafeInc()
                + " gcMode=" + GarbageCollector.GCMode + " lodBias=" + QualitySettings.lodBias);
            // Bound right before its one-time move to false and the first GcSliceApply, so the
            // value is settled before the slice is written.
            gcSliceOn = Config.Bind("5. GC", "SmallIncrementalSlice", false, "When Unity's incremental garbage collector is on (it is in Valheim), give it a smaller piece of each frame (IncrementalSliceMs instead of Unity's 3 ms), so its work is spread thinner over more frames. Its last step can still take longer on its own. Off = Unity's own slice. Default off (testing showed the 1 ms slice made the game's own clean-up frames longer, most over 33 ms); a saved true is moved to false once.");
            GcSliceBump238();
            gcSliceMs = Config.Bind("5. GC", "IncrementalSliceMs", 1f, new ConfigDescription("Needs SmallIncrementalSlice. The incremental garbage collector's time per frame, in ms.", new AcceptableValueRange<float>(0.25f, 3f)));
            gcSliceOn.SettingChanged += (s, e) => GcSliceApply();
            gcSliceMs.SettingChanged += (s, e) => GcSliceApply();
            // Applies the slice once at start. The first call with the incremental collector on
            // also records Unity's original slice; with the option off that original is written
            // straight back.
            GcSliceApply();
            // One Harmony instance for the patches of this behaviour; the sub-modules below
            // receive it too.
            harmony = new Harmony(GUID);
            ModThrottles.Bind(Config);
            Prewarm.Bind(Config);
            Preset.Bind(Config, L);
            LocalStore.Bind(Config, L);
            AnimFix.Init(Config, harmony);
            // Sub-modules that can throw are wrapped one by one, so a failure logs a line and the
            // remaining modules and patches still install.
            try { Travel.Init(Config, harmony, L); } catch (System.Exception te) { L("[Travel] init failed: " + te.Message); }
            try { DropFix.Init(Config, harmony, L); } catch (System.Exception de) { L("[Drop Fixes] init failed: " + de.Message); }
            try { Extras.Init(Config, harmony, L); } catch (System.Exception xe) { L("[Extras] init failed: " + xe.Message); }

            // Applies the attribute patches of Patches, then GrassBoost on its own, so a failure
            // in the grass patches leaves the rest in place.
            harmony.PatchAll(typeof(Patches));
            try { harmony.PatchAll(typeof(GrassBoost)); } catch (System.Exception ge) { L("grass patch FAILED: " + ge.Message); }
            Combat.Init(harmony);
            AudioRoute.Init(this, harmony);
            try { GcSmooth.Init(Config, harmony, L, LFile); } catch (System.Exception me) { L("[Memory] memory cleanup smoothing failed to start: " + me.Message); }
            try { VisUpdate.Init(Config, harmony, L); } catch (System.Exception ve) { L("[Equipment Visuals] failed to start: " + ve.Message); }
            try
            {
                // Prefix at Priority.First and postfix at -1, below Priority.Last, wrap
                // InventoryGui.Show as tightly as Harmony allows, so the timed span includes other
                // patches on the same method.
                harmony.Patch(AccessTools.DeclaredMethod(typeof(InventoryGui), "Show"),
                    prefix: new HarmonyMethod(typeof(InvPreload), nameof(InvPreload.ShowTimePre)) { priority = Priority.First },
                    postfix: new HarmonyMethod(typeof(InvPreload), nameof(InvPreload.ShowTimePost)) { priority = -1 });
            }
            catch (Exception e1) { L("inventory open timer patch FAILED: " + e1.Message); }
            try
            {
                // DeclaredMethod returns null when the method is absent, so that case gets its own
                // log line instead of reaching Patch.
                var hideM = AccessTools.DeclaredMethod(typeof(InventoryGui), "Hide");
                if (hideM != null)
                    harmony.Patch(hideM,
                        prefix: new HarmonyMethod(typeof(InvPreload), nameof(InvPreload.HidePre)) { priority = Priority.First });
                else L("inventory close hold: InventoryGui.Hide not found");
            }
            catch (Exception e1) { L("inventory close hold patch FAILED: " + e1.Message); }
            try
            {
                // Prefix on the HUD's black-screen update. When HudBlackPre returns false the
                // game's own update is skipped for that frame, which is how the loading screen is
                // held.
                harmony.Patch(AccessTools.DeclaredMethod(typeof(Hud), "UpdateBlackScreen"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(HudBlackPre)));
            }
            catch (Exception e1) { L("loading screen hold patch FAILED: " + e1.Message); }
            LogFilter.Init(harmony, L);
            GlyphFix.Init(harmony, L);
            InvSplit.Init(Config, harmony, L);
            // Reports to Overlap whether this mod's auto-scale is live, as a delegate so the
            // answer follows config and A/B changes.
            ValheimPerformanceFixes.Overlap.SetOurs(ValheimPerformanceFixes.Feature.AutoScale, () => asOn != null && asOn.Value && Active);
            try
            {
                // A second postfix on Show at Priority.Last, kept apart from the timer patch so
                // either can fail alone.
                harmony.Patch(AccessTools.DeclaredMethod(typeof(InventoryGui), "Show"),
                    postfix: new HarmonyMethod(typeof(InvPreload), nameof(InvPreload.ShowPost)) { priority = Priority.Last });
            }
            catch (Exception e1) { L("inventory first-open safety patch FAILED: " + e1.Message); }
            // VpoUnload installs its own patches; VpoUnload.Tick runs from Update.
            VpoUnload.Init(harmony);
            try
            {
                harmony.Patch(AccessTools.DeclaredMethod(typeof(ItemDrop), "SlowUpdate"),
                    postfix: new HarmonyMethod(typeof(LootStack), nameof(LootStack.Post)));
                L("loot auto-stack patch ok");
            }
            catch (Exception e1) { L("loot auto-stack patch FAILED: " + e1.Message); }
            try
            {
                // The prefix is ordered before the Harmony id named in "before", so ItemSnap.Pre
                // runs ahead of that patch.
                harmony.Patch(AccessTools.DeclaredMethod(typeof(ItemDrop), "TerrainCheck"),
                    prefix: new HarmonyMethod(typeof(ItemSnap), nameof(ItemSnap.Pre)) { priority = Priority.First, before = new[] { "com.Fire.FiresGhettoNetworkMod" } });
                L("item terrain snap patch ok (enabled=" + terrainSnapOn.Value + ")");
            }
            catch (Exception e1) { L("item terrain snap patch FAILED: " + e1.Message); }
        }

        internal float MenuMinOpen => gcMenuMinOpen.Value;

        /// <summary>
        /// Seconds the current blocking screen has been up, 0 when none; it follows menuOpenedAt,
        /// which GcTick updates each frame.
        /// </summary>
        internal float BlockingFor()
        {
            return menuOpenedAt < 0f ? 0f : Time.unscaledTime - menuOpenedAt;
        }

        /// <summary>
        /// Returns "?" if reading the property throws, so the start line is still written.
        /// </summary>
        private static string SafeInc()
        {
            try { return GarbageCollector.isIncremental.ToString(); }
            catch { return "?"; }
        }

        private void GcSliceApply()
        {
            try
            {
                // Without the incremental collector the slice has no effect, so nothing is written
                // and the state string says so.
                if (!GarbageCollector.isIncremental)
                {
                    gcSliceState = "incremental GC not available";
                    L("GC slice: Unity's incremental garbage collector is not on in this build, slice left alone");
                    return;
                }
                // Unity's slice is captured once, before the first write, so turning the option
                // off later writes the real original back.
                if (!gcSliceSaved)
                {
                    gcSliceOrig = GarbageCollector.incrementalTimeSliceNanoseconds;
                    gcSliceSaved = true;
                }
                // Milliseconds clamped to 0.25..3 and turned into nanoseconds: 1 ms gives
                // 1,000,000 ns. With the option off the saved original is used.
                ulong slice = gcSliceOn.Value ? (ulong)(Mathf.Clamp(gcSliceMs.Value, 0.25f, 3f) * 1e6f) : gcSliceOrig;
                GarbageCollector.incrementalTimeSliceNanoseconds = slice;
                gcSliceState = (gcSliceOn.Value ? "small " : "Unity's ") + (slice / 1e6).ToString("0.00")
                    + " ms (Unity's was " + (gcSliceOrig / 1e6).ToString("0.00") + ")";
                L("GC slice: incremental garbage collector time per frame " + gcSliceState);
            }
            catch (Exception e)
            {
                gcSliceState = "failed: " + e.Message;
                L("GC slice could not be set: " + e.Message);
            }
        }

        /// <summary>
        /// Reports and then zeroes the in-world natural collection roll-up, so each stats line
        /// covers only the time since the previous call; avg is "-" when none was seen.
        /// </summary>
        internal static string WorldGcStats()
        {
            string s = "gcSlice " + gcSliceState + " | naturalGcFramesInWorld n=" + gcWorldN + " over33ms=" + gcWorldOver
                + " max=" + gcWorldMax.ToString("0") + "ms avg=" + (gcWorldN > 0 ? (gcWorldSum / gcWorldN).ToString("0") : "-") + "ms";
            gcWorldN = gcWorldOver = 0;
            gcWorldMax = gcWorldSum = 0d;
            return s;
        }

        // ------------------------------------------------------------------ file / log

        internal void LFile(string s)
        {
            // File-only line with a millisecond timestamp, used for the per-collection lines that
            // should not reach the BepInEx log. Write errors are ignored.
            try { log?.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + s); } catch { }
        }

        internal void L(string s)
        {
            // Goes to the BepInEx log without a timestamp and to the own file with one; a failed
            // file write is ignored.
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + s;
            Logger.LogInfo(s);
            try { log?.WriteLine(line); } catch { }
        }

        // ------------------------------------------------------------------ per frame

        private void Update()
        {
            // Turning off undoes tracked changes at once. Turning on reapplies only shadows and
            // particle tags; props, trees, layers, grass and lodBias come back through their own
            // ticks once Active is true again.
            if (abKey.Value.IsDown())
            {
                abOff = !abOff;
                L("A/B TOGGLE -> RenderTrim " + (abOff ? "OFF" : "ON"));
                if (abOff) RestoreAll(); else ReapplyAll();
            }
            // The master switch changed at runtime: put back or redo everything once, like the A/B key.
            if (master.Value != masterSeen)
            {
                // With abOff set the changes are already undone, so only the seen value moves.
                masterSeen = master.Value;
                if (!abOff) { if (masterSeen) ReapplyAll(); else RestoreAll(); }
            }
            // Runs once, on the first Update after Awake bound its entries, then saves the config
            // so the preset description is written to disk.
            if (!described)
            {
                described = true;
                try
                {
                    Preset.Describe(Config);
                    Config.Save();
                    LocalStore.Start();
                }
                catch (Exception e) { L("describe failed: " + e.Message); }
            }
            Preset.Tick();
            try { Overlap.Tick(); } catch { }
            // Prewarm runs only with master on and A/B not off, and is told whether the loading
            // screen is fully black.
            if (master.Value && !abOff)
            {
                try { Prewarm.Tick(this, HudBlack()); }
                catch (Exception e) { L("Prewarm tick failed: " + e.Message); }
            }
            // GcTick and VpoUnload run before the Active check, so collection counting continues
            // under the A/B toggle. Inside GcTick the forced collections and the warm-up stop when
            // master is off or abOff.
            GcTick();
            VpoUnload.Tick();
            try
            {
                // want is -2 with the option off, 1 while LoadingScreen is true and 0 in the
                // world. The priority is written only when this changes, not each frame.
                int want = !bgLoad.Value ? -2 : LoadingScreen() ? 1 : 0;
                if (want != bgState)
                {
                    if (want == 1) Application.backgroundLoadingPriority = UnityEngine.ThreadPriority.High;
                    else if (want == 0) Application.backgroundLoadingPriority = UnityEngine.ThreadPriority.Low;
                    else if (bgState >= 0) Application.backgroundLoadingPriority = UnityEngine.ThreadPriority.Normal;
                    bgState = want;
                }
            }
            catch { }
            // These ticks run even when inactive, because each one puts its own setting back
            // (grass originals, auto-scale reset to 1, scene LOD original) when Active is false.
            GrassTick();
            AutoTick();
            VpoLodTick();
            Combat.Tick(this);
            Adaptive.Tick();
            ModThrottles.Tick(harmony);
            if (!Active)
            {
                // Props are unhidden here as well, since PropTick and the other distance ticks
                // below are not reached while inactive.
                if (statPropCulledNow != 0)
                    foreach (var p in props) if (p.culled) SetProp(p, false);
                return;
            }
            // Camera.main is looked up only when the cached camera is gone or disabled.
            if (camC == null || !camC.isActiveAndEnabled) camC = Camera.main;
            var cam = camC;
            if (cam == null) return;
            Vector3 cp = cam.transform.position;
            // Distance work needs a camera; each tick checks a slice of its list per frame rather
            // than the whole list.
            LayerTick(cam);
            PropTick(cp);
            TreeTick(cp);
            PartTick(cp);
            LodTick();
            float t = Time.unscaledTime;
            if (t >= nextStats)
            {
                // Stats lines repeat every StatsIntervalSec of unscaled time.
                nextStats = t + statsSec.Value;
                Stats();
            }
            // The census also needs a player and more than 60 s since start; the config range
            // keeps its interval at 900 s or more.
            if (census.Value && Player.m_localPlayer != null && t >= nextCensus && t > 60f)
            {
                nextCensus = t + censusSec.Value;
                Census();
            }
        }

        // ---------------------------------------------------------------- shadows / trees / props

        internal static void OnCreated(GameObject go)
        {
            // Returns at once with no instance or master off, so objects created while master is
            // off are never tracked. Under the A/B toggle they are tracked but left unchanged
            // because Active is false.
            if (go == null || I == null || !I.master.Value) return;
            try
            {
                // Cuts the clone suffix, so "Beech1(Clone)" becomes "Beech1". A "(" at index 0
                // leaves the name whole.
                string name = go.name; int cut = name.IndexOf('(');
                if (cut > 0) name = name.Substring(0, cut);

                // Characters anywhere in the hierarchy and item drops get only particle handling,
                // never shadow, tree or prop changes.
                if (go.GetComponentInChildren<Character>(true) != null || go.GetComponent<ItemDrop>() != null)
                { RegisterParticles(go); return; }
                // A skip prefix stops shadow, tree, prop and particle registration for that
                // object.
                if (StartsAny(name, shadowSkipNames.Value)) return;

                RegisterShadows(go);
                RegisterTree(go, name);
                RegisterProp(go, name);
                RegisterParticles(go);
            }
            catch (Exception e2) { I.Logger.LogWarning($"OnCreated {go.name}: {e2.Message}"); }
        }

        /// <summary>
        /// Case-insensitive prefix test against a comma-separated list. Entries that are empty
        /// after trimming are skipped, so "a,,b" works, and a null or empty list matches nothing.
        /// </summary>
        private static bool StartsAny(string name, string list)
        {
            if (string.IsNullOrEmpty(list)) return false;
            foreach (var p in list.Split(','))
            {
                var s = p.Trim();
                if (s.Length > 0 && name.StartsWith(s, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static void RegisterShadows(GameObject go)
        {
            if (!shadowsOn.Value) return;
            var rs = go.GetComponentsInChildren<MeshRenderer>(true);
            float max = shadowMaxSize.Value;
            foreach (var r in rs)
            {
                // Only MeshRenderers with shadows fully On qualify, and only if the largest side
                // of their world bounds is at most SmallShadowMaxSize: a 0.5 x 0.3 x 0.9 m rock is
                // kept at 0.8. The record is made even while inactive, so ReapplyAll can switch it
                // off later.
                if (r == null || r.shadowCastingMode != ShadowCastingMode.On) continue;
                var s = r.bounds.size;
                if (Mathf.Max(s.x, Mathf.Max(s.y, s.z)) > max) continue;
                shadowRecs.Add(new ShadowRec { r = r, mode = r.shadowCastingMode });
                // statShadowOff counts only the switches made here at registration; the A/B path
                // does not change it.
                if (Active) { r.shadowCastingMode = ShadowCastingMode.Off; statShadowOff++; }
            }
        }

        private static void RegisterTree(GameObject go, string name)
        {
            if (!treeOn.Value) return;
            // A TreeBase component or a name prefix marks a tree. The first loop counts qualifying
            // renderers so both arrays are sized exactly before the second loop fills them in the
            // same order.
            bool isTree = go.GetComponent<TreeBase>() != null || StartsAny(name, treePrefixes.Value);
            if (!isTree) return;
            var all = go.GetComponentsInChildren<Renderer>(true);
            int n = 0;
            foreach (var r in all)
                if (r != null && !(r is ParticleSystemRenderer) && r.shadowCastingMode != ShadowCastingMode.Off) n++;
            if (n == 0) return;
            var rs = new Renderer[n]; var modes = new ShadowCastingMode[n]; int k = 0;
            foreach (var r in all)
            {
                if (r == null || r is ParticleSystemRenderer || r.shadowCastingMode == ShadowCastingMode.Off) continue;
                rs[k] = r; modes[k] = r.shadowCastingMode; k++;
            }
            trees.Add(new TreeRec { t = go.transform, rs = rs, modes = modes });
        }

        private static void SetTree(TreeRec t, bool trim)
        {
            // No-op when already in the wanted state, so the counters change only on real
            // transitions.
            if (t.trimmed == trim) return;
            for (int i = 0; i < t.rs.Length; i++)
            {
                var r = t.rs[i];
                // Restoring writes each renderer's recorded mode, not simply On, so shadow-only or
                // two-sided casters come back as they were.
                if (r != null) r.shadowCastingMode = trim ? ShadowCastingMode.Off : t.modes[i];
            }
            t.trimmed = trim;
            int dir = trim ? 1 : -1;
            statTreesTrimmed += dir;
            // Counters move by one tree and by its renderer count, up on trim and down on restore.
            statTreeTrimmedCasters += dir * t.rs.Length;
        }

        private static void RestoreTrees()
        {
            foreach (var t in trees) if (t.trimmed) SetTree(t, false);
        }

        private void TreeTick(Vector3 cp)
        {
            // Published each frame so Overlap can compare it with the other mod's setting.
            Overlap.OurTreeShadowDistance = treeDist.Value;
            // Off or yielding to another mod: trimmed trees are restored once on the transition,
            // tracked by treesWereOn, and nothing more is done.
            if (!treeOn.Value || Overlap.Yield(Feature.TreeShadows)) { if (treesWereOn) { RestoreTrees(); treesWereOn = false; } return; }
            treesWereOn = true;
            if (trees.Count == 0) return;
            // About the whole list per second: count x frame time / 1 s, rounded up, at least 1.
            // Example: 1,200 trees at 16 ms gives 19.2, so 20 per frame.
            int toCheck = Mathf.Clamp(Mathf.CeilToInt(trees.Count * Time.unscaledDeltaTime / 1.0f), 1, trees.Count);
            // Compared squared so no square root is taken per tree.
            float baseD = Eff(Ad(treeDist.Value, false), cmbTree.Value);
            float d2 = baseD * baseD;
            for (int n = 0; n < toCheck && trees.Count > 0; n++)
            {
                if (treeIdx >= trees.Count) treeIdx = 0;
                var t = trees[treeIdx];
                if (t.t == null)
                {
                    // Instance destroyed: keep our counters honest and drop the record (swap-remove).
                    if (t.trimmed) { statTreesTrimmed--; statTreeTrimmedCasters -= t.rs.Length; }
                    // The last record moves into this slot and treeIdx is not advanced, so the
                    // moved record is checked next; list order does not matter here.
                    int last = trees.Count - 1; trees[treeIdx] = trees[last]; trees.RemoveAt(last);
                    continue;
                }
                // Beyond the distance the tree is trimmed, inside it is restored; unlike props
                // there is no hysteresis.
                SetTree(t, (t.t.position - cp).sqrMagnitude > d2);
                treeIdx++;
            }
        }

        private static void RegisterProp(GameObject go, string name)
        {
            if (!propOn.Value) return;
            bool pick = go.GetComponent<Pickable>() != null;
            bool prefixed = StartsAny(name, propPrefixes.Value);
            if (!(pick || prefixed)) return;
            // Building pieces and containers are never tracked, even with a matching name or a
            // Pickable component.
            if (go.GetComponent<Piece>() != null || go.GetComponent<Container>() != null) return;
            var rs = go.GetComponentsInChildren<Renderer>(true);
            if (rs.Length == 0) return;
            // The union of all renderer bounds, particle renderers included, gives the prop's
            // size.
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            var s = b.size;
            bool small = Mathf.Max(s.x, Mathf.Max(s.y, s.z)) <= propPickableMaxSize.Value;
            // Small objects pass. Larger ones pass only when a prefix matched and the name does
            // not begin with "Pickable_": a 3 m "BushGreen_bal" is tracked, while a 3 m
            // "Pickable_x", or a large Pickable matched by no prefix, is not.
            if (!small && !(prefixed && !name.StartsWith("Pickable_"))) return;  // pickables can only be culled when small
            // Particle renderers are left out, so hiding a prop does not stop its effects.
            var keep = rs.Where(r => !(r is ParticleSystemRenderer)).ToArray();
            if (keep.Length == 0) return;
            props.Add(new PropRec { t = go.transform, rs = keep, disabledByUs = new bool[keep.Length] });
        }

        private static void RegisterParticles(GameObject go)
        {
            // Needs the option and the tag type; nothing is recorded when another mod already runs
            // this culling.
            if (!partOn.Value || vpoTagType == null) return;
            // If Valheim Graphics Fix already runs the same emission culling, don't stack two copies.
            if (Overlap.Yield(Feature.Particles)) return;
            // Includes inactive children, so systems on pooled or disabled parts are recorded too.
            foreach (var tag in go.GetComponentsInChildren(vpoTagType, true))
            {
                var ps = tag.GetComponent<ParticleSystem>();
                if (ps == null) continue;
                var em = ps.emission;
                // Emission state and rate are recorded before anything changes, for RestoreParts
                // and the rate falloff.
                parts.Add(new PartRec { ps = ps, t = ps.transform, origEmit = em.enabled, origRate = em.rateOverTimeMultiplier });
                // The tag is destroyed only while Active; otherwise it keeps running until
                // DropVpoTags removes it on ReapplyAll or when particle handling turns back on.
                if (Active) { UnityEngine.Object.Destroy(tag); statTagsReplaced++; }
            }
        }

        // ------------------------------------------------------------------ layer cull

        private void LayerTick(Camera cam)
        {
            // A pending change writes a copy of the saved distances back first, so the new list
            // applies on top of the camera's originals, not on top of the old list.
            if (layerDirty)
            {
                layerDirty = false; nextLayer = 0f;
                // A copy is written so savedLayerCull itself stays unchanged for later restores.
                if (layerCam != null && savedLayerCull != null) try { layerCam.layerCullDistances = (float[])savedLayerCull.Clone(); } catch { }
            }
            if (!layerOn.Value) return;
            bool lower = Overlap.Yield(Feature.LayerCull);
            // When the lower-only mode flips while raising is allowed, a restore is queued and
            // this frame stops, so a raised value returns to the original before the new rules
            // apply.
            if (lower != lcLowerOnly) { lcLowerOnly = lower; if (layerCam != null && savedLayerCull != null && layerRaise.Value) { layerDirty = true; return; } }
            // Same camera: reapply at most every 2 s, which also catches values another component
            // changed meanwhile.
            if (cam == layerCam && Time.unscaledTime < nextLayer) return;
            nextLayer = Time.unscaledTime + 2f;
            var cur = cam.layerCullDistances;
            // A new camera gets its own originals captured before the first write.
            if (cam != layerCam) { savedLayerCull = (float[])cur.Clone(); layerCam = cam; }
            bool changed = false;
            // Each "layer=meters" entry. Malformed pairs, unknown layer names and values that are
            // not positive are skipped; the invariant culture means "160.5" parses under any
            // system locale.
            foreach (var pair in layerSpec.Value.Split(','))
            {
                var kv = pair.Split('=');
                if (kv.Length != 2) continue;
                int layer = LayerMask.NameToLayer(kv[0].Trim());
                if (layer < 0) continue;
                if (!float.TryParse(kv[1].Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var want) || want <= 0f) continue;
                // With raising allowed and no lower-only yield, a layer is skipped only when
                // already equal. Otherwise it is set only if it is 0, which means the far clip, or
                // above the wanted value: with 140 now and 160 wanted it stays 140.
                if ((layerRaise.Value && !lcLowerOnly) ? cur[layer] == want : !(cur[layer] == 0f || cur[layer] > want)) continue;
                cur[layer] = want; changed = true;
            }
            // The edited array is assigned back, because the camera uses only what is set through
            // the property.
            if (changed) cam.layerCullDistances = cur;
        }

        // ------------------------------------------------------------------ props

        private void PropTick(Vector3 cp)
        {
            if (!propOn.Value)
            {
                // Turning the feature off unhides culled props, skipped when the counter shows
                // none are hidden.
                if (statPropCulledNow != 0)
                    foreach (var p in props) if (p.culled) SetProp(p, false);
                return;
            }
            if (props.Count == 0) return;
            // Whole list about every 0.5 s; after a settings change every prop is checked in this
            // frame.
            float fullPass = 0.5f;
            int toCheck = Mathf.Clamp(Mathf.CeilToInt(props.Count * Time.unscaledDeltaTime / fullPass), 1, props.Count);
            if (propDirty) { propDirty = false; toCheck = props.Count; }

            float baseD = Eff(Ad(propDist.Value, true), cmbProp.Value);
            float show2 = baseD * baseD;
            // Hysteresis: a shown prop hides only past Distance + HideHysteresis, a hidden one
            // returns inside Distance. With 100 m and 15 m a prop hides beyond 115 m and shows
            // again at 100 m, so between the two it keeps its state.
            float hide = baseD + propHyst.Value;
            float hide2 = hide * hide;

            for (int n = 0; n < toCheck && props.Count > 0; n++)
            {
                if (propIdx >= props.Count) propIdx = 0;
                var p = props[propIdx];
                // Removed in place rather than swapped; propIdx stays, so the next record slides
                // into this slot. A culled record lowers the counter first.
                if (p.t == null) { if (p.culled) statPropCulledNow--; props.RemoveAt(propIdx); continue; }
                float d2 = (p.t.position - cp).sqrMagnitude;
                bool cull = p.culled ? d2 > show2 : d2 > hide2;
                if (cull != p.culled) SetProp(p, cull);
                propIdx++;
            }
        }

        /// <summary>
        /// Hiding disables only renderers that are enabled now and marks them; showing enables only
        /// marked ones, so renderers switched off elsewhere stay off. The counter moves by one each
        /// call, so callers call it only on a real change.
        /// </summary>
        private static void SetProp(PropRec p, bool cull)
        {
            for (int i = 0; i < p.rs.Length; i++)
            {
                var r = p.rs[i];
                if (r == null) continue;
                if (cull) { if (r.enabled) { r.enabled = false; p.disabledByUs[i] = true; } }
                else if (p.disabledByUs[i]) { r.enabled = true; p.disabledByUs[i] = false; }
            }
            p.culled = cull;
            statPropCulledNow += cull ? 1 : -1;
        }

        // ------------------------------------------------------------------ grass / VPO tuning

        private void GrassTick()
        {
            var cs = ClutterSystem.instance;
            // With no ClutterSystem the state resets; a new instance has its original distance and
            // density captured before anything is written, and is marked dirty.
            if (cs == null) { grassApplied = false; grassFor = null; return; }
            if (cs != grassFor)
            {
                grassFor = cs; grassApplied = false;
                grassOrigDist = cs.m_distance; grassOrigScale = cs.m_amountScale; grassDirty = true;
            }
            bool want = Active && grassOn.Value;
            // GrassBoost builds perFrame patches per frame while active, and 1 otherwise.
            GrassBoost.perFrame = want ? grassPerFrame.Value : 1;
            // If Valheim Graphics Fix owns this same setting, push ours back to vanilla instead of fighting it.
            bool ours = want && !Overlap.Yield(Feature.Grass);
            // A change of ownership marks grass dirty, so a yield or toggle is applied this frame.
            if (ours != grassWantSeen) { grassWantSeen = ours; grassDirty = true; }
            // Nothing to do when not dirty and the applied state already matches.
            if (!grassDirty && ours == grassApplied) return;
            grassDirty = false;
            try
            {
                float wantDist = ours ? grassDist.Value : grassOrigDist;
                float wantScale = ours ? grassDensity.Value : grassOrigScale;
                // Values are written, and grass rebuilt, only when they differ beyond small
                // tolerances, so a restore that finds the originals in place costs nothing.
                if (Mathf.Abs(cs.m_distance - wantDist) > 0.01f || Mathf.Abs(cs.m_amountScale - wantScale) > 0.001f)
                {
                    cs.m_distance = wantDist;
                    cs.m_amountScale = wantScale;
                    GrassBoost.ForceRebuild(cs);
                    L("grass -> distance " + wantDist.ToString("0") + " m, density x" + wantScale.ToString("0.00") + (ours ? "" : " (restored)"));
                }
                // On failure grassApplied also takes the wanted state, so a failing apply is not
                // retried each frame.
                grassApplied = ours;
            }
            catch (System.Exception e) { L("grass apply failed: " + e.Message); grassApplied = ours; }
        }

        private void VpoLodTick()
        {
            // Runs every 2 s, or on the next frame once nextVpoLod is zeroed by a setting change,
            // an auto-scale step or RestoreAll.
            if (Time.unscaledTime < nextVpoLod) return;
            nextVpoLod = Time.unscaledTime + 2f;
            if (!vpoLodLooked)
            {
                vpoLodLooked = true;
                var t = AccessTools.TypeByName("VPO_WATER.Modules.ENGINE.SceneLODOptimizer");
                // A null FieldInfo stays null, and the check below then ends every later call.
                if (t != null) vpoLodField = AccessTools.Field(t, "FarDistance");
                L("VPO SceneLOD field " + (vpoLodField != null ? "found" : "not found"));
            }
            if (vpoLodField == null) return;
            try
            {
                float cur = (float)vpoLodField.GetValue(null);
                // The first value read is kept as the original; it is read before this code writes
                // anything.
                if (vpoLodOrig < 0f) vpoLodOrig = cur;
                // lodFar 0, or another mod owning scene LOD, keeps the original as the wanted
                // distance.
                float want = (lodFar.Value > 0f && !Overlap.Yield(Feature.SceneLod)) ? lodFar.Value : vpoLodOrig;
                // With auto-scale below 1 the distance is scaled and rounded to 10 m: 160 x 0.7 =
                // 112 becomes 110. While inactive the original is written back.
                float target = Active ? (asFar < 0.999f ? Mathf.Round(want * asFar / 10f) * 10f : want) : vpoLodOrig;
                // Written only on a real difference, so the log line appears once per change.
                if (Mathf.Abs(cur - target) > 0.01f)
                {
                    vpoLodField.SetValue(null, target);
                    L("VPO Scene LOD far distance " + cur.ToString("0") + " -> " + target.ToString("0") + " m");
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------ particles

        private void PartTick(Vector3 cp)
        {
            // Turning the option off restores emission, rates, pauses and tags once; turning it on
            // again removes the tags, so only this manager culls.
            if (!partOn.Value) { if (partsWereOn) { partsWereOn = false; RestoreParts(); } return; }
            if (!partsWereOn) { partsWereOn = true; DropVpoTags(); }
            if (parts.Count == 0) return;
            // Whole list about every 0.5 s, at least one system per frame.
            int toCheck = Mathf.Clamp(Mathf.CeilToInt(parts.Count * Time.unscaledDeltaTime / 0.5f), 1, parts.Count);
            float baseD = Eff(Ad(partDist.Value, false), cmbPart.Value);
            float d2 = baseD * baseD;
            for (int n = 0; n < toCheck && parts.Count > 0; n++)
            {
                if (partIdx >= parts.Count) partIdx = 0;
                var pr = parts[partIdx];
                // A destroyed system is removed in place and its culled and paused counters are
                // taken back.
                if (pr.ps == null) { if (pr.culled) statPartCulledNow--; if (pr.paused) statPartPausedNow--; parts.RemoveAt(partIdx); continue; }
                if (!pr.t.gameObject.activeInHierarchy) { partIdx++; continue; }  // system may be on a pooled/disabled object
                float dist2 = (pr.t.position - cp).sqrMagnitude;
                var em = pr.ps.emission;
                if (dist2 > d2)
                {
                    // A system whose emission was already off is not marked culled, so it is
                    // neither paused nor changed when it comes back in range.
                    if (em.enabled) { em.enabled = false; if (!pr.culled) { pr.culled = true; statPartCulledNow++; } }
                    if (partPause.Value && !pr.paused && pr.culled && pr.ps.isPlaying)
                    {
                        // Pause only if it is looping (won't stop on its own) and has nothing alive left.
                        if (pr.ps.main.loop && pr.ps.particleCount == 0) { pr.ps.Pause(true); pr.paused = true; statPartPausedNow++; }
                    }
                }
                else
                {
                    // Coming back in range resumes a paused system first, then re-enables emission
                    // only if it was on when recorded.
                    if (pr.paused) { if (pr.ps.isPaused) pr.ps.Play(true); pr.paused = false; statPartPausedNow--; }
                    if (pr.culled)
                    {
                        if (pr.origEmit) em.enabled = true;
                        pr.culled = false; statPartCulledNow--;
                    }
                    // Rate falls from 100% toward 40% of the original by the squared distance
                    // ratio, so most of the drop happens near the edge: at half the distance the
                    // ratio is 0.25 and the rate is 85% of the original.
                    if (partFalloff.Value && em.enabled && pr.origRate > 0f)
                        em.rateOverTimeMultiplier = Mathf.Lerp(pr.origRate, pr.origRate * 0.4f, Mathf.Clamp01(dist2 / d2));
                }
                partIdx++;
            }
        }

        // ------------------------------------------------------------------ LOD bias

        private void LodTick()
        {
            // want is the config multiplier times asLod. At exactly 1 the bias is given back only
            // if it still equals the value last written, so a change made elsewhere meanwhile is
            // kept.
            float want = lodMul.Value * asLod;
            float cur = QualitySettings.lodBias;
            if (Mathf.Approximately(want, 1f))
            {
                if (baseBias > 0f)
                {
                    if (Mathf.Approximately(cur, appliedBias)) QualitySettings.lodBias = baseBias;
                    baseBias = appliedBias = -1f;
                }
                return;
            }
            // baseBias is recaptured on the first apply, or when the current bias no longer
            // matches the last write, so another change becomes the new base. Example: base 2.0,
            // multiplier 0.8 and asLod 1 give 1.6.
            if (baseBias < 0f || !Mathf.Approximately(cur, appliedBias)) baseBias = cur;
            float target = baseBias * want;
            if (!Mathf.Approximately(cur, target)) { QualitySettings.lodBias = target; L("lodBias " + baseBias.ToString("0.###") + " x " + want.ToString("0.##") + " -> " + target.ToString("0.###")); }
            appliedBias = target;
        }

        // ------------------------------------------------------------------ auto scale down
        // Watches smoothed FPS (~2 s response) and steps lodBias down to asMinLod and the VPO
        // Scene LOD far distance down to asMinFar, in asDown steps every asHold seconds while
        // FPS stays low, and back up in asUp steps toward 1.0 once FPS recovers.

        private void AutoTick()
        {
            float dt = Time.unscaledDeltaTime;
            asFrames++; asAccum += dt;
            float t = Time.unscaledTime;
            if (t < asNext) return;
            asNext = t + 1f;
            // FPS over the last second: frames divided by summed unscaled time; 0 if no time
            // passed.
            float fps = asAccum > 0f ? asFrames / asAccum : 0f;
            asFrames = 0; asAccum = 0f;

            if (!asOn.Value || !Active)
            {
                // Off or inactive: the scales return to 1 and VpoLodTick is asked to rewrite the
                // far distance on the next frame.
                if (asLod != 1f || asFar != 1f)
                {
                    asLod = asFar = 1f;
                    nextVpoLod = 0f;
                    L("AutoScale reset to 1.0 (" + (asOn.Value ? "inactive" : "disabled") + ")");
                }
                asHighSince = asLowSince = -1f;
                return;
            }
            // No player, a loading or black screen or a blocking menu hold the scaler and drop the
            // smoothing, so those frame rates never count.
            if (Player.m_localPlayer == null || LoadingScreen() || HudBlack() || BlockingScreen())
            {
                asHighSince = asLowSince = -1f;
                asEma = -1f;
                return;
            }
            // Example: smoothed 40 and a new sample of 50 give 40 x 0.6 + 50 x 0.4 = 44.
            asEma = asEma < 0f ? fps : (asEma * 0.6f + fps * 0.4f);   // ~2 s response at 1 Hz
            if (asEma < asFps.Value)
            {
                asHighSince = -1f;
                // The low stretch starts on the first low sample and is kept while FPS stays low.
                if (asLowSince < 0f) asLowSince = t;
                // VPO's own adaptive resolution already scales down and lowers resolution first:
                // hold our steps while it is above its minimum.
                bool held = false;
                float vpoMult = 1f, vpoMin = 0f;
                if (Overlap.Yield(Feature.AutoScale) && Overlap.VpoScaleAboveMin(out vpoMult, out vpoMin)) held = true;
                if (held != asVpoHeld)
                {
                    asVpoHeld = held;
                    L(held ? "AutoScale holds: VPO adaptive resolution is at " + vpoMult.ToString("0.00") + " (minimum " + vpoMin.ToString("0.00") + "), it lowers resolution first" : "AutoScale hold released: VPO adaptive resolution is at its minimum or not scaling");
                }
                // A step needs HoldSec of low FPS and room left on either scale. The start is
                // reset to now, so the next step needs another HoldSec; each scale is clamped at
                // its minimum.
                if (!held && t - asLowSince >= asHold.Value &&
                    (asLod > asMinLod.Value + 0.001f || asFar > asMinFar.Value + 0.001f))
                {
                    asLowSince = t;
                    asLod = Mathf.Max(asMinLod.Value, asLod - asDown.Value);
                    asFar = Mathf.Max(asMinFar.Value, asFar - asDown.Value);
                    nextVpoLod = 0f;  // let VpoLodTick apply the far distance soon
                    L("AutoScale DOWN fps=" + asEma.ToString("0.0") + " < " + asFps.Value.ToString("0")
                        + ": lodScale=" + asLod.ToString("0.00") + " farScale=" + asFar.ToString("0.00"));
                }
            }
            else if (asEma >= asFps.Value * asMargin.Value)
            {
                asLowSince = -1f;
                if (asHighSince < 0f) asHighSince = t;
                // Recovery needs the smoothed FPS at or above target x margin, for example 45 x
                // 1.15 = 51.75, for RecoverHoldSec. Between the two thresholds both timers are
                // cleared.
                if (t - asHighSince >= asRecHold.Value &&
                    (asLod < 0.999f || asFar < 0.999f))
                {
                    asHighSince = t;
                    asLod = Mathf.Min(1f, asLod + asUp.Value);
                    asFar = Mathf.Min(1f, asFar + asUp.Value);
                    nextVpoLod = 0f;  // let VpoLodTick apply the far distance soon
                    L("AutoScale UP fps=" + asEma.ToString("0.0") + ": lodScale=" + asLod.ToString("0.00")
                        + " farScale=" + asFar.ToString("0.00"));
                }
            }
            else
            {
                asLowSince = asHighSince = -1f;
            }
        }

        // ------------------------------------------------------------------ GC

        private void GcTick()
        {
            // Collections this class forces set gcCountSeen straight away, so a change seen here
            // came from elsewhere.
            int c = GC.CollectionCount(0);
            float dtms = Time.unscaledDeltaTime * 1000f;
            // dtEma only learns from frames without a new collection and under 100 ms, moving 5%
            // toward each, so collection spikes do not raise the usual frame time.
            if (c != gcCountSeen)
            {
                long heapNow = GC.GetTotalMemory(false);
                // The first observed count only seeds gcCountSeen and the baseline.
                if (gcCountSeen != 0)
                {
                    naturalGcs += c - gcCountSeen;
                    // The collection's share of the frame is the time above the usual frame: a 120
                    // ms frame with a usual 16 ms gives 104 ms. With no usual time yet the whole
                    // frame counts.
                    float spikeMs = dtEma > 0f ? Mathf.Max(0f, dtms - dtEma) : dtms;
                    bool by = false;
                    // GcSmooth reports whether the collection finished inside one of its own
                    // steps; an exception counts as no.
                    try { by = GcSmooth.OnCollection(c, spikeMs); } catch { }
                    if (by)
                    {
                        if (gcLogEach != null && gcLogEach.Value) LFile("GC #" + naturalGcs + " finished inside a memory smoothing incremental step, heap " + (heapLastTick >> 20) + " -> " + (heapNow >> 20) + " MB");
                    }
                    else
                    {
                        bool inWorld = false;
                        try { inWorld = Player.m_localPlayer != null && !BlockingScreen(); } catch { }
                        if (inWorld)
                        {
                            // Roll-up of collections in the world; counted only with a player and no blocking screen.
                            gcWorldN++; gcWorldSum += dtms;
                            if (dtms > gcWorldMax) gcWorldMax = dtms;
                            if (dtms > 33f) gcWorldOver++;
                        }
                        FrameCost.Add("GC", spikeMs, "not forced by this mod", -1);
                        if (gcLogEach != null && gcLogEach.Value) LFile("GC (not forced by this mod) #" + naturalGcs + ": that frame took " + dtms.ToString("0")
                            + " ms (usual " + (dtEma > 0f ? dtEma.ToString("0") : "?") + " ms, so about " + spikeMs.ToString("0") + " ms for the GC), heap "
                            + (heapLastTick >> 20) + " -> " + (heapNow >> 20) + " MB");
                    }
                }
                // The heap right after a seen collection becomes the new growth baseline.
                gcCountSeen = c; usedAfterGc = heapNow;
            }
            else if (dtms < 100f) dtEma = dtEma < 0f ? dtms : dtEma + (dtms - dtEma) * 0.05f;
            heapLastTick = GC.GetTotalMemory(false);
            // Counting continues under the A/B toggle; everything below stops.
            if (!I.master.Value || abOff) return;

            float t = Time.unscaledTime;
            bool blocking = BlockingScreen();
            // Start of the current blocking stretch, cleared on any frame without one.
            if (blocking) { if (menuOpenedAt < 0f) menuOpenedAt = t; }
            else menuOpenedAt = -1f;

            Player p = Player.m_localPlayer;
            if (p != null)
            {
                Vector3 pos = p.transform.position;
                // 0.04 is 0.2 m squared: smaller position changes do not reset idle time.
                if ((pos - lastPos).sqrMagnitude > 0.04f) { lastPos = pos; stillSince = t; }
                try
                {
                    // horizontal speed above MoveEpsilon also counts as moving
                    Vector3 v = p.GetVelocity();
                    float eps = gcMoveEps != null ? gcMoveEps.Value : 0.15f;
                    if (v.x * v.x + v.z * v.z > eps * eps) stillSince = t;
                }
                catch { }
            }
            if (p != null)
            {
                float hp = p.GetHealth();
                // A health drop of more than 0.01 counts as a hit for the 10 s combat window in
                // InCombat; healing just moves lastHp.
                if (hp < lastHp - 0.01f) lastHitAt = t;
                lastHp = hp;
            }

            // The warm-up runs from here, after the A/B check, so it pauses while RenderTrim is
            // off.
            WarmTick();
            try
            {
                // Glyph options are copied each frame, so config changes apply live.
                GlyphFix.useDynamic = glyphDyn.Value;
                GlyphFix.useFallback = glyphFallback.Value;
                GlyphFix.useReplace = glyphFix.Value && glyphReplace.Value;
                if (glyphFix.Value) GlyphFix.Tick(L);
            }
            catch { }
            if (Overlap.Yield(Feature.Gc)) return;   // another mod already does this cleanup

            // One clean-up behind every loading screen (it is never seen, and you arrive with a
            // clean heap), without waiting for HeadroomMB/MinGapSec.
            if (ScreenGcTick(t, p)) return;
            // Smart clean-up: only at genuinely quiet moments, rate-limited by its own MinGapSec.
            if (SmartGcTick(t, p)) return;

            // The basic path: MinGapSec since any forced collection and HeadroomMB of growth; 128
            // MB is 134,217,728 bytes.
            if (t - lastGcForced < gcMinGapSec.Value) return;
            long grown = GC.GetTotalMemory(false) - usedAfterGc;
            if (grown < (long)(gcHeadroomMB.Value * 1048576f)) return;

            string why = null;
            // A blocking screen up for MenuMinOpenSec wins. Otherwise the idle path needs
            // CollectWhenIdle, IdleSec without movement, no attack and the player on the ground.
            if (gcMenuOn.Value && blocking && t - menuOpenedAt >= gcMenuMinOpen.Value)
                why = "menu:" + blockingWhy;
            else if (gcIdleOn.Value && p != null && t - stillSince > gcIdleSec.Value &&
                     !p.InAttack() && p.IsOnGround())
            {
                bool moved = false;
                try
                {
                    Vector3 v = p.GetVelocity();
                    float eps = gcMoveEps != null ? gcMoveEps.Value : 0.15f;
                    moved = v.x * v.x + v.z * v.z > eps * eps;
                }
                catch { moved = true; }
                if (!moved)
                {
                    // The idle collection runs only when IdleGcDuringPlay allows it or a loading
                    // screen is up; otherwise it is recorded as owed.
                    if (gcIdlePlay.Value || LoadingScreen()) why = "idle";
                    else IdleOwed(grown, "idle");
                }
            }
            if (why == null) return;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // After a forced collection the count, growth baseline and heap snapshot are reset, so
            // the next GcTick does not log it as natural, and any clean-up owed from play counts
            // as paid.
            System.GC.Collect();
            sw.Stop();
            lastGcForced = t;
            gcCountSeen = GC.CollectionCount(0);
            usedAfterGc = GC.GetTotalMemory(false);
            gcUiOwed = gcIdleOwed = false;   // the clean-up owed from play is paid here
            if (why.StartsWith("menu")) forcedMenu++; else forcedIdle++;
            FrameCost.Add("GC", sw.Elapsed.TotalMilliseconds, $"forced {why}", 0);
            heapLastTick = usedAfterGc;
            L($"GC forced ({why}) grown={grown >> 20}MB took={sw.ElapsedMilliseconds}ms heapAfter={usedAfterGc >> 20}MB");
        }

        // ------------------------------------------------------------------ smart GC

        private bool InCombat(Player pl, float t)
        {
            // taking damage / attacking = combat right away
            if (pl.InAttack() || pl.IsBlocking() || t - lastHitAt < 10f) return true;
            if (t < nextCombatScan) return combatCached;       // cheap cached scan (0.5 s)
            nextCombatScan = t + 0.5f;
            combatCached = false;
            try
            {
                // Living, untamed non-players within CombatRange that are alerted count; the scan
                // stops at the first one.
                float r2 = gcSmartCombatRange.Value * gcSmartCombatRange.Value;
                var plPos = pl.transform.position;
                foreach (var ch in Character.GetAllCharacters())
                {
                    if (ch == null || ch.IsPlayer() || ch.IsTamed() || ch.IsDead()) continue;
                    if ((ch.transform.position - plPos).sqrMagnitude > r2) continue;
                    var ai = ch.GetBaseAI();
                    if (ai != null && ai.IsAlerted()) { combatCached = true; break; }
                }
            }
            catch { combatCached = true; }   // when unsure, assume combat to never GC during a fight
            return combatCached;
        }

        private bool SmartGcTick(float t, Player pl)
        {
            bool uiOpen = false;
            try
            {
                // uiOpen means the large map or a visible inventory; an exception leaves it false.
                uiOpen = (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) || InventoryGui.IsVisible();
            }
            catch { }

            // Timers reset before the enabled check: turning smart GC off can never arm an instant
            // collection, and IdleSec counts from the toggle.
            if (uiOpen)
            {
                if (uiOpenedAt < 0f) uiOpenedAt = t;
            }
            else uiOpenedAt = -1f;
            if (!uiOpen) gcUiOwedCounted = false;      // an opening that ended without a run no longer counts
            // Moving within the last second ends the idle stretch, so the next deferral is logged
            // and counted again.
            if (t - stillSince < 1f) gcIdleOwedCounted = false;

            // Smart GC off or no player: nothing more, but the timers above were already kept
            // current.
            if (!gcSmartOn.Value || pl == null) return false;
            // At a loading / teleport / respawn screen an owed clean-up is paid first; nobody sees it.
            if (LoadingScreen())
            {
                pauseSince = -1f;
                // Behind a loading screen an owed collection is paid unless the player is dead or
                // a forced one ran within 5 s; no new smart collection starts there.
                if (!(gcUiOwed || gcIdleOwed) || pl.IsDead() || t - lastGcForced < 5f) return false;
                return RunOwedGc(t, false);
            }
            // Owed from play: may also be paid once the pause menu has been open OwedGcUnderMenuSec.
            bool owed = gcUiOwed || gcIdleOwed;
            bool menu = false;
            if (owed && gcOwedMenuSec.Value > 0f)
            {
                // The pause menu is checked only while a collection is owed and the menu delay is
                // above 0.
                try { menu = Menu.IsVisible(); } catch { }
            }
            if (menu)
            {
                if (pauseSince < 0f) pauseSince = t;
                if (t - pauseSince >= gcOwedMenuSec.Value && t - lastGcForced >= 5f)
                    return RunOwedGc(t, true);
            }
            else pauseSince = -1f;

            // Gap since any forced collection, then growth above the smart HeadroomMB; 96 MB is
            // 100,663,296 bytes.
            if (t - lastGcForced < gcSmartGapSec.Value) return false;

            long grown = GC.GetTotalMemory(false) - usedAfterGc;
            if (grown < (long)(gcSmartHeadroomMB.Value * 1048576f)) return false;

            string reason = null;
            bool moved = false;
            try
            {
                Vector3 v = pl.GetVelocity();
                float eps = gcMoveEps != null ? gcMoveEps.Value : 0.15f;
                moved = v.x * v.x + v.z * v.z > eps * eps;
            }
            catch { moved = true; }
            // Moving, attacking or blocking ends the check here.
            if (moved || pl.InAttack() || pl.IsBlocking()) return false;
            // Idle wins over the UI path: IdleSec of stillness on the ground and not attached.
            // Otherwise an open map or inventory for MenuMinOpenSec qualifies.
            if (!moved && t - stillSince >= gcSmartIdleSec.Value && pl.IsOnGround() && !pl.IsAttached())
                reason = "smartIdle";
            else if (gcSmartUi.Value && uiOpen && !moved
                     && t - uiOpenedAt >= gcMenuMinOpen.Value)
                reason = "smartUi";
            // The combat test comes last because it may scan every character.
            if (reason == null || InCombat(pl, t)) return false;

            // With IdleGcDuringPlay off the idle collection is only recorded as owed and paid
            // behind a later screen or under the pause menu.
            if (reason == "smartIdle" && !gcIdlePlay.Value)
            {
                IdleOwed(grown, "smartIdle");
                return false;
            }
            // The UI collection is likewise owed unless MapOrInventoryGcDuringPlay is on; its log
            // line appears once per opening.
            if (reason == "smartUi" && (gcSmartUiPlay == null || !gcSmartUiPlay.Value))
            {
                gcUiOwed = true;
                if (!gcUiOwedCounted)
                {
                    gcUiOwedCounted = true;
                    sGcUiDeferred++;
                    L("GC (smartUi) not run during play: grown=" + (grown >> 20) + "MB, it runs behind the next loading / teleport screen");
                }
                return false;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            GC.Collect();
            sw.Stop();
            lastGcForced = t;
            // Same bookkeeping as the other forced paths, so GcTick does not count this collection
            // as natural.
            gcCountSeen = GC.CollectionCount(0);
            usedAfterGc = GC.GetTotalMemory(false);
            forcedSmart++;
            FrameCost.Add("GC", sw.Elapsed.TotalMilliseconds, $"forced {reason}", 0);
            heapLastTick = usedAfterGc;
            L($"GC forced ({reason}) grown={grown >> 20}MB took={sw.ElapsedMilliseconds}ms heapAfter={usedAfterGc >> 20}MB");
            return true;
        }

        // ------------------------------------------------------------------ loading-screen cleanup

        // One clean-up behind a loading / teleport / respawn screen, without waiting for HeadroomMB or
        // MinGapSec. Never on the death screen.
        private bool ScreenGcTick(float t, Player pl)
        {
            if (gcScreenOn == null || !gcScreenOn.Value) return false;
            // Tracks one black-screen stretch; leaving it, or losing the player, clears both
            // markers.
            if (!HudBlack() || pl == null) { screenGcSeen = false; screenGcSince = -1f; return false; }
            if (screenGcSince < 0f) screenGcSince = t;
            // The screen counts only once it has been black for a moment, and not while the held inventory is open.
            if (screenGcSeen || pl.IsDead() || !warmDone || t - screenGcSince < 0.3f || InvPreload.realActive) return false;
            // Marked before the checks below, so a skipped screen is not checked again while it
            // stays black.
            screenGcSeen = true;
            long grown = GC.GetTotalMemory(false) - usedAfterGc;
            // A collection within the last 3 s is counted as recent and this screen is skipped.
            if (t - lastGcForced < 3f) { sScreenGcRecent++; L("GC behind this screen skipped: a clean-up ran " + (t - lastGcForced).ToString("0.0") + " s ago"); return false; }
            // Growth below ScreenMinGrowMB, 16 MB by default, is counted as too small and skipped.
            if (grown < (long)(gcScreenMinMB.Value * 1048576f)) { sScreenGcSmall++; L("GC behind this screen skipped: heap grew only " + (grown >> 20) + "MB since the last clean-up (ScreenMinGrowMB=" + gcScreenMinMB.Value.ToString("0") + ")"); return false; }
            // Owed from play is paid behind the screen too.
            bool owed = gcUiOwed || gcIdleOwed;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            GC.Collect();
            sw.Stop();
            // Counted with the menu collections in the STATS line; owed collections from play are
            // paid by this one too.
            lastGcForced = t; gcCountSeen = GC.CollectionCount(0); usedAfterGc = GC.GetTotalMemory(false); heapLastTick = usedAfterGc; forcedMenu++;
            if (gcUiOwed) sGcUiBehind++;
            if (gcIdleOwed) sGcIdleBehind++;
            gcUiOwed = gcIdleOwed = false;
            sScreenGc++; sScreenGcMs += sw.ElapsedMilliseconds;
            FrameCost.Add("GC", sw.Elapsed.TotalMilliseconds, "forced behind screen", 0);
            L("GC forced (behind loading / teleport / respawn screen) grown=" + (grown >> 20) + "MB took=" + sw.ElapsedMilliseconds + "ms heapAfter=" + (usedAfterGc >> 20) + "MB" + (owed ? " (also pays the clean-up owed from play)" : ""));
            return true;
        }

        // ------------------------------------------------------------------ one-time default updates

        private void DefaultsBump235()
        {
            try
            {
                string path = Path.Combine(Application.persistentDataPath, "HitchFix.defaults.txt");
                var done = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
                // The marker line is written whether or not the value was 6, so a value set back
                // to 6 later is left alone.
                if (done.Contains("2.3.5 RealOpenMaxFrames 6->10")) return;
                if (invRealMax.Value == 6)
                {
                    invRealMax.Value = 10;
                    L("setting moved to the new default: RealOpenMaxFrames 6 -> 10 (one time only; set it again in the config if you want 6)");
                }
                done.Add("2.3.5 RealOpenMaxFrames 6->10");
                File.WriteAllLines(path, done.ToArray());
            }
            catch (Exception e) { L("default update check failed: " + e.Message); }
        }

        private void GcSliceBump238()
        {
            try
            {
                string path = Path.Combine(Application.persistentDataPath, "HitchFix.defaults.txt");
                var done = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
                // Same one-time pattern as DefaultsBump235, with its own marker line in the same
                // file.
                if (done.Contains("2.3.8 SmallIncrementalSlice true->false")) return;
                if (gcSliceOn.Value)
                {
                    gcSliceOn.Value = false;
                    L("setting moved to the new default: SmallIncrementalSlice true -> false, Unity's own GC slice is used again (one time only; set it again in the config if you want the small slice)");
                }
                done.Add("2.3.8 SmallIncrementalSlice true->false");
                File.WriteAllLines(path, done.ToArray());
            }
            catch (Exception e) { L("default update check failed: " + e.Message); }
        }

        // ------------------------------------------------------------------ stats lines

        internal static string GcSliceStats()
        {
            // Only reads the counters; unlike the other stats methods it resets nothing.
            return "gcSlice " + gcSliceState + " | spawnHold runs=" + sSpawnHolds
                + (sSpawnHolds > 0 ? " frames=" + sSpawnHoldFrames + " sec=" + sSpawnHoldSec.ToString("0.00") + " longestHeldFrame=" + sSpawnHoldMaxMs.ToString("0") + "ms" : "")
                + " | " + InvSplit.Stats();
        }

        internal static string ScreenGcStats()
        {
            // Reports and then zeroes the screen collection counters, so each call covers the time
            // since the previous one.
            string s = "gc behindEveryScreen ran=" + sScreenGc + (sScreenGc > 0 ? " avg=" + (sScreenGcMs / sScreenGc) + "ms" : "")
                + " skippedSmall=" + sScreenGcSmall + " skippedJustRan=" + sScreenGcRecent
                + " | realOpen " + InvPreload.RealOpenStats() + " | " + GlyphFix.FallbackStats();
            sScreenGcRecent = sScreenGcSmall = sScreenGc = 0;
            sScreenGcMs = 0L;
            return s;
        }

        private void IdleOwed(long grown, string what)
        {
            // Marks the idle collection as owed; the log line and counter are written once per
            // idle stretch.
            gcIdleOwed = true;
            if (gcIdleOwedCounted) return;
            gcIdleOwedCounted = true;
            sGcIdleDeferred++;
            L("GC (" + what + ") not run during play: grown=" + (grown >> 20) + "MB, it runs behind the next loading / teleport screen"
                + (gcOwedMenuSec.Value > 0f ? " or after " + gcOwedMenuSec.Value.ToString("0") + " s under the pause menu" : ""));
        }

        private bool RunOwedGc(float t, bool underMenu)
        {
            // The owed flags are cleared before the growth check, so a skipped owed collection is
            // dropped rather than retried.
            bool ui = gcUiOwed;
            bool idle = gcIdleOwed;
            gcUiOwed = gcIdleOwed = false;
            string what = ui && idle ? "smartUi+smartIdle" : ui ? "smartUi" : "smartIdle";
            string where = underMenu ? "under the pause menu" : "behind loading screen";
            long grown = GC.GetTotalMemory(false) - usedAfterGc;
            // Growth below the smart HeadroomMB since the last collection makes the owed run not
            // worth it.
            if (grown < (long)(gcSmartHeadroomMB.Value * 1048576f))
            {
                sGcOwedSkipped++;
                L("GC (" + what + ", " + where + ") skipped: heap grew only " + (grown >> 20) + "MB since the last clean-up");
                return false;
            }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            GC.Collect();
            sw.Stop();
            lastGcForced = t;
            gcCountSeen = GC.CollectionCount(0);
            usedAfterGc = GC.GetTotalMemory(false);
            forcedSmart++;
            heapLastTick = usedAfterGc;
            // Under the pause menu one counter covers both kinds; behind a screen each kind is
            // counted on its own.
            if (underMenu) sGcOwedMenu++;
            else
            {
                if (ui) sGcUiBehind++;
                if (idle) sGcIdleBehind++;
            }
            FrameCost.Add("GC", sw.Elapsed.TotalMilliseconds, "forced " + what + " " + where, 0);
            L("GC forced (" + what + ", " + where + ") grown=" + (grown >> 20) + "MB took=" + sw.ElapsedMilliseconds + "ms heapAfter=" + (usedAfterGc >> 20) + "MB");
            return true;
        }

        internal static string IdleGcStats()
        {
            Plugin p = I;
            // Reports and zeroes the idle and owed counters; owedNow shows the flags as they are
            // at the moment of the call.
            string s = "idleGc notDuringPlay=" + sGcIdleDeferred + " behindScreen=" + sGcIdleBehind
                + " | owedGc underPauseMenu=" + sGcOwedMenu + " skippedSmallHeap=" + sGcOwedSkipped
                + (p != null ? " owedNow=" + (p.gcUiOwed ? "ui" : "") + (p.gcIdleOwed ? "idle" : "") + (!p.gcUiOwed && !p.gcIdleOwed ? "none" : "") : "")
                + " | realOpen " + InvPreload.LayoutStats()
                + " | glyph cachedStepBeforeInventory=" + (p != null && p.glyphEarly ? "ran" : "not yet");
            sGcOwedSkipped = sGcOwedMenu = sGcIdleBehind = sGcIdleDeferred = 0;
            return s;
        }

        internal static string HoldStats()
        {
            Plugin p = I;
            // Reports and zeroes the hold, redo and deferral counters; gaveUpAfter keeps the last
            // give-up time across calls.
            string s = "hold extended=" + sHoldExtended + " gaveUpAfter=" + (sHoldWall > 0d ? sHoldWall.ToString("0.0") + "s" : "-")
                + (p != null ? " normalFrameTime=" + p.holdEff.ToString("0.0") + "s" : "")
                + " | realOpen redo=" + sRealRedo + " gameCloseHeldOff=" + InvPreload.TakeBlockedHides()
                + (p != null ? " pending=" + p.realPending : "")
                + " | smartUiGc notDuringPlay=" + sGcUiDeferred + " behindScreen=" + sGcUiBehind
                + " | glyph putOff=" + sGlyphDeferred + " " + GlyphFix.CacheStats();
            sRealRedo = sGcUiBehind = sGcUiDeferred = sGlyphDeferred = sHoldExtended = 0;
            return s;
        }

        // ------------------------------------------------------------------ loading screen hold

        internal static bool WantHoldBlack()
        {
            Plugin p = I;
            // Static entry for HudBlackPre; false with no instance.
            return p != null && p.HoldBlackNow();
        }

        private bool HoldBlackNow()
        {
            // Every hold ends when master is off, the A/B toggle is off or the option is not
            // bound.
            if (holdBlackSec == null || !master.Value || abOff) return false;
            float t = Time.unscaledTime;
            // While the real inventory open runs the screen is held, but for at most 2.5 s from
            // its start.
            if (InvPreload.realActive)
            {
                if (realHoldSince < 0f) realHoldSince = t;
                if (t - realHoldSince <= 2.5f) return true;
            }
            else realHoldSince = -1f;

            Game game = Game.instance;
            // A new Game instance starts a fresh spawn sequence, so every hold flag is reset.
            if (game != holdGame)
            {
                holdGame = game;
                holdOver = false;
                sawWorld = false;
                syncSince = -1f;
                syncLogged = false;
                syncReported = false;
                spawnHoldDone = false;
                spawnHoldSince = -1f;
                holdKind = "spawn";
                tpSeen = tpHolding = false;
            }
            // Once the spawn holds are over, only a teleport can hold again. HudBlackPre raises
            // tpSeen, and with SpawnHoldAfterTeleports the spawn-hold logic runs once more with
            // kind "teleport".
            if (holdOver)
            {
                if (tpSeen)
                {
                    if (spawnHoldTp != null && spawnHoldTp.Value)
                    {
                        if (!tpHolding)
                        {
                            tpHolding = true;
                            spawnHoldDone = false;
                            spawnHoldSince = -1f;
                            holdKind = "teleport";
                        }
                        if (SpawnHoldWants(t)) { SyncWatch.MarkHolding(); return true; }
                    }
                    tpSeen = false;
                    tpHolding = false;
                }
                return false;
            }
            // The warm-up hold needs HoldLoadingScreenSec, InventoryPreload and SpreadOverFrames,
            // an unfinished warm-up and a WarmTick within the last 2 frames.
            if (holdBlackSec.Value > 0f && !warmDone && !holdTimedOut && invPreOn.Value && warmSpread.Value
                && Time.frameCount - warmTickFrame <= 2)
            {
                if (holdSince < 0f) holdSince = t;
                // holdEff grows once per frame by the frame time capped at 0.1 s, so a 600 ms
                // clean-up frame adds only 0.1 s and long frames do not use up the hold.
                if (holdEffFrame != Time.frameCount)
                {
                    holdEffFrame = Time.frameCount;
                    holdEff += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                }
                // Wall-clock cap: HoldLoadingScreenMaxSec, but never below HoldLoadingScreenSec.
                float maxSec = holdMaxSec != null ? Mathf.Max(holdMaxSec.Value, holdBlackSec.Value) : holdBlackSec.Value;
                if (!holdExtLogged && t - holdSince > holdBlackSec.Value && holdEff <= holdBlackSec.Value)
                {
                    holdExtLogged = true;
                    sHoldExtended++;
                    L("loading screen hold: extended past " + holdBlackSec.Value.ToString("0.0") + " s because long frames (e.g. a memory clean-up) used the time; warm-up steps are still left (at most " + maxSec.ToString("0.0") + " s in total)");
                }
                // Ends when the counted time passes HoldLoadingScreenSec or the wall-clock cap is
                // reached; the rest of the warm-up then runs with the world visible.
                if (holdEff > holdBlackSec.Value || t - holdSince > maxSec)
                {
                    holdTimedOut = true;
                    sHoldWall = t - holdSince;
                    L("loading screen hold: gave up after " + (t - holdSince).ToString("0.0") + " s (" + holdEff.ToString("0.0") + " s of normal frame time), the rest of the warm-up runs with the world visible");
                }
                else
                {
                    if (!holdLogged)
                    {
                        holdLogged = true;
                        L("loading screen hold: keeping the screen black until the inventory warm-up is done (at most " + holdBlackSec.Value.ToString("0.0") + " s)");
                    }
                    SyncWatch.MarkHolding();
                    return true;
                }
            }
            // Warm-up still pending but not ticking recently: the screen is released this frame
            // without moving on to the sync or spawn holds.
            if (!warmDone && !holdTimedOut && invPreOn.Value && warmSpread.Value && holdBlackSec.Value > 0f) return false;
            // If the world was already visible before any sync wait began, the spawn holds are
            // skipped and marked over.
            if (sawWorld && syncSince < 0f)
            {
                holdOver = true;
                tpSeen = false;
                return false;
            }
            // The sync hold runs once per Game instance and only when SyncWatch has a busy check.
            if (!syncReported && holdSync != null && holdSync.Value && holdSyncMax.Value > 0f && SyncWatch.Busy != null)
            {
                if (syncSince < 0f) syncSince = t;
                bool busy = SyncWatch.IsBusy();
                // Held while SyncWatch reports busy, for at most HoldForSyncMaxSec from the first
                // check.
                if (busy && t - syncSince <= holdSyncMax.Value)
                {
                    if (!syncLogged)
                    {
                        syncLogged = true;
                        L("loading screen hold: waiting for DropNSpawn's sync to finish (" + SyncWatch.BusyWhat() + "; at most " + holdSyncMax.Value.ToString("0.0") + " s more)");
                    }
                    SyncWatch.MarkHolding();
                    return true;
                }
                float waited = t - syncSince;
                // The wait is added to SyncWatch's total and reported once, whether it ended
                // because the sync finished or the limit was reached.
                SyncWatch.holdExtraSec += waited;
                if (syncLogged)
                    L(busy ? "loading screen hold: stopped waiting for DropNSpawn after " + waited.ToString("0.0") + " s (still busy: " + SyncWatch.BusyWhat() + ")"
                           : "loading screen hold: DropNSpawn's sync finished after " + waited.ToString("0.0") + " s extra");
                else
                    L("loading screen hold: DropNSpawn had no sync work left, no extra wait");
                syncReported = true;
                sDnsLogs++;
            }
            // Last stage: the frame, second and pending-object hold, after which the spawn holds
            // are over.
            if (SpawnHoldWants(t)) { SyncWatch.MarkHolding(); return true; }
            holdOver = true;
            tpSeen = false;
            return false;
        }

        internal static string SpawnHoldStats()
        {
            return "spawnHold runs=" + sSpawnHolds + " teleportHolds=" + sTpHolds + " waitedForObjects=" + sPendWaits
                + (sPendMax > 0 ? " mostWaiting=" + sPendMax : "")
                + (sSpawnHolds + sTpHolds > 0 ? " frames=" + sSpawnHoldFrames + " sec=" + sSpawnHoldSec.ToString("0.00") + " longestHeldFrame=" + sSpawnHoldMaxMs.ToString("0") + "ms" : "")
                + " | rewarm runs=" + sRewarms + (sRewarms > 0 ? " avg=" + (sRewarmMs / sRewarms).ToString("0") + "ms" : "")
                + " | dnsSyncLines=" + sDnsLogs;
        }

        private static int PendingNow()
        {
            // The pending count counts only if updated within the last 10 frames; otherwise -1
            // means unknown.
            int frame = SpawnBudgetPressure.PendingFrame;
            if (Time.frameCount - frame > 10) return -1;
            return SpawnBudgetPressure.PendingNear;
        }

        private bool SpawnHoldWants(float t)
        {
            // Decides whether the spawn or teleport hold keeps the screen black this frame; once
            // done it stays done until reset.
            if (spawnHoldDone || spawnHoldFrames == null) return false;
            int frames = spawnHoldFrames.Value;
            float secs = spawnHoldSec.Value;
            int pendBelow = spawnHoldPending != null ? spawnHoldPending.Value : 0;
            float maxSec = spawnHoldMax != null ? spawnHoldMax.Value : 2f;
            // With all three limits at 0 the hold is off and marked done at once.
            if (frames <= 0 && secs <= 0f && pendBelow <= 0)
            {
                spawnHoldDone = true;
                return false;
            }
            int now = Time.frameCount;
            int pend = PendingNow();
            // An unknown count (-1) is below any positive threshold, so it does not make the hold
            // wait.
            bool waitObjects = pendBelow > 0 && !(pend < pendBelow);
            if (pend > sPendMax) sPendMax = pend;
            // The first call starts the hold, logs its limits and always holds that frame.
            if (spawnHoldSince < 0f)
            {
                spawnHoldSince = t;
                spawnHoldFrame0 = now;
                spawnHoldLastFrame = now;
                spawnHoldMaxMs = 0f;
                pendWaitCounted = false;
                L(holdKind + " hold: keeping the screen black for " + frames + " frames / " + secs.ToString("0.00") + " s (whichever is later"
                    + (pendBelow > 0 ? ", and until fewer than " + pendBelow + " objects wait (now " + (pend < 0 ? "unknown" : pend.ToString()) + ")" : "")
                    + ", at most " + maxSec.ToString("0.0") + " s) so other mods' set-up runs hidden");
                return true;
            }
            // The longest frame is sampled once per frame while held.
            if (now != spawnHoldLastFrame)
            {
                spawnHoldLastFrame = now;
                spawnHoldMaxMs = Mathf.Max(spawnHoldMaxMs, Time.unscaledDeltaTime * 1000f);
            }
            int held = now - spawnHoldFrame0;
            float heldSec = t - spawnHoldSince;
            // A wait for objects is counted once, when only the object limit keeps the hold going.
            if (waitObjects && held >= frames && heldSec >= secs && !pendWaitCounted)
            {
                pendWaitCounted = true;
                sPendWaits++;
            }
            // Ends when the frame and second minimums are met and no objects are awaited, or once
            // maxSec passes regardless. At 60 FPS with 15 frames and 0.5 s, 15 frames pass at 0.25
            // s, so the seconds decide.
            if ((held >= frames && heldSec >= secs && !waitObjects) || heldSec > maxSec)
            {
                spawnHoldDone = true;
                if (holdKind == "teleport") sTpHolds++; else sSpawnHolds++;
                sSpawnHoldFrames += held;
                sSpawnHoldSec += heldSec;
                sSpawnHoldMaxMs = Mathf.Max(sSpawnHoldMaxMs, spawnHoldMaxMs);
                // The end of a hold counts as arrival and starts the re-warm timer in RewarmTick.
                arrivedAt = Time.unscaledTime;
                rewarmDone = false;
                rewarmCalmSince = -1f;
                rewarmWhy = null;
                rewarmPutOff = 0;
                L(holdKind + " hold: done after " + held + " frames / " + heldSec.ToString("0.00") + " s"
                    + (heldSec > maxSec ? " (" + maxSec.ToString("0.0") + " s cap" + (waitObjects ? ", " + pend + " objects still waiting" : "") + ")" : "")
                    + (pendWaitCounted && heldSec <= maxSec ? " (waited for objects)" : "")
                    + ", longest frame while held " + spawnHoldMaxMs.ToString("0.0") + " ms");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Harmony prefix: true lets the game's black-screen update run, false skips it for this
        /// frame and keeps the screen as it is.
        /// </summary>
        private static bool HudBlackPre(Hud __instance, Player player)
        {
            try
            {
                // A living teleporting player marks a teleport for the teleport hold.
                if (player != null && I != null && player.IsTeleporting() && !player.IsDead()) I.tpSeen = true;
                // Teleporting, dead or sleeping players and a missing or shutting-down game always
                // get the game's own behaviour.
                if (player == null || player.IsDead() || player.IsTeleporting() || player.IsSleeping()) return true;
                if (Game.instance == null || Game.instance.IsShuttingDown()) return true;
                // MinimapCache's own hold keeps the screen black first.
                if (MinimapCache.SaveFix.HoldBlack()) return false;
                CanvasGroup screen = __instance.m_loadingScreen;
                // A screen that is missing, inactive or not fully opaque means the world is
                // visible: sawWorld is set and, outside a teleport, a teleport mark is cleared,
                // and the game runs normally.
                if (screen == null || !screen.gameObject.activeInHierarchy || screen.alpha < 0.99f)
                {
                    if (I != null)
                    {
                        I.sawWorld = true;
                        if (!player.IsTeleporting())
                        {
                            I.tpSeen = false;
                            I.tpHolding = false;
                        }
                    }
                    return true;
                }
                // Fully black: the game's update is skipped while any hold in HoldBlackNow wants
                // it.
                return !WantHoldBlack();
            }
            catch { return true; }
        }

        // ------------------------------------------------------------------ UI warm-up

        private void RedoTick(Player pl, InventoryGui inv)
        {
            // Runs the deferred full warm-up pass once, behind a black screen with the inventory
            // closed and nothing busy. redoPending is cleared before the work, so a throw does not
            // repeat it.
            if (!redoPending || !HudBlack() || pl.IsDead() || InventoryGui.IsVisible() || InvPreload.realActive) return;
            if (InvPreload.Busy(inv) != null) return;
            redoPending = false;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            string what = "";
            if (invPreOn.Value) what = what + InvPreload.Run(inv, pl, invPreCraft.Value, 0) + " ";
            if (invFxPre.Value) what = what + InvPreload.PreCreateEffects(inv) + " ";
            if (glyphFix.Value && (glyphDeferred || !glyphDone))
            {
                glyphDeferred = false;
                glyphDone = true;
                what = what + GlyphFix.Run(false) + " ";
            }
            try
            {
                Canvas.ForceUpdateCanvases();
                what += "canvases";
            }
            catch (Exception e) { what = what + "canvases FAILED " + e.Message; }
            L("UI warm-up redo (behind loading screen): " + what + " took=" + sw.ElapsedMilliseconds + "ms");
        }

        private void RealRedoTick(Player pl, InventoryGui inv)
        {
            bool black = HudBlack();
            if (InvPreload.realActive)
            {
                // A real open already running is ticked first; realPending clears only when it
                // ended well.
                if (InvPreload.RealTick(inv, InvPreload.FullBlack() && !pl.IsDead(), invRealFrames.Value, out string msg))
                {
                    if (msg != null) L("UI warm-up redo (behind loading screen): " + msg);
                    if (InvPreload.realOk) realPending = false;
                }
                return;
            }
            // A deferred glyph pass is paid on its own frame behind a black screen, ahead of any
            // real-open retry.
            if (glyphDeferred && black && !pl.IsDead() && !redoPending && glyphFix.Value)
            {
                glyphDeferred = false;
                glyphDone = true;
                L("UI warm-up redo (behind loading screen): " + GlyphFix.Run(false));
                return;
            }
            if (!realPending || invRealOn == null || !invRealOn.Value || !invPreOn.Value) return;
            if (!InvPreload.FullBlack() || pl.IsDead() || InventoryGui.IsVisible() || redoPending) return;
            if (InvPreload.Busy(inv) != null) return;
            // At most 3 tries; the counter is static and never reset, so the limit holds for the
            // whole session.
            if (++sRealTries > 3)
            {
                realPending = false;
                L("UI warm-up redo: real inventory open given up after 3 cut-short tries");
                return;
            }
            sRealRedo++;
            L("UI warm-up redo (behind loading screen): inventory opened for real: " + InvPreload.RealBegin(inv));
        }

        private void RewarmTick(Player pl, InventoryGui inv)
        {
            // Off, nothing to do or already handled: marked done so later calls return at once.
            if (rewarmDone || arrivedAt < 0f || rewarmSec == null || rewarmSec.Value <= 0f || !invPreOn.Value)
            {
                rewarmDone = true;
                return;
            }
            float t = Time.unscaledTime;
            if (t - arrivedAt < rewarmSec.Value) return;
            // The re-warm waits RewarmAfterArrivalSec after arrival and gives up 60 s after that.
            if (t - arrivedAt > rewarmSec.Value + 60f)
            {
                rewarmDone = true;
                if (rewarmPutOff > 0)
                    L("UI re-warm after arrival skipped: no calm moment within 60 s (put off " + rewarmPutOff + "x, last reason: " + rewarmWhy + ")");
                return;
            }
            // A calm frame has no black screen, no open inventory, a living player not teleporting
            // or attacking, a frame under 25 ms and no real open running; anything else restarts
            // the calm stretch.
            if (HudBlack() || InventoryGui.IsVisible() || pl.IsDead() || pl.IsTeleporting() || pl.InAttack()
                || Time.unscaledDeltaTime > 0.025f || InvPreload.realActive)
            {
                rewarmCalmSince = -1f;
                return;
            }
            try
            {
                if (pl.IsTargeted())
                {
                    rewarmCalmSince = -1f;
                    return;
                }
            }
            catch { }
            string busy = InvPreload.Busy(inv);
            if (busy != null)
            {
                rewarmCalmSince = -1f;
                // The put-off line is logged for at most 3 put-offs and only when the reason
                // changes.
                if (rewarmPutOff++ < 3 && busy != rewarmWhy)
                    L("UI re-warm after arrival put off: " + busy + " (retried on a later calm frame)");
                rewarmWhy = busy;
                return;
            }
            // The calm stretch starts on the first calm frame and must last 0.5 s without
            // interruption.
            if (rewarmCalmSince < 0f)
            {
                rewarmCalmSince = t;
                return;
            }
            if (t - rewarmCalmSince < 0.5f) return;
            rewarmDone = true;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            string what = InvPreload.Run(inv, pl, invPreCraft.Value, 2);
            float ms = (float)sw.Elapsed.TotalMilliseconds;
            sRewarms++;
            sRewarmMs += ms;
            L("UI re-warm after arrival (" + rewarmSec.Value.ToString("0") + " s, calm frame): " + what + " took=" + ms.ToString("0.0") + "ms");
        }

        internal static bool HudBlackNow() => HudBlack();

        /// <summary>
        /// Fully black means the loading screen object is active with alpha at least 0.99; unlike
        /// LoadingScreen it ignores whether the player is missing, dead or teleporting.
        /// </summary>
        private static bool HudBlack()
        {
            Hud hud = Hud.instance;
            return hud != null && hud.m_loadingScreen != null && hud.m_loadingScreen.gameObject.activeInHierarchy && hud.m_loadingScreen.alpha >= 0.99f;
        }

        private void WarmTick()
        {
            try { InvPreload.OpenTick(); } catch { }
            // With both warm-ups off there is nothing to wait for: warmDone is set, so the clean-up
            // behind screens (ScreenGcTick) still runs.
            if (!warmOn.Value && !invPreOn.Value) { warmDone = true; return; }
            // Recorded each frame while unfinished; HoldBlackNow uses it to see that the warm-up
            // is still ticking.
            if (!warmDone) warmTickFrame = Time.frameCount;
            // Real-open settings are pushed to InvPreload each frame, so config changes apply
            // live.
            InvPreload.realMaxFrames = invRealMax != null ? invRealMax.Value : 10;
            InvPreload.settleMs = invRealSettleMs != null ? invRealSettleMs.Value : 0.3f;
            InvPreload.settleFrameMs = invRealSettleFrameMs != null ? invRealSettleFrameMs.Value : 25f;
            Player pl = Player.m_localPlayer;
            // Without a player or game the spawn timer resets, and a running real open is ended
            // with the screen treated as not black.
            if (pl == null || Game.instance == null)
            {
                playerSeenAt = -1f;
                if (InvPreload.realActive)
                {
                    try { InvPreload.RealTick(InventoryGui.instance, false, 0, out _); } catch { }
                }
                return;
            }
            Minimap mm = Minimap.instance;
            InventoryGui inv = InventoryGui.instance;
            if (inv == null) return;
            // After the warm-up each follow-up tick has its own try, so a failure clears only its
            // own pending flag.
            if (warmDone)
            {
                try { RewarmTick(pl, inv); }
                catch (Exception e) { rewarmDone = true; L("UI re-warm after arrival failed: " + e.Message); }
                try { RedoTick(pl, inv); }
                catch (Exception e) { redoPending = false; L("UI warm-up redo failed: " + e.Message); }
                try { RealRedoTick(pl, inv); }
                catch (Exception e) { realPending = false; L("UI warm-up real-open redo failed: " + e.Message); }
                return;
            }
            float t = Time.unscaledTime;
            if (playerSeenAt < 0f) playerSeenAt = t;
            bool black = HudBlack();
            // With the screen visible the warm-up waits InventoryPreloadFallbackSec after the
            // player appears and a quiet moment; behind a black screen it runs at once. A running
            // real open continues either way.
            if (!black && !InvPreload.realActive)
            {
                if (t - playerSeenAt < invPreFallbackSec.Value) return;
                if (InventoryGui.IsVisible() || pl.IsDead() || pl.IsTeleporting() || InCombat(pl, t)) return;
                if (InvPreload.Busy(inv) != null) return;
            }
            // With SpreadOverFrames each step returns after running, so the next step runs on the
            // next WarmTick frame.
            bool spread = warmSpread.Value;
            string where = black ? "behind loading screen" : "fallback " + (t - playerSeenAt).ToString("0.0") + "s after spawn";
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // step 1: map
            if (!warmed)
            {
                warmed = true;
                string what = "";
                if (warmOn.Value)
                {
                    try
                    {
                        // Only a map root that is inactive and not already in large mode is
                        // switched on; the finally block switches it off even if the canvas update
                        // throws.
                        if (mm != null && mm.m_largeRoot != null && !mm.m_largeRoot.activeSelf && mm.m_mode != Minimap.MapMode.Large)
                        {
                            mm.m_largeRoot.SetActive(true);
                            try { Canvas.ForceUpdateCanvases(); }
                            finally { mm.m_largeRoot.SetActive(false); }
                            what = "map";
                        }
                    }
                    catch (Exception e) { what = "map FAILED " + e.Message; }
                }
                if (spread)
                {
                    L("UI warm-up step 1/3 (" + where + "): " + (what == "" ? "map skipped" : what) + " " + sw.ElapsedMilliseconds + "ms");
                    return;
                }
                warmWhat = warmWhat + what + " ";
            }

            // step 2a: glyph cache
            if (glyphFix.Value && !glyphDone && !glyphEarly)
            {
                glyphEarly = true;
                L("UI warm-up step 2a (" + where + "): " + GlyphFix.Run(true));
                // When no probe is needed the early glyph pass counts as the whole glyph step.
                if (!GlyphFix.NeedsProbe()) glyphDone = true;
                if (spread) return;
            }

            // step 2b/2c: inventory preload
            if (invPreOn.Value && !invPreloaded)
            {
                // The split preload runs its first half on one frame and the grid, stats and
                // canvas half on the next; either one running with the world visible marks
                // warmVisible.
                if (spread && invPreSplit.Value)
                {
                    if (!black) warmVisible = true;
                    if (!invShowDone)
                    {
                        invShowDone = true;
                        string fx = invFxPre.Value ? " | " + InvPreload.PreCreateEffects(inv) : "";
                        L("UI warm-up step 2b (" + where + "): " + InvPreload.Run(inv, pl, invPreCraft.Value, 1) + fx);
                        return;
                    }
                    invPreloaded = true;
                    L("UI warm-up step 2c (" + where + "): " + InvPreload.Run(inv, pl, invPreCraft.Value, 2));
                    return;
                }
                // Unsplit: the whole preload runs in one call, with the effects pass after it.
                if (!black) warmVisible = true;
                invPreloaded = true;
                string res = InvPreload.Run(inv, pl, invPreCraft.Value, 0);
                if (invFxPre.Value) res = res + " | " + InvPreload.PreCreateEffects(inv);
                if (spread)
                {
                    L("UI warm-up step 2/3 (" + where + "): " + res + " " + sw.ElapsedMilliseconds + "ms");
                    return;
                }
                warmWhat += res;
            }

            // step 2d: GC on its own frame while the screen is black
            if (spread && invPreOn.Value && invPrePreGc.Value && !preGcDone)
            {
                // Marked done even when the screen is not black, so the collection is not tried
                // later with the world visible.
                preGcDone = true;
                if (black)
                {
                    long before = GC.GetTotalMemory(false) >> 20;
                    GC.Collect();
                    // Setting gcCountSeen and the baseline keeps GcTick from logging this as a
                    // natural collection.
                    gcCountSeen = GC.CollectionCount(0);
                    usedAfterGc = GC.GetTotalMemory(false);
                    lastGcForced = t;
                    L("UI warm-up step 2d (" + where + "): post-preload GC heap " + before + "->" + (GC.GetTotalMemory(false) >> 20) + "MB " + sw.ElapsedMilliseconds + "ms");
                    return;
                }
            }

            // step 2e: real open behind the black screen
            if (spread && invPreOn.Value && invRealOn.Value && !realDone)
            {
                if (InvPreload.realActive)
                {
                    // The real open is ticked until it reports finished; the screen counts as
                    // black only while fully black with a living player.
                    if (!InvPreload.RealTick(inv, InvPreload.FullBlack() && !pl.IsDead(), invRealFrames.Value, out string msg)) return;
                    realRound++;
                    int rounds = invRealCount != null ? invRealCount.Value : 1;
                    string round = rounds > 1 ? " (open " + realRound + "/" + rounds + ")" : "";
                    // Another round follows only after a good open that still has rounds left and
                    // the screen still black.
                    if (InvPreload.realOk && realRound < rounds && InvPreload.FullBlack() && !pl.IsDead())
                    {
                        L("UI warm-up step 2e" + round + " (" + where + "): " + msg + " | opened once more next frame");
                        return;
                    }
                    realDone = true;
                    // A first round that did not end well asks for a repeat behind a later loading
                    // screen.
                    if (!InvPreload.realOk && realRound <= 1) realPending = true;
                    L("UI warm-up step 2e" + round + " (" + where + "): " + msg
                        + (InvPreload.realOk || realRound > 1 ? "" : " | it is done again behind the next loading / teleport screen"));
                    return;
                }
                // Starts the open only behind a fully black screen with a living player and a
                // closed inventory.
                if (InvPreload.FullBlack() && !pl.IsDead() && !InventoryGui.IsVisible())
                {
                    L("UI warm-up step 2e (" + where + "): inventory opened for real"
                        + (pl.InCutscene() ? " (spawn animation running: the game's close is held off while the screen is black)" : "")
                        + ": " + InvPreload.RealBegin(inv));
                    return;
                }
                // The open could not start here, so it is marked for a later loading screen.
                realDone = true;
                realPending = true;
                L("UI warm-up step 2e skipped (" + (black ? "inventory already open" : "screen no longer black") + ")"
                    + (realPending ? ": it runs behind the next loading / teleport screen" : ""));
            }

            // step 2f: glyph pass
            if (glyphFix.Value && !glyphDone)
            {
                glyphDone = true;
                // Behind the black screen, or with no fonts left to probe, the glyph pass runs
                // now; otherwise it is put off to the next loading screen.
                if (black || !GlyphFix.NeedsProbe())
                {
                    L("UI warm-up step 2f (" + where + "): " + GlyphFix.Run(false));
                    if (spread) return;
                }
                else
                {
                    glyphDeferred = true;
                    sGlyphDeferred++;
                    L("UI warm-up step 2f put off (screen visible and " + GlyphFix.UnknownFonts() + " font(s) not in the glyph cache yet): it runs behind the next loading / teleport screen");
                }
            }

            // step 3: final canvas pass
            warmDone = true;
            // The last canvas pass runs when steps share a frame, or when the screen is still
            // black.
            if (!spread || black)
            {
                try
                {
                    Canvas.ForceUpdateCanvases();
                    warmWhat += " canvases";
                }
                catch (Exception e) { warmWhat = warmWhat + " canvases FAILED " + e.Message; }
            }
            else
            {
                warmWhat += " (final canvas pass skipped: screen visible)";
                warmVisible = true;
            }
            // Any step that ran with the world visible queues one full invisible pass for
            // RedoTick.
            if (warmVisible && invPreOn.Value && warmRedo.Value)
            {
                redoPending = true;
                warmWhat += " | part ran with the world visible: a full pass is redone behind the next loading screen";
            }
            sw.Stop();
            L("UI warm-up " + (spread ? "step 3/3" : "after spawn") + " (" + where + "): " + warmWhat + " took=" + sw.ElapsedMilliseconds + "ms");
        }

        // ------------------------------------------------------------------ screens

        internal static bool BlockingScreen()
        {
            // Checks the pause menu, a paused game, then a loading screen as CleanupLoading counts
            // it; blockingWhy names the first match. An exception counts as not blocking.
            try
            {
                if (Menu.IsVisible()) { blockingWhy = "pauseMenu"; return true; }
                if (Game.IsPaused()) { blockingWhy = "paused"; return true; }
                if (CleanupLoading()) { blockingWhy = "loading"; return true; }
            }
            catch { }
            return false;
        }

        internal static bool CleanupLoading()
        {
            // With DeathScreenCountsAsLoading off a dead player's screen does not count; without
            // ZNet or Game nothing counts.
            if (deathLoad == null || deathLoad.Value) return LoadingScreen();
            if (ZNet.instance == null || Game.instance == null) return false;
            Player p = Player.m_localPlayer;
            if (p != null && p.IsDead()) return false;
            return LoadingScreen();
        }

        internal static bool LoadingScreen()
        {
            // In a game, no player, a teleport or death count as loading even before the screen is
            // opaque; otherwise the screen must be active with alpha at least 0.99.
            if (ZNet.instance == null || Game.instance == null) return false;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsTeleporting() || p.IsDead()) return true;
            Hud hud = Hud.instance;
            return hud != null && hud.m_loadingScreen != null && hud.m_loadingScreen.gameObject.activeInHierarchy && hud.m_loadingScreen.alpha >= 0.99f;
        }

        // ------------------------------------------------------------------ A/B toggle

        private void RestoreAll()
        {
            // Puts recorded shadow modes back; the records stay, so ReapplyAll can switch them off
            // again.
            foreach (var s in shadowRecs)
                if (s.r != null) s.r.shadowCastingMode = s.mode;
            foreach (var p in props)
                if (p.culled) SetProp(p, false);
            RestoreTrees();
            RestoreParts();
            // The saved array is written back and layerCam cleared, so the next LayerTick captures
            // the camera's distances afresh.
            if (layerCam != null && savedLayerCull != null) layerCam.layerCullDistances = savedLayerCull;
            layerCam = null;
            if (baseBias > 0f)
            {
                // lodBias is put back only if it still holds the last written value.
                if (Mathf.Approximately(QualitySettings.lodBias, appliedBias)) QualitySettings.lodBias = baseBias;
                baseBias = appliedBias = -1f;
            }
            // Auto-scale returns to 1, and zeroing nextVpoLod makes VpoLodTick write the original
            // far distance on the next frame.
            asLod = asFar = 1f;
            nextVpoLod = 0f;
        }

        private static void RestoreParts()
        {
            // Puts back emission, rate and pause state, re-adds a component of vpoTagType where
            // none is present, and zeroes the particle counters.
            foreach (var pr in parts)
            {
                if (pr.ps == null) continue;
                if (pr.paused && pr.ps.isPaused) pr.ps.Play(true);
                var em = pr.ps.emission;
                em.enabled = pr.origEmit;
                if (pr.origRate > 0f) em.rateOverTimeMultiplier = pr.origRate;
                pr.paused = pr.culled = false;
                if (vpoTagType != null && pr.ps.GetComponent(vpoTagType) == null)
                    pr.ps.gameObject.AddComponent(vpoTagType);
            }
            statPartCulledNow = statPartPausedNow = 0;
        }

        private void ReapplyAll()
        {
            // Only shadows and particle tags are set here; props, trees, layers, grass and lodBias
            // follow from their ticks once Active is true. Shadows are left alone while
            // SmallShadowsOff is off.
            foreach (var s in shadowRecs)
                if (s.r != null && shadowsOn.Value) s.r.shadowCastingMode = ShadowCastingMode.Off;
            if (partOn.Value) DropVpoTags();
        }

        private static void DropVpoTags()
        {
            // Without the tag type nothing was ever recorded, so there is nothing to drop.
            if (vpoTagType == null) return;
            foreach (var pr in parts)
            {
                if (pr.ps == null) continue;
                var tag = pr.ps.GetComponent(vpoTagType);
                if (tag == null) continue;
                // Destroyed at once, so the tag does not cull once more this frame; its cull is undone
                // and PartTick culls again from the recorded emission.
                UnityEngine.Object.DestroyImmediate(tag);
                var em = pr.ps.emission;
                em.enabled = pr.origEmit;
                if (pr.origRate > 0f) em.rateOverTimeMultiplier = pr.origRate;
            }
        }

        // ------------------------------------------------------------------ adaptive settings

        internal static float adLowV => adLow.Value;
        /// <summary>
        /// Read access to the private adaptive entries for other classes.
        /// </summary>
        internal static float adHighV => adHigh.Value;
        internal static float adStrV => adStr.Value;
        internal static float adLenV => adLen.Value;
        internal static float adAggV => adAgg.Value;
        internal static float adShiftV => adShift.Value;

        internal static void AdLog(string m)
        {
            // Logs to the BepInEx log only; any failure, such as no instance, is ignored.
            try { I.Logger.LogInfo(m); } catch { }
        }

        // ------------------------------------------------------------------ stats / census

        private void Stats()
        {
            // Shadow records of destroyed renderers are pruned here, the only place they are
            // removed.
            shadowRecs.RemoveAll(s => s.r == null);
            L(string.Format("STATS active={0} shadowsOffTracked={1} trees={2} treesShadowTrimmed={3} treeCastersTrimmed={4} props={5} propsCulled={6} particleSys={7} culled={8} paused={9} vpoTagsReplaced={10} | GC natural={11} forcedMenu={12} forcedIdle={13} forcedSmart={14} vpoUnloads deferred={15} ranLater={16} allowed={17} | itemSnap snaps={18} supported={19} | lootStack runs={20} drops={21} heap={22}MB lodBias={23}",
                Active, shadowRecs.Count, trees.Count, statTreesTrimmed, statTreeTrimmedCasters, props.Count, statPropCulledNow,
                parts.Count, statPartCulledNow, statPartPausedNow, statTagsReplaced, naturalGcs, forcedMenu, forcedIdle, forcedSmart,
                VpoUnload.deferred, VpoUnload.ranLater, VpoUnload.allowed, ItemSnap.snaps, ItemSnap.supported,
                LootStack.runs, LootStack.lastCount, GC.GetTotalMemory(false) >> 20, QualitySettings.lodBias)
                + " | " + Travel.Stats() + " | " + Extras.Stats());
        }

        private void Census()
        {
            // Walks every renderer in the scene, so each census is one long frame.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var all = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);
            var byPrefab = new Dictionary<string, int[]>();
            var byLayer = new Dictionary<int, int>();
            int shadowing = 0;
            int enabledCount = 0;
            foreach (var r in all)
            {
                // Only enabled renderers on active objects are counted, by layer and by owner.
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                enabledCount++;
                int layer = r.gameObject.layer;
                byLayer.TryGetValue(layer, out int n);
                byLayer[layer] = n + 1;
                var nv = r.GetComponentInParent<ZNetView>();
                // Key is the owning ZNetView's object name without "(Clone)", or the root name in
                // angle brackets when there is none. Each key keeps four counters: renderers,
                // shadow casters, visible, playing particle systems.
                string key = nv != null ? nv.gameObject.name.Replace("(Clone)", "") : "<" + r.transform.root.name.Replace("(Clone)", "") + ">";
                if (!byPrefab.TryGetValue(key, out var c)) byPrefab[key] = c = new int[4];
                c[0]++;
                if (r.shadowCastingMode != ShadowCastingMode.Off) { c[1]++; shadowing++; }
                if (r.isVisible) c[2]++;
                if (r is ParticleSystemRenderer)
                {
                    var ps = r.GetComponent<ParticleSystem>();
                    if (ps != null && ps.isPlaying) c[3]++;
                }
            }
            sw.Stop();
            // First line: totals, tree trimming state and layer counts, largest first.
            L(string.Format("CENSUS enabled renderers={0} shadowcasting={1} treeShadowCastersTrimmed={2} (trees {3}/{4} beyond {5:0}m, on={6}) took={7}ms; layers: ",
                    enabledCount, shadowing, statTreeTrimmedCasters, statTreesTrimmed, trees.Count, treeDist.Value, treeOn.Value && Active, sw.ElapsedMilliseconds)
                + string.Join(", ", byLayer.OrderByDescending(x => x.Value).Select(x => LayerMask.LayerToName(x.Key) + "=" + x.Value)));
            // Then the top 25 owners by renderer count and the top 15 by shadow casters and by
            // playing particle systems.
            L("  top by renderers [rend/shadow/visible/psPlaying]: " + string.Join(" | ",
                byPrefab.OrderByDescending(x => x.Value[0]).Take(25)
                    .Select(x => string.Format("{0} {1}/{2}/{3}/{4}", x.Key, x.Value[0], x.Value[1], x.Value[2], x.Value[3]))));
            L("  top by shadowcasters: " + string.Join(" | ",
                byPrefab.OrderByDescending(x => x.Value[1]).Take(15)
                    .Select(x => string.Format("{0} {1}", x.Key, x.Value[1]))));
            L("  top by particle systems: " + string.Join(" | ",
                byPrefab.OrderByDescending(x => x.Value[3]).Take(15)
                    .Select(x => string.Format("{0} {1}", x.Key, x.Value[3]))));
        }
    }
}
