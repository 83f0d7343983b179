/*
 * Picks a router's output for an item. An item-id rule beats a category rule, which beats the
 * default. The first rule that matches decides, even when its output is invalid, and in that case
 * the result is null.
 */
using System.Collections.Generic;

namespace Pathoschild.Stardew.Automate.Framework;

internal static class RouterRoutingPolicy
{
    public static int? Resolve(
        int input,
        int defaultOutput,
        IReadOnlyDictionary<string, int> itemRules,
        IReadOnlyDictionary<string, int> categoryRules,
        string itemId,
        string categoryKey)
    {
        if (itemRules.TryGetValue(itemId, out int itemOutput))
        {
            return IsOutput(input, itemOutput) ? itemOutput : null;
        }

        if (categoryRules.TryGetValue(categoryKey, out int categoryOutput))
        {
            return IsOutput(input, categoryOutput) ? categoryOutput : null;
        }

        return IsOutput(input, defaultOutput) ? defaultOutput : null;
    }

    /// <summary>
    /// Both sides must be in 0..3 and differ, so input 2 with output 2 or output 4 is rejected.
    /// </summary>
    public static bool IsOutput(int input, int output) => input is >= 0 and < 4 && output is >= 0 and < 4 && output != input;
}
