using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;

namespace RenderTrim
{
    // TextsDialog.AddStats (the statistics tabs) ends with ZLog.Log(text.ToString()): the whole rendered
    // statistics text is written to the log every time it is built.
    // The transpiler replaces that call with a forwarder that passes it on to ZLog.Log unless the
    // hide setting is on. Exactly one replaced call is expected.
    internal static class LogFilter
    {
        internal static int dropped, replaced;
        internal static bool statsOk = false;   // AddStats transpiled with exactly one redirected call
        private static MethodInfo logM;
        internal static void Init(Harmony h, System.Action<string> log)
        {
            try
            {
                // The Log(object) overload is the call that AddStats ends with.
                logM = AccessTools.Method(typeof(ZLog), "Log", new Type[] { typeof(object) });
                var as_ = AccessTools.DeclaredMethod(typeof(TextsDialog), "AddStats");
                if (logM == null || as_ == null) { log("stats log filter: method not found (logger=" + (logM != null) + " AddStats=" + (as_ != null) + "), off"); return; }
                h.Patch(as_, transpiler: new HarmonyMethod(typeof(LogFilter), nameof(Transpile)));
                // Harmony runs the transpiler inside Patch, so replaced is already set here.
                log("stats log filter: patched, " + replaced + " log call(s) redirected" + (replaced == 1 ? "" : " (expected 1)") + "; hide=" + (Plugin.statsLogOff != null && Plugin.statsLogOff.Value));
            }
            catch (Exception e) { log("stats log filter patch FAILED: " + e.Message); }
        }
        internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> code)
        {
            var fwd = AccessTools.Method(typeof(LogFilter), nameof(StatsLog));
            var m = logM ?? AccessTools.Method(typeof(ZLog), "Log", new Type[] { typeof(object) });
            // This is reset on every run, so the count reflects the last transpile only.
            replaced = 0;
            foreach (var ci in code)
            {
                // The forwarder is static and takes the same single object argument, so the stack
                // stays the same. It is always emitted as Call.
                if ((ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt) && ci.operand is MethodInfo mi && mi == m)
                { ci.opcode = OpCodes.Call; ci.operand = fwd; replaced++; }
                yield return ci;
            }
            // True only when exactly one call was redirected.
            statsOk = replaced == 1;
        }
        public static void StatsLog(object o)
        {
            var e = Plugin.statsLogOff;
            // dropped counts the statistics texts kept out of the log.
            if (e != null && e.Value) { dropped++; return; }
            ZLog.Log(o);
        }
    }
}
