/*
 * Tracks a combat latch, extra grass update passes, an eased view range and throttles on other
 * mods' per-frame methods. Combat.factor is the shared signal: every throttle prefix lets the
 * original run while it is above zero, and Adaptive reports it in its log. Combat.Tick and
 * Adaptive.Tick advance their state by unscaled frame time, so they must be called repeatedly,
 * once per frame. GrassBoost runs as a Harmony postfix. ModThrottles.Tick installs its patches a
 * single time once the world is ready.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RenderTrim
{
    // ---------------- Combat State ----------------
    // Latching boolean: any hit dealt/taken or nearby enemy alert turns it on for exitSec.
    internal static class Combat
    {
        /// <summary>
        /// Eased toward 1 while inCombat and toward 0 otherwise. Any value above 0 still counts as
        /// combat for the throttles and the log, so combat effects last until it has fully eased
        /// out.
        /// </summary>
        internal static float factor;      // 0..1 eased
        internal static bool inCombat;
        static float nextCheck;
        /// <summary>
        /// Starts far in the past so the latch is off at startup whatever cmbExit is.
        /// </summary>
        static float lastSignal = -999f;
        /// <summary>
        /// Written by DmgPost. Tick reads it to skip the enemy scan just after a hit.
        /// </summary>
        internal static float lastHit = -999f;

        /// <summary>
        /// Patches by hand so a missing method is caught and logged. Without this hook, Tick still
        /// detects combat through the alert scan.
        /// </summary>
        internal static void Init(Harmony h)
        {
            try
            {
                h.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"), postfix: new HarmonyMethod(typeof(Combat), nameof(DmgPost)));
                Plugin.I.L("combat damage hook ok");
            }
            catch (Exception e) { Plugin.I.L("combat damage hook FAILED (alert detection still works): " + e.Message); }
        }
        /// <summary>
        /// Harmony postfix that stamps lastHit when the local player takes damage or is the
        /// attacker. Exceptions are swallowed so the damage call is never disturbed.
        /// </summary>
        static void DmgPost(Character __instance, HitData hit)
        {
            try
            {
                Player lp = Player.m_localPlayer;
                if (lp == null) return;
                if (__instance == lp || (hit != null && hit.GetAttacker() == lp)) lastHit = Time.unscaledTime;
            }
            catch { }
        }

        internal static void Tick(Plugin p)
        {
            float now = Time.unscaledTime;
            // When disabled, the latch drops at once but factor still eases down rather than
            // snapping to 0.
            if (!Plugin.cmbOn.Value || !Plugin.Active)
            {
                inCombat = false;
                // Step per frame is deltaTime / cmbEase. With cmbEase 2 at 60 fps that is about
                // 0.0083 per frame, so 1 to 0 takes about 2 s.
                factor = Mathf.MoveTowards(factor, 0, Time.unscaledDeltaTime / Plugin.cmbEase.Value);
                return;
            }
            // The scan runs at most four times per second. The easing below still runs every
            // frame.
            if (now >= nextCheck)
            {
                nextCheck = now + 0.25f;
                // A hit dealt or taken within the last second is enough, so the character scan is
                // skipped.
                bool signal = (now - lastHit) < 1f;
                Player lp = Player.m_localPlayer;
                if (!signal && lp != null)
                {
                    Vector3 pp = lp.transform.position;
                    // Squared distances avoid a square root. A detect radius of 30 m gives r2 =
                    // 900.
                    float r2 = Plugin.cmbDetect.Value * Plugin.cmbDetect.Value;
                    var all = Character.GetAllCharacters();
                    for (int i = 0; i < all.Count; i++)
                    {
                        Character c = all[i];
                        // Players, tamed creatures and dead characters never trigger combat.
                        if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead()) continue;
                        if ((c.transform.position - pp).sqrMagnitude > r2) continue;
                        BaseAI ai = c.GetBaseAI();
                        // Only an alerted AI hostile to the local player counts. The first match
                        // ends the scan.
                        if (ai != null && ai.IsAlerted() && BaseAI.IsEnemy(c, lp)) { signal = true; break; }
                    }
                }
                if (signal) lastSignal = now;
                // Once on, the latch stays on for cmbExit seconds after the last signal. With
                // cmbExit 5 and a signal at t=10, it clears at the first check at or after t=15.
                // With no local player it is always off.
                bool active = lp != null && (now - lastSignal) < Plugin.cmbExit.Value;
                // Logs only on transitions, not on every check.
                if (active != inCombat)
                {
                    inCombat = active;
                    p.L("combat mode " + (active ? "ENTER" : "EXIT (easing back over " + Plugin.cmbEase.Value + " s)"));
                }
            }
            factor = Mathf.MoveTowards(factor, inCombat ? 1 : 0, Time.unscaledDeltaTime / Plugin.cmbEase.Value);
        }
    }

    // ---------------- Grass budget boost ----------------
    // After ClutterSystem.LateUpdate, while the overworld render group is active, runs extra UpdateGrass calls:
    // up to PatchesPerFrame calibrations/frame. Exceptions disable the boost permanently.
    [HarmonyPatch]
    internal static class GrassBoost
    {
        /// <summary>
        /// Writable reference to the clutter system's private rebuild flag. Post reads it, and
        /// ForceRebuild sets it.
        /// </summary>
        static readonly AccessTools.FieldRef<ClutterSystem, bool> forceRebuild = AccessTools.FieldRefAccess<ClutterSystem, bool>("m_forceRebuild");
        static readonly MethodInfo update = AccessTools.Method(typeof(ClutterSystem), "UpdateGrass");
        static readonly MethodInfo ready = AccessTools.Method(typeof(ClutterSystem), "IsHeightmapReady");
        /// <summary>
        /// Total update calls per frame that Post aims for. At 1 or less no extra calls are made.
        /// </summary>
        internal static int perFrame = 1;
        /// <summary>
        /// Set on the first exception and never cleared, so the boost stays off for the rest of the
        /// session.
        /// </summary>
        static bool broken;

        internal static void ForceRebuild(ClutterSystem cs)
        {
            try { forceRebuild(cs) = true; } catch { }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ClutterSystem), "LateUpdate")]
        static void Post(ClutterSystem __instance)
        {
            if (perFrame <= 1 || broken || update == null || ready == null) return;
            try
            {
                // No extra passes while a rebuild is pending.
                if (forceRebuild(__instance)) return;
                if (!RenderGroupSystem.IsGroupActive(RenderGroup.Overworld)) return;
                Camera cam = Camera.main; if (cam == null) return;
                if (!(bool)ready.Invoke(__instance, null)) return;
                // Grass is centred on the player, or on the camera in free-fly mode or when there
                // is no player.
                Vector3 center = (!GameCamera.InFreeFly() && Player.m_localPlayer != null) ? Player.m_localPlayer.transform.position : cam.transform.position;
                // The same argument array is reused for every extra call.
                object[] args = { 0f, false, center };
                // Runs perFrame − 1 times. For example, perFrame 3 gives two extra UpdateGrass
                // calls per LateUpdate.
                for (int i = 1; i < perFrame; i++) update.Invoke(__instance, args);
            }
            catch (Exception e) { broken = true; Plugin.I?.L("grass PatchesPerFrame disabled: " + e.Message); }
        }
    }

    // ---------------- Adaptive aggression ----------------
    // Eases Adaptive.range toward the aggressive end as game pressure rises (SpawnBudgetPressure.Value if that type
    // is loaded, else a local frame-time estimate).
    internal static class Adaptive
    {
        /// <summary>
        /// In local mode this stays in 0..1. When read from SpawnBudgetPressure it is taken as is.
        /// </summary>
        internal static float pressure;
        internal static bool fromSB;
        static float lastT;            // time of the previous tick
        static float dtEma = 0.016f;   // fallback frame-time estimator
        static FieldInfo fP;
        /// <summary>
        /// Ensures the type lookup happens only once, even when the type is absent.
        /// </summary>
        static bool looked;
        static float nextLog;

        internal static void Tick()
        {
            try
            {
                float now = Time.unscaledTime;
                // The clamp keeps the first tick (lastT 0) or a long stall from causing a jump
                // larger than half a second.
                float dt = Mathf.Clamp(now - lastT, 0f, 0.5f);
                lastT = now;

                if (!looked)
                {
                    looked = true;
                    Type sb = AccessTools.TypeByName("SpawnBudgetPressure");
                    if (sb != null) fP = sb.GetField("Value");
                }
                if (fP != null)
                {
                    // Reads the static Value field directly each tick, cast to float.
                    pressure = (float)fP.GetValue(null);
                    fromSB = true;
                }
                else
                {
                    // Exponential average of frame time, weighted by elapsed time. Single frames
                    // are capped at 0.25 s so a hitch can't dominate.
                    dtEma += (Mathf.Min(Time.unscaledDeltaTime, 0.25f) - dtEma) * Mathf.Clamp01(dt);
                    // Maps 16.7 ms to 0 and 33.4 ms to 1. A 25 ms average gives (0.025 − 0.0167) /
                    // 0.0167 ≈ 0.50.
                    float goal = Mathf.Clamp01((dtEma - 0.0167f) / 0.0167f);
                    // Pressure rises with a time constant of about 4 s and falls over about 10 s,
                    // so it reacts faster to slowdowns than to recovery.
                    pressure += (goal - pressure) * Mathf.Clamp01(dt / (goal > pressure ? 4f : 10f));
                    fromSB = false;
                }

                // hi is kept at least 0.01 above lo so the division below never hits zero.
                float lo = Plugin.adLowV, hi = Mathf.Max(Plugin.adHighV, lo + 0.01f);
                // With lo 0.2, hi 0.8 and pressure 0.5 this gives 0.5 × adStrV.
                float p = Mathf.Clamp01((pressure - lo) / (hi - lo)) * Plugin.adStrV;
                // The target never exceeds adLenV. With adLenV 120, adAggV 80 and p 0.5, the
                // target is 100 m.
                float target = Mathf.Lerp(Plugin.adLenV, Mathf.Min(Plugin.adLenV, Plugin.adAggV), p);
                // Ease the range toward the target; the full span takes adShiftV seconds.
                range = Mathf.MoveTowards(range, target, Mathf.Abs(Plugin.adLenV - Plugin.adAggV) * dt / Mathf.Max(0.5f, Plugin.adShiftV) + 0.0001f);

                // A status line every 30 s.
                if (now >= nextLog)
                {
                    nextLog = now + 30f;
                    Plugin.AdLog("ADAPTIVE pressure=" + pressure.ToString("0.00") + (fromSB ? "(SB)" : "(local)")
                        + " target=" + target.ToString("0") + "m range=" + range.ToString("0") + "m mode=" + (Combat.factor > 0 ? "COMBAT" : "normal"));
                }
            }
            catch { }
        }
        /// <summary>
        /// Starts at 120 m and moves only through the easing in Tick.
        /// </summary>
        internal static float range = 120f;
    }

    // ---------------- Mod throttles ----------------
    // Patches other mods' per-frame updates with throttling prefixes. With FullRateInCombat, every prefix lets
    // the original run while Combat Mode is active.
    internal static class ModThrottles
    {
        /// <summary>
        /// Config section that holds every entry bound below.
        /// </summary>
        const string S = "Mod Throttles";
        static ConfigEntry<bool> vpoOn, rarOn, feedOn, hovOn, preOn, combatFull;
        static ConfigEntry<int> vpoN, hovN, feedN;
        static ConfigEntry<float> rarDist, feedDist;

        /// <summary>
        /// Must run before Tick or any prefix, since they read these entries without null checks.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            vpoOn = c.Bind(S, "VPOLightCulling_Throttle", true, "ValheimEngineOptimizer VPOLightCullingManager.LateUpdate (top mod cost, 0.094 ms/f avg, 0.5 ms max): run every N frames. It only refreshes CullingGroup bounding spheres of moving lights (visual only; lights may cull up to N-1 frames late).");
            vpoN = c.Bind(S, "VPOLightCulling_EveryNFrames", 3, new ConfigDescription("N for VPOLightCulling_Throttle.", new AcceptableValueRange<int>(1, 10)));
            rarOn = c.Bind(S, "ItemRarityVFX_FarSkip", true, "BalrondItemRarity RarityWorldVFX.LateUpdate (25 instances, 0.012 ms/f, 11.3 ms max): skip for dropped items farther than RarityVFX_Distance (visual glow only).");
            rarDist = c.Bind(S, "ItemRarityVFX_Distance", 40f, "Meters.");
            feedOn = c.Bind(S, "AnimalFeeding_Throttle", false, "BalrondMonsterMayhem AnimalFeedingBehaviour.LateUpdate (31 instances): beyond AnimalFeeding_Distance run only every N frames. OFF by default: it is creature behaviour (gameplay), even though the measured cost is small.");
            feedDist = c.Bind(S, "AnimalFeeding_Distance", 50f, "Meters.");
            feedN = c.Bind(S, "AnimalFeeding_EveryNFrames", 4, new ConfigDescription("N.", new AcceptableValueRange<int>(1, 20)));
            hovOn = c.Bind(S, "ZenHoverItem_Throttle", false, "ZenHoverItem HoverItemUI.Update (0.027 ms/f): every N frames. OFF by default (tooltip UI; saving is tiny).");
            hovN = c.Bind(S, "ZenHoverItem_EveryNFrames", 2, new ConfigDescription("N.", new AcceptableValueRange<int>(1, 6)));
            preOn = c.Bind(S, "BAO_InspiredRunestone_Prewarm", true, "Spike fix: BalrondAbsoluteOverhaul registers its 'Inspired' status effect lazily on the first rune-stone read (Instantiate + ObjectDB.UpdateRegisters inside Player.Update; 127/143 ms spikes at 13:04:54/13:05:03 were both rune-stone reads). Calls BAO's own EnsureStatusEffect(ObjectDB) once after spawn, which is exactly what its first rune-stone read would do.");
            combatFull = c.Bind(S, "FullRateInCombat", true, "While Combat Mode is active, all throttles above run every frame.");
        }

        /// <summary>
        /// Shared count of original calls suppressed by all four prefixes.
        /// </summary>
        internal static int skipped;
        static bool patched;
        static float tryAt;
        static int vpoFrames;
        static int hovFrames;

        /// <summary>
        /// Runs once after the local player and ObjectDB exist. A target that is absent at that
        /// point is never retried.
        /// </summary>
        public static void Tick(Harmony h)
        {
            if (patched) return;
            if (Player.m_localPlayer == null || ObjectDB.instance == null || Time.realtimeSinceStartup < tryAt) return;
            patched = true;
            P(h, "VPOLightCullingManager", "LateUpdate", nameof(Vpo));
            P(h, "RarityWorldVFX", "LateUpdate", nameof(Far));
            P(h, "AnimalFeedingBehaviour", "LateUpdate", nameof(Feed));
            P(h, "HoverItemUI", "Update", nameof(Hov));
            // Calls the static EnsureStatusEffect with ObjectDB once, and logs how long it took.
            if (preOn.Value)
            {
                try
                {
                    Type t = AccessTools.TypeByName("Balrond.Features.Exploration.InspiredRunestoneService");
                    MethodInfo m = t != null ? AccessTools.Method(t, "EnsureStatusEffect") : null;
                    if (m != null)
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        m.Invoke(null, new object[] { ObjectDB.instance });
                        Plugin.I.L("[Mod Throttles] BAO Inspired status effect pre-registered in " + sw.Elapsed.TotalMilliseconds.ToString("F1") + " ms");
                    }
                }
                catch (Exception e) { Plugin.I.L("[Mod Throttles] BAO prewarm failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Finds the method by type name and declared method name, then attaches the named prefix.
        /// Priority.First makes the throttle decide before other prefixes on the same method.
        /// </summary>
        static void P(Harmony h, string type, string meth, string pre)
        {
            try
            {
                Type t = AccessTools.TypeByName(type);
                MethodInfo m = t != null ? AccessTools.DeclaredMethod(t, meth) : null;
                if (m == null) { Plugin.I.L("[Mod Throttles] " + type + "." + meth + " not found (mod absent?)"); return; }
                h.Patch(m, prefix: new HarmonyMethod(typeof(ModThrottles), pre) { priority = Priority.First });
                Plugin.I.L("[Mod Throttles] hooked " + type + "." + meth);
            }
            catch (Exception e) { Plugin.I.L("[Mod Throttles] " + type + " hook failed: " + e.Message); }
        }

        /// <summary>
        /// Full rate while any combat factor remains, if enabled.
        /// </summary>
        static bool Full() { return combatFull.Value && Combat.factor > 0; }

        static bool Vpo()
        {
            if (!vpoOn.Value || Full()) return true;
            // vpoFrames records an allowed frame. With N 3, the original runs on frames divisible
            // by 3, and every instance runs in those frames.
            if (Time.frameCount == vpoFrames) return true;
            if (Time.frameCount % vpoN.Value == 0) { vpoFrames = Time.frameCount; return true; }
            skipped++; return false;
        }
        static bool Hov()
        {
            if (!hovOn.Value || Full()) return true;
            // With N 2 only even frames run.
            if (Time.frameCount % hovN.Value == 0) return true;
            skipped++; return false;
        }
        /// <summary>
        /// Skips items beyond rarDist. At 40 m the cut-off is a squared distance of 1600.
        /// </summary>
        static bool Far(MonoBehaviour __instance)
        {
            if (!rarOn.Value || Full()) return true;
            Player lp = Player.m_localPlayer;
            if (lp == null || __instance == null) return true;
            float d = rarDist.Value;
            if ((__instance.transform.position - lp.transform.position).sqrMagnitude <= d * d) return true;
            skipped++; return false;
        }
        /// <summary>
        /// Per-instance skip counters keyed by Unity instance ID.
        /// </summary>
        static readonly Dictionary<int, int> feedCtr = new Dictionary<int, int>();
        static bool Feed(MonoBehaviour __instance)
        {
            if (!feedOn.Value || Full()) return true;
            Player lp = Player.m_localPlayer;
            if (lp == null || __instance == null) return true;
            float d = feedDist.Value;
            if ((__instance.transform.position - lp.transform.position).sqrMagnitude <= d * d) return true;
            int id = __instance.GetInstanceID();
            // A missing key yields 0. With N 4, a distant instance skips three calls and runs on
            // the fourth, which resets its counter. Instances within range run every frame and
            // leave the counter unchanged.
            feedCtr.TryGetValue(id, out int cnt);
            cnt++;
            if (cnt >= feedN.Value) { feedCtr[id] = 0; return true; }
            feedCtr[id] = cnt; skipped++; return false;
        }
    }
}
