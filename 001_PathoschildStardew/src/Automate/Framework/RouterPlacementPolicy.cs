using System.Collections.Generic;
using System.Linq;

namespace Pathoschild.Stardew.Automate.Framework;

internal static class RouterPlacementPolicy
{
    /// <summary>
    /// Only one distinct candidate gives an input. Zero candidates, or two differing ones, leave
    /// the choice to the player.
    /// </summary>
    public static int? SelectAutomaticInput(IEnumerable<int> candidates)
    {
        int[] outputs = candidates.Distinct().ToArray();
        return outputs.Length == 1 ? outputs[0] : null;
    }
}
