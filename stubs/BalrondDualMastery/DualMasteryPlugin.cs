// Stand-in for the BalrondDualMastery plug-in: the plug-in class, which after each player update lets the
// player's AnimationSpeedLease follow the attack in progress.
using Balrond.DualMastery.Assets;
using BepInEx;
using HarmonyLib;

namespace Balrond.DualMastery
{
    [BepInPlugin(GUID, "BalrondDualMastery", "1.0.0")]
    public class DualMasteryPlugin : BaseUnityPlugin
    {
        public const string GUID = "balrond.astafaraios.BalrondDualMastery";

        private void Awake()
        {
            new Harmony(GUID).Patch(AccessTools.DeclaredMethod(typeof(Player), nameof(Player.Update)), postfix: new HarmonyMethod(typeof(DualMasteryPlugin), nameof(PlayerUpdatePost)));
        }

        private static void PlayerUpdatePost(Player __instance)
        {
            if (__instance.m_animator == null) return;
            AnimationSpeedLease lease = __instance.GetComponent<AnimationSpeedLease>();
            if (lease == null) lease = __instance.gameObject.AddComponent<AnimationSpeedLease>();
            lease.Follow(__instance.m_animator, __instance.m_currentAttack);
        }
    }
}
