/*
 * Reads and writes the mod-data keys that mark a hopper's facing, owner and removal lock, so every
 * caller uses the same key names, value text and number parsing.
 */
namespace DalroVel.Automation;

public static class LogisticsSafetyContract
{
    public const string LeftHopperKey = "RotatableHoppers.LeftHopper";
    public const string UpHopperKey = "RotatableHoppers.UpHopper";
    public const string RightHopperKey = "RotatableHoppers.RightHopper";
    public const string HopperOwnerKey = "garnovex.WelraRix/HopperOwnerId";
    public const string RemovalLockedKey = "garnovex.WelraRix/RemovalLocked";
    public const string LegacyRemovalAllowedKey = "garnovex.WelraRix/RemovalAllowed";

    /// <summary>
    /// A missing key, an unparsable value or any text not in invariant integer form reads as 0, the
    /// value that stands for no recorded owner.
    /// </summary>
    public static long ReadHopperOwnerId(StardewValley.Mods.ModDataDictionary data)
        => long.TryParse(
            data.GetValueOrDefault(HopperOwnerKey),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out long ownerId)
            ? ownerId
            : 0L;

    public static void SetHopperOwnerId(StardewValley.Mods.ModDataDictionary data, long ownerId)
    {
        // 0 is never stored: it removes the key, so a later read returns 0 again through the
        // missing-key path.
        if (ownerId == 0L)
            data.Remove(HopperOwnerKey);
        else
            data[HopperOwnerKey] = ownerId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A flag counts only when its value is "true" in any letter case; a key holding any other text
    /// does not count here.
    /// </summary>
    public static bool HasDirectionalHopperFlag(StardewValley.Mods.ModDataDictionary data)
        => string.Equals(data.GetValueOrDefault(LeftHopperKey), "true", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(data.GetValueOrDefault(UpHopperKey), "true", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(data.GetValueOrDefault(RightHopperKey), "true", System.StringComparison.OrdinalIgnoreCase);

    public static bool IsRemovalLocked(StardewValley.Mods.ModDataDictionary data)
        => string.Equals(data.GetValueOrDefault(RemovalLockedKey), "true", System.StringComparison.OrdinalIgnoreCase);

    public static void ApplyManualRemovalLock(StardewValley.Mods.ModDataDictionary data, bool locked)
    {
        if (locked)
            data[RemovalLockedKey] = "true";
        else
            data.Remove(RemovalLockedKey);
        // The legacy key is dropped whether locking or unlocking, so afterwards only
        // RemovalLockedKey decides the lock.
        data.Remove(LegacyRemovalAllowedKey);
    }
}
