// Stands in for the game's content and data access: LocalizedContentManager, DataLoader, ItemRegistry, CraftingRecipe, HUDMessage.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.GameData.BigCraftables;
using StardewValley.GameData.FloorsAndPaths;
using StardewValley.GameData.Machines;
using StardewValley.GameData.Objects;
using StardewValley.GameData.Shops;
using StardewValley.Objects;

namespace StardewValley;

/// <summary>Loads assets: the game's own data or placeholder textures, passed through <see cref="GameHooks.AssetRequested"/> and cached until invalidated.</summary>
public class LocalizedContentManager
{
    public enum LanguageCode { en, ja, ru, zh, pt, es, de, th, fr, ko, it, tr, hu, mod }

    private readonly Dictionary<string, object?> cache = new(StringComparer.OrdinalIgnoreCase);
    private Delegate? cachedWith;

    public static string Normalize(string assetName) => assetName.Replace('\\', '/').Trim('/');

    public T Load<T>(string assetName)
    {
        string name = Normalize(assetName);
        if (!ReferenceEquals(this.cachedWith, GameHooks.AssetRequested))
            (this.cachedWith, _) = (GameHooks.AssetRequested, this.InvalidateAll());
        if (!this.cache.TryGetValue(name, out object? value))
        {
            // A missing texture gets a generated placeholder here, while MonoGame's ContentManager
            // throws ContentLoadException when it finds no asset file.
            object? own = VanillaData.Get(name) ?? (typeof(T) == typeof(Texture2D) ? Sprites.Placeholder(name) : null);
            this.cache[name] = value = GameHooks.AssetRequested is { } hook ? hook(name, own) : own;
        }
        if (value is T result)
            return result;
        if (value is null && typeof(T) == typeof(Texture2D) && Game1.Device is null)
            return default!; // headless: the game's placeholder textures are never drawn
        throw new ContentLoadException($"The asset '{name}' could not be loaded as {typeof(T).Name}.");
    }

    public bool Invalidate(string assetName) => this.cache.Remove(Normalize(assetName));

    private bool InvalidateAll() { this.cache.Clear(); return true; }
}

public static class DataLoader
{
    public static Dictionary<string, ObjectData> Objects(LocalizedContentManager content) => content.Load<Dictionary<string, ObjectData>>("Data/Objects");
    public static Dictionary<string, BigCraftableData> BigCraftables(LocalizedContentManager content) => content.Load<Dictionary<string, BigCraftableData>>("Data/BigCraftables");
    public static Dictionary<string, string> CraftingRecipes(LocalizedContentManager content) => content.Load<Dictionary<string, string>>("Data/CraftingRecipes");
    public static Dictionary<string, ShopData> Shops(LocalizedContentManager content) => content.Load<Dictionary<string, ShopData>>("Data/Shops");
    public static Dictionary<string, MachineData> Machines(LocalizedContentManager content) => content.Load<Dictionary<string, MachineData>>("Data/Machines");
    public static Dictionary<string, FloorPathData> FloorsAndPaths(LocalizedContentManager content) => content.Load<Dictionary<string, FloorPathData>>("Data/FloorsAndPaths");
}

/// <summary>What the data says about an item ID.</summary>
public class ParsedItemData
{
    public ParsedItemData(string qualifiedItemId, string internalName, string displayName, bool isErrorItem) =>
        (this.QualifiedItemId, this.InternalName, this.DisplayName, this.IsErrorItem) = (qualifiedItemId, internalName, displayName, isErrorItem);
    public string QualifiedItemId { get; }
    public string InternalName { get; }
    public string DisplayName { get; }
    public bool IsErrorItem { get; }
}

/// <summary>Creates items from their IDs: "(O)" objects, "(BC)" big craftables (chests, hoppers and fridges as Chest, garden pots as IndoorPot).</summary>
public static class ItemRegistry
{
    private static readonly HashSet<string> ChestIds = new() { "130", "232", "216", "256", "275", "BigChest", "BigStoneChest" };

    public static string QualifyItemId(string itemId) =>
        itemId.StartsWith('(') ? itemId : !Game1.objectData.ContainsKey(itemId) && Game1.bigCraftableData.ContainsKey(itemId) ? "(BC)" + itemId : "(O)" + itemId;

    public static bool Exists(string itemId) => !GetDataOrErrorItem(itemId).IsErrorItem;

    public static Item Create(string itemId, int amount = 1, int quality = 0)
    {
        string qualified = QualifyItemId(itemId);
        Item item;
        // Only (BC) IDs are told apart; any other qualifier, such as the game's (T) tools or (F)
        // furniture, still yields a plain Object whose ID is the text after the closing
        // parenthesis.
        if (qualified.StartsWith("(BC)"))
        {
            string id = qualified[4..];
            item = ChestIds.Contains(id) ? new Chest(true, Vector2.Zero, id) : id == "62" ? new IndoorPot(Vector2.Zero) : new Object(Vector2.Zero, id);
        }
        else
            item = new Object(qualified[(qualified.IndexOf(')') + 1)..], amount);
        item.Stack = amount;
        item.Quality = quality;
        return item;
    }

    public static T Create<T>(string itemId, int amount = 1, int quality = 0) where T : Item => (T)Create(itemId, amount, quality);

    public static ParsedItemData GetDataOrErrorItem(string itemId)
    {
        string qualified = QualifyItemId(itemId);
        if (qualified.StartsWith("(BC)") && Game1.bigCraftableData.TryGetValue(qualified[4..], out var bc))
            return new(qualified, bc.Name, string.IsNullOrEmpty(bc.DisplayName) ? bc.Name : bc.DisplayName, false);
        if (qualified.StartsWith("(O)") && Game1.objectData.TryGetValue(qualified[3..], out var o))
            return new(qualified, o.Name, string.IsNullOrEmpty(o.DisplayName) ? o.Name : o.DisplayName, false);
        return new(qualified, "Error Item", "Error Item", true);
    }
}

/// <summary>A recipe from Data/CraftingRecipes ("ingredients/unused/output [count]/isBigCraftable/unlock/…").</summary>
public class CraftingRecipe
{
    public string name;
    public bool bigCraftable;
    public Dictionary<string, int> recipeList = new();
    public List<string> itemToProduce = new();
    public int numberProducedPerCraft = 1;

    public CraftingRecipe(string name)
    {
        this.name = name;
        if (!DataLoader.CraftingRecipes(Game1.content).TryGetValue(name, out string? data))
            return;
        string[] fields = data.Split('/');
        string[] ingredients = fields[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i + 1 < ingredients.Length; i += 2)
            this.recipeList[ingredients[i]] = int.Parse(ingredients[i + 1]);
        string[] output = fields.Length > 2 ? fields[2].Split(' ', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
        if (output.Length > 0)
            this.itemToProduce.Add(output[0]);
        if (output.Length > 1)
            this.numberProducedPerCraft = int.Parse(output[1]);
        this.bigCraftable = fields.Length > 3 && bool.TryParse(fields[3], out bool big) && big;
    }

    public Item createItem() => ItemRegistry.Create((this.bigCraftable ? "(BC)" : "(O)") + this.itemToProduce.FirstOrDefault(), this.numberProducedPerCraft);
}

/// <summary>A message shown for a few seconds above the toolbar.</summary>
public class HUDMessage
{
    public const int achievement_type = 1, newQuest_type = 2, error_type = 3, stamina_type = 4, health_type = 5;
    public HUDMessage(string message, int type) => (this.message, this.whatType) = (message, type);
    public string message;
    public int whatType;
    public float timeLeft = 3500;
}
