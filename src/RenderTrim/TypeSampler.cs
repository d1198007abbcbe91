/*
 * Measures time and allocation per hooked method. Init resolves each "Type.Method" entry of a
 * comma list, patches it with Pre and Post, and gives it a slot in parallel arrays. Pre stores an
 * allocation reading, the gen-0 collection count and a timestamp in a Mark, and Post adds the
 * differences to that method's slot. Stats turns the totals into per-minute rates over the time
 * since its last call and sorts them by time. It then zeroes every slot and restarts the window,
 * so each report covers one interval.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using static RenderTrim.GcSmooth;

namespace RenderTrim
{
    // Per-type accounting. Patches a named list of methods and charges each call's
    // allocation and inclusive time to that method.
    // Inclusive: a call made by a patched method is counted toward its caller as well.
    // The Prefix runs at priority 800 and the Postfix at priority 0, so the Postfix runs
    // after the other Postfixes.
    static class TypeSampler
    {
        // Default hook list.
        internal const string DefaultHooks =
            "VisEquipment.CustomUpdate," +
            "VisEquipment.UpdateVisuals,VisEquipment.UpdateEquipmentVisuals," +
            "VisEquipment.UpdateBaseModel,VisEquipment.UpdateColors," +
            "Smoke.CustomUpdate,SmokeSpawner.CustomUpdate,FootStep.CustomUpdate," +
            "ZSFX.CustomUpdate,WaterVolume.UpdateMaterials,WaterVolume.UpdateFloaters," +
            "InstanceRenderer.CustomUpdate,WaterTrigger.CustomUpdate," +
            "CraftingStation.CustomUpdate," +
            // Other mods' equipment-visual and eye refresh paths.
            "InventorySlots.InventorySlotsPlugin.UpdateCustomEquipmentVisualsFromZdo," +
            "Balrond.Equipment.EquipmentVisualService.RepairArmorBones," +
            "Balrond.Features.ShadowPersonPlayerShaderPatches.Repair," +
            "PlayerColors.BalrondPlayerCustomization.LateUpdate," +
            "PlayerColors.BalrondPlayerCustomization.RefreshEyesBinding," +
            "PlayerColors.BalrondPlayerCustomization.BindEyesRenderer";

        /// <summary>
        /// True when at least one method was patched; otherwise Stats only reports that the sampler
        /// is off.
        /// </summary>
        internal static bool On;
        /// <summary>
        /// Maps each patched method to its slot in names and the counter arrays; it also rejects a
        /// method listed twice.
        /// </summary>
        static readonly Dictionary<MethodBase, int> index = new Dictionary<MethodBase, int>();
        static readonly List<string> names = new List<string>();
        static readonly List<string> owners = new List<string>();
        static bool ownersShown;
        /// <summary>
        /// Per-slot totals for the current window, allocated in Init once the number of patched
        /// methods is known.
        /// </summary>
        static long[] ticks = new long[0], bytes = new long[0];
        static int[] calls = new int[0];
        /// <summary>
        /// Times the current reporting window; Stats restarts it on every call.
        /// </summary>
        static readonly System.Diagnostics.Stopwatch since = System.Diagnostics.Stopwatch.StartNew();

        internal static void Init(Harmony h, string list, Action<string> L)
        {
            var pre = new HarmonyMethod(typeof(TypeSampler).GetMethod("Pre", BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.First };
            var post = new HarmonyMethod(typeof(TypeSampler).GetMethod("Post", BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.Last };
            var hooked = new System.Text.StringBuilder();
            var remaining = new System.Text.StringBuilder();
            foreach (string raw in list.Split(','))
            {
                string spec = raw.Trim();
                // Splits at the last dot so namespaced types stay whole:
                // "PlayerColors.BalrondPlayerCustomization.LateUpdate" gives type
                // PlayerColors.BalrondPlayerCustomization and method LateUpdate. Empty entries and
                // names with no type part are skipped.
                int dot = spec.LastIndexOf('.');
                if (dot <= 0) continue;
                MethodInfo m = null;
                try
                {
                    Type t = AccessTools.TypeByName(spec.Substring(0, dot));
                    string name = spec.Substring(dot + 1);
                    // Declared methods only, first non-abstract, non-generic one with that exact name.
                    if (t != null)
                        foreach (var c in AccessTools.GetDeclaredMethods(t))
                            if (c.Name == name && !c.IsAbstract && !c.ContainsGenericParameters) { m = c; break; }
                }
                catch { }
                // Unresolved entries and repeats of an already hooked method are both listed under
                // Not found.
                if (m == null || index.ContainsKey(m)) { remaining.Append(remaining.Length > 0 ? ", " : "").Append(spec); continue; }
                try
                {
                    h.Patch(m, prefix: pre, postfix: post);
                    // The slot is the position in names, which keeps index, names and the arrays
                    // aligned.
                    index[m] = names.Count;
                    names.Add(spec);
                    owners.Add("");
                    hooked.Append(hooked.Length > 0 ? ", " : "").Append(spec);
                }
                catch (Exception e) { remaining.Append(remaining.Length > 0 ? ", " : "").Append(spec + " (" + e.Message + ")"); }
            }
            ticks = new long[names.Count]; bytes = new long[names.Count]; calls = new int[names.Count];
            On = names.Count > 0;
            L("[Memory] per-type sampler " + (On ? "on" : "off (nothing found)")
              + ". Measuring: " + hooked + (remaining.Length > 0 ? ". Not found: " + remaining : "")
              + ". Times are inclusive; other mods' patches count toward the method.");
        }

        internal struct Mark { public long ts, b; public int gc; }

        /// <summary>
        /// The timestamp is read last, so the timed span starts after the allocation and GC reads.
        /// </summary>
        static void Pre(out Mark __state)
        {
            __state.b = Sampler.Now();
            __state.gc = GC.CollectionCount(0);
            __state.ts = System.Diagnostics.Stopwatch.GetTimestamp();
        }
        static void Post(Mark __state, MethodBase __originalMethod)
        {
            // A zero timestamp means no start mark was recorded, so nothing is charged.
            if (__state.ts == 0) return;
            long dt = System.Diagnostics.Stopwatch.GetTimestamp() - __state.ts;
            int i;
            // Methods without a slot are ignored.
            if (__originalMethod == null || !index.TryGetValue(__originalMethod, out i)) return;
            calls[i]++; ticks[i] += dt;
            if (GC.CollectionCount(0) != __state.gc) return;   // bytes are undefined across a collection
            // Only positive differences are added.
            long d = Sampler.Now() - __state.b;
            if (d > 0) bytes[i] += d;
        }

        internal static string Stats(string selfId)
        {
            if (!On) return "per-type sampler off";
            // Elapsed minutes, floored at 0.05 (3 seconds) so very short windows do not divide by
            // near zero. Example: after 30 seconds mins is 0.5, so 600 calls show as 1200/min.
            double mins = Math.Max(0.05, since.Elapsed.TotalMinutes);
            since.Reset(); since.Start();
            var sb = new System.Text.StringBuilder();
            // Counts of live VisEquipment instances by kind.
            int vePlayers = 0, veStands = 0, veCreatures = 0;
            try
            {
                foreach (IMonoUpdater x in VisEquipment.Instances)
                {
                    VisEquipment v = x as VisEquipment;
                    // The second test is Unity's null check, which also skips destroyed
                    // components.
                    if (v == null || v == (UnityEngine.Object)null) continue;
                    if (v.m_isArmorStand) veStands++;
                    else if (v.m_isPlayer) vePlayers++;
                    else veCreatures++;
                }
            }
            catch { }
            sb.Append("VisEquipment players=").Append(vePlayers).Append(" armorStands=").Append(veStands)
              .Append(" creatures=").Append(veCreatures).Append(" |");
            // Sort descending by time so the top cost is the first thing on the line.
            var order = new List<int>();
            // Only methods called in this window are listed.
            for (int i = 0; i < names.Count; i++) if (calls[i] > 0) order.Add(i);
            order.Sort((a, b) => ticks[b].CompareTo(ticks[a]));
            // Milliseconds per Stopwatch tick, used to convert summed ticks to ms.
            double stopwatchMs = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            foreach (int i in order)
            {
                sb.Append(' ').Append(names[i])
                  .Append(" calls=").Append((calls[i] / mins).ToString("0"))
                  .Append("/min ").Append((ticks[i] * stopwatchMs / mins).ToString("0")).Append("ms/min ")
                  .Append((bytes[i] / 1048576.0 / mins).ToString("0.0")).Append("MB/min;");
            }
            if (order.Count == 0) sb.Append(" no calls measured");
            // Printed once: which other mods patch each hooked method.
            if (!ownersShown && order.Count > 0)
            {
                // Set before printing, so the owner list appears only in the first report that has
                // calls.
                ownersShown = true;
                sb.Append("\n   per-type patch owners (other mods):");
                foreach (var kv in index)
                {
                    string o = Owners(kv.Key, selfId);
                    sb.Append(' ').Append(names[kv.Value]).Append('=').Append(o.Length > 0 ? o : "-").Append(';');
                }
            }
            // Zeroes every slot so the next report starts a fresh window.
            for (int i = 0; i < names.Count; i++) ticks[i] = bytes[i] = 0L;
            for (int i = 0; i < calls.Length; i++) calls[i] = 0;
            return sb.ToString();
        }

        /// <summary>
        /// Takes the union of owners of every prefix, postfix, transpiler and finalizer on m, minus
        /// selfId, sorted and joined with "/". The result is empty when there are none or the
        /// lookup fails.
        /// </summary>
        static string Owners(MethodBase m, string selfId)
        {
            try
            {
                HarmonyLib.Patches p = Harmony.GetPatchInfo(m);
                if (p == null) return "";
                var set = new SortedSet<string>();
                foreach (Patch pp in p.Prefixes) set.Add(pp.owner);
                foreach (Patch pp in p.Postfixes) set.Add(pp.owner);
                foreach (Patch pp in p.Transpilers) set.Add(pp.owner);
                foreach (Patch pp in p.Finalizers) set.Add(pp.owner);
                set.Remove(selfId);
                return set.Count > 0 ? string.Join("/", set) : "";
            }
            catch { return ""; }
        }
    }
}
