/*
 * Turns one 0–100 slider into concrete values for many other settings held in the same BepInEx
 * config file. Bind registers the slider entries and hooks the slider's change event, which only
 * records a deadline. Tick must be polled repeatedly; once the slider has rested 0.6 s it calls
 * Apply. Apply interpolates each table row between three endpoints, builds the layer-cull string,
 * optionally writes the SB budget rows under a prefixed section, raises three Smart GC values to
 * minimums, saves the file and records a summary. Describe works on its own and swaps in the
 * hand-written descriptions for matching keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace RenderTrim
{
    // Master one-step setup slider. One value (0..100) drives the whole look/speed
    // balance: every listed setting is interpolated between a PERFORMANCE endpoint (0),
    // a BALANCED endpoint (50) and a QUALITY endpoint (100).
    internal static class Preset
    {
        /// <summary>
        /// Moving this only schedules an apply through the SettingChanged handler in Bind; the
        /// actual rewrite of other entries happens later in Tick.
        /// </summary>
        internal static ConfigEntry<int> preset;      // 0..100 (bracket "0. Quick Setup").
        /// <summary>
        /// Read at apply time, not at bind time. When false, the SB rows are left alone and the log
        /// line reports "SpawnBudget off".
        /// </summary>
        internal static ConfigEntry<bool> driveSb;    // also set SpawnBudget's per-frame budgets.
        /// <summary>
        /// Overwritten by every Apply with the value, its side label and a local time stamp; it is
        /// tagged ReadOnly, so the settings manager shows it without letting it be edited.
        /// </summary>
        internal static ConfigEntry<string> lastApplied; // info only.

        // ---- interpolation tables ----
        // Endpoints: [0]=PERFORMANCE, [1]=BALANCED, [2]=QUALITY. Slider 50 reproduces
        // the middle column exactly.
        // [section, key, perfValue, baseValue, qualValue]
        internal static readonly object[][] RT = new object[][]
        {
            // ---- (a) shadows ----
            new object[] { "1b. Tree Shadows", "TreeShadowDistance", 45f, 70f, 120f },
            new object[] { "1. Shadows", "SmallShadowMaxSize", 1.2f, 0.8f, 0.4f },
            // ---- (b) small-prop cull ----
            new object[] { "3. Small Prop Cull", "Distance", 70f, 100f, 150f },
            // ---- (c) grass ----
            new object[] { "3b. Grass", "Distance", 35f, 50f, 80f },
            new object[] { "3b. Grass", "DensityScale", 0.8f, 1.0f, 1.0f },
            new object[] { "3b. Grass", "FullRebuildPatchesPerFrame", 4f, 8f, 16f },
            // ---- (d) distant terrain ----
            new object[] { "14. Distant Terrain", "TilesPerFrame", 2f, 3f, 9f },
            // ---- (e) travel-prefetch zone centres ----
            new object[] { "15. Teleport Terrain Prefetch", "MaxZones", 4f, 6f, 7f },
            // ---- scene LOD far distance ----
            new object[] { "3c. VPO Scene LOD", "FarDistanceOverride", 120f, 160f, 220f },
            // ---- other visual endpoints ----
            new object[] { "4. Particles", "CullDistance", 55f, 80f, 120f },
            // ---- (f) combat endpoints ----
            new object[] { "Combat Mode", "PropDistance", 45f, 60f, 90f },
            new object[] { "Combat Mode", "TreeShadowDistance", 35f, 45f, 70f },
            new object[] { "Combat Mode", "ParticleCullDistance", 40f, 50f, 80f },
            // ---- (g) Adaptive load-aware tier lenient/aggressive ranges ----
            new object[] { "Adaptive", "LenientRange", 100f, 120f, 160f },
            new object[] { "Adaptive", "AggressiveRange", 50f, 60f, 90f },
            new object[] { "Adaptive", "Strength", 1.0f, 1.0f, 0.6f },
            // ---- others ----
            new object[] { "6. LOD", "LodBiasMultiplier", 0.85f, 1.0f, 1.25f },
            new object[] { "6b. Auto Scale", "TargetFps", 50f, 45f, 40f },
            new object[] { "6b. Auto Scale", "MinLodBiasScale", 0.5f, 0.6f, 0.8f },
            new object[] { "6b. Auto Scale", "MinFarDistanceScale", 0.6f, 0.7f, 0.85f },
        };

        // Layer cull distances for Default_small, item, effect, piece_nonsolid.
        internal static readonly float[][] LAYERS = new float[][]
        {
            new float[] { 110f, 70f, 70f, 110f },    // PERFORMANCE
            new float[] { 160f, 100f, 100f, 160f },  // BALANCED
            new float[] { 220f, 140f, 140f, 220f },  // QUALITY
        };

        // (h) SpawnBudget budgets [section, key, perf, base, qual].
        internal static readonly object[][] SB = new object[][]
        {
            new object[] { "General", "BudgetMs", 4f, 5f, 8f },
            new object[] { "Adaptive", "LenientBudgetMs", 4f, 5f, 8f },
            new object[] { "Adaptive", "AggressiveBudgetMs", 3f, 4f, 6f },
            new object[] { "Combat Mode", "CombatBudgetMs", 2f, 3f, 5f },
            new object[] { "Heightmap", "HeightmapBudgetMs", 3f, 4f, 6f },
            new object[] { "Heightmap", "CombinedFrameBudgetMs", 4f, 5f, 8f },
            new object[] { "Locations", "LocationDeferIfFrameOverMs", 12f, 15f, 20f },
            new object[] { "Locations", "SoftCapBudgetMs", 4f, 5f, 8f },
            new object[] { "Locations", "HeavyLocationTransforms", 80f, 100f, 150f },
            new object[] { "Dungeon", "RoomBudgetMs", 4f, 5f, 8f },
            new object[] { "Dungeon", "SoftEntryWallMs", 14f, 18f, 22f },
            new object[] { "General", "DistantMaxPerFrame", 4f, 10f, 20f },
            new object[] { "General", "NearBacklogThreshold", 20f, 40f, 80f },
            new object[] { "World Budget", "BudgetMs", 4f, 5f, 8f },
            new object[] { "Cleanup", "RemovalsPerFrame", 150f, 250f, 500f },
            new object[] { "Slim Location Models", "WorkMsPerFrame", 1.5f, 2f, 3f },
        };

        // Hand-written descriptions for the config keys (so each .cfg row reads well).
        private static readonly Dictionary<string, string> D = new Dictionary<string, string>
        {
            { "0. General|Enabled", "Master switch. Off = RenderTrim does nothing." },
            { "0. General|ABToggleKey", "Key combo to switch all of RenderTrim off/on while playing, to compare. Each switch is written to RenderTrim.log." },
            { "0. General|StatsIntervalSec", "How often (seconds) a status line is written to BepInEx\\RenderTrim.log." },
            { "0. General|PrefabCensusOn", "Diagnostics: every so often list which objects cost the most to draw. Causes a small stutter each time; leave off." },
            { "0. General|PrefabCensusIntervalSec", "Seconds between those diagnostic lists (minimum 900)." },
            { "1. Shadows|SmallShadowsOff", "Small world objects (stones, cups, small props) stop casting shadows. Barely visible, saves GPU time." },
            { "1. Shadows|SmallShadowMaxSize", "Objects smaller than this (meters) count as small. Bigger number = more objects lose their shadow." },
            { "1. Shadows|SkipPrefabPrefixes", "Object names (start of name, comma separated) that always keep their shadow." },
            { "1b. Tree Shadows|TreeShadowTrim", "Trees far away stop casting shadows; they get them back when you come closer." },
            { "1b. Tree Shadows|TreeShadowDistance", "Trees further than this (meters) have no shadow. Higher = nicer, costs more FPS." },
            { "1b. Tree Shadows|TreePrefixes", "Which object names count as trees for the setting above." },
            { "2. Layer Cull|Enabled", "Hide certain kinds of things (bushes and small rocks, dropped items, effects, decorations) beyond set distances." },
            { "2. Layer Cull|Distances", "Distance in meters per kind: Default_small = bushes/small rocks, item = dropped items, effect = effects, piece_nonsolid = decorations. Higher = less pop-in, more FPS cost." },
            { "2. Layer Cull|AllowRaise", "Use exactly these distances even if another mod set them shorter." },
            { "3. Small Prop Cull|Enabled", "Hide small decorative props (ferns, bushes, pickables) far away. Only the look is hidden; nothing is removed from the world." },
            { "3. Small Prop Cull|Distance", "Props further than this (meters) are hidden. Higher = less pop-in, more FPS cost." },
            { "3. Small Prop Cull|HideHysteresis", "Extra meters before a visible prop is hidden again, so props don't flicker at the edge." },
            { "3. Small Prop Cull|PickableMaxSize", "Pickables (berries, mushrooms...) up to this size (meters) count as small props." },
            { "3. Small Prop Cull|ExtraPrefixes", "Extra object names (start of name, comma separated) to treat as small props." },
            { "3b. Grass|Override", "Let RenderTrim set grass distance and density." },
            { "3b. Grass|Distance", "How far grass is drawn (meters). Higher = nicer, more FPS cost." },
            { "3b. Grass|DensityScale", "Grass thickness. 1 = normal, lower = thinner and faster." },
            { "3b. Grass|PatchesPerFrame", "How many grass patches are built per frame. Lower = smoother while running, grass fills in a bit later." },
            { "3c. VPO Scene LOD|FarDistanceOverride", "How far (meters) the optimizer mod keeps objects in full detail. Higher = less pop-in, more FPS cost." },
            { "Combat Mode|Enabled", "During fights, temporarily draw less far-away detail so the fight stays smooth. Close range is never touched." },
            { "Combat Mode|DetectRange", "An alerted enemy within this many meters counts as a fight." },
            { "Combat Mode|ExitDelaySec", "Seconds without fighting before normal distances come back." },
            { "Combat Mode|EaseSec", "Seconds to fade between normal and combat distances (no sudden jumps)." },
            { "Combat Mode|PropDistance", "Small-prop distance (meters) during fights." },
            { "Combat Mode|TreeShadowDistance", "Tree-shadow distance (meters) during fights." },
            { "Combat Mode|ParticleCullDistance", "Particle-effect distance (meters) during fights." },
            { "Combat Mode|NeverHideWithin", "Nothing within this many meters of you is ever hidden, fight or not." },
            { "Adaptive|Enabled", "When the game is busy (lots loading, low FPS), gently shorten the prop distance; lengthen it again when things calm down." },
            { "Adaptive|LenientRange", "Prop distance (meters) when the game is relaxed." },
            { "Adaptive|AggressiveRange", "Prop distance (meters) when the game is under heavy load." },
            { "Adaptive|LowPressure", "Load level (0-1) at or below which the relaxed distance is used." },
            { "Adaptive|HighPressure", "Load level (0-1) at or above which the heavy-load distance is used." },
            { "Adaptive|Strength", "How far toward the heavy-load distance it may go (0 = never, 1 = all the way)." },
            { "Adaptive|ShiftSec", "Seconds to fade between distances." },
            { "Adaptive|ShowOverlay", "Show a small on-screen readout of the current load level." },
            { "4. Particles|ReplaceVpoParticleTags", "Use RenderTrim's particle distance instead of the optimizer mod's." },
            { "4. Particles|CullDistance", "Particle effects (fire, smoke, sparkles) further than this (meters) stop. Higher = nicer, more FPS cost." },
            { "4. Particles|RateFalloff", "Far particle effects emit fewer particles before they stop completely." },
            { "4. Particles|PauseCulledLooping", "Pause looping effects that are out of range instead of letting them run unseen." },
            { "5. GC|CollectInMenus", "Clean up memory while a menu is open, so the game does it less often during play (each clean-up is a short freeze)." },
            { "5. GC|MenuMinOpenSec", "Menu must be open this long (seconds) before a clean-up." },
            { "5. GC|HeadroomMB", "Only clean up if at least this much memory (MB) has piled up (default 128)." },
            { "5. GC|LogEveryGc", "Write a line to RenderTrim.log for every memory clean-up, also the ones the game runs on its own, with how long the frame took." },
            { "5. GC|MinGapSec", "Minimum seconds between clean-ups." },
            { "5. GC|CollectWhenIdle", "Also clean up when you stand still (see Smart GC for the better version)." },
            { "5. GC|IdleSec", "Seconds standing still for the setting above." },
            { "5b. Smart GC|Enabled", "Clean up memory only when you have been truly still (not walking, not fighting). Needs heap growth above HeadroomMB and MinGapSec spacing. Never while moving. Loading-screen clean-ups are separate. Off = no smart clean-ups during play." },
            { "5b. Smart GC|IdleSec", "Seconds of genuine stillness before a clean-up may run (default 20). Never during move/combat. The Quick Setup slider never lowers this below 20." },
            { "5b. Smart GC|MinGapSec", "Minimum seconds between these clean-ups (default 120). Higher = fewer freezes while exploring. Quick Setup never goes below 120." },
            { "5b. Smart GC|HeadroomMB", "Only clean up if at least this much memory (MB) has piled up since the last one (default 96). Quick Setup never goes below 64." },
            { "5b. Smart GC|CombatRange", "Never clean up with an alerted enemy within this many meters." },
            { "5b. Smart GC|AllowInMapOrInventory", "Also clean up while the map or inventory is open (still not while moving or fighting)." },
            { "5b. Smart GC|MoveEpsilon", "Horizontal speed (m/s) above this counts as moving — clean-up never runs while you are moving." },
            { "6. LOD|LodBiasMultiplier", "Detail level of objects at a distance. Above 1 = more detail further out (less pop-in, more FPS cost); below 1 = faster." },
            { "6b. Auto Scale|Enabled", "If FPS drops below TargetFps, lower far detail a little until it recovers; raise it again afterwards." },
            { "6b. Auto Scale|TargetFps", "FPS to aim for. Higher = detail is lowered sooner." },
            { "6b. Auto Scale|MinLodBiasScale", "Lowest far-detail level Auto Scale may go to (1 = never lower)." },
            { "6b. Auto Scale|MinFarDistanceScale", "Shortest view range Auto Scale may go to (1 = never shorter)." },
            { "6b. Auto Scale|StepDown", "How much it lowers per step." },
            { "6b. Auto Scale|StepUp", "How much it raises per step." },
            { "6b. Auto Scale|HoldSec", "Seconds FPS must be low before lowering." },
            { "6b. Auto Scale|RecoverHoldSec", "Seconds FPS must be good before raising." },
            { "6b. Auto Scale|RecoverFpsMargin", "FPS must be this much above target (1.15 = 15%) before raising." },
            { "7. VPO Unload|DeferVpoAssetUnload", "Delay the optimizer mod's memory unloading to loading screens instead of during play (it causes a freeze)." },
            { "7. VPO Unload|RunInPauseMenu", "Also allow that unloading while the pause menu is open." },
            { "7. VPO Unload|DeathScreenCountsAsLoading", "Treat the death screen as a loading screen for the setting above." },
            { "7. VPO Unload|TeleportGraceSec", "Seconds after a teleport during which unloading still counts as 'loading'." },
            { "8. Streaming|InWorldBackgroundLoadingLow", "Load assets in the background at low priority while playing, to avoid stutter." },
            { "8. Loot Stacking|EarlyAutoStack", "Merge piles of dropped items sooner so big loot drops don't slow the game." },
            { "8. Loot Stacking|StackThreshold", "Start merging when this many dropped items are nearby." },
            { "8. Loot Stacking|VanillaItemTerrainSnap", "Keep the game's normal 'dropped items rest on the ground' behaviour." },
            { "9. UI Warm-up|WarmupCanvases", "Build the map window once during loading, so the first map open is quick." },
            { "9. UI Warm-up|InventoryPreload", "Open the inventory invisibly once during loading, so the first real open is quick." },
            { "9. UI Warm-up|InventoryPreloadCraftingPanel", "Also prepare the crafting list (slower load, quicker first craft)." },
            { "9. UI Warm-up|InventoryPreloadGc", "Clean up memory right after the inventory preload." },
            { "9. UI Warm-up|InventoryPreloadFallbackSec", "If loading ends too early, do the preload this many seconds after you appear (when it is quiet)." },
            { "9. UI Warm-up|InventoryPreloadSplit", "Split the inventory preload over two frames." },
            { "9. UI Warm-up|InventoryPreloadPreGc", "Clean up memory once during loading (after the preload, while still black)." },
            { "9. UI Warm-up|SpreadOverFrames", "Do the warm-up steps one per frame instead of all at once." },
            { "10. Audio Routing|Enabled", "Make sounds from mods follow your in-game volume sliders." },
            { "10. Audio Routing|RemapForeignMixers", "Fix mod sounds that use their own volume channel." },
            { "10. Audio Routing|AssignUnroutedToSfx", "Mod sounds with no volume channel use the sound-effects slider." },
            { "11. Animation Fixes|FixStuckAnimatorSpeed", "Fix your character getting stuck in slow/fast motion after an attack (a combat-mod bug)." },
            { "11. Animation Fixes|GraceSec", "Seconds to wait after an attack before fixing." },
            { "11. Animation Fixes|LogResets", "Write each fix to RenderTrim.log." },
            { "11. Animation Fixes|ResetDualMasteryLease", "Also reset the dual-wield mod's own speed state." },
            { "12. Drop Fixes|DisableMonsterMayhemDropCap", "Creatures drop all their loot types (the monster mod normally limits it to 3)." },
            { "12. Drop Fixes|ExtraSlotsInsteadOfDisable", "0 = no limit. Above 0 = keep the limit but allow this many extra loot types." },
            { "12. Drop Fixes|LogCapBypass", "Write each affected kill to the log." },
            { "Mod Throttles|VPOLightCulling_Throttle", "Run the optimizer mod's light check less often (saves a little time every frame)." },
            { "Mod Throttles|VPOLightCulling_EveryNFrames", "Run it every this many frames." },
            { "Mod Throttles|ItemRarityVFX_FarSkip", "Skip rarity glow updates on far-away dropped items." },
            { "Mod Throttles|ItemRarityVFX_Distance", "Meters for the setting above." },
            { "Mod Throttles|AnimalFeeding_Throttle", "Update far-away animals' feeding less often." },
            { "Mod Throttles|AnimalFeeding_Distance", "Meters for the setting above." },
            { "Mod Throttles|AnimalFeeding_EveryNFrames", "Update them every this many frames." },
            { "Mod Throttles|ZenHoverItem_Throttle", "Update the hover-item tooltip less often." },
            { "Mod Throttles|ZenHoverItem_EveryNFrames", "Update it every this many frames." },
            { "Mod Throttles|BAO_InspiredRunestone_Prewarm", "Prepare a mod's rune-stone effect during loading so the first read doesn't stutter." },
            { "Mod Throttles|FullRateInCombat", "During fights all the throttles above are paused (everything runs every frame)." },
        };

        /// <summary>
        /// Both are captured by Bind and used by Apply and Tick, so Bind has to run first. Apply
        /// writes into this same ConfigFile, which is also the one holding the preset entries.
        /// </summary>
        private static ConfigFile cfg; private static Action<string> log;
        /// <summary>
        /// Debounce deadline in unscaled seconds, so pausing or slowing game time does not delay
        /// it. A negative value means no apply is pending.
        /// </summary>
        private static float pendingAt = -1f;

        /// <summary>
        /// Must be called once before Tick or Apply; it creates the three Quick Setup entries and
        /// stores the file and the log callback in the static fields.
        /// </summary>
        internal static void Bind(ConfigFile c, Action<string> l)
        {
            cfg = c; log = l;
            // Section shared by all three entries; their Order tags of 100, 99 and 98 keep them in
            // that relative order in the settings manager.
            const string S = "0. Quick Setup";
            // The range 0..100 matches Lerp3, which clamps anything at or below 0 and at or above
            // 100 to the end columns. The default of 50 selects the middle column exactly.
            preset = c.Bind(S, "Preset", 50, new ConfigDescription("One slider for the whole look-vs-speed balance. 0 = Performance (things fade out closer, fewer far shadows and plants, objects appear more gradually), 50 = Balanced (the values you have been playing with), 100 = Quality (draw distances, shadows and grass further out, objects appear sooner; costs more FPS). Moving it rewrites the distance/shadow/grass/budget settings below (and SpawnBudget's budgets). After that you can still change any single setting; it is only overwritten again the next time you move this slider. Smoothness fixes (spreading work over frames, warm-ups, smart GC) stay on at every position. Per-PC setting.", new AcceptableValueRange<int>(0, 100), new ConfigurationManagerAttributes { Order = 100 }));
            driveSb = c.Bind(S, "AlsoSetSpawnBudget", true, new ConfigDescription("Let the slider also set SpawnBudget's per-frame budgets (how fast nearby objects are created).", null, new ConfigurationManagerAttributes { Order = 99 }));
            lastApplied = c.Bind(S, "LastAppliedPreset", "none (values untouched since install)", new ConfigDescription("Info only: which slider value was last applied. If you edited single settings afterwards they are kept until you move the slider.", null, new ConfigurationManagerAttributes { Order = 98, ReadOnly = true }));
            // Each change pushes the deadline 0.6 s past now, so dragging through many values, for
            // example 50 to 80, produces one Apply with the final value instead of one per step.
            preset.SettingChanged += (s, e) =>
            {
                // Apply once the slider has rested for a moment.
                pendingAt = Time.unscaledTime + 0.6f;
            };
        }

        /// <summary>
        /// Cheap enough to call every frame. It does nothing until a deadline set by the slider
        /// handler has passed.
        /// </summary>
        internal static void Tick()
        {
            // Covers both "nothing pending" (the sentinel -1) and "deadline not reached yet"; a
            // further slider move before the deadline simply moves it later.
            if (pendingAt < 0f || Time.unscaledTime < pendingAt)
            {
                return;
            }
            // Cleared before applying, so a failing Apply is not retried on every later frame;
            // only a new slider move schedules it again.
            pendingAt = -1f;
            // The current slider value is read here, after the rest period, not when the change
            // event fired.
            Apply(preset.Value);
        }

        /// <summary>
        /// Piecewise-linear blend: 0..50 runs from a to b, 50..100 runs from b to c. Example with
        /// TreeShadowDistance (45, 70, 120): p=25 gives 45 + 25·0.5 = 57.5, p=75 gives 70 + 50·0.5
        /// = 95.
        /// </summary>
        private static float Lerp3(float p, float a, float b, float c)
        {
            // Returning b directly makes slider 50 reproduce the middle column exactly, with no
            // floating-point drift.
            if (p == 50f) return b;
            // Values outside 0..100 are clamped to the end columns rather than extrapolated.
            if (p <= 0f) return a;
            if (p >= 100f) return c;
            // Rows may fall as the slider rises: SmallShadowMaxSize (1.2, 0.8, 0.4) at p=25 gives
            // 1.2 + (−0.4)·0.5 = 1.0. When b equals c, as in DensityScale (0.8, 1.0, 1.0), every
            // value from 50 to 100 stays 1.0.
            return p < 50f ? a + (b - a) * (p / 50f) : b + (c - b) * ((p - 50f) / 50f);
        }

        /// <summary>
        /// Rounds to two decimals and formats with the invariant culture, so the decimal point is
        /// always "." whatever the PC's locale. Example: 133.333 becomes "133.33", and 135 becomes
        /// "135".
        /// </summary>
        private static string Fmt(float v)
        {
            return ((Mathf.Round(v * 100f) / 100f)).ToString(CultureInfo.InvariantCulture);
        }

        // Writes the interpolated value of every row whose key exists; returns how many were set.
        private static int SetAll(ConfigFile c, object[][] rows, int p, string sectionPrefix = "")
        {
            // Counts only the rows actually written; rows with a missing key or an unsupported
            // type are not counted.
            int n = 0;
            foreach (object[] r in rows)
            {
                // The prefix lets the same table format target sections that belong to another
                // section namespace; for RT it is empty, so the row's own section is used.
                ConfigDefinition def = new ConfigDefinition(sectionPrefix + (string)r[0], (string)r[1]);
                // Keys that were never bound in this file are skipped quietly, so a table row for
                // a feature that is not registered causes no error.
                if (!c.ContainsKey(def)) continue;
                ConfigEntryBase entry = c[def];
                float v = Lerp3(p, (float)r[2], (float)r[3], (float)r[4]);
                // Integer entries are rounded with Mathf.RoundToInt, which rounds halves to even.
                // Example: TilesPerFrame (2, 3, 9) at p=25 gives 2.5, which is stored as 2;
                // MaxZones (4, 6, 7) at p=25 gives 5. Float entries keep two decimals.
                if (entry.SettingType == typeof(int)) entry.BoxedValue = Mathf.RoundToInt(v);
                else if (entry.SettingType == typeof(float)) entry.BoxedValue = (float)System.Math.Round(v, 2);
                else continue;
                // Any other setting type, such as a string or a bool, has already been skipped by
                // the continue above.
                n++;
            }
            return n;
        }

        /// <summary>
        /// The whole body runs inside one try, so an exception is reported through log and any
        /// values written before it stay in memory. Uses cfg, log, driveSb and lastApplied, all set
        /// by Bind.
        /// </summary>
        internal static void Apply(int p)
        {
            try
            {
                // n starts with the count of RT rows written; the layer-cull string adds one more
                // if its entry exists.
                int n = SetAll(cfg, RT, p);
                // Layer cull distances per kind.
                ConfigDefinition cullDef = new ConfigDefinition("2. Layer Cull", "Distances");
                // The four kinds share a single string entry, so this entry is built as text
                // rather than through SetAll.
                if (cfg.ContainsKey(cullDef))
                {
                    string[] kinds = new string[] { "Default_small", "item", "effect", "piece_nonsolid" };
                    List<string> parts = new List<string>();
                    // Index i picks the same column in each LAYERS row; kinds and the LAYERS rows
                    // are both four wide and in the same order.
                    for (int i = 0; i < 4; i++)
                    {
                        // Example at p=25: Default_small gives 110 + 50·0.5 = 135 and item gives
                        // 70 + 30·0.5 = 85, producing
                        // "Default_small=135,item=85,effect=85,piece_nonsolid=135".
                        parts.Add(kinds[i] + "=" + Fmt(Lerp3(p, LAYERS[0][i], LAYERS[1][i], LAYERS[2][i])));
                    }
                    // Assumes the entry is a string; a different type would throw here and be
                    // caught by the outer handler, which would skip the steps below.
                    cfg[cullDef].BoxedValue = string.Join(",", parts.ToArray());
                    n++;
                }
                string spawn = "SpawnBudget off";
                // Checked here at apply time, so switching AlsoSetSpawnBudget off affects the next
                // slider move without a restart.
                if (driveSb.Value)
                {
                    // Writing is skipped when the other plugin is not loaded, because its prefixed
                    // keys would not exist; the log then reports "SpawnBudget not loaded".
                    if (ValheimPerformanceFixes.PerformanceFixesPlugin.SpawnBudgetLoaded)
                    {
                        // SpawnBudget lives in the same cfg under its own sections.
                        // This returns only the count of SB rows whose prefixed key exists.
                        int sn = SetAll(cfg, SB, p, ValheimPerformanceFixes.Sections.SB);
                        // Saves right after the SB rows are written; the save further down repeats
                        // this after the floors.
                        cfg.Save();
                        spawn = "SpawnBudget " + sn + " values";
                    }
                    else spawn = "SpawnBudget not loaded";
                }
                // Smart GC floors: the slider never lets these drop below safe minimums.
                try
                {
                    // Smart GC keys are not in RT, so the slider never moves them; these checks
                    // only raise values that sit below 20, 120 and 64, whatever p is. Example:
                    // IdleSec 10 becomes 20, while 30 is left as it is.
                    ConfigDefinition idleDef = new ConfigDefinition("5b. Smart GC", "IdleSec");
                    // The type check runs before the cast, so an entry bound as int or string is
                    // skipped instead of throwing.
                    if (cfg.ContainsKey(idleDef) && cfg[idleDef].SettingType == typeof(float) && (float)cfg[idleDef].BoxedValue < 20f)
                    {
                        cfg[idleDef].BoxedValue = 20f;
                    }
                    ConfigDefinition gapDef = new ConfigDefinition("5b. Smart GC", "MinGapSec");
                    if (cfg.ContainsKey(gapDef) && cfg[gapDef].SettingType == typeof(float) && (float)cfg[gapDef].BoxedValue < 120f)
                    {
                        cfg[gapDef].BoxedValue = 120f;
                    }
                    ConfigDefinition headroomDef = new ConfigDefinition("5b. Smart GC", "HeadroomMB");
                    if (cfg.ContainsKey(headroomDef) && cfg[headroomDef].SettingType == typeof(float) && (float)cfg[headroomDef].BoxedValue < 64f)
                    {
                        cfg[headroomDef].BoxedValue = 64f;
                    }
                }
                catch
                {
                }
                // Persists every value written above, the RT rows, the layer string and the
                // floors, in one write to disk.
                cfg.Save();
                // Labels split the range into thirds: 0–33 Performance side, 34–66 Balanced,
                // 67–100 Quality side. Example: 34 is Balanced and 67 is Quality side.
                lastApplied.Value = p + " (" + (p < 34 ? "Performance side" : p > 66 ? "Quality side" : "Balanced") + ") at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                // n covers only RenderTrim's own entries; the SB count travels in the spawn text,
                // which also reports when SB was skipped or not loaded.
                log("Quick Setup: preset " + p + " applied: " + n + " RenderTrim values, " + spawn);
            }
            catch (Exception e) { log("Quick Setup apply FAILED: " + e.Message); }
        }

        /// <summary>
        /// Independent of Bind: it works on whatever file is passed in and only touches keys found
        /// in D, so running it after the entries are bound changes their text.
        /// </summary>
        internal static void Describe(ConfigFile c)
        {
            // Description has no public setter to use, so the non-public instance field behind it
            // is located through reflection.
            FieldInfo f = typeof(ConfigEntryBase).GetField("<Description>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
            // If the field is not found, the method leaves every description unchanged and
            // returns.
            if (f == null) return;
            // Iterates over the keys actually bound in the file; D entries with no matching key
            // are simply never used.
            foreach (ConfigDefinition def in c.Keys)
            {
                string text;
                // Dictionary keys join section and key with "|", for example "5b. Smart
                // GC|IdleSec".
                if (!D.TryGetValue(def.Section + "|" + def.Key, out text)) continue;
                ConfigEntryBase entry = c[def];
                ConfigDescription old = entry.Description;
                // Only the text is replaced: AcceptableValues and Tags are carried over, so range
                // limits and settings-manager attributes such as Order survive. A null old
                // description yields no range and an empty tag array.
                f.SetValue(entry, new ConfigDescription(text, old?.AcceptableValues, old?.Tags ?? new object[0]));
            }
        }
    }
}
