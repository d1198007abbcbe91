/*
 * Holds three independent pieces of game tweaks, all reached through Harmony hooks or calls from
 * the plugin. The inventory preload hides the InventoryGui's object behind a zero-alpha
 * CanvasGroup, then drives Show, the update passes and Hide through reflection. Its finally block
 * puts every captured field, CanvasGroup and active flag back, then arms a flag so the next real
 * Show postfix re-checks that state once. A CreateObject postfix hands each spawned object to the
 * plugin. Audio routing builds a name-to-group map from the vanilla master mixer and re-points
 * AudioSources on other mixers, or on none, to it: by whole-scene sweeps after ZNetScene.Awake and
 * the first spawns, and by a per-instance check before ZSFX.Awake.
 */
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
    // One-shot preload of the real Inventory/Crafting/Stats panel so the first open doesn't pay
    // UpdateInventory's item-icon setup. The panel is force-opened hidden (alpha 0, no
    // raycasts), updated, then every field/visibility target is restored.
    internal static class InvPreload
    {
        /// <summary>
        /// Objects whose CanvasGroups the last Run touched, kept so Reassert can check them later;
        /// the Had flags record whether a CanvasGroup existed before the preload, and pendingCheck
        /// is armed only at the end of Run.
        /// </summary>
        private static GameObject guiGo, rootGo;
        private static bool guiHad, rootHad, pendingCheck;

        /// <summary>
        /// Finds an InventoryGui method by name and exact parameter types, invokes it, and appends
        /// its duration to the report; a missing method logs "n/a" and a throwing one is logged, so
        /// later passes still run.
        /// </summary>
        private static void Call(InventoryGui inv, string name, Type[] sig, object[] args,
                                 ref string r, Stopwatch sw)
        {
            try
            {
                var m = AccessTools.Method(typeof(InventoryGui), name, sig);
                if (m == null) { r += name + "=n/a "; return; }
                long t = sw.ElapsedMilliseconds;
                m.Invoke(inv, args);
                r += name + "=" + (sw.ElapsedMilliseconds - t) + "ms ";
            }
            catch (Exception e)
            {
                // Reflection's Invoke wraps the target's exception, so the inner one carries the
                // real message.
                var inner = e.InnerException ?? e;
                r += name + " FAILED " + inner.Message + " ";
            }
        }

        // Values captured before the preload hides the panel.
        private static float guiA = 1f, rootA = 1f;
        /// <summary>
        /// Defaults match a fully visible, clickable group, used if Run never captured anything.
        /// </summary>
        private static bool guiRc = true, guiIt = true, rootRc = true, rootIt = true;

        // Re-assert the ORIGINAL captured values, never hardcoded restores; only destroys a
        // CanvasGroup we added ourselves.
        private static string Reassert(InventoryGui inv)
        {
            // For the GUI object, a group it did not have before is removed only while it still
            // shows the preload's hidden values (alpha 0, no raycasts); a pre-existing group is
            // reset to the captured values only where they differ.
            string fg = "";
            try
            {
                if (guiGo != null)
                {
                    var cg = guiGo.GetComponent<CanvasGroup>();
                    if (!guiHad && cg != null && cg.alpha == 0f && !cg.blocksRaycasts)
                    { UnityEngine.Object.DestroyImmediate(cg); fg += "guiCG removed "; }
                    else if (guiHad && cg != null)
                    {
                        if (cg.alpha != guiA || cg.blocksRaycasts != guiRc || cg.interactable != guiIt)
                        { cg.alpha = guiA; cg.blocksRaycasts = guiRc; cg.interactable = guiIt; fg += "guiCG restored "; }
                    }
                }
                // Run passes null here, so this branch only runs from the Show postfix.
                if (rootGo != null && inv != null) // no inventory => root left as is
                {
                    var cg = rootGo.GetComponent<CanvasGroup>();
                    if (cg != null)
                    {
                        // A root that had no group before but has one now is forced fully visible
                        // and interactive rather than removed.
                        bool rc = rootHad ? rootRc : true, it = rootHad ? rootIt : true; float a = rootHad ? rootA : 1f;
                        if (cg.blocksRaycasts != rc || cg.interactable != it || cg.alpha != a)
                        { cg.blocksRaycasts = rc; cg.interactable = it; cg.alpha = a; fg += "rootCG restored "; }
                    }
                }
            }
            catch (Exception e) { fg += "reassert FAILED " + e.Message; }
            // An empty string means nothing had to change.
            return fg;
        }

        // GUI.Show postfix: one post-first-open safety check (pendingCheck armed in the restore).
        internal static void ShowPost(InventoryGui __instance)
        {
            // One-shot: cleared before the check so it runs on the first Show after a preload
            // only.
            if (!pendingCheck) return;
            pendingCheck = false;
            string fg = Reassert(__instance);
            Plugin.I?.L("inventory first-open safety check: " + (fg.Length == 0 ? "state OK" : fg));
        }
        // part 0 = full run, 1 = Show + anim snap only, 2 = update passes without Show/Hide.
        internal static string Run(InventoryGui inv, Player pl, bool craftUnused, int part = 0)
        {
            var sw = Stopwatch.StartNew();
            // Part 1 ends right after Show; part 2 skips Show and Hide, so the Hide in the finally
            // block never runs for it.
            string r = part == 2 ? "inventory(update part) " : (part == 1 ? "inventory(show/hide part) " : "inventory(show/hide) ");
            // A field that cannot be found yields null here, and each later save or restore of it
            // is skipped.
            var fEffOpen = AccessTools.Field(typeof(InventoryGui), "m_openInventoryEffects");
            var fEffClose = AccessTools.Field(typeof(InventoryGui), "m_closeInventoryEffects");
            var fEffGrp = AccessTools.Field(typeof(InventoryGui), "m_setActiveGroupEffects");
            var fHidden = AccessTools.Field(typeof(InventoryGui), "m_hiddenFrames");
            var fShown = AccessTools.Field(typeof(InventoryGui), "m_shownFrames");
            var fAnim = AccessTools.Field(typeof(InventoryGui), "m_animator");
            // Originals are read before anything is replaced, so the finally block can put back
            // the exact objects.
            object oEffOpen = fEffOpen?.GetValue(inv), oEffClose = fEffClose?.GetValue(inv),
                   oEffGrp = fEffGrp?.GetValue(inv), oHidden = fHidden?.GetValue(inv), oShown = fShown?.GetValue(inv);
            var cgs = new List<CgRec>();
            var toDeact = new List<GameObject>();
            bool shown = false;
            try
            {
                // Only the InventoryGui's own object is hidden, so the loop below runs once.
                var roots = new List<GameObject>();
                roots.Add(inv.gameObject);
                // The root's group is only recorded here, not changed, for the later safety check.
                var invRoot = AccessTools.Field(typeof(InventoryGui), "m_inventoryRoot")?.GetValue(inv) as Component;
                if (invRoot != null)
                {
                    var rootCg = invRoot.GetComponent<CanvasGroup>();
                    rootHad = rootCg != null;
                    if (rootCg != null) { rootA = rootCg.alpha; rootRc = rootCg.blocksRaycasts; rootIt = rootCg.interactable; }
                    rootGo = invRoot.gameObject;
                }
                foreach (var g in roots)
                {
                    var cg = g.GetComponent<CanvasGroup>();
                    bool added = false;
                    // A group added here is flagged so the restore destroys it again.
                    if (cg == null) { cg = g.AddComponent<CanvasGroup>(); added = true; }
                    cgs.Add(new CgRec { cg = cg, added = added, a = cg.alpha, rc = cg.blocksRaycasts, it = cg.interactable });
                    guiGo = g; guiHad = !added;
                    guiA = cg.alpha; guiRc = cg.blocksRaycasts; guiIt = cg.interactable;
                    // Invisible, ignoring raycasts and not interactable, so the forced open can
                    // neither be seen nor clicked.
                    cg.alpha = 0f; cg.blocksRaycasts = false; cg.interactable = false;
                }
                // An inactive root is switched on so its contents can update, and listed to be
                // switched off again.
                if (invRoot != null && !invRoot.gameObject.activeSelf)
                {
                    invRoot.gameObject.SetActive(true);
                    toDeact.Add(invRoot.gameObject);
                    r += "(root activated) ";
                }
                // Empty effect lists stand in during Show and Hide so their open and close effects
                // are not played.
                if (fEffOpen != null) fEffOpen.SetValue(inv, new EffectList());
                if (fEffClose != null) fEffClose.SetValue(inv, new EffectList());
                if (fEffGrp != null) fEffGrp.SetValue(inv, new EffectList());

                long t1 = sw.ElapsedMilliseconds;
                if (part != 2)
                { inv.Show(null, 1); shown = true; r += "Show(+SetupCrafting)=" + (sw.ElapsedMilliseconds - t1) + "ms "; }
                if (part == 1)
                {
                    // Show part: snap the animator to its settled state.
                    try
                    {
                        // Updating by 0 then by 10 seconds makes any transitions finish at once;
                        // the second null check is Unity's check for a destroyed object.
                        if (fAnim?.GetValue(inv) is Animator am && am != null)
                        { am.Update(0f); am.Update(10f); }
                    }
                    catch { }
                    // Returning from inside the try still runs the finally block, so Hide and the
                    // restore happen for part 1 too.
                    r += "OK";
                    return r + " (" + sw.ElapsedMilliseconds + "ms)";
                }

                // Item-icon setup and weight passes paid now while the panel is still hidden.
                var pSig = new[] { typeof(Player) };
                // Each pass goes through Call, so one failing pass is logged and the rest still
                // run in this order.
                Call(inv, "UpdateInventory", pSig, new object[] { pl }, ref r, sw);
                Call(inv, "UpdateCraftingPanel", new[] { typeof(bool) }, new object[] { false }, ref r, sw);
                Call(inv, "UpdateCharacterStats", pSig, new object[] { pl }, ref r, sw);
                Call(inv, "UpdateInventoryWeight", pSig, new object[] { pl }, ref r, sw);
                Call(inv, "UpdateContainerWeight", Type.EmptyTypes, new object[] { }, ref r, sw);
                Call(inv, "UpdateRecipe", new[] { typeof(Player), typeof(float) }, new object[] { pl, 0f }, ref r, sw);
                try
                {
                    if (fAnim?.GetValue(inv) is Animator a && a != null)
                    { a.Update(0f); a.Update(10f); r += "anim "; }
                }
                catch { }
                long tc = sw.ElapsedMilliseconds;
                // Rebuilds pending canvas layouts now, so that cost is also paid while the panel
                // is hidden.
                Canvas.ForceUpdateCanvases();
                r += "canvas=" + (sw.ElapsedMilliseconds - tc) + "ms ";
                r += "OK";
            }
            catch (Exception e)
            {
                var inner = e.InnerException ?? e;
                r += "FAILED " + inner.GetType().Name + ": " + inner.Message;
            }
            finally
            {
                // Any exception ABOVE must not skip the hide/restore below.
                // Per-step try/catch so one failing restore step can't skip the rest.
                try { if (shown) inv.Hide(); } catch (Exception e) { r += " hide FAILED " + e.Message; }
                // Snaps the animator to its closed state after Hide.
                try
                {
                    if (fAnim?.GetValue(inv) is Animator a && a != null)
                    { a.Update(0f); a.Update(10f); }
                }
                catch { }
                try
                {
                    if (fEffOpen != null) fEffOpen.SetValue(inv, oEffOpen);
                    if (fEffClose != null) fEffClose.SetValue(inv, oEffClose);
                    if (fEffGrp != null) fEffGrp.SetValue(inv, oEffGrp);
                    // Leaves the GUI counting as long hidden and never shown: a saved 3 becomes
                    // 9999, while 12000 is kept.
                    if (fHidden != null && oHidden != null) fHidden.SetValue(inv, Math.Max((int)oHidden, 9999));
                    if (fShown != null && oShown != null) fShown.SetValue(inv, 0);
                    foreach (var g in toDeact) g.SetActive(false);
                    // Each group gets its recorded alpha, raycast and interactable values back;
                    // groups added by Run are then destroyed.
                    foreach (var c in cgs)
                        if (c.cg != null) { c.cg.alpha = c.a; c.cg.blocksRaycasts = c.rc; c.cg.interactable = c.it; if (c.added) UnityEngine.Object.DestroyImmediate(c.cg); }
                    // With a null argument only the GUI object's group is checked; the root waits
                    // for the Show postfix.
                    Reassert(null); // re-asserts the saved values
                    pendingCheck = true; // + one first-open safety check at the Show post
                }
                catch (Exception e) { r += " restore FAILED " + e.Message; }
            }
            // The total elapsed time covers the restore as well.
            return r + " (" + sw.ElapsedMilliseconds + "ms)";
        }
        /// <summary>
        /// Snapshot of one CanvasGroup: a is alpha, rc blocks raycasts, it is interactable, added
        /// marks one created by Run.
        /// </summary>
        private class CgRec { public CanvasGroup cg; public bool added; public float a; public bool rc, it; }
    }

    internal static class Patches
    {
        /// <summary>
        /// Postfix on CreateObject with lowest priority and ordered after the listed Harmony id, so
        /// the object handed on is the one left after those patches.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(new string[] { "com.Dalnono.ValheimPerformanceOverhaul_WATER" })]
        private static void CreateObjectPost(GameObject __result)
        {
            Plugin.OnCreated(__result);
        }
    }

    // ===================== v1.5.0: Audio routing (vanilla in-game mixer) =====================
    // Mod-bundled AudioSources sometimes point at a mod-bundled copy of Valheim's AudioMixer.
    // Keep routes on the vanilla master mixer so in-game SFX/Music/UI volume sliders apply.
    internal static class AudioRoute
    {
        /// <summary>
        /// The counters add up across all sweeps and ZSFX checks; samples keeps at most 12 entries
        /// for the sweep log.
        /// </summary>
        private static ConfigEntry<bool> on, remapForeign, assignNull;
        private static Dictionary<string, AudioMixerGroup> groups;
        private static AudioMixer master; private static AudioMixerGroup sfx;
        private static int foreignFixed, nullFixed, skipped, sweeps;
        private static readonly HashSet<string> samples = new HashSet<string>();

        /// <summary>
        /// With routing disabled no patches are installed; if it is enabled now, the on flag is
        /// still checked at each hook, so switching it off later stops further changes.
        /// </summary>
        internal static void Init(Plugin p, Harmony h)
        {
            on = p.Config.Bind("10. Audio Routing", "Enabled", true, "1.5.0: make mod sound effects obey the in-game volume settings. Re-routes AudioSources that point at a mod-bundled copy of Valheim's mixer to the real group with the same name (SFX, SFX_LARGE, GUI, Music, Ambient...). Prefabs are fixed once (after ZNetScene loads and again on spawn); new ZSFX instances get a one-field check.");
            remapForeign = p.Config.Bind("10. Audio Routing", "RemapForeignMixers", true, "Re-route sources whose mixer group belongs to a different (mod-bundled) AudioMixer.");
            assignNull = p.Config.Bind("10. Audio Routing", "AssignUnroutedToSfx", true, "Give sources with NO mixer group the vanilla SFX group (sources under AudioMan/MusicMan are never touched).");
            if (!on.Value) { p.L("audio routing disabled by config"); return; }
            // The two sweeps run as postfixes; the ZSFX hook is a prefix so the source is
            // re-routed before Awake's own code runs.
            P(p, h, typeof(ZNetScene), "Awake", "SweepZNS", false);
            P(p, h, typeof(Player), "OnSpawned", "SweepSpawn", false);
            P(p, h, typeof(ZSFX), "Awake", "ZsfxPre", true);
        }
        /// <summary>
        /// Patches method m of type t with the AudioRoute method named hook, prefixes first and
        /// postfixes last; a missing method or failed patch is logged and skipped.
        /// </summary>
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
        /// <summary>
        /// Lazily caches the master mixer, its groups and the SFX group; until AudioMan and a
        /// fallback group exist it returns false and retries on the next call.
        /// </summary>
        private static bool Ready()
        {
            if (master != null && sfx != null) return true;
            var am = AudioMan.instance;
            if (am == null || am.m_masterMixer == null) return false;
            master = am.m_masterMixer;
            groups = new Dictionary<string, AudioMixerGroup>(StringComparer.OrdinalIgnoreCase);
            // An empty search path matches every group; duplicate names keep the first group
            // found.
            foreach (var g in master.FindMatchingGroups(string.Empty))
                if (g != null && !groups.ContainsKey(g.name)) groups[g.name] = g;
            groups.TryGetValue("SFX", out sfx);
            if (sfx == null) sfx = am.m_ambientMixer;
            Plugin.I?.L("audio routing: vanilla mixer '" + master.name + "' groups=" + string.Join(",", groups.Keys.ToArray()) + " sfx=" + (sfx != null ? sfx.name : "null"));
            return sfx != null;
        }
        /// <summary>
        /// Sources anywhere under AudioMan or MusicMan are left as they are.
        /// </summary>
        private static bool Exempt(AudioSource s)
        {
            return s.GetComponentInParent<AudioMan>() != null || s.GetComponentInParent<MusicMan>() != null;
        }
        /// <summary>
        /// A source on a foreign mixer's "GUI" group moves to the master's "GUI" group; an unknown
        /// name such as "Custom" falls back to SFX; a source with no group gets SFX. Callers must
        /// have run Ready, as the map and master are read here.
        /// </summary>
        private static bool Fix(AudioSource s)
        {
            var cur = s.outputAudioMixerGroup;
            if (cur != null)
            {
                // Sources already on the master mixer return false, so repeated sweeps change
                // nothing twice.
                if (!remapForeign.Value || cur.audioMixer == master) return false;
                AudioMixerGroup g;
                if (!groups.TryGetValue(cur.name, out g)) g = sfx; // e.g. a mod-invented group name
                if (Exempt(s)) { skipped++; return false; }
                s.outputAudioMixerGroup = g; foreignFixed++;
            }
            else
            {
                // Exempt sources, and unrouted ones when assigning is off, count as skipped;
                // foreign sources with remapping off do not.
                if (!assignNull.Value || Exempt(s)) { skipped++; return false; }
                s.outputAudioMixerGroup = sfx; nullFixed++;
            }
            // Records the root object's name with the original group, or null, in brackets.
            if (samples.Count < 12) samples.Add(s.transform.root.name + (cur != null ? "[" + cur.name + "]" : "[null]"));
            return true;
        }
        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and loaded prefab assets, so prefabs
        /// are re-routed before they spawn.
        /// </summary>
        private static void Sweep(string why)
        {
            if (!on.Value || !Ready()) { Plugin.I?.L("audio routing sweep (" + why + ") skipped: AudioMan not ready"); return; }
            var sw = Stopwatch.StartNew();
            int f0 = foreignFixed, n0 = nullFixed, tot = 0;
            var owners = new HashSet<string>();
            foreach (var s in Resources.FindObjectsOfTypeAll<AudioSource>())
            {
                if (s == null) continue;
                tot++;
                // A failure on one source is ignored so the sweep continues.
                try { if (Fix(s)) owners.Add(s.transform.root.name); } catch { }
            }
            sweeps++;
            // Remap counts are for this sweep only; the skipped count is the running total.
            Plugin.I?.L("audio routing sweep (" + why + "): sources=" + tot + " remappedForeign=" + (foreignFixed - f0)
                        + " assignedNull=" + (nullFixed - n0) + " objects=" + owners.Count + " skipped(total)=" + skipped
                        + " in " + sw.ElapsedMilliseconds + " ms; samples: " + string.Join(", ", samples.ToArray()));
        }
        private static void SweepZNS() { Sweep("ZNetScene.Awake"); }
        /// <summary>
        /// Only sweeps that passed Ready count, so this runs while fewer than two have happened,
        /// e.g. the ZNetScene.Awake sweep plus the first spawn.
        /// </summary>
        private static void SweepSpawn() { if (sweeps < 2) Sweep("Player.OnSpawned"); }
        private static void ZsfxPre(ZSFX __instance)
        {
            // The master mixer is cached only by a sweep, so ZSFX instances created before the
            // first sweep are left to it.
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
