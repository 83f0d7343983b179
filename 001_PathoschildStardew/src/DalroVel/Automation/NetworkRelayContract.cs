using System.Globalization;
using StardewValley.Mods;

namespace DalroVel.Automation;

/// <summary>A side of a tile; the values go clockwise from up, and both names and numbers are persisted.</summary>
public enum RelayDirection
{
    Up = 0,
    Right = 1,
    Down = 2,
    Left = 3
}

/// <summary>Whether a relay sends items from its target or receives them into it.</summary>
public enum RelayDeviceRole
{
    Sender = 0,
    Receiver = 1
}

/// <summary>A relay radio channel, in the menu's colour order.</summary>
public enum RelayChannel
{
    Red = 0,
    Orange = 1,
    Yellow = 2,
    Green = 3,
    Blue = 4,
    Purple = 5,
    Pink = 6,
    White = 7
}

/// <summary>
/// Relay settings are stored as strings in the object's mod data. Each reader falls back to a
/// default when a value is missing or can't be parsed.
/// </summary>
public static class NetworkRelayContract
{
    public const string ItemId = "garnovex.WelraRix_Relay";
    public const string QualifiedItemId = "(BC)" + ItemId;
    private const string Prefix = "garnovex.WelraRix/Relay";

    public const string OwnerKey = Prefix + "/OwnerId";
    public const string RoleKey = Prefix + "/Role";
    public const string ChannelKey = Prefix + "/Channel";
    public const string DirectionKey = Prefix + "/Direction";

    /// <summary>Set to "false" on a chest that relays and routers must not fill or empty.</summary>
    public const string InputEnabledKey = "garnovex.WelraRix/InputEnabled";
    public const string OutputEnabledKey = "garnovex.WelraRix/OutputEnabled";

    public static bool IsDevice(string qualifiedItemId) => qualifiedItemId == QualifiedItemId;

    /// <summary>A device is configured once it has an owner and all three settings.</summary>
    public static bool IsConfigured(ModDataDictionary data) =>
        ReadOwnerId(data) != 0L && data.ContainsKey(RoleKey) && data.ContainsKey(ChannelKey) && data.ContainsKey(DirectionKey);

    /// <summary>A missing or unparsable owner reads as 0, meaning none.</summary>
    public static long ReadOwnerId(ModDataDictionary data) =>
        long.TryParse(data.GetValueOrDefault(OwnerKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out long ownerId) ? ownerId : 0L;

    public static RelayDeviceRole ReadRole(ModDataDictionary data) => Read(data, RoleKey, RelayDeviceRole.Sender);

    public static RelayChannel ReadChannel(ModDataDictionary data) => Read(data, ChannelKey, RelayChannel.Red);

    public static RelayDirection ReadDirection(ModDataDictionary data) => Read(data, DirectionKey, RelayDirection.Down);

    public static void ConfigureDevice(ModDataDictionary data, RelayDeviceRole role, RelayChannel channel, RelayDirection direction, long ownerId)
    {
        data[OwnerKey] = ownerId.ToString(CultureInfo.InvariantCulture);
        data[RoleKey] = role.ToString();
        data[ChannelKey] = channel.ToString();
        data[DirectionKey] = direction.ToString();
    }

    /// <summary>Chests accept relay and router input unless it was turned off.</summary>
    public static bool IsInputEnabled(ModDataDictionary data) => data.GetValueOrDefault(InputEnabledKey) != "false";

    /// <summary>Chests give relay output unless it was turned off.</summary>
    public static bool IsOutputEnabled(ModDataDictionary data) => data.GetValueOrDefault(OutputEnabledKey) != "false";

    public static void SetChestInputEnabled(ModDataDictionary data, bool enabled)
    {
        if (enabled)
            data.Remove(InputEnabledKey);
        else
            data[InputEnabledKey] = "false";
    }

    /// <summary>A missing, unknown or undefined value gives the fallback.</summary>
    private static T Read<T>(ModDataDictionary data, string key, T fallback) where T : struct, Enum =>
        Enum.TryParse(data.GetValueOrDefault(key), true, out T value) && Enum.IsDefined(value) ? value : fallback;
}
