// Stands in for the game's vanilla data assets (Data/Objects, BigCraftables, CraftingRecipes, Shops, Machines, FloorsAndPaths): the plain entries these parts use.
using StardewValley.GameData;
using StardewValley.GameData.BigCraftables;
using StardewValley.GameData.FloorsAndPaths;
using StardewValley.GameData.Machines;
using StardewValley.GameData.Objects;
using StardewValley.GameData.Shops;

namespace StardewValley;

/// <summary>Builds a fresh copy of each vanilla data asset (so mods' edits never leak into a rebuilt asset).</summary>
internal static class VanillaData
{
    /// <summary>
    /// Each asset here holds only a handful of the game's entries, and an asset name not listed
    /// gives null, whereas loading an unknown asset through the game's content manager throws.
    /// </summary>
    public static object? Get(string assetName) => assetName switch
    {
        "Data/Objects" => Objects(),
        "Data/BigCraftables" => BigCraftables(),
        "Data/CraftingRecipes" => new Dictionary<string, string>
        {
            ["Chest"] = "388 50/Home/130/true/default/",
            ["Stone Chest"] = "390 50/Home/232/true/default/",
            ["Big Chest"] = "388 120 334 2/Home/BigChest/true/null/",
            ["Workbench"] = "388 30/Home/208/true/default/",
            ["Text Sign"] = "388 25/Home/TextSign/true/default/",
            ["Wood Floor"] = "388 1/Home/328 5/false/default/",
            ["Weathered Floor"] = "388 1/Home/331 5/false/default/",
            ["Furnace"] = "378 20 390 25/Home/13/true/null/",
            ["Keg"] = "388 30 334 1 335 1 724 1/Home/12/true/s Farming 8/",
            ["Hopper"] = "388 10 709 1 335 1/Home/275/true/null/",
            ["Garden Pot"] = "330 1 390 10 338 1/Home/62/true/null/",
        },
        "Data/Shops" => new Dictionary<string, ShopData>
        {
            ["Carpenter"] = new() { Items = { new() { Id = "(O)388", ItemId = "(O)388", Price = 10 }, new() { Id = "(O)390", ItemId = "(O)390", Price = 20 }, new() { Id = "(BC)130", ItemId = "(BC)130", Price = 1000 } } },
        },
        "Data/Machines" => Machines(),
        "Data/FloorsAndPaths" => new Dictionary<string, FloorPathData>
        {
            ["0"] = new() { Id = "0", ItemId = "328" },
            ["1"] = new() { Id = "1", ItemId = "329" },
            ["2"] = new() { Id = "2", ItemId = "331" },
        },
        _ => null,
    };

    /// <summary>
    /// Entries set only name, category, price, edibility, tags and sprite; other fields such as
    /// Type and Description keep their defaults, which the game's own data fills in.
    /// </summary>
    private static Dictionary<string, ObjectData> Objects()
    {
        Dictionary<string, ObjectData> data = new();
        void Add(string id, string name, int category, int price, int edibility = -300, params string[] tags) =>
            data[id] = new ObjectData { Name = name, DisplayName = name, Category = category, Price = price, Edibility = edibility, ContextTags = tags.ToList(), SpriteIndex = int.Parse(id) };
        // forage, crops and fruit
        Add("16", "Wild Horseradish", -81, 50, 5, "forage_item", "color_brown");
        Add("18", "Daffodil", -81, 30, 0, "forage_item", "color_yellow");
        Add("20", "Leek", -81, 60, 16, "forage_item", "color_white");
        Add("22", "Dandelion", -81, 40, 10, "forage_item", "color_yellow");
        Add("24", "Parsnip", -75, 35, 10, "color_yellow");
        Add("188", "Green Bean", -75, 40, 10, "color_green");
        Add("190", "Cauliflower", -75, 175, 30, "color_white");
        Add("192", "Potato", -75, 80, 10, "color_brown");
        Add("262", "Wheat", -75, 25, -300, "color_yellow");
        Add("304", "Hops", -75, 25, 18, "color_green");
        Add("613", "Apple", -79, 100, 15, "color_red");
        Add("634", "Apricot", -79, 50, 15, "color_orange");
        Add("636", "Peach", -79, 140, 15, "color_pink");
        Add("400", "Strawberry", -79, 120, 20, "color_red");
        Add("254", "Melon", -79, 250, 45, "color_pink");
        Add("433", "Coffee Bean", -74, 15, -300, "color_brown");
        Add("454", "Ancient Fruit", -79, 550, 10, "color_blue");
        Add("591", "Tulip", -80, 30, 18, "color_red");
        Add("472", "Parsnip Seeds", -74, 10, -300, "color_brown");
        Add("176", "Egg", -5, 50, 10, "color_white");
        Add("128", "Pufferfish", -4, 200, -300, "color_yellow");
        Add("194", "Fried Egg", -7, 35, 20, "color_white");
        // other categories
        Add("60", "Emerald", -2, 250, -300, "color_green");
        Add("771", "Fiber", -16, 1, -300, "color_green");
        Add("368", "Basic Fertilizer", -19, 2, -300, "color_brown");
        Add("168", "Trash", -20, 0, -300, "color_gray");
        Add("685", "Bait", -21, 1, -300, "color_brown");
        Add("686", "Spinner", -22, 250, -300, "color_gray");
        Add("766", "Slime", -28, 5, -300, "color_green");
        Add("434", "Stardrop", 0, 7777, 20, "color_purple");
        Add("872", "Fairy Dust", 0, 500, -300, "color_pink");
        // artisan goods
        Add("340", "Honey", -26, 100, -300, "color_yellow");
        Add("348", "Wine", -26, 400, 20, "color_purple");
        Add("350", "Juice", -26, 150, 30, "color_green");
        Add("303", "Pale Ale", -26, 300, 20, "color_yellow");
        Add("346", "Beer", -26, 200, 20, "color_yellow");
        Add("459", "Mead", -26, 200, 30, "color_yellow");
        Add("395", "Coffee", -26, 150, 1, "color_brown");
        Add("724", "Maple Syrup", -27, 200, 20, "color_brown");
        // resources
        Add("388", "Wood", -16, 2, -300, "color_brown");
        Add("390", "Stone", -16, 2, -300, "color_gray");
        Add("709", "Hardwood", -16, 15, -300, "color_brown");
        Add("330", "Clay", -16, 20, -300, "color_brown");
        Add("382", "Coal", -15, 15, -300, "color_black");
        Add("378", "Copper Ore", -15, 5, -300, "color_orange");
        Add("380", "Iron Ore", -15, 10, -300, "color_gray");
        Add("384", "Gold Ore", -15, 25, -300, "color_yellow");
        Add("386", "Iridium Ore", -15, 100, -300, "color_purple");
        Add("334", "Copper Bar", -15, 60, -300, "color_orange");
        Add("335", "Iron Bar", -15, 120, -300, "color_gray");
        Add("336", "Gold Bar", -15, 250, -300, "color_yellow");
        Add("337", "Iridium Bar", -15, 1000, -300, "color_purple");
        Add("338", "Refined Quartz", -15, 50, -300, "color_white");
        Add("80", "Quartz", -2, 25, -300, "color_white");
        Add("787", "Battery Pack", 0, 500, -300, "color_yellow");
        // floors
        Add("328", "Wood Floor", -24, 1, -300, "color_brown");
        Add("329", "Stone Floor", -24, 1, -300, "color_gray");
        Add("331", "Weathered Floor", -24, 1, -300, "color_brown");
        return data;
    }

    private static Dictionary<string, BigCraftableData> BigCraftables()
    {
        Dictionary<string, BigCraftableData> data = new();
        void Add(string id, string name, int price = 0, int fragility = 0) =>
            data[id] = new BigCraftableData { Name = name, DisplayName = name, Price = price, Fragility = fragility, SpriteIndex = int.TryParse(id, out int index) ? index : 0 };
        Add("12", "Keg", 50);
        Add("13", "Furnace", 50);
        Add("62", "Garden Pot");
        Add("130", "Chest", 1);
        Add("208", "Workbench");
        Add("216", "Mini-Fridge");
        Add("232", "Stone Chest", 1);
        Add("275", "Hopper");
        Add("BigChest", "Big Chest");
        Add("BigStoneChest", "Big Stone Chest");
        Add("TextSign", "Text Sign");
        return data;
    }

    /// <summary>
    /// Only the Keg and the Furnace have entries, each with fewer rules than the game gives them,
    /// so any other machine finds no data here.
    /// </summary>
    private static Dictionary<string, MachineData> Machines()
    {
        static MachineOutputRule Rule(string id, int minutes, MachineOutputTriggerRule trigger, MachineItemOutput output) =>
            new() { Id = id, MinutesUntilReady = minutes, Triggers = { trigger }, OutputItem = { output } };
        static MachineOutputTriggerRule Item(string itemId, int count = 1) => new() { Id = "ItemPlacedInMachine", RequiredItemId = itemId, RequiredCount = count };
        static MachineOutputTriggerRule Tag(string tag) => new() { Id = "ItemPlacedInMachine", RequiredTags = new() { tag } };
        static MachineItemOutput Out(string itemId) => new() { Id = itemId, ItemId = itemId };
        static MachineItemOutput Preserve(string itemId, string suffix, float priceFactor) => new()
        {
            Id = itemId, ItemId = itemId, PreserveId = "DROP_IN", ObjectDisplayName = "%PRESERVED_DISPLAY_NAME " + suffix, CopyPrice = true,
            PriceModifiers = new() { new QuantityModifier { Id = "Multiplier", Modification = QuantityModifier.ModificationType.Multiply, Amount = priceFactor } },
        };

        return new Dictionary<string, MachineData>
        {
            ["(BC)12"] = new()
            {
                OutputRules =
                {
                    Rule("Default_Wheat", 1750, Item("(O)262"), Out("(O)346")),
                    Rule("Default_Hops", 2250, Item("(O)304"), Out("(O)303")),
                    Rule("Default_Honey", 600, Item("(O)340"), Out("(O)459")),
                    Rule("Default_CoffeeBean", 120, Item("(O)433", 5), Out("(O)395")),
                    Rule("Default_Juice", 6000, Tag("category_vegetables"), Preserve("(O)350", "Juice", 2.25f)),
                    Rule("Default_Wine", 10000, Tag("category_fruits"), Preserve("(O)348", "Wine", 3f)),
                },
            },
            ["(BC)13"] = new()
            {
                AdditionalConsumedItems = new() { new() { ItemId = "(O)382", RequiredCount = 1 } },
                OutputRules =
                {
                    Rule("Default_CopperBar", 30, Item("(O)378", 5), Out("(O)334")),
                    Rule("Default_IronBar", 120, Item("(O)380", 5), Out("(O)335")),
                    Rule("Default_GoldBar", 300, Item("(O)384", 5), Out("(O)336")),
                    Rule("Default_IridiumBar", 480, Item("(O)386", 5), Out("(O)337")),
                    Rule("Default_RefinedQuartz", 90, Item("(O)80"), Out("(O)338")),
                },
            },
        };
    }
}
