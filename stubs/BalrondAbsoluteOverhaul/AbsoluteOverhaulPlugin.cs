// Stand-in for the BalrondAbsoluteOverhaul plug-in: the plug-in class, which has a character's armor skinned
// to its body after each equipment visual update.
using Balrond.Equipment;
using BepInEx;
using HarmonyLib;

namespace Balrond
{
    [BepInPlugin(GUID, "BalrondAbsoluteOverhaul", "1.0.0")]
    public class AbsoluteOverhaulPlugin : BaseUnityPlugin
    {
        public const string GUID = "balrond.astafaraios.BalrondAbsoluteOverhaul";

        private void Awake()
        {
            new Harmony(GUID).Patch(AccessTools.DeclaredMethod(typeof(VisEquipment), nameof(VisEquipment.UpdateVisuals)),
                postfix: new HarmonyMethod(typeof(AbsoluteOverhaulPlugin), nameof(UpdateVisualsPost)));
        }

        private static void UpdateVisualsPost(VisEquipment __instance) => EquipmentVisualService.RepairArmorBones(__instance);
    }
}
