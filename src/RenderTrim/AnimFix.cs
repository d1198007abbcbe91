/*
 * Watches the local player's attacks from a postfix on Player.Update and, a grace period after
 * each attack ends, puts a changed Animator.speed back to 1. Init binds the settings, caches field
 * accessors for the animator and the current attack, and installs the postfix ordered after the
 * two listed mod GUIDs. Post then drives a small per-attack state machine held in static fields.
 * When a reset happens and the lease option is on, ResetLease looks up the lease type once by
 * reflection and writes neutral values into the player's component of that type.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RenderTrim
{
    // Resets the local player's Animator.speed to 1 once an attack has ended and the grace
    // period has passed, if another mod (BalrondDualMastery, Goo's Combat Overhaul) left it
    // changed. Speed 0 freezes are never touched. Optionally also resets BalrondDualMastery's
    // AnimationSpeedLease state via reflection.
    internal static class AnimFix
    {
        const string DualMasteryGuid = "balrond.astafaraios.BalrondDualMastery";
        const string GcoGuid = "goo.valheim.gooscombatoverhaul";
        static ConfigEntry<bool> fixOn, logOn, leaseOn;
        static ConfigEntry<float> grace;
        /// <summary>
        /// wasAttacking and endedAt carry the attack state between frames, and endedAt is -1 while
        /// no end time is pending; leaseLooked makes the reflection lookup in ResetLease run only
        /// once.
        /// </summary>
        static bool wasAttacking, leaseLooked;
        static int resets;
        static float endedAt = -1f;
        /// <summary>
        /// Both accessors stay null if their lookup fails in Init; Post then skips the fix when
        /// there is no animator accessor, or relies on InAttack alone when there is no
        /// current-attack accessor.
        /// </summary>
        static AccessTools.FieldRef<Humanoid, Attack> curAttack;
        static AccessTools.FieldRef<Character, Animator> animRef;
        static Type leaseType;
        static System.Reflection.FieldInfo fActive, fApplied, fBase, fEventSpeed, fEventClip;

        internal static void Init(ConfigFile cfg, Harmony h)
        {
            fixOn = cfg.Bind("11. Animation Fixes", "FixStuckAnimatorSpeed", true, "Reset the local player's Animator.speed to 1 after an attack ends if another mod (BalrondDualMastery, Goo's Combat Overhaul) left it changed. Fixes the fast stutter-step run after dual-wield attacks. Never touches speed 0 freezes or hitstop, never during attacks.");
            grace = cfg.Bind("11. Animation Fixes", "GraceSec", 0.15f, new ConfigDescription("Seconds to wait after the attack ends before checking/resetting (lets the other mods restore first).", new AcceptableValueRange<float>(0f, 2f)));
            logOn = cfg.Bind("11. Animation Fixes", "LogResets", true, "Log before/after speed of every reset to BepInEx\\RenderTrim.log.");
            leaseOn = cfg.Bind("11. Animation Fixes", "ResetDualMasteryLease", true, "Also reset BalrondDualMastery's internal AnimationSpeedLease state (via reflection) so its next attack starts from speed 1.");
            try { animRef = AccessTools.FieldRefAccess<Character, Animator>("m_animator"); } catch (Exception e) { Plugin.I.L("[Animation Fixes] m_animator lookup failed: " + e.Message); }
            try { curAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack"); } catch (Exception e) { Plugin.I.L("[Animation Fixes] m_currentAttack lookup failed: " + e.Message); }
            try
            {
                var post = new HarmonyMethod(typeof(AnimFix), nameof(Post));
                // Priority -1 and the after list place this postfix behind the other mods'
                // Player.Update postfixes, so it sees the speed they leave for the frame.
                post.priority = -1; post.after = new[] { DualMasteryGuid, GcoGuid };
                h.Patch(AccessTools.DeclaredMethod(typeof(Player), "Update"), postfix: post);
                Plugin.I.L("[Animation Fixes] stuck animator speed patch ok (enabled=" + fixOn.Value + ")");
            }
            catch (Exception e) { Plugin.I.L("[Animation Fixes] patch FAILED: " + e.Message); }
        }

        static void Post(Player __instance)
        {
            try
            {
                // Settings are read every frame, so toggling the fix takes effect live; only the
                // local player's instance gets past this line.
                if (!fixOn.Value || __instance == null || __instance != Player.m_localPlayer) return;
                var anim = animRef != null ? animRef(__instance) : null;
                if (anim == null) return;
                // Either InAttack or a non-null current attack counts as attacking; each attacking
                // frame clears any pending end time, so the grace restarts if a new attack begins
                // within it.
                bool attacking = __instance.InAttack() || (curAttack != null && curAttack(__instance) != null);
                if (attacking)
                {
                    wasAttacking = true; endedAt = -1f; return;
                }
                if (!wasAttacking) return;
                // Example: with grace 0.15 and the first idle frame at Time.time 10.00, endedAt
                // becomes 10.00 and the check runs on the first frame at or after 10.15.
                if (endedAt < 0f) endedAt = Time.time;
                if (Time.time - endedAt < grace.Value) return;
                // State is cleared before the speed test, so each attack gets at most one check,
                // whether or not a reset follows.
                wasAttacking = false; endedAt = -1f;
                float a = anim.speed;
                // Speeds at or below 0.001 count as freezes and speeds within 0.01 of 1 count as
                // normal; for example 1.005 is left alone, while 1.4 is set to 1 and counted.
                if (a <= 0.001f || System.Math.Abs(a - 1f) <= 0.01f) return;
                anim.speed = 1f; resets++;
                string ld = leaseOn.Value ? ResetLease(__instance) : "skipped";
                if (logOn.Value) Plugin.I.L("[Animation Fixes] reset #" + resets + " animator speed " + a.ToString("0.###") + " -> " + anim.speed.ToString("0.###") + " (DualMastery lease: " + ld + ")");
            }
            catch (Exception e) { if (logOn != null && logOn.Value) Plugin.I.L("[Animation Fixes] error: " + e.Message); }
        }

        static string ResetLease(Player p)
        {
            try
            {
                if (!leaseLooked)
                {
                    leaseLooked = true;
                    leaseType = AccessTools.TypeByName("Balrond.DualMastery.Assets.AnimationSpeedLease");
                    if (leaseType != null)
                    {
                        const System.Reflection.BindingFlags F = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                        fActive = leaseType.GetField("_active", F);
                        fApplied = leaseType.GetField("_appliedSpeed", F);
                        fBase = leaseType.GetField("_baseSpeed", F);
                        fEventSpeed = leaseType.GetField("_eventSpeed", F);
                        fEventClip = leaseType.GetField("_eventClipId", F);
                    }
                    Plugin.I.L("[Animation Fixes] DualMastery lease type " + (leaseType != null ? "found (fields ok=" + (fActive != null && fApplied != null && fBase != null) + ")" : "not found"));
                }
                // The three core fields are required; the event speed and clip fields are written
                // only when present.
                if (leaseType == null || fActive == null || fApplied == null || fBase == null) return "n/a";
                var comp = p.GetComponent(leaseType);
                if (comp == null) return "none on player";
                fActive.SetValue(comp, false); fApplied.SetValue(comp, 1f); fBase.SetValue(comp, 1f);
                if (fEventSpeed != null) fEventSpeed.SetValue(comp, 1f);
                if (fEventClip != null) fEventClip.SetValue(comp, 0);
                return "reset";
            }
            catch (Exception e) { leaseType = null; return "failed: " + e.Message; }
        }
    }
}
