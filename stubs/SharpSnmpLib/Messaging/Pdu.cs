// Replacement for part of Lextm.SharpSnmpLib, written here because no registry here serves that
// library: a PDU (request id, error status, error index and variable bindings) and its BER form.
namespace Lextm.SharpSnmpLib.Messaging;

internal sealed class Pdu : ISnmpPdu
{
    public Pdu(SnmpType typeCode, int requestId, int errorStatus, int errorIndex, IList<Variable> variables)
    {
        TypeCode = typeCode;
        RequestId = new Integer32(requestId);
        ErrorStatus = new Integer32(errorStatus);
        ErrorIndex = new Integer32(errorIndex);
        Variables = variables;
    }

    public SnmpType TypeCode { get; }
    public Integer32 RequestId { get; }
    public Integer32 ErrorStatus { get; }
    public Integer32 ErrorIndex { get; }
    public IList<Variable> Variables { get; }

    public byte[] ToBytes() => Ber.Sequence((byte)TypeCode, RequestId.ToBytes(), ErrorStatus.ToBytes(), ErrorIndex.ToBytes(),
        Variable.ListToBytes(Variables));

    public static Pdu From(BerElement element)
    {
        var type = (SnmpType)element.Tag;
        if (type is not (SnmpType.GetRequestPdu or SnmpType.GetNextRequestPdu or SnmpType.ResponsePdu or SnmpType.SetRequestPdu
            or SnmpType.GetBulkRequestPdu or SnmpType.InformRequestPdu or SnmpType.TrapV2Pdu or SnmpType.ReportPdu))
        {
            throw new FormatException($"Unsupported PDU type 0x{element.Tag:X2}.");
        }
        var parts = Ber.Children(element.Content);
        if (parts.Count != 4)
        {
            throw new FormatException("A PDU must hold four fields.");
        }
        return new Pdu(type,
            (int)Ber.ReadSigned(Ber.Expect(parts[0], (byte)SnmpType.Integer32).Content),
            (int)Ber.ReadSigned(Ber.Expect(parts[1], (byte)SnmpType.Integer32).Content),
            (int)Ber.ReadSigned(Ber.Expect(parts[2], (byte)SnmpType.Integer32).Content),
            Variable.ListFrom(parts[3]));
    }
}
