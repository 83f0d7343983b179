// Stand-in for the Generic Mod Config Menu mod (spacechase0.GenericModConfigMenu): keeps each mod's config
// page; the console command `gmcm` lists the pages, shows their options and sets them.
using StardewModdingAPI;

namespace GenericModConfigMenu;

public sealed class ModEntry : Mod
{
    private readonly GenericModConfigMenuApi api = new();

    public override void Entry(IModHelper helper)
    {
        helper.ConsoleCommands.Add("gmcm", "gmcm: list config pages. gmcm <page>: show its options. gmcm <page> <option> <value>: set one and save. gmcm <page> reset: reset and save.",
            (_, args) => this.Monitor.Log(this.api.RunCommand(args), LogLevel.Info));
    }

    public override object GetApi() => this.api;
}

/// <summary>The API the mods call (their interface copies are mapped onto these methods by name and parameter types).</summary>
public sealed class GenericModConfigMenuApi
{
    /// <summary>A section title (Get null) or an option; Set returns an error text or null.</summary>
    public sealed record Option(Func<string> Name, Func<string>? Tooltip, Func<string>? Get, Func<string, string?>? Set, string Hint);

    public sealed record Page(string Key, Action Reset, Action Save, List<Option> Options);

    private readonly Dictionary<string, Page> latest = new(StringComparer.OrdinalIgnoreCase);
    public List<Page> Pages { get; } = new();

    public void Register(IManifest mod, Action reset, Action save)
    {
        // A manifest that registers again (hosted modules register with their parent's) gets a further page.
        int same = this.Pages.Count(p => p.Key == mod.UniqueID || p.Key.StartsWith(mod.UniqueID + "#", StringComparison.Ordinal));
        var page = new Page(same == 0 ? mod.UniqueID : $"{mod.UniqueID}#{same + 1}", reset, save, new());
        this.Pages.Add(page);
        this.latest[mod.UniqueID] = page;
    }

    public void AddSectionTitle(IManifest mod, Func<string> text, Func<string>? tooltip = null)
        => this.Add(mod, new(text, tooltip, null, null, ""));

    public void AddBoolOption(IManifest mod, Func<bool> getValue, Action<bool> setValue, Func<string> name, Func<string>? tooltip = null)
        => this.Add(mod, new(name, tooltip, () => getValue().ToString(), v =>
        {
            if (!bool.TryParse(v, out bool b)) return "expected true or false";
            setValue(b);
            return null;
        }, "true|false"));

    public void AddTextOption(IManifest mod, Func<string> getValue, Action<string> setValue, Func<string> name, Func<string>? tooltip = null, string[]? allowedValues = null)
        => this.Add(mod, new(name, tooltip, getValue, v =>
        {
            if (allowedValues is { Length: > 0 })
            {
                v = allowedValues.FirstOrDefault(a => string.Equals(a, v, StringComparison.OrdinalIgnoreCase))!;
                if (v is null) return "expected one of " + string.Join(", ", allowedValues);
            }
            setValue(v);
            return null;
        }, allowedValues is { Length: > 0 } ? string.Join("|", allowedValues) : "text"));

    public void AddNumberOption(IManifest mod, Func<int> getValue, Action<int> setValue, Func<string> name, Func<string>? tooltip = null, int? min = null, int? max = null, int? interval = null)
        => this.Add(mod, new(name, tooltip, () => getValue().ToString(), v =>
        {
            if (!int.TryParse(v, out int n)) return "expected a whole number";
            // Values outside min..max or off the interval are refused here with an error text,
            // where GMCM's menu offers a number option with both bounds as a slider that can only
            // pick in-range values.
            if (n < min || n > max || (interval > 0 && (n - (min ?? 0)) % interval != 0))
                return $"expected {min?.ToString() ?? "any"}..{max?.ToString() ?? "any"} in steps of {interval ?? 1}";
            setValue(n);
            return null;
        }, $"number {min}..{max}" + (interval is null ? "" : $" step {interval}")));

    private void Add(IManifest mod, Option option)
    {
        if (!this.latest.ContainsKey(mod.UniqueID))
            this.Register(mod, () => { }, () => { });
        this.latest[mod.UniqueID].Options.Add(option);
    }

    /// <summary>Runs the console command and returns what it prints.</summary>
    public string RunCommand(string[] args)
    {
        args = args.Select(a => a.Trim('"')).ToArray();
        if (args.Length == 0)
            return this.Pages.Count == 0 ? "No config pages." : "Config pages:\n" + string.Join("\n", this.Pages.Select((p, i) => $"  {i + 1}. {p.Key} ({p.Options.Count(o => o.Get != null)} options)"));

        Page? page = this.Pages.FirstOrDefault(p => p.Key.Equals(args[0], StringComparison.OrdinalIgnoreCase))
            ?? (int.TryParse(args[0], out int index) && index >= 1 && index <= this.Pages.Count ? this.Pages[index - 1] : null);
        if (page is null)
            return $"No config page '{args[0]}'. Type 'gmcm' to list them.";

        if (args.Length == 1)
            return $"{page.Key}:\n" + string.Join("\n", page.Options.Select(o => o.Get is null
                ? $"== {o.Name()} ==" + (o.Tooltip is null ? "" : $" ({o.Tooltip()})")
                : $"  {o.Name()} = {o.Get()}   [{o.Hint}]" + (o.Tooltip is null ? "" : $"\n      {o.Tooltip()}")));

        if (args.Length == 2 && args[1].Equals("reset", StringComparison.OrdinalIgnoreCase))
        {
            page.Reset();
            page.Save();
            return $"{page.Key}: reset to defaults and saved.";
        }

        // The option name may hold spaces: the longest leading run of words that names an option wins.
        for (int words = args.Length - 2; words >= 1; words--)
        {
            string name = string.Join(" ", args.Skip(1).Take(words));
            Option? option = page.Options.FirstOrDefault(o => o.Set != null && o.Name().Equals(name, StringComparison.OrdinalIgnoreCase));
            if (option is null)
                continue;
            string value = string.Join(" ", args.Skip(1 + words));
            if (option.Set!(value) is string error)
                return $"{page.Key}: can't set {option.Name()} to '{value}': {error}.";
            // Each change is saved at once here, while GMCM calls the save action only when the
            // player saves the menu.
            page.Save();
            return $"{page.Key}: {option.Name()} = {option.Get!()} (saved).";
        }
        return $"{page.Key} has no option named like '{string.Join(" ", args.Skip(1))}' (or no value was given). Type 'gmcm {page.Key}' to list them.";
    }
}
