// Stand-in for the ZenHoverItem plug-in: the plug-in class, which adds its HoverItemUI to the HUD as the HUD wakes.
using BepInEx;
using HarmonyLib;

namespace ZenHoverItem
{
    [BepInPlugin(GUID, "ZenHoverItem", "1.0.0")]
    public class HoverItemPlugin : BaseUnityPlugin
    {
        public const string GUID = "ZenHoverItem";

        private void Awake()
        {
            new Harmony(GUID).Patch(AccessTools.DeclaredMethod(typeof(Hud), "Awake"), postfix: new HarmonyMethod(typeof(HoverItemPlugin), nameof(HudAwakePost)));
        }

        private static void HudAwakePost(Hud __instance) => __instance.gameObject.AddComponent<HoverItemUI>();
    }
}
