using System.Collections;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.GameData.Objects;
using StardewValley.Inventories;
using StardewValley.Mods;
using StardewValley.Objects;

namespace Pathoschild.Stardew.Automate.Framework.Storage;

/// <summary>A chest (or the kitchen fridge) as an automation container.</summary>
internal class ChestContainer : IContainer
{
    /// <summary>Which items the container accepts, or null for any.</summary>
    private readonly Func<Item, bool>? Filter;

    public Chest SourceChest { get; }
    public GameLocation Location { get; }
    public Rectangle TileArea { get; }
    public string Name => this.SourceChest.DisplayName;
    public string TypeId => this.SourceChest.QualifiedItemId;
    public ModDataDictionary ModData => this.SourceChest.modData;
    public bool IsLocked => this.SourceChest.GetMutex().IsLocked();
    /// <summary>The chest's live item list, as the game's machine rules read and consume it.</summary>
    public IInventory Items => this.SourceChest.GetItemsForPlayer();

    public ChestContainer(Chest chest, GameLocation location, Vector2 tile, Func<Item, bool>? filter = null)
    {
        this.SourceChest = chest;
        this.Location = location;
        this.TileArea = new Rectangle((int)tile.X, (int)tile.Y, 1, 1);
        this.Filter = filter;
    }

    /// <summary>Food: object data with an edibility other than -300 (the kitchen fridge's filter).</summary>
    public static bool IsFood(Item item)
        => item.QualifiedItemId.StartsWith("(O)", StringComparison.Ordinal)
            && Game1.objectData.TryGetValue(item.ItemId, out ObjectData? data)
            && data.Edibility != -300;

    public bool Accepts(Item item) => this.Filter?.Invoke(item) ?? true;

    public int GetCapacity() => this.SourceChest.GetActualCapacity();

    public void Store(ITrackedStack stack)
    {
        if (stack.Count <= 0 || stack.Sample is not Item sample || !this.Accepts(sample))
            return;
        Item copy = sample.getOne();
        copy.Stack = stack.Count;
        int left = this.SourceChest.addItem(copy)?.Stack ?? 0;
        stack.Reduce(stack.Count - left);
    }

    public IEnumerator<ITrackedStack> GetEnumerator()
    {
        foreach (Item? item in this.Items.ToArray())
        {
            if (item is { Stack: > 0 })
                yield return new TrackedItem(item, this.Remove);
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

    /// <summary>Empty the slot of a used-up stack.</summary>
    private void Remove(Item item)
    {
        IList<Item> items = this.Items;
        for (int i = 0; i < items.Count; i++)
        {
            if (ReferenceEquals(items[i], item))
                items[i] = null!;
        }
    }
}
