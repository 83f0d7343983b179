// The README's example mod: the console command `validate` runs every self-test suite that WelraRix's public
// API exposes (its own `automation` suite and its hosted modules' suites, such as `logistics`).
using System.Reflection;
using StardewModdingAPI;

namespace ValidationRunner;

public sealed class ModEntry : Mod
{
    public override void Entry(IModHelper helper)
        => helper.ConsoleCommands.Add("validate", "validate [suite ...]: run every WelraRix self-test suite (or the named ones) in dependency order: Preflight, Setup, Update, Verify, Cleanup.", (_, args) => this.Validate(args));

    /// <summary>Runs the suites and returns each suite's Verify state. The suites do their work inside each call, so
    /// all steps run within this one command (between two game ticks).</summary>
    public IDictionary<string, string> Validate(params string[] only)
    {
        var states = new Dictionary<string, string>(StringComparer.Ordinal);
        // The API is used by reflection, so this mod needs no copy of WelraRix's types.
        object? api = this.Helper.ModRegistry.GetApi<object>("garnovex.WelraRix");
        if (api is null)
        {
            this.Monitor.Log("WelraRix isn't loaded or has no API; nothing to validate.", LogLevel.Error);
            return states;
        }
        object? Call(string method, params object[] args)
            => (api.GetType().GetMethod(method, args.Select(a => a.GetType()).ToArray()) ?? throw new MissingMethodException(api.GetType().Name, method))
                .Invoke(api, args);

        var suites = ((IEnumerable<string>)Call("GetTestSuiteIds")!).ToList();
        var ordered = new List<string>();
        void Visit(string suite, HashSet<string> path)
        {
            if (ordered.Contains(suite) || !path.Add(suite))
                return;
            foreach (string dependency in (IEnumerable<string>)Call("GetTestDependencies", suite)!)
            {
                // Dependencies that aren't suites ("world", "qol") are requirements the suite's Preflight checks.
                if (suites.Contains(dependency))
                    Visit(dependency, path);
            }
            ordered.Add(suite);
        }
        foreach (string suite in suites)
            Visit(suite, new HashSet<string>());
        if (only.Length > 0)
            ordered = ordered.Where(only.Contains).ToList();
        this.Monitor.Log($"Running suites: {string.Join(", ", ordered)}", LogLevel.Info);

        foreach (string suite in ordered)
        {
            states[suite] = "FAILED";
            foreach (string step in new[] { "Preflight", "Setup", "Update", "Verify", "Cleanup" })
            {
                try
                {
                    object? result = Call(step, suite);
                    if (result is IDictionary<string, string> values)
                    {
                        this.Monitor.Log($"[{suite}] {step}:" + string.Concat(values.Select(pair => $"\n    {pair.Key}: {pair.Value}")), LogLevel.Info);
                        if (step == "Verify")
                            states[suite] = values.TryGetValue("State", out string? state) ? state : "FAILED";
                    }
                    else
                        this.Monitor.Log($"[{suite}] {step}: done", LogLevel.Info);
                }
                catch (Exception ex)
                {
                    this.Monitor.Log($"[{suite}] {step} threw: {(ex as TargetInvocationException)?.InnerException ?? ex}", LogLevel.Error);
                }
            }
        }
        this.Monitor.Log("Validation results: " + string.Join(", ", states.Select(pair => $"{pair.Key} {pair.Value}")),
            states.Count > 0 && states.Values.All(state => state == "PASSED") ? LogLevel.Info : LogLevel.Warn);
        return states;
    }
}
