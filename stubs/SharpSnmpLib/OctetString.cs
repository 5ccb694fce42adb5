// Replacement for part of Lextm.SharpSnmpLib, written here because no registry here serves that
// library: an OCTET STRING, shown as UTF-8 text.
using System.Text;

namespace Lextm.SharpSnmpLib;

public sealed class OctetString : ISnmpData, IEquatable<OctetString>
{
    private readonly byte[] _raw;

    public OctetString(string text) => _raw = Encoding.UTF8.GetBytes(text ?? throw new ArgumentNullException(nameof(text)));

    public OctetString(byte[] raw) => _raw = (byte[])(raw ?? throw new ArgumentNullException(nameof(raw))).Clone();

    public static OctetString Empty { get; } = new(Array.Empty<byte>());

    public SnmpType TypeCode => SnmpType.OctetString;

    public byte[] GetRaw() => (byte[])_raw.Clone();

    public byte[] ToBytes() => Ber.Encode((byte)TypeCode, _raw);

    public override string ToString() => Encoding.UTF8.GetString(_raw);

    public bool Equals(OctetString? other) => other is not null && _raw.AsSpan().SequenceEqual(other._raw);

    public override bool Equals(object? obj) => Equals(obj as OctetString);

    public override int GetHashCode() => Convert.ToHexString(_raw).GetHashCode(StringComparison.Ordinal);
}
