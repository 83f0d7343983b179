using System.Collections.Generic;
using StardewModdingAPI;

namespace UpgradedKegs.Tokens {
    /// <summary>
    /// Content Patcher token that exposes one config value per call, chosen by the property name
    /// passed as input.
    /// </summary>
    public class ConfigValue {
        public bool AllowsInput() {
            return true;
        }

        /// <summary>
        /// Input is mandatory because the token means nothing without a property name.
        /// </summary>
        public bool RequiresInput() {
            return true;
        }

        public bool CanHaveMultipleValues(string? input = null) {
            return false;
        }

        public bool IsReady() {
            return true;
        }

        /// <summary>
        /// Always reports a change, so Content Patcher re-reads the value on every context update.
        /// </summary>
        public bool UpdateContext() {
            return true;
        }

        /// <summary>
        /// Records the last requested name in ModEntry.lastRequestedPropertyName. An unknown name yields a single
        /// empty string, never zero values.
        /// </summary>
        public IEnumerable<string> GetValues(string input) {
            ModEntry.lastRequestedPropertyName = input;
            yield return ModEntry.Options.GetValueOrDefault(input) ?? string.Empty;
        }
    }
}
