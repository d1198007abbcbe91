// Stand-in for the InventorySlots plug-in: extra slots, some of them custom equipment slots whose items other
// players see. Each visual update of a character rebuilds its custom-slot visuals from the item hashes in
// its ZDO, once the equipment material manager has set up against the current object database.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace InventorySlots
{
    [BepInPlugin(GUID, "InventorySlots", "1.0.0")]
    public class InventorySlotsPlugin : BaseUnityPlugin
    {
        public const string GUID = "InventorySlots";
        public const string ItemKey = "InventorySlots_CustomEquipmentVisual_Item_";

        public enum SlotKind { Inventory, CustomEquipment }

        public class SlotDefinition
        {
            public SlotDefinition(string id, SlotKind kind) { Id = id; Kind = kind; }
            public string Id { get; }
            public SlotKind Kind { get; }
        }

        public class Definitions
        {
            public List<SlotDefinition> Slots = new List<SlotDefinition>();
            public int SlotDefinitionVersion;
        }

        public class CustomVisual
        {
            public VisEquipment Owner;
            public GameObject Instance;
        }

        public class VisualRegistry
        {
            public List<CustomVisual> Visuals = new List<CustomVisual>();
        }

        public static Definitions InventoryDefinitions = new Definitions
        {
            Slots = { new SlotDefinition("Quiver", SlotKind.Inventory), new SlotDefinition("Back", SlotKind.CustomEquipment), new SlotDefinition("Belt", SlotKind.CustomEquipment) }
        };
        public static VisualRegistry EquipmentVisuals = new VisualRegistry();
        public static IEnumerable<SlotDefinition> SlotDefinitions => InventoryDefinitions.Slots;

        // the object database the equipment materials were set up from
        private static ObjectDB materialsFrom;

        private void Awake()
        {
            materialsFrom = null;
            var h = new Harmony(GUID);
            h.Patch(AccessTools.DeclaredMethod(typeof(VisEquipment), nameof(VisEquipment.UpdateVisuals)), postfix: new HarmonyMethod(typeof(InventorySlotsPlugin), nameof(UpdateVisualsPost)));
            h.Patch(AccessTools.DeclaredMethod(typeof(VisEquipment), nameof(VisEquipment.OnDisable)), postfix: new HarmonyMethod(typeof(InventorySlotsPlugin), nameof(OnDisablePost)));
        }

        // a new object database (a world load): the visuals made from the old one go, the materials are set up again
        private void Update()
        {
            if (ObjectDB.instance == materialsFrom) return;
            ClearCustomEquipmentVisuals();
            materialsFrom = ObjectDB.instance;
        }

        private static void UpdateVisualsPost(VisEquipment __instance) => UpdateCustomEquipmentVisualsFromZdo(__instance);

        private static void OnDisablePost(VisEquipment __instance) => ClearCustomEquipmentVisuals(__instance);

        public static bool IsEquipmentMaterialManagerReady() => materialsFrom != null && materialsFrom == ObjectDB.instance;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateCustomEquipmentVisualsFromZdo(VisEquipment vis)
        {
            if (!IsEquipmentMaterialManagerReady()) return;
            ZDO zdo = vis.m_nview != null && vis.m_nview.IsValid() ? vis.m_nview.GetZDO() : null;
            if (zdo == null) return;
            Remove(vis);
            foreach (SlotDefinition slot in SlotDefinitions)
            {
                if (slot.Kind != SlotKind.CustomEquipment) continue;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(zdo.GetInt(ItemKey + slot.Id));
                if (prefab != null) EquipmentVisuals.Visuals.Add(new CustomVisual { Owner = vis, Instance = Instantiate(prefab, vis.m_visual) });
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ClearCustomEquipmentVisuals()
        {
            foreach (CustomVisual v in EquipmentVisuals.Visuals) if (v.Instance != null) Destroy(v.Instance);
            EquipmentVisuals.Visuals.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ClearCustomEquipmentVisuals(VisEquipment vis) => Remove(vis);

        private static void Remove(VisEquipment vis)
        {
            foreach (CustomVisual v in EquipmentVisuals.Visuals) if ((object)v.Owner == vis && v.Instance != null) Destroy(v.Instance);
            EquipmentVisuals.Visuals.RemoveAll(v => (object)v.Owner == vis);
        }
    }
}
