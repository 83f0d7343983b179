/*
 * On the main player, a Harmony prefix on Object.AttemptAutoLoad(Farmer) lets a machine pull input
 * from a neighbouring directional hopper that faces it. The call is left to vanilla when a vanilla
 * auto-loader sits above the machine, when no facing hopper loads anything, or when an error is
 * thrown. Each load attempt runs through HostAutoLoadAttempt.TryRun with the hopper's mutex, and a
 * success skips the original with a completed true task.
 */
using HarmonyLib;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Objects;
using System;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;

namespace RotatableHoppers;

// Patch to enable automatic loading from hoppers
[HarmonyPatch(typeof(StardewValley.Object), nameof(StardewValley.Object.AttemptAutoLoad), new[] { typeof(Farmer) })]
public static class AttemptAutoLoadPatch
{
    // Harmony runs the original only when this returns true; when it returns false, the caller
    // gets __result.
    static bool Prefix(StardewValley.Object __instance, Farmer who, ref Task<bool> __result)
    {
        try
        {
            if (!Context.IsMainPlayer)
                return true; // Let original method run on multiplayer farmhands

            // A machine whose inventory isn't settled reports no load, and vanilla is not tried
            // either.
            if (!DalroVel.Automation.MachineInventoryAccess.IsSettled(__instance))
            {
                __result = Task.FromResult(false);
                return false;
            }

            GameLocation? location = __instance.Location;
            if (location is null)
            {
                __result = Task.FromResult(false);
                return false;
            }

            Vector2 machineXy = __instance.TileLocation;

            // The tile above is checked before any hopper, so a vanilla auto-loader there takes
            // priority over directional hoppers.
            if (location.objects.TryGetValue(new Vector2(machineXy.X, machineXy.Y - 1), out StardewValley.Object? topObj)
                && topObj is Chest topChest
                && topChest.SpecialChestType == Chest.SpecialChestTypes.AutoLoader)
            {
                // Fall through to vanilla's native autoloader handling.
                return true;
            }

            // Find adjacent directional hopper from above, below, left, right
            var adjacents = new[]
            {
                (pos: new Vector2(machineXy.X, machineXy.Y - 1), requiredDirection: "Down"),
                (pos: new Vector2(machineXy.X, machineXy.Y + 1), requiredDirection: "Up"),
                (pos: new Vector2(machineXy.X - 1, machineXy.Y), requiredDirection: "Right"),
                (pos: new Vector2(machineXy.X + 1, machineXy.Y), requiredDirection: "Left")
            };

            // Each neighbour must face the machine: for a machine at (10, 5), a hopper at (10, 4)
            // needs "Down" and one at (11, 5) needs "Left". Neighbours are tried above, below,
            // left, then right, and the first one that loads ends the search.
            foreach (var (pos, requiredDirection) in adjacents)
            {
                if (location.objects.TryGetValue(pos, out StardewValley.Object? nearObj) && nearObj is Chest hopper)
                {
                    // The direction is compared as an exact string, so any other spelling or case
                    // never matches.
                    if (ModEntry.IsDirectionalHopper(hopper)
                        && DalroVel.Multiplayer.InventoryReplication.IsSettled(hopper)
                        && ModEntry.GetHopperDirection(hopper) == requiredDirection)
                    {
                        // Lock the hopper to prevent race conditions
                        var mutex = hopper.GetMutex();

                        // TryRun is handed the mutex's update, lock check, lock request and
                        // release, plus the load step; only a true result counts as a load here.
                        if (HostAutoLoadAttempt.TryRun(
                            () => mutex.Update(Game1.getOnlineFarmers()),
                            mutex.IsLocked,
                            acquired => mutex.RequestLock(acquired, null),
                            mutex.ReleaseLock,
                            () =>
                            {
                                // The hopper is checked again inside the load step, in case its
                                // state changed after the outer check.
                                if (!DalroVel.Multiplayer.InventoryReplication.IsSettled(hopper))
                                    return false;

                                // Restore the vanilla auto-load source after the nested call.
                                var prevAutoLoadFrom = StardewValley.Object.autoLoadFrom;
                                try
                                {
                                    // This calls the inventory overload, not the Farmer overload
                                    // patched here, so the prefix does not re-enter itself.
                                    return __instance.AttemptAutoLoad(hopper.GetItemsForPlayer(), who);
                                }
                                finally
                                {
                                    StardewValley.Object.autoLoadFrom = prevAutoLoadFrom;
                                }
                            }))
                        {
                            __result = Task.FromResult(true);
                            return false; // Skip original method
                        }
                    }
                }
            }

            return true; // Run original method if no hopper found
        }
        catch (Exception ex)
        {
            ModEntry.LogError($"Error in AttemptAutoLoad patch: {ex}");
            return true; // Fallback to original method on error
        }
    }
}
