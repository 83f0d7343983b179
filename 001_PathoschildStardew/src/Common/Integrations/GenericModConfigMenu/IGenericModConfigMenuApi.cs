using StardewModdingAPI;

namespace Pathoschild.Stardew.Common.Integrations.GenericModConfigMenu;

/// <summary>The Generic Mod Config Menu API members this mod uses (the same shapes as the stand-in and the hosted modules' copies, so the registry can map them).</summary>
public interface IGenericModConfigMenuApi
{
    void Register(IManifest mod, Action reset, Action save);
    void AddSectionTitle(IManifest mod, Func<string> text, Func<string>? tooltip = null);
    void AddBoolOption(IManifest mod, Func<bool> getValue, Action<bool> setValue, Func<string> name, Func<string>? tooltip = null);
    void AddNumberOption(IManifest mod, Func<int> getValue, Action<int> setValue, Func<string> name, Func<string>? tooltip = null, int? min = null, int? max = null, int? interval = null);
}
