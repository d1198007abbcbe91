/*
 * Times the inventory screen's per-frame work just after it opens and, if the split setting is on,
 * defers part of that work by one frame. Opened marks the open frame and starts a short logging
 * window. The prefix and postfix on InventoryGui.Update time each frame, and the sub-call patches
 * add their durations to a per-frame table; all of them read one shared stopwatch. Each frame's
 * line is held back and written at the next Update, so it can carry that frame's length. On the
 * first Update after the open frame, SkipPre makes Harmony skip the side-panel calls for that one
 * frame.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RenderTrim
{
    // First frame of every inventory open: put each per-frame UI-update call on a clock, log exactly
    // that, and optionally push the calls that update the side panels (container, character stats,
    // weights, recipe and repair) to the next frame, which is updated every frame anyway and shows them there.
    // The item grid is still updated on the open frame.
    // The prefixes run first and the postfixes last (Priority.First / Priority.Last), so the clock
    // includes other mods' patches on these calls.
    internal static class InvSplit
    {
        /// <summary>
        /// Read on every patched call, so toggling either setting takes effect from the next frame
        /// without re-patching; the null checks elsewhere cover calls made before Init has bound
        /// them.
        /// </summary>
        private static ConfigEntry<bool> splitOn, breakdownOn;
        private static System.Action<string> log;

        // the per-frame calls that update the side panels: these are deferred.
        private static readonly string[] deferable = { "UpdateContainer", "UpdateCharacterStats", "UpdateInventoryWeight", "UpdateContainerWeight", "UpdateRecipe", "UpdateRepair" };

        // the rest is only put on the clock
        private static readonly string[] timedOnly = { "UpdateGamepad", "UpdateInventory", "UpdateItemDrag", "UpdateSplitDialog" };
        /// <summary>
        /// Looked up by the original method's name in SkipPre; it holds the same six names as
        /// deferable.
        /// </summary>
        private static readonly HashSet<string> skipSet = new HashSet<string>(deferable);

        /// <summary>
        /// One clock shared by every prefix and postfix; only differences between its readings are
        /// used, in milliseconds.
        /// </summary>
        private static readonly Stopwatch sw = Stopwatch.StartNew();
        private static bool pending;                 // an open is waiting to be traced / split
        private static int showFrame = -1;           // the frame of the last open
        private static int firstFrame = -1;          // first frame that its per-frame compute runs on
        private static int logUntil = -1;            // breakdown: log the per-frame lines up to this frame
        private static int curFrame = -1;            // the frame updT0/parts are reset for
        /// <summary>
        /// updT0 is the stopwatch reading when the current Update's timing began, and updMs is the
        /// last measured duration.
        /// </summary>
        private static double updT0, updMs;
        /// <summary>
        /// Milliseconds per sub-call name for the frame in curFrame, summed over repeated calls in
        /// that frame.
        /// </summary>
        private static readonly Dictionary<string, double> parts = new Dictionary<string, double>();
        /// <summary>
        /// A finished frame's line waits here until the next Update, when that frame's length is
        /// known.
        /// </summary>
        private static string prevLine;
        private static int prevFrame = -1;
        private static int updFrame = -1;            // frame of the last patched Update's timing start
        /// <summary>
        /// Counters since the last Stats call, which reads and zeroes them.
        /// </summary>
        private static int sOpens, sSplit, sSkipped; private static double sWorstUpd;

        internal static void Init(ConfigFile cfg, Harmony h, System.Action<string> l)
        {
            log = l;
            splitOn = cfg.Bind("9. UI Warm-up", "SplitOpenUpdate", true,
                "In the first frame after you open the inventory in the world, only your own item grid is updated; the container, character stats, weights, recipe and repair panels are updated " +
                "from the next frame on (they are updated every frame anyway, so they show up about one frame later, during the open animation). Spreads the 40-72 ms frame after each open over two frames. Off = vanilla.");
            breakdownOn = cfg.Bind("9. UI Warm-up", "LogOpenBreakdown", true,
                "For the first 3 frames after each inventory open, write the time of the inventory's per-frame update and of each of its parts (with other mods' patches on them) to RenderTrim.log.");
            try
            {
                // Update gets the outer clock; if it is not found, only the total is lost and the
                // sub-call patches below are still applied.
                var u = AccessTools.DeclaredMethod(typeof(InventoryGui), "Update");
                if (u != null)
                    h.Patch(u,
                        prefix: new HarmonyMethod(typeof(InvSplit), nameof(UpdPre)) { priority = Priority.First },
                        postfix: new HarmonyMethod(typeof(InvSplit), nameof(UpdPost)) { priority = Priority.Last });
                // p counts the patched sub-calls; names that are not found are listed in the log
                // line.
                int p = 0; string missing = "";
                foreach (var n in deferable)
                    if (PatchSub(h, n, true)) p++; else missing += n + " ";
                foreach (var n in timedOnly)
                    if (PatchSub(h, n, false)) p++; else missing += n + " ";
                l("inventory open split: patched " + p + " calls" + (missing.Length > 0 ? ", not found: " + missing : "") + " (split=" + splitOn.Value + " breakdown=" + breakdownOn.Value + ")");
            }
            catch (System.Exception e)
            {
                l("inventory open split patch FAILED: " + e.Message);
            }
        }

        private static bool PatchSub(Harmony h, string name, bool canSkip)
        {
            try
            {
                var m = AccessTools.DeclaredMethod(typeof(InventoryGui), name);
                if (m == null) return false;
                h.Patch(m,
                    prefix: new HarmonyMethod(typeof(InvSplit), canSkip ? nameof(SkipPre) : nameof(TimePre)) { priority = Priority.First },
                    postfix: new HarmonyMethod(typeof(InvSplit), nameof(SubPost)) { priority = Priority.Last });
                return true;
            }
            catch (System.Exception e) { log?.Invoke("inventory open split: " + name + " not patched: " + e.Message); return false; }
        }

        // called when the inventory opens
        internal static void Opened()
        {
            if (!Plugin.Active) return;
            showFrame = Time.frameCount; pending = true;
            firstFrame = -1; sOpens++;
            // Example: an open on frame 100 gives logUntil 103, so lines +0 to +3 are logged.
            logUntil = breakdownOn != null && breakdownOn.Value ? showFrame + 3 : -1;
            parts.Clear(); updMs = 0;
            // Restarting the clock here means that if the open happens while Update is already
            // running, UpdPost on this frame measures only the rest after the open, which is how
            // the open-frame line is labelled.
            curFrame = showFrame; updT0 = sw.Elapsed.TotalMilliseconds; updFrame = showFrame;
        }

        private static bool Logging => logUntil >= 0 && Time.frameCount <= logUntil;

        private static void UpdPre(InventoryGui __instance)
        {
            int f = Time.frameCount;
            if (prevLine != null && f > prevFrame)
            {
                // Time.unscaledDeltaTime read in the next frame is roughly the length of the frame
                // the line describes, so the line is written only now.
                log?.Invoke(prevLine + " frameMs=" + (Time.unscaledDeltaTime * 1000f).ToString("0.0"));
                prevLine = null;
            }
            // The first Update on a later frame than the open becomes firstFrame, the only frame
            // on which SkipPre defers. Example: open on 100, side panels skipped on 101, updated
            // again from 102.
            if (pending && f > showFrame)
            {
                pending = false; firstFrame = f;
                if (splitOn != null && splitOn.Value) sSplit++;
            }
            if (Logging)
            {
                // Clearing only on a new frame keeps sub-call times that were already added during
                // this frame.
                if (curFrame != f) { parts.Clear(); curFrame = f; }
                updT0 = sw.Elapsed.TotalMilliseconds; updFrame = f;
            }
        }
        private static void UpdPost()
        {
            if (!Logging) return;
            int f = Time.frameCount;
            // Skips a frame whose timing start was not set on this same frame by UpdPre or Opened.
            if (updFrame != f) return;
            updMs = sw.Elapsed.TotalMilliseconds - updT0;
            if (updMs > sWorstUpd) sWorstUpd = updMs;
            var sb = new System.Text.StringBuilder();
            sb.Append("inventory open +").Append(f - showFrame).Append(f == showFrame ? " frame: Update(rest after the open)=" : " frame: Update=").Append(updMs.ToString("0.0")).Append("ms");
            foreach (var kv in parts) sb.Append(' ').Append(kv.Key).Append('=').Append(kv.Value.ToString("0.0"));
            if (f == firstFrame && splitOn != null && splitOn.Value) sb.Append(" (split: container/stats/weights/recipe/repair left to the next frame)");
            prevLine = sb.ToString(); prevFrame = f;
            // Logging ends after the last frame's line is built; that line is still written at the
            // next Update.
            if (f >= logUntil) logUntil = -1;
        }

        private static bool SkipPre(MethodBase __originalMethod, out double __state)
        {
            // -1 marks a call that is not timed, and SubPost ignores it.
            __state = Logging ? sw.Elapsed.TotalMilliseconds : -1;
            // Returning false makes Harmony skip the game's method for this frame. SubPost still
            // runs, so the logged time then covers only what remains of the call.
            if (firstFrame == Time.frameCount && splitOn != null && splitOn.Value && Plugin.Active && skipSet.Contains(__originalMethod.Name))
            {
                sSkipped++;
                return false;
            }
            return true;
        }
        private static void TimePre(out double __state)
        {
            __state = Logging ? sw.Elapsed.TotalMilliseconds : -1;
        }
        private static void SubPost(MethodBase __originalMethod, double __state)
        {
            if (__state < 0 || !Logging) return;
            // Example: UpdateContainerWeight is logged as ContainerWeight.
            string nm = __originalMethod.Name.StartsWith("Update") ? __originalMethod.Name.Substring(6) : __originalMethod.Name;
            // Missing names start at 0, so repeated calls within a frame add up.
            double prev; parts.TryGetValue(nm, out prev);
            parts[nm] = prev + (sw.Elapsed.TotalMilliseconds - __state);
        }

        internal static string Stats()
        {
            string r = "invOpen opens=" + sOpens + " split=" + sSplit + " (" + (splitOn != null && splitOn.Value ? "on" : "off")
                + ") callsMovedToNextFrame=" + sSkipped + " worstUpdateMs=" + sWorstUpd.ToString("0.0");
            // Zeroing makes each Stats line cover only the span since the previous call.
            sOpens = sSplit = sSkipped = 0; sWorstUpd = 0;
            return r;
        }
    }
}
