// Stand-in for the Content Patcher mod (Pathoschild.ContentPatcher): holds the tokens mods register, named
// <mod id>/<name>; the console command `patch parse <text>` fills {{<mod id>/<name>[:input]}} in a text.
using System.Reflection;
using System.Text.RegularExpressions;
using StardewModdingAPI;

namespace ContentPatcher;

public sealed class ModEntry : Mod
{
    private readonly ContentPatcherApi api = new();

    public override void Entry(IModHelper helper)
    {
        helper.ConsoleCommands.Add("patch", "patch parse <text>: fill every {{<mod id>/<token>[:input]}} in the text with the token's values.", (_, args) =>
        {
            if (args.Length == 0 || !args[0].Equals("parse", StringComparison.OrdinalIgnoreCase))
                this.Monitor.Log("Usage: patch parse <text>", LogLevel.Info);
            else
                this.Monitor.Log(this.api.Parse(string.Join(" ", args.Skip(1))), LogLevel.Info);
        });
    }

    public override object GetApi() => this.api;
}

/// <summary>The API the mods call (their interface copies are mapped onto these methods by name and parameter types).</summary>
public sealed class ContentPatcherApi
{
    /// <summary>Token name → values for an input (null = no input); null values mean the token isn't ready.</summary>
    private readonly Dictionary<string, Func<string?, IEnumerable<string>?>> tokens = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A token object with AllowsInput/RequiresInput/IsReady/UpdateContext/GetValues(string input) methods.</summary>
    public void RegisterToken(IManifest mod, string name, object token)
    {
        MethodInfo? Find(string method) => token.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance);
        bool Ask(string method, bool fallback) => Find(method) is { } m && m.GetParameters().Length == 0 ? (bool)m.Invoke(token, null)! : fallback;
        MethodInfo getValues = Find("GetValues") ?? throw new ArgumentException($"Token {name} has no GetValues(string input) method.");
        this.tokens[$"{mod.UniqueID}/{name}"] = input =>
        {
            Ask("UpdateContext", false);
            if (!Ask("IsReady", true))
                return null;
            if (input is null && Ask("RequiresInput", false))
                throw new InvalidOperationException("it requires an input");
            if (input is not null && !Ask("AllowsInput", false))
                throw new InvalidOperationException("it takes no input");
            return (IEnumerable<string>?)getValues.Invoke(token, new object?[] { input });
        };
    }

    public void RegisterToken(IManifest mod, string name, Func<IEnumerable<string>?> getValue)
        => this.tokens[$"{mod.UniqueID}/{name}"] = input => input is null ? getValue() : throw new InvalidOperationException("it takes no input");

    /// <summary>Fills every registered token in the text with its comma-joined values; other tokens stay as written.</summary>
    public string Parse(string text)
        => Regex.Replace(text, @"\{\{\s*([^{}:]+?)\s*(?::\s*([^{}]*?)\s*)?\}\}", match =>
        {
            if (!this.tokens.TryGetValue(match.Groups[1].Value, out var token))
                return match.Value;
            try
            {
                IEnumerable<string>? values = token(match.Groups[2].Success ? match.Groups[2].Value : null);
                return values is null ? match.Value : string.Join(", ", values);
            }
            catch (Exception ex)
            {
                return $"[{match.Groups[1].Value}: {(ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message}]";
            }
        });
}
