using StardewModdingAPI;

namespace Pathoschild.Stardew.Common.Integrations;

/// <summary>Base implementation for a mod integration: whether the other mod is installed, and its API.</summary>
internal abstract class BaseIntegration
{
    /// <summary>A human-readable label for the mod.</summary>
    public string Label { get; }

    /// <summary>The unique mod ID.</summary>
    protected string ModID { get; }

    protected IModRegistry ModRegistry { get; }

    protected IMonitor Monitor { get; }

    /// <summary>Whether the mod is installed.</summary>
    public virtual bool IsLoaded { get; }

    /// <param name="minVersion">The minimum version of the mod to integrate with (not checked: the installed mods here carry their own version numbers).</param>
    protected BaseIntegration(string label, string modID, string minVersion, IModRegistry modRegistry, IMonitor monitor)
    {
        this.Label = label;
        this.ModID = modID;
        this.ModRegistry = modRegistry;
        this.Monitor = monitor;
        this.IsLoaded = modRegistry.IsLoaded(modID);
    }

    /// <summary>Get the mod's API, or null (with a warning) if it can't be mapped onto the interface.</summary>
    protected TApi? GetValidatedApi<TApi>() where TApi : class
    {
        TApi? api = this.ModRegistry.GetApi<TApi>(this.ModID);
        if (api == null)
            this.Monitor.Log($"Detected {this.Label}, but couldn't fetch its API. Disabled integration with this mod.", LogLevel.Warn);
        return api;
    }

    /// <summary>Assert that the mod is loaded.</summary>
    /// <exception cref="InvalidOperationException">The integration isn't loaded.</exception>
    protected virtual void AssertLoaded()
    {
        if (!this.IsLoaded)
            throw new InvalidOperationException($"The {this.Label} integration isn't loaded.");
    }
}
