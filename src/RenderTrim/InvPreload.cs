using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RenderTrim
{
    /// <summary>
    /// Warms the inventory screen in two ways: a hidden Show/Hide with its canvas group at alpha 0
    /// (Run), or a real open kept behind the black loading screen (RealBegin, RealTick, RealEnd).
    /// The hooks check the running flag so the warm-up's own Show and Hide are not counted or
    /// checked as player opens.
    /// </summary>
    internal static class InvPreload
    {
        // Inventory object whose canvas group the last warm-up touched, and whether it already had one.
        private static GameObject guiGo; private static bool guiHad;
        // A warm-up SHOW happened: the next real open logs its safety check result.
        private static bool pendingCheck;
        /// <summary>
        /// Number of frames after a real open that OpenTick still checks. ShowPost sets it to 3,
        /// and it drops to 0 as soon as the inventory closes.
        /// </summary>
        private static int checkFrames;
        /// <summary>
        /// Counts the checks that changed something. It is never reset, so the log shows a
        /// per-session total.
        /// </summary>
        private static int sOpenFixes;

        /// <summary>Preload method running (the open/close hooks leave it alone then).</summary>
        internal static bool running;

        // ------------------------------------------------------------- Show
        private static void Call(InventoryGui inv, string name, Type[] sig, object[] args, ref string r, Stopwatch sw)
        {
            try
            {
                var mi = AccessTools.Method(typeof(InventoryGui), name, sig);
                // A missing method is logged as n/a and skipped, so the other update calls still
                // run.
                if (mi == null) { r += name + "=n/a "; return; }
                long t = sw.ElapsedMilliseconds;
                // Invoke wraps any exception from the target in a TargetInvocationException, which
                // is why the catch reports InnerException.
                mi.Invoke(inv, args);
                r += name + "=" + (sw.ElapsedMilliseconds - t) + "ms ";
            }
            catch (Exception e) { r += name + " FAILED " + (e.InnerException ?? e).Message + " "; }
        }

        /// <summary>Is the player's inventory busy right now (open, opening, closed
        /// only a few frames ago, or its close animation still rolling)? Returns the
        /// reason, or null when a preload may run.</summary>
        internal static string Busy(InventoryGui inv)
        {
            try
            {
                if (inv == null) return "no inventory";
                if (InventoryGui.IsVisible()) return "inventory open";
                // Animator still on its open state.
                var an = fAnimS?.GetValue(inv) as Animator;
                // The animator can still be on its open state after IsVisible already reports
                // false.
                if (an != null && an.isActiveAndEnabled && an.GetBool("visible"))
                    return "inventory opening";
                // Closed only a few frames ago, or the root still active
                // (close animation still running).
                if (fHiddenS != null)
                {
                    var hv = fHiddenS.GetValue(inv);
                    // Fewer than 30 hidden frames means the box closed too recently to warm up.
                    // RealEnd and Run push this counter to 9999 or more so that their own close
                    // never counts as recent.
                    if (hv is int hf && hf < 30)
                        return "inventory closed only " + hf + " frame(s) ago";
                }
                var root = inv.m_inventoryRoot;
                // An active root with a hidden inventory means the close animation has not
                // finished yet.
                if (root != null && root.gameObject.activeSelf)
                    return "inventory root still active (close animation running)";
            }
            catch (Exception cx) { return "check failed: " + cx.Message; }
            return null;
        }

        /// <summary>Removes a canvas group a warm-up left on the inventory object, or
        /// makes the inventory object's and the root's canvas groups interactive again
        /// (and fully visible when alphaToo). Returns a note for the log line when it
        /// changed something.</summary>
        private static string EnsureInteractive(InventoryGui inv, bool alphaToo)
        {
            string r = "";
            if (inv == null) return r;
            var cg = inv.GetComponent<CanvasGroup>();
            if (cg != null)
            {
                // This matches exactly the state Run leaves behind: a group it added itself
                // (guiHad false) on the same object, still at alpha 0 with raycasts off. Only that
                // case is destroyed. Any other group is repaired instead of removed.
                if (!guiHad && guiGo == inv.gameObject && cg.alpha == 0f && !cg.blocksRaycasts)
                {
                    UnityEngine.Object.DestroyImmediate(cg);//preload left the object without its own group
                    r += "leftover warm-up canvas group removed from the inventory object ";
                }
                else if ((alphaToo && cg.alpha < 1f) || !cg.blocksRaycasts || !cg.interactable)
                {
                    r += "inventory object canvas group fixed (was alpha=" + cg.alpha.ToString("0.##")
                       + " blocksRaycasts=" + cg.blocksRaycasts + " interactable=" + cg.interactable + ") ";
                    // The alpha is forced only when alphaToo is set. The frame-after checks change
                    // only raycasts and interactable.
                    if (alphaToo) cg.alpha = 1f;
                    cg.blocksRaycasts = true;
                    cg.interactable = true;
                }
            }
            var root = inv.m_inventoryRoot;
            var rcg = root != null ? root.GetComponent<CanvasGroup>() : null;
            if (rcg != null && ((alphaToo && rcg.alpha < 1f) || !rcg.blocksRaycasts || !rcg.interactable))
            {
                r += "rootCG fixed (was alpha=" + rcg.alpha.ToString("0.##") + " blocksRaycasts="
                  + rcg.blocksRaycasts + " interactable=" + rcg.interactable
                  + ", now on: buttons respond again) ";
                if (alphaToo) rcg.alpha = 1f;
                rcg.blocksRaycasts = true;
                rcg.interactable = true;
            }
            // Counts calls, not fields. One call that fixes both groups adds 1.
            if (r.Length > 0) sOpenFixes++;
            return r;
        }

        private static string Where()
        {
            try
            {
                var pl = Player.m_localPlayer;
                var st = pl != null ? pl.GetCurrentCraftingStation() : null;
                // Returns an empty string when there is no local player, no station, or an
                // exception, so it can always be added to a log line.
                return st != null ? " (crafting station " + st.m_name + ")" : "";
            }
            catch { return ""; }
        }

        /// <summary>Show postfix: checks the canvas groups on every real open and logs
        /// when something was fixed, or when this is the first open after a warm-up.
        /// Then a few post-open frames are checked as well.</summary>
        internal static void ShowPost(InventoryGui __instance)
        {
            if (running) return;
            // Read and clear before the check, so the "first open after a warm-up" note appears
            // once per warm-up.
            bool was = pendingCheck;
            pendingCheck = false;
            string r;
            try { r = EnsureInteractive(__instance, true); }
            catch (Exception e) { r = "check FAILED " + e.Message + " "; }
            // The groups are checked again on the next 3 frames (OpenTick), after the open has had
            // time to change them.
            checkFrames = 3;
            if (r.Length > 0)
                Plugin.I?.L("inventory open safety check" + (was ? " (first open after a warm-up)" : "")
                    + Where() + ": " + r + "(fixes this session: " + sOpenFixes + ")");
            else if (was)
                Plugin.I?.L("inventory first-open safety check" + Where() + ": state OK");
        }

        /// <summary>Repeats the check on the next few frames while the inventory
        /// stays open (without touching the alpha).</summary>
        internal static void OpenTick()
        {
            if (checkFrames <= 0 || running) return;
            checkFrames--;
            var inv = InventoryGui.instance;
            // Stops the remaining checks once the inventory is closed.
            if (inv == null || !InventoryGui.IsVisible()) { checkFrames = 0; return; }
            string r = EnsureInteractive(inv, false);
            if (r.Length > 0)
                Plugin.I?.L("inventory open safety check (frame after the open)" + Where() + ": " + r
                    + "(fixes this session: " + sOpenFixes + ")");
        }

        // --------------------------------------------------- open-cost accounting
        private static readonly FieldInfo fHiddenS = AccessTools.Field(typeof(InventoryGui), "m_hiddenFrames");
        private static readonly FieldInfo fAnimS = AccessTools.Field(typeof(InventoryGui), "m_animator");
        /// <summary>
        /// A value of -1 means "do not time". ShowTimePre sets it while running, so a warm-up Show
        /// never reaches FrameCost.
        /// </summary>
        private static double showT0 = -1; // >= 0 only for a REAL open (not running)
        private static readonly Stopwatch showSw = Stopwatch.StartNew();
        /// <summary>Summary of the open/close sound preload (for the stats line).</summary>
        private static string audioWarm = "not run";

        /// <summary>Show prefix/postfix: time a real (not preload) inventory open
        /// and report it to the frame-cost accounting.</summary>
        internal static void ShowTimePre() { showT0 = running ? -1 : showSw.Elapsed.TotalMilliseconds; }
        internal static void ShowTimePost()
        {
            if (showT0 < 0 || running) return;
            userOpened = true;
            InvSplit.Opened();
            double ms = showSw.Elapsed.TotalMilliseconds - showT0;
            // Reset so that a later Show without a prefix call is not timed from a stale start.
            showT0 = -1;
            ValheimPerformanceFixes.FrameCost.Add("ui-open", ms, "InventoryGui.Show", 0);
            ValheimPerformanceFixes.FrameCost.Tag("ui-open", "inventory opened (layout / canvas rebuild in the next frames)", 2);
            // Only opens of 8 ms or more go to the file log.
            if (ms >= 8) Plugin.I?.LFile("inventory open: InventoryGui.Show took " + ms.ToString("0.0") + " ms");
        }

        // ------------------------------------------------------- open effects
        // The prefabs behind the open/close/set-group/move EffectLists are
        // instantiated once under an inactive holder and destroyed again, so
        // their first real creation is cheaper; then their sound clips are loaded.
        private static GameObject fxHolder;
        internal static string PreCreateEffects(InventoryGui inv)
        {
            var sw = Stopwatch.StartNew();
            int made = 0;
            try
            {
                if (fxHolder == null)
                {
                    fxHolder = new GameObject("vpf_effect_warm");
                    fxHolder.SetActive(false); // inactive: the copies never wake
                    // The holder outlives scene loads and is created once, then reused on every
                    // call.
                    UnityEngine.Object.DontDestroyOnLoad(fxHolder);
                }
                // Each prefab is instantiated once, even when several of the four lists share it.
                var seen = new HashSet<GameObject>();
                foreach (var el in new[] { inv.m_openInventoryEffects, inv.m_closeInventoryEffects,
                                           inv.m_setActiveGroupEffects, inv.m_moveItemEffects })
                {
                    if (el?.m_effectPrefabs == null) continue;
                    foreach (var ed in el.m_effectPrefabs)
                    {
                        if (ed == null || !ed.m_enabled || ed.m_prefab == null || !seen.Add(ed.m_prefab)) continue;
                        // Destroy is deferred to the end of the frame, so the copy exists only
                        // briefly under the inactive holder.
                        UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(ed.m_prefab, fxHolder.transform, false));
                        made++;
                    }
                }
            }
            catch (Exception e) { return "open effects FAILED " + e.Message; }
            // The sound preload runs only if effect creation did not throw, because the catch
            // returns first.
            string audio = PreloadEffectAudio(inv);
            return "open effects pre-created " + made + ", " + audio + " (" + sw.ElapsedMilliseconds + "ms)";
        }

        /// <summary>Load the audio data of every clip the open/close/set-group/move
        /// effects may play (AudioSource clips and ZSFX clip lists).</summary>
        private static string PreloadEffectAudio(InventoryGui inv) {
            int clips = 0, loaded = 0, already = 0;
            var sw = Stopwatch.StartNew();
            try {
                // When this field cannot be found, only AudioSource clips are collected.
                var arrField = AccessTools.Field(typeof(ZSFX), "m_audioClips"); // the ZSFX's own clip list
                var uniq = new HashSet<AudioClip>();
                foreach (var el in new[] { inv.m_openInventoryEffects, inv.m_closeInventoryEffects,
                                           inv.m_setActiveGroupEffects, inv.m_moveItemEffects })
                {
                    if (el?.m_effectPrefabs == null) continue;
                    foreach (var ed in el.m_effectPrefabs)
                    {
                        if (ed == null || !ed.m_enabled || ed.m_prefab == null) continue;
                        var pick = new List<AudioClip>(); // every clip this effect may play
                        foreach (var a in ed.m_prefab.GetComponentsInChildren<AudioSource>(true))
                            if (a != null && a.clip != null) pick.Add(a.clip);
                        if (arrField != null)
                            foreach (var z in ed.m_prefab.GetComponentsInChildren<ZSFX>(true))
                                if (z != null && arrField.GetValue(z) is AudioClip[] arr)
                                    foreach (var c in arr) if (c != null) pick.Add(c);
                        foreach (var c in pick)
                        {
                            // The set spans all four lists, so a clip shared by several effects is
                            // counted and loaded once.
                            if (!uniq.Add(c)) continue;
                            clips++;
                            if (c.loadState == AudioDataLoadState.Loaded) already++;
                            else if (c.LoadAudioData()) loaded++;
                        }
                    }
                }
            } catch (Exception e) { audioWarm = "FAILED " + e.Message; return "sounds FAILED " + e.Message; }
            audioWarm = "clips=" + clips + " loadedNow=" + loaded + " alreadyLoaded=" + already;
            return "sounds " + audioWarm + " " + sw.ElapsedMilliseconds + "ms";
        }

        internal static string RealOpenStats()
        {
            string s = "opens=" + sRealOpens
                + (sRealOpens > 0 ? " avgShow=" + (sRealShowSum / sRealOpens).ToString("0") + "ms" : "")
                + " framesSettled=" + sPassNear0 + " framesStillBuilding=" + sPassNotYet
                + " settledAt<=" + settleMs.ToString("0.0#") + "ms/" + settleFrameMs.ToString("0")
                + "ms | openSound " + audioWarm;
            // The counters reset on every call, so each stats line covers only the time since the
            // previous one.
            sRealOpens = sPassNotYet = sPassNear0 = 0;
            sRealShowSum = 0;
            return s;
        }

        // --------------------------------------------------------------- real open
        // Real open behind the black screen: how long Show takes, and how many
        // frames the layout passes need before they go quiet.
        private static int sPassNear0, sPassNotYet; // did the frame settle within settleMs?
        internal static int realMaxFrames = 10;  // setting (see RealOpenMaxFrames)
        internal static float settleMs = 0.3f;   // setting (0 = only run out the window)
        internal static float settleFrameMs = 25f; // setting (0 = only the pass time)
        private static string realLast = "-";    // last window's pass times
        private static readonly List<double> realPass = new List<double>();
        private static readonly List<double> realDt = new List<double>();
        private static readonly Stopwatch realSw = new Stopwatch();

        internal static bool realActive, realOk; // from the first black frame to the final decision
        internal static bool userOpened;         // set by a real open (ShowTimePost)
        private static int sRealOpens, sRealSettled, sRealMaxHit;
        private static double sRealShowSum, realShowMs, realFirstPass;
        private static int realFrames;
        private static object rOpen, rClose, rGrp;

        /// <summary>Forces a canvas update and rebuilds the layout of the box's
        /// panels; returns the time it took.</summary>
        private static double LayoutPass(InventoryGui inv)
        {
            var sw = Stopwatch.StartNew();
            // A failing canvas update must not stop the per-panel rebuilds below.
            try { Canvas.ForceUpdateCanvases(); } catch { }
            if (inv != null) {
                Rebuild(inv.m_inventoryRoot as RectTransform);
                Rebuild(inv.m_player);
                Rebuild(inv.m_container);
                Rebuild(inv.m_crafting);
                Rebuild(inv.m_info);
            }
            return sw.Elapsed.TotalMilliseconds;
        }

        private static void Rebuild(RectTransform rt)
        {
            // Inactive panels are skipped. Each rebuild is guarded on its own, so one failure
            // leaves the other panels rebuilt.
            try { if (rt != null && rt.gameObject.activeInHierarchy) LayoutRebuilder.ForceRebuildLayoutImmediate(rt); }
            catch { }
        }

        private static string PassText()
        {
            // No passes were recorded, for example when the window ended before a frame was both
            // black and visible.
            if (realPass.Count == 0) return "-";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < realPass.Count; i++) { if (i > 0) sb.Append('/'); sb.Append(realPass[i].ToString("0.0")); }
            sb.Append("ms (frame times ");
            for (int i = 0; i < realDt.Count; i++) { if (i > 0) sb.Append('/'); sb.Append(realDt[i].ToString("0")); }
            return sb.Append("ms)").ToString();
        }

        internal static string LayoutStats()
        {
            string s = "layoutSettled=" + sRealSettled + " stillRebuildingAtMax=" + sRealMaxHit + " lastPasses=" + realLast;
            sRealSettled = sRealMaxHit = 0;
            return s;
        }

        /// <summary>Show the inventory for real behind the black screen, with the
        /// open/close/set-group effects swapped for empty EffectLists (put back in
        /// RealEnd), then run the first layout pass.</summary>
        internal static string RealBegin(InventoryGui inv)
        {
            var fOpen = AccessTools.Field(typeof(InventoryGui), "m_openInventoryEffects");
            var fClose = AccessTools.Field(typeof(InventoryGui), "m_closeInventoryEffects");
            var fGrp = AccessTools.Field(typeof(InventoryGui), "m_setActiveGroupEffects");
            // The original lists are kept in static fields for RealEnd. The empty lists play
            // nothing while the box opens and closes behind the black screen.
            rOpen = fOpen != null ? fOpen.GetValue(inv) : null;
            rClose = fClose != null ? fClose.GetValue(inv) : null;
            rGrp = fGrp != null ? fGrp.GetValue(inv) : null;
            if (fOpen != null) fOpen.SetValue(inv, new EffectList());
            if (fClose != null) fClose.SetValue(inv, new EffectList());
            if (fGrp != null) fGrp.SetValue(inv, new EffectList());

            realActive = true;
            realOk = false;
            realFrames = 0;
            // The blocked-close count and reason apply to this window only. sBlockedHides keeps
            // the running total.
            blockedHides = 0; blockedWhy = "";
            realSw.Restart();
            // running is set only around Show, so the hooks skip this Show. The game's later Hide
            // calls still reach HidePre.
            running = true;
            try { inv.Show(null, 1); }
            catch (Exception e) { running = false; RealEnd(inv); return "Show FAILED " + (e.InnerException ?? e).Message; }
            finally { running = false; }
            try
            {
                var an = AccessTools.Field(typeof(InventoryGui), "m_animator")?.GetValue(inv) as Animator;
                // A zero step applies pending parameters, then a 10-second step lets every
                // transition finish in one call.
                if (an != null) { an.Update(0f); an.Update(10f); } // jump the animator to its settled state
            }
            catch { }
            realShowMs = realSw.Elapsed.TotalMilliseconds;
            sRealOpens++;
            sRealShowSum += realShowMs;
            // The per-frame lists start empty for this window. The first pass is kept apart in
            // realFirstPass.
            realPass.Clear(); realDt.Clear();
            double pass = LayoutPass(inv);
            realFirstPass = pass;
            return "Show=" + realShowMs.ToString("0") + "ms, layout pass " + pass.ToString("0.0")
                + "ms, kept open behind the black screen";
        }

        // ------------------------------------------- the game's own close guards
        /// <summary>Whether the loading overlay is CURRENTLY at full strength:
        /// visible and alpha >= 0.999.</summary>
        internal static bool FullBlack()
        {
            var hud = Hud.instance;
            // The 0.999 threshold treats a fade that is nearly complete as not black yet.
            return hud != null && hud.m_loadingScreen != null
                && hud.m_loadingScreen.gameObject.activeInHierarchy
                && hud.m_loadingScreen.alpha >= 0.999f;
        }

        private static int blockedHides;
        private static string blockedWhy = "";
        private static int sBlockedHides; // blocked closes since the last TakeBlockedHides

        internal static int TakeBlockedHides()
        {
            // Read-and-reset: each caller gets the number blocked since its previous call.
            int v = sBlockedHides;
            sBlockedHides = 0;
            return v;
        }

        /// <summary>Hide prefix: while the kept inventory is shown at full black
        /// (and the player is alive), the game's own Hide calls are skipped; the
        /// real close happens in RealEnd.</summary>
        internal static bool HidePre()
        {
            try {
                // Returning true lets the game's Hide run. Outside the real window, or during the
                // add-on's own Hide (running), nothing is blocked.
                if (!realActive || running) return true;
                var pl = Player.m_localPlayer;
                // A dead player, or a screen that is no longer fully black, lets the close
                // through, so the box never stays open in view.
                if (pl == null || pl.IsDead() || !FullBlack()) return true;
                // Only the first blocked close in a window sets the reason.
                if (blockedHides++ == 0)
                    blockedWhy = pl.InCutscene() ? "spawn animation" : (pl.IsTeleporting() ? "teleporting" : "other");
                sBlockedHides++;
                return false;
            } catch { return true; }
        }

        /// <summary>Per frame of the real open: a layout pass while black and
        /// visible; the window ends on a quiet frame (pass &lt;= settleMs and frame
        /// &lt;= settleFrameMs) after the minimum frames, at RealOpenMaxFrames, or when
        /// the screen is no longer black / the box was closed.</summary>
        internal static bool RealTick(InventoryGui inv, bool black, int frames, out string res)
        {
            res = null;
            if (!realActive) return true;
            realFrames++;
            bool vis = InventoryGui.IsVisible();
            double pass = 0;
            // The layout pass and the frame time are recorded only while the screen is black and
            // the box is visible.
            if (black && vis) { pass = LayoutPass(inv); realPass.Add(pass); realDt.Add(Time.unscaledDeltaTime * 1000f); }
            double frameMs = Time.unscaledDeltaTime * 1000;
            // A settleFrameMs of 0 or less drops the frame-time condition, leaving only the pass
            // time.
            bool quiet = pass <= settleMs && (settleFrameMs <= 0 || frameMs <= settleFrameMs);
            if (black && vis) { if (quiet) sPassNear0++; else sPassNotYet++; }
            // The cap is never below the minimum frames. With frames=3 and realMaxFrames=10, the
            // window ends on the first quiet frame from frame 3 on, or at frame 10.
            int limit = Math.Max(frames, realMaxFrames);
            // Losing black or visibility ends the window at once, even before the minimum frames.
            bool done = !(black && vis) || (realFrames >= frames && (quiet || realFrames >= limit));
            if (!done) return false;
            // A window counts as OK only if it was still black and visible and reached the minimum
            // frames. Only OK windows go into settled or max-hit.
            realOk = black && vis && realFrames >= frames;
            if (realOk) { if (quiet) sRealSettled++; else sRealMaxHit++; }
            double te = realSw.Elapsed.TotalMilliseconds;
            RealEnd(inv);
            // The time RealEnd takes, mostly the Hide, is reported as Hide.
            double teardown = realSw.Elapsed.TotalMilliseconds - te;
            realLast = PassText();
            res = "real open " + (realOk ? "done" : vis ? "cut short (screen no longer black)" : "cut short (inventory closed by the game)")
                + ": " + realFrames + " frame(s), Show=" + realShowMs.ToString("0") + "ms Hide="
                + teardown.ToString("0") + "ms, total " + realSw.ElapsedMilliseconds + "ms"
                + (blockedHides > 0 ? ", the game's close held off " + blockedHides + "x (" + blockedWhy + ")" : "")
                + " | layout pass first=" + realFirstPass.ToString("0.0") + "ms per frame " + realLast
                + (realOk ? (quiet ? " (settled)" : " (still rebuilding at RealOpenMaxFrames=" + limit + ")") : "");
            return true;
        }

        /// <summary>Closes the kept box, puts the effect lists back and resets the
        /// frame counters; the next real open then runs its
        /// <see cref="InvPreload.pendingCheck">safety check</see>.</summary>
        private static void RealEnd(InventoryGui inv)
        {
            realActive = false;
            if (inv == null) return;
            // running is set around this Hide, so HidePre lets it through.
            try { if (InventoryGui.IsVisible()) { running = true; try { inv.Hide(); } finally { running = false; } } } catch { }
            try
            {
                var an = AccessTools.Field(typeof(InventoryGui), "m_animator")?.GetValue(inv) as Animator;
                if (an != null) { an.Update(0f); an.Update(10f); } // fully closed anim
            }
            catch { }
            try
            {
                var fOpen = AccessTools.Field(typeof(InventoryGui), "m_openInventoryEffects");
                var fClose = AccessTools.Field(typeof(InventoryGui), "m_closeInventoryEffects");
                var fGrp = AccessTools.Field(typeof(InventoryGui), "m_setActiveGroupEffects");
                // A list is put back only when one was captured. The saved references are then
                // cleared so a second RealEnd cannot restore stale lists.
                if (fOpen != null && rOpen != null) fOpen.SetValue(inv, rOpen);
                if (fClose != null && rClose != null) fClose.SetValue(inv, rClose);
                if (fGrp != null && rGrp != null) fGrp.SetValue(inv, rGrp);
                rGrp = null; rClose = null; rOpen = null;
                // Hidden-frame counter past the close threshold, shown-frame counter reset.
                var fHide = AccessTools.Field(typeof(InventoryGui), "m_hiddenFrames");
                var fShow = AccessTools.Field(typeof(InventoryGui), "m_shownFrames");
                if (fHide != null) fHide.SetValue(inv, Math.Max((int)fHide.GetValue(inv), 9999));
                if (fShow != null) fShow.SetValue(inv, 0);
            }
            catch { }
            // The next real open logs its safety check.
            pendingCheck = true;
        }

        // part = 0 both halves, 1 = Show part only, 2 = update part only
        internal static string Run(InventoryGui inv, Player pl, bool craftUnused, int part = 0)
        {
            // running stays set for the whole warm-up, so the Show and Hide hooks ignore it, even
            // when RunInner throws.
            running = true;
            try { return RunInner(inv, pl, part); }
            finally { running = false; }
        }

        private static string RunInner(InventoryGui inv, Player pl, int part)
        {
            var sw = Stopwatch.StartNew();
            string r = part == 2 ? "inventory(update part) " : part == 1 ? "inventory(show/hide part) " : "inventory(show/hide) ";
            var fOpen = AccessTools.Field(typeof(InventoryGui), "m_openInventoryEffects");
            var fClose = AccessTools.Field(typeof(InventoryGui), "m_closeInventoryEffects");
            var fGrp = AccessTools.Field(typeof(InventoryGui), "m_setActiveGroupEffects");
            var fHide = AccessTools.Field(typeof(InventoryGui), "m_hiddenFrames");
            var fShow = AccessTools.Field(typeof(InventoryGui), "m_shownFrames");
            var fAnim = AccessTools.Field(typeof(InventoryGui), "m_animator");
            // The values are read before anything is changed. The finally block writes them back
            // whether the warm-up succeeds or fails.
            object oOpen = fOpen?.GetValue(inv), oClose = fClose?.GetValue(inv), oGrp = fGrp?.GetValue(inv);
            object oHide = fHide?.GetValue(inv), oShow = fShow?.GetValue(inv);
            var recs = new List<CgRec>();
            var wasOff = new List<GameObject>();
            bool showed = false;
            bool rootCgFound = false; var prevS = true; var prevI = true; CanvasGroup rootCg = null; float prevA = 1f;
            try
            {
                var targets = new List<GameObject> { inv.gameObject };
                var root = AccessTools.Field(typeof(InventoryGui), "m_inventoryRoot")?.GetValue(inv) as Component;
                // The root's group values are saved only when the root starts inactive. An already
                // active root is visible and is not touched.
                if (root != null && !root.gameObject.activeSelf)
                {
                    rootCg = root.GetComponent<CanvasGroup>();
                    rootCgFound = true;
                    if (rootCg != null) {
                        prevA = rootCg.alpha;
                        prevS = rootCg.blocksRaycasts;
                        prevI = rootCg.interactable;
                    }
                }
                else if (root != null) r += "(root already active: its canvas group left alone) ";
                foreach (var t in targets)
                {
                    var cg = t.GetComponent<CanvasGroup>();
                    bool added = false;
                    // A group added here is marked added, so the finally block destroys it. guiGo
                    // and guiHad let EnsureInteractive remove it later if that cleanup did not get
                    // that far.
                    if (cg == null) { cg = t.AddComponent<CanvasGroup>(); added = true; }
                    recs.Add(new CgRec { cg = cg, added = added, a = cg.alpha, rc = cg.blocksRaycasts, it = cg.interactable });
                    guiGo = t; guiHad = !added; // remembered for EnsureInteractive
                    // The box becomes invisible and ignores clicks for the whole warm-up.
                    cg.alpha = 0f; cg.blocksRaycasts = false; cg.interactable = false;
                }
                if (root != null && !root.gameObject.activeSelf)
                {
                    root.gameObject.SetActive(true);
                    // Recorded so the finally block deactivates the root again.
                    wasOff.Add(root.gameObject);
                    r += "(root activated) ";
                }
                if (fOpen != null) fOpen.SetValue(inv, new EffectList());
                if (fClose != null) fClose.SetValue(inv, new EffectList());
                if (fGrp != null) fGrp.SetValue(inv, new EffectList());
                long t0 = sw.ElapsedMilliseconds;
                if (part != 2) { inv.Show(null, 1); showed = true; r += "Show(+SetupCrafting)=" + (sw.ElapsedMilliseconds - t0) + "ms "; }
                // The return leaves the try, but the finally block below still hides the box and
                // restores every saved value.
                if (part == 1) // Show-only: the restore below still runs
                {
                    try { var an = (fAnim != null ? fAnim.GetValue(inv) : null) as Animator; if (an != null) { an.Update(0f); an.Update(10f); } } catch { }
                    r += "OK"; return r + " (" + sw.ElapsedMilliseconds + "ms)";
                }
                var anyPl = new Type[] { typeof(Player) };
                Call(inv, "UpdateInventory", anyPl, new object[] { pl }, ref r, sw);
                Call(inv, "UpdateCraftingPanel", new Type[] { typeof(bool) }, new object[] { false }, ref r, sw);
                Call(inv, "UpdateCharacterStats", anyPl, new object[] { pl }, ref r, sw);
                Call(inv, "UpdateInventoryWeight", anyPl, new object[] { pl }, ref r, sw);
                Call(inv, "UpdateContainerWeight", Type.EmptyTypes, new object[0], ref r, sw);
                Call(inv, "UpdateRecipe", new Type[] { typeof(Player), typeof(float) }, new object[] { pl, 0f }, ref r, sw);
                // jump the animator to its settled state
                try { var an = (fAnim != null ? fAnim.GetValue(inv) : null) as Animator; if (an != null) { an.Update(0f); an.Update(10f); r += "anim "; } } catch { }
                // Forces the canvas rebuild now, so its cost is measured here rather than on the
                // player's first open.
                long t2 = sw.ElapsedMilliseconds; Canvas.ForceUpdateCanvases();
                r += "canvas=" + (sw.ElapsedMilliseconds - t2) + "ms ";
                r += "OK";
            }
            catch (Exception e) { r += "FAILED " + (e.InnerException ?? e).GetType().Name + ": " + (e.InnerException ?? e).Message; }
            finally
            {
                // Hide runs only if Show ran. It runs before the restore, so the close still plays
                // the empty effect lists.
                try { if (showed) inv.Hide(); } catch (Exception e) { r += " hide FAILED " + e.Message; }
                // Then the animator's close state.
                try { var an = (fAnim != null ? fAnim.GetValue(inv) : null) as Animator; if (an != null) { an.Update(0f); an.Update(10f); } } catch { }
                try
                {
                    if (fOpen != null) fOpen.SetValue(inv, oOpen);
                    if (fClose != null) fClose.SetValue(inv, oClose);
                    if (fGrp != null) fGrp.SetValue(inv, oGrp);
                    // Like RealEnd, the hidden count is pushed to at least 9999 so Busy never sees
                    // this close as recent.
                    if (fHide != null && oHide != null) fHide.SetValue(inv, Math.Max((int)oHide, 9999));
                    if (fShow != null && oShow != null) fShow.SetValue(inv, 0);
                    // The root goes back to inactive before its canvas group values are restored.
                    foreach (var o in wasOff) o.SetActive(false);
                    // restore the root's canvas group to the values we found
                    if (rootCgFound && rootCg != null && (rootCg.alpha != prevA || rootCg.blocksRaycasts != prevS || rootCg.interactable != prevI))
                    {
                        rootCg.alpha = prevA;
                        rootCg.blocksRaycasts = prevS;
                        rootCg.interactable = prevI;
                        r += " (root canvas group put back)";
                    }
                    foreach (var rec in recs)
                    {
                        if (rec.cg == null) continue;
                        rec.cg.alpha = rec.a; rec.cg.blocksRaycasts = rec.rc; rec.cg.interactable = rec.it;
                        // The saved values are written back first. A group the warm-up added is
                        // then removed completely.
                        if (rec.added) UnityEngine.Object.DestroyImmediate(rec.cg);
                    }
                    pendingCheck = true; // this SHOW's leftovers cleared
                }
                catch (Exception e) { r += " restore FAILED " + e.Message; }
            }
            return r + " (" + sw.ElapsedMilliseconds + "ms)";
        }

        /// <summary>
        /// Saved values of one canvas group, plus whether the warm-up added it.
        /// </summary>
        private class CgRec
        {
            public CanvasGroup cg;
            public bool added;
            public float a;
            public bool rc;
            public bool it;
        }
    }

    internal static class Patches
    {
        [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(new[] { "com.modauthor.ValheimPerformanceOverhaul_WATER" })]
        private static void CreateObjectPost(GameObject __result) { Plugin.OnCreated(__result); }
    }
}
