/*
 * Treats a machine as ready for hopper access only when its held output, ready flag, last input
 * and last output rule id have all finished replicating.
 */
namespace DalroVel.Automation;

internal static class MachineInventoryAccess
{
    internal static bool IsSettled(StardewValley.Object machine)
        => Multiplayer.InventoryReplication.IsSettled(machine.heldObject)
            && Multiplayer.InventoryReplication.IsSettled(machine.readyForHarvest)
            && Multiplayer.InventoryReplication.IsSettled(machine.lastInputItem)
            && Multiplayer.InventoryReplication.IsSettled(machine.lastOutputRuleId);
}
