// The APIs RotatableHoppers asks the registry for (FjordStorage vaults, WelraRix routers and pathways,
// Generic Mod Config Menu); the registry maps them onto those mods' public methods by name and parameter types.
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Objects;

namespace RotatableHoppers;

public interface IVaultAPI
{
    bool IsVault(Chest chest);
    bool ContainsItem(Chest chest, Item item);
    /// <summary>Stores the item; returns the leftover, or null when everything fit.</summary>
    Item? TryInsertItem(Chest chest, Item item);
    /// <summary>Takes up to <paramref name="maxCount"/> matching <paramref name="filter"/> (null = any); null when nothing was taken.</summary>
    Item? TryExtractItem(Chest chest, Item? filter, int maxCount);
}

/// <summary>The part of WelraRix's public API that hoppers use; signatures as in WelraRixApi.</summary>
public interface IFjordRouterApi
{
    void InvalidateLogisticsSafety();
    IReadOnlyList<Vector2> GetDisabledLogisticsTiles(GameLocation location);
    bool IsLogisticsDeviceDisabled(GameLocation location, Vector2 tile);
    bool IsPathwayInput(GameLocation location, Vector2 tile);
    bool IsItemRouter(GameLocation location, Vector2 tile);
    int RouteItem(GameLocation location, Vector2 routerTile, int inputDirection, Item item, int count);
    int PushToPathway(GameLocation location, Vector2 tile, Item item, int count);
}

public interface IGenericModConfigMenuApi
{
    void Register(IManifest mod, Action reset, Action save);
    void AddSectionTitle(IManifest mod, Func<string> text, Func<string>? tooltip = null);
    void AddBoolOption(IManifest mod, Func<bool> getValue, Action<bool> setValue, Func<string> name, Func<string>? tooltip = null);
    void AddTextOption(IManifest mod, Func<string> getValue, Action<string> setValue, Func<string> name, Func<string>? tooltip = null, string[]? allowedValues = null);
    void AddNumberOption(IManifest mod, Func<int> getValue, Action<int> setValue, Func<string> name, Func<string>? tooltip = null, int? min = null, int? max = null, int? interval = null);
}
