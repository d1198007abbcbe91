/*
 * Installs three optional Harmony patches on game code, each switched on and off at run time by a
 * static flag that a config entry's SettingChanged handler keeps current. Two transpilers rewrite
 * calls in Projectile.FixedUpdate and Mister.InsideMister so they go through Look and MistPos. The
 * quiet-log part sends ZLog.Log calls in three Container request handlers to Quiet, and a prefix
 * on ZLog.Log drops lines that start with "Failed to send data". Each replacement behaves like the
 * call it replaces while its flag is off, and the static counters record how often a patch acted.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimPerformanceFixes.Lean
{
    // 23. Combat Housekeeping: projectile look rotation, chest/network log lines, mist position reads.
    internal static class Combat
    {
        /// <summary>
        /// These counters are only ever increased: vectors answered without Unity, log lines
        /// dropped by Quiet and NetPre together, and frames in which the mist snapshot was started
        /// anew.
        /// </summary>
        internal static int sZeroLook, sQuiet, sMistSnaps;
        internal static long sMistTests;

        /// <summary>
        /// All three flags start false and are only set once the matching Patch method gets past
        /// StandDown.
        /// </summary>
        private static bool projLive, quietLive, mistLive;

        // -------- projectile look

        internal static void PatchProjectile(Harmony h)
        {
            var m = AccessTools.DeclaredMethod(typeof(Projectile), "FixedUpdate");
            if (Lean.StandDown(m, "projectile look")) return;
            // The value is copied before the handler is attached, so the flag is right from the
            // start even if the setting never changes.
            projLive = Lean.projOn.Value;
            Lean.projOn.SettingChanged += (s, e) => projLive = Lean.projOn.Value;
            h.Patch(m, transpiler: new HarmonyMethod(typeof(Combat), "LookT"));
        }

        private static IEnumerable<CodeInstruction> LookT(IEnumerable<CodeInstruction> ins)
        {
            var look = AccessTools.Method(typeof(Quaternion), "LookRotation", new[] { typeof(Vector3) });
            var rep = AccessTools.Method(typeof(Combat), "Look");
            bool done;
            var list = PatchGuard.ReplaceCalls(ins, ci => Lean.IsCall(ci, look), rep, 1, "projectile look", Lean.L, out done);
            if (done) Lean.L("projectile look patched");
            return list;
        }

        // Unity answers a zero vector with the identity rotation after logging its warning; the same
        // rotation is given here without the warning.
        public static Quaternion Look(Vector3 v)
        {
            // Comparing each component with 0f also catches -0f, while a tiny non-zero vector
            // still goes to Unity; with projLive false every vector goes to
            // Quaternion.LookRotation unchanged.
            if (projLive && v.x == 0f && v.y == 0f && v.z == 0f) { sZeroLook++; return Quaternion.identity; }
            return Quaternion.LookRotation(v);
        }

        // -------- quiet logs

        private static MethodInfo logM;

        internal static void PatchQuiet(Harmony h)
        {
            logM = AccessTools.Method(typeof(ZLog), "Log", new[] { typeof(object) });
            // Without this overload neither the handlers nor the prefix are patched, and quietLive
            // stays false.
            if (logM == null) { Lean.L("quiet logs: ZLog.Log not found - off"); return; }
            quietLive = Lean.quietOn.Value;
            Lean.quietOn.SettingChanged += (s, e) => quietLive = Lean.quietOn.Value;
            // The chest request handlers each write one line per request.
            foreach (string n in new[] { "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll" })
            {
                var m = AccessTools.DeclaredMethod(typeof(Container), n);
                // A handler that cannot be patched is skipped, while the other handlers are still
                // patched.
                if (Lean.StandDown(m, "quiet logs")) continue;
                h.Patch(m, transpiler: new HarmonyMethod(typeof(Combat), "QuietT"));
            }
            // The network lines come from the sockets, so they are picked out by their text.
            if (!Lean.StandDown(logM, "quiet logs"))
                h.Patch(logM, prefix: new HarmonyMethod(typeof(Combat), "NetPre"));
        }

        private static IEnumerable<CodeInstruction> QuietT(IEnumerable<CodeInstruction> ins, MethodBase original)
        {
            var rep = AccessTools.Method(typeof(Combat), "Quiet");
            bool done;
            return PatchGuard.ReplaceCalls(ins, ci => Lean.IsCall(ci, logM), rep, 1,
                "quiet logs " + PatchGuard.Name(original), Lean.L, out done);
        }

        public static void Quiet(object o)
        {
            if (quietLive) { sQuiet++; return; }
            ZLog.Log(o);
        }

        /// <summary>
        /// __0 is Harmony's name for the first argument; returning false skips ZLog.Log. For
        /// example, "Failed to send data to peer" is counted and dropped, while a non-string object
        /// or any other text is passed through. The ordinal test is case-sensitive.
        /// </summary>
        private static bool NetPre(object __0)
        {
            if (!quietLive) return true;
            var s = __0 as string;
            if (s == null || !s.StartsWith("Failed to send data", StringComparison.Ordinal)) return true;
            sQuiet++;
            return false;
        }

        // -------- mist once

        private static int snapFrame = -1;
        /// <summary>
        /// Holds only the current frame's positions, because MistPos clears it whenever the frame
        /// number changes.
        /// </summary>
        private static readonly Dictionary<Transform, Vector3> snap = new Dictionary<Transform, Vector3>();

        internal static void PatchMist(Harmony h)
        {
            var m = AccessTools.DeclaredMethod(typeof(Mister), "InsideMister");
            if (Lean.StandDown(m, "mist once")) return;
            mistLive = Lean.mistOn.Value;
            Lean.mistOn.SettingChanged += (s, e) => mistLive = Lean.mistOn.Value;
            h.Patch(m, transpiler: new HarmonyMethod(typeof(Combat), "MistT"));
        }

        private static IEnumerable<CodeInstruction> MistT(IEnumerable<CodeInstruction> ins)
        {
            var get = AccessTools.PropertyGetter(typeof(Transform), "position");
            var rep = AccessTools.Method(typeof(Combat), "MistPos");
            bool done;
            var list = PatchGuard.ReplaceCalls(ins, ci => Lean.IsCall(ci, get), rep, 1, "mist once", Lean.L, out done);
            if (done) Lean.L("mist once patched");
            return list;
        }

        // A mist volume's position is read on its first test in a frame and reused by every later
        // test in that frame.
        public static Vector3 MistPos(Transform t)
        {
            if (!mistLive) return t.position;
            sMistTests++;
            int f = Time.frameCount;
            // Example: three tests in frame 50 with snapFrame at 49; the first clears the map and
            // counts one snap, and the later two reuse the stored position even if the transform
            // moved in between.
            if (f != snapFrame) { snapFrame = f; snap.Clear(); sMistSnaps++; }
            Vector3 p;
            if (!snap.TryGetValue(t, out p)) { p = t.position; snap[t] = p; }
            return p;
        }
    }
}
