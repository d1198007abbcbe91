/*
 * Patches another mod's loot-limit service, found by type name, so its per-kill slot budget is
 * lifted or raised, and can log each kill that goes through it. Init binds the settings and calls
 * TryPatch at startup; if the service type is not there yet, a prefix on ZNetScene.Awake calls
 * Retry until the patch succeeds or TryPatch gives up. TryPatch checks the service's shape, caches
 * the FieldInfos that BudgetPost and PreparePost use through reflection, and installs both
 * postfixes. The shared patched and gaveUp flags stop any further attempt after success or a
 * definite failure.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace RenderTrim
{
    // =================================================================
    // Drop fixes:
    //
    // (1) MonsterMayhem loot-generation cap. Its LootDropLimitService.GetBudget() limits how many
    //     drop-table rows a NON-boss creature rolls on death. BudgetPost runs after it and either
    //     removes the cap (Unlimited, every slot count int.MaxValue) or, with
    //     ExtraSlotsInsteadOfDisable above 0, adds that many slots to the common and total slots.
    //     Fails closed if MM changes; trophy/one-per-player logic untouched.
    // (2) Per-kill log (LogCapBypass): a postfix on Prepare logs one line per kill whose drops
    //     pass through the MM limiter ("[Drop Fixes] kill #N ..."), with the drop rows on the
    //     creature vs the original rows.
    // =================================================================
    internal static class DropFix
    {
        const string MmGuid = "balrond.astafaraios.BalrondMonsterMayhem";
        const string SvcName = "BalrondMonsterMayhem.LootDropLimitService";

        static ConfigEntry<bool> capOff, logOn;
        static ConfigEntry<int> extra;
        static Action<string> log;
        static Harmony h;
        /// <summary>
        /// patched and gaveUp stop further TryPatch attempts; kills counts only the kills that
        /// PreparePost logs.
        /// </summary>
        static bool patched, gaveUp;
        static int kills;
        static FieldInfo fTotal, fCommon, fBetter, fRare, fUnl, fSrc, fOrig, fApplied;

        internal static void Init(ConfigFile cfg, Harmony harmony, Action<string> logger)
        {
            log = logger; h = harmony;
            capOff = cfg.Bind("12. Drop Fixes", "DisableMonsterMayhemDropCap", true,
                "Remove BalrondMonsterMayhem's per-kill cap on how many drop TYPES a creature drops (normally 3 at 0 stars, +1 per star, picked at random among rows >= 60%). On = every drop row rolls its own chance (Drop That / vanilla), like bosses already do. Trophies, one-per-player and the 3-star trophy guarantee are unchanged. Live.");
            extra = cfg.Bind("12. Drop Fixes", "ExtraSlotsInsteadOfDisable", 0,
                new ConfigDescription("0 = remove the cap completely. Above 0 = keep MM's cap but give every non-boss creature this many extra drop types (added to its common slots). Only used when DisableMonsterMayhemDropCap is on. Live.", new AcceptableValueRange<int>(0, 20)));
            logOn = cfg.Bind("12. Drop Fixes", "LogCapBypass", true,
                "Log one line per kill whose drops pass through MM's limiter: creature, star level, rows kept / rows on the creature.");

            TryPatch(@when: "startup");
            // A missing service at startup leaves both flags false, and that is the case that
            // installs the retry hook.
            if (!patched && !gaveUp)
            {
                // MonsterMayhem may not be loaded yet at startup; retry on ZNetScene.Awake.
                try { h.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake"), prefix: new HarmonyMethod(typeof(DropFix), nameof(Retry))); }
                catch (Exception e) { log("[Drop Fixes] retry hook FAILED: " + e.Message); }
            }
        }

        /// <summary>
        /// Runs before every ZNetScene.Awake but does nothing once either flag is set; a second
        /// miss sets gaveUp.
        /// </summary>
        static void Retry() { if (!patched && !gaveUp) TryPatch(@when: "ZNetScene.Awake"); }

        static void TryPatch(string @when)
        {
            try
            {
                var svc = AccessTools.TypeByName(SvcName);
                // Only a miss after startup is final; at startup it returns silently so the retry
                // hook can try later.
                if (svc == null) { if (@when != "startup") { gaveUp = true; log("[Drop Fixes] MonsterMayhem LootDropLimitService not found (mod absent or renamed) - nothing to patch"); } return; }

                var getBudget = AccessTools.DeclaredMethod(svc, "GetBudget");
                var prepare = AccessTools.DeclaredMethod(svc, "Prepare");
                var budget = AccessTools.Inner(svc, "LootBudget");
                var gen = AccessTools.Inner(svc, "GenerationState");
                // Requiring GetBudget to return exactly the nested LootBudget type keeps
                // BudgetPost from treating some other result as a budget.
                if (getBudget == null || budget == null || getBudget.ReturnType != budget) { gaveUp = true; log("[Drop Fixes] MonsterMayhem GetBudget/LootBudget changed - NOT patched (cap stays)"); return; }
                fTotal = AccessTools.Field(budget, "TotalSlots");
                fCommon = AccessTools.Field(budget, "CommonSlots");
                fBetter = AccessTools.Field(budget, "BetterSlots");
                fRare = AccessTools.Field(budget, "RarePlusCap");
                fUnl = AccessTools.Field(budget, "Unlimited");
                if (fTotal == null || fCommon == null || fBetter == null || fRare == null || fUnl == null) { gaveUp = true; log("[Drop Fixes] MonsterMayhem LootBudget fields changed - NOT patched (cap stays)"); return; }

                // GetBudget postfix: raise the cap while it is on.
                h.Patch(getBudget, postfix: new HarmonyMethod(typeof(DropFix), nameof(BudgetPost)) { priority = Priority.Last });
                // patched is set as soon as the budget postfix is in, so a failure in the optional
                // per-kill logger below does not undo the cap change.
                patched = true;

                // Per-kill logger: postfix on Prepare, reads the GenerationState it returns.
                if (prepare != null && gen != null)
                {
                    fSrc = AccessTools.Field(gen, "Source"); fOrig = AccessTools.Field(gen, "OriginalDrops"); fApplied = AccessTools.Field(gen, "Applied");
                    try { h.Patch(prepare, postfix: new HarmonyMethod(typeof(DropFix), nameof(PreparePost)) { priority = Priority.Last }); } catch (Exception e) { log("[Drop Fixes] per-kill log hook failed (cap bypass still active): " + e.Message); }
                }
                // The version only decorates the log line; it stays ? when the plugin info is
                // missing or unreadable.
                string mmv = "?"; try { if (Chainloader.PluginInfos.TryGetValue(MmGuid, out var mi)) mmv = mi.Metadata.Version.ToString(); } catch { }
                log("[Drop Fixes] MonsterMayhem " + mmv + " drop cap patch ok (at " + @when + "; DisableMonsterMayhemDropCap=" + capOff.Value + ", ExtraSlotsInsteadOfDisable=" + extra.Value + ")");
            }
            catch (Exception e) { gaveUp = true; log("[Drop Fixes] patch FAILED (cap stays): " + e.Message); }
        }

        /// <summary>
        /// The result is taken as object because LootBudget is only known at run time; every read
        /// and write goes through the cached FieldInfos.
        /// </summary>
        static void BudgetPost(ref object __result)
        {
            try
            {
                // Both settings are read on each call, so changes apply from the next kill;
                // budgets already marked Unlimited are left as they are.
                if (!capOff.Value || __result == null) return;
                if ((bool)fUnl.GetValue(__result)) return;
                var b = __result; int add = extra.Value;
                // Example: with ExtraSlotsInsteadOfDisable 2 and a budget of 4 total and 3 common
                // slots, the result has 6 total and 5 common, while the better and rare caps stay
                // unchanged; with 0, every slot count becomes int.MaxValue and Unlimited is set.
                if (add <= 0) { fUnl.SetValue(b, true); fTotal.SetValue(b, int.MaxValue); fCommon.SetValue(b, int.MaxValue); fBetter.SetValue(b, int.MaxValue); fRare.SetValue(b, int.MaxValue); }
                else { fCommon.SetValue(b, (int)fCommon.GetValue(b) + add); fTotal.SetValue(b, (int)fTotal.GetValue(b) + add); }
                // Writing the object back through the ref parameter passes the edited value to the
                // caller even when the budget is a boxed value type.
                __result = b;
            }
            catch (Exception e) { if (logOn.Value) log("[Drop Fixes] budget error: " + e.Message); }
        }

        static void PreparePost(object __result)
        {
            try
            {
                if (!logOn.Value || __result == null) return;
                // Only generation states with Applied true are logged and counted.
                if (!(bool)fApplied.GetValue(__result)) return;
                var src = fSrc.GetValue(__result) as CharacterDrop; if (src == null) return;
                var orig = fOrig.GetValue(__result) as List<CharacterDrop.Drop>;
                var c = src.GetComponent<Character>();
                kills++;
                string note = capOff.Value ? (extra.Value > 0 ? "cap +" + extra.Value : "cap bypassed") : "MM cap ON";
                // The first count is the rows now on the creature and the second the original
                // list; a missing list or character shows as 0.
                log("[Drop Fixes] kill #" + kills + " " + src.gameObject.name.Replace("(Clone)", "") + " lvl " + (c != null ? c.GetLevel() : 0)
                    + ": " + (src.m_drops != null ? src.m_drops.Count : 0) + "/" + (orig != null ? orig.Count : 0) + " drop rows rolled in (" + note + ")");
            }
            catch (Exception e) { log("[Drop Fixes] log error: " + e.Message); }
        }
    }
}
