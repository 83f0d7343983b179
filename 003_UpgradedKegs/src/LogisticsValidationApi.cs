/*
 * Runs a "logistics" test suite for quality checks through a lifecycle of preflight, setup,
 * update, verify and cleanup calls, each keyed by a suite ID. Preflight only reports whether the
 * world is loaded, two mods are present and every loadout item is registered. Setup resolves the
 * hopper mod's API as an untyped object, runs its fixture through reflection, requires a 48-slot
 * backpack and tops the player's inventory up to the loadout. Verify checks the loaded machine
 * data for each keg tier's batch maximum, the hopper fixture's own result and that the loadout is
 * still held. The hopper API and the loadout flag are shared state, so Verify can pass only after
 * a successful Setup in the same session.
 */
namespace UpgradedKegs;

using StardewModdingAPI;
using StardewValley;
using StardewValley.GameData.Machines;

/// <summary>Provides optional QA-only directional hoppers and an upgraded-keg validation loadout.</summary>
public sealed class LogisticsValidationApi
{
    /// <summary>
    /// Quantities are minimum totals, not amounts to add. Setup tops up only the shortfall, and a
    /// target larger than one stack is stored across several slots.
    /// </summary>
    private static readonly (string ItemId, int Quantity)[] ValidationLoadout =
    {
        ("(O)872", 999),
        ("(O)454", 999),
        ("(O)382", 1998),
        ("(O)378", 999),
        ("(O)380", 999),
        ("(O)384", 999),
        ("(O)386", 999),
        ("(O)388", 999),
        ("(O)390", 999),
        ("(BC)275", 8),
        ("(BC)130", 8),
        ("(BC)232", 8),
        ("(BC)BigStoneChest", 4),
        ("(BC)garnovex.WelraRix_Relay", 8),
        ("(O)garnovex.WelraRix_Pathway", 999),
        ("(BC)13", 8),
        ("(BC)208", 2),
        ("(BC)12", 1),
        // Each upgraded keg requests exactly its existing family's maximum (10/50/100/200/400).
        ("(BC)garnovex.WelraRix.Machines_Keg-Copper", 1),
        ("(BC)garnovex.WelraRix.Machines_Keg-Iron", 1),
        ("(BC)garnovex.WelraRix.Machines_Keg-Gold", 1),
        ("(BC)garnovex.WelraRix.Machines_Keg-Iridium", 1),
        ("(BC)garnovex.WelraRix.Machines_Keg-Prismatic", 1)
    };

    private readonly IModHelper helper;
    /// <summary>
    /// Stays null until Setup runs, or when the hopper mod exposes no API; InvokeHopper then
    /// returns null and callers fall back to a FAILED state.
    /// </summary>
    private object? hoppers;
    /// <summary>
    /// False until Setup confirms the loadout, and Verify ANDs it with a recount, so calling Verify
    /// without Setup always fails this check.
    /// </summary>
    private bool validationLoadoutReady;

    internal LogisticsValidationApi(IModHelper helper)
    {
        this.helper = helper;
    }

    public IReadOnlyList<string> GetTestSuiteIds() => new[] { "logistics" };

    public IReadOnlyList<string> GetTestDependencies(string suiteId) => new[] { "automation", "qol" };

    public IDictionary<string, string> Preflight(string suiteId)
    {
        bool hoppersLoaded = this.helper.ModRegistry.IsLoaded("Lanlarex.RotatableHoppers");
        bool qolLoaded = this.helper.ModRegistry.IsLoaded("garnovex.FjordQoL");
        string[] missingLoadoutItems = ValidationLoadout.Select(entry => entry.ItemId).Where(id => !ItemRegistry.Exists(id)).ToArray();
        // Every condition must hold for READY; the individual flags and the missing IDs are still
        // reported so a FAILED result shows which part failed.
        bool ready = Context.IsWorldReady && hoppersLoaded && qolLoaded && missingLoadoutItems.Length == 0;
        return new Dictionary<string, string>
        {
            ["State"] = ready ? "READY" : "FAILED",
            ["Message"] = ready
                ? "Directional hoppers, the 48-slot backpack provider, and every manual loadout item are available."
                : "Logistics preflight is missing a required mod or registered loadout item.",
            ["RotatableHoppersLoaded"] = hoppersLoaded.ToString(),
            ["FjordQoLLoaded"] = qolLoaded.ToString(),
            ["MissingLoadoutItems"] = string.Join(", ", missingLoadoutItems)
        };
    }

    public IDictionary<string, string> Setup(string suiteId)
    {
        this.validationLoadoutReady = false;
        // The API is fetched as a plain object, so no shared interface is needed; its methods are
        // found by name at call time.
        this.hoppers = this.helper.ModRegistry.GetApi<object>("Lanlarex.RotatableHoppers");
        IDictionary<string, string> setupState = this.InvokeHopper("SetupValidationFixture", suiteId) ?? new Dictionary<string, string>
        {
            ["State"] = "FAILED",
            ["Message"] = "Rotatable Hoppers did not expose its gameplay validation API."
        };
        // Any non-READY state, compared without case, returns the hopper fixture's own dictionary
        // unchanged, and no items are given.
        if (!setupState.TryGetValue("State", out string? state) || !string.Equals(state, "READY", StringComparison.OrdinalIgnoreCase))
        {
            return setupState;
        }

        // Both the capacity and the actual slot list must reach 48 before the loadout is handed
        // out.
        if (Game1.player.MaxItems < 48 || Game1.player.Items.Count < 48)
        {
            return new Dictionary<string, string>
            {
                ["State"] = "FAILED",
                ["Message"] = "The QoL dependency didn't provide the 48-slot backpack required for the manual logistics loadout."
            };
        }

        foreach ((string itemId, int quantity) in ValidationLoadout)
        {
            EnsureInventoryQuantity(itemId, quantity);
        }
        // The inventory is recounted instead of trusting the loop, because a shortfall throws out
        // of Setup before this line is reached.
        this.validationLoadoutReady = HasValidationLoadout();

        // The hopper fixture's keys are copied first, so its State stays and only Message and the
        // loadout entries are replaced or added.
        return new Dictionary<string, string>(setupState)
        {
            ["Message"] = setupState["Message"] + " The player also received the temporary automation validation loadout.",
            ["ValidationLoadoutReady"] = this.validationLoadoutReady.ToString(),
            ["ValidationLoadout"] = DescribeValidationLoadout()
        };
    }

    public IDictionary<string, string> Update(string suiteId)
    {
        return new Dictionary<string, string> { ["State"] = "COMPLETE" };
    }

    public IDictionary<string, string> Verify(string suiteId)
    {
        Dictionary<string, MachineData> machines = Game1.content.Load<Dictionary<string, MachineData>>("Data/Machines");
        List<MachineData> upgradedKegs = machines
            .Where(pair => pair.Key.Contains($"garnovex.WelraRix.Machines_Keg-"))
            .Select(pair => pair.Value)
            .ToList();
        // Each tier must exist and have at least one rule, and every output of every rule must
        // carry a maximum parsing to that tier's value. For example, one Iron output with 40, or
        // with no custom data, makes the whole check false.
        bool batchRulesPresent = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["(BC)garnovex.WelraRix.Machines_Keg-Copper"] = 10,
            ["(BC)garnovex.WelraRix.Machines_Keg-Iron"] = 50,
            ["(BC)garnovex.WelraRix.Machines_Keg-Gold"] = 100,
            ["(BC)garnovex.WelraRix.Machines_Keg-Iridium"] = 200,
            ["(BC)garnovex.WelraRix.Machines_Keg-Prismatic"] = 400
        }.All(pair => machines.TryGetValue(pair.Key, out MachineData? machine)
            && machine.OutputRules is { Count: > 0 } rules && rules.All(rule => rule.OutputItem is { Count: > 0 } outputs && outputs.All(output =>
                output.CustomData?.TryGetValue("selph.ExtraMachineConfig.RequiredCountMax", out string? maximum) == true
                && int.TryParse(maximum, out int parsedMaximum)
                && parsedMaximum == pair.Value)));
        IDictionary<string, string>? hopperState = this.InvokeHopper("VerifyValidationFixture", suiteId) ?? new Dictionary<string, string>
        {
            ["State"] = "FAILED",
            ["Message"] = "Directional hopper setup did not run."
        };
        // Unlike Setup's case-insensitive READY test, this needs the exact string PASSED.
        bool hoppersReady = hopperState.TryGetValue("State", out string? state) && state == "PASSED";
        // Re-checked because items handed out in Setup may have been used or moved during the run.
        this.validationLoadoutReady = this.validationLoadoutReady && HasValidationLoadout();
        bool passed = batchRulesPresent && hoppersReady && this.validationLoadoutReady;
        return new Dictionary<string, string>(hopperState)
        {
            ["State"] = passed ? "PASSED" : "FAILED",
            ["Message"] = passed
                ? hopperState["Message"] + " The complete temporary automation loadout remains available through the validation run."
                : "Directional hopper, upgraded-keg batch, or manual loadout validation failed.",
            ["UpgradedKegCount"] = upgradedKegs.Count.ToString(),
            ["BatchRulesPresent"] = batchRulesPresent.ToString(),
            ["RotatableHoppersLoaded"] = this.helper.ModRegistry.IsLoaded("Lanlarex.RotatableHoppers").ToString(),
            ["ValidationLoadoutReady"] = this.validationLoadoutReady.ToString(),
            ["ValidationLoadout"] = DescribeValidationLoadout()
        };
    }

    public void Cleanup(string suiteId)
    {
    }

    private IDictionary<string, string>? InvokeHopper(string method, string suiteId)
    {
        // Looks up a public instance method by name and passes the suite ID as its only argument;
        // a missing method, or a result that isn't a string dictionary, yields null.
        return this.hoppers?.GetType().GetMethod(method, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            ?.Invoke(this.hoppers, new object[] { suiteId }) as IDictionary<string, string>;
    }

    private static void EnsureInventoryQuantity(string itemId, int targetQuantity)
    {
        if (!ItemRegistry.Exists(itemId))
        {
            throw new InvalidOperationException($"The validation loadout item {itemId} isn't registered.");
        }

        // Example: a target of 1998 with 500 held leaves 1498 missing. With a maximum stack of 999
        // the first portion is 999 and the next is 499.
        int missing = targetQuantity - CountInInventory(itemId);
        while (missing > 0)
        {
            Item item = ItemRegistry.Create(itemId);
            int portion = Math.Min(missing, item.maximumStackSize());
            item.Stack = portion;
            Item? rejected = Game1.player.addItemToInventory(item);
            int stored = portion - (rejected?.Stack ?? 0);
            missing -= stored;
            // Any rejected remainder, even a partial one, aborts Setup with an exception instead
            // of leaving a silent shortfall.
            if (rejected is not null || stored <= 0)
            {
                throw new InvalidOperationException($"The player inventory has no room for {targetQuantity} of {itemId}; {missing} remain unstored.");
            }
        }
    }

    private static bool HasValidationLoadout()
    {
        return ValidationLoadout.All(entry => CountInInventory(entry.ItemId) >= entry.Quantity);
    }

    private static int CountInInventory(string itemId)
    {
        // Empty slots are skipped, and stacks of the same ID are summed across all slots whatever
        // their quality.
        return Game1.player.Items.Where(item => item?.QualifiedItemId == itemId).Sum(item => item.Stack);
    }

    private static string DescribeValidationLoadout()
    {
        // Unknown IDs give the error item's display name instead of throwing, so the description
        // is always built.
        return string.Join(", ", ValidationLoadout.Select(entry => $"{entry.Quantity}x {ItemRegistry.GetDataOrErrorItem(entry.ItemId).DisplayName}"));
    }
}
