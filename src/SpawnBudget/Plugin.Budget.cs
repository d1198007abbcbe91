/*
 * Works out the spawn time budget for each frame and meters jobs against a separate per-frame
 * allowance. EffBudget updates a pressure estimate from the clamped frame delta and picks a budget
 * between two config values by that pressure, or uses a fixed one. It publishes the result to
 * SpawnBudgetPressure and, with combat mode on, eases it down toward a combat cap. The Wb methods
 * share wbFrame, wbUsed and wbJobs: callers ask WbCanStart or WbLeft before a job and report its
 * cost to WbCharge, and each call resets the window when Time.frameCount changes.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ValheimPerformanceFixes;
using UnityEngine;

namespace SpawnBudget
{
    public partial class Plugin : ModuleBehaviour
    {
        static double EffBudget()
        {
            float nowA = Time.unscaledTime;
            // Capped at 0.5 s so one long hitch moves the pressure and the combat easing by at
            // most half a second's worth.
            float dtA = Mathf.Clamp(nowA - cmbLastT, 0f, 0.5f);
            cmbLastT = nowA;
            UpdatePressure(dtA);
            // AdT() places the budget between AdLen and AdAgg; with 2 and 6 ms and AdT() at 0.25
            // the result is 3 ms.
            double adaptive = AdOn.Value ? Mathf.Lerp(AdLen.Value, AdAgg.Value, AdT()) : BudgetMs.Value;
            SpawnBudgetPressure.BudgetMs = (float)adaptive;
            if (nowA >= nextAdLog)
            {
                nextAdLog = nowA + 30f;
                Log("ADAPTIVE pressure=" + SpawnBudgetPressure.Value.ToString("0.00") + " raw=" + SpawnBudgetPressure.Raw.ToString("0.00")
                    + " pendNear=" + lastPendNear + " pendDist=" + lastPendDist + "(+" + lastPendDistStale + " stale) inst=" + SpawnBudgetPressure.Instances
                    + " frame=" + (dtEma * 1000f).ToString("0.0") + "ms budget=" + adaptive.ToString("0.0") + "ms mode=" + (cmbIn ? "COMBAT" : "normal"));
            }
            if (!CmbOn.Value)
            {
                cmbIn = false;
                cmbF = 0f;
                return adaptive;
            }
            // The combat check runs every 0.25 s rather than every frame, since it scans every
            // character.
            if (nowA >= cmbNext)
            {
                cmbNext = nowA + 0.25f;
                // Damage taken within the last second already counts as a hit, so the scan is
                // skipped.
                bool hit = nowA - cmbLastHit < 1f;
                Player me = Player.m_localPlayer;
                if (!hit && me != null)
                {
                    Vector3 mp = me.transform.position;
                    // Squared distances avoid a square root per character; a radius of 30 compares
                    // against 900.
                    float detS = CmbDetect.Value * CmbDetect.Value;
                    List<Character> all = Character.GetAllCharacters();
                    for (int ci = 0; ci < all.Count; ci++)
                    {
                        Character ch = all[ci];
                        if (ch == null || ch.IsPlayer() || ch.IsTamed() || ch.IsDead()) continue;
                        if ((ch.transform.position - mp).sqrMagnitude > detS) continue;
                        BaseAI ai = ch.GetBaseAI();
                        if (ai != null && ai.IsAlerted() && BaseAI.IsEnemy(ch, me))
                        {
                            hit = true;
                            break;
                        }
                    }
                }
                // Damage enters combat mode at once; a nearby alerted hostile only after it has
                // been seen without a break for CmbEnterHold seconds.
                bool dmgNow = nowA - cmbLastHit < 1f;
                bool aiSeenNow = hit && !dmgNow;
                if (aiSeenNow)
                {
                    if (cmbAiSince < 0f) cmbAiSince = nowA;
                }
                else if (!dmgNow) cmbAiSince = -1f;
                bool desired;
                if (cmbIn)
                {
                    if (hit) cmbLastSig = nowA;
                    // Combat lasts while some signal, damage or an alerted hostile, was seen
                    // within CmbExit2 seconds, because each poll with a hit refreshes cmbLastSig.
                    desired = me != null && nowA - cmbLastSig < CmbExit2.Value;
                }
                else
                {
                    desired = me != null && (dmgNow || (aiSeenNow && nowA - cmbAiSince >= CmbEnterHold.Value));
                    if (desired)
                    {
                        cmbLastSig = nowA;
                        cmbWhy = dmgNow ? "damage" : "alerted hostile for " + (nowA - cmbAiSince).ToString("0.0") + "s";
                    }
                }
                if (desired != cmbIn)
                {
                    cmbIn = desired;
                    if (desired) { cmbEnterAt = nowA; Log("combat mode ENTER (" + cmbWhy + ")"); }
                    else Log("combat mode EXIT after " + (nowA - cmbEnterAt).ToString("0") + "s (no signal for " + CmbExit2.Value.ToString("0") + "s)");
                }
            }
            // cmbF moves between 0 and 1 over CmbEase seconds; with dtA 0.016 and CmbEase 0.5 it
            // changes by 0.032 per frame.
            cmbF = Mathf.MoveTowards(cmbF, cmbIn ? 1f : 0f, dtA / CmbEase.Value);
            if (cmbF > 0f) sCombatFrames++;
            SpawnBudgetPressure.Combat = cmbIn;
            // Min keeps combat from raising the budget: adaptive 6 ms, CmbBudget 2 ms and cmbF 0.5
            // give 4 ms.
            return Mathf.Lerp((float)adaptive, Mathf.Min((float)adaptive, CmbBudget.Value), cmbF);
        }

        // Once per frame, before any job: roll the accounting window and the job count,
        // remembering the largest per-frame spend seen.
        static void WbRoll()
        {
            int fc = Time.frameCount;
            if (wbFrame != fc)
            {
                // The finished frame's total is recorded before the reset clears it.
                if (wbUsed > sWbMaxFrame) sWbMaxFrame = wbUsed;
                wbFrame = fc;
                wbUsed = 0d;
                wbJobs = 0;
            }
        }
        static bool WbActive() => WbOn != null && WbOn.Value && Settled();
        static bool WbCanStart()
        {
            if (!WbActive()) return true;
            WbRoll();
            // The first job of the frame always runs.
            if (wbJobs == 0 || wbUsed < WbMs.Value) return true;
            sWbDeferred++;
            return false;
        }
        static double WbLeft()
        {
            // MaxValue means no limit while metering is off or the game has not settled.
            if (!WbActive()) return double.MaxValue;
            WbRoll();
            return Math.Max(0d, WbMs.Value - wbUsed);
        }
        static void WbCharge(double ms)
        {
            // Only WbOn is checked here, not Settled, so spending is still counted before
            // settling.
            if (WbOn == null || !WbOn.Value) return;
            WbRoll();
            wbUsed += ms;
            wbJobs++;
            sWbJobs++;
        }
    }
}
