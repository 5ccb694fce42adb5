// Replacement for part of Lextm.SharpSnmpLib, written here because no registry here serves that
// library: the remaining SNMP value types an agent can answer with (NULL, IpAddress, Counter32,
// Gauge32, TimeTicks, Opaque, Counter64 and the three v2 exceptions).
using System.Globalization;
using System.Net;

namespace Lextm.SharpSnmpLib;

public sealed class Null : ISnmpData
{
    public SnmpType TypeCode => SnmpType.Null;
    public byte[] ToBytes() => Ber.Encode((byte)TypeCode, ReadOnlySpan<byte>.Empty);
    public override string ToString() => "Null";
}

public sealed class IP : ISnmpData
{
    private readonly byte[] _raw;
    public IP(byte[] raw) => _raw = (byte[])raw.Clone();
    public SnmpType TypeCode => SnmpType.IPAddress;
    public byte[] ToBytes() => Ber.Encode((byte)TypeCode, _raw);
    public override string ToString() => _raw.Length == 4 ? new IPAddress(_raw).ToString() : Convert.ToHexString(_raw);
}

public sealed class Counter32 : ISnmpData
{
    private readonly uint _value;
    public Counter32(uint value) => _value = value;
    public SnmpType TypeCode => SnmpType.Counter32;
    public byte[] ToBytes() => Ber.Encode((byte)TypeCode, Ber.UnsignedContent(_value));
    public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
}

public sealed class Gauge32 : ISnmpData
{
    private readonly uint _value;
    public Gauge32(uint value) => _value = value;
    public SnmpType TypeCode => SnmpType.Gauge32;
    public byte[] ToBytes() => Ber.Encode((byte)TypeCode, Ber.UnsignedContent(_value));
    public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
}

/// <summary>Hundredths of a second; shown as a time span.</summary>
public sealed class TimeTicks : ISnmpData
{
    private readonly uint _value;
    public TimeTicks(uint value) => _value = value;
    public SnmpType TypeCode => SnmpType.TimeTicks;
    public byte[] ToBytes() => Ber.Encode((byte)TypeCode, Ber.UnsignedContent(_value));
    public override string ToString() => TimeSpan.FromMilliseconds(_value * 10L).ToString();
}

public sealed class Opaque : ISnmpData
{
    private readonly byte[] _raw;
    public Opaque(byte[] raw) => _raw = (byte[])raw.Clone();
    public SnmpType TypeCode => SnmpType.Opaque;
    public byte[] ToBytes() => Ber.Encode((byte)TypeCode, _raw);
    public override string ToString() => Convert.ToHexString(_raw);
}

public sealed class Counter64 : ISnmpData
{
    private readonly ulong _value;
    public Counter64(ulong value) => _value = value;
    public SnmpType TypeCode => SnmpType.Counter64;
    public byte[] ToBytes() => Ber.Encode((byte)TypeCode, Ber.UnsignedContent(_value));
    public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
}

public sealed class NoSuchObject : ISnmpData
{
    public SnmpType TypeCode => SnmpType.NoSuchObject;
    public byte[] ToBytes() => Ber.Encode((byte)TypeCode, ReadOnlySpan<byte>.Empty);
    public override string ToString() => "NoSuchObject";
}

public sealed class NoSuchInstance : ISnmpData
{
    public SnmpType TypeCode => SnmpType.NoSuchInstance;
    public byte[] ToBytes() => Ber.Encode((byte)TypeCode, ReadOnlySpan<byte>.Empty);
    public override string ToString() => "NoSuchInstance";
}

public sealed class EndOfMibView : ISnmpData
{
    public SnmpType TypeCode => SnmpType.EndOfMibView;
    public byte[] ToBytes() => Ber.Encode((byte)TypeCode, ReadOnlySpan<byte>.Empty);
    public override string ToString() => "EndOfMibView";
}
