/*
 * Returns the single distinct input candidate, else null: {2,2} yields 2, while empty or {1,3}
 * yield null.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pathoschild.Stardew.Automate.Framework;

internal static class RouterPlacementPolicy
{
    public static int? SelectAutomaticInput(IEnumerable<int> candidates)
    {
        int[] distinctCandidates = candidates.Distinct().ToArray();
        return distinctCandidates.Length == 1 ? distinctCandidates[0] : null;
    }
}
