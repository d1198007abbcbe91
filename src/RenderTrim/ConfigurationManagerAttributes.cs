/*
 * Optional per-setting display hints; a field left null sets nothing.
 */
namespace RenderTrim
{
#pragma warning disable 169, 414, 649
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdvanced;
        public int? Order;
        public bool? ReadOnly;
    }
}
