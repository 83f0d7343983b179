// Stands in for the game's Chest, ColoredObject, IndoorPot and Furniture (StardewValley.Objects).
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Inventories;
using StardewValley.Menus;
using StardewValley.Network;

namespace StardewValley.Objects;

public class Chest : Object
{
    public enum SpecialChestTypes { None, MiniShippingBin, JunimoChest, AutoLoader, Enricher, Mill, BigChest }

    public readonly NetRef<Inventory> netItems = new(new Inventory());
    public readonly NetEnum<SpecialChestTypes> specialChestType = new();
    public readonly NetString globalInventoryId = new();
    public readonly NetRef<Dictionary<long, Inventory>> separateWalletItems = new(new());
    public readonly NetBool fridge = new(), playerChest = new();
    private readonly NetMutex mutex = new();

    public Chest(bool playerChest, Vector2 tileLocation, string itemId) : base(tileLocation, itemId)
    {
        this.playerChest.Value = playerChest;
        this.SpecialChestType = itemId switch
        {
            "275" => SpecialChestTypes.AutoLoader,
            "BigChest" or "BigStoneChest" => SpecialChestTypes.BigChest,
            _ => SpecialChestTypes.None,
        };
    }

    public SpecialChestTypes SpecialChestType { get => this.specialChestType.Value; set => this.specialChestType.Value = value; }
    public string? GlobalInventoryId => this.globalInventoryId.Value;
    public IInventory Items => this.netItems.Value!;

    /// <summary>The items the current player sees: a global inventory if the chest has one, else its own.</summary>
    public IInventory GetItemsForPlayer() =>
        this.GlobalInventoryId is string id ? Game1.player.team.GetOrCreateGlobalInventory(id) : this.Items;

    public NetMutex GetMutex() => this.mutex;

    /// <summary>
    /// Here only a big chest has other than 36 slots. The game gives a mini shipping bin and a
    /// Junimo chest 9 slots and an enricher 1.
    /// </summary>
    public int GetActualCapacity() => this.SpecialChestType == SpecialChestTypes.BigChest ? 70 : 36;

    /// <summary>Merges the item into matching stacks, then empty slots; returns what did not fit (or null).</summary>
    public Item? addItem(Item item)
    {
        IInventory items = this.GetItemsForPlayer();
        foreach (Item slot in items)
            if (slot is not null && slot.canStackWith(item) && (item.Stack = slot.addToStack(item)) <= 0)
                return null;
        int empty = items.IndexOf(null!);
        if (empty >= 0 && empty < this.GetActualCapacity())
            items[empty] = item;
        else if (items.Count < this.GetActualCapacity())
            items.Add(item);
        else
            return item;
        return null;
    }

    public override bool canStackWith(Item other) =>
        base.canStackWith(other) && other is Chest c && c.SpecialChestType == this.SpecialChestType && !this.Items.Any(i => i is not null) && !c.Items.Any(i => i is not null);

    public override Item getOne()
    {
        Chest copy = new(true, Vector2.Zero, this.ItemId) { SpecialChestType = this.SpecialChestType };
        this.CopyFieldsTo(copy);
        return copy;
    }

    /// <summary>Opens the chest's menu; its mutex stays locked while the menu is open.</summary>
    public void ShowMenu() =>
        this.mutex.RequestLock(() => Game1.activeClickableMenu = new ItemGrabMenu(this), () => Game1.showRedMessage("Someone else is using that."));
}

public class ColoredObject : Object
{
    public readonly NetColor color = new();
    public ColoredObject(string itemId, int stack, Color color) : base(itemId, stack) => this.color.Value = color;

    public override Item getOne()
    {
        ColoredObject copy = new(this.ItemId, 1, this.color.Value);
        this.CopyFieldsTo(copy);
        return copy;
    }
}

/// <summary>A garden pot.</summary>
public class IndoorPot : Object
{
    public IndoorPot(Vector2 tileLocation) : base(tileLocation, "62") { }
    public override Item getOne() { IndoorPot copy = new(Vector2.Zero); this.CopyFieldsTo(copy); return copy; }
}

public class Furniture : Object
{
    /// <summary>
    /// The name is just the item ID and no furniture data is read here. The game takes the name,
    /// size and price from Data/Furniture.
    /// </summary>
    public Furniture(string itemId, Vector2 tileLocation) { this.ItemId = itemId; this.TileLocation = tileLocation; this.Name = itemId; }
    public override string TypeDefinitionId => "(F)";
    public override Item getOne() => new Furniture(this.ItemId, Vector2.Zero);
}
