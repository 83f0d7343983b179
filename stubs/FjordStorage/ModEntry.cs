// Stand-in for the Fjord Storage mod (garnovex.FjordStorage): vaults are chests marked in their modData that
// hold any number of stacks; the console command `vault <x> <y>` marks the chest on that tile.
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Objects;

namespace FjordStorage;

public sealed class ModEntry : Mod
{
    private readonly FjordStorageApi api = new();

    public override void Entry(IModHelper helper)
    {
        helper.ConsoleCommands.Add("vault", "vault <x> <y>: make the chest on that tile of your location a vault.", (_, args) =>
        {
            GameLocation? location = Game1.player?.currentLocation;
            if (args.Length < 2 || !int.TryParse(args[0], out int x) || !int.TryParse(args[1], out int y))
                this.Monitor.Log("Usage: vault <x> <y>", LogLevel.Info);
            else if (location?.objects.TryGetValue(new Vector2(x, y), out StardewValley.Object? obj) == true && obj is Chest chest)
            {
                chest.modData[FjordStorageApi.VaultKey] = "true";
                this.Monitor.Log($"The chest at {x},{y} in {location.NameOrUniqueName} is now a vault.", LogLevel.Info);
            }
            else
                this.Monitor.Log($"There's no chest at {x},{y} in {location?.NameOrUniqueName ?? "no location"}.", LogLevel.Warn);
        });
    }

    public override object GetApi() => this.api;
}

/// <summary>The API the mods call (their interface copies are mapped onto these methods by name and parameter types).</summary>
public sealed class FjordStorageApi
{
    public const string VaultKey = "garnovex.FjordStorage/Vault";

    public bool IsVault(Chest chest)
        => chest?.modData.TryGetValue(VaultKey, out string? value) == true && value == "true";

    public bool ContainsItem(Chest chest, Item item)
        => chest.Items.Any(slot => slot is not null && slot.canStackWith(item));

    /// <summary>Stores the item (a vault has no stack limit); returns the leftover, always null. The given item is not changed.</summary>
    public Item? TryInsertItem(Chest chest, Item item)
    {
        if (item is null || item.Stack <= 0)
            return null;
        IList<Item> items = chest.Items;
        int left = item.Stack;
        foreach (Item slot in items)
        {
            if (slot is null || !slot.canStackWith(item))
                continue;
            int moved = Math.Min(left, slot.maximumStackSize() - slot.Stack);
            if (moved <= 0)
                continue;
            slot.Stack += moved;
            if ((left -= moved) == 0)
                return null;
        }

        Item rest = item;
        if (left != item.Stack)
        {
            rest = item.getOne();
            rest.Stack = left;
        }
        int empty = items.IndexOf(null!);
        if (empty >= 0)
            items[empty] = rest;
        else
            items.Add(rest);
        return null;
    }

    /// <summary>Takes up to maxCount of one kind (matching the filter; any kind when it's null); null when nothing was taken.</summary>
    public Item? TryExtractItem(Chest chest, Item? filter, int maxCount)
    {
        IList<Item> items = chest.Items;
        Item? taken = null;
        for (int i = 0; i < items.Count && (taken?.Stack ?? 0) < maxCount; i++)
        {
            Item slot = items[i];
            if (slot is null || slot.Stack <= 0 || (filter is not null && !slot.canStackWith(filter)) || (taken is not null && !slot.canStackWith(taken)))
                continue;
            int moved = Math.Min(slot.Stack, maxCount - (taken?.Stack ?? 0));
            if (taken is null)
            {
                taken = slot.getOne();
                taken.Stack = moved;
            }
            else
                taken.Stack += moved;
            slot.Stack -= moved;
            if (slot.Stack <= 0)
                items[i] = null!;
        }
        return taken;
    }
}
