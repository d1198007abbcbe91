using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimPerformanceFixes.Lean
{
    // 22. Object Pass: ZNetScene.CreateDestroyObjects (30 times a second) is skipped while its last run
    // left nothing to do and nothing it looks at has changed since.
    internal static class IdlePass
    {
        internal static int sSkipped, sRan;

        private const float MaxIdleSec = 0.5f;

        private static Harmony h;
        private static MethodInfo passM;
        private static bool patched;
        /// <summary>
        /// The last run found every nearby object created and nothing left over to remove.
        /// </summary>
        private static bool settled;
        /// <summary>
        /// Objects added, removed or given another prefab since the last run.
        /// </summary>
        private static int changes;
        private static Vector2s zone;
        private static int area, distantArea;
        private static float lastRun;

        internal static void Prepare(Harmony harmony)
        {
            h = harmony;
            passM = null;
            var pass = AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateDestroyObjects");
            var add = AccessTools.DeclaredMethod(typeof(ZDOMan), "CreateNewZDO");
            var remove = AccessTools.DeclaredMethod(typeof(ZDOMan), "DestroyZDO");
            var prefab = AccessTools.DeclaredMethod(typeof(ZDO), "SetPrefab");
            if (add == null || remove == null || prefab == null)
            {
                Lean.L("object pass: ZDO create/destroy/prefab methods not found - off");
                return;
            }
            // VPO's sector cache on the same pass is handled by Mod Overlap (Cede_IdlePass), not here.
            if (Lean.StandDown(pass, "object pass", "ValheimPerformanceOverhaul")) return;
            var seen = new HarmonyMethod(typeof(IdlePass), "Changed");
            h.Patch(add, postfix: seen);
            h.Patch(remove, postfix: seen);
            h.Patch(prefab, postfix: seen);
            passM = pass;
            patched = settled = false;
            Overlap.SetOurs(Feature.IdlePass, () => patched);
            Drive();
        }

        // Every 1 s from the Runner: the skip sits on the pass only while it is on and not ceded, so a
        // ceded pass is seen unpatched by VPO's sector cache.
        internal static void Drive()
        {
            if (passM == null) return;
            bool want = Lean.idleOn.Value && !Overlap.Yield(Feature.IdlePass);
            if (want == patched) return;
            if (want)
            {
                h.Patch(passM, prefix: new HarmonyMethod(typeof(IdlePass), "PassPre"), postfix: new HarmonyMethod(typeof(IdlePass), "PassPost"));
                settled = false;
                patched = true;
                Lean.L("object pass: idle passes are skipped");
            }
            else
            {
                h.Unpatch(passM, HarmonyPatchType.All, h.Id);
                patched = false;
                Lean.L("object pass: every pass runs (" + (Lean.idleOn.Value ? "ceded to VPO's sector cache" : "SkipIdlePasses off") + ")");
            }
        }

        internal static string State()
        {
            if (passM == null || Lean.idleOn == null || !Lean.idleOn.Value) return "off";
            if (!patched) return "ceded";
            return settled ? "idle" : "busy";
        }

        private static void Changed() { changes++; }

        private static bool PassPre(out bool __state, bool __runOriginal)
        {
            __state = false;
            if (!__runOriginal) return false;
            float now = Time.realtimeSinceStartup;
            // A terrain-edit object waiting for its zone is never held back by a skip.
            if (settled && changes == 0 && !TerrainGuard.waiting && now - lastRun < MaxIdleSec && Same())
            {
                sSkipped++;
                return false;
            }
            changes = 0;
            lastRun = now;
            sRan++;
            __state = true;
            return true;
        }

        private static void PassPost(ZNetScene __instance, bool __state)
        {
            if (!__state) return;
            zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            area = ZNet.instance.m_activeArea;
            distantArea = ZNet.instance.m_distantArea;
            settled = Settled(__instance);
        }

        private static bool Same()
        {
            return ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()) == zone
                && ZNet.instance.m_activeArea == area && ZNet.instance.m_distantArea == distantArea;
        }

        // Every object the pass found is created, and no created object is left outside what it found
        // (one the removal cap or a location keep-alive held back).
        private static bool Settled(ZNetScene ns)
        {
            int n = 0;
            foreach (ZDO z in ns.m_tempCurrentObjects) { if (!z.Created) return false; n++; }
            foreach (ZDO z in ns.m_tempCurrentDistantObjects) { if (!z.Created) return false; n++; }
            return ns.m_instances.Count == n;
        }
    }
}
