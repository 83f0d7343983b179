/*
 * Declares the Automate-side contracts used by DalroVel: automatable things expose a location and
 * tile area, a factory resolves them for objects, terrain features, buildings or bare tiles, and
 * consumables describe an input that can be checked, reduced or taken.
 */
using Microsoft.Xna.Framework;
using DalroVel.Automation;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.TerrainFeatures;
using SObject = StardewValley.Object;

namespace Pathoschild.Stardew.Automate;

/// <summary>Public Automate surface consumed by DalroVel.</summary>
public interface IAutomatable
{
    GameLocation Location { get; }
    /// <summary>
    /// The tile area is a rectangle, so a multi-tile entity reports its whole footprint and not
    /// just one tile.
    /// </summary>
    Rectangle TileArea { get; }
}

internal interface IAutomationFactory
{
    /// <summary>
    /// Each overload may return null, so callers must handle "nothing automatable here" for any
    /// object, feature, building or tile.
    /// </summary>
    IAutomatable? GetFor(
        SObject obj,
        GameLocation location,
        in Vector2 tile);

    IAutomatable? GetFor(
        TerrainFeature feature,
        GameLocation location,
        in Vector2 tile);

    IAutomatable? GetFor(
        Building building,
        GameLocation location,
        in Vector2 tile);

    IAutomatable? GetForTile(
        GameLocation location,
        in Vector2 tile);
}

/// <summary>Public Automate consumable-input interface.</summary>
public interface IConsumable
{
    ITrackedStack? Consumables { get; }
    Item? Sample { get; }
    int CountNeeded { get; }
    bool IsMet { get; }
    void Reduce();
    Item Take();
}
