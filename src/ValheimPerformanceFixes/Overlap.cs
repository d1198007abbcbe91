/*
 * Decides, for each overlapping feature, whether this mod's version or another installed mod's
 * version does the job, by probing the other mods' types, config entries and Harmony patches
 * through reflection. Tick starts a re-check pass every RecheckSec seconds. A pass first runs each
 * Hold through Drive, which switches another mod's setting off in memory or puts it back, and then
 * runs CheckOne once per feature, either all in one frame or one piece per frame. Results sit in
 * static arrays indexed by the Feature value, and Version counts flips. Bind must run first; until
 * then Tick returns early and Ceded and Yield read false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimPerformanceFixes
{
    // Coexistence with two other mods that overlap this one.
    //
    //   Feature                         | also installed
    //  ---------------------------------+-------------------------------------------------
    //   time-slicing object creation    | FiresGhettoNetworkMod (FGN)
    //   frame-rate driven scaling       | ValheimPerformanceOverhaul (VPO) - its adaptive resolution
    //   LOD far distance                | VPO (its Scene LOD optimiser)
    //   grass distance / density        | VPO (its vegetation optimiser)
    //   particle tags / repair          | VPO (its particle optimiser)
    //   layer cull distances            | VPO (its render optimiser)
    //   tree-shadow extra trim          | VPO (its shadow budget)
    //   forced GCs (menu / idle)        | VPO (its GC control)
    //   removal bookkeeping repair      | FGN (its instance orphan prune)
    //   removal cap                     | FGN (its 'Max Destroys Per Frame')
    //   idle object pass skip           | VPO (its sector scene cache)
    //
    // Each feature has a "Cede_<name>" setting that gives the job to the other mod. Each feature's state
    // is written to the log when it changes.
    //
    // Which other mods are installed and whether their switch is on is re-checked on a timer (5 s),
    // so the other mods' config changes are seen without a restart.
    static class Overlap
    {
        /// <summary>
        /// Config section shared by every Cede_ entry and SpreadRechecks.
        /// </summary>
        internal const string Section = "0. Mod Overlap";

        const string VpoGuid = "com.Skarif.ValheimPerformanceOverhaul_WATER";
        const string FgnGuid = "com.Fire.FiresGhettoNetworkMod";
        const string FgnMain = "FiresGhettoNetworkMod." + "FiresGhettoNetworkMod";
        const string VpoNs = "ValheimEngineOptimizer.";
        /// <summary>
        /// Seconds between the starts of two re-check passes, measured from when a pass begins
        /// rather than when it ends.
        /// </summary>
        const float RecheckSec = 5f;
        /// <summary>
        /// Size of every per-feature array; Bind and CheckOne cast each index from 0 to Count-1 to
        /// Feature.
        /// </summary>
        const int Count = 11;

        // The tree trim's shadow distance, compared with VPO's shadow budget.
        internal static float OurTreeShadowDistance = 70f;

        /// <summary>
        /// Each array below is indexed by (int)Feature. cede holds the entries created by Bind, and
        /// yielding holds the last result of CheckOne, which Yield returns.
        /// </summary>
        static readonly ConfigEntry<bool>[] cede = new ConfigEntry<bool>[Count];
        static readonly bool[] yielding = new bool[Count];
        /// <summary>
        /// known marks features checked at least once, and lastState keeps the last message, so
        /// CheckOne logs only on change.
        /// </summary>
        static readonly bool[] known = new bool[Count];
        static readonly string[] reason = new string[Count];
        static readonly string[] lastState = new string[Count];
        /// <summary>
        /// Delegates registered through SetOurs; a missing delegate, or one that throws, reads as
        /// not active in OursOn.
        /// </summary>
        static readonly Func<bool>[] ours = new Func<bool>[Count];
        /// <summary>
        /// Realtime at which the next pass may start; -1 makes the next Tick start one at once.
        /// </summary>
        static float next = -1f;

        /// <summary>
        /// Counts yielding flips only; message-text changes do not bump it.
        /// </summary>
        static int version;
        static ConfigEntry<bool> spread;
        static bool inTick;
        /// <summary>
        /// -1 while no pass runs; otherwise the next piece, where 0 up to holds.Count-1 are Drive
        /// pieces and the rest are CheckOne pieces.
        /// </summary>
        static int step = -1;
        /// <summary>
        /// Frame of the last spread piece, so a second call in the same frame does nothing.
        /// </summary>
        static int stepFrame = -1;
        /// <summary>
        /// Counters for RecheckStats, cleared each time it is read.
        /// </summary>
        static int sRcPasses;
        static int sRcSpreadPasses;
        static int sRcSteps;
        static int sRcWhole;
        /// <summary>
        /// passFrame0, passMax and passSpread describe only the pass in progress and are reset when
        /// a pass starts.
        /// </summary>
        static int passFrame0;
        static double sRcMs;
        static double sRcMaxMs;
        static double passMax;
        static bool passSpread;
        /// <summary>
        /// The spread-pass summary is logged once per session.
        /// </summary>
        static bool rcLogged;
        /// <summary>
        /// Set on the first attempt to patch ConfigFile.Save, whether or not it succeeds, so the
        /// patch is tried only once.
        /// </summary>
        static bool saveGuard;
        static MethodInfo fgnTimeSlice;
        /// <summary>
        /// The Looked flags stop repeated reflection lookups once a search has been settled.
        /// </summary>
        static bool fgnLooked;
        static ConfigEntryBase fgnLimit;
        static bool fgnLimitLooked;

        /// <summary>
        /// Entries follow the Feature order because Bind appends Desc[i] to the setting for
        /// (Feature)i. The compiler rejects an initializer whose element count differs from Count.
        /// </summary>
        static readonly string[] Desc = new string[Count]
        {
            "object creation budget while you play. Not ceded: this mod budgets object creation and FiresGhettoNetworkMod" +
                "'s 'Enable Time-Slice Instantiation' is switched off in memory while it does. Ceded: FGN's time " +
                "slice does it when that is on (arrival screen, player-build detection and all location / " +
                "dungeon / zone work stay here either way)",
            "frame-rate driven scaling. Not ceded: Auto Scale is in charge and VPO's adaptive resolution is " +
                "switched off in memory while Auto Scale runs (VPO then puts the render scale back to full). " +
                "Ceded: VPO's adaptive resolution runs and Auto Scale only steps LOD down once VPO's render " +
                "scale is at its minimum",
            "VPO Scene LOD far distance. Not ceded: this mod's FarDistance value is used. Ceded: VPO's own " +
                "far distance is left alone (Auto Scale still scales it)",
            "grass distance / density. Not ceded: this mod's grass values are applied. Ceded: VPO's grass " +
                "values are left alone when its vegetation optimizer patched the grass",
            "particle handling. Not ceded: this mod replaces VPO's per-particle-system tags with its own. " +
                "Ceded: VPO's particle optimizer keeps its tags",
            "layer cull distances. Not ceded: this mod's distances apply, raising allowed. Ceded: never raise " +
                "a distance VPO's render optimizer set lower",
            "tree shadow trim. Not ceded: always runs. Ceded: stands down when VPO's shadow budget already " +
                "ends all shadows at or before TreeShadowDistance",
            "forced GCs (menu / idle / smart GC). Not ceded: run alongside VPO's GC control (they do different " +
                "things: VPO blocks collections during combat, this one collects at quiet moments). Ceded: " +
                "stand down when VPO's GC control is on",
            "dead-instance repair in ZNetScene.RemoveObjects. Not ceded: always runs. Ceded: on a dedicated " +
                "server, left to FiresGhettoNetworkMod when its 'Enable Instance Orphan Prune' is on",
            "removal cap (LimitRemovalsPerFrame). Not ceded: this cap runs and FiresGhettoNetworkMod's " +
                "'Max Destroys Per Frame' is set to 0 (its vanilla setting) in memory while it does. " +
                "Ceded: FGN's throttle handles removals while its limit is above 0",
            "idle object pass skip (22. Object Pass). Not ceded: this mod skips the object create/remove pass " +
                "while nothing changed, and VPO's sector scene cache stands down by itself because it sees " +
                "another mod's patch on that pass. Ceded: this mod's skip is removed again and VPO's cache " +
                "takes over within about 5 s when VPO's 'SectorCache' is on"
        };

        /// <summary>
        /// Creates one bool entry per feature, named Cede_ plus the Feature name and defaulting to
        /// false, and the SpreadRechecks switch. Tick does nothing until this has run.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            for (int i = 0; i < Count; i++)
            {
                cede[i] = c.Bind(Section, "Cede_" + ((Feature)i).ToString(), false,
                    "False (default) = this mod's version is in charge. true = hand the job to the other mod. " +
                    "Covers: " + Desc[i] + ".");
                // A change while a pass is running takes effect after it: the pass ends with step
                // = -1, and since next is now -1 the following Tick starts a fresh pass.
                cede[i].SettingChanged += delegate { next = -1f; };
            }
            // Read on every TickStep, so toggling it changes the mode from the next piece on.
            spread = c.Bind(Section, "SpreadRechecks", true,
                "While the world is visible, the 5-second re-check of the other mods' settings is done one feature " +
                "per frame instead of all features in one frame (a few reflection reads each). Same checks, same " +
                "order, same results. Off = all at once, as before.");
        }

        // A feature tells whether ITS OWN version is what runs right now. While it does, the other mod's
        // overlapping setting may be switched off in memory.
        internal static void SetOurs(Feature f, Func<bool> active)
        {
            // Forcing a new pass lets the new delegate's answer reach Drive and CheckOne without
            // waiting up to RecheckSec.
            ours[(int)f] = active;
            next = -1f;
        }

        internal static bool Ceded(Feature f)
        {
            // Reads the raw setting only; whether the other mod actually runs is Yield's question.
            ConfigEntry<bool> e = cede[(int)f];
            return e != null && e.Value;
        }

        // True while this feature is ceded and the other mod's version is on.
        internal static bool Yield(Feature f)
        {
            // Ticking first means the answer can be refreshed by this very call. Outside the game
            // that can be a whole pass; in spread mode it is at most one piece.
            Tick();
            return yielding[(int)f];
        }

        internal static void Tick()
        {
            // Bind has not run yet, so there are no entries to read.
            if (cede[0] == null) return;
            float now = UnityEngine.Time.realtimeSinceStartup;
            // A new pass starts only when none is running. For example, a pass that starts at 10.0
            // s sets next to 15.0 s, however many frames the pass then takes.
            if (step < 0 && now >= next)
            {
                next = now + RecheckSec;
                step = 0;
                passFrame0 = UnityEngine.Time.frameCount;
                passMax = 0.0;
                passSpread = false;
            }
            // inTick stops re-entry. A nested call, for instance from an ours delegate that itself
            // calls Yield, returns without stepping, so pieces are never run recursively.
            if (step < 0 || inTick) return;
            inTick = true;
            try
            {
                TickStep();
            }
            finally
            {
                inTick = false;
            }
        }

        /// <summary>
        /// Runs one piece, or the rest of the pass, and records how long it took for RecheckStats
        /// and the one-off log.
        /// </summary>
        static void TickStep()
        {
            bool inGame;
            try
            {
                // A local player counts as being in the world; an exception while checking counts
                // as not in the world.
                inGame = Player.m_localPlayer != null;
            }
            catch
            {
                inGame = false;
            }
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // Spreading is used only in the world. In menus and loading the whole pass still
                // runs in one frame.
                if (spread != null && spread.Value && inGame)
                {
                    int f = UnityEngine.Time.frameCount;
                    // This return leaves TickStep before the timing code below, so a skipped
                    // repeat call is not counted.
                    if (f == stepFrame) return; // one piece per frame
                    stepFrame = f;
                    Step();
                    sRcSteps++;
                    passSpread = true;
                }
                else
                {
                    while (step >= 0) Step(); // the old way: the whole pass this frame
                    sRcWhole++;
                }
            }
            catch (Exception ex)
            {
                // An exception aborts the rest of this pass. next was already set when the pass
                // began, so the next pass starts on schedule.
                step = -1;
                Log("recheck failed: " + ex.Message);
            }
            double ms = sw.Elapsed.TotalMilliseconds;
            // The cost goes to FrameCost only while in the world; the local totals count every
            // call.
            if (inGame) FrameCost.Add("overlap", ms, "mod overlap re-check", 0);
            if (ms > passMax) passMax = ms;
            if (ms > sRcMaxMs) sRcMaxMs = ms;
            sRcMs += ms;
            // step is back at -1, so this call finished or aborted the pass.
            if (step < 0)
            {
                sRcPasses++;
                if (passSpread) sRcSpreadPasses++;
                if (passSpread && !rcLogged)
                {
                    rcLogged = true;
                    // Worked example: with 3 holds and Count 11 a pass has 14 pieces; if it starts
                    // at frame 100 and runs one piece per frame, it ends at frame 113 and the log
                    // says 14 frames.
                    Log("SpreadRechecks: re-check pass spread over " +
                        (UnityEngine.Time.frameCount - passFrame0 + 1) + " frames, longest piece " +
                        passMax.ToString("0.00") + " ms (counted in STATS)");
                }
            }
        }

        /// <summary>
        /// Each call reports the counters since the previous call and then clears them.
        /// </summary>
        internal static string RecheckStats()
        {
            string line = "spreadRechecks " + (spread != null && spread.Value ? "on" : "off") +
                " passes=" + sRcPasses + " spreadPasses=" + sRcSpreadPasses +
                " pieces=" + sRcSteps + " wholeAtOnce=" + sRcWhole +
                " totalMs=" + sRcMs.ToString("0.0") + " longestPieceMs=" + sRcMaxMs.ToString("0.00");
            sRcWhole = sRcSteps = sRcSpreadPasses = sRcPasses = 0;
            sRcMs = sRcMaxMs = 0;
            return line;
        }

        // One re-check piece (spreadRechecks), or the old one-frame pass. The hold pieces go FIRST, so
        // while a switch-off is in memory the other mod's real on/off is always known before the feature
        // checks run and decide about ownership.
        static void Step()
        {
            // With the 3 holds, steps 0 to 2 call Drive and steps 3 to 13 call CheckOne(0) to
            // CheckOne(10); after step 13, step goes back to -1.
            int hn = holds.Count;
            if (step < hn)
            {
                Hold h = holds[step];
                try
                {
                    Drive(h);
                }
                catch (Exception ex)
                {
                    // A failing hold is logged and skipped; the pass goes on with the next piece.
                    Log(h.f + ": switch-off check failed (" + ex.GetType().Name + ": " + ex.Message + ")");
                }
            }
            else if (step - hn < Count)
            {
                CheckOne(step - hn);
            }
            step++;
            if (step >= hn + Count) step = -1;
        }

        // version changes whenever a feature's yielding state flips.
        internal static int Version
        {
            get { return version; }
        }

        /// <summary>
        /// Lists the yielding features and the features whose other-mod setting is held off, with
        /// "none" for an empty list.
        /// </summary>
        internal static string Summary()
        {
            List<string> ys = new List<string>();
            for (int i = 0; i < Count; i++)
            {
                if (yielding[i]) ys.Add(((Feature)i).ToString());
            }
            string holding = "";
            foreach (Hold h in holds)
            {
                if (h.held) holding += (holding.Length == 0 ? "" : ",") + h.f;
            }
            return (ys.Count == 0 ? "none" : string.Join(",", ys.ToArray())) +
                   " othersOff=" + (holding.Length == 0 ? "none" : holding);
        }

        /// <summary>
        /// Calls the delegate from SetOurs; a missing or throwing delegate counts as not active.
        /// </summary>
        static bool OursOn(Feature f)
        {
            try
            {
                Func<bool> fn = ours[(int)f];
                return fn != null && fn();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds this feature's state message and stores it, logging only when something changed.
        /// </summary>
        static void CheckOne(int i)
        {
            Feature f = (Feature)i;
            string why = null;
            bool other;
            try
            {
                // A throwing probe counts as the other mod not running, with the exception type as
                // the reason.
                other = Probe(f, out why);
            }
            catch (Exception ex)
            {
                other = false;
                why = "check failed (" + ex.GetType().Name + ")";
            }
            bool ced = cede[i].Value;
            // A feature yields only when the user ceded it and the other mod's version is really
            // on. Ceding toward a mod that is absent or switched off keeps ours running.
            bool y = other && ced;
            Hold h = HoldFor(f);
            string msg;
            if (y)
            {
                msg = f + " ceded: steps aside, " + why;
            }
            else if (ced)
            {
                msg = f + " ceded but runs: " + (why ?? "no other mod does this");
            }
            else if (h != null && h.held)
            {
                msg = f + " runs (ours): " + h.what + " switched off in memory while it does (was " +
                    Fmt(h.orig) + "; Cede_" + f + " = true gives it back)";
            }
            else
            {
                // Both run: the other mod is on and this feature is not ceded, but no hold is
                // active. That happens when the feature has no hold, when the other setting was
                // already off, or when ours is idle.
                msg = f + " runs (ours)" + (other
                    ? ": " + why + "; both run (" + (h == null
                        ? "no overlap that needs switching off"
                        : OursOn(f) ? "the other setting is already off" : "ours is not active right now") + ")"
                    : "");
            }
            // Messages contain values read from the other mods, such as a distance, so changing
            // those values also produces a new message.
            if (!known[i] || y != yielding[i] || msg != lastState[i])
            {
                // The first check of a feature stays silent when nothing overlaps and nothing is
                // held, which keeps the startup log short; every later change is logged.
                if (known[i] || y || other || (h != null && h.held)) Log(msg);
                if (y != yielding[i]) version++;
                known[i] = true;
                yielding[i] = y;
                reason[i] = why;
                lastState[i] = msg;
            }
        }

        /// <summary>
        /// Linear search over the three holds; null for features that have no setting to switch
        /// off.
        /// </summary>
        static Hold HoldFor(Feature f)
        {
            foreach (Hold h in holds) if (h.f == f) return h;
            return null;
        }

        // Static field or property by full type name.
        static ConfigEntryBase StaticEntry(string type, string member)
        {
            Type t = AccessTools.TypeByName(type);
            if (t == null) return null;
            FieldInfo f = AccessTools.Field(t, member);
            if (f != null && f.IsStatic)
            {
                return f.GetValue(null) as ConfigEntryBase;
            }
            PropertyInfo p = AccessTools.Property(t, member);
            if (p != null && p.GetGetMethod(true) != null && p.GetGetMethod(true).IsStatic)
            {
                return p.GetValue(null, null) as ConfigEntryBase;
            }
            return null;
        }

        /// <summary>
        /// Fallback through BepInEx's plugin table. The key is matched case-insensitively in any
        /// section, and the first match in enumeration order wins.
        /// </summary>
        static ConfigEntryBase CfgEntry(string guid, string key)
        {
            PluginInfo info;
            // A plugin that is listed but not yet instantiated has no Config to search, so this
            // returns null and callers try again later.
            if (!Chainloader.PluginInfos.TryGetValue(guid, out info) || info == null || info.Instance == null) return null;
            ConfigFile cfg = info.Instance.Config;
            if (cfg == null) return null;
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in cfg)
            {
                if (kv.Key != null && string.Equals(kv.Key.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            }
            return null;
        }

        // The field behind a config entry. ConfigEntry keeps its value in a private field typed like the
        // setting; nothing here assumes which type that is.
        static FieldInfo Backing(ConfigEntryBase e)
        {
            Type t = e.GetType();
            FieldInfo f = AccessTools.Field(t, "_typedValue");
            // The field name is tried first but accepted only when its type matches; otherwise the
            // first instance field of the setting's type is taken.
            if (f != null && f.FieldType == e.SettingType) return f;
            foreach (FieldInfo x in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (x.FieldType == e.SettingType) return x;
            }
            return null;
        }

        /// <summary>
        /// bool is taken as it is; anything convertible to a number is on when above zero, so 3 is
        /// on and 0 or -1 is off; unconvertible values are off.
        /// </summary>
        static bool IsOn(object v)
        {
            if (v == null) return false;
            if (v is bool) return (bool)v;
            try
            {
                return Convert.ToDouble(v, CultureInfo.InvariantCulture) > 0.0;
            }
            catch
            {
                return false;
            }
        }

        static string Fmt(object v)
        {
            return v == null ? "null" : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts the hold's off value to the setting's own type. For example, the int 0 becomes
        /// 0f for a float setting, so SetValue accepts it and the later Equals checks against
        /// values read back match. If conversion fails, the raw value is returned.
        /// </summary>
        static object Off(Hold h)
        {
            try
            {
                return Convert.ChangeType(h.off, h.e.SettingType, CultureInfo.InvariantCulture);
            }
            catch
            {
                return h.off;
            }
        }

        // Find the other mod's config entry the first time that mod is present, read it on every check
        // (so the other mod's own setting wins while ours stands down), and overwrite it in memory while
        // it runs and ours is on. The file is never written; the save guard below puts the other mod's
        // value back around every save.
        static void Drive(Hold h)
        {
            // The lookup runs once per hold and then sticks: either the entry and its field are
            // kept, or the hold is disabled.
            if (!h.looked)
            {
                // This checks whether either other mod is loaded, not just this hold's mod; each
                // find delegate checks its own mod.
                if (!Loaded(FgnGuid) && !Loaded(VpoGuid))
                {
                    h.looked = true; // neither installed; nothing to look for
                    return;
                }
                h.e = h.find();
                if (h.e == null)
                {
                    // Setting not found yet: try again until the world is up.
                    if (ZNet.instance != null) h.looked = true;
                    return;
                }
                h.looked = true;
                h.fi = Backing(h.e);
                if (h.fi == null)
                {
                    Log(h.f + ": cannot switch off " + h.what + " (its value field was not found); both run");
                    // With no field to write, e stays null and looked stays true, so the early
                    // return below keeps this hold inactive.
                    h.e = null;
                    return;
                }
            }
            if (h.e == null) return;
            // Hold the other setting off only while not ceded and ours is actually running.
            bool want = !Ceded(h.f) && OursOn(h.f);
            object cur = h.fi.GetValue(h.e);
            // The value no longer equals what was written, so something changed it while it was
            // held.
            if (h.held && !object.Equals(cur, h.written))
            {
                // The other mod's setting was changed while it was off in memory. Ours wins only when
                // ours is on (it is switched off again); otherwise the new value stays and is remembered
                // as the other mod's own.
                h.orig = cur;
                // Example: 0 was written and the user sets 5. If ours is still on, orig becomes 5
                // and 0 is written again; if not, 5 stays, the hold ends, and 5 is the other mod's
                // value.
                if (want && IsOn(cur))
                {
                    object offv = Off(h);
                    h.fi.SetValue(h.e, offv);
                    h.written = offv;
                    Log(h.f + ": " + h.what + " was changed to " + Fmt(cur) +
                        " while switched off; switched off again in memory (set Cede_" + h.f + " = true to let it run)");
                }
                else
                {
                    h.held = false;
                    Log(h.f + ": " + h.what + " was changed to " + Fmt(cur) + "; left as it is");
                }
            }
            else if (want && !h.held)
            {
                // Already off means nothing is claimed, so held stays false and orig is not
                // recorded.
                if (!IsOn(cur)) return; // already off; nothing to claim
                // The save guard is in place before the first write, so a later Save cannot store
                // the switched-off value.
                EnsureSaveGuard();
                object offv = Off(h);
                h.orig = cur;
                h.fi.SetValue(h.e, offv);
                h.written = offv;
                h.held = true;
                Log(h.f + ": switched off " + h.what + " in memory (was " + Fmt(cur) +
                    ") while this mod's version runs; its .cfg file keeps " + Fmt(cur));
            }
            else if (!want && h.held)
            {
                h.held = false;
                // The original goes back only if the field still holds what was written; any other
                // value is left as it is.
                if (object.Equals(cur, h.written)) h.fi.SetValue(h.e, h.orig);
                Log(h.f + ": " + h.what + " put back to " + Fmt(h.orig) + " (" +
                    (Ceded(h.f) ? "Cede_" + h.f + " = true" : "this mod's version is not active") + ")");
            }
        }

        // Last line of defence for the other mods' setting entries: a ConfigFile.Save while a hold is
        // in memory would write our switch-off value to that mod's .cfg. Put the other mod's value back
        // before the real Save and this mod's value afterwards. No-op while nothing is held. Lives as
        // long as the mod.
        static void EnsureSaveGuard()
        {
            if (saveGuard) return;
            saveGuard = true;
            try
            {
                MethodInfo target = AccessTools.Method(typeof(ConfigFile), "Save", Type.EmptyTypes);
                new Harmony("vpf.ValheimPerformanceFixes.overlap").Patch(target,
                    prefix: new HarmonyMethod(typeof(Overlap), "SavePre"),
                    postfix: new HarmonyMethod(typeof(Overlap), "SavePost"));
            }
            catch (Exception ex)
            {
                // Without the guard, every held value is restored at once.
                Log("save guard failed (" + ex.Message + "); switch-offs are put back now so they can never be saved");
                foreach (Hold h in holds)
                {
                    if (h.held && h.e != null)
                    {
                        h.held = false;
                        h.fi.SetValue(h.e, h.orig);
                    }
                }
                // Clearing e makes Drive return early for every hold from now on; looked stays
                // true, so nothing is looked up or held again.
                for (int i = 0; i < holds.Count; i++) holds[i].e = null;
            }
        }

        /// <summary>
        /// Before a save, each held entry that belongs to the file being saved, and still holds the
        /// written value, gets the other mod's value back. swapped records which entries SavePost
        /// must re-apply.
        /// </summary>
        static void SavePre(ConfigFile __instance)
        {
            foreach (Hold h in holds)
            {
                h.swapped = false;
                try
                {
                    if (h.held && h.e != null && ReferenceEquals(h.e.ConfigFile, __instance) &&
                        object.Equals(h.fi.GetValue(h.e), h.written))
                    {
                        h.fi.SetValue(h.e, h.orig);
                        h.swapped = true;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// After a save, the switched-off value is written again, but only if the entry is still
        /// held and still shows the restored value.
        /// </summary>
        static void SavePost(ConfigFile __instance)
        {
            foreach (Hold h in holds)
            {
                if (!h.swapped) continue;
                h.swapped = false;
                try
                {
                    if (h.held && object.Equals(h.fi.GetValue(h.e), h.orig)) h.fi.SetValue(h.e, h.written);
                }
                catch
                {
                }
            }
        }

        static void Log(string s)
        {
            // Logging never throws; it does nothing while the plugin logger is null.
            try { if (PerformanceFixesPlugin.Log != null) PerformanceFixesPlugin.Log.LogInfo("[Mod Overlap] " + s); } catch { }
        }

        static bool Loaded(string guid)
        {
            // Presence in BepInEx's plugin table by GUID.
            try { return Chainloader.PluginInfos.ContainsKey(guid); } catch { return false; }
        }

        // Static field or property of another mod, looked up once by name. A config entry is read
        // through its BoxedValue on every call, so a config change is seen on the next check.
        static object Static(string type, string member)
        {
            // Lookups are cached by "type|member". A name that resolves to nothing is cached as
            // null and not looked up again.
            string key = type + "|" + member;
            MemberInfo mi;
            if (!members.TryGetValue(key, out mi))
            {
                Type t = AccessTools.TypeByName(type);
                mi = t == null ? null : (MemberInfo)AccessTools.Field(t, member) ?? AccessTools.Property(t, member);
                members[key] = mi;
            }
            object v = null;
            FieldInfo f = mi as FieldInfo;
            if (f != null) v = f.GetValue(null);
            PropertyInfo p = mi as PropertyInfo;
            // A field wins over a property of the same name.
            if (f == null && p != null) v = p.GetValue(null, null);
            ConfigEntryBase cfg = v as ConfigEntryBase;
            // A config entry is unwrapped to its current value, so Flag and Num see the setting
            // and not the entry object.
            if (cfg != null) v = cfg.BoxedValue;
            return v;
        }

        /// <summary>
        /// Only a real true bool counts; a missing member, null or a number all give false.
        /// </summary>
        static bool Flag(string type, string member)
        {
            object v = Static(type, member);
            return v is bool && (bool)v;
        }

        /// <summary>
        /// def is returned when the member is missing or its value cannot be converted to float.
        /// </summary>
        static float Num(string type, string member, float def)
        {
            object v = Static(type, member);
            try { return v == null ? def : Convert.ToSingle(v, CultureInfo.InvariantCulture); } catch { return def; }
        }

        /// <summary>
        /// True when any Harmony owner id of m contains owner, compared case-insensitively; null
        /// methods and lookup errors give false.
        /// </summary>
        static bool PatchedBy(MethodBase m, string owner)
        {
            if (m == null) return false;
            Patches info;
            try { info = Harmony.GetPatchInfo(m); } catch { return false; }
            if (info == null) return false;
            foreach (string o in info.Owners)
            {
                if (o != null && o.IndexOf(owner, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        // FGN's effective time-slice decision: its own method when present (looked up by name so its
        // absence is normal), else its 'Enable Time-Slice Instantiation' entry.
        static bool FgnTimeSlice()
        {
            if (!fgnLooked)
            {
                fgnLooked = true;
                Type t = AccessTools.TypeByName("FiresGhettoNetworkMod.AutoTune.EffectiveConfig");
                if (t != null) fgnTimeSlice = AccessTools.Method(t, "TimeSliceInstantiationEnabled", Type.EmptyTypes);
            }
            Hold h = HoldFor(Feature.SpawnBudget);
            if (h != null && h.held) return IsOn(h.orig); // FGN's switch is off in memory (ours runs)
            if (fgnTimeSlice != null)
            {
                // Static call with no arguments; a non-bool result counts as off.
                object r = fgnTimeSlice.Invoke(null, null);
                return r is bool && (bool)r;
            }
            return Flag(FgnMain, "ConfigEnableTimeSliceInstantiation");
        }

        // Does the other mod's switch for this feature look effectively on? `why` is the word the log shows.
        static bool Probe(Feature f, out string why)
        {
            why = null;
            switch (f)
            {
                case Feature.SpawnBudget:
                    if (!Loaded(FgnGuid)) return false;
                    // Being loaded is not enough; its patch on CreateObjects must be present.
                    if (!PatchedBy(AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateObjects"), FgnGuid))
                    {
                        why = "FiresGhettoNetworkMod is loaded but does not patch ZNetScene.CreateObjects";
                        return false;
                    }
                    if (!FgnTimeSlice())
                    {
                        why = "FiresGhettoNetworkMod time-slice instantiation is off";
                        return false;
                    }
                    why = "FiresGhettoNetworkMod time-slice instantiation is on (it budgets object " +
                        "creation while you play)";
                    return true;
                case Feature.AutoScale:
                {
                    if (!Loaded(VpoGuid)) return false;
                    Hold h = HoldFor(Feature.AutoScale);
                    // While held the live entry reads off, so the stored original decides.
                    if (h != null && h.held)
                    {
                        why = "VPO adaptive resolution is set on in its config";
                        return IsOn(h.orig);
                    }
                    if (!Flag("ValheimEngineOptimizer.Modules.LargeSceneConfig", "AdaptiveResolution"))
                    {
                        why = "VPO adaptive resolution is off";
                        return false;
                    }
                    if (!Flag("ValheimEngineOptimizer.Modules.SceneGpuBudgetManager", "GpuTimingsAvailable"))
                    {
                        why = "VPO adaptive resolution is on but has no GPU timings (it is not scaling)";
                        return false;
                    }
                    // When the game's own automatic target resolution is on, the other mod's
                    // scaling is not counted as running.
                    if (Flag("UpscaledFrameBuffer", "m_autoTargetResolution"))
                    {
                        why = "VPO adaptive resolution is on but the game's automatic render resolution is in charge";
                        return false;
                    }
                    why = "VPO adaptive resolution is working (minimum render scale " +
                        Num("ValheimEngineOptimizer.Modules.LargeSceneConfig", "MinimumRenderScale", 0.75f).ToString("0.00") + ")";
                    return true;
                }
                case Feature.SceneLod:
                    if (!Loaded(VpoGuid)) return false;
                    // Presence of the member decides; Num with default 0 only feeds the log text.
                    if (Static("VPO_WATER.Modules.ENGINE.SceneLODOptimizer", "FarDistance") == null)
                    {
                        why = "VPO Scene LOD optimizer not found";
                        return false;
                    }
                    why = "VPO Scene LOD optimizer is present (its far distance " +
                        Num("VPO_WATER.Modules.ENGINE.SceneLODOptimizer", "FarDistance", 0f).ToString("0") + " m)";
                    return true;
                case Feature.Grass:
                    // Ours only steps aside while VPO's vegetation optimiser is on AND it really patched the grass.
                    if (!Loaded(VpoGuid)) return false;
                    if (!Flag("ValheimEngineOptimizer.Modules.VegetationOptimizerPatches", "Enabled"))
                    {
                        why = "VPO vegetation optimizer is off";
                        return false;
                    }
                    if (!PatchedBy(AccessTools.DeclaredMethod(typeof(ClutterSystem), "Awake"), VpoGuid))
                    {
                        why = "VPO vegetation optimizer is on but does not patch the grass";
                        return false;
                    }
                    why = "VPO vegetation optimizer patches the grass (distance x" +
                        Num("ValheimEngineOptimizer.Modules.VegetationOptimizerPatches", "ClutterDistanceScale", 1f).ToString("0.00") + ", amount x" +
                        Num("ValheimEngineOptimizer.Modules.VegetationOptimizerPatches", "ClutterAmountScale", 1f).ToString("0.00") + ")";
                    return true;
                case Feature.Particles:
                    if (!Loaded(VpoGuid)) return false;
                    if (!Flag("ValheimEngineOptimizer.Modules.ParticleOptimizerPatches", "Enabled"))
                    {
                        why = "VPO particle optimizer is off";
                        return false;
                    }
                    // The optimizer counts only when its patch on ZNetScene.CreateObject is in
                    // place.
                    if (!PatchedBy(AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateObject"), VpoGuid))
                    {
                        why = "VPO particle optimizer is on but its object hook is not in place";
                        return false;
                    }
                    why = "VPO particle optimizer is on";
                    return true;
                case Feature.LayerCull:
                    if (!Loaded(VpoGuid)) return false;
                    if (!Flag("ValheimEngineOptimizer.Modules.RenderOptimizer", "Enabled"))
                    {
                        why = "VPO render optimizer is off";
                        return false;
                    }
                    why = "VPO render optimizer sets layer cull distances (default " +
                        Num("ValheimEngineOptimizer.Modules.RenderOptimizer", "DefaultLayerCullDistance", 0f).ToString("0") + " m)";
                    return true;
                case Feature.TreeShadows:
                    // The tree trim only stands down when VPO's shadow budget already ends shadows at or before ours.
                    if (!Loaded(VpoGuid)) return false;
                    if (!Flag("ValheimEngineOptimizer.Modules.LargeSceneConfig", "ShadowBudget"))
                    {
                        why = "VPO shadow budget is off";
                        return false;
                    }
                    // float.MaxValue as the default means a missing value is always treated as
                    // farther than ours.
                    float vpoDist = Num("ValheimEngineOptimizer.Modules.LargeSceneConfig", "ShadowDistance", float.MaxValue);
                    // Example: with OurTreeShadowDistance 70, a value of 100 keeps the trim
                    // running, while 60 or 70 lets a ceded trim stand down.
                    if (vpoDist > OurTreeShadowDistance)
                    {
                        why = "VPO shadow budget ends shadows at " + vpoDist.ToString("0") +
                            " m, beyond TreeShadowDistance " + OurTreeShadowDistance.ToString("0") +
                            " m, so the tree trim still helps";
                        return false;
                    }
                    why = "VPO shadow budget already ends all shadows at " + vpoDist.ToString("0") +
                        " m (TreeShadowDistance " + OurTreeShadowDistance.ToString("0") + " m)";
                    return true;
                case Feature.Gc:
                    if (!Loaded(VpoGuid)) return false;
                    if (!Flag("ValheimEngineOptimizer.Modules.GCPatches", "Enabled"))
                    {
                        why = "VPO GC control is off";
                        return false;
                    }
                    why = "VPO GC control is on";
                    return true;
                case Feature.OrphanPrune:
                    // FGN's orphan prune only runs on a dedicated server.
                    if (!Loaded(FgnGuid)) return false;
                    // Outside a dedicated server, or before ZNet exists, the other prune is not
                    // counted.
                    if (ZNet.instance == null || !ZNet.instance.IsDedicated())
                    {
                        why = "FiresGhettoNetworkMod only prunes broken entries on a dedicated server";
                        return false;
                    }
                    if (!PatchedBy(AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateDestroyObjects"), FgnGuid))
                    {
                        why = "FiresGhettoNetworkMod server object pass is not in place";
                        return false;
                    }
                    if (!Flag(FgnMain, "ConfigEnableInstanceOrphanPrune"))
                    {
                        why = "FiresGhettoNetworkMod instance orphan prune is off";
                        return false;
                    }
                    why = "FiresGhettoNetworkMod instance orphan prune is on (server)";
                    return true;
                case Feature.RemovalCap:
                {
                    // FGN only caps removals while its own limit is above 0. While it is switched off in
                    // memory, its own value is the one it had before.
                    if (!Loaded(FgnGuid)) return false;
                    Hold h = HoldFor(Feature.RemovalCap);
                    // Source order: the held original, then the live field, then a fresh lookup.
                    // For example, a held original of 50 counts as on even though the live value
                    // is 0.
                    object lv = (h != null && h.held) ? h.orig
                        : (h != null && h.e != null ? h.fi.GetValue(h.e) : null);
                    if (lv == null)
                    {
                        // Static member first, then the config key, matching the RemovalCap hold's
                        // own find.
                        ConfigEntryBase lim = StaticEntry(FgnMain, "ConfigClientMaxDestroysPerFrame") ??
                                              CfgEntry(FgnGuid, "Max Destroys Per Frame");
                        if (lim != null) lv = lim.BoxedValue;
                    }
                    if (!IsOn(lv))
                    {
                        why = "FiresGhettoNetworkMod 'Max Destroys Per Frame' is 0 (it does not cap removals)";
                        return false;
                    }
                    why = "FiresGhettoNetworkMod 'Max Destroys Per Frame' is " + Fmt(lv);
                    return true;
                }
                case Feature.IdlePass:
                    if (!Loaded(VpoGuid)) return false;
                    if (!Flag("ValheimEngineOptimizer.Modules.LargeSceneConfig", "SectorCache"))
                    {
                        why = "VPO sector scene cache is off";
                        return false;
                    }
                    why = "VPO sector scene cache skips idle object passes";
                    return true;
            }
            return false;
        }

        // FGN's ConfigClientMaxDestroysPerFrame for the removal cap's sizing: 0 means FGN does not cap
        // removals (or is not there). 1 is returned while FGN is present but its setting is not readable yet.
        internal static double FgnDestroyLimit()
        {
            if (!Loaded(FgnGuid)) return 0.0;
            if (fgnLimitLooked && fgnLimit == null) return 0.0; // looked and not found
            if (fgnLimit == null)
            {
                fgnLimit = StaticEntry(FgnMain, "ConfigClientMaxDestroysPerFrame") ??
                           CfgEntry(FgnGuid, "Max Destroys Per Frame");
                if (fgnLimit != null || ZNet.instance != null) fgnLimitLooked = true;
                if (fgnLimit == null) return fgnLimitLooked ? 0.0 : 1.0;
            }
            try
            {
                // A read or conversion error also returns 1, the same as "present but unreadable".
                object v = fgnLimit.BoxedValue;
                return v == null ? 0.0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 1.0;
            }
        }

        // True while VPO's CurrentScale is still above its MinimumRenderScale, i.e. VPO has room left to scale.
        internal static bool VpoScaleAboveMin(out float cur, out float min)
        {
            // Defaults of 1 and 0.75 apply when the other mod's members are missing.
            cur = Num("ValheimEngineOptimizer.Modules.SceneGpuBudgetManager", "CurrentScale", 1f);
            min = Num("ValheimEngineOptimizer.Modules.LargeSceneConfig", "MinimumRenderScale", 0.75f);
            // The 0.01 margin treats a value just above the minimum as at the minimum: with min
            // 0.75, cur 0.80 gives true and cur 0.755 gives false.
            return cur > min + 0.01f;
        }

        // ---- switch overlaps ----------------------------------------------------------------------
        sealed class Hold
        {
            public Feature f;
            public string what;
            public Func<ConfigEntryBase> find;
            /// <summary>
            /// Value written while held, converted to the setting's type by Off.
            /// </summary>
            public object off;
            public ConfigEntryBase e;
            public FieldInfo fi;
            /// <summary>
            /// looked ends the lookup; held means the off value is in memory; swapped marks a save
            /// in progress.
            /// </summary>
            public bool looked;
            public bool held;
            public bool swapped;
            /// <summary>
            /// orig is the other mod's own value, restored on release and around saves; written is
            /// what was written, used to detect outside changes.
            /// </summary>
            public object orig;
            public object written;
        }

        // The other mods' settings that are switched off in memory while this mod's version runs.
        static readonly List<Hold> holds = new List<Hold>
        {
            new Hold
            {
                f = Feature.SpawnBudget,
                what = "FiresGhettoNetworkMod 'Enable Time-Slice Instantiation'",
                off = false,
                find = delegate
                {
                    if (!Loaded(FgnGuid)) return null;
                    return StaticEntry(FgnMain, "ConfigEnableTimeSliceInstantiation");
                }
            },
            new Hold
            {
                f = Feature.RemovalCap,
                what = "FiresGhettoNetworkMod 'Max Destroys Per Frame'",
                off = 0,
                find = delegate
                {
                    if (!Loaded(FgnGuid)) return null;
                    return StaticEntry(FgnMain, "ConfigClientMaxDestroysPerFrame") ??
                           CfgEntry(FgnGuid, "Max Destroys Per Frame");
                }
            },
            new Hold
            {
                f = Feature.AutoScale,
                what = "VPO 'Adaptive Resolution'",
                off = false,
                find = delegate
                {
                    if (!Loaded(VpoGuid)) return null;
                    return StaticEntry("ValheimEngineOptimizer.Modules.LargeSceneConfig", "AdaptiveResolution");
                }
            }
        };

        /// <summary>
        /// Cache for Static, keyed by "type|member"; it also stores null for names that did not
        /// resolve.
        /// </summary>
        static readonly Dictionary<string, MemberInfo> members = new Dictionary<string, MemberInfo>();
    }
}
