using Microsoft.Xna.Framework;
using Pathoschild.Stardew.Automate.Framework.Models;
using Pathoschild.Stardew.Common;
using StardewModdingAPI;
using StardewValley;
using SObject = StardewValley.Object;

namespace Pathoschild.Stardew.Automate.Framework;

/// <summary>Keeps each location's machine groups, reloads queued locations and runs the automation cycle.</summary>
internal class MachineManager
{
    /// <summary>The built-in overrides: the Fjord kegs, higher tiers first.</summary>
    private static readonly (string Tier, int Priority)[] DefaultKegs = [("Copper", 60), ("Iron", 70), ("Gold", 80), ("Iridium", 90), ("Prismatic", 100)];

    private readonly IMonitor Monitor;
    private readonly Func<IDictionary<string, ModConfigMachine>>? ConfigOverrides;
    private readonly Dictionary<GameLocation, IMachineGroup[]> Groups = new();
    private readonly HashSet<GameLocation> ReloadQueue = new();

    /// <summary>Finds the automatable for an object, floor or tile (also for relays and routers).</summary>
    public IAutomationFactory AutomationFactory { get; }

    /// <summary>Scans locations into groups.</summary>
    public MachineGroupFactory Factory { get; }

    /// <param name="monitor">Logs scans and automation errors.</param>
    /// <param name="overrides">The player's machine overrides by machine type ID, if any; they replace the defaults.</param>
    public MachineManager(IMonitor monitor, Func<IDictionary<string, ModConfigMachine>>? overrides = null)
    {
        this.Monitor = monitor;
        this.ConfigOverrides = overrides;
        this.AutomationFactory = new AutomationFactory();
        this.Factory = new MachineGroupFactory(this.AutomationFactory, this.GetMachineOverrides);
    }

    /// <summary>A machine type ID as an override key: letters and digits only.</summary>
    public static string GetOverrideKey(string machineTypeId)
        => new(machineTypeId.Where(char.IsLetterOrDigit).ToArray());

    /// <summary>The overrides by key: the kegs' defaults, then the player's.</summary>
    public IDictionary<string, ModConfigMachine> GetMachineOverrides()
    {
        var overrides = new Dictionary<string, ModConfigMachine>(StringComparer.OrdinalIgnoreCase);
        foreach ((string tier, int priority) in DefaultKegs)
            overrides[$"garnovexWelraRixMachinesKeg{tier}"] = new ModConfigMachine { Enabled = true, Priority = priority };
        foreach ((string id, ModConfigMachine config) in this.ConfigOverrides?.Invoke() ?? new Dictionary<string, ModConfigMachine>())
        {
            // Keys of the retired Content Patcher kegs name machines that no longer exist.
            string key = GetOverrideKey(id);
            if (config is not null && !key.StartsWith("CFUpgradedKegsCP", StringComparison.OrdinalIgnoreCase))
                overrides[key] = config;
        }
        return overrides;
    }

    /// <summary>Rescan the location before its groups are next used.</summary>
    public void QueueReload(GameLocation location)
    {
        if (location is not null)
            this.ReloadQueue.Add(location);
    }

    public void QueueReload(IEnumerable<GameLocation> locations)
    {
        foreach (GameLocation location in locations)
            this.QueueReload(location);
    }

    /// <summary>Forget every location's groups (e.g. after a save loads or a day starts); they are rescanned when next used.</summary>
    public void Reset()
    {
        this.Groups.Clear();
        this.ReloadQueue.Clear();
    }

    public void ReloadQueuedLocations()
    {
        foreach (GameLocation location in this.ReloadQueue.ToArray())
        {
            this.ReloadQueue.Remove(location);
            this.Groups[location] = this.Factory.GetMachineGroups(location, this.Monitor).ToArray();
        }
    }

    /// <summary>One automation cycle over every location in scope. The ModEntry calls it on the host every interval.</summary>
    public void Automate()
    {
        foreach (GameLocation location in CommonHelper.GetLocations().Distinct().Where(this.Factory.ShouldScan).ToArray())
        {
            foreach (IMachineGroup group in this.GetGroups(location))
            {
                try
                {
                    group.Automate();
                }
                catch (Exception ex)
                {
                    this.Monitor.Log($"Automation failed in {location.NameOrUniqueName}: {ex}", LogLevel.Error);
                }
            }
        }
    }

    public IEnumerable<IMachineGroup> GetForApi(GameLocation location) => this.GetGroups(location);

    /// <summary>The groups of every location scanned so far.</summary>
    public IEnumerable<IMachineGroup> GetActiveMachineGroups()
    {
        this.ReloadQueuedLocations();
        return this.Groups.Values.SelectMany(groups => groups).ToArray();
    }

    /// <summary>The pathway endpoint on a Fjord Pathway tile of a group, or null.</summary>
    public PathwayInputEndpoint? GetPathwayInput(GameLocation location, in Vector2 tile)
    {
        if (location is null || location.terrainFeatures.GetValueOrDefault(tile) is not { } floor || this.AutomationFactory.GetFor(floor, location, tile) is not Connector)
            return null;
        Vector2 pathway = tile;
        return this.GetGroups(location).FirstOrDefault(group => group is MachineGroup known && known.PathwayTiles.Contains(pathway)) is { } match
            ? new PathwayInputEndpoint(location, tile, match)
            : null;
    }

    /// <summary>The automatable on a tile: its object's, else its floor's, else the tile's own (the kitchen fridge).</summary>
    public IAutomatable GetDefaultForTile(GameLocation location, Vector2 tile)
    {
        if (location.Objects.TryGetValue(tile, out SObject obj))
            return this.AutomationFactory.GetFor(obj, location, tile);
        if (location.terrainFeatures.GetValueOrDefault(tile) is { } feature && this.AutomationFactory.GetFor(feature, location, tile) is { } connector)
            return connector;
        return this.AutomationFactory.GetForTile(location, tile);
    }

    /// <summary>The location's groups, scanned on first use or after a queued reload.</summary>
    private IMachineGroup[] GetGroups(GameLocation location)
    {
        this.ReloadQueuedLocations();
        if (!this.Groups.TryGetValue(location, out IMachineGroup[]? groups))
            this.Groups[location] = groups = this.Factory.GetMachineGroups(location, this.Monitor).ToArray();
        return groups;
    }
}
