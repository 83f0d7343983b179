/*
 * Decides whether replicated inventories have finished syncing by checking for pending tick work
 * on net fields. The check covers a chest's own fields, the team-wide shared inventories a chest
 * may point at, and each item in a collection. Any null input counts as unsettled.
 */
using System.Collections.Generic;
using Netcode;
using StardewValley;
using StardewValley.Objects;

namespace DalroVel.Multiplayer;

/// <summary>
/// Checks whether replicated inventory fields have no pending network changes.
/// </summary>
internal static class InventoryReplication
{
    /// <summary>
    /// The field set must need no tick itself and none of its children may need one either.
    /// </summary>
    internal static bool IsSettled(INetSerializable fields) =>
        fields is not null && !fields.NeedsTick && !fields.ChildNeedsTick;

    internal static bool IsSettled(Chest chest)
    {
        if (chest is null)
            return false;

        if (!IsSettled(chest.netItems) ||
            !IsSettled(chest.specialChestType) ||
            !IsSettled(chest.globalInventoryId))
        {
            return false;
        }

        // A Junimo chest with no id of its own uses the shared "JunimoChests" inventory.
        string globalInventoryId = chest.GlobalInventoryId;
        if (globalInventoryId is null &&
            chest.SpecialChestType == Chest.SpecialChestTypes.JunimoChest)
        {
            globalInventoryId = "JunimoChests";
        }

        if (globalInventoryId is not null)
        {
            // A chest backed by a shared inventory depends on the team's global inventories. If
            // there is no player or team yet, the chest counts as unsettled.
            return Game1.player?.team is not null &&
                   IsSettled(Game1.player.team.globalInventories);
        }

        if (chest.SpecialChestType == Chest.SpecialChestTypes.MiniShippingBin)
        {
            // A mini shipping bin depends on the team's separate-wallet setting and on its own
            // per-wallet items, so all of these must be settled.
            return Game1.player?.team is not null &&
                   IsSettled(Game1.player.team.useSeparateWallets) &&
                   IsSettled(chest.separateWalletItems);
        }

        return true;
    }

    internal static bool IsSettled(IEnumerable<Item> items)
    {
        if (items is null)
            return false;

        // Check the collection's own net fields as well as every element.
        if (items is INetObject<NetFields> rootFields && !IsSettled(rootFields.NetFields))
            return false;
        // One collection may pass both checks above, as a NetFields owner and as a serializable
        // field.
        if (items is INetSerializable rootSerializable && !IsSettled(rootSerializable))
            return false;

        // Empty (null) slots are skipped, but every non-null item's net fields must be settled.
        foreach (Item item in items)
            if (item is not null && !IsSettled(item.NetFields))
                return false;

        return true;
    }
}
