// Replacement for part of Lextm.SharpSnmpLib, written here because no registry here serves that
// library: one variable binding, an OID and its value (Null in a request).
namespace Lextm.SharpSnmpLib;

public sealed class Variable
{
    public Variable(ObjectIdentifier id) : this(id, new Null())
    {
    }

    public Variable(ObjectIdentifier id, ISnmpData data)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Data = data ?? throw new ArgumentNullException(nameof(data));
    }

    public ObjectIdentifier Id { get; }

    public ISnmpData Data { get; }

    internal byte[] ToBytes() => Ber.Sequence((byte)SnmpType.Sequence, Id.ToBytes(), Data.ToBytes());

    internal static byte[] ListToBytes(IEnumerable<Variable> variables) =>
        Ber.Sequence((byte)SnmpType.Sequence, variables.Select(v => v.ToBytes()).ToArray());

    internal static List<Variable> ListFrom(BerElement list)
    {
        Ber.Expect(list, (byte)SnmpType.Sequence);
        var result = new List<Variable>();
        foreach (var binding in Ber.Children(list.Content))
        {
            var parts = Ber.Children(Ber.Expect(binding, (byte)SnmpType.Sequence).Content);
            if (parts.Count != 2)
            {
                throw new FormatException("A variable binding must hold an OID and a value.");
            }
            result.Add(new Variable(
                ObjectIdentifier.FromContent(Ber.Expect(parts[0], (byte)SnmpType.ObjectIdentifier).Content),
                DataFactory.Create(parts[1])));
        }
        return result;
    }

    public override string ToString() => $"{Id}: {Data}";
}
