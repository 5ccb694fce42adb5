// Replacement for part of Lextm.SharpSnmpLib, written here because no registry here serves that
// library: the BER (X.690) reader and writer that the SNMP types and messages below use.
using System.Numerics;

namespace Lextm.SharpSnmpLib;

/// <summary>One decoded BER element: its tag and the bytes of its content.</summary>
internal readonly record struct BerElement(byte Tag, byte[] Content);

internal static class Ber
{
    public static byte[] Encode(byte tag, ReadOnlySpan<byte> content)
    {
        var length = EncodeLength(content.Length);
        var result = new byte[1 + length.Length + content.Length];
        result[0] = tag;
        length.CopyTo(result, 1);
        content.CopyTo(result.AsSpan(1 + length.Length));
        return result;
    }

    public static byte[] Sequence(byte tag, params byte[][] parts)
    {
        var content = new byte[parts.Sum(p => p.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            part.CopyTo(content, offset);
            offset += part.Length;
        }
        return Encode(tag, content);
    }

    public static byte[] EncodeLength(int length)
    {
        if (length < 0x80)
        {
            return new[] { (byte)length };
        }
        var bytes = new List<byte>();
        for (var value = length; value > 0; value >>= 8)
        {
            bytes.Insert(0, (byte)(value & 0xFF));
        }
        bytes.Insert(0, (byte)(0x80 | bytes.Count));
        return bytes.ToArray();
    }

    /// <summary>Two's complement, shortest form.</summary>
    public static byte[] SignedContent(long value) => new BigInteger(value).ToByteArray(isUnsigned: false, isBigEndian: true);

    /// <summary>Unsigned values get a leading zero byte when their top bit is set.</summary>
    public static byte[] UnsignedContent(ulong value)
    {
        var bytes = new BigInteger(value).ToByteArray(isUnsigned: true, isBigEndian: true);
        return bytes.Length > 0 && (bytes[0] & 0x80) != 0 ? new byte[] { 0 }.Concat(bytes).ToArray() : bytes.Length == 0 ? new byte[] { 0 } : bytes;
    }

    public static long ReadSigned(byte[] content)
    {
        if (content.Length == 0 || content.Length > 8)
        {
            throw new FormatException($"Invalid INTEGER length {content.Length}.");
        }
        return (long)new BigInteger(content, isUnsigned: false, isBigEndian: true);
    }

    public static ulong ReadUnsigned(byte[] content)
    {
        if (content.Length == 0 || content.Length > 9)
        {
            throw new FormatException($"Invalid unsigned length {content.Length}.");
        }
        return (ulong)new BigInteger(content, isUnsigned: true, isBigEndian: true);
    }

    /// <summary>Reads one element at <paramref name="offset"/> and moves the offset past it.</summary>
    public static BerElement Read(ReadOnlySpan<byte> buffer, ref int offset) => Read(buffer, ref offset, out _);

    /// <summary>As Read, also telling where the element's content starts in the buffer.</summary>
    public static BerElement Read(ReadOnlySpan<byte> buffer, ref int offset, out int contentOffset)
    {
        if (offset + 2 > buffer.Length)
        {
            throw new FormatException("Truncated BER element.");
        }
        var tag = buffer[offset++];
        int length = buffer[offset++];
        if ((length & 0x80) != 0)
        {
            var count = length & 0x7F;
            if (count == 0 || count > 4 || offset + count > buffer.Length)
            {
                throw new FormatException("Invalid BER length.");
            }
            length = 0;
            for (var i = 0; i < count; i++)
            {
                length = (length << 8) | buffer[offset++];
            }
        }
        if (length < 0 || offset + length > buffer.Length)
        {
            throw new FormatException("BER length runs past the end of the data.");
        }
        contentOffset = offset;
        var content = buffer.Slice(offset, length).ToArray();
        offset += length;
        return new BerElement(tag, content);
    }

    /// <summary>Splits a constructed element's content into its children.</summary>
    public static List<BerElement> Children(byte[] content)
    {
        var children = new List<BerElement>();
        var offset = 0;
        while (offset < content.Length)
        {
            children.Add(Read(content, ref offset));
        }
        return children;
    }

    public static BerElement Expect(BerElement element, byte tag)
    {
        if (element.Tag != tag)
        {
            throw new FormatException($"Expected BER tag 0x{tag:X2}, got 0x{element.Tag:X2}.");
        }
        return element;
    }
}
