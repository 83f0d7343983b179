using System;

namespace Pathoschild.Stardew.Common.Integrations.GenericModConfigMenu
{
    /// <summary>API methods for Generic Mod Config Menu.</summary>
    internal static class GenericModConfigMenuIntegration
    {
        /// <summary>Add a config UI to Generic Mod Config Menu if it's installed. This does nothing if Generic Mod Config Menu isn't installed.</summary>
        /// <typeparam name="TConfig">The mod config class.</typeparam>
        /// <param name="mod">The mod to integrate.</param>
        /// <param name="configMenu">The mod instance implementing the Generic Mod Config Menu API.</param>
        /// <param name="get">Get the current config model.</param>
        /// <param name="set">Save the given config model and clear any cached data. If you use the passed model, this should call <see cref="IModHelper.WriteConfig"/>.</param>
        /// <param name="onSaved">A callback to invoke after the player saves the mod config.</param>
        public static void AddGenericModConfigMenu<TConfig>(this StardewModdingAPI.IMod mod, IGenericModConfigMenuIntegrationFor<TConfig> configMenu, Func<TConfig> get, Action<TConfig> set, Action? onSaved = null)
            where TConfig : class, new()
        {
            GenericModConfigMenuIntegration<TConfig> integration = new(
                mod.Helper.ModRegistry,
                mod.Monitor,
                mod.ModManifest,
                getConfig: get,
                reset: () =>
                {
                    set(new TConfig());
                    // Reset relies on set updating the model that get returns. The fresh defaults
                    // are then read back through get and written to disk.
                    mod.Helper.WriteConfig(get());
                },
                saveAndApply: () =>
                {
                    // The config is written to disk before onSaved runs, so the callback always
                    // sees the persisted settings.
                    mod.Helper.WriteConfig(get());
                    onSaved?.Invoke();
                }
            );

            // When Generic Mod Config Menu isn't installed, registration is skipped and the method
            // does nothing, as its summary promises.
            if (integration.IsLoaded)
                configMenu.Register(integration, mod.Monitor);
        }
    }
}
