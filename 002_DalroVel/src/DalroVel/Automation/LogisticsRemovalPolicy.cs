/*
 * Pure rules for a device's removal lock: fresh placements start unlocked, saved devices keep
 * their lock, a locked device gets indestructible fragility and rejects tool actions, and a
 * configuration change relocks it.
 */
namespace DalroVel.Automation;

public static class LogisticsRemovalPolicy
{
    public const int ProtectedFragility = StardewValley.Object.fragility_Indestructable;
    public const int RemovableFragility = StardewValley.Object.fragility_Removable;

    public static bool NormalizeLocked(bool newlyPlaced, bool persistedLocked)
        => !newlyPlaced && persistedLocked;

    public static int GetFragility(bool removalLocked)
        => removalLocked ? ProtectedFragility : RemovableFragility;

    public static bool ShouldLockAfterConfigurationChange(bool changed)
        => changed;

    public static bool ShouldRejectToolAction(bool removalLocked)
        => removalLocked;
}
