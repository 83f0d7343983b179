// Stands in for the game's data models (StardewValley.GameData.*: objects, big craftables, shops, machines, floors and paths).
namespace StardewValley.GameData
{
    /// <summary>A change to a number (stack or price).</summary>
    public class QuantityModifier
    {
        /// <summary>
        /// The game's QuantityModifier also has Condition and RandomAmount fields; this stub has
        /// neither, so a modifier here carries only a fixed Amount.
        /// </summary>
        public enum ModificationType { Add, Subtract, Multiply, Divide, Set }
        /// <summary>How several modifiers combine.</summary>
        public enum QuantityModifierMode { Stack, Minimum, Maximum }
        public string? Id { get; set; }
        public ModificationType Modification { get; set; }
        public float Amount { get; set; }
    }
}

namespace StardewValley.GameData.Objects
{
    public class ObjectData
    {
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Description { get; set; } = "";
        public string Type { get; set; } = "Basic";
        public int Category { get; set; }
        public int Price { get; set; }
        public string? Texture { get; set; }
        public int SpriteIndex { get; set; }
        /// <summary>-300 means not edible.</summary>
        public int Edibility { get; set; } = -300;
        public List<string>? ContextTags { get; set; }
    }
}

namespace StardewValley.GameData.BigCraftables
{
    public class BigCraftableData
    {
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Description { get; set; } = "";
        public int Price { get; set; }
        public int Fragility { get; set; }
        public string? Texture { get; set; }
        public int SpriteIndex { get; set; }
        public List<string>? ContextTags { get; set; }
    }
}

namespace StardewValley.GameData.FloorsAndPaths
{
    public class FloorPathData
    {
        public string Id { get; set; } = "";
        public string ItemId { get; set; } = "";
        public string? Texture { get; set; }
    }
}

namespace StardewValley.GameData.Shops
{
    public class ShopData
    {
        public List<ShopItemData> Items { get; set; } = new();
    }

    public class ShopItemData
    {
        public string Id { get; set; } = "";
        public string ItemId { get; set; } = "";
        public int Price { get; set; } = -1;
        public bool IsRecipe { get; set; }
    }
}

namespace StardewValley.GameData.Machines
{
    using StardewValley.GameData;

    [Flags]
    public enum MachineOutputTrigger { None = 0, ItemPlacedInMachine = 1, OutputCollected = 2, MachinePutDown = 4, DayUpdate = 8 }

    /// <summary>
    /// Only output rules and extra consumed items are kept here; the game's MachineData has many
    /// more fields, such as ReadyTimeModifiers, that are absent from this stub.
    /// </summary>
    public class MachineData
    {
        public List<MachineOutputRule> OutputRules { get; set; } = new();
        /// <summary>Items taken besides the input (e.g. coal for a furnace).</summary>
        public List<MachineItemAdditionalConsumedItems>? AdditionalConsumedItems { get; set; }
    }

    public class MachineItemAdditionalConsumedItems
    {
        public string ItemId { get; set; } = "";
        public int RequiredCount { get; set; } = 1;
    }

    public class MachineOutputRule
    {
        public string Id { get; set; } = "";
        public List<MachineOutputTriggerRule> Triggers { get; set; } = new();
        public List<MachineItemOutput> OutputItem { get; set; } = new();
        public int MinutesUntilReady { get; set; } = -1;
    }

    public class MachineOutputTriggerRule
    {
        public string Id { get; set; } = "";
        public MachineOutputTrigger Trigger { get; set; } = MachineOutputTrigger.ItemPlacedInMachine;
        public string? RequiredItemId { get; set; }
        public List<string>? RequiredTags { get; set; }
        public int RequiredCount { get; set; } = 1;
    }

    public class MachineItemOutput
    {
        public string Id { get; set; } = "";
        public string? ItemId { get; set; }
        public int MinStack { get; set; } = 1;
        /// <summary>"DROP_IN" makes the output a preserve of the input (e.g. Apple Wine).</summary>
        public string? PreserveId { get; set; }
        /// <summary>Display name of a preserve; %PRESERVED_DISPLAY_NAME is the input's name.</summary>
        public string? ObjectDisplayName { get; set; }
        public bool CopyPrice { get; set; }
        public List<QuantityModifier>? PriceModifiers { get; set; }
        public List<QuantityModifier>? StackModifiers { get; set; }
        public QuantityModifier.QuantityModifierMode StackModifierMode { get; set; }
        public Dictionary<string, string>? CustomData { get; set; }
    }
}
