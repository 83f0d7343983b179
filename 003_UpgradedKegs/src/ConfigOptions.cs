/*
 * Looks up a config value by property name in ModEntry.Options, returning an empty string for
 * unknown names.
 */
using Newtonsoft.Json.Linq;
using StardewModdingAPI;

namespace UpgradedKegs
{
    public class ConfigOptions
    {
        public static string ConfigValue(string propertyName)
        {
            if (ModEntry.Options.ContainsKey(propertyName))
                return ModEntry.Options[propertyName];
            return string.Empty;
        }
    }
}
