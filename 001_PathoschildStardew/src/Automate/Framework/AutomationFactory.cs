using Microsoft.Xna.Framework;
using Pathoschild.Stardew.Automate.Framework.Machines.Objects;
using Pathoschild.Stardew.Automate.Framework.Storage;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Locations;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using SObject = StardewValley.Object;

namespace Pathoschild.Stardew.Automate.Framework;

/// <summary>Finds the automatable for an object, floor or tile, in any location (relays and routers use it outdoors too).</summary>
internal class AutomationFactory : IAutomationFactory
{
    /// <summary>The floor ID of a Fjord Pathway tile.</summary>
    public const string PathwayFloorId = "garnovex.WelraRix_PathwayFloor";
    private const string WorkbenchId = "(BC)208";

    /// <summary>A chest's container, a workbench, or a machine with game machine rules.</summary>
    public IAutomatable? GetFor(SObject obj, GameLocation location, in Vector2 tile)
    {
        if (obj is Chest chest)
            return new ChestContainer(chest, location, tile);
        if (obj.QualifiedItemId == WorkbenchId)
            return new WorkbenchMachine(location, tile);
        return obj is not IndoorPot && obj.GetMachineData() is not null
            ? new GenericObjectMachine(obj, location, tile)
            : null;
    }

    /// <summary>A Fjord Pathway floor is a connector.</summary>
    public IAutomatable? GetFor(TerrainFeature feature, GameLocation location, in Vector2 tile)
        => feature is Flooring floor && floor.whichFloor.Value == PathwayFloorId ? new Connector(location, tile) : null;

    public IAutomatable? GetFor(Building building, GameLocation location, in Vector2 tile) => null;

    /// <summary>The kitchen fridge on a house's fridge tile, which takes only food.</summary>
    public IAutomatable? GetForTile(GameLocation location, in Vector2 tile)
    {
        return location is FarmHouse house
            && house.fridgePosition.X == (int)tile.X && house.fridgePosition.Y == (int)tile.Y
            && house.GetFridge(false) is Chest fridge
            ? new ChestContainer(fridge, location, tile, ChestContainer.IsFood)
            : null;
    }
}
