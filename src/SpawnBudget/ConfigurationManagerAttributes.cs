/*
 * Declares a sealed type with a single nullable IsAdvanced flag.
 */
namespace SpawnBudget
{
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdvanced;
    }
}
