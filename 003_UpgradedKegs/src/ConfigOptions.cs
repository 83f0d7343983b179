using Newtonsoft.Json.Linq;
using StardewModdingAPI;

namespace UpgradedKegs
{
    public class Other
    {
        /// <summary>
        /// Returns the stored string for a config property name, or an empty string when no such
        /// property exists.
        /// </summary>
        public static string ConfigValue(string input2)
        {
            if (ModEntry.Options.ContainsKey(input2))
                return ModEntry.Options[input2];
            return string.Empty;
        }
    }
}
