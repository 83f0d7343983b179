using System;
using Microsoft.Xna.Framework;
using DalroVel.Automation;

namespace Pathoschild.Stardew.Automate.Framework;

/// <summary>The complete editable state of one logistics beacon.</summary>
internal readonly record struct RelayConfiguration(int Role, int Channel, int Direction);

/// <summary>Small, network-independent rules for beacon settings.</summary>
internal static class RelayEditPolicy
{
    /// <summary>Allow the host and the beacon's owner only.</summary>
    public static bool CanEdit(long player, long owner, long host) => player == host || (owner != 0L && player == owner);

    /// <summary>Validate a client request before it reaches the host's saved data.</summary>
    public static bool TryApply(RelayConfiguration current, RelaySetting setting, int value, out RelayConfiguration updated)
    {
        // Rejected requests leave the output equal to the input, so callers may use it either way.
        updated = current;
        switch (setting)
        {
            // Out-of-range values fall through to the default case and are refused; settings
            // without a case here, including removal, are always refused.
            case RelaySetting.Role when value is >= 0 and < 2:
                updated = current with { Role = value };
                return true;
            case RelaySetting.Channel when value is >= 0 and < 8:
                updated = current with { Channel = value };
                return true;
            case RelaySetting.Direction when value is >= 0 and < 4:
                updated = current with { Direction = value };
                return true;
            default:
                return false;
        }
    }
}

/// <summary>The two nearest color stops and their linear interpolation factor.</summary>
internal readonly record struct RelayBeaconBlend(int From, int To, float Amount);

/// <summary>Shared timing and placement rules for visible logistics signals.</summary>
internal static class RelayBeaconAnimationPolicy
{
    public const int ColorCount = 3;
    public const double CycleSeconds = 6d;
    public const int SignalWindowOffsetX = 22;
    public const int SignalWindowOffsetY = -16;
    public const int SignalWindowWidth = 20;
    public const int SignalWindowHeight = 20;
    public const int SignalBandWidth = 4;

    /// <summary>
    /// The column offset staggers neighbouring beacons; the fractional phase picks two adjacent
    /// colour stops. Example: 1.5 s, column 1 of 4 gives phase 0.5, scaled 1.5, so stop 1 to stop 2
    /// at 0.5.
    /// </summary>
    public static RelayBeaconBlend GetBlend(double seconds, int column, int columnCount)
    {
        // A zero or negative column count applies no offset and so avoids dividing by zero.
        double phase = seconds / CycleSeconds + (columnCount > 0 ? column / (double)columnCount : 0d);
        double scaled = (phase - Math.Floor(phase)) * ColorCount;
        int from = (int)scaled;
        // The target stop wraps, so the last stop blends back to stop 0.
        return new RelayBeaconBlend(from, (from + 1) % ColorCount, (float)(scaled - from));
    }
}
