using StardewModdingAPI;

namespace Pathoschild.Stardew.Common.Integrations.GenericModConfigMenu;

/// <summary>Registers a mod's options on its Generic Mod Config Menu page.</summary>
/// <typeparam name="TConfig">The mod config class.</typeparam>
internal interface IGenericModConfigMenuIntegrationFor<TConfig>
    where TConfig : class, new()
{
    /// <summary>Register the config menu if Generic Mod Config Menu is installed.</summary>
    void Register(GenericModConfigMenuIntegration<TConfig> menu, IMonitor monitor);
}

/// <summary>Builds a mod's Generic Mod Config Menu page against the current config model.</summary>
/// <typeparam name="TConfig">The mod config class.</typeparam>
internal sealed class GenericModConfigMenuIntegration<TConfig> : BaseIntegration<IGenericModConfigMenuApi>
    where TConfig : class, new()
{
    private readonly IManifest ConsumerManifest;
    private readonly Func<TConfig> GetConfig;
    private readonly Action Reset;
    private readonly Action SaveAndApply;

    public GenericModConfigMenuIntegration(IModRegistry modRegistry, IMonitor monitor, IManifest consumerManifest, Func<TConfig> getConfig, Action reset, Action saveAndApply)
        : base("Generic Mod Config Menu", "spacechase0.GenericModConfigMenu", "1.6.0", modRegistry, monitor)
    {
        this.ConsumerManifest = consumerManifest;
        this.GetConfig = getConfig;
        this.Reset = reset;
        this.SaveAndApply = saveAndApply;
    }

    /// <summary>Register the mod's page; call this before adding options.</summary>
    public GenericModConfigMenuIntegration<TConfig> Register()
    {
        this.AssertLoaded();
        this.ModApi.Register(this.ConsumerManifest, this.Reset, this.SaveAndApply);
        return this;
    }

    public GenericModConfigMenuIntegration<TConfig> AddSectionTitle(Func<string> text, Func<string>? tooltip = null)
    {
        this.AssertLoaded();
        this.ModApi.AddSectionTitle(this.ConsumerManifest, text, tooltip);
        return this;
    }

    public GenericModConfigMenuIntegration<TConfig> AddCheckbox(Func<string> name, Func<string> tooltip, Func<TConfig, bool> get, Action<TConfig, bool> set)
    {
        this.AssertLoaded();
        this.ModApi.AddBoolOption(this.ConsumerManifest, () => get(this.GetConfig()), value => set(this.GetConfig(), value), name, tooltip);
        return this;
    }

    public GenericModConfigMenuIntegration<TConfig> AddNumberField(Func<string> name, Func<string> tooltip, Func<TConfig, int> get, Action<TConfig, int> set, int min, int max)
    {
        this.AssertLoaded();
        this.ModApi.AddNumberOption(this.ConsumerManifest, () => get(this.GetConfig()), value => set(this.GetConfig(), value), name, tooltip, min, max);
        return this;
    }
}
