using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace RenderTrim
{
    // ===================== v1.5.0: Audio routing (vanilla in-game mixer) =====================
    // Mod-bundled AudioSources sometimes point at a mod-bundled copy of Valheim's AudioMixer.
    // Keep routes on the vanilla master mixer so in-game SFX/Music/UI volume sliders apply.
    internal static class AudioRoute
    {
        private static ConfigEntry<bool> on, remapForeign, assignNull;
        private static Dictionary<string, AudioMixerGroup> groups;
        private static AudioMixer master; private static AudioMixerGroup sfx;
        private static int foreignFixed, nullFixed, skipped, sweeps;
        private static readonly HashSet<string> samples = new HashSet<string>();

        internal static void Init(Plugin p, Harmony h)
        {
            on = p.Config.Bind("10. Audio Routing", "Enabled", true, "1.5.0: make mod sound effects obey the in-game volume settings. Re-routes AudioSources that point at a mod-bundled copy of Valheim's mixer to the real group with the same name (SFX, SFX_LARGE, GUI, Music, Ambient...). Prefabs are fixed once (after ZNetScene loads and again on spawn); new ZSFX instances get a one-field check.");
            remapForeign = p.Config.Bind("10. Audio Routing", "RemapForeignMixers", true, "Re-route sources whose mixer group belongs to a different (mod-bundled) AudioMixer.");
            assignNull = p.Config.Bind("10. Audio Routing", "AssignUnroutedToSfx", true, "Give sources with NO mixer group the vanilla SFX group (sources under AudioMan/MusicMan are never touched).");
            if (!on.Value) { p.L("audio routing disabled by config"); return; }
            P(p, h, typeof(ZNetScene), "Awake", "SweepZNS", false);
            P(p, h, typeof(Player), "OnSpawned", "SweepSpawn", false);
            P(p, h, typeof(ZSFX), "Awake", "ZsfxPre", true);
        }
        private static void P(Plugin p, Harmony h, Type t, string m, string hook, bool prefix)
        {
            try
            {
                var o = AccessTools.Method(t, m);
                if (o == null) { p.L("audio routing: " + t.Name + "." + m + " not found"); return; }
                var hm = new HarmonyMethod(typeof(AudioRoute), hook) { priority = prefix ? Priority.First : Priority.Last };
                if (prefix) h.Patch(o, prefix: hm); else h.Patch(o, postfix: hm);
                p.L("audio routing patch ok: " + t.Name + "." + m);
            }
            catch (Exception e) { p.L("audio routing patch FAILED " + t.Name + "." + m + ": " + e.Message); }
        }
        private static bool Ready()
        {
            // The master mixer and SFX group are cached once both are found; until then every call
            // retries.
            if (master != null && sfx != null) return true;
            var am = AudioMan.instance;
            if (am == null || am.m_masterMixer == null) return false;
            master = am.m_masterMixer;
            // Case-insensitive, so a copied mixer's group names match regardless of case; on
            // duplicate names the first is kept.
            groups = new Dictionary<string, AudioMixerGroup>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in master.FindMatchingGroups(string.Empty))
                if (g != null && !groups.ContainsKey(g.name)) groups[g.name] = g;
            groups.TryGetValue("SFX", out sfx);
            // Falls back to the ambient group when the master mixer has no group named SFX.
            if (sfx == null) sfx = am.m_ambientMixer;
            Plugin.I?.L("audio routing: vanilla mixer '" + master.name + "' groups=" + string.Join(",", groups.Keys.ToArray()) + " sfx=" + (sfx != null ? sfx.name : "null"));
            return sfx != null;
        }
        private static bool Exempt(AudioSource s)
        {
            return s.GetComponentInParent<AudioMan>() != null || s.GetComponentInParent<MusicMan>() != null;
        }
        private static bool Fix(AudioSource s)
        {
            var cur = s.outputAudioMixerGroup;
            if (cur != null)
            {
                // Sources already routed to the vanilla master are left as they are.
                if (!remapForeign.Value || cur.audioMixer == master) return false;
                AudioMixerGroup g;
                // Group names the vanilla mixer lacks go to SFX.
                if (!groups.TryGetValue(cur.name, out g)) g = sfx; // e.g. a mod-invented group name
                if (Exempt(s)) { skipped++; return false; }
                s.outputAudioMixerGroup = g; foreignFixed++;
            }
            else
            {
                if (!assignNull.Value || Exempt(s)) { skipped++; return false; }
                s.outputAudioMixerGroup = sfx; nullFixed++;
            }
            // Keeps at most 12 distinct examples for the sweep log line.
            if (samples.Count < 12) samples.Add(s.transform.root.name + (cur != null ? "[" + cur.name + "]" : "[null]"));
            return true;
        }
        private static void Sweep(string why)
        {
            if (!on.Value || !Ready()) { Plugin.I?.L("audio routing sweep (" + why + ") skipped: AudioMan not ready"); return; }
            var sw = Stopwatch.StartNew();
            int f0 = foreignFixed, n0 = nullFixed, tot = 0;
            var owners = new HashSet<string>();
            // FindObjectsOfTypeAll also returns inactive objects and prefab assets, so prefabs get
            // fixed before they are spawned.
            foreach (var s in Resources.FindObjectsOfTypeAll<AudioSource>())
            {
                if (s == null) continue;
                tot++;
                try { if (Fix(s)) owners.Add(s.transform.root.name); } catch { }
            }
            sweeps++;
            Plugin.I?.L("audio routing sweep (" + why + "): sources=" + tot + " remappedForeign=" + (foreignFixed - f0)
                        + " assignedNull=" + (nullFixed - n0) + " objects=" + owners.Count + " skipped(total)=" + skipped
                        + " in " + sw.ElapsedMilliseconds + " ms; samples: " + string.Join(", ", samples.ToArray()));
        }
        private static void SweepZNS() { Sweep("ZNetScene.Awake"); }
        /// <summary>
        /// Sweeps on spawn only while fewer than two sweeps have run in total.
        /// </summary>
        private static void SweepSpawn() { if (sweeps < 2) Sweep("Player.OnSpawned"); }
        private static void ZsfxPre(ZSFX __instance)
        {
            // Skips until a sweep has run Ready; a null master would make every source look
            // foreign.
            if (!on.Value || master == null) return;
            try
            {
                var s = __instance.GetComponent<AudioSource>();
                if (s != null && (s.outputAudioMixerGroup == null || s.outputAudioMixerGroup.audioMixer != master)) Fix(s);
            }
            catch { }
        }
    }
}
