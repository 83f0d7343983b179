using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.GameData.Machines;
using StardewValley.Inventories;
using SObject = StardewValley.Object;

namespace Pathoschild.Stardew.Automate.Framework.Machines.Objects;

/// <summary>A machine that runs on the game's own machine rules (Data/Machines).</summary>
internal class GenericObjectMachine : IMachine
{
    /// <summary>The most input one load may take (UpgradedKegs' batch size), from the machine's output data.</summary>
    internal const string BatchMaximumKey = "selph.ExtraMachineConfig.RequiredCountMax";

    public SObject Machine { get; }
    public GameLocation Location { get; }
    public Rectangle TileArea { get; }
    /// <summary>The item ID, or the name for vanilla numeric IDs (e.g. <c>Keg</c>).</summary>
    public string MachineTypeID => this.Machine.ItemId.All(char.IsDigit) ? this.Machine.Name : this.Machine.ItemId;

    /// <summary>How many items one load may take: the largest batch maximum in its output data, else 1.</summary>
    public int BatchCapacity =>
        this.Machine.GetMachineData()?.OutputRules?
            .SelectMany(rule => rule.OutputItem ?? [])
            .Select(output => output.CustomData?.TryGetValue(BatchMaximumKey, out string? raw) == true && int.TryParse(raw, out int max) ? max : 1)
            .DefaultIfEmpty(1)
            .Max() ?? 1;

    public GenericObjectMachine(SObject machine, GameLocation location, Vector2 tile)
    {
        this.Machine = machine;
        this.Location = location;
        this.TileArea = new Rectangle((int)tile.X, (int)tile.Y, 1, 1);
    }

    public MachineState GetState()
        => this.Machine.heldObject.Value is null
            ? MachineState.Empty
            : this.Machine.readyForHarvest.Value ? MachineState.Done : MachineState.Processing;

    public ITrackedStack? GetOutput()
        => this.GetState() == MachineState.Done ? new TrackedItem(this.Machine.heldObject.Value!, _ => this.Reset()) : null;

    /// <summary>Whether one of the machine's rules takes this item (with its stack as the count).</summary>
    public bool Accepts(Item item)
    {
        MachineData? data = this.Machine.GetMachineData();
        return data is not null && MachineDataUtility.TryGetMachineOutputRule(this.Machine, data, MachineOutputTrigger.ItemPlacedInMachine, item, Game1.MasterPlayer, this.Location, out _, out _, out _, out _);
    }

    /// <summary>
    /// Drop the item in by the game's own rules, with <paramref name="source"/> (the list the item is
    /// in) as the inventory the game consumes from: the required count, extra fuel and any batch extra
    /// all come out of it.
    /// </summary>
    public bool TryLoad(Item item, IInventory source)
    {
        IInventory? previous = SObject.autoLoadFrom;
        SObject.autoLoadFrom = source;
        try
        {
            return this.Machine.performObjectDropInAction(item, false, Game1.MasterPlayer);
        }
        finally
        {
            SObject.autoLoadFrom = previous;
        }
    }

    /// <summary>Load from the first stack the machine takes; the stack is reduced by what it consumed.</summary>
    public bool SetInput(IStorage input)
    {
        foreach (ITrackedStack stack in input.GetItems().ToArray())
        {
            if (stack.Count <= 0 || stack.Sample is not Item sample)
                continue;
            Item copy = sample.getOne();
            copy.Stack = stack.Count;
            if (!this.Accepts(copy))
                continue;
            var inventory = new Inventory { copy };
            if (!this.TryLoad(copy, inventory))
                continue;
            // A used-up item leaves the inventory (its stack may not be zeroed).
            int left = inventory.Any(item => ReferenceEquals(item, copy)) ? copy.Stack : 0;
            stack.Reduce(stack.Count - left);
            return true;
        }
        return false;
    }

    private void Reset()
    {
        this.Machine.heldObject.Value = null;
        this.Machine.readyForHarvest.Value = false;
        this.Machine.MinutesUntilReady = 0;
    }
}
