using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimPerformanceFixes;

namespace RenderTrim
{
    // Two opt-in micro-optimisations.
    //
    // 15. Teleport terrain prefetch
    //     After the local player has been moved by Player.TeleportTo, the zone
    //     the player lands in and its nearest neighbours (nearest first, at most
    //     MaxZones) are sent to the game's own HeightmapBuilder through
    //     IsTerrainReady, so their terrain can be built while the fade is still
    //     running. Zones that are already loaded are skipped, and nothing is
    //     requested when the builder's queue is already nearly full.
    //     If anything is missing (no heightmap, no builder) nothing happens and
    //     vanilla behaviour remains. Off = vanilla.
    //
    // 16. Fade settle
    //     Once every fade property of a started MaterialFader has finished, its
    //     Update is let through one more time and then skipped on later frames.
    //     As soon as any property is no longer finished, Update runs again.
    //     Skipped if another plugin patches the same method.
    internal static class Extras
    {
        static ConfigEntry<bool> tpOn, fadeOn;
        static ConfigEntry<int> tpZones;
        static Action<string> L;

        // ----- stats (read by the F12 menu) -----
        static int sPrefetched, sTeleports, sFadeSkips;

        // m_toBuild is private, so it is read by name; only counted, never changed.
        static AccessTools.FieldRef<HeightmapBuilder, List<HeightmapBuilder.HMBuildData>> toBuild;

        // MaterialFader's two fields that say a fade has finished
        static AccessTools.FieldRef<MaterialFader, bool> mfStarted;
        static AccessTools.FieldRef<MaterialFader.FadeProperty, bool> fpFinished;
        static readonly Dictionary<int, bool> settled = new Dictionary<int, bool>();
        static bool fadeDead;

        internal static void Init(ConfigFile c, Harmony h, Action<string> log)
        {
            L = log;

            tpOn = c.Bind("15. Teleport Terrain Prefetch", "Enabled", true,
                "When you teleport (portal, or anything else that moves you far), start building the ground of the destination " +
                "zones on the game's own background terrain thread during the fade, nearest first. Arrival is ready sooner. " +
                "Off = vanilla (built only once you arrive).");
            tpZones = c.Bind("15. Teleport Terrain Prefetch", "MaxZones", 6, new ConfigDescription(
                "How many destination zones to start ahead of time (the zone you land in and the closest neighbours). Kept " +
                "small so the game's own ready-list (16 entries) is never crowded.",
                new AcceptableValueRange<int>(1, 7)));

            fadeOn = c.Bind("16. Fade Settle", "Enabled", true,
                "A material fade effect that has finished stops re-applying its final values every frame (it starts again as " +
                "soon as a new fade is triggered). Off = vanilla.");

            Hook(h, "teleport terrain prefetch", TpPatch);
            Hook(h, "fade settle", FadePatch);
        }

        internal static string Stats()
        {
            var s = "teleports=" + sTeleports + " zonesPrefetched=" + sPrefetched + " fadeFramesSkipped=" + sFadeSkips;
            // Reading the stats also resets them, so each read covers only the time since the
            // previous read.
            sPrefetched = sTeleports = sFadeSkips = 0;
            return s;
        }

        static void Hook(Harmony h, string what, Action<Harmony> f)
        {
            // A failed patch only turns off its own feature; the other one is still tried.
            try { f(h); }
            catch (Exception e) { L("[Extras] " + what + " patch FAILED: " + e.Message); }
        }

        // Not applied if another mod changes this method.
        static bool StandDown(MethodBase m, string what, bool prefixes, bool transpilers)
        {
            var rivals = PatchGuard.Rivals(m, prefixes, transpilers);
            var others = PatchGuard.Others(m);
            if (others.Count > 0) L("[Extras] patch audit: " + PatchGuard.Name(m) +
                " is also patched by " + string.Join(", ", others));
            // Other patches are only logged. Only the prefixes or transpilers named as rivals make
            // the feature stand down.
            if (rivals.Count == 0) return false;
            L("[Extras] " + what + " stands down: " + PatchGuard.Name(m) +
                " is also changed by " + string.Join(", ", rivals));
            return true;
        }

        // ===================== 15. TELEPORT TERRAIN PREFETCH =====================
        static void TpPatch(Harmony h)
        {
            MethodInfo tp = AccessTools.DeclaredMethod(typeof(Player), "TeleportTo",
                new Type[] { typeof(Vector3), typeof(Quaternion), typeof(bool) });
            if (tp == null) { L("[Extras] Player.TeleportTo not found - teleport terrain prefetch off"); return; }
            if (AccessTools.DeclaredMethod(typeof(HeightmapBuilder), "IsTerrainReady") == null) {
                L("[Extras] HeightmapBuilder.IsTerrainReady not found - teleport terrain prefetch off"); return; }
            // m_toBuild is only for the queue check; without it the request still works
            try { toBuild = AccessTools.FieldRefAccess<HeightmapBuilder, List<HeightmapBuilder.HMBuildData>>("m_toBuild"); }
            catch { toBuild = null; }
            // someone else's patch on TeleportTo is fine here - the postfix runs
            // last and, on a prefetch failure, changes nothing.
            PatchGuard.Others(tp); // counted but not a reason to stand down

            // Priority.Last makes this postfix run after other postfixes, so it sees their final
            // result.
            h.Patch(tp, postfix: new HarmonyMethod(typeof(Extras), nameof(TpPost)) { priority = Priority.Last });
            L("[Extras] teleport terrain prefetch patched (enabled=" + tpOn.Value + ")");
        }

        // Local player only, after a successful move, zones not yet loaded.
        static void TpPost(Player __instance, bool __result, Vector3 pos)
        {
            // A false result means the move did not happen. Other players' instances on this
            // client are ignored.
            if (!__result || !tpOn.Value || __instance == null || __instance != Player.m_localPlayer) return;
            try
            {
                ZoneSystem zs = ZoneSystem.instance;
                WorldGenerator wg = WorldGenerator.instance;
                if (zs == null || wg == null || zs.m_zonePrefab == null) return;
                HeightmapBuilder hb = HeightmapBuilder.instance;
                if (hb == null) return;
                Heightmap hm = zs.m_zonePrefab.GetComponentInChildren<Heightmap>();
                if (hm == null) return;
                Vector2s zone = ZoneSystem.GetZone(pos);
                // If the landing zone is loaded, its neighbours are not checked either.
                if (zs.IsZoneLoaded(zone)) return;     // already built; nothing to prefetch

                // skip when the builder's own list is almost full
                int queued = 0;
                try
                {
                    if (toBuild != null) { List<HeightmapBuilder.HMBuildData> tb = toBuild(hb); if (tb != null) queued = tb.Count; }
                }
                catch { }
                // Caps the requests by what the builder already holds. With MaxZones 6 and 3
                // entries queued, at most min(6, 7 - 3) = 4 zones are requested; at 7 or more
                // queued, none are.
                int budget = Math.Min(tpZones.Value, 7 - queued);   // 16-entry cap, keep a little room
                if (budget <= 0) return;

                sTeleports++;
                var zones = new List<Vector2s>(9);
                // This is the 3x3 block of zones around the landing zone. With MaxZones at most 7,
                // the two farthest of the nine are never reached.
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                        zones.Add(new Vector2s(zone.x + dx, zone.y + dy));
                // nearest zone centre to the destination first
                zones.Sort((a, b) => (ZoneSystem.GetZonePos(a) - pos).sqrMagnitude
                    .CompareTo((ZoneSystem.GetZonePos(b) - pos).sqrMagnitude));

                foreach (Vector2s z in zones)
                {
                    if (budget <= 0) break;
                    if (zs.IsZoneLoaded(z)) continue;
                    // A false result means the terrain was not ready, and the call has asked the
                    // builder to make it.
                    if (!hb.IsTerrainReady(ZoneSystem.GetZonePos(z), hm.m_width, hm.m_scale, hm.IsDistantLod, wg))
                    {
                        sPrefetched++;             // terrain not ready yet, so it was requested
                    }
                    // The budget is spent on every unloaded zone checked, whether its terrain was
                    // already ready or newly requested.
                    budget--;
                }
            }
            catch (Exception e) // never let a prefetch problem stop the teleport
            {
                L("[Extras] teleport terrain prefetch error (left to vanilla): " + e.Message);
            }
        }

        // ===================== 16. FADE SETTLE =====================
        //
        // The prefix returns false only when every fade property has finished
        // and the fader was already seen in that state on an earlier frame.
        static void FadePatch(Harmony h)
        {
            MethodInfo upd = AccessTools.DeclaredMethod(typeof(MaterialFader), "Update");
            if (upd == null) { L("[Extras] MaterialFader.Update not found - fade settle off"); return; }
            if (StandDown(upd, "fade settle", prefixes: true, transpilers: true)) return;

            // If either field is missing, the exception reaches Hook and the method is left
            // unpatched.
            mfStarted = AccessTools.FieldRefAccess<MaterialFader, bool>("m_started");
            fpFinished = AccessTools.FieldRefAccess<MaterialFader.FadeProperty, bool>("m_finished");
            h.Patch(upd, prefix: new HarmonyMethod(typeof(Extras), nameof(FadePre)) { priority = Priority.Last });
            L("[Extras] fade settle patched (enabled=" + fadeOn.Value + ")");
        }

        static bool FadePre(MaterialFader __instance)
        {
            // Once fadeDead is set it stays set for the session, and every fader then runs its
            // vanilla Update.
            if (fadeDead || !fadeOn.Value) return true;
            try
            {
                if (!mfStarted(__instance)) return true;     // not started yet
                List<MaterialFader.FadeProperty> props = __instance.m_fadeProperties;
                if (props == null || props.Count == 0) return true;
                bool allDone = true;
                foreach (MaterialFader.FadeProperty fp in props)
                {
                    // A null property counts as unfinished, so that fader keeps running its
                    // vanilla Update.
                    if (fp == null || !fpFinished(fp)) { allDone = false; break; }
                }
                var id = __instance.GetInstanceID();
                // Forgetting the id here means the next time this fader finishes, it gets one full
                // Update again before being skipped.
                if (!allDone) { settled.Remove(id); return true; }

                // a fade that has finished: let it through once, then skip it
                // until one of its properties is no longer finished
                bool skip = settled.ContainsKey(id);
                // The fader was already seen finished on an earlier frame, so its Update is
                // skipped.
                if (skip) { sFadeSkips++; return false; }
                settled[id] = true;
                // The map only grows by one entry per fader that settles, so it is emptied past
                // 4096 entries. Emptying only costs each settled fader one more full Update.
                if (settled.Count > 4096) settled.Clear();
                return true;
            }
            catch (Exception e)
            {
                // something of the game's changed; stop for this session and
                // leave every fade untouched
                fadeDead = true;
                L("[Extras] fade settle turned itself off: " + e.Message);
                return true;
            }
        }
    }
}
