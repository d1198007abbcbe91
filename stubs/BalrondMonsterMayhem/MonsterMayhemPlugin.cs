// Stand-in for the BalrondMonsterMayhem plug-in: the plug-in class, which runs a dying creature's drop list
// through its LootDropLimitService and gives tamed animals their feeding behaviour.
using BepInEx;
using HarmonyLib;

namespace BalrondMonsterMayhem
{
    [BepInPlugin(GUID, "BalrondMonsterMayhem", "1.0.0")]
    public class MonsterMayhemPlugin : BaseUnityPlugin
    {
        public const string GUID = "balrond.astafaraios.BalrondMonsterMayhem";

        private void Awake()
        {
            new Harmony(GUID).Patch(AccessTools.DeclaredMethod(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList)),
                prefix: new HarmonyMethod(typeof(MonsterMayhemPlugin), nameof(GeneratePre)),
                postfix: new HarmonyMethod(typeof(MonsterMayhemPlugin), nameof(GeneratePost)));
        }

        // a creature that has been tamed starts feeding
        private void Update()
        {
            foreach (Character c in Character.GetAllCharacters())
                if (c.IsTamed() && !c.IsDead() && c.GetComponent<AnimalFeedingBehaviour>() == null) c.gameObject.AddComponent<AnimalFeedingBehaviour>();
        }

        private static void GeneratePre(CharacterDrop __instance, out LootDropLimitService.GenerationState __state) => __state = LootDropLimitService.Prepare(__instance);

        private static void GeneratePost(LootDropLimitService.GenerationState __state) => LootDropLimitService.Restore(__state);
    }
}
