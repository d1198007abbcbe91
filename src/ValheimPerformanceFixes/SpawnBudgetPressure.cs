// SpawnBudget's namespace uses the class without importing this one; RenderTrim's Adaptive finds it by its short name.
global using SpawnBudgetPressure = ValheimPerformanceFixes.SpawnBudgetPressure;

namespace ValheimPerformanceFixes
{
    // Pressure values SpawnBudget writes and RenderTrim reads. Public static fields: Adaptive reads Value with GetField.
    public static class SpawnBudgetPressure
    {
        public static float Value;
        public static float Raw;
        public static float BudgetMs;
        public static int Instances;
        public static int PendingNear;
        public static int PendingDistant;
        public static int PendingFrame;
        public static bool Combat;
    }
}
