// Stand-in for BalrondAbsoluteOverhaul's InspiredRunestoneService: the "Inspired" status effect a rune-stone
// read gives, registered with the object database the first time it is needed.
namespace Balrond.Features.Exploration
{
    public static class InspiredRunestoneService
    {
        public const string EffectName = "SE_Inspired";

        public static void EnsureStatusEffect(ObjectDB db)
        {
            if (db.GetStatusEffect(EffectName.GetStableHashCode()) != null) return;
            db.m_StatusEffects.Add(new StatusEffect { name = EffectName });
            db.UpdateRegisters();
        }
    }
}
