/*
 * Decides whether networked game state has finished syncing, so host-side transfers only touch
 * data that is fully replicated. Every overload reduces to the net-field check: the object is
 * present and neither it nor any child is still waiting for a tick.
 */
namespace DalroVel.Multiplayer;

internal static class InventoryReplication
{
    /// <summary>Return whether a network reference is present and fully replicated.</summary>
    internal static bool IsSettled(Netcode.INetSerializable? fields)
        => fields is not null && !fields.NeedsTick && !fields.ChildNeedsTick;

    /// <summary>
    /// Return whether a chest's entire replicated graph is settled, including a
    /// shared global inventory or separate-wallet items where the chest uses them.
    /// </summary>
    internal static bool IsSettled(StardewValley.Objects.Chest? chest)
    {
        if (chest is null
            || !IsSettled(chest.netItems)
            || !IsSettled(chest.specialChestType)
            || !IsSettled(chest.globalInventoryId))
        {
            return false;
        }

        string? globalInventoryId = chest.GlobalInventoryId;
        // A Junimo chest with no explicit id is treated as using the shared "JunimoChests"
        // inventory, so it is judged by the team's global inventories; with no current player it
        // counts as not settled.
        if (globalInventoryId is null && chest.SpecialChestType == StardewValley.Objects.Chest.SpecialChestTypes.JunimoChest)
            globalInventoryId = "JunimoChests";
        if (globalInventoryId is not null)
            return StardewValley.Game1.player?.team is { } team && IsSettled(team.globalInventories);

        // A mini shipping bin depends on the team's separate-wallets flag and its per-player item
        // store, so both must be settled as well.
        if (chest.SpecialChestType == StardewValley.Objects.Chest.SpecialChestTypes.MiniShippingBin)
        {
            return StardewValley.Game1.player?.team is { } team
                && IsSettled(team.useSeparateWallets)
                && IsSettled(chest.separateWalletItems);
        }

        return true;
    }

    internal static bool IsSettled(System.Collections.Generic.IEnumerable<StardewValley.Item>? items)
    {
        if (items is null)
            return false;
        if (items is Netcode.INetObject<Netcode.NetFields> reference && !IsSettled(reference.NetFields))
            return false;
        if (items is Netcode.INetSerializable collection && !IsSettled(collection))
            return false;

        // Null entries are skipped; every other item's own net fields must be settled, after the
        // collection itself passed the checks above.
        foreach (StardewValley.Item item in items)
        {
            if (item is not null && !IsSettled(item.NetFields))
                return false;
        }

        return true;
    }
}
