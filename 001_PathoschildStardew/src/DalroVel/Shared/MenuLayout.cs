namespace DalroVel.Shared;

/// <summary>Plain arithmetic for menu placement and focus movement.</summary>
internal static class MenuLayout
{
    /// <summary>The start position that centres <paramref name="size"/> within <paramref name="available"/>.</summary>
    public static int Center(int available, int size) => (available - size) / 2;

    /// <summary>Move an index by an offset, wrapping around within [0, count).</summary>
    public static int WrapIndex(int index, int offset, int count) => ((index + offset) % count + count) % count;
}
