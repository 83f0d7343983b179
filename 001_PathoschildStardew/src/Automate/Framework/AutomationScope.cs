using StardewValley;
using StardewValley.Locations;

namespace Pathoschild.Stardew.Automate.Framework;

/// <summary>Where machine groups may form: the farmhouse, its cellar and player sheds, nowhere else.</summary>
internal static class AutomationScope
{
    /// <summary>Whether every location of this type allows groups (farmhouses, cabins and cellars).</summary>
    public static bool AllowsIntrinsicFullNetworkType(Type locationType)
        => typeof(FarmHouse).IsAssignableFrom(locationType) || typeof(Cellar).IsAssignableFrom(locationType);

    public static bool IsPlayerShed(string? buildingType)
        => buildingType is "Shed" or "Big Shed";

    public static bool AllowsFullNetworks(GameLocation? location)
    {
        if (location is null)
            return false;
        if (AllowsIntrinsicFullNetworkType(location.GetType()))
            return true;
        // A building's interior is found through the building that holds it.
        return Game1.locations
            .SelectMany(outdoors => outdoors.buildings)
            .Any(building => building.indoors.Value == location && IsPlayerShed(building.buildingType.Value));
    }
}
