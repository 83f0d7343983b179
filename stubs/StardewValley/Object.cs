// Stands in for the game's Object (StardewValley): placeable items and machines run from Data/Machines.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.GameData.Machines;
using StardewValley.Inventories;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;

namespace StardewValley;

public class Object : Item
{
    public const int fragility_Removable = 0, fragility_Delicate = 1, fragility_Indestructable = 2;

    /// <summary>The inventory a machine is being loaded from (a hopper's chest), or null for the farmer's backpack.</summary>
    public static IInventory? autoLoadFrom;

    public readonly NetRef<Object> heldObject = new();
    public readonly NetBool readyForHarvest = new(), showNextIndex = new(), bigCraftable = new();
    public readonly NetRef<Item> lastInputItem = new();
    public readonly NetString lastOutputRuleId = new(), signText = new(), preservedParentSheetIndex = new();
    public readonly NetLong owner = new();
    public int Price { get; set; }
    public int Edibility { get; set; } = -300;
    public int MinutesUntilReady { get; set; }
    public int Fragility { get; set; }
    public Vector2 TileLocation { get; set; }
    public GameLocation? Location { get; set; }
    private string? displayName;
    /// <summary>The name of a preserve made from another item (e.g. "Apple Wine").</summary>
    public string? preserveDisplayName;

    public Object() { }
    public Object(string itemId, int initialStack) { this.ItemId = itemId; this.Stack = initialStack; this.LoadData(); }
    /// <summary>A big craftable.</summary>
    public Object(Vector2 tileLocation, string itemId) { this.bigCraftable.Value = true; this.TileLocation = tileLocation; this.ItemId = itemId; this.LoadData(); }

    private void LoadData()
    {
        if (this.bigCraftable.Value)
        {
            this.Category = -9;
            if (Game1.bigCraftableData.TryGetValue(this.ItemId, out var data))
                (this.Name, this.displayName, this.Price, this.Fragility, this.ParentSheetIndex) = (data.Name, data.DisplayName, data.Price, data.Fragility, data.SpriteIndex);
        }
        else if (Game1.objectData.TryGetValue(this.ItemId, out var data))
            (this.Name, this.displayName, this.Price, this.Category, this.Edibility, this.ParentSheetIndex) = (data.Name, data.DisplayName, data.Price, data.Category, data.Edibility, data.SpriteIndex);
        else
            this.Name = "Error Item";
    }

    public override string TypeDefinitionId => this.bigCraftable.Value ? "(BC)" : "(O)";
    public override string DisplayName => this.preserveDisplayName ?? (string.IsNullOrEmpty(this.displayName) ? this.Name : this.displayName);

    public override IEnumerable<string> GetContextTags()
    {
        foreach (string tag in base.GetContextTags())
            yield return tag;
        List<string>? dataTags = this.bigCraftable.Value
            ? Game1.bigCraftableData.TryGetValue(this.ItemId, out var bc) ? bc.ContextTags : null
            : Game1.objectData.TryGetValue(this.ItemId, out var o) ? o.ContextTags : null;
        foreach (string tag in dataTags ?? new())
            yield return tag;
        if (this.preservedParentSheetIndex.Value is not null)
            yield return "preserve_sheet_index_" + this.preservedParentSheetIndex.Value;
        if (this.Edibility != -300)
            yield return "edible";
    }

    public override bool canStackWith(Item other) =>
        base.canStackWith(other) && other is Object o && o.bigCraftable.Value == this.bigCraftable.Value
        && o.preservedParentSheetIndex.Value == this.preservedParentSheetIndex.Value && o.preserveDisplayName == this.preserveDisplayName;

    public override Item getOne()
    {
        Object copy = this.bigCraftable.Value ? new Object(Vector2.Zero, this.ItemId) : new Object(this.ItemId, 1);
        this.CopyFieldsTo(copy);
        return copy;
    }

    /// <summary>Copies what a one-item copy keeps (name, quality, price, preserve and mod data).</summary>
    protected void CopyFieldsTo(Object copy)
    {
        (copy.Name, copy.Quality, copy.Price, copy.preserveDisplayName) = (this.Name, this.Quality, this.Price, this.preserveDisplayName);
        copy.preservedParentSheetIndex.Value = this.preservedParentSheetIndex.Value;
        foreach (var pair in this.modData.Pairs)
            copy.modData[pair.Key] = pair.Value;
    }

    public virtual Rectangle GetBoundingBox() => new((int)this.TileLocation.X * 64, (int)this.TileLocation.Y * 64, 64, 64);

    /// <summary>The Data/FloorsAndPaths entry this item lays, if it is a path item.</summary>
    public string? GetFloorId() =>
        this.bigCraftable.Value ? null : Game1.floorPathData.FirstOrDefault(p => p.Value.ItemId == this.ItemId).Key;

    /// <summary>
    /// Only big craftables and path items count as placeable in this stub. The game also places
    /// other objects, such as sprinklers and torches.
    /// </summary>
    public bool isPlaceable() => this.bigCraftable.Value || this.GetFloorId() is not null;

    /// <summary>Places one of this item at pixel (x, y): a big craftable as an object, a path item as its floor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool placementAction(GameLocation location, int x, int y, Farmer? who = null)
    {
        Vector2 tile = new(x / 64, y / 64);
        if (this.GetFloorId() is string floorId)
        {
            if (location.terrainFeatures.ContainsKey(tile) || !location.isTilePassable(tile))
                return false;
            location.terrainFeatures[tile] = new Flooring(floorId);
            Game1.playSound("stoneStep");
            return true;
        }
        if (!this.bigCraftable.Value || !location.isTileLocationOpen(tile))
            return false;
        Object placed = (Object)this.getOne();
        placed.owner.Value = who?.UniqueMultiplayerID ?? 0;
        location.objects[tile] = placed;
        Game1.playSound("woodyStep");
        return true;
    }

    // ---- machines ----

    public MachineData? GetMachineData() => DataLoader.Machines(Game1.content).GetValueOrDefault(this.QualifiedItemId);

    public bool performObjectDropInAction(Item dropInItem, bool probe, Farmer who)
    {
        if (this.heldObject.Value is not null || dropInItem is not Object { bigCraftable.Value: false } || this is Chest)
            return false;
        MachineData? data = this.GetMachineData();
        return data is not null && this.PlaceInMachine(data, dropInItem, probe, who);
    }

    /// <summary>Starts the first output rule whose trigger accepts the item; takes the required count (and extra items like coal).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlaceInMachine(MachineData machineData, Item inputItem, bool probe, Farmer who)
    {
        if (this.heldObject.Value is not null || inputItem is null
            || !MachineDataUtility.TryGetMachineOutputRule(this, machineData, MachineOutputTrigger.ItemPlacedInMachine, inputItem, who, this.Location, out MachineOutputRule? rule, out MachineOutputTriggerRule? trigger, out _, out _))
            return false;

        IList<Item>? source = autoLoadFrom ?? who?.Items;
        foreach (var extra in machineData.AdditionalConsumedItems ?? new())
        {
            string extraId = ItemRegistry.QualifyItemId(extra.ItemId);
            if ((source?.Where(i => i?.QualifiedItemId == extraId).Sum(i => i.Stack) ?? 0) < extra.RequiredCount)
            {
                if (!probe && autoLoadFrom is null)
                    Game1.showRedMessage($"Requires {extra.RequiredCount} {ItemRegistry.GetDataOrErrorItem(extraId).DisplayName}");
                return false;
            }
        }
        if (probe)
            return true;

        Item? output = null;
        // This stub takes the first output entry that yields an item. The game filters a rule's
        // outputs by their conditions and picks one at random, unless the rule sets
        // UseFirstValidOutput.
        foreach (MachineItemOutput outputData in rule!.OutputItem)
            if ((output = MachineDataUtility.GetOutputItem(this, outputData, inputItem, who, false)) is not null)
                break;
        if (output is not Object result)
            return false;

        this.heldObject.Value = result;
        // Only MinutesUntilReady is read here, so in this stub a rule timed by DaysUntilReady or
        // ReadyTimeModifiers is ready at once. The game honours both.
        this.MinutesUntilReady = Math.Max(0, rule.MinutesUntilReady);
        this.readyForHarvest.Value = this.MinutesUntilReady == 0;
        this.lastInputItem.Value = inputItem.getOne();
        this.lastOutputRuleId.Value = rule.Id;
        this.showNextIndex.Value = true;
        ConsumeInventoryItem(who, inputItem, trigger!.RequiredCount);
        foreach (var extra in machineData.AdditionalConsumedItems ?? new())
        {
            int left = extra.RequiredCount;
            foreach (Item item in source!.Where(i => i?.QualifiedItemId == ItemRegistry.QualifyItemId(extra.ItemId)).ToList())
            {
                int take = Math.Min(left, item.Stack);
                ConsumeInventoryItem(who, item, take);
                if ((left -= take) == 0)
                    break;
            }
        }
        Game1.playSound("Ship");
        return true;
    }

    /// <summary>Reduces the stack; an emptied stack leaves its slot in <see cref="autoLoadFrom"/> or the farmer's backpack.</summary>
    public static void ConsumeInventoryItem(Farmer who, Item drop_in, int amount)
    {
        drop_in.Stack -= amount;
        if (drop_in.Stack > 0)
            return;
        IList<Item>? inventory = autoLoadFrom ?? who?.Items;
        int index = inventory?.IndexOf(drop_in) ?? -1;
        if (index >= 0)
            inventory![index] = null!;
    }

    /// <summary>The game's own auto-load: from an AutoLoader chest (hopper) directly above the machine.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Task<bool> AttemptAutoLoad(Farmer who)
    {
        if (this.Location?.objects.GetValueOrDefault(this.TileLocation - new Vector2(0, 1)) is Chest { SpecialChestType: Chest.SpecialChestTypes.AutoLoader } hopper)
            return Task.FromResult(this.AttemptAutoLoad(hopper.GetItemsForPlayer(), who));
        return Task.FromResult(false);
    }

    /// <summary>Loads the first item of the inventory the machine accepts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AttemptAutoLoad(IInventory inventory, Farmer who)
    {
        MachineData? data = this.GetMachineData();
        if (this.heldObject.Value is not null || data is null)
            return false;
        IInventory? previous = autoLoadFrom;
        autoLoadFrom = inventory;
        try
        {
            foreach (Item item in inventory.ToList())
                if (item is not null && this.PlaceInMachine(data, item, false, who))
                    return true;
            return false;
        }
        finally
        {
            autoLoadFrom = previous;
        }
    }

    /// <summary>Ten (or more) minutes passed: a working machine counts down, an empty one tries to load.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool minutesElapsed(int minutes)
    {
        if (this is Chest)
            return false;
        if (this.heldObject.Value is not null)
        {
            if (!this.readyForHarvest.Value && (this.MinutesUntilReady = Math.Max(0, this.MinutesUntilReady - minutes)) == 0)
                this.readyForHarvest.Value = true;
        }
        else if (this.Location is not null && this.GetMachineData() is not null)
            this.AttemptAutoLoad(Game1.player);
        return false;
    }

    /// <summary>The day ended. A hopper loads the machine below it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DayUpdate()
    {
        if (this is Chest { SpecialChestType: Chest.SpecialChestTypes.AutoLoader } hopper
            && this.Location?.objects.GetValueOrDefault(this.TileLocation + new Vector2(0, 1)) is Object machine)
            machine.AttemptAutoLoad(hopper.GetItemsForPlayer(), Game1.MasterPlayer);
    }

    /// <summary>The action button on this object: open a chest, take a machine's output or drop the held item in.</summary>
    public bool checkForAction(Farmer who)
    {
        if (this is Chest chest)
        {
            chest.ShowMenu();
            return true;
        }
        if (this.readyForHarvest.Value && this.heldObject.Value is Object output)
        {
            if (who.addItemToInventory(output) is not null)
            {
                Game1.showRedMessage("Inventory full.");
                return true;
            }
            this.heldObject.Value = null;
            this.readyForHarvest.Value = false;
            this.MinutesUntilReady = 0;
            Game1.playSound("coin");
            this.AttemptAutoLoad(who);
            return true;
        }
        return who.ActiveObject is Object active && this.performObjectDropInAction(active, false, who);
    }
}
