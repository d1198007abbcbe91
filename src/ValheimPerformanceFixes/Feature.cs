namespace ValheimPerformanceFixes
{
    // The overlapping features Overlap can cede to other mods. Overlap indexes them by number, in the
    // order of its Desc, and their names are the Cede_<name> setting keys.
    internal enum Feature
    {
        SpawnBudget,
        AutoScale,
        SceneLod,
        Grass,
        Particles,
        LayerCull,
        TreeShadows,
        Gc,
        OrphanPrune,
        RemovalCap,
        IdlePass
    }
}
