// Replacement for part of Lextm.SharpSnmpLib, written here because no registry here serves that
// library: a signed 32-bit INTEGER (also the PDU's request id, error status and error index).
using System.Globalization;

namespace Lextm.SharpSnmpLib;

public sealed class Integer32 : ISnmpData
{
    private readonly int _value;

    public Integer32(int value) => _value = value;

    public SnmpType TypeCode => SnmpType.Integer32;

    public int ToInt32() => _value;

    public byte[] ToBytes() => Ber.Encode((byte)TypeCode, Ber.SignedContent(_value));

    public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
}
