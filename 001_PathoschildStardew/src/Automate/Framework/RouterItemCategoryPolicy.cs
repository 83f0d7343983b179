/*
 * Maps an item's raw category number to a string key from a fixed table of categories, where a
 * forage tag takes priority over the number. GetKey scans the Categories table and returns the key
 * of the entry whose raw list contains the number, falling back to "other". Each entry also
 * carries a display name and an icon item id.
 */
using System.Collections.Generic;

namespace Pathoschild.Stardew.Automate.Framework;

internal static class RouterItemCategoryPolicy
{
    /// <summary>
    /// A true hasForageTag returns "forage" before any lookup. Example: GetKey(-4) finds -4 in the
    /// fish entry and returns "fish", but GetKey(-4, true) returns "forage".
    /// </summary>
    public static string GetKey(int rawCategory, bool hasForageTag = false)
    {
        if (hasForageTag)
            return "forage";

        // No number appears in more than one entry, so the table order does not change the result.
        foreach (RouterItemCategoryPolicy.Category category in RouterItemCategoryPolicy.Categories)
        {
            if (System.Array.IndexOf<int>(category.RawCategories, rawCategory) >= 0)
                return category.Key;
        }
        // Unlisted numbers such as 0 end up here. The "other" entry's raw list is empty, so the
        // scan never returns that entry directly.
        return "other";
    }

    public static readonly IReadOnlyList<RouterItemCategoryPolicy.Category> Categories = new RouterItemCategoryPolicy.Category[]
    {
        new RouterItemCategoryPolicy.Category("fish", "Fish", "(O)128", new int[2]{ -4, -23 }),
        new RouterItemCategoryPolicy.Category("seeds", "Seeds", "(O)472", new int[1]{ -74 }),
        new RouterItemCategoryPolicy.Category("animal-products", "Animal Products", "(O)176", new int[4]{ -5, -6, -14, -18 }),
        new RouterItemCategoryPolicy.Category("minerals", "Minerals", "(O)60", new int[2]{ -2, -12 }),
        new RouterItemCategoryPolicy.Category("resources", "Resources", "(O)388", new int[2]{ -15, -16 }),
        new RouterItemCategoryPolicy.Category("cooking", "Cooking", "(O)194", new int[2]{ -7, -25 }),
        new RouterItemCategoryPolicy.Category("crafting", "Crafting", "(O)771", new int[1]{ -8 }),
        new RouterItemCategoryPolicy.Category("fertilizer", "Fertilizer", "(O)368", new int[1]{ -19 }),
        new RouterItemCategoryPolicy.Category("trash", "Trash", "(O)168", new int[2]{ -20, -999 }),
        new RouterItemCategoryPolicy.Category("bait", "Bait", "(O)685", new int[1]{ -21 }),
        new RouterItemCategoryPolicy.Category("tackle", "Tackle", "(O)686", new int[1]{ -22 }),
        new RouterItemCategoryPolicy.Category("artisan-goods", "Artisan Goods", "(O)348", new int[2]{ -26, -27 }),
        new RouterItemCategoryPolicy.Category("monster-loot", "Monster Loot", "(O)766", new int[1]{ -28 }),
        new RouterItemCategoryPolicy.Category("vegetables", "Vegetables", "(O)24", new int[1]{ -75 }),
        new RouterItemCategoryPolicy.Category("fruit", "Fruit", "(O)613", new int[1]{ -79 }),
        new RouterItemCategoryPolicy.Category("flowers", "Flowers", "(O)591", new int[1]{ -80 }),
        new RouterItemCategoryPolicy.Category("forage", "Forage", "(O)16", new int[1]{ -81 }),
        new RouterItemCategoryPolicy.Category("other", "Other", "(O)434", System.Array.Empty<int>())
    };

    internal sealed record Category(string Key, string Name, string IconItemId, int[] RawCategories);
}
