using Microsoft.Xna.Framework;
using StardewValley;

namespace Pathoschild.Stardew.Common;

/// <summary>Shared helpers for the world and tile areas.</summary>
internal static class CommonHelper
{
    /// <summary>Every location in the world, with the interiors of the buildings in it (and theirs).</summary>
    public static IEnumerable<GameLocation> GetLocations()
        => Game1.locations.SelectMany(WithInteriors);

    /// <summary>Every tile in a tile area, row by row.</summary>
    public static IEnumerable<Vector2> GetTiles(this Rectangle area)
    {
        for (int y = area.Y; y < area.Bottom; y++)
        {
            for (int x = area.X; x < area.Right; x++)
                yield return new Vector2(x, y);
        }
    }

    private static IEnumerable<GameLocation> WithInteriors(GameLocation location)
        => location.buildings
            .Select(building => building.indoors.Value)
            .Where(indoors => indoors is not null)
            .SelectMany(WithInteriors)
            .Prepend(location);
}
