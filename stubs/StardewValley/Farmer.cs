// Stands in for the game's Farmer and FarmerTeam (StardewValley).
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Inventories;

namespace StardewValley;

public class Farmer
{
    public Farmer(string name, long id)
    {
        (this.Name, this.UniqueMultiplayerID) = (name, id);
        for (int i = 0; i < this.MaxItems; i++)
            this.Items.Add(null!);
    }

    public string Name { get; set; }
    public long UniqueMultiplayerID { get; set; }
    public GameLocation? currentLocation { get; set; }
    public Vector2 Tile { get; set; }
    /// <summary>
    /// A new farmer in the game starts with 12 backpack slots, but this stub starts every farmer at
    /// 36.
    /// </summary>
    public int MaxItems { get; set; } = 36;
    public Inventory Items { get; } = new();
    public int CurrentToolIndex { get; set; }
    public FarmerTeam team { get; set; } = new();
    private readonly Dictionary<string, int> recipes = new();
    /// <summary>Known crafting recipes (name → times crafted); the "default" recipes of the current data are always known.</summary>
    public Dictionary<string, int> craftingRecipes { get { Game1.LearnDefaultRecipes(); return this.recipes; } }
    public int HouseUpgradeLevel { get; set; }

    public Item? ActiveItem => this.CurrentToolIndex < this.Items.Count ? this.Items[this.CurrentToolIndex] : null;
    public Object? ActiveObject => this.ActiveItem as Object;

    /// <summary>Merges into matching stacks, then the first empty slot; returns what did not fit (or null).</summary>
    public Item? addItemToInventory(Item item)
    {
        if (item is null)
            return null;
        foreach (Item slot in this.Items)
            if (slot is not null && slot.canStackWith(item) && (item.Stack = slot.addToStack(item)) <= 0)
                return null;
        for (int i = 0; i < this.MaxItems; i++)
        {
            while (this.Items.Count <= i)
                this.Items.Add(null!);
            if (this.Items[i] is null)
            {
                this.Items[i] = item;
                return null;
            }
        }
        return item;
    }

    public void reduceActiveItemByOne()
    {
        if (this.ActiveItem is Item item && --item.Stack <= 0)
            this.Items[this.CurrentToolIndex] = null!;
    }
}

/// <summary>Data shared by all farmers.</summary>
public class FarmerTeam
{
    public readonly NetRef<Dictionary<string, Inventory>> globalInventories = new(new());
    public readonly NetBool useSeparateWallets = new();

    public Inventory GetOrCreateGlobalInventory(string id)
    {
        if (!this.globalInventories.Value!.TryGetValue(id, out Inventory? inventory))
            this.globalInventories.Value[id] = inventory = new Inventory();
        return inventory;
    }
}
