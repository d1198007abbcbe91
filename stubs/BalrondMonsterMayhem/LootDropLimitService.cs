// Stand-in for BalrondMonsterMayhem's loot limiter: a non-boss creature rolls only the drop rows its budget
// allows (3 at 0 stars, +1 a star), picked at random within each chance class; a boss's budget is
// unlimited; trophies and one-per-player rows are outside the budget.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BalrondMonsterMayhem
{
    public static class LootDropLimitService
    {
        public class LootBudget
        {
            public int TotalSlots;
            public int CommonSlots;
            public int BetterSlots;
            public int RarePlusCap;
            public bool Unlimited;
        }

        public class GenerationState
        {
            public CharacterDrop Source;
            public List<CharacterDrop.Drop> OriginalDrops;
            public bool Applied;
        }

        // rows at or above CommonChance are common, at or above BetterChance better, below it rare and up
        public const float CommonChance = 0.6f, BetterChance = 0.2f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LootBudget GetBudget(Character character)
        {
            if (character.m_faction == Character.Faction.Boss) return new LootBudget { Unlimited = true };
            int slots = 3 + Mathf.Max(0, character.GetLevel() - 1);
            return new LootBudget { TotalSlots = slots, CommonSlots = slots, BetterSlots = 1, RarePlusCap = 1 };
        }

        // Before the roll: the creature keeps only the rows its budget allows.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GenerationState Prepare(CharacterDrop drop)
        {
            var state = new GenerationState { Source = drop, OriginalDrops = drop.m_drops };
            if (drop.m_character == null) return state;
            drop.m_drops = Limit(drop.m_drops, GetBudget(drop.m_character));
            state.Applied = true;
            return state;
        }

        // After the roll: the creature has its whole drop table again.
        public static void Restore(GenerationState state)
        {
            if (state.Applied) state.Source.m_drops = state.OriginalDrops;
        }

        private static List<CharacterDrop.Drop> Limit(List<CharacterDrop.Drop> rows, LootBudget budget)
        {
            if (budget.Unlimited) return new List<CharacterDrop.Drop>(rows);
            var kept = new List<CharacterDrop.Drop>();
            var pool = new List<CharacterDrop.Drop>();
            foreach (CharacterDrop.Drop d in rows)
                if (d.m_onePerPlayer || (d.m_prefab != null && d.m_prefab.name.StartsWith("Trophy"))) kept.Add(d);
                else pool.Add(d);
            int total = 0, common = 0, better = 0, rare = 0;
            while (pool.Count > 0 && total < budget.TotalSlots)
            {
                int i = Random.Range(0, pool.Count);
                CharacterDrop.Drop d = pool[i];
                pool.RemoveAt(i);
                if (d.m_chance >= CommonChance) { if (common >= budget.CommonSlots) continue; common++; }
                else if (d.m_chance >= BetterChance) { if (better >= budget.BetterSlots) continue; better++; }
                else { if (rare >= budget.RarePlusCap) continue; rare++; }
                kept.Add(d);
                total++;
            }
            return kept;
        }
    }
}
