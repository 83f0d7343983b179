namespace Pathoschild.Stardew.Automate.Framework;

/// <summary>Centralized canonical route key separator policy for snapshot persistence.</summary>
internal static class PersistedRouteKeyPolicy {
    /// <summary>The canonical route key separator (U+241F SYMBOL FOR US).</summary>
    internal const char Separator = '␟';

    /// <summary>Legacy ASCII unit separator accepted on read for backwards compat.</summary>
    internal const char LegacySeparator = '\u001F';

    /// <summary>Normalize a route key string to use the canonical separator.</summary>
    /// <param name="value">The raw persisted string (may be null).</param>
    /// <returns>The key with legacy separators replaced by the canonical one, or <c>null</c> if input is null.</returns>
    internal static string Normalize(string value) {
        // Null passes through unchanged; keys already using the canonical separator are
        // unaffected, so normalizing twice gives the same result.
        return value?.Replace(PersistedRouteKeyPolicy.LegacySeparator, PersistedRouteKeyPolicy.Separator);
    }
}
