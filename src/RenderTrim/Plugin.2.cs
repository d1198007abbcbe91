/*
 * Trims rendering and memory work at runtime. Objects reported through OnCreated are sorted into
 * shadow, tree, prop and particle records, and Update walks those lists in time-sliced batches,
 * comparing each object's distance to the camera against ranges that combat and adaptive pressure
 * can tighten. Alongside that, it adjusts camera layer cull distances, grass settings, lodBias and
 * a reflected far-distance field, runs a one-time UI warm-up, and forces garbage collections only
 * at blocking screens or quiet moments. The trims remember the values they replace, so RestoreAll
 * can undo them when the A/B key switches the component off, and ReapplyAll resumes them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Scripting = UnityEngine.Scripting;
using ValheimPerformanceFixes;

namespace RenderTrim {
    /// <summary>
    /// Unity component that owns the configuration entries and the per-frame ticks. Most lists and
    /// counters are static, so the static registration helpers and other classes can reach them
    /// without an instance.
    /// </summary>
    public class Plugin : ModuleBehaviour {
        /// <summary>
        /// Identifier given to each Harmony instance created in Awake, including the one used on a
        /// headless server.
        /// </summary>
        public const string GUID = "vpf.ValheimPerformanceFixes.RenderTrim";
        internal const string Ver = "1.8.0";
        /// <summary>
        /// Set in Awake only when a graphics device exists. On a headless server it stays null,
        /// which keeps Active false and makes OnCreated return at once.
        /// </summary>
        internal static Plugin I;
        ConfigEntry<bool> master;
        ConfigEntry<KeyboardShortcut> abKey;
        ConfigEntry<float> statsSec;
        ConfigEntry<bool> census;
        ConfigEntry<float> censusSec;
        /// <summary>
        /// Holds a renderer whose shadows were turned off, together with the mode it had, so
        /// RestoreAll can put back that exact mode.
        /// </summary>
        internal class ShadowRec { public Renderer r; public ShadowCastingMode mode; }
        /// <summary>
        /// Grows with each small caster found by RegisterShadows. Records of destroyed renderers
        /// are pruned only when Stats runs.
        /// </summary>
        internal static readonly List<ShadowRec> shadowRecs = new List<ShadowRec>();
        internal static ConfigEntry<bool> shadowsOn;
        internal static ConfigEntry<float> shadowMaxSize;
        internal static ConfigEntry<string> shadowSkipNames;
        internal static ConfigEntry<bool> treeOn;
        internal static ConfigEntry<float> treeDist;
        internal static ConfigEntry<string> treePrefixes;
        /// <summary>
        /// Describes one tree: a transform for the distance check, its shadow-casting renderers
        /// with their original modes at matching indices, and whether its shadows are currently
        /// off.
        /// </summary>
        internal class TreeRec { public Transform t; public Renderer[] rs; public ShadowCastingMode[] modes; public bool trimmed; }
        internal static readonly List<TreeRec> trees = new List<TreeRec>();
        /// <summary>
        /// Running totals kept in step by SetTree and by the removal of destroyed trees in
        /// TreeTick; they are reported in the STATS and CENSUS lines.
        /// </summary>
        internal static int statTreeTrimmedCasters, statTreesTrimmed;
        /// <summary>
        /// Lets TreeTick restore trimmed trees once, on the first frame the tree option is off,
        /// instead of scanning the list every frame.
        /// </summary>
        bool treesWereOn;
        ConfigEntry<bool> layerOn;
        ConfigEntry<string> layerSpec;
        ConfigEntry<bool> layerRaise;
        internal static ConfigEntry<bool> propOn;
        internal static ConfigEntry<float> propDist;
        internal static ConfigEntry<float> propPickableMaxSize;
        internal static ConfigEntry<string> propPrefixes;
        /// <summary>
        /// disabledByUs marks, per renderer index, the renderers this code switched off. Showing a
        /// prop therefore never enables a renderer that something else had disabled.
        /// </summary>
        internal class PropRec { public Transform t; public Renderer[] rs; public bool[] disabledByUs; public bool culled; }
        internal static readonly List<PropRec> props = new List<PropRec>();
        internal static ConfigEntry<bool> partOn;
        internal static ConfigEntry<float> partDist;
        internal static ConfigEntry<bool> partFalloff;
        internal static ConfigEntry<bool> partPause;
        /// <summary>
        /// origEmit and origRate snapshot the emission state at registration. culled and paused
        /// record what PartTick changed, so it can be reverted.
        /// </summary>
        internal class PartRec { public ParticleSystem ps; public Transform t; public bool origEmit; public float origRate; public bool culled, paused; }
        internal static readonly List<PartRec> parts = new List<PartRec>();
        internal static ConfigEntry<bool> grassOn;
        internal static ConfigEntry<float> grassDist, grassDensity;
        internal static ConfigEntry<int> grassPerFrame;
        internal static ConfigEntry<float> lodFar;
        internal static ConfigEntry<bool> cmbOn;
        /// <summary>
        /// Combat-mode settings. cmbKeep is the hard floor that both Ad and Eff apply to every
        /// trimmed distance.
        /// </summary>
        internal static ConfigEntry<float> cmbDetect, cmbExit, cmbEase, cmbProp, cmbTree, cmbPart, cmbKeep;
        static ConfigEntry<bool> adOn, adOverlay;
        static ConfigEntry<float> adLen, adAgg, adLow, adHigh, adStr, adShift;
        ConfigEntry<bool> gcMenuOn;
        ConfigEntry<float> gcMenuMinOpen, gcHeadroomMB, gcMinGapSec;
        ConfigEntry<bool> gcIdleOn;
        ConfigEntry<float> gcIdleSec;
        ConfigEntry<bool> gcSmartOn;
        ConfigEntry<bool> gcSmartUi;
        ConfigEntry<float> gcSmartIdleSec, gcSmartGapSec, gcSmartHeadroomMB, gcSmartCombatRange;
        ConfigEntry<float> gcMoveEps;        // 1.7.9: move epsilon
        ConfigEntry<bool> warmOn;
        ConfigEntry<bool> invPreOn, invPreCraft, invPreGc;
        ConfigEntry<float> invPreFallbackSec;
        static ConfigEntry<bool> warmSpread;
        internal static ConfigEntry<bool> vpoDeferOn;
        internal static ConfigEntry<bool> vpoInMenu;
        internal static ConfigEntry<bool> bgLoad;
        internal static ConfigEntry<bool> deathLoad;         // 1.7.7 DeathScreenCountsAsLoading
        static ConfigEntry<bool> invPreSplit, invPrePreGc;   // 1.7.7
        internal static ConfigEntry<float> vpoTeleportGrace;
        internal static ConfigEntry<bool> stackOn;
        internal static ConfigEntry<int> stackThreshold;
        internal static ConfigEntry<bool> terrainSnapOn;
        ConfigEntry<float> lodMul;
        static ConfigEntry<bool> asOn;
        static ConfigEntry<float> asFps, asMinLod, asMinFar, asDown, asUp, asHold, asRecHold, asMargin;
        internal static ConfigEntry<float> propHyst;   // 1.6.0
        /// <summary>
        /// Set by SettingChanged handlers and cleared by the next PropTick or LayerTick, which then
        /// do a full pass.
        /// </summary>
        bool propDirty, layerDirty;
        /// <summary>
        /// Round-robin cursors into props, parts and trees. Each tick resumes where the previous
        /// frame stopped, so the work is spread over frames.
        /// </summary>
        int propIdx, partIdx;

        int treeIdx;

        /// <summary>
        /// True while the A/B key has switched everything off. Active combines it with the master
        /// switch.
        /// </summary>
        bool abOff;
        Camera camC;
        Harmony harmony;
        internal static Type vpoTagType;
        StreamWriter log;

        /// <summary>
        /// Unscaled time of the next VpoLodTick pass. Writing 0 forces a pass on the next frame.
        /// </summary>
        float nextVpoLod;
        /// <summary>
        /// Static field found by reflection and looked up only once. It stays null when the named
        /// type is not loaded, and VpoLodTick then does nothing.
        /// </summary>
        System.Reflection.FieldInfo vpoLodField;
        bool vpoLodLooked;
        /// <summary>
        /// The camera's layer distances as they were before LayerTick first edited layerCam.
        /// RestoreAll and a dirty layer setting use them to restore the camera.
        /// </summary>
        float[] savedLayerCull;
        Camera layerCam;
        float nextLayer;

        /// <summary>
        /// AutoTick sampling state: the time of the next one-second sample, plus the frames and
        /// seconds accumulated since the previous sample.
        /// </summary>
        float asNext;
        int asFrames;
        float asAccum;
        float nextStats;
        /// <summary>
        /// Last observed gen-0 collection count and the heap size right after it. This is the
        /// baseline for both heap-growth checks.
        /// </summary>
        int gcCountSeen;
        long usedAfterGc;
        int forcedMenu, forcedIdle, forcedSmart, naturalGcs;
        /// <summary>
        /// lastPos and stillSince measure how long the player has stood still, for the idle and
        /// smart GC paths.
        /// </summary>
        Vector3 lastPos;
        float stillSince;
        /// <summary>
        /// Static counters shared with the register helpers and the ticks, and printed by Stats.
        /// </summary>
        internal static int statShadowOff, statPropCulledNow, statPartCulledNow, statPartPausedNow, statTagsReplaced;
        /// <summary>
        /// Health seen on the last frame. A drop sets lastHitAt, which InCombat treats as combat
        /// for 10 s.
        /// </summary>
        float lastHp;
        float nextCombatScan;
        bool combatCached;
        /// <summary>
        /// One-shot progress flags for the warm-up steps in WarmTick, and for the describe call on
        /// the first Update.
        /// </summary>
        bool warmed, warmDone, preGcDone, invShowDone, invPreloaded, described;
        /// <summary>
        /// Last background-loading state applied: -1 before any, -2 option off, 0 in world, 1
        /// loading. Update changes the priority only when this value changes.
        /// </summary>
        static int bgState = -1;
        /// <summary>
        /// Auto-scale multipliers, 1 when nothing is scaled. AutoTick moves them; LodTick and
        /// VpoLodTick apply them.
        /// </summary>
        internal static float asLod = 1f, asFar = 1f;
        /// <summary>
        /// Reason text set by BlockingScreen and copied into the menu GC log line. It keeps its
        /// last value while nothing blocks.
        /// </summary>
        internal static string blockingWhy = "";

        /// <summary>
        /// Applies the current Adaptive.range to a base distance. Props take that range directly;
        /// other distances scale by range / LenientRange. Example: tree distance 70, range 60 and
        /// LenientRange 120 give 70*60/120 = 35, which is kept because it is above a 30 m floor.
        /// Mathf.Max(1, …) keeps the divisor at least 1.
        /// </summary>
        static float Ad(float normal, bool isProp) {
            if (!adOn.Value) return normal;
            float a = Adaptive.range;
            if (isProp) return Mathf.Max(cmbKeep.Value, a);
            return Mathf.Max(cmbKeep.Value, normal * a / Mathf.Max(1f, adLen.Value));
        }

        /// <summary>
        /// Debug overlay, drawn only when ShowOverlay is on. It recomputes the same effective
        /// distances the ticks use, applying Ad first and then Eff.
        /// </summary>
        void OnGUI() {
            if (!adOverlay.Value) return;
            GUI.Label(new Rect(10, 10, 700, 24),
                "RenderTrim " + (Active ? "ON" : "OFF(A/B)") +
                " | pressure " + Adaptive.pressure.ToString("0.00") + (Adaptive.fromSB ? " (SpawnBudget)" : " (local)") +
                " | prop " + Eff(Ad(propDist.Value, true), cmbProp.Value).ToString("0") + "m tree " + Eff(Ad(treeDist.Value, false), cmbTree.Value).ToString("0") + "m part " + Eff(Ad(partDist.Value, false), cmbPart.Value).ToString("0") + "m" +
                (Combat.factor > 0 ? " | COMBAT " + Combat.factor.ToString("0.00") : " | normal"));
        }

        /// <summary>
        /// Blends a distance toward its combat value by Combat.factor. The target is min(normal,
        /// max(combat, floor)), so combat never lengthens a range and never drops it below
        /// NeverHideWithin. Example: normal 100, combat 60, floor 30 and factor 0.5 give Lerp(100,
        /// 60, 0.5) = 80. Mathf.Lerp clamps the factor to 0..1.
        /// </summary>
        static float Eff(float normal, float combat) {
            if (!cmbOn.Value || Combat.factor <= 0f) return normal;
            float min = Mathf.Max(combat, cmbKeep.Value);
            return Mathf.Lerp(normal, Mathf.Min(normal, min), Combat.factor);
        }

        /// <summary>
        /// Gate for all trimming: it needs the instance, the master switch on, and the A/B toggle
        /// not set to off.
        /// </summary>
        internal static bool Active => I != null && I.master.Value && !I.abOff;

        void Awake() {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
                || Application.isBatchMode)
            {
                // Headless/dedicated server: only the drop fixes load.
                try { DropFix.Init(Config, new Harmony(GUID), s => Logger.LogInfo(s)); }
                catch (Exception ex) { Logger.LogWarning("[Drop Fixes] init failed: " + ex.Message); }
                Logger.LogInfo("RenderTrim: headless/dedicated server - disabled (only [12. Drop Fixes] runs)");
                enabled = false;
                return;
            }
            I = this;
            master = Config.Bind("0. General", "Enabled", true, "Master switch for every RenderTrim feature.");
            abKey = Config.Bind("0. General", "ABToggleKey", new KeyboardShortcut(KeyCode.F12, KeyCode.LeftControl),
                "Toggles ALL RenderTrim features off/on at runtime (A/B test). Each toggle is logged with a timestamp so FrameSpikeLogger 30 s summaries can be compared.");
            statsSec = Config.Bind("0. General", "StatsIntervalSec", 30f, "Seconds between RenderTrim stat lines in BepInEx\\RenderTrim.log.");

            census = Config.Bind("0. General", "PrefabCensusOn", false, "1.4.0 (new key, old PrefabCensus is ignored): periodically log top prefabs by renderers / shadow casters / particle systems. Off by default: each census is a 35-45 ms spike.");
            // The range forces at least 900 s between censuses, because each census walks every
            // renderer in the scene.
            censusSec = Config.Bind("0. General", "PrefabCensusIntervalSec", 900f, new ConfigDescription("Seconds between prefab census (min 900).", new AcceptableValueRange<float>(900f, 86400f)));

            shadowsOn = Config.Bind("1. Shadows", "SmallShadowsOff", true, "Disable shadow casting on small, non-skinned MeshRenderers of world objects (not characters, not items).");
            shadowMaxSize = Config.Bind("1. Shadows", "SmallShadowMaxSize", 0.8f, "Largest bounds dimension (m) for a renderer to count as small.");
            shadowSkipNames = Config.Bind("1. Shadows", "SkipPrefabPrefixes", "", "Comma-separated prefab prefixes never touched.");

            treeOn = Config.Bind("1b. Tree Shadows", "TreeShadowTrim", true, "Turn shadow casting off on tree renderers (all LODs) beyond TreeShadowDistance; restored when they come back in range. Time-sliced (whole list ~once per second), no per-frame scans.");
            treeDist = Config.Bind("1b. Tree Shadows", "TreeShadowDistance", 70f, new ConfigDescription("Meters from camera beyond which trees stop casting shadows. Live (applies within ~1 s). Higher = nicer, more GPU shadow cost.", new AcceptableValueRange<float>(20f, 300f)));
            treePrefixes = Config.Bind("1b. Tree Shadows", "TreePrefixes", "Beech,Birch,Oak,Pine,Fir,Willow,SwampTree,Poplar,YggaShoot,Ashlands_tree,Ashlands_Tree", "Prefab name prefixes treated as trees (anything with a TreeBase component also counts). Stumps/logs are not TreeBase and not matched unless listed.");

            layerOn = Config.Bind("2. Layer Cull", "Enabled", true, "Apply per-layer camera cull distances (only ever lowers the distance; 0 in Unity means far clip).");
            layerSpec = Config.Bind("2. Layer Cull", "Distances", "Default_small=160,item=100,effect=100,piece_nonsolid=160",
                new ConfigDescription("layer=meters list (Default_small = bushes, rocks, small vegetation). Live: on change the camera's original distances are restored and the list re-applied. VPO sets Default_small=140.", null, new ConfigurationManagerAttributes { IsAdvanced = true }));
            layerRaise = Config.Bind("2. Layer Cull", "AllowRaise", true, "1.6.0: set the listed layers to exactly the given distance, even if another mod (VPO) set them LOWER. Off = only ever lower (pre-1.6 behaviour).");

            propOn = Config.Bind("3. Small Prop Cull", "Enabled", true, "Disable renderers (only renderers; colliders/ZDOs untouched) of small decorative props beyond Distance.");
            propDist = Config.Bind("3. Small Prop Cull", "Distance", 100f, new ConfigDescription("Meters from camera: props (pickables, ferns, bushes) are always SHOWN inside this range. Live: every tracked prop is re-evaluated on change. Lower = less GPU work, more visible pop-in.", new AcceptableValueRange<float>(30f, 300f)));
            propHyst = Config.Bind("3. Small Prop Cull", "HideHysteresis", 15f, new ConfigDescription("1.6.0: a shown prop is only hidden again once it is Distance + this far away, so props at the edge do not flicker as you move.", new AcceptableValueRange<float>(0f, 60f)));

            propPickableMaxSize = Config.Bind("3. Small Prop Cull", "PickableMaxSize", 2f, new ConfigDescription("Pickables up to this size (m) are culled. Applies to objects created after the change.", new AcceptableValueRange<float>(0.5f, 10f), new ConfigurationManagerAttributes { IsAdvanced = true }));
            propPrefixes = Config.Bind("3. Small Prop Cull", "ExtraPrefixes", "ormbunke,BushGreen_bal,Pickable_", new ConfigDescription("Additional prefab name prefixes treated as decorative props. Applies to objects created after the change.", null, new ConfigurationManagerAttributes { IsAdvanced = true }));

            grassOn = Config.Bind("3b. Grass", "Override", true, "1.6.0: take control of vanilla ClutterSystem grass (VPO hard-codes distance x0.85 and density x0.8 at startup). Off = put back what VPO/vanilla set (live).");
            grassDist = Config.Bind("3b. Grass", "Distance", 50f, new ConfigDescription("Grass/ground-clutter draw radius in meters (vanilla 40, VPO makes that 34). Live: grass is rebuilt on change. Each +10 m costs roughly +50% grass instances.", new AcceptableValueRange<float>(20f, 120f)));
            grassDensity = Config.Bind("3b. Grass", "DensityScale", 1f, new ConfigDescription("Multiplier on grass amount (vanilla m_amountScale). VPO already cut amounts to 80%, so 1.25 = vanilla density. Live.", new AcceptableValueRange<float>(0.25f, 2f)));
            grassPerFrame = Config.Bind("3b. Grass", "PatchesPerFrame", 3, new ConfigDescription("Vanilla builds ONE 8 m grass patch per frame, so when you move fast or after a terrain rebuild grass fills in visibly around you. Build up to this many per frame (nearest first).", new AcceptableValueRange<int>(1, 10), new ConfigurationManagerAttributes { IsAdvanced = true }));
            lodFar = Config.Bind("3c. VPO Scene LOD", "FarDistanceOverride", 160f, new ConfigDescription("1.6.0: VPO forces every LODGroup (trees, rocks, bushes) to its lowest LOD and freezes it beyond 'Scene LOD Far Distance' (110 m). This overrides that distance live. 0 = leave VPO's value.", new AcceptableValueRange<float>(0f, 400f)));
            cmbOn = Config.Bind("Combat Mode", "Enabled", true, "1.6.0: while in combat (alerted hostile within DetectRange, or you took/dealt damage recently) use the tighter ranges below to free GPU/CPU. Checked 4x per second. Values ease in/out over EaseSec; props are re-checked over 0.5 s so hiding is spread out.");
            cmbDetect = Config.Bind("Combat Mode", "DetectRange", 30f, new ConfigDescription("Alerted hostile creatures within this many meters count as combat.", new AcceptableValueRange<float>(10f, 80f)));
            cmbExit = Config.Bind("Combat Mode", "ExitDelaySec", 5f, new ConfigDescription("Seconds without any combat signal before returning to normal ranges.", new AcceptableValueRange<float>(1f, 30f)));
            cmbEase = Config.Bind("Combat Mode", "EaseSec", 3f, new ConfigDescription("Seconds to blend between normal and combat ranges (both directions).", new AcceptableValueRange<float>(0.5f, 10f)));
            cmbProp = Config.Bind("Combat Mode", "PropDistance", 60f, new ConfigDescription("Small prop show distance in combat.", new AcceptableValueRange<float>(30f, 300f)));
            cmbTree = Config.Bind("Combat Mode", "TreeShadowDistance", 45f, new ConfigDescription("Tree shadow distance in combat.", new AcceptableValueRange<float>(20f, 300f)));
            cmbPart = Config.Bind("Combat Mode", "ParticleCullDistance", 50f, new ConfigDescription("Particle emission cull distance in combat.", new AcceptableValueRange<float>(20f, 300f)));
            adOn = Config.Bind("Adaptive", "Enabled", true, "1.7.0: out of combat, shift prop distance between LenientRange (low load) and AggressiveRange (high load); tree-shadow and particle distances scale by the same ratio. Pressure 0..1 comes from SpawnBudget (pending objects/zones/locations, frame time, instance count) or, if SpawnBudget is absent, from frame time alone. While on, LenientRange replaces '3. Small Prop Cull/Distance'. Combat Mode tightens on top. NeverHideWithin is always respected.");
            adLen = Config.Bind("Adaptive", "LenientRange", 120f, new ConfigDescription("Prop show distance at low pressure (near vanilla).", new AcceptableValueRange<float>(30f, 300f)));
            adAgg = Config.Bind("Adaptive", "AggressiveRange", 60f, new ConfigDescription("Prop show distance at high pressure.", new AcceptableValueRange<float>(30f, 300f)));
            adLow = Config.Bind("Adaptive", "LowPressure", 0.25f, new ConfigDescription("Pressure at/below which LenientRange is used.", new AcceptableValueRange<float>(0f, 1f)));
            adHigh = Config.Bind("Adaptive", "HighPressure", 0.75f, new ConfigDescription("Pressure at/above which AggressiveRange is used.", new AcceptableValueRange<float>(0f, 1f)));
            adStr = Config.Bind("Adaptive", "Strength", 1f, new ConfigDescription("How far toward AggressiveRange full pressure goes (0 = always lenient).", new AcceptableValueRange<float>(0f, 1f)));
            adShift = Config.Bind("Adaptive", "ShiftSec", 6f, new ConfigDescription("Seconds to glide the range to a new target (gradual shift while traveling).", new AcceptableValueRange<float>(1f, 30f)));
            adOverlay = Config.Bind("Adaptive", "ShowOverlay", false, "Top-left text overlay: pressure, effective prop/tree/particle distances, mode.");

            cmbKeep = Config.Bind("Combat Mode", "NeverHideWithin", 30f, new ConfigDescription("Hard floor: combat mode never hides props / tree shadows / particles closer than this.", new AcceptableValueRange<float>(10f, 60f)));

            partOn = Config.Bind("4. Particles", "ReplaceVpoParticleTags", true, "Replace VPO's per-particle-system Update (VPOParticleOptimizerTag, ~1400 instances) with one time-sliced manager doing the same emission culling.");
            partDist = Config.Bind("4. Particles", "CullDistance", 80f, new ConfigDescription("Emission off beyond this distance (VPO uses 80). Live.", new AcceptableValueRange<float>(20f, 300f)));
            partFalloff = Config.Bind("4. Particles", "RateFalloff", true, "Lerp emission rate to 40% toward the cull distance (VPO behaviour).");
            partPause = Config.Bind("4. Particles", "PauseCulledLooping", true, "Also Pause() culled looping systems once they have no live particles (saves simulation); resumed on approach.");

            gcMenuOn = Config.Bind("5. GC", "CollectInMenus", true, "Run a GC only behind a genuinely blocking screen (pause/ESC menu or popup, game paused, loading screen) if the heap grew by HeadroomMB since the last GC. Since 1.2.0 never for inventory, containers/tombstones, map, chat or console (you can still be hit while those are open).");
            gcMenuMinOpen = Config.Bind("5. GC", "MenuMinOpenSec", 1.5f, "The blocking screen must have been up continuously this long before a collection (hysteresis; avoids GCs on a quick ESC tap).");
            gcHeadroomMB = Config.Bind("5. GC", "HeadroomMB", 96f, "Minimum growth since last GC before an opportunistic collection.");
            gcMinGapSec = Config.Bind("5. GC", "MinGapSec", 20f, "Minimum seconds between forced collections.");
            gcIdleOn = Config.Bind("5. GC", "CollectWhenIdle", false, "Also collect after standing still for IdleSec (off by default).");
            gcIdleSec = Config.Bind("5. GC", "IdleSec", 4f, "");
            gcSmartOn = Config.Bind("5b. Smart GC", "Enabled", true, "1.8.0: clean up memory only at genuinely quiet moments so it never freezes gameplay. Never while moving (horizontal speed above MoveEpsilon), never in combat, and only after IdleSec of real stillness (or with map/inventory open). Needs heap growth above HeadroomMB and is rate-limited by MinGapSec. Loading-screen / teleport GCs are separate and unchanged. Off = no smart clean-ups.");
            gcSmartIdleSec = Config.Bind("5b. Smart GC", "IdleSec", 20f, new ConfigDescription("1.8.0: seconds of genuine stillness (no position change and horizontal speed below MoveEpsilon) before a smart clean-up may run. Default 20; Quick Setup preset never lowers this floor. Never during move/combat.", new AcceptableValueRange<float>(5f, 120f)));
            gcSmartGapSec = Config.Bind("5b. Smart GC", "MinGapSec", 120f, new ConfigDescription("1.8.0: minimum seconds between smart clean-ups (and since any forced clean-up). Default 120. Higher = fewer freezes while exploring.", new AcceptableValueRange<float>(15f, 600f)));
            gcSmartHeadroomMB = Config.Bind("5b. Smart GC", "HeadroomMB", 64f, "1.8.0: only run a smart clean-up if the heap has grown by at least this many MB since the last GC. Default 64 so small drifts while exploring do not trigger freezes.");
            gcSmartCombatRange = Config.Bind("5b. Smart GC", "CombatRange", 40f, "No smart GC while an alerted monster is within this many metres, or for 10 s after taking damage.");
            gcSmartUi = Config.Bind("5b. Smart GC", "AllowInMapOrInventory", true, "Also allow a smart GC while the large map or inventory is open (still not in combat, still not while moving).");
            gcMoveEps = Config.Bind("5b. Smart GC", "MoveEpsilon", 0.15f, new ConfigDescription("1.7.9: horizontal speed (m/s) above this counts as moving — smart GC never runs while moving. Small enough that standing still / tiny drift still counts as idle.", new AcceptableValueRange<float>(0.05f, 2f)));

            warmOn = Config.Bind("9. UI Warm-up", "WarmupCanvases", true, "1.3.0: once per session, while the loading screen is still opaque, activate the large map root for one frame-internal pass (SetActive true -> Canvas.ForceUpdateCanvases -> SetActive false, nothing is ever rendered) and force a canvas update for the inventory, so the first real open does not pay the whole layout/mesh rebuild.");
            invPreOn = Config.Bind("9. UI Warm-up", "InventoryPreload", true, "1.4.0: once per session, AFTER the local Player exists (ideally while the loading screen is still black, otherwise ~1 s after spawn), build the player inventory grid invisibly by calling InventoryGui.UpdateInventory(player) (the same path a real open uses, including other mods' patches), then Canvas.ForceUpdateCanvases. Never calls Show/Hide: no sounds, cursor or state changes. The inventory root is made active with a CanvasGroup alpha 0 / no raycasts only if it was inactive, and restored exactly.");
            invPreCraft = Config.Bind("9. UI Warm-up", "InventoryPreloadCraftingPanel", false, "1.4.0: also run InventoryGui.UpdateCraftingPanel during the preload (builds the recipe list). Off by default: other mods patch it and it touches tab state.");
            invPreGc = Config.Bind("9. UI Warm-up", "InventoryPreloadGc", false, "IGNORED since 1.4.1: the preload never forces a GC.");
            invPreFallbackSec = Config.Bind("9. UI Warm-up", "InventoryPreloadFallbackSec", 1f, "1.4.0: if the loading screen is already gone when the Player appears, run the preload this many seconds after spawn (only if not in combat and inventory closed).");

            vpoDeferOn = Config.Bind("7. VPO Unload", "DeferVpoAssetUnload", true, "Hold back ValheimPerformanceOverhaul's periodic Resources.UnloadUnusedAssets (GCPatches.TriggerSafeAssetUnload every 300 s, VPOMemoryManager cleanup every 10 min; 370-410 ms freezes) while you are in the world, and run it instead on a loading screen, right after a teleport/respawn, or behind a blocking menu. Vanilla's own unloads are untouched.");
            vpoInMenu = Config.Bind("7. VPO Unload", "RunInPauseMenu", false, "1.7.0: also run deferred VPO cleanup behind the pause menu. Off by default: the 20261025 log showed a 675 ms freeze (VPOMemoryManager.CleanupCoroutine + forced GC) in the ESC menu, and multiplayer keeps running behind it. When off, deferred cleanup runs only on loading screens (teleport/portal/respawn).");
            bgLoad = Config.Bind("8. Streaming", "InWorldBackgroundLoadingLow", true, "1.7.0: in world, set Application.backgroundLoadingPriority=Low (max ~2 ms/frame of async asset integration instead of 10-50 ms); High on loading screens. Targets the EarlyUpdate 65-107 ms hitches while traveling.");
            deathLoad = Config.Bind("7. VPO Unload", "DeathScreenCountsAsLoading", false, "1.7.7: false = the death screen (dead player, including its fade to black) is NOT a loading screen, so deferred VPO cleanup and the forced menu GC do not fire there (22:11 log: 636 ms GC + cleanup while dead); they run on the real respawn/teleport loading screen instead. true = 1.7.6 behaviour.");
            vpoTeleportGrace = Config.Bind("7. VPO Unload", "TeleportGraceSec", 3f, "Seconds after a teleport/respawn finishes during which a pending/teleport unload may still run.");
            stackOn = Config.Bind("8. Loot Stacking", "EarlyAutoStack", true, "Use vanilla's own ItemDrop auto-stack (same item, same quality, within 4 m, only drops YOU own, never exceeds the max stack) when more than StackThreshold drops exist instead of vanilla's 200. Item counts are unchanged; it only merges piles into fewer physics objects (each loose drop costs a Rigidbody + ZSyncTransform).");
            stackThreshold = Config.Bind("8. Loot Stacking", "StackThreshold", 60, new ConfigDescription("Loose ItemDrop count above which auto-stacking runs (vanilla 200).", new AcceptableValueRange<int>(10, 200)));
            terrainSnapOn = Config.Bind("8. Loot Stacking", "VanillaItemTerrainSnap", true,
                "1.7.3: run vanilla 1.0.20 ItemDrop.TerrainCheck (a drop more than 0.5 m below the terrain is moved to terrain + 0.5 m and stopped) instead of FiresGhettoNetworking's Fix Ground Snap Through Floors raycast, which treats ore veins and cliffs as ground (mined ore stuck under the surface, thrown onto the vein top or up a cliff). A drop resting on a building piece or ship (layers piece/vehicle only) is left alone. Live. Off = FGN/vanilla behaviour unchanged. Independent of the A/B key.");

            // These handlers only set flags or reset timers. The actual work happens on the next
            // Update, in the matching tick, on the main thread.
            propDist.SettingChanged += (s, e) => propDirty = true;
            propHyst.SettingChanged += (s, e) => propDirty = true;
            layerSpec.SettingChanged += (s, e) => layerDirty = true;
            layerRaise.SettingChanged += (s, e) => layerDirty = true;
            layerOn.SettingChanged += (s, e) => layerDirty = true;
            grassOn.SettingChanged += (s, e) => grassDirty = true;
            grassDist.SettingChanged += (s, e) => grassDirty = true;
            grassDensity.SettingChanged += (s, e) => grassDirty = true;
            // Zeroing the timer makes VpoLodTick apply a new far distance on the next frame
            // instead of waiting up to 2 s.
            lodFar.SettingChanged += (s, e) => nextVpoLod = 0;
            lodMul = Config.Bind("6. LOD", "LodBiasMultiplier", 1f, "Multiplies QualitySettings.lodBias (1 = unchanged; 0.8 = LODs switch ~20% earlier).");

            asOn = Config.Bind("6b. Auto Scale", "Enabled", true, "1.7.4: when the smoothed FPS stays below TargetFps, step lodBias and the VPO Scene LOD far distance down (to at most the Min scales), and step back up once FPS recovers. Held while loading, behind black/blocking screens and with no player.");
            asFps = Config.Bind("6b. Auto Scale", "TargetFps", 45f, new ConfigDescription("Scale down while the smoothed FPS is below this.", new AcceptableValueRange<float>(20f, 144f)));
            asMinLod = Config.Bind("6b. Auto Scale", "MinLodBiasScale", 0.6f, new ConfigDescription("Lowest lodBias scale auto-scaling may reach.", new AcceptableValueRange<float>(0.3f, 1f)));
            asMinFar = Config.Bind("6b. Auto Scale", "MinFarDistanceScale", 0.7f, new ConfigDescription("Lowest VPO far-distance scale auto-scaling may reach.", new AcceptableValueRange<float>(0.3f, 1f)));
            asDown = Config.Bind("6b. Auto Scale", "StepDown", 0.05f, new ConfigDescription("Scale removed per step down.", new AcceptableValueRange<float>(0.01f, 0.25f)));
            asUp = Config.Bind("6b. Auto Scale", "StepUp", 0.05f, new ConfigDescription("Scale added per step up.", new AcceptableValueRange<float>(0.01f, 0.25f)));
            asHold = Config.Bind("6b. Auto Scale", "HoldSec", 2f, new ConfigDescription("FPS must stay low this long before each step down.", new AcceptableValueRange<float>(0.5f, 30f)));
            asRecHold = Config.Bind("6b. Auto Scale", "RecoverHoldSec", 5f, new ConfigDescription("FPS must stay above TargetFps x RecoverFpsMargin this long before each step up.", new AcceptableValueRange<float>(1f, 60f)));
            asMargin = Config.Bind("6b. Auto Scale", "RecoverFpsMargin", 1.15f, new ConfigDescription("Recovery threshold multiplier on TargetFps (hysteresis).", new AcceptableValueRange<float>(1f, 2f)));
            invPreSplit = Config.Bind("9. UI Warm-up", "InventoryPreloadSplit", true, "1.7.7 (needs SpreadOverFrames): split the inventory preload over two frames: Show/Hide (crafting setup, ~250 ms) and the grid/stats/canvas pass (~200 ms), instead of one ~460 ms frame.");
            invPrePreGc = Config.Bind("9. UI Warm-up", "InventoryPreloadPreGc", true, "1.7.7 (needs SpreadOverFrames): if the loading screen is still black, run one GC on its own frame right before the inventory preload, so a natural GC (heap 700+ MB) does not land inside the preload frame (20:32 log: 1683 ms frame = preload + GC). Never runs when the screen is visible.");
            warmSpread = Config.Bind("9. UI Warm-up", "SpreadOverFrames", true, "1.7.4: run the warm-up steps (map, inventory preload, final canvas pass) on separate frames instead of one long frame; the final canvas pass is skipped unless the loading screen is still black.");

            // The type is looked up by name, so no compile-time reference is needed. A null result
            // turns off particle registration, the removal of tags and their re-adding.
            vpoTagType = AccessTools.TypeByName("ValheimEngineOptimizer.Modules.VPOParticleOptimizerTag");
            // The log file is overwritten at each start and flushed after every line. If it cannot
            // be opened, log stays null and L writes only to the BepInEx logger.
            try { log = new StreamWriter(Path.Combine(Paths.BepInExRootPath, "RenderTrim.log"), false) { AutoFlush = true }; } catch {}
            L("RenderTrim " + Ver + " start; vpoTag=" + (vpoTagType != null) + " gcIncremental=" + SafeInc() + " gcMode=" + Scripting.GarbageCollector.GCMode + " lodBias=" + QualitySettings.lodBias);

            harmony = new Harmony(GUID);
            // Other modules bind their entries against the same config file before any patches are
            // applied.
            ModThrottles.Bind(Config);
            Prewarm.Bind(Config);
            Preset.Bind(Config, L);
            LocalStore.Bind(Config, L);
            AnimFix.Init(Config, harmony);
            try { DropFix.Init(Config, harmony, L); } catch (Exception ex) { L("[Drop Fixes] init failed: " + ex.Message); }
            harmony.PatchAll(typeof(Patches));
            // Optional patches are wrapped one by one, so a failed target is logged and the rest
            // of Awake still runs.
            try { harmony.PatchAll(typeof(GrassBoost)); } catch (Exception ex) { L("grass patch FAILED: " + ex.Message); }
            Combat.Init(harmony);
            AudioRoute.Init(this, harmony);
            try {
                // Postfix on InventoryGui.Show at Priority.Last, so InvPreload.ShowPost runs after
                // other postfixes on that method.
                harmony.Patch(AccessTools.DeclaredMethod(typeof(InventoryGui), "Show", null, null), postfix: new HarmonyMethod(typeof(InvPreload), nameof(InvPreload.ShowPost)) { priority = Priority.Last });
            } catch (Exception ex) { L("inventory first-open safety patch FAILED: " + ex.Message); }
            VpoUnload.Init(harmony);
            try {
                harmony.Patch(AccessTools.DeclaredMethod(typeof(ItemDrop), "SlowUpdate"), postfix: new HarmonyMethod(typeof(LootStack), "Post"));
                L("loot auto-stack patch ok");
            } catch (Exception ex) { L("loot auto-stack patch FAILED: " + ex.Message); }
            try {
                // Prefix at priority 800, ordered ahead of the Harmony id named in before, so
                // ItemSnap.Pre sees TerrainCheck first when both patch it.
                harmony.Patch(AccessTools.DeclaredMethod(typeof(ItemDrop), "TerrainCheck"),
                    prefix: new HarmonyMethod(typeof(ItemSnap), "Pre") { priority = 800, before = new[] { "com.Fire.FiresGhettoNetworkMod" } });
                L("item terrain snap patch ok (enabled=" + terrainSnapOn.Value + ")");
            } catch (Exception ex) { L("item terrain snap patch FAILED: " + ex.Message); }
        }

        internal float MenuMinOpen => gcMenuMinOpen.Value;

        /// <summary>
        /// Seconds the current blocking screen has been up without a break, or 0 when none is up.
        /// menuOpenedAt is maintained by GcTick.
        /// </summary>
        internal float BlockingFor() {
            return menuOpenedAt < 0f ? 0f : Time.unscaledTime - menuOpenedAt;
        }

        /// <summary>
        /// The flag is read inside try, so any exception prints "?" in the start line instead of
        /// aborting Awake.
        /// </summary>
        static string SafeInc() {
            try { return Scripting.GarbageCollector.isIncremental.ToString(); }
            catch { return "?"; }
        }

        /// <summary>
        /// Sends the bare text to the BepInEx logger and a copy prefixed with local HH:mm:ss.fff
        /// time to RenderTrim.log. File write errors are ignored.
        /// </summary>
        internal void L(string s) {
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + s;
            Logger.LogInfo(s);
            try { log?.WriteLine(line); } catch {}
        }

        /// <summary>
        /// Per-frame driver. It handles the A/B toggle and the one-time describe, then runs the
        /// ticks that work even while trimming is off (GC, unload deferral, loading priority,
        /// grass, auto-scale, LOD field, combat, adaptive, throttles). Only when Active does it run
        /// the camera-based distance ticks, stats and census.
        /// </summary>
        void Update() {
            if (abKey.Value.IsDown()) {
                abOff = !abOff;
                L("A/B TOGGLE -> RenderTrim " + (abOff ? "OFF" : "ON"));
                // Switching off undoes every trim in one frame. Switching on turns recorded
                // shadows off again and removes tags; the distance ticks then cull again over the
                // next frames.
                if (abOff) RestoreAll(); else ReapplyAll();
            }
            if (!described) {
                // described is set before the try, so a failing describe is logged once and not
                // retried.
                described = true;
                try {
                    Preset.Describe(Config);
                    Config.Save();
                    LocalStore.Start();
                } catch (Exception ex) { L("describe failed: " + ex.Message); }
            }
            Preset.Tick();
            if (master.Value && !abOff) {
                try { Prewarm.Tick(this, HudBlack()); }
                catch (Exception ex) { L("Prewarm tick failed: " + ex.Message); }
            }
            GcTick();
            VpoUnload.Tick();
            try {
                // The state is -2 when the option is off, 1 on a loading screen and 0 in the
                // world. The priority changes only on transitions, and turning the option off
                // resets it to Normal only if a priority had been set before.
                int state = !bgLoad.Value ? -2 : LoadingScreen() ? 1 : 0;
                if (state != bgState) {
                    if (state == 1) Application.backgroundLoadingPriority = ThreadPriority.High;
                    else if (state == 0) Application.backgroundLoadingPriority = ThreadPriority.Low;
                    else if (bgState >= 0) Application.backgroundLoadingPriority = ThreadPriority.Normal;
                    bgState = state;
                }
            } catch {}
            GrassTick();
            AutoTick();
            VpoLodTick();
            Combat.Tick(this);
            Adaptive.Tick();
            ModThrottles.Tick(harmony);
            // Covers the master switch being turned off in config, where RestoreAll is not called.
            // Here only culled props are shown again, and only while the culled counter is
            // nonzero.
            if (!Active) {
                if (statPropCulledNow != 0)
                    foreach (PropRec p in props) if (p.culled) SetProp(p, false);
                return;
            }
            // Camera.main is cached and fetched again only when the cached camera is gone or
            // disabled.
            if (camC == null || !camC.isActiveAndEnabled) camC = Camera.main;
            Camera cam = camC;
            if (cam == null) return;
            Vector3 cp = cam.transform.position;
            LayerTick(cam);
            PropTick(cp);
            TreeTick(cp);
            PartTick(cp);
            LodTick();
            float t = Time.unscaledTime;
            if (t >= nextStats) {
                nextStats = t + statsSec.Value;
                Stats();
            }
            // A census needs a local player, more than 60 s of unscaled time and censusSec since
            // the last one. The first is due no earlier than nextCensus's starting 900 s.
            if (census.Value && Player.m_localPlayer != null && t >= nextCensus && t > 60f) {
                nextCensus = t + censusSec.Value;
                Census();
            }
        }

        /// <summary>
        /// Registration hook for a newly created object. It cuts the name at the first '(', so
        /// "Beech1(Clone)" becomes "Beech1"; a name starting with '(' is kept whole. Characters and
        /// item drops only get particle handling, names on the skip list get nothing, and any other
        /// object may enter several lists at once.
        /// </summary>
        internal static void OnCreated(GameObject go) {
            if (go == null || I == null || !I.master.Value) return;
            try {
                string name = go.name;
                int paren = name.IndexOf('(');
                if (paren > 0) name = name.Substring(0, paren);
                if (go.GetComponentInChildren<Character>(true) != null || go.GetComponent<ItemDrop>() != null) {
                    RegisterParticles(go);
                    return;
                }
                if (StartsAny(name, shadowSkipNames.Value)) return;
                RegisterShadows(go);
                RegisterTree(go, name);
                RegisterProp(go, name);
                RegisterParticles(go);
            } catch (Exception ex) {
                I.Logger.LogWarning("OnCreated " + go.name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Case-insensitive prefix match against a comma-separated list. Entries are trimmed and
        /// blank ones ignored, so "Oak, ,Pine" matches "oak_small". An empty or null list matches
        /// nothing.
        /// </summary>
        static bool StartsAny(string name, string list) {
            if (string.IsNullOrEmpty(list)) return false;
            foreach (string raw in list.Split(',')) {
                string p = raw.Trim();
                if (p.Length > 0 && name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Records MeshRenderers whose mode is exactly On and whose world-space bounds have no side
        /// above the limit; with a limit of 0.8, a 0.5×0.9×0.3 bounds is skipped. Records are added
        /// even while inactive, so ReapplyAll can turn them off later.
        /// </summary>
        static void RegisterShadows(GameObject go) {
            if (!shadowsOn.Value) return;
            float max = shadowMaxSize.Value;
            foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>(true)) {
                if (mr == null || mr.shadowCastingMode != ShadowCastingMode.On) continue;
                Vector3 size = mr.bounds.size;
                if (Mathf.Max(size.x, Mathf.Max(size.y, size.z)) > max) continue;
                shadowRecs.Add(new ShadowRec { r = mr, mode = mr.shadowCastingMode });
                if (Active) {
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    statShadowOff++;
                }
            }
        }

        /// <summary>
        /// An object counts as a tree if it has a TreeBase component or its name matches a prefix.
        /// The code then collects its non-particle renderers that cast shadows, using two passes so
        /// the arrays are sized exactly. A tree with no such renderer is not tracked.
        /// </summary>
        static void RegisterTree(GameObject go, string name) {
            if (!treeOn.Value) return;
            if (go.GetComponent<TreeBase>() == null && !StartsAny(name, treePrefixes.Value)) return;
            Renderer[] all = go.GetComponentsInChildren<Renderer>(true);
            int n = 0;
            foreach (Renderer r in all)
                if (r != null && !(r is ParticleSystemRenderer) && r.shadowCastingMode != ShadowCastingMode.Off) n++;
            if (n == 0) return;
            Renderer[] rs = new Renderer[n];
            ShadowCastingMode[] modes = new ShadowCastingMode[n];
            int i = 0;
            foreach (Renderer r in all) {
                if (r != null && !(r is ParticleSystemRenderer) && r.shadowCastingMode != ShadowCastingMode.Off) {
                    rs[i] = r;
                    modes[i] = r.shadowCastingMode;
                    i++;
                }
            }
            trees.Add(new TreeRec { t = go.transform, rs = rs, modes = modes });
        }

        /// <summary>
        /// Turns a tree's shadows off, or back to each renderer's saved mode. A call for the
        /// current state returns early, which keeps both counters consistent. The caster count uses
        /// the array length, so it includes renderers destroyed since registration.
        /// </summary>
        static void SetTree(TreeRec tr, bool trim) {
            if (tr.trimmed == trim) return;
            for (int i = 0; i < tr.rs.Length; i++) {
                Renderer r = tr.rs[i];
                if (r != null) r.shadowCastingMode = trim ? ShadowCastingMode.Off : tr.modes[i];
            }
            tr.trimmed = trim;
            int d = trim ? 1 : -1;
            statTreesTrimmed += d;
            statTreeTrimmedCasters += d * tr.rs.Length;
        }

        static void RestoreTrees() {
            foreach (TreeRec tr in trees) if (tr.trimmed) SetTree(tr, false);
        }

        /// <summary>
        /// Time-sliced tree check. The budget is ceil(count × frame seconds), so the whole list is
        /// visited about once per second; for example, 3000 trees at 60 fps give ceil(3000×0.0167)
        /// = 50 per frame. The budget is at least 1 and at most the list size.
        /// </summary>
        void TreeTick(Vector3 cp) {
            if (!treeOn.Value) {
                if (treesWereOn) {
                    RestoreTrees();
                    treesWereOn = false;
                }
                return;
            }
            treesWereOn = true;
            if (trees.Count == 0) return;
            int budget = Mathf.Clamp(Mathf.CeilToInt(trees.Count * Time.unscaledDeltaTime / 1f), 1, trees.Count);
            float dist = Eff(Ad(treeDist.Value, false), cmbTree.Value);
            float d2 = dist * dist;
            for (int i = 0; i < budget && trees.Count > 0; i++) {
                if (treeIdx >= trees.Count) treeIdx = 0;
                TreeRec tr = trees[treeIdx];
                // Destroyed tree: its counters are undone, then the last record is swapped into
                // this slot and the tail is dropped, an O(1) removal. The cursor does not advance,
                // so the moved record is checked on the next step.
                if (tr.t == null) {
                    if (tr.trimmed) {
                        statTreesTrimmed--;
                        statTreeTrimmedCasters -= tr.rs.Length;
                    }
                    int last = trees.Count - 1;
                    trees[treeIdx] = trees[last];
                    trees.RemoveAt(last);
                } else {
                    // Trims when the squared distance exceeds the squared threshold, which avoids
                    // a square root per tree.
                    SetTree(tr, (tr.t.position - cp).sqrMagnitude > d2);
                    treeIdx++;
                }
            }
        }

        /// <summary>
        /// Takes Pickable or prefix-matching objects that are neither pieces nor containers and
        /// have at least one renderer. Size is the union of all renderer bounds. An oversized
        /// object stays only if it matched a listed prefix other than "Pickable_", so a 5 m
        /// pickable is dropped while a large object matching "ormbunke" is kept.
        /// </summary>
        static void RegisterProp(GameObject go, string name) {
            if (!propOn.Value) return;
            if (go.GetComponent<Pickable>() == null && !StartsAny(name, propPrefixes.Value)) return;
            if (go.GetComponent<Piece>() != null || go.GetComponent<Container>() != null) return;
            Renderer[] all = go.GetComponentsInChildren<Renderer>(true);
            if (all.Length == 0) return;
            Bounds b = all[0].bounds;
            foreach (Renderer r in all) b.Encapsulate(r.bounds);
            Vector3 size = b.size;
            bool small = Mathf.Max(size.x, Mathf.Max(size.y, size.z)) <= propPickableMaxSize.Value;
            if (!small && !(StartsAny(name, propPrefixes.Value) && !name.StartsWith("Pickable_"))) return;
            // Particle renderers are left out here, because PartTick handles particle systems
            // separately.
            Renderer[] rs = all.Where(r => !(r is ParticleSystemRenderer)).ToArray();
            if (rs.Length == 0) return;
            props.Add(new PropRec { t = go.transform, rs = rs, disabledByUs = new bool[rs.Length] });
        }

        /// <summary>
        /// Records each particle system carrying the tag type, with its emission state at this
        /// moment. While active, the tag is destroyed so PartTick does the culling; while inactive,
        /// the tag stays until ReapplyAll removes it.
        /// </summary>
        static void RegisterParticles(GameObject go) {
            if (!partOn.Value || vpoTagType == null) return;
            foreach (Component tag in go.GetComponentsInChildren(vpoTagType, true)) {
                ParticleSystem ps = tag.GetComponent<ParticleSystem>();
                if (ps == null) continue;
                ParticleSystem.EmissionModule em = ps.emission;
                parts.Add(new PartRec { ps = ps, t = ps.transform, origEmit = em.enabled, origRate = em.rateOverTimeMultiplier });
                if (Active) {
                    UnityEngine.Object.Destroy(tag);
                    statTagsReplaced++;
                }
            }
        }

        /// <summary>
        /// Applies the layer=meters list. A changed setting first puts back the saved distances and
        /// forces a pass. Passes repeat every 2 s, or at once when the camera changes, in which
        /// case the new camera's distances are saved first.
        /// </summary>
        void LayerTick(Camera cam) {
            if (layerDirty) {
                layerDirty = false;
                nextLayer = 0f;
                if (layerCam != null && savedLayerCull != null) {
                    try { layerCam.layerCullDistances = (float[])savedLayerCull.Clone(); } catch {}
                }
            }
            if (!layerOn.Value) return;
            if (cam == layerCam && Time.unscaledTime < nextLayer) return;
            nextLayer = Time.unscaledTime + 2f;
            float[] dists = cam.layerCullDistances;
            if (cam != layerCam) {
                savedLayerCull = (float[])dists.Clone();
                layerCam = cam;
            }
            bool changed = false;
            foreach (string entry in layerSpec.Value.Split(',')) {
                string[] kv = entry.Split('=');
                if (kv.Length != 2) continue;
                int layer = LayerMask.NameToLayer(kv[0].Trim());
                float m;
                // Skips entries with an unknown layer name, a number that cannot be parsed, or a
                // value of zero or less. Invariant culture means "160.5" is read the same under
                // every locale.
                if (layer < 0 || !float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out m) || m <= 0f) continue;
                // With AllowRaise the listed value is set exactly; without it, the distance is
                // only lowered, with 0 counting as far clip. Example: current 140, listed 160:
                // raise on sets 160, off keeps 140; a current 0 becomes 160 either way.
                bool apply = layerRaise.Value ? dists[layer] != m : dists[layer] == 0f || dists[layer] > m;
                if (apply) {
                    dists[layer] = m;
                    changed = true;
                }
            }
            // The distances are written back to the camera only when some entry actually changed.
            if (changed) cam.layerCullDistances = dists;
        }

        /// <summary>
        /// Checks props in slices sized so the whole list is covered about every 0.5 s. A changed
        /// distance or hysteresis setting forces a full pass in a single frame.
        /// </summary>
        void PropTick(Vector3 cp) {
            if (!propOn.Value) {
                if (statPropCulledNow != 0)
                    foreach (PropRec p in props) if (p.culled) SetProp(p, false);
                return;
            }
            if (props.Count == 0) return;
            int budget = Mathf.Clamp(Mathf.CeilToInt(props.Count * Time.unscaledDeltaTime / 0.5f), 1, props.Count);
            if (propDirty) {
                propDirty = false;
                budget = props.Count;
            }
            // Hysteresis: a shown prop is hidden only beyond show + HideHysteresis, and a hidden
            // one reappears inside show. With show 100 and hysteresis 15, props hide past 115 and
            // return inside 100; a prop at 108 keeps whatever state it has.
            float show = Eff(Ad(propDist.Value, true), cmbProp.Value);
            float show2 = show * show;
            float hide = show + propHyst.Value;
            float hide2 = hide * hide;
            for (int i = 0; i < budget && props.Count > 0; i++) {
                if (propIdx >= props.Count) propIdx = 0;
                PropRec p = props[propIdx];
                // A destroyed prop is removed in place. The cursor stays put, so the following
                // record, now shifted into this slot, is checked next.
                if (p.t == null) {
                    if (p.culled) statPropCulledNow--;
                    props.RemoveAt(propIdx);
                } else {
                    float d2 = (p.t.position - cp).sqrMagnitude;
                    bool cull = p.culled ? d2 > show2 : d2 > hide2;
                    if (cull != p.culled) SetProp(p, cull);
                    propIdx++;
                }
            }
        }

        /// <summary>
        /// Callers pass only a state different from p.culled, because the culled counter moves by
        /// exactly one on each call.
        /// </summary>
        static void SetProp(PropRec p, bool cull) {
            for (int i = 0; i < p.rs.Length; i++) {
                Renderer r = p.rs[i];
                if (r == null) continue;
                if (cull) {
                    if (r.enabled) {
                        r.enabled = false;
                        p.disabledByUs[i] = true;
                    }
                } else if (p.disabledByUs[i]) {
                    r.enabled = true;
                    p.disabledByUs[i] = false;
                }
            }
            p.culled = cull;
            statPropCulledNow += cull ? 1 : -1;
        }

        /// <summary>
        /// Applies grass distance and density. A new ClutterSystem instance has its own values
        /// saved as originals and triggers a pass. While inactive or with the option off, the
        /// originals are put back. Values already within tolerance skip the costly rebuild.
        /// </summary>
        void GrassTick() {
            ClutterSystem cs = ClutterSystem.instance;
            if (cs == null) {
                grassApplied = false;
                grassFor = null;
                return;
            }
            if (cs != grassFor) {
                grassFor = cs;
                grassApplied = false;
                grassOrigDist = cs.m_distance;
                grassOrigScale = cs.m_amountScale;
                grassDirty = true;
            }
            bool want = Active && grassOn.Value;
            // GrassBoost's patches-per-frame follows the wanted state on every frame and drops to
            // 1 when not wanted.
            GrassBoost.perFrame = want ? grassPerFrame.Value : 1;
            if (!grassDirty && want == grassApplied) return;
            grassDirty = false;
            try {
                float dist = want ? grassDist.Value : grassOrigDist;
                float scale = want ? grassDensity.Value : grassOrigScale;
                if (Mathf.Abs(cs.m_distance - dist) > 0.01f || Mathf.Abs(cs.m_amountScale - scale) > 0.001f) {
                    cs.m_distance = dist;
                    cs.m_amountScale = scale;
                    GrassBoost.ForceRebuild(cs);
                    L("grass -> distance " + dist.ToString("0") + " m, density x" + scale.ToString("0.00") + (want ? "" : " (restored)"));
                }
                grassApplied = want;
            } catch (Exception ex) {
                L("grass apply failed: " + ex.Message);
                grassApplied = want;
            }
        }

        /// <summary>
        /// Every 2 s, or at once when nextVpoLod is zeroed, writes the reflected static far
        /// distance. The first value read is kept as the original, used when the override is 0 and
        /// restored while inactive. Errors are swallowed.
        /// </summary>
        void VpoLodTick() {
            if (Time.unscaledTime < nextVpoLod) return;
            nextVpoLod = Time.unscaledTime + 2f;
            if (!vpoLodLooked) {
                vpoLodLooked = true;
                Type t = AccessTools.TypeByName("VPO_WATER.Modules.ENGINE.SceneLODOptimizer");
                if (t != null) vpoLodField = AccessTools.Field(t, "FarDistance");
                L("VPO SceneLOD field " + (vpoLodField != null ? "found" : "not found"));
            }
            if (vpoLodField == null) return;
            try {
                float cur = (float)vpoLodField.GetValue(null);
                if (vpoLodOrig < 0f) vpoLodOrig = cur;
                float baseFar = lodFar.Value > 0f ? lodFar.Value : vpoLodOrig;
                // An auto-scaled value is rounded to the nearest 10 m: base 160 at scale 0.7 gives
                // 112, which becomes 110. At scale 1 the base is used unrounded.
                float want = Active ? (asFar < 0.999f ? Mathf.Round(baseFar * asFar / 10f) * 10f : baseFar) : vpoLodOrig;
                if (Mathf.Abs(cur - want) > 0.01f) {
                    vpoLodField.SetValue(null, want);
                    L("VPO Scene LOD far distance " + cur.ToString("0") + " -> " + want.ToString("0") + " m");
                }
            } catch {}
        }

        /// <summary>
        /// Emission culling over the recorded systems, covering the whole list about every 0.5 s.
        /// Systems on inactive objects are stepped over without any change.
        /// </summary>
        void PartTick(Vector3 cp) {
            if (!partOn.Value || parts.Count == 0) return;
            int budget = Mathf.Clamp(Mathf.CeilToInt(parts.Count * Time.unscaledDeltaTime / 0.5f), 1, parts.Count);
            float dist = Eff(Ad(partDist.Value, false), cmbPart.Value);
            float d2max = dist * dist;
            for (int i = 0; i < budget && parts.Count > 0; i++) {
                if (partIdx >= parts.Count) partIdx = 0;
                PartRec p = parts[partIdx];
                // Destroyed system: its counters are undone and it is removed in place; continue
                // skips the cursor step, so the shifted record comes next.
                if (p.ps == null) {
                    if (p.culled) statPartCulledNow--;
                    if (p.paused) statPartPausedNow--;
                    parts.RemoveAt(partIdx);
                    continue;
                }
                if (!p.t.gameObject.activeInHierarchy) {
                    partIdx++;
                    continue;
                }
                float d2 = (p.t.position - cp).sqrMagnitude;
                ParticleSystem.EmissionModule em = p.ps.emission;
                // Beyond the cull distance, emission is turned off. A system whose emission was
                // already off is not marked culled, so it is never re-enabled from here.
                if (d2 > d2max) {
                    if (em.enabled) {
                        em.enabled = false;
                        if (!p.culled) {
                            p.culled = true;
                            statPartCulledNow++;
                        }
                    }
                    // Pauses only looping systems that are playing and have no live particles
                    // left, so particles already emitted finish before the pause.
                    if (partPause.Value && !p.paused && p.culled && p.ps.isPlaying
                        && p.ps.main.loop && p.ps.particleCount == 0) {
                        p.ps.Pause(true);
                        p.paused = true;
                        statPartPausedNow++;
                    }
                } else {
                    // Back in range, a paused system resumes, and emission returns only if it was
                    // on at registration.
                    if (p.paused) {
                        if (p.ps.isPaused) p.ps.Play(true);
                        p.paused = false;
                        statPartPausedNow--;
                    }
                    if (p.culled) {
                        if (p.origEmit) em.enabled = true;
                        p.culled = false;
                        statPartCulledNow--;
                    }
                    // The rate falls with the squared-distance ratio. At half the cull distance,
                    // d2/d2max is 0.25, so the rate is orig × Lerp(1, 0.4, 0.25) = 0.85 × orig; at
                    // the edge it is 0.4 × orig.
                    if (partFalloff.Value && em.enabled && p.origRate > 0f)
                        em.rateOverTimeMultiplier = Mathf.Lerp(p.origRate, p.origRate * 0.4f, Mathf.Clamp01(d2 / d2max));
                }
                partIdx++;
            }
        }

        /// <summary>
        /// Scales lodBias by LodBiasMultiplier × asLod. The base is captured when scaling starts,
        /// and again whenever the current bias differs from the last value written, so a change by
        /// another writer becomes the new base. Example: base 2 at 0.8 gives 1.6. At a product of
        /// 1, the base is restored only if the bias still holds the applied value.
        /// </summary>
        void LodTick() {
            float mul = lodMul.Value * asLod;
            float cur = QualitySettings.lodBias;
            if (Mathf.Approximately(mul, 1f)) {
                if (baseBias > 0f) {
                    if (Mathf.Approximately(cur, appliedBias)) QualitySettings.lodBias = baseBias;
                    baseBias = appliedBias = -1f;
                }
                return;
            }
            if (baseBias < 0f || !Mathf.Approximately(cur, appliedBias)) baseBias = cur;
            float want = baseBias * mul;
            if (!Mathf.Approximately(cur, want)) {
                QualitySettings.lodBias = want;
                L("lodBias " + baseBias.ToString("0.###") + " x " + mul.ToString("0.##") + " -> " + want.ToString("0.###"));
            }
            appliedBias = want;
        }

        /// <summary>
        /// Frames are counted on every call. Once per second the average FPS is computed as frames
        /// ÷ seconds, and the counters are reset.
        /// </summary>
        void AutoTick() {
            asFrames++;
            asAccum += Time.unscaledDeltaTime;
            float t = Time.unscaledTime;
            if (t < asNext) return;
            asNext = t + 1f;
            float fps = asAccum > 0f ? asFrames / asAccum : 0f;
            asFrames = 0;
            asAccum = 0f;
            // When disabled or inactive, both scales return to 1 and a far-distance pass is forced
            // so the field follows.
            if (!asOn.Value || !Active) {
                if (asLod != 1f || asFar != 1f) {
                    asLod = asFar = 1f;
                    nextVpoLod = 0f;
                    L("AutoScale reset to 1.0 (" + (!asOn.Value ? "disabled" : "inactive") + ")");
                }
                asLowSince = asHighSince = -1f;
                return;
            }
            // With no player, or while loading, black or blocking, the timers and the smoothing
            // reset, so readings taken afterwards start fresh.
            if (Player.m_localPlayer == null || LoadingScreen() || HudBlack() || BlockingScreen()) {
                asLowSince = asHighSince = -1f;
                asEma = -1f;
                return;
            }
            // Exponential smoothing, new = 0.6 × old + 0.4 × sample; for example, 60 followed by
            // 30 gives 48.
            asEma = asEma < 0f ? fps : asEma * 0.6f + fps * 0.4f;
            // Below the target, both scales step down after HoldSec of low readings, clamped to
            // their minima. The timer restarts after each step, so each further step needs another
            // full hold.
            if (asEma < asFps.Value) {
                asHighSince = -1f;
                if (asLowSince < 0f) asLowSince = t;
                if (t - asLowSince >= asHold.Value && (asLod > asMinLod.Value + 0.001f || asFar > asMinFar.Value + 0.001f)) {
                    asLowSince = t;
                    asLod = Mathf.Max(asMinLod.Value, asLod - asDown.Value);
                    asFar = Mathf.Max(asMinFar.Value, asFar - asDown.Value);
                    nextVpoLod = 0f;
                    L("AutoScale DOWN fps=" + asEma.ToString("0.0") + " < " + asFps.Value.ToString("0") + ": lodScale=" + asLod.ToString("0.00") + " farScale=" + asFar.ToString("0.00"));
                }
            } else if (asEma >= asFps.Value * asMargin.Value) {
                asLowSince = -1f;
                if (asHighSince < 0f) asHighSince = t;
                if (t - asHighSince >= asRecHold.Value && (asLod < 0.999f || asFar < 0.999f)) {
                    asHighSince = t;
                    asLod = Mathf.Min(1f, asLod + asUp.Value);
                    asFar = Mathf.Min(1f, asFar + asUp.Value);
                    nextVpoLod = 0f;
                    L("AutoScale UP fps=" + asEma.ToString("0.0") + ": lodScale=" + asLod.ToString("0.00") + " farScale=" + asFar.ToString("0.00"));
                }
            } else {
                asLowSince = asHighSince = -1f;
            }
        }

        /// <summary>
        /// Falls back to 0.15 m/s when the entry is not bound.
        /// </summary>
        float MoveEps => gcMoveEps != null ? gcMoveEps.Value : 0.15f;

        /// <summary>
        /// Runs every frame. It first tracks natural GCs and the heap baseline, then
        /// blocking-screen duration, stillness and damage. After that come the warm-up step, the
        /// smart GC, and finally the menu or idle collection.
        /// </summary>
        void GcTick() {
            int count = GC.CollectionCount(0);
            // A change in the gen-0 count means a collection has run, and the heap after it
            // becomes the new baseline. The very first observation is not counted as natural, and
            // forced collections update gcCountSeen themselves so they are not counted either.
            if (count != gcCountSeen) {
                if (gcCountSeen != 0) naturalGcs += count - gcCountSeen;
                gcCountSeen = count;
                usedAfterGc = GC.GetTotalMemory(false);
            }
            if (!I.master.Value || abOff) return;
            float t = Time.unscaledTime;
            bool blocking = BlockingScreen();
            if (blocking) {
                if (menuOpenedAt < 0f) menuOpenedAt = t;
            } else menuOpenedAt = -1f;
            Player pl = Player.m_localPlayer;
            if (pl != null) {
                Vector3 pos = pl.transform.position;
                // Moving more than 0.2 m from the last position (0.04 squared), or a horizontal
                // speed above MoveEpsilon, restarts the stillness clock.
                if ((pos - lastPos).sqrMagnitude > 0.04f) {
                    lastPos = pos;
                    stillSince = t;
                }
                try {
                    Vector3 v = pl.GetVelocity();
                    float eps = MoveEps;
                    if (v.x * v.x + v.z * v.z > eps * eps) stillSince = t;
                } catch {}
            }
            if (pl != null) {
                float hp = pl.GetHealth();
                if (hp < lastHp - 0.01f) lastHitAt = t;
                lastHp = hp;
            }
            WarmTick();
            // A smart GC on this frame ends the tick, so at most one forced collection runs per
            // frame. Both paths share lastGcForced, so each gap counts from either kind.
            if (SmartGcTick(t, pl)) return;
            if (t - lastGcForced < gcMinGapSec.Value) return;
            long grown = GC.GetTotalMemory(false) - usedAfterGc;
            // HeadroomMB is converted to bytes; 96 MB is 100663296.
            if (grown < (long)(gcHeadroomMB.Value * 1048576f)) return;
            string why = null;
            // The menu reason takes priority over idle. If reading the velocity throws, the player
            // counts as moving and no idle collection runs.
            if (gcMenuOn.Value && blocking && t - menuOpenedAt >= gcMenuMinOpen.Value) {
                why = "menu:" + blockingWhy;
            } else if (gcIdleOn.Value && pl != null && t - stillSince > gcIdleSec.Value && !pl.InAttack() && pl.IsOnGround()) {
                bool moving;
                try {
                    Vector3 v = pl.GetVelocity();
                    float eps = MoveEps;
                    moving = v.x * v.x + v.z * v.z > eps * eps;
                } catch { moving = true; }
                if (!moving) why = "idle";
            }
            if (why == null) return;
            Stopwatch sw = Stopwatch.StartNew();
            GC.Collect();
            sw.Stop();
            lastGcForced = t;
            gcCountSeen = GC.CollectionCount(0);
            usedAfterGc = GC.GetTotalMemory(false);
            if (why.StartsWith("menu")) forcedMenu++; else forcedIdle++;
            L("GC forced (" + why + ") grown=" + (grown >> 20) + "MB took=" + sw.ElapsedMilliseconds + "ms heapAfter=" + (usedAfterGc >> 20) + "MB");
        }

        /// <summary>
        /// The player's own state is checked first. The creature scan runs at most every 0.5 s and
        /// caches its result; players, tamed and dead characters are ignored. An exception during
        /// the scan counts as combat, which blocks the collection.
        /// </summary>
        bool InCombat(Player pl, float t) {
            if (pl.InAttack() || pl.IsBlocking() || t - lastHitAt < 10f) return true;
            if (t < nextCombatScan) return combatCached;
            nextCombatScan = t + 0.5f;
            combatCached = false;
            try {
                float r2 = gcSmartCombatRange.Value * gcSmartCombatRange.Value;
                Vector3 pos = pl.transform.position;
                foreach (Character c in Character.GetAllCharacters()) {
                    if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead()) continue;
                    if ((c.transform.position - pos).sqrMagnitude > r2) continue;
                    BaseAI ai = c.GetBaseAI();
                    if (ai != null && ai.IsAlerted()) {
                        combatCached = true;
                        break;
                    }
                }
            } catch {
                combatCached = true;
            }
            return combatCached;
        }

        /// <summary>
        /// UI-open timing is tracked before any early exit, so uiOpenedAt is already right if the
        /// option is turned on later. Checks go cheapest first: loading, gap since any forced GC,
        /// heap growth, movement, attack, block; the combat scan comes last. Returns true only
        /// after collecting.
        /// </summary>
        bool SmartGcTick(float t, Player pl) {
            bool ui = false;
            try {
                ui = (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) || InventoryGui.IsVisible();
            } catch {}
            if (ui) {
                if (uiOpenedAt < 0f) uiOpenedAt = t;
            } else uiOpenedAt = -1f;
            if (!gcSmartOn.Value || pl == null || LoadingScreen()) return false;
            if (t - lastGcForced < gcSmartGapSec.Value) return false;
            long grown = GC.GetTotalMemory(false) - usedAfterGc;
            if (grown < (long)(gcSmartHeadroomMB.Value * 1048576f)) return false;
            bool moving;
            try {
                Vector3 v = pl.GetVelocity();
                float eps = MoveEps;
                moving = v.x * v.x + v.z * v.z > eps * eps;
            } catch { moving = true; }
            if (moving || pl.InAttack() || pl.IsBlocking()) return false;
            string why = null;
            // The idle reason needs IdleSec of stillness while on the ground and not attached.
            // Otherwise the large map or inventory must have been open for at least
            // MenuMinOpenSec.
            if (t - stillSince >= gcSmartIdleSec.Value && pl.IsOnGround() && !pl.IsAttached())
                why = "smartIdle";
            else if (gcSmartUi.Value && ui && t - uiOpenedAt >= gcMenuMinOpen.Value)
                why = "smartUi";
            if (why == null || InCombat(pl, t)) return false;
            Stopwatch sw = Stopwatch.StartNew();
            GC.Collect();
            sw.Stop();
            lastGcForced = t;
            gcCountSeen = GC.CollectionCount(0);
            usedAfterGc = GC.GetTotalMemory(false);
            forcedSmart++;
            L("GC forced (" + why + ") grown=" + (grown >> 20) + "MB took=" + sw.ElapsedMilliseconds + "ms heapAfter=" + (usedAfterGc >> 20) + "MB");
            return true;
        }

        /// <summary>
        /// True when the HUD loading screen is active with alpha of at least 0.99, meaning fully
        /// opaque.
        /// </summary>
        static bool HudBlack() {
            Hud hud = Hud.instance;
            return hud != null && hud.m_loadingScreen != null && hud.m_loadingScreen.gameObject.activeInHierarchy && hud.m_loadingScreen.alpha >= 0.99f;
        }

        /// <summary>
        /// One-time warm-up that advances across frames. With SpreadOverFrames, each call does one
        /// step and returns: map, inventory preload (one or two frames), optional GC, then the
        /// final canvas pass. Without it, everything runs in one call. Behind an opaque screen it
        /// starts at once; otherwise it waits the fallback delay after the player is first seen and
        /// for a quiet moment.
        /// </summary>
        void WarmTick() {
            if (!warmOn.Value && !invPreOn.Value) return;
            if (warmDone) return;
            Player pl = Player.m_localPlayer;
            if (pl == null || Game.instance == null) {
                // With no player, the spawn clock resets, so the fallback delay counts from the
                // next time a player appears.
                playerSeenAt = -1f;
                return;
            }
            Minimap map = Minimap.instance;
            InventoryGui inv = InventoryGui.instance;
            if (inv == null) return;
            float t = Time.unscaledTime;
            if (playerSeenAt < 0f) playerSeenAt = t;
            bool black = HudBlack();
            if (!black) {
                if (t - playerSeenAt < invPreFallbackSec.Value) return;
                if (InventoryGui.IsVisible() || pl.IsDead() || pl.IsTeleporting() || InCombat(pl, t)) return;
            }
            bool spread = warmSpread.Value;
            string when = black ? "behind loading screen" : "fallback " + (t - playerSeenAt).ToString("0.0") + "s after spawn";
            Stopwatch sw = Stopwatch.StartNew();
            if (!warmed) {
                warmed = true;
                string what = "";
                if (warmOn.Value) {
                    try {
                        // The map root is activated only if it is inactive and the map is not
                        // already large. finally deactivates it even if the canvas update throws.
                        if (map != null && map.m_largeRoot != null && !map.m_largeRoot.activeSelf && map.m_mode != Minimap.MapMode.Large) {
                            map.m_largeRoot.SetActive(true);
                            try { Canvas.ForceUpdateCanvases(); }
                            finally { map.m_largeRoot.SetActive(false); }
                            what = "map";
                        }
                    } catch (Exception ex) { what = "map FAILED " + ex.Message; }
                }
                if (spread) {
                    L("UI warm-up step 1/3 (" + when + "): " + (what == "" ? "map skipped" : what) + " " + sw.ElapsedMilliseconds + "ms");
                    return;
                }
                warmWhat = warmWhat + what + " ";
            }
            if (invPreOn.Value && !invPreloaded) {
                // When split, InvPreload.Run is called with 1 on one frame and with 2 on the next;
                // otherwise there is a single call with 0.
                if (spread && invPreSplit.Value) {
                    if (!invShowDone) {
                        invShowDone = true;
                        L("UI warm-up step 2b (" + when + "): " + InvPreload.Run(inv, pl, invPreCraft.Value, 1));
                        return;
                    }
                    invPreloaded = true;
                    L("UI warm-up step 2c (" + when + "): " + InvPreload.Run(inv, pl, invPreCraft.Value, 2));
                    return;
                }
                invPreloaded = true;
                string res = InvPreload.Run(inv, pl, invPreCraft.Value, 0);
                if (spread) {
                    L("UI warm-up step 2/3 (" + when + "): " + res + " " + sw.ElapsedMilliseconds + "ms");
                    return;
                }
                warmWhat += res;
            }
            // Tried once only: preGcDone is set before black is checked, so a visible screen skips
            // this GC for good.
            if (spread && invPreOn.Value && invPrePreGc.Value && !preGcDone) {
                preGcDone = true;
                if (black) {
                    long before = GC.GetTotalMemory(false) >> 20;
                    GC.Collect();
                    L("UI warm-up step 2d (" + when + "): post-preload GC heap " + before + "->" + (GC.GetTotalMemory(false) >> 20) + "MB " + sw.ElapsedMilliseconds + "ms");
                    return;
                }
            }
            warmDone = true;
            // The final canvas pass always runs without spreading. With spreading, it runs only
            // behind an opaque screen.
            if (!spread || black) {
                try {
                    Canvas.ForceUpdateCanvases();
                    warmWhat += " canvases";
                } catch (Exception ex) {
                    warmWhat = warmWhat + " canvases FAILED " + ex.Message;
                }
            } else {
                warmWhat += " (final canvas pass skipped: screen visible)";
            }
            sw.Stop();
            L("UI warm-up " + (spread ? "step 3/3" : "after spawn") + " (" + when + "): " + warmWhat + " took=" + sw.ElapsedMilliseconds + "ms");
        }

        /// <summary>
        /// True for the pause menu, a paused game, or a loading screen as judged by CleanupLoading.
        /// Any exception counts as not blocking.
        /// </summary>
        internal static bool BlockingScreen() {
            try {
                if (Menu.IsVisible()) { blockingWhy = "pauseMenu"; return true; }
                if (Game.IsPaused()) { blockingWhy = "paused"; return true; }
                if (CleanupLoading()) { blockingWhy = "loading"; return true; }
            } catch {}
            return false;
        }

        /// <summary>
        /// With the death-screen option off, a dead player does not count here, although
        /// LoadingScreen would return true. With no network or game instance it returns false.
        /// </summary>
        internal static bool CleanupLoading() {
            if (deathLoad == null || deathLoad.Value) return LoadingScreen();
            if (ZNet.instance == null || Game.instance == null) return false;
            Player pl = Player.m_localPlayer;
            if (pl != null && pl.IsDead()) return false;
            return LoadingScreen();
        }

        /// <summary>
        /// Outside a world (no ZNet or Game) this is false. In a world, a missing, teleporting or
        /// dead player counts as loading; otherwise it needs the opaque HUD loading screen.
        /// </summary>
        internal static bool LoadingScreen() {
            if (ZNet.instance == null || Game.instance == null) return false;
            Player pl = Player.m_localPlayer;
            if (pl == null || pl.IsTeleporting() || pl.IsDead()) return true;
            Hud hud = Hud.instance;
            return hud != null && hud.m_loadingScreen != null && hud.m_loadingScreen.gameObject.activeInHierarchy && hud.m_loadingScreen.alpha >= 0.99f;
        }

        /// <summary>
        /// Undoes all trims in one frame. Particles get their emission back and the tag re-added.
        /// The layer camera is cleared, so the next active LayerTick saves its distances again.
        /// lodBias is restored only if nobody changed it since; auto-scale resets and a
        /// far-distance pass is forced. Grass reverts through GrassTick.
        /// </summary>
        void RestoreAll() {
            foreach (ShadowRec s in shadowRecs)
                if (s.r != null) s.r.shadowCastingMode = s.mode;
            foreach (PropRec p in props)
                if (p.culled) SetProp(p, false);
            RestoreTrees();
            foreach (PartRec p in parts) {
                if (p.ps == null) continue;
                if (p.paused && p.ps.isPaused) p.ps.Play(true);
                ParticleSystem.EmissionModule em = p.ps.emission;
                em.enabled = p.origEmit;
                if (p.origRate > 0f) em.rateOverTimeMultiplier = p.origRate;
                p.paused = p.culled = false;
                if (vpoTagType != null && p.ps.GetComponent(vpoTagType) == null)
                    p.ps.gameObject.AddComponent(vpoTagType);
            }
            // Particle counters are zeroed outright, since every system was just reset.
            statPartCulledNow = statPartPausedNow = 0;
            if (layerCam != null && savedLayerCull != null) layerCam.layerCullDistances = savedLayerCull;
            layerCam = null;
            if (baseBias > 0f) {
                if (Mathf.Approximately(QualitySettings.lodBias, appliedBias)) QualitySettings.lodBias = baseBias;
                baseBias = appliedBias = -1f;
            }
            asLod = asFar = 1f;
            nextVpoLod = 0f;
        }

        /// <summary>
        /// Only the recorded shadows and the tags are handled here. Trees, props, particles, layers
        /// and LOD are applied again by their own ticks on the following frames.
        /// </summary>
        void ReapplyAll() {
            foreach (ShadowRec s in shadowRecs)
                if (s.r != null && shadowsOn.Value) s.r.shadowCastingMode = ShadowCastingMode.Off;
            if (vpoTagType != null && partOn.Value) {
                foreach (PartRec p in parts) {
                    if (p.ps == null) continue;
                    Component tag = p.ps.GetComponent(vpoTagType);
                    if (tag != null) UnityEngine.Object.Destroy(tag);
                }
            }
        }

        /// <summary>
        /// Read-only views of the adaptive settings, for use by other classes.
        /// </summary>
        internal static float adLowV => adLow.Value;
        internal static float adHighV => adHigh.Value;
        internal static float adStrV => adStr.Value;
        internal static float adLenV => adLen.Value;
        internal static float adAggV => adAgg.Value;
        internal static float adShiftV => adShift.Value;

        internal static void AdLog(string m) {
            try { I.Logger.LogInfo(m); } catch {}
        }

        /// <summary>
        /// Destroyed shadow records are pruned first, so the count reflects live renderers.
        /// </summary>
        void Stats() {
            shadowRecs.RemoveAll(s => s.r == null);
            L(string.Format("STATS active={0} shadowsOffTracked={1} trees={2} treesShadowTrimmed={3} treeCastersTrimmed={4} props={5} propsCulled={6} particleSys={7} culled={8} paused={9} vpoTagsReplaced={10} | GC natural={11} forcedMenu={12} forcedIdle={13} forcedSmart={14} vpoUnloads deferred={15} ranLater={16} allowed={17} | itemSnap snaps={18} supported={19} | lootStack runs={20} drops={21} heap={22}MB lodBias={23}",
                Active, shadowRecs.Count, trees.Count, statTreesTrimmed, statTreeTrimmedCasters, props.Count, statPropCulledNow, parts.Count, statPartCulledNow, statPartPausedNow, statTagsReplaced,
                naturalGcs, forcedMenu, forcedIdle, forcedSmart, VpoUnload.deferred, VpoUnload.ranLater, VpoUnload.allowed,
                ItemSnap.snaps, ItemSnap.supported, LootStack.runs, LootStack.lastCount, GC.GetTotalMemory(false) >> 20, QualitySettings.lodBias));
        }

        /// <summary>
        /// Walks every renderer in the scene, the costly part, and counts only enabled renderers on
        /// active objects. Each is grouped under the nearest ZNetView object's name without
        /// "(Clone)", or else under its root name in angle brackets. Counter slots are 0 renderers,
        /// 1 shadow casters, 2 visible, 3 playing particle systems.
        /// </summary>
        void Census() {
            Stopwatch sw = Stopwatch.StartNew();
            Renderer[] all = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);
            Dictionary<string, int[]> byPrefab = new Dictionary<string, int[]>();
            Dictionary<int, int> byLayer = new Dictionary<int, int>();
            int casters = 0, enabledCount = 0;
            foreach (Renderer r in all) {
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                enabledCount++;
                int layer = r.gameObject.layer;
                int n;
                byLayer.TryGetValue(layer, out n);
                byLayer[layer] = n + 1;
                ZNetView nv = r.GetComponentInParent<ZNetView>();
                string key = nv != null ? nv.gameObject.name.Replace("(Clone)", "") : "<" + r.transform.root.name.Replace("(Clone)", "") + ">";
                int[] c;
                if (!byPrefab.TryGetValue(key, out c)) byPrefab[key] = c = new int[4];
                c[0]++;
                if (r.shadowCastingMode != ShadowCastingMode.Off) {
                    c[1]++;
                    casters++;
                }
                if (r.isVisible) c[2]++;
                if (r is ParticleSystemRenderer) {
                    ParticleSystem ps = r.GetComponent<ParticleSystem>();
                    if (ps != null && ps.isPlaying) c[3]++;
                }
            }
            sw.Stop();
            L(string.Format("CENSUS enabled renderers={0} shadowcasting={1} treeShadowCastersTrimmed={2} (trees {3}/{4} beyond {5:0}m, on={6}) took={7}ms; layers: ",
                    enabledCount, casters, statTreeTrimmedCasters, statTreesTrimmed, trees.Count, treeDist.Value, treeOn.Value && Active, sw.ElapsedMilliseconds)
                + string.Join(", ", byLayer.OrderByDescending(x => x.Value).Select(x => LayerMask.LayerToName(x.Key) + "=" + x.Value)));
            L("  top by renderers [rend/shadow/visible/psPlaying]: " + string.Join(" | ",
                byPrefab.OrderByDescending(x => x.Value[0]).Take(25).Select(x => string.Format("{0} {1}/{2}/{3}/{4}", x.Key, x.Value[0], x.Value[1], x.Value[2], x.Value[3]))));
            L("  top by shadowcasters: " + string.Join(" | ",
                byPrefab.OrderByDescending(x => x.Value[1]).Take(15).Select(x => string.Format("{0} {1}", x.Key, x.Value[1]))));
            L("  top by particle systems: " + string.Join(" | ",
                byPrefab.OrderByDescending(x => x.Value[3]).Take(15).Select(x => string.Format("{0} {1}", x.Key, x.Value[3]))));
        }

        /// <summary>
        /// Starts true so the first ClutterSystem seen is applied.
        /// </summary>
        bool grassDirty = true;

        /// <summary>
        /// -1 means the far distance has not been read yet.
        /// </summary>
        float vpoLodOrig = -1f;

        // 1.6.0: grass
        float grassOrigDist = -1f, grassOrigScale = -1f;
        bool grassApplied;
        ClutterSystem grassFor;

        float origLodBias = -1f;

        /// <summary>
        /// -1 means no lodBias scaling is currently applied.
        /// </summary>
        float baseBias = -1f, appliedBias = -1f;

        /// <summary>
        /// -1 means no smoothed sample yet, or that timer is not running.
        /// </summary>
        float asEma = -1f, asLowSince = -1f, asHighSince = -1f;
        float nextCensus = 900f;
        /// <summary>
        /// Starts far in the past so the gap checks pass from the first frame.
        /// </summary>
        float lastGcForced = -999f;
        /// <summary>
        /// -1 while no blocking screen is up.
        /// </summary>
        float menuOpenedAt = -1f;
        /// <summary>
        /// Starts far in the past so InCombat does not see a recent hit at startup.
        /// </summary>
        float lastHitAt = -999f;
        /// <summary>
        /// -1 while neither the large map nor the inventory is open.
        /// </summary>
        float uiOpenedAt = -1f;
        /// <summary>
        /// Collects the step results for the single log line written when not spreading.
        /// </summary>
        string warmWhat = "";
        /// <summary>
        /// -1 until a player is seen; WarmTick measures the fallback delay from this.
        /// </summary>
        float playerSeenAt = -1f;
    }
}
