// Stand-in for the BalrondItemRarity plug-in: the plug-in class, which gives a dropped item above common
// rarity (quality 2 and up) its RarityWorldVFX glow as the item wakes.
using BepInEx;
using HarmonyLib;

namespace BalrondItemRarity
{
    [BepInPlugin(GUID, "BalrondItemRarity", "1.0.0")]
    public class ItemRarityPlugin : BaseUnityPlugin
    {
        public const string GUID = "balrond.astafaraios.BalrondItemRarity";

        private void Awake()
        {
            new Harmony(GUID).Patch(AccessTools.DeclaredMethod(typeof(ItemDrop), "Awake"), postfix: new HarmonyMethod(typeof(ItemRarityPlugin), nameof(ItemAwakePost)));
        }

        private static void ItemAwakePost(ItemDrop __instance)
        {
            if (__instance.m_itemData.m_quality > 1 && __instance.GetComponent<RarityWorldVFX>() == null) __instance.gameObject.AddComponent<RarityWorldVFX>();
        }
    }
}
