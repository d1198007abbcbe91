// Stand-in for the DropNSpawn companion plug-in: the drop rules, their conditions, the active rule state and the per-prefab catalog.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DropNSpawn
{
    // One rule for a prefab: what it sets on the prefab's Pickable and/or CharacterDrop, and where it applies.
    public class ObjectDropEntry
    {
        public string Prefab { get; set; }
        public DropConditions Conditions { get; set; }
        public PickableOverride Pickable { get; set; }
        public List<CharacterDrop.Drop> CharacterDrops { get; set; }

        public ObjectDropManager.LiveObjectComponentKind Kinds
            => (Pickable != null ? ObjectDropManager.LiveObjectComponentKind.Pickable : 0)
             | (CharacterDrops != null ? ObjectDropManager.LiveObjectComponentKind.CharacterDrop : 0);

        public override string ToString()
        {
            var sb = new StringBuilder(Prefab);
            if (Conditions != null) sb.Append(" alt ").Append(Conditions.MinAltitude).Append("..").Append(Conditions.MaxAltitude);
            if (Pickable != null) sb.Append(" pickable ").Append(Pickable);
            if (CharacterDrops != null)
                foreach (CharacterDrop.Drop d in CharacterDrops)
                    sb.Append(" drop ").Append(d.m_prefab != null ? d.m_prefab.name : "-").Append(' ').Append(d.m_amountMin).Append('-').Append(d.m_amountMax).Append(' ').Append(d.m_chance);
            return sb.ToString();
        }
    }

    public class PickableOverride
    {
        public GameObject Item;
        public int? Amount;
        public string OverrideName;
        public DropTable ExtraDrops;

        public void ApplyTo(Pickable p)
        {
            if (Item != null) p.m_itemPrefab = Item;
            if (Amount != null) p.m_amount = Amount.Value;
            if (OverrideName != null) p.m_overrideName = OverrideName;
            if (ExtraDrops != null) p.m_extraDrops = ObjectDropManager.CloneDropTable(ExtraDrops);
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Item != null ? Item.name : "-").Append(' ').Append(Amount).Append(' ').Append(OverrideName);
            if (ExtraDrops != null && ExtraDrops.m_drops != null)
                foreach (DropTable.DropData d in ExtraDrops.m_drops)
                    sb.Append(" extra ").Append(d.m_item != null ? d.m_item.name : "-").Append(' ').Append(d.m_stackMin).Append('-').Append(d.m_stackMax).Append(' ').Append(d.m_weight);
            return sb.ToString();
        }
    }

    // Where a rule applies: the altitude of the object.
    public class DropConditions
    {
        public float? MinAltitude;
        public float? MaxAltitude;
    }

    public static class DropConditionEvaluator
    {
        public static bool HasConditions(DropConditions conditions)
            => conditions != null && (conditions.MinAltitude != null || conditions.MaxAltitude != null);

        public static bool IsMet(DropConditions conditions, Vector3 position)
            => conditions == null || ((conditions.MinAltitude == null || position.y >= conditions.MinAltitude.Value)
                && (conditions.MaxAltitude == null || position.y <= conditions.MaxAltitude.Value));
    }

    // The values of a Pickable that the rules can set.
    public class PickableValues
    {
        public GameObject Item;
        public int Amount, MinAmountScaled;
        public bool DontScale;
        public string OverrideName;
        public DropTable ExtraDrops;

        public static PickableValues From(Pickable p) => new PickableValues
        {
            Item = p.m_itemPrefab, Amount = p.m_amount, MinAmountScaled = p.m_minAmountScaled, DontScale = p.m_dontScale,
            OverrideName = p.m_overrideName, ExtraDrops = p.m_extraDrops
        };

        public void CopyTo(Pickable p)
        {
            p.m_itemPrefab = Item; p.m_amount = Amount; p.m_minAmountScaled = MinAmountScaled; p.m_dontScale = DontScale;
            p.m_overrideName = OverrideName;
            p.m_extraDrops = ExtraDrops != null ? ObjectDropManager.CloneDropTable(ExtraDrops) : null;
        }
    }

    public class PrefabSnapshot
    {
        public PickableValues Pickable;
        public List<CharacterDrop.Drop> CharacterDrops;
    }

    // The active rules by prefab name, and a signature of them all.
    public class ObjectDropRuntimeState
    {
        public Dictionary<string, List<ObjectDropEntry>> ActiveEntriesByPrefab { get; } = new Dictionary<string, List<ObjectDropEntry>>();
        public string ConfigurationSignature { get; }

        public ObjectDropRuntimeState(List<ObjectDropEntry> entries)
        {
            uint h = 2166136261;
            foreach (ObjectDropEntry e in entries ?? new List<ObjectDropEntry>())
            {
                if (!ActiveEntriesByPrefab.TryGetValue(e.Prefab, out var list)) ActiveEntriesByPrefab[e.Prefab] = list = new List<ObjectDropEntry>();
                list.Add(e);
                foreach (char c in e + "\n") h = (h ^ c) * 16777619;
            }
            ConfigurationSignature = ActiveEntriesByPrefab.Count + ":" + h.ToString("x8");
        }

        public List<ObjectDropEntry> EntriesFor(string prefab)
            => prefab != null && ActiveEntriesByPrefab.TryGetValue(prefab, out var list) ? list : new List<ObjectDropEntry>();
    }

    // Which live components of a prefab's instances the rules touch.
    public class PrefabProfileCatalog
    {
        private readonly Dictionary<string, ObjectDropManager.LiveObjectComponentKind> kinds = new Dictionary<string, ObjectDropManager.LiveObjectComponentKind>();

        public PrefabProfileCatalog(List<ObjectDropEntry> entries)
        {
            foreach (ObjectDropEntry e in entries ?? new List<ObjectDropEntry>())
                kinds[e.Prefab] = (kinds.TryGetValue(e.Prefab, out var k) ? k : 0) | e.Kinds;
        }

        public bool TryGetReconcileKinds(string prefab, out ObjectDropManager.LiveObjectComponentKind reconcileKinds)
            => kinds.TryGetValue(prefab, out reconcileKinds) && reconcileKinds != ObjectDropManager.LiveObjectComponentKind.None;
    }
}
