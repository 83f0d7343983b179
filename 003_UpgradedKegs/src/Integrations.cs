// The APIs UpgradedKegs asks the registry for (Content Patcher tokens, Generic Mod Config Menu); the registry
// maps them onto those mods' public methods by name and parameter types.
using StardewModdingAPI;

namespace UpgradedKegs
{
    public interface IContentPatcherAPI
    {
        /// <summary>A token object duck-typed through AllowsInput/RequiresInput/IsReady/UpdateContext/GetValues.</summary>
        void RegisterToken(IManifest mod, string name, object token);
        void RegisterToken(IManifest mod, string name, Func<IEnumerable<string>?> getValue);
    }
}

namespace GenericModConfigMenu
{
    public interface IGenericModConfigMenuApi
    {
        void Register(IManifest mod, Action reset, Action save);
        void AddSectionTitle(IManifest mod, Func<string> text, Func<string>? tooltip = null);
        void AddBoolOption(IManifest mod, Func<bool> getValue, Action<bool> setValue, Func<string> name, Func<string>? tooltip = null);
        void AddTextOption(IManifest mod, Func<string> getValue, Action<string> setValue, Func<string> name, Func<string>? tooltip = null, string[]? allowedValues = null);
        void AddNumberOption(IManifest mod, Func<int> getValue, Action<int> setValue, Func<string> name, Func<string>? tooltip = null, int? min = null, int? max = null, int? interval = null);
    }
}
