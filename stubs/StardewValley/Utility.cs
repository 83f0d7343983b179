// Stands in for the game's Utility, MachineDataUtility and Options, plus the hooks this stand-in offers its host (GameHooks, GameInput).
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley.GameData;
using StardewValley.GameData.Machines;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;
using static StardewValley.GameData.QuantityModifier;

namespace StardewValley;

/// <summary>Where the host (the mod loader) plugs into the game. The game knows nothing of the loader.</summary>
public static class GameHooks
{
    /// <summary>The window and its graphics device are ready (fonts and textures loaded).</summary>
    public static Action? Initialized;
    /// <summary>A key press or mouse click, before the game's own action; return true to suppress that action.</summary>
    public static Func<GameInput, bool>? InputPressed;
    /// <summary>After each update tick (60 a second).</summary>
    public static Action? UpdateTicked;
    /// <summary>A new day started.</summary>
    public static Action? DayStarted;
    public static Action<SpriteBatch>? RenderedWorld;
    public static Action<SpriteBatch>? RenderedActiveMenu;
    /// <summary>(old, new) whenever <see cref="Game1.activeClickableMenu"/> changes.</summary>
    public static Action<IClickableMenu?, IClickableMenu?>? MenuChanged;
    /// <summary>(asset name, the game's own data or null) → the data after mods' loads and edits.</summary>
    public static Func<string, object?, object?>? AssetRequested;
}

/// <summary>One key press (Key set) or mouse click (MouseButton 1 left, 2 right, 3 middle) with the cursor's screen pixel and world tile.</summary>
public sealed record GameInput(Keys? Key, int MouseButton, Vector2 ScreenPixels, Vector2 Tile);

public static class Utility
{
    public static FarmHouse getHomeOfFarmer(Farmer who) =>
        Game1.locations.OfType<FarmHouse>().FirstOrDefault(house => house.owner == who) ?? Game1.locations.OfType<FarmHouse>().First();

    /// <summary>The UI is drawn at scale 1, so coordinates are unchanged.</summary>
    public static Vector2 ModifyCoordinatesForUIScale(Vector2 coordinates) => coordinates;

    /// <summary>Applies the modifiers to a value: in sequence (Stack), or the smallest/largest single result.</summary>
    public static float ApplyQuantityModifiers(float value, IList<QuantityModifier>? modifiers, QuantityModifierMode mode = QuantityModifierMode.Stack, GameLocation? location = null, Farmer? player = null, Item? targetItem = null, Item? inputItem = null, Random? random = null)
    {
        if (modifiers is null || modifiers.Count == 0)
            return value;
        float current = value;
        float? best = null;
        foreach (QuantityModifier modifier in modifiers)
        {
            float basis = mode == QuantityModifierMode.Stack ? current : value;
            float result = modifier.Modification switch
            {
                ModificationType.Add => basis + modifier.Amount,
                ModificationType.Subtract => basis - modifier.Amount,
                ModificationType.Multiply => basis * modifier.Amount,
                ModificationType.Divide => basis / modifier.Amount,
                _ => modifier.Amount,
            };
            current = result;
            best = best is null ? result : mode == QuantityModifierMode.Minimum ? Math.Min(best.Value, result) : Math.Max(best.Value, result);
        }
        return mode == QuantityModifierMode.Stack ? current : best!.Value;
    }
}

/// <summary>Reads Data/Machines rules.</summary>
public static class MachineDataUtility
{
    /// <summary>The first rule with a trigger that accepts the item (item ID, all tags, enough of it); the "ignoring count" outs name a rule that only lacks count.</summary>
    public static bool TryGetMachineOutputRule(Object machine, MachineData machineData, MachineOutputTrigger trigger, Item inputItem, Farmer who, GameLocation location,
        out MachineOutputRule? rule, out MachineOutputTriggerRule? triggerRule, out MachineOutputRule? ruleIgnoringCount, out MachineOutputTriggerRule? triggerIgnoringCount)
    {
        (rule, triggerRule, ruleIgnoringCount, triggerIgnoringCount) = (null, null, null, null);
        foreach (MachineOutputRule candidate in machineData?.OutputRules ?? new())
            foreach (MachineOutputTriggerRule t in candidate.Triggers)
            {
                if ((t.Trigger & trigger) == 0
                    || (t.RequiredItemId is not null && ItemRegistry.QualifyItemId(t.RequiredItemId) != inputItem.QualifiedItemId)
                    || (t.RequiredTags is not null && !t.RequiredTags.All(inputItem.HasContextTag)))
                    continue;
                if (inputItem.Stack < t.RequiredCount)
                {
                    (ruleIgnoringCount, triggerIgnoringCount) = (ruleIgnoringCount ?? candidate, triggerIgnoringCount ?? t);
                    continue;
                }
                (rule, triggerRule) = (candidate, t);
                return true;
            }
        return false;
    }

    /// <summary>Creates a rule's output: "DROP_IN" item IDs copy the input; a preserve of the input gets its name, colour and price.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static Item? GetOutputItem(Object machine, MachineItemOutput outputData, Item inputItem, Farmer who, bool probe)
    {
        if (outputData?.ItemId is null)
            return null;
        string itemId = ItemRegistry.QualifyItemId(outputData.ItemId == "DROP_IN" ? inputItem.QualifiedItemId : outputData.ItemId);
        Item output = ItemRegistry.Create(itemId, Math.Max(1, outputData.MinStack));
        if (outputData.PreserveId == "DROP_IN" && inputItem is Object input && output is Object { bigCraftable.Value: false })
        {
            ColoredObject preserve = new(output.ItemId, output.Stack, TailoringMenu.GetDyeColor(input) ?? Color.White);
            preserve.preservedParentSheetIndex.Value = input.ItemId;
            preserve.preserveDisplayName = outputData.ObjectDisplayName?.Replace("%PRESERVED_DISPLAY_NAME", input.DisplayName);
            if (outputData.CopyPrice)
                preserve.Price = input.Price;
            output = preserve;
        }
        if (output is Object priced && outputData.PriceModifiers is not null)
            priced.Price = (int)Utility.ApplyQuantityModifiers(priced.Price, outputData.PriceModifiers, QuantityModifierMode.Stack, machine.Location, who, output, inputItem);
        if (outputData.StackModifiers is not null)
            output.Stack = (int)Utility.ApplyQuantityModifiers(output.Stack, outputData.StackModifiers, outputData.StackModifierMode, machine.Location, who, output, inputItem);
        return output;
    }
}

/// <summary>One binding of a game action: a key or a mouse button.</summary>
public readonly record struct InputButton(Keys key, bool mouseLeft = false, bool mouseRight = false);

/// <summary>The player's key bindings (the game's defaults).</summary>
public class Options
{
    public InputButton[] actionButton = { new(Keys.X), new(Keys.None, mouseRight: true) };
    public InputButton[] cancelButton = { new(Keys.V) };
    public InputButton[] menuButton = { new(Keys.E), new(Keys.Escape) };
    public InputButton[] useToolButton = { new(Keys.C), new(Keys.None, mouseLeft: true) };

    public bool doesInputListContain(InputButton[] list, Keys key) => key != Keys.None && list.Any(button => button.key == key);
}
