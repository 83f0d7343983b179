/*
 * Scales an upgraded keg's output and its input use with how many items the player places, and can
 * tint the output with the input's dye color. Harmony wraps the game's machine placement with a
 * prefix and a postfix that raise a thread-static flag only for non-probe calls, and a postfix on
 * output creation reads that flag. Recoloring happens on every output creation for these kegs, but
 * batch resizing happens only while a real placement is in progress. Apply must run once before
 * either takes effect.
 */
using HarmonyLib;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.GameData.Machines;
using StardewValley.Menus;
using StardewValley.Objects;

namespace UpgradedKegs;

/// <summary>
/// Applies the existing machine family's upper and divisible batch counts to its upgraded keg family,
/// preserving the source input's dye color on outputs whose custom data requests it.
/// </summary>
internal static class BatchMachinePatches
{
    private const string MachinePrefix = "garnovex.WelraRix.Machines_Keg-";
    private const string MaximumKey = "selph.ExtraMachineConfig.RequiredCountMax";
    private const string DivisorKey = "selph.ExtraMachineConfig.RequiredCountDivisibleBy";
    private const string CopyColorKey = "selph.ExtraMachineConfig.CopyColor";
    /// <summary>
    /// The flag is per thread, so a placement running on one thread never turns on batch sizing for
    /// output built on another.
    /// </summary>
    [ThreadStatic]
    private static bool placingInput;
    /// <summary>
    /// Apply sets this, and the batch warning dereferences it with !, so Apply has to run before
    /// any patched call.
    /// </summary>
    private static IMonitor? monitor;

    public static void Apply(Harmony harmony, IMonitor modMonitor)
    {
        monitor = modMonitor;
        harmony.Patch(
            original: AccessTools.Method(typeof(StardewValley.Object), nameof(StardewValley.Object.PlaceInMachine)),
            prefix: new HarmonyMethod(typeof(BatchMachinePatches), nameof(BeforePlaceInMachine)),
            postfix: new HarmonyMethod(typeof(BatchMachinePatches), nameof(AfterPlaceInMachine))
        );
        harmony.Patch(
            original: AccessTools.Method(typeof(MachineDataUtility), nameof(MachineDataUtility.GetOutputItem)),
            postfix: new HarmonyMethod(typeof(BatchMachinePatches), nameof(AfterGetOutputItem))
        );
    }

    /// <summary>
    /// The flag stays set from this prefix until the postfix, so batch sizing runs only for real
    /// placements, not output previews or probes.
    /// </summary>
    private static void BeforePlaceInMachine(bool probe)
    {
        placingInput = !probe;
    }

    private static void AfterPlaceInMachine()
    {
        placingInput = false;
    }

    private static void AfterGetOutputItem(
        ref Item? __result,
        StardewValley.Object machine,
        MachineItemOutput outputData,
        Item? inputItem,
        Farmer who
    )
    {
        // Only machines whose item ID starts with the prefix and whose output has custom data are
        // changed; every other machine keeps the game's result untouched.
        if (__result is null || outputData?.CustomData is null || inputItem is null || !machine.ItemId.StartsWith(MachinePrefix, StringComparison.Ordinal))
        {
            return;
        }

        if (outputData.CustomData.ContainsKey(CopyColorKey) && __result is StardewValley.Object output)
        {
            // A fresh ColoredObject starts white and is kept only if the input yields a dye color;
            // otherwise it is discarded and the original output stands.
            ColoredObject coloredOutput = output as ColoredObject ?? new ColoredObject(output.ItemId, output.Stack, Color.White);
            if (TailoringMenu.GetDyeColor(inputItem) is Color dyeColor)
            {
                coloredOutput.color.Value = dyeColor;
                // The copied fields keep the new object's stack, price, quality, name and preserved
                // item the same as the game's result.
                coloredOutput.Stack = output.Stack;
                coloredOutput.Price = output.Price;
                coloredOutput.Quality = output.Quality;
                coloredOutput.Name = output.Name;
                coloredOutput.preservedParentSheetIndex.Value = output.preservedParentSheetIndex.Value;
                __result = coloredOutput;
            }
        }

        // Batch sizing needs a real placement, a parseable maximum and the machine's item-placed
        // trigger rule; if any of these is missing, the game's vanilla count stands.
        if (!placingInput
            || !outputData.CustomData.TryGetValue(MaximumKey, out string? batchMaximum)
            || !int.TryParse(batchMaximum, out int maximumInput)
            || !MachineDataUtility.TryGetMachineOutputRule(
                machine,
                machine.GetMachineData(),
                MachineOutputTrigger.ItemPlacedInMachine,
                inputItem,
                who,
                machine.Location,
                out _,
                out MachineOutputTriggerRule? outputTrigger,
                out _,
                out _
            )
            || outputTrigger is null)
        {
            return;
        }

        int requiredInput = outputTrigger.RequiredCount;
        if (maximumInput < requiredInput)
        {
            monitor!.LogOnce($"Upgraded Kegs batch maximum {maximumInput} is smaller than required input {requiredInput} for {outputData.Id}; using the vanilla count.", LogLevel.Warn);
            return;
        }

        // Example: stack 37, maximum 50, divisor 10, required 5 gives min(37,50)=37, then 37-7=30,
        // and max(5,30)=30 consumed. A stack of 7 with divisor 10 drops to 0 and is raised back to
        // the required 5.
        int consumed = Math.Min(inputItem.Stack, maximumInput);
        if (outputData.CustomData.TryGetValue(DivisorKey, out string? divisor)
            && int.TryParse(divisor, out int divisibleBy)
            && divisibleBy > 0)
        {
            consumed -= consumed % divisibleBy;
            consumed = Math.Max(requiredInput, consumed);
        }

        // The output stack starts from the consumed count, so 30 inputs give 30 outputs before the
        // output's own stack modifiers apply.
        __result.Stack = (int)Utility.ApplyQuantityModifiers(
            consumed,
            outputData.StackModifiers,
            outputData.StackModifierMode,
            machine.Location,
            who,
            __result,
            inputItem
        );
        // Only the amount above the rule's RequiredCount is removed here, 25 in the example. The
        // game's own placement takes the required 5, so the total taken equals consumed.
        StardewValley.Object.ConsumeInventoryItem(who, inputItem, consumed - requiredInput);
    }
}
