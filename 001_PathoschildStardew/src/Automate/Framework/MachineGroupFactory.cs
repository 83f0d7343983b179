/*
 * Turns one in-scope location into automation groups. Each tile is first mapped to the automatable
 * the factory gives for its object, or for its floor where no object stands. A flood fill over
 * side-adjacent mapped tiles then makes each connected set one MachineGroup. Machines are wrapped
 * with the override for their normalized type key, read through the callback once per scan.
 */
using DalroVel.Automation;
using Microsoft.Xna.Framework;
using Pathoschild.Stardew.Automate.Framework.Machines;
using Pathoschild.Stardew.Automate.Framework.Models;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Objects;
using SObject = StardewValley.Object;

namespace Pathoschild.Stardew.Automate.Framework;

/// <summary>Scans a location into machine groups.</summary>
internal class MachineGroupFactory
{
    /// <summary>The offsets of the tiles that touch a tile on a side, by the project's connection rule.</summary>
    private static readonly Vector2[] Sides =
        (from x in new[] { -1, 0, 1 } from y in new[] { -1, 0, 1 } where CardinalConnectionPolicy.IsCardinalStep(x, y) select new Vector2(x, y)).ToArray();

    private readonly IAutomationFactory Factory;
    private readonly Func<IDictionary<string, ModConfigMachine>> GetOverrides;

    public MachineGroupFactory(IAutomationFactory factory, Func<IDictionary<string, ModConfigMachine>> getOverrides)
    {
        this.Factory = factory;
        this.GetOverrides = getOverrides;
    }

    /// <summary>
    /// The same key is passed to every group this scan builds, and GetTiles compares against it.
    /// </summary>
    public string GetLocationKey(GameLocation location) => location.NameOrUniqueName;

    public bool ShouldScan(GameLocation location) => AutomationScope.AllowsFullNetworks(location);

    /// <summary>Every connected set of machines, chests and pathway tiles; nothing outside the automation scope.</summary>
    public IEnumerable<IMachineGroup> GetMachineGroups(GameLocation location, IMonitor monitor)
    {
        if (!this.ShouldScan(location))
            return [];

        // What each tile holds; a tile with an object that never joins blocks the floor under it too.
        var entities = new Dictionary<Vector2, IAutomatable>();
        foreach ((Vector2 tile, SObject obj) in location.Objects.Pairs)
        {
            if (JoinsGroups(obj) && this.Factory.GetFor(obj, location, tile) is { } entity)
                entities[tile] = entity;
        }
        foreach (var pair in location.terrainFeatures.Pairs)
        {
            if (!location.Objects.ContainsKey(pair.Key) && this.Factory.GetFor(pair.Value, location, pair.Key) is Connector connector)
                entities[pair.Key] = connector;
        }

        // Read once per scan, so an override change takes effect only when the location is
        // rescanned.
        IDictionary<string, ModConfigMachine> overrides = this.GetOverrides();
        string key = this.GetLocationKey(location);
        var groups = new List<IMachineGroup>();
        var seen = new HashSet<Vector2>();
        // Row-then-column order fixes which tile seeds each group, so repeated scans of the same
        // layout give groups in the same order.
        foreach (Vector2 start in entities.Keys.OrderBy(tile => tile.Y).ThenBy(tile => tile.X))
        {
            // A false result means an earlier fill already put this tile in a group.
            if (!seen.Add(start))
                continue;
            // Flood fill over the side neighbours (no diagonals).
            var tiles = new List<Vector2>();
            // The start was marked in seen above, so it is never enqueued twice.
            var pending = new Queue<Vector2>([start]);
            while (pending.Count > 0)
            {
                Vector2 tile = pending.Dequeue();
                tiles.Add(tile);
                foreach (Vector2 side in Sides)
                {
                    Vector2 next = tile + side;
                    // seen.Add both tests and marks, so each tile is enqueued at most once. For
                    // example, a chest at (3,5) and a keg at (4,5) join, while a keg at (4,6)
                    // joins them only through (4,5).
                    if (entities.ContainsKey(next) && seen.Add(next))
                        pending.Enqueue(next);
                }
            }
            // Containers and tiles keep this row-then-column order. MachineGroup re-sorts machines
            // by priority, and ties keep this order.
            tiles.Sort((a, b) => a.Y != b.Y ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
            // Connectors are neither machines nor containers, so they appear only as pathway
            // tiles. A machine with no override gets a null config.
            groups.Add(new MachineGroup(
                key,
                tiles.Select(tile => entities[tile]).OfType<IMachine>().Select(machine => new MachineWrapper(machine, overrides.TryGetValue(MachineManager.GetOverrideKey(machine.MachineTypeID), out ModConfigMachine? config) ? config : null)),
                tiles.Select(tile => entities[tile]).OfType<IContainer>(),
                tiles.Where(tile => entities[tile] is Connector),
                tiles
            ));
        }
        monitor.Log($"Found {groups.Count} automation groups in {key}.", LogLevel.Trace);
        return groups;
    }

    /// <summary>Garden pots, text signs, hoppers, relays and routers never join or bridge groups.</summary>
    private static bool JoinsGroups(SObject obj)
        => obj is not IndoorPot
            && obj.QualifiedItemId != "(BC)TextSign"
            && obj is not Chest { SpecialChestType: Chest.SpecialChestTypes.AutoLoader }
            && !NetworkRelayContract.IsDevice(obj.QualifiedItemId)
            && !ItemRouterContract.IsRouter(obj.QualifiedItemId);
}
