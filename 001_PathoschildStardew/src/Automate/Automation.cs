using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Mods;

namespace Pathoschild.Stardew.Automate;

/// <summary>A stack of items that automation can reduce or take from, wherever it is kept.</summary>
public interface ITrackedStack
{
    Item? Sample { get; }
    string Type { get; }
    int Count { get; }
    void Reduce(int count);
    Item? Take(int count);
}

/// <summary>A chest-like storage in an automation group or at a relay's side.</summary>
internal interface IContainer : IAutomatable, IEnumerable<ITrackedStack>
{
    string Name { get; }
    string TypeId { get; }
    ModDataDictionary ModData { get; }
    /// <summary>Whether a player has the storage open, so automation leaves it alone.</summary>
    bool IsLocked { get; }
    /// <summary>Store as much of the stack as fits and is accepted, reducing the stack by that.</summary>
    void Store(ITrackedStack stack);
    int GetCapacity();
}

/// <summary>A machine's state. The values are public through <c>GetMachineStates</c>.</summary>
internal enum MachineState
{
    Disabled = 0,
    Empty = 1,
    Processing = 2,
    Done = 3
}

internal interface IMachine : IAutomatable
{
    string MachineTypeID { get; }
    MachineState GetState();
    /// <summary>The finished output, taken out of the machine as the stack is reduced.</summary>
    ITrackedStack? GetOutput();
    /// <summary>Load the machine from the storage; returns whether it took anything.</summary>
    bool SetInput(IStorage input);
}

/// <summary>Items a machine may take its input from.</summary>
internal interface IStorage
{
    IContainer[] InputContainers { get; }
    IContainer[] OutputContainers { get; }
    bool HasLockedContainers();
    IEnumerable<ITrackedStack> GetItems();
    bool TryGetIngredient(Func<ITrackedStack, bool> predicate, int count, out IConsumable? consumable);
    bool TryGetIngredient(IRecipe[] recipes, out IConsumable? consumable, out IRecipe? recipe);
    bool TryConsume(Func<ITrackedStack, bool> predicate, int count);
    bool TryPush(ITrackedStack item);
}

internal interface IRecipe
{
    int InputCount { get; }
    bool AcceptsInput(ITrackedStack stack);
}

/// <summary>Machines, chests and pathway tiles joined into one automation network in a location.</summary>
internal interface IMachineGroup
{
    IMachine[] Machines { get; }
    IContainer[] Containers { get; }
    /// <summary>The unlocked containers that accept pushed items.</summary>
    IReadOnlyList<IContainer> GetInputContainers();
    /// <summary>Store the stack in the input containers; returns whether any of it moved.</summary>
    bool TryPush(ITrackedStack stack);
    /// <summary>The group's tiles in the location with that key (empty for other locations).</summary>
    IReadOnlySet<Vector2> GetTiles(string locationKey);
    /// <summary>One cycle: finished machines push their output, empty machines take input.</summary>
    void Automate();
}

/// <summary>A count needed from a tracked stack.</summary>
internal class Consumable : IConsumable
{
    public ITrackedStack? Consumables { get; }
    public Item? Sample => this.Consumables?.Sample;
    public int CountNeeded { get; }
    public bool IsMet => this.Consumables?.Count >= this.CountNeeded;

    public Consumable(ITrackedStack consumables, int countNeeded)
    {
        this.Consumables = consumables;
        this.CountNeeded = countNeeded;
    }

    public void Reduce() => this.Consumables?.Reduce(this.CountNeeded);

    public Item Take() => this.Consumables?.Take(this.CountNeeded)!;
}

/// <summary>Tracks a live item (a chest slot, a machine's output); the callback runs when it is used up.</summary>
internal class TrackedItem : ITrackedStack
{
    private readonly Item Item;
    private readonly Action<Item>? OnEmpty;

    public Item? Sample => this.Item;
    public string Type => this.Item.QualifiedItemId;
    public int Count => this.Item.Stack;

    public TrackedItem(Item item, Action<Item>? onEmpty = null)
    {
        this.Item = item;
        this.OnEmpty = onEmpty;
    }

    public void Reduce(int count)
    {
        if (count <= 0 || this.Count <= 0)
            return;
        this.Item.Stack = Math.Max(0, this.Item.Stack - count);
        if (this.Item.Stack == 0)
            this.OnEmpty?.Invoke(this.Item);
    }

    public Item? Take(int count)
    {
        int taken = Math.Min(this.Count, Math.Max(0, count));
        if (taken <= 0)
            return null;
        Item item = this.Item.getOne();
        item.Stack = taken;
        this.Reduce(taken);
        return item;
    }
}
