/*
 * Maps one 0..100 slider onto many config values by interpolating each one between a performance,
 * a balanced and a quality anchor, then writes the results back into the BepInEx config. Bind
 * registers the slider and two companion entries, and arms a debounce whenever the slider changes.
 * Tick is called repeatedly from outside and fires Apply once the slider has been still for 0.6 s.
 * Apply walks the RT table, rebuilds the layer-cull distance string from LAYERS, can also write
 * the SB table under "Spawn Budget - " sections, raises the Smart GC values to their floors,
 * saves, and records what it applied. Describe separately swaps entry descriptions for the texts
 * in D.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using ValheimPerformanceFixes;

namespace RenderTrim
{
    // Quick Setup: a single 0..100 slider posing the whole RenderTrim balance, from "Performance" to "Quality".
    //  - 0 = Performance: things stop being drawn closer (prop / far-shadow / grass / particle cull, less LOD detail)
    //    and they appear more gradually.
    //  - 50 = Balanced: the current values. Never moving the slider = no change.
    //  - 100 = Quality: far draw distances / shadows / grass, and things appear sooner (costs more FPS).
    // Moving the slider rewrites those RenderTrim values AND (if SpawnBudget is present, and the switch below)
    // SpawnBudget's, at every position in between.
    // After the switch you can still change any single setting by hand; it is only overwritten again the next time
    // you move this slider.
    internal static class Preset
    {
        /// <summary>
        /// Only its value at apply time matters: Tick reads preset.Value when the debounce expires,
        /// not the value that triggered the change event.
        /// </summary>
        internal static ConfigEntry<int> preset;        // 0..100, default 50 = Balanced (the current tuning)
        /// <summary>
        /// Read only inside Apply, so flipping this switch alone rewrites nothing; it takes effect
        /// the next time the slider settles.
        /// </summary>
        internal static ConfigEntry<bool> driveSb;      // also push the SpawnBudget budgets
        /// <summary>
        /// Overwritten by every successful Apply with the position, its zone and a local timestamp;
        /// marked ReadOnly for the config manager.
        /// </summary>
        internal static ConfigEntry<string> lastApplied; // info only
        /// <summary>
        /// Section name shared by the three Quick Setup entries, so they group together in the
        /// config file and editor.
        /// </summary>
        private const string S = "0. Quick Setup";
        /// <summary>
        /// The file passed to Bind, which Apply and Tick both rely on; Bind must run before either
        /// of them.
        /// </summary>
        private static ConfigFile cfg;
        private static Action<string> log;
        /// <summary>
        /// -1 means no apply is pending; otherwise this is the unscaled time at which Tick should
        /// apply. Unscaled time keeps the countdown running even when the game's time scale is
        /// zero.
        /// </summary>
        private static float pendingAt = -1f;

        /// <summary>
        /// Stores the file and logger in static fields, binds the three entries, and hooks the
        /// slider's change event to the debounce.
        /// </summary>
        internal static void Bind(ConfigFile c, Action<string> l)
        {
            cfg = c; log = l;
            // Default 50 = Balanced: the slider is inert until the user moves it (lower = more FPS, higher = nicer).
            preset = c.Bind(S, "Preset", 50,
                new ConfigDescription("One slider for the whole look-vs-speed balance. 0 = Performance (things fade out closer, fewer far shadows and plants, objects appear more gradually), 50 = Balanced (the values you have been playing with), 100 = Quality (draw distances, shadows and grass further out, objects appear sooner; costs more FPS). Moving it rewrites the distance/shadow/grass/budget settings below (and SpawnBudget's budgets). After that you can still change any single setting; it is only overwritten again the next time you move this slider. Smoothness fixes (spreading work over frames, warm-ups, smart GC) stay on at every position. Per-PC setting.", new AcceptableValueRange<int>(0, 100),
                    new ConfigurationManagerAttributes { Order = 100 }));
            // Defaults to true, so SpawnBudget values are driven unless the user opts out.
            driveSb = c.Bind(S, "AlsoSetSpawnBudget", true,
                new ConfigDescription("Let the slider also set SpawnBudget's per-frame budgets (how fast nearby objects are created).", null,
                    new ConfigurationManagerAttributes { Order = 99 }));
            // The default text stays until the first Apply, which makes an untouched install easy
            // to spot.
            lastApplied = c.Bind(S, "LastAppliedPreset", "none (values untouched since install)",
                new ConfigDescription("Info only: which slider value was last applied. If you edited single settings afterwards they are kept until you move the slider.", null,
                    new ConfigurationManagerAttributes { Order = 98, ReadOnly = true }));
            // Every change pushes the deadline 0.6 s into the future. For example, drag events at
            // 10.0, 10.3 and 10.5 s lead to a single apply at 11.1 s or later, instead of three
            // rewrites and saves.
            preset.SettingChanged += (s, e) => { pendingAt = Time.unscaledTime + 0.6f; }; // debounce while dragging
        }

        /// <summary>
        /// Polls the debounce; it does nothing until a slider change has settled.
        /// </summary>
        internal static void Tick()
        {
            // Returns early while nothing is pending or the quiet period has not yet elapsed.
            if (pendingAt < 0f || Time.unscaledTime < pendingAt) return;
            // Cleared before applying so each settled change applies exactly once. A change raised
            // during Apply re-arms the debounce with a fresh deadline.
            pendingAt = -1f;
            // Applies the slider's current value, which is the last position the user dragged to.
            Apply(preset.Value);
        }

        // RenderTrim values (section, key, performance, balanced, quality) that move with the slider.
        internal static readonly object[][] RT = new object[][]
        {
            new object[]{"1b. Tree Shadows","TreeShadowDistance",45f,70f,120f},
            new object[]{"1. Shadows","SmallShadowMaxSize",1.2f,0.8f,0.4f},     // P: more small objects lose their shadow
            new object[]{"3. Small Prop Cull","Distance",70f,100f,150f},
            new object[]{"3b. Grass","Distance",35f,50f,80f},
            new object[]{"3b. Grass","DensityScale",0.8f,1f,1f},
            new object[]{"3c. VPO Scene LOD","FarDistanceOverride",120f,160f,220f},
            new object[]{"4. Particles","CullDistance",55f,80f,120f},
            new object[]{"Combat Mode","PropDistance",45f,60f,90f},
            new object[]{"Combat Mode","TreeShadowDistance",35f,45f,70f},
            new object[]{"Combat Mode","ParticleCullDistance",40f,50f,80f},
            new object[]{"Adaptive","LenientRange",100f,120f,160f},
            new object[]{"Adaptive","AggressiveRange",50f,60f,90f},
            new object[]{"Adaptive","Strength",1f,1f,0.6f},
            new object[]{"6. LOD","LodBiasMultiplier",0.85f,1f,1.25f},
            new object[]{"6b. Auto Scale","TargetFps",50f,45f,40f},            // P: drop far detail sooner when FPS is low
            new object[]{"6b. Auto Scale","MinLodBiasScale",0.5f,0.6f,0.8f},  // far detail may drop further before auto-recover
            new object[]{"6b. Auto Scale","MinFarDistanceScale",0.6f,0.7f,0.85f}, // FPS-driven prop/grass shrink floor
        };
        // LayerCull per-layer distances (Default_small/item/effect/piece_nonsolid), rows Performance/Balanced/Quality.
        internal static readonly float[][] LAYERS = new float[][]
        {
            new float[]{110f,70f,70f,110f},
            new float[]{160f,100f,100f,160f},
            new float[]{220f,140f,140f,220f},
        };
        // SpawnBudget budget values (Performance smaller, Quality bigger).
        internal static readonly object[][] SB = new object[][]
        {
            new object[]{"General","BudgetMs",4f,6f,9f},
            new object[]{"Adaptive","LenientBudgetMs",7f,10f,14f},
            new object[]{"Adaptive","AggressiveBudgetMs",3f,4f,6f},
            new object[]{"Combat Mode","CombatBudgetMs",2f,3f,5f},
            new object[]{"Heightmap","HeightmapBudgetMs",3f,4f,6f},
            new object[]{"Heightmap","CombinedFrameBudgetMs",8f,10f,14f},
            new object[]{"Locations","LocationDeferIfFrameOverMs",12f,15f,20f},
            new object[]{"Locations","SoftCapBudgetMs",8f,10f,14f},
            new object[]{"Locations","HeavyLocationTransforms",80f,100f,150f},
            new object[]{"Dungeon","RoomBudgetMs",6f,8f,12f},
            new object[]{"Dungeon","SoftEntryWallMs",14f,18f,22f},
            new object[]{"General","DistantMaxPerFrame",4f,10f,20f},
            new object[]{"General","NearBacklogThreshold",20f,40f,80f},
        };

        // Position 0..100 -> value at p: 0 => a (Performance), 50 => b (Balanced, the current tuning), 100 => c (Quality).
        private static float Lerp3(float p, float a, float b, float c)
        {
            // Returning the middle anchor directly means position 50 reproduces the balanced
            // values bit for bit, with no rounding drift from the interpolation below.
            if (p == 50f) return b; // EXACTLY Balanced without float noise, so it reports as such
            // Positions outside 0..100 are clamped to the end anchors rather than extrapolated.
            if (p <= 0f) return a;
            if (p >= 100f) return c;
            // Lower half: for TreeShadowDistance (45, 70, 120) at p = 25, this gives 45 + 25 × 0.5
            // = 57.5. Anchors need not increase, so SmallShadowMaxSize (1.2, 0.8, 0.4) shrinks as
            // p grows.
            if (p < 50f) return a + (b - a) * (p / 50f);
            // Upper half: for TreeShadowDistance at p = 75, this gives 70 + 50 × 0.5 = 95. For
            // SmallShadowMaxSize at p = 75, it gives 0.8 − 0.4 × 0.5 = 0.6.
            return b + (c - b) * ((p - 50f) / 50f);
        }

        /// <summary>
        /// Rounds to two decimals and formats with the invariant culture, so 97.333 becomes "97.33"
        /// with a dot. A comma decimal separator would clash with the comma list built in Apply.
        /// </summary>
        private static string Fmt(float v) { return (Mathf.Round(v * 100f) / 100f).ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Writes one interpolated value per table row into matching entries of c and returns how
        /// many entries it actually changed. sectionPrefix is prepended to every row's section
        /// name.
        /// </summary>
        private static int SetAll(ConfigFile c, object[][] rows, int p, string sectionPrefix = "")
        {
            // Counts only entries that were really written; rows that were skipped are not
            // included.
            int n = 0;
            // Each row holds a section, a key, and then the performance, balanced and quality
            // anchors. Every anchor in RT and SB is a float literal, which the (float) unboxing
            // casts below rely on.
            foreach (object[] row in rows)
            {
                // With the prefix "Spawn Budget - ", the row {"General","BudgetMs",...} looks up
                // section "Spawn Budget - General", key "BudgetMs".
                ConfigDefinition key = new ConfigDefinition(sectionPrefix + (string)row[0], (string)row[1]);
                if (!c.ContainsKey(key)) continue; // own config missing that key: skip, don't create (would leave a dangling key in the user's file)
                // The key is known to exist at this point, so the indexer is used directly.
                ConfigEntryBase entry = c[key];
                // Interpolated from the row's three anchors at position p, then converted to the
                // entry's own type below.
                float v = Lerp3(p, (float)row[2], (float)row[3], (float)row[4]);
                // Integer settings get the rounded value. For example, HeavyLocationTransforms
                // (80, 100, 150) at p = 30 is 92, and DistantMaxPerFrame (4, 10, 20) at p = 75 is
                // 15.
                if (entry.SettingType == typeof(int)) entry.BoxedValue = Mathf.RoundToInt(v);
                else if (entry.SettingType == typeof(float)) entry.BoxedValue = (float)Math.Round(v, 2);
                else continue;
                // Reached only after an int or float write; entries of any other type are left
                // untouched and not counted.
                n++;
            }
            return n;
        }

        /// <summary>
        /// Rewrites every slider-driven setting for position p, clamps the Smart GC values, saves,
        /// and logs a summary. All failures are caught and logged instead of being thrown to the
        /// caller.
        /// </summary>
        internal static void Apply(int p)
        {
            // Entries written before a failure keep their new values, but the save, the info entry
            // and the summary log further down are skipped.
            try
            {
                // n begins as the number of RenderTrim entries written and grows with the
                // layer-cull string below.
                int n = SetAll(cfg, RT, p, "");

                // LayerCull: rewrite only its Distances string (the section also carries behaviour keys we keep).
                ConfigDefinition lcKey = new ConfigDefinition("2. Layer Cull", "Distances");
                // Only the Distances entry is rewritten, and only if it exists; the section's
                // other keys keep their values.
                if (cfg.ContainsKey(lcKey))
                {
                    // The order must match the columns of LAYERS, whose three rows are the
                    // performance, balanced and quality anchors.
                    string[] names = new[] { "Default_small", "item", "effect", "piece_nonsolid" };
                    // Collects one "name=distance" piece per layer for the joined string.
                    List<string> parts = new List<string>();
                    // At p = 0 the string is
                    // "Default_small=110,item=70,effect=70,piece_nonsolid=110". At p = 25,
                    // Default_small becomes 110 + 50 × 0.5 = 135 and item becomes 70 + 30 × 0.5 =
                    // 85.
                    for (int i = 0; i < 4; i++) parts.Add(names[i] + "=" + Fmt(Lerp3(p, LAYERS[0][i], LAYERS[1][i], LAYERS[2][i])));
                    // The whole comma-separated list is stored as one string value.
                    cfg[lcKey].BoxedValue = string.Join(",", parts.ToArray());
                    // The four distances live in one entry, so they count as a single value in the
                    // summary.
                    n++;
                }

                // SpawnBudget: only if present and the user wants it driven.
                string sbNote = "SpawnBudget off";
                // sbNote ends up as "SpawnBudget off", "SpawnBudget not loaded", or a count of the
                // values written.
                if (driveSb.Value)
                {
                    // The loaded flag read from PerformanceFixesPlugin decides whether the SB
                    // table is written at all.
                    bool present = PerformanceFixesPlugin.SpawnBudgetLoaded;
                    if (present)
                    {
                        // SB rows are looked up in this same file, under section names prefixed
                        // with "Spawn Budget - ". Rows whose section or key is absent are skipped,
                        // so m can be lower than the 13 rows.
                        ConfigFile other = cfg; // its budgets live under the "Spawn Budget - " sections
                        int m = SetAll(other, SB, p, "Spawn Budget - ");
                        // Saved as soon as the SB values are written, before the Smart GC step.
                        other.Save();
                        sbNote = "SpawnBudget " + m + " values";
                    }
                    else sbNote = "SpawnBudget not loaded";
                }

                // Wrapped in its own try block so a failure while clamping cannot stop the save or
                // the info entry below.
                try
                {
                    // Smart GC spacing never drops below its minimums (20 s idle / 120 s gap / 64 MB); higher values are kept.
                    var sIdle = new ConfigDefinition("5b. Smart GC", "IdleSec");
                    // These floors apply at every slider position and only ever raise a value: an
                    // IdleSec of 10 becomes 20, while 45 stays 45. Entries that are missing or not
                    // float are left alone.
                    if (cfg.ContainsKey(sIdle) && cfg[sIdle].SettingType == typeof(float) && (float)cfg[sIdle].BoxedValue < 20f) cfg[sIdle].BoxedValue = 20f;
                    var sMin = new ConfigDefinition("5b. Smart GC", "MinGapSec");
                    // Same raise-only rule for MinGapSec, with a floor of 120 s.
                    if (cfg.ContainsKey(sMin) && cfg[sMin].SettingType == typeof(float) && (float)cfg[sMin].BoxedValue < 120f) cfg[sMin].BoxedValue = 120f;
                    var sHead = new ConfigDefinition("5b. Smart GC", "HeadroomMB");
                    // Same raise-only rule for HeadroomMB, with a floor of 64.
                    if (cfg.ContainsKey(sHead) && cfg[sHead].SettingType == typeof(float) && (float)cfg[sHead].BoxedValue < 64f) cfg[sHead].BoxedValue = 64f;
                }
                catch { }
                // Persists everything changed above in one save.
                cfg.Save();
                // The zone label uses fixed cut points: 33 is "Performance side", 34 to 66 are
                // "Balanced", and 67 is "Quality side".
                string zone = p < 34 ? "Performance side" : (p > 66 ? "Quality side" : "Balanced");
                // The timestamp is local time, formatted to the minute.
                lastApplied.Value = p + " (" + zone + ") at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                // The count reported here includes the RenderTrim entries and the layer-cull
                // string; SpawnBudget has its own note.
                log("Quick Setup: preset " + p + " applied: " + n + " RenderTrim values, " + sbNote);
            }
            catch (Exception ex) { log("Quick Setup apply FAILED: " + ex.Message); }
        }

        // ----- explanatory descriptions (so the BepInEx config editor shows what each setting does) -----
        private static readonly Dictionary<string, string> D = new Dictionary<string, string>
        {
            // ----- 0. General -----
            {"0. General|Enabled", "Master switch. Off = RenderTrim does nothing."},
            {"0. General|ABToggleKey", "Key combo to switch all of RenderTrim off/on while playing, to compare. Each switch is written to RenderTrim.log."},
            {"0. General|StatsIntervalSec", "How often (seconds) a status line is written to BepInEx\\RenderTrim.log."},
            {"0. General|PrefabCensusOn", "Diagnostics: every so often list which objects cost the most to draw. Causes a small stutter each time; leave off."},
            {"0. General|PrefabCensusIntervalSec", "Seconds between those diagnostic lists (minimum 900)."},
            // ----- 1. Shadows / tree shadows -----
            {"1. Shadows|SmallShadowsOff", "Small world objects (stones, cups, small props) stop casting shadows. Barely visible, saves GPU time."},
            {"1. Shadows|SmallShadowMaxSize", "Objects smaller than this (meters) count as small. Bigger number = more objects lose their shadow."},
            {"1. Shadows|SkipPrefabPrefixes", "Object names (start of name, comma separated) that always keep their shadow."},
            {"1b. Tree Shadows|TreeShadowTrim", "Trees far away stop casting shadows; they get them back when you come closer."},
            {"1b. Tree Shadows|TreeShadowDistance", "Trees further than this (meters) have no shadow. Higher = nicer, costs more FPS."},
            {"1b. Tree Shadows|TreePrefixes", "Which object names count as trees for the setting above."},
            // ----- 2. Layer culling -----
            {"2. Layer Cull|Enabled", "Hide certain kinds of things (bushes and small rocks, dropped items, effects, decorations) beyond set distances."},
            {"2. Layer Cull|Distances", "Distance in meters per kind: Default_small = bushes/small rocks, item = dropped items, effect = effects, piece_nonsolid = decorations. Higher = less pop-in, more FPS cost."},
            {"2. Layer Cull|AllowRaise", "Use exactly these distances even if another mod set them shorter."},
            // ----- 3. Small prop cull -----
            {"3. Small Prop Cull|Enabled", "Hide small decorative props (ferns, bushes, pickables) far away. Only the look is hidden; nothing is removed from the world."},
            {"3. Small Prop Cull|Distance", "Props further than this (meters) are hidden. Higher = less pop-in, more FPS cost."},
            {"3. Small Prop Cull|HideHysteresis", "Extra meters before a visible prop is hidden again, so props don't flicker at the edge."},
            {"3. Small Prop Cull|PickableMaxSize", "Pickables (berries, mushrooms...) up to this size (meters) count as small props."},
            {"3. Small Prop Cull|ExtraPrefixes", "Extra object names (start of name, comma separated) to treat as small props."},
            // ----- 3b. Grass -----
            {"3b. Grass|Override", "Let RenderTrim set grass distance and density."},
            {"3b. Grass|Distance", "How far grass is drawn (meters). Higher = nicer, more FPS cost."},
            {"3b. Grass|DensityScale", "Grass thickness. 1 = normal, lower = thinner and faster."},
            {"3b. Grass|PatchesPerFrame", "How many grass patches are built per frame. Lower = smoother while running, grass fills in a bit later."},
            {"3c. VPO Scene LOD|FarDistanceOverride", "How far (meters) the optimizer mod keeps objects in full detail. Higher = less pop-in, more FPS cost."},
            // ----- Combat Mode -----
            {"Combat Mode|Enabled", "During fights, temporarily draw less far-away detail so the fight stays smooth. Close range is never touched."},
            {"Combat Mode|DetectRange", "An alerted enemy within this many meters counts as a fight."},
            {"Combat Mode|ExitDelaySec", "Seconds without fighting before normal distances come back."},
            {"Combat Mode|EaseSec", "Seconds to fade between normal and combat distances (no sudden jumps)."},
            {"Combat Mode|PropDistance", "Small-prop distance (meters) during fights."},
            {"Combat Mode|TreeShadowDistance", "Tree-shadow distance (meters) during fights."},
            {"Combat Mode|ParticleCullDistance", "Particle-effect distance (meters) during fights."},
            {"Combat Mode|NeverHideWithin", "Nothing within this many meters of you is ever hidden, fight or not."},
            // ----- Adaptive -----
            {"Adaptive|Enabled", "When the game is busy (lots loading, low FPS), gently shorten the prop distance; lengthen it again when things calm down."},
            {"Adaptive|LenientRange", "Prop distance (meters) when the game is relaxed."},
            {"Adaptive|AggressiveRange", "Prop distance (meters) when the game is under heavy load."},
            {"Adaptive|LowPressure", "Load level (0-1) at or below which the relaxed distance is used."},
            {"Adaptive|HighPressure", "Load level (0-1) at or above which the heavy-load distance is used."},
            {"Adaptive|Strength", "How far toward the heavy-load distance it may go (0 = never, 1 = all the way)."},
            {"Adaptive|ShiftSec", "Seconds to fade between distances."},
            {"Adaptive|ShowOverlay", "Show a small on-screen readout of the current load level."},
            // ----- 4. Particles -----
            {"4. Particles|ReplaceVpoParticleTags", "Use RenderTrim's particle distance instead of the optimizer mod's."},
            {"4. Particles|CullDistance", "Particle effects (fire, smoke, sparkles) further than this (meters) stop. Higher = nicer, more FPS cost."},
            {"4. Particles|RateFalloff", "Far particle effects emit fewer particles before they stop completely."},
            {"4. Particles|PauseCulledLooping", "Pause looping effects that are out of range instead of letting them run unseen."},
            // ----- 5. Garbage collection -----
            {"5. GC|CollectInMenus", "Clean up memory while a menu is open, so the game does it less often during play (each clean-up is a short freeze)."},
            {"5. GC|MenuMinOpenSec", "Menu must be open this long (seconds) before a clean-up."},
            {"5. GC|HeadroomMB", "Only clean up if at least this much memory (MB) has piled up."},
            {"5. GC|MinGapSec", "Minimum seconds between clean-ups."},
            {"5. GC|CollectWhenIdle", "Also clean up when you stand still (see Smart GC for the better version)."},
            {"5. GC|IdleSec", "Seconds standing still for the setting above."},
            {"5b. Smart GC|Enabled", "Clean up memory only when you have been truly still (not walking, not fighting). Needs heap growth above HeadroomMB and MinGapSec spacing. Never while moving. Loading-screen clean-ups are separate. Off = no smart clean-ups during play."},
            {"5b. Smart GC|IdleSec", "Seconds of genuine stillness before a clean-up may run (default 20). Never during move/combat. The Quick Setup slider never lowers this below 20."},
            {"5b. Smart GC|MinGapSec", "Minimum seconds between these clean-ups (default 120). Higher = fewer freezes while exploring. Quick Setup never goes below 120."},
            {"5b. Smart GC|HeadroomMB", "Only clean up if at least this much memory (MB) has piled up since the last one (default 64). Quick Setup never goes below 64."},
            {"5b. Smart GC|CombatRange", "Never clean up with an alerted enemy within this many meters."},
            {"5b. Smart GC|AllowInMapOrInventory", "Also clean up while the map or inventory is open (still not while moving or fighting)."},
            {"5b. Smart GC|MoveEpsilon", "Horizontal speed (m/s) above this counts as moving — clean-up never runs while you are moving."},
            // ----- 6. LOD -----
            {"6. LOD|LodBiasMultiplier", "Detail level of objects at a distance. Above 1 = more detail further out (less pop-in, more FPS cost); below 1 = faster."},
            {"6b. Auto Scale|Enabled", "If FPS drops below TargetFps, lower far detail a little until it recovers; raise it again afterwards."},
            {"6b. Auto Scale|TargetFps", "FPS to aim for. Higher = detail is lowered sooner."},
            {"6b. Auto Scale|MinLodBiasScale", "Lowest far-detail level Auto Scale may go to (1 = never lower)."},
            {"6b. Auto Scale|MinFarDistanceScale", "Shortest view range Auto Scale may go to (1 = never shorter)."},
            {"6b. Auto Scale|StepDown", "How much it lowers per step."},
            {"6b. Auto Scale|StepUp", "How much it raises per step."},
            {"6b. Auto Scale|HoldSec", "Seconds FPS must be low before lowering."},
            {"6b. Auto Scale|RecoverHoldSec", "Seconds FPS must be good before raising."},
            {"6b. Auto Scale|RecoverFpsMargin", "FPS must be this much above target (1.15 = 15%) before raising."},
            // ----- 7 / 8 -----
            {"7. VPO Unload|DeferVpoAssetUnload", "Delay the optimizer mod's memory unloading to loading screens instead of during play (it causes a freeze)."},
            {"7. VPO Unload|RunInPauseMenu", "Also allow that unloading while the pause menu is open."},
            {"7. VPO Unload|DeathScreenCountsAsLoading", "Treat the death screen as a loading screen for the setting above."},
            {"7. VPO Unload|TeleportGraceSec", "Seconds after a teleport during which unloading still counts as 'loading'."},
            {"8. Streaming|InWorldBackgroundLoadingLow", "Load assets in the background at low priority while playing, to avoid stutter."},
            // ----- 8 / 9 / 10 -----
            {"8. Loot Stacking|EarlyAutoStack", "Merge piles of dropped items sooner so big loot drops don't slow the game."},
            {"8. Loot Stacking|StackThreshold", "Start merging when this many dropped items are nearby."},
            {"8. Loot Stacking|VanillaItemTerrainSnap", "Keep the game's normal 'dropped items rest on the ground' behaviour."},
            {"9. UI Warm-up|WarmupCanvases", "Build the map window once during loading, so the first map open is quick."},
            {"9. UI Warm-up|InventoryPreload", "Open the inventory invisibly once during loading, so the first real open is quick."},
            {"9. UI Warm-up|InventoryPreloadCraftingPanel", "Also prepare the crafting list (slower load, quicker first craft)."},
            {"9. UI Warm-up|InventoryPreloadGc", "Clean up memory right after the inventory preload."},
            {"9. UI Warm-up|InventoryPreloadFallbackSec", "If loading ends too early, do the preload this many seconds after you appear (when it is quiet)."},
            {"9. UI Warm-up|InventoryPreloadSplit", "Split the inventory preload over two frames."},
            {"9. UI Warm-up|InventoryPreloadPreGc", "Clean up memory once during loading (1.7.8: after the preload, while still black)."},
            {"9. UI Warm-up|SpreadOverFrames", "Do the warm-up steps one per frame instead of all at once."},
            {"10. Audio Routing|Enabled", "Make sounds from mods follow your in-game volume sliders."},
            {"10. Audio Routing|RemapForeignMixers", "Fix mod sounds that use their own volume channel."},
            {"10. Audio Routing|AssignUnroutedToSfx", "Mod sounds with no volume channel use the sound-effects slider."},
            {"11. Animation Fixes|FixStuckAnimatorSpeed", "Fix your character getting stuck in slow/fast motion after an attack (a combat-mod bug)."},
            {"11. Animation Fixes|GraceSec", "Seconds to wait after an attack before fixing."},
            {"11. Animation Fixes|LogResets", "Write each fix to RenderTrim.log."},
            {"11. Animation Fixes|ResetDualMasteryLease", "Also reset the dual-wield mod's own speed state."},
            {"12. Drop Fixes|DisableMonsterMayhemDropCap", "Creatures drop all their loot types (the monster mod normally limits it to 3)."},
            {"12. Drop Fixes|ExtraSlotsInsteadOfDisable", "0 = no limit. Above 0 = keep the limit but allow this many extra loot types."},
            {"12. Drop Fixes|LogCapBypass", "Write each affected kill to the log."},
            {"Mod Throttles|VPOLightCulling_Throttle", "Run the optimizer mod's light check less often (saves a little time every frame)."},
            {"Mod Throttles|VPOLightCulling_EveryNFrames", "Run it every this many frames."},
            {"Mod Throttles|ItemRarityVFX_FarSkip", "Skip rarity glow updates on far-away dropped items."},
            {"Mod Throttles|ItemRarityVFX_Distance", "Meters for the setting above."},
            {"Mod Throttles|AnimalFeeding_Throttle", "Update far-away animals' feeding less often."},
            {"Mod Throttles|AnimalFeeding_Distance", "Meters for the setting above."},
            {"Mod Throttles|AnimalFeeding_EveryNFrames", "Update them every this many frames."},
            {"Mod Throttles|ZenHoverItem_Throttle", "Update the hover-item tooltip less often."},
            {"Mod Throttles|ZenHoverItem_EveryNFrames", "Update it every this many frames."},
            {"Mod Throttles|BAO_InspiredRunestone_Prewarm", "Prepare a mod's rune-stone effect during loading so the first read doesn't stutter."},
            {"Mod Throttles|FullRateInCombat", "During fights all the throttles above are paused (everything runs every frame)."},
        };

        /// <summary>
        /// Replaces the description of every entry in c that has a matching text in D. Only keys
        /// already bound in c at call time are covered, so entries bound afterwards keep their own
        /// text.
        /// </summary>
        internal static void Describe(ConfigFile c)
        {
            // Description has no public setter, so the private instance field behind it is reached
            // by name through reflection.
            var d = typeof(ConfigEntryBase).GetField("<Description>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
            // If that field cannot be found, the method returns without changing any description.
            if (d == null) return;
            foreach (var key in c.Keys)
            {
                string text;
                // Lookup keys have the form "Section|Key", for example "3b. Grass|Distance".
                // Entries with no matching text are skipped unchanged.
                if (!D.TryGetValue(key.Section + "|" + key.Key, out text)) continue;
                var e = c[key]; var old = e.Description;
                // The old acceptable-value range and tags are carried over, so slider limits and
                // ConfigurationManagerAttributes such as Order and ReadOnly survive. When there
                // was no old description, the entry gets no range and an empty tag array.
                d.SetValue(e, new ConfigDescription(text, old?.AcceptableValues, old?.Tags ?? new object[0]));
            }
        }
    }
}
