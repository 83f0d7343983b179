/*
 * Declares the methods the registry exposes for WelraRix. They cover relay setup, item routing and
 * pathway input, disabled logistics devices, machine states, workbench chest networks and
 * self-test suites. RotatableHoppers' IFjordRouterApi repeats a subset with the same names and
 * parameter types, so the registry can map it onto these.
 */
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Objects;

namespace Pathoschild.Stardew.Automate;

/// <summary>The public API other mods get from the registry for "garnovex.WelraRix".</summary>
public interface IWelraRixApi
{
    void QueueReload(GameLocation location);
    bool ConfigureRelayDevice(GameLocation location, Vector2 tile, int role, int channel, int direction, long ownerId);
    IDictionary<string, string> GetRelayDevice(GameLocation location, Vector2 tile);
    bool IsItemRouter(GameLocation location, Vector2 tile);
    int RouteItem(GameLocation location, Vector2 routerTile, int inputDirection, Item item, int count);
    bool IsPathwayInput(GameLocation location, Vector2 tile);
    int PushToPathway(GameLocation location, Vector2 tile, Item item, int count);
    bool IsLogisticsDeviceDisabled(GameLocation location, Vector2 tile);
    IReadOnlyList<Vector2> GetDisabledLogisticsTiles(GameLocation location);
    void InvalidateLogisticsSafety();
    IDictionary<Vector2, int> GetMachineStates(GameLocation location, Rectangle tileArea);
    List<Chest> GetChestsInNetwork(GameLocation location, Vector2 workbenchPosition);
    /// <summary>
    /// The example validation runner orders these IDs by GetTestDependencies and ignores
    /// dependencies that aren't suite IDs. It then calls Preflight, Setup, Update, Verify and
    /// Cleanup for each suite and reads the "State" entry of Verify's result.
    /// </summary>
    IReadOnlyList<string> GetTestSuiteIds();
    IReadOnlyList<string> GetTestDependencies(string suiteId);
    IDictionary<string, string> Preflight(string suiteId);
    IDictionary<string, string> Setup(string suiteId);
    IDictionary<string, string> Update(string suiteId);
    IDictionary<string, string> Verify(string suiteId);
    void Cleanup(string suiteId);
}
