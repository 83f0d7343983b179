// Stands in for the game's Netcode types (INetSerializable, INetObject, NetFields and the net field wrappers).
using Microsoft.Xna.Framework;

namespace Netcode;

/// <summary>A replicated value. One process holds the whole world here, so nothing is ever pending.</summary>
public interface INetSerializable
{
    bool NeedsTick { get; }
    bool ChildNeedsTick { get; }
}

public interface INetObject<T> where T : INetSerializable
{
    T NetFields { get; }
}

/// <summary>The set of an object's net fields.</summary>
public class NetFields : INetSerializable
{
    public bool NeedsTick => false;
    public bool ChildNeedsTick => false;
}

/// <summary>A plain value in a net field wrapper.</summary>
public class NetField<T> : INetSerializable
{
    public NetField() { }
    public NetField(T value) => this.Value = value;
    public T Value { get; set; } = default!;
    public bool NeedsTick => false;
    public bool ChildNeedsTick => false;
    public T Get() => this.Value;
    public void Set(T value) => this.Value = value;
    public override string ToString() => this.Value?.ToString() ?? "";
}

public sealed class NetBool : NetField<bool> { public NetBool() { } public NetBool(bool v) : base(v) { } }
public sealed class NetInt : NetField<int> { public NetInt() { } public NetInt(int v) : base(v) { } }
public sealed class NetLong : NetField<long> { public NetLong() { } public NetLong(long v) : base(v) { } }
public sealed class NetString : NetField<string?> { public NetString() { } public NetString(string? v) : base(v) { } }
public sealed class NetColor : NetField<Color> { public NetColor() { } public NetColor(Color v) : base(v) { } }
public sealed class NetEnum<T> : NetField<T> where T : struct, Enum { public NetEnum() { } public NetEnum(T v) : base(v) { } }
public sealed class NetRef<T> : NetField<T?> where T : class { public NetRef() { } public NetRef(T? v) : base(v) { } }
