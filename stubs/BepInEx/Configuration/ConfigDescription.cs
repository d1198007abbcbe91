// Stand-in for the BepInEx loader: a setting's description, its acceptable values and free tags.
namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("", null);

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }
}
