/*
 * Records how many milliseconds each owner spent per frame, in four slots picked by frame number,
 * so the current frame and up to three earlier ones can still be read back. A slot is cleared
 * lazily when a different frame lands on it. Add and AddOwn write into the slots and grow Total,
 * while FrameMs and Describe read a given frame's slot. Tag and MarkWorldBuild each keep one
 * marker with a frame window, which TagAt and WorldBuildBusy check.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimPerformanceFixes
{
    // Per-frame work totals by owner in 4 rotating slots, shared by all modules.
    internal static class FrameCost
    {
        // sum of all records added to the current frame
        internal static double Total;

        private sealed class Slot
        {
            /// <summary>
            /// A slot starts at -1, which matches no real frame, so the first Get for any frame
            /// clears it and claims it.
            /// </summary>
            public int frame = -1;
            public readonly Dictionary<string, double> ms = new Dictionary<string, double>();
            /// <summary>
            /// This holds the label of each owner's single largest record, and topMs holds that
            /// record's time.
            /// </summary>
            public readonly Dictionary<string, string> top = new Dictionary<string, string>();
            public readonly Dictionary<string, double> topMs = new Dictionary<string, double>();
            /// <summary>
            /// This is the number of records per owner, which Describe shows as extra counts.
            /// </summary>
            public readonly Dictionary<string, int> n = new Dictionary<string, int>();
        }

        private static readonly Slot[] slots = { new Slot(), new Slot(), new Slot(), new Slot() };

        private static Slot Get(int f)
        {
            // For non-negative frames, f & 3 equals f mod 4: frame 10 uses slot 2, and frame 14
            // later reuses and clears it.
            Slot s = slots[f & 3];
            if (s.frame != f)
            {
                s.frame = f;
                s.ms.Clear(); s.top.Clear(); s.topMs.Clear(); s.n.Clear();
            }
            return s;
        }

        // adds only what was not already recorded by other Adds since `totalAtStart` was read
        internal static double AddOwn(string owner, double ms, double totalAtStart, string what = null)
        {
            // Subtracting the growth of Total leaves out time that nested Adds already recorded.
            // For example, with totalAtStart 5, Total 8 and ms 10, it records 7. If the nested
            // records exceed ms, nothing is recorded and a negative value is returned.
            double rest = ms - (Total - totalAtStart);
            if (rest > 0d) Add(owner, rest, what);
            return rest;
        }

        internal static void Add(string owner, double ms, string what = null, int frameOffset = 0)
        {
            if (owner == null || ms <= 0d) return;
            try
            {
                Slot s = Get(Time.frameCount + frameOffset);
                // Records for other frames go into that frame's slot without changing Total, so
                // Total grows only with records for the current frame.
                if (frameOffset == 0) Total += ms;
                double cur;
                s.ms.TryGetValue(owner, out cur);
                s.ms[owner] = cur + ms;
                int n;
                s.n.TryGetValue(owner, out n);
                s.n[owner] = n + 1;
                if (what != null)
                {
                    double best;
                    // A larger record replaces the label, and on a tie the earlier label stays.
                    if (!s.topMs.TryGetValue(owner, out best) || ms > best)
                    {
                        s.topMs[owner] = ms; s.top[owner] = what;
                    }
                }
            }
            catch { }
        }

        // what the other owners added during this frame
        internal static double FrameMs(int f, string exceptOwner)
        {
            Slot s = slots[f & 3];
            // If the slot was never written or now belongs to another frame, including any frame
            // more than three back, the result is 0.
            if (s.frame != f) return 0d;
            double sum = 0d;
            foreach (KeyValuePair<string, double> p in s.ms) if (p.Key != exceptOwner) sum += p.Value;
            return sum;
        }

        // owner totals of this frame (>= minMs each, heaviest first); sum = all owners
        internal static string Describe(int f, double minMs, out double sum, out string first)
        {
            sum = 0d; first = null;
            Slot s = slots[f & 3];
            if (s.frame != f || s.ms.Count == 0) return "";
            var q = new List<KeyValuePair<string, double>>(s.ms);
            q.Sort((a, b) => b.Value.CompareTo(a.Value));
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, double> p in q)
            {
                sum += p.Value;
                // Owners below minMs still add to sum but are left out of the text.
                if (p.Value < minMs) continue;
                if (first == null) first = p.Key;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(p.Key).Append(' ').Append(p.Value.ToString("0.0")).Append(" ms");
                // The count includes the labelled top record, so "+N more" shows cnt - 1.
                int cnt; s.n.TryGetValue(p.Key, out cnt);
                string what;
                if (s.top.TryGetValue(p.Key, out what))
                    sb.Append(" (").Append(what).Append(cnt > 1 ? " +" + (cnt - 1) + " more" : "").Append(')');
                else if (cnt > 1) sb.Append(" (x").Append(cnt).Append(')');
            }
            return sb.ToString();
        }

        // names a suspect for this frame and the given number of following frames
        private static int tagFrom = -100, tagTo = -100;
        private static string tagOwner, tagWhat;

        internal static void Tag(string owner, string what, int nextFrames)
        {
            try
            {
                tagFrom = Time.frameCount;
                // The window includes both ends: nextFrames 2 at frame 100 covers frames 100 to
                // 102, and a negative count covers only the current frame.
                tagTo = tagFrom + Math.Max(0, nextFrames);
                tagOwner = owner; tagWhat = what;
            }
            catch { }
        }

        internal static string TagAt(int f, out string what)
        {
            what = null;
            // Only the latest Tag is kept, because each call replaces the owner, label and window.
            if (tagOwner == null || f < tagFrom || f > tagTo) return null;
            what = tagWhat;
            return tagOwner;
        }

        // frame and reason of the latest world-building completion; counts as busy for that frame and the next
        private static int buildFrame = -100;
        private static string buildWhy = "-";

        internal static void MarkWorldBuild(string why)
        {
            try { buildFrame = Time.frameCount; buildWhy = why; } catch { }
        }

        internal static bool WorldBuildBusy
        {
            get
            {
                // This is true on the build frame and the frame after it; the start value of -100
                // keeps it false before any build is marked.
                try { return Time.frameCount - buildFrame <= 1; } catch { return false; }
            }
        }

        internal static string WorldBuildWhy => buildWhy;
    }
}
