// Replacement for part of Lextm.SharpSnmpLib, written here because no registry here serves that
// library: the common face of every SNMP value, and the decoder from a BER element to a value.
namespace Lextm.SharpSnmpLib;

public interface ISnmpData
{
    SnmpType TypeCode { get; }

    /// <summary>The whole BER encoding (tag, length and content).</summary>
    byte[] ToBytes();
}

internal static class DataFactory
{
    public static ISnmpData Create(BerElement element) => (SnmpType)element.Tag switch
    {
        SnmpType.Integer32 => new Integer32((int)Ber.ReadSigned(element.Content)),
        SnmpType.OctetString => new OctetString(element.Content),
        SnmpType.Null => new Null(),
        SnmpType.ObjectIdentifier => ObjectIdentifier.FromContent(element.Content),
        SnmpType.IPAddress => new IP(element.Content),
        SnmpType.Counter32 => new Counter32((uint)Ber.ReadUnsigned(element.Content)),
        SnmpType.Gauge32 => new Gauge32((uint)Ber.ReadUnsigned(element.Content)),
        SnmpType.TimeTicks => new TimeTicks((uint)Ber.ReadUnsigned(element.Content)),
        SnmpType.Opaque => new Opaque(element.Content),
        SnmpType.Counter64 => new Counter64(Ber.ReadUnsigned(element.Content)),
        SnmpType.NoSuchObject => new NoSuchObject(),
        SnmpType.NoSuchInstance => new NoSuchInstance(),
        SnmpType.EndOfMibView => new EndOfMibView(),
        _ => throw new FormatException($"Unknown SNMP data type 0x{element.Tag:X2}."),
    };
}
