namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Pure JPEG dimension peek used to refuse an over-sized frame BEFORE any bitmap decode —
/// decode-time OOM protection against a byte stream whose header advertises huge dimensions.
/// </summary>
public static class JpegImageGuard
{
    /// <summary><see cref="IsWithinDecodeBounds(ReadOnlySpan{byte})"/>' default per-side ceiling. Comfortably above
    /// any real frame (8K UHD is 7680x4320).</summary>
    public const int MaxDimension = 8192;

    /// <summary>
    /// True if <paramref name="bytes"/> parse as a JPEG whose header advertises dimensions at
    /// or below <see cref="MaxDimension"/> per side. False for anything that does not start
    /// with a JPEG header, and for an over-sized or zero-sized frame. Reads only marker
    /// segments: no pixel data is touched or decoded.
    /// </summary>
    public static bool IsWithinDecodeBounds(ReadOnlySpan<byte> bytes) => IsWithinDecodeBounds(bytes, MaxDimension);

    /// <summary><see cref="IsWithinDecodeBounds(ReadOnlySpan{byte})"/> with a caller-chosen ceiling.</summary>
    public static bool IsWithinDecodeBounds(ReadOnlySpan<byte> bytes, int maxDimension)
    {
        const byte Marker = 0xFF;
        const byte Soi = 0xD8;
        const byte Eoi = 0xD9;
        const byte Tem = 0x01;

        // Minimum viable JPEG: SOI + EOI = 4 bytes.
        if (bytes.Length < 4 || bytes[0] != Marker || bytes[1] != Soi) return false;

        var i = 2;
        // There must be room for the marker, id and both length bytes (i through i+3) before
        // reading a segment header.
        while (i + 3 < bytes.Length)
        {
            // Bytes between markers, such as fill or scan data, are skipped one at a time.
            if (bytes[i] != Marker)
            {
                i++;
                continue;
            }
            var id = bytes[i + 1];
            // SOI, EOI, TEM, a stuffed 0x00 and RST0 to RST7 stand alone with no length field, so
            // only the two marker bytes are skipped.
            if (id == Soi || id == Eoi || id == Tem || id == 0 || (id >= 0xD0 && id <= 0xD7))
            {
                // Markers without a length payload.
                i += 2;
                continue;
            }
            // The length is big-endian and counts its own two bytes but not the marker. For
            // example, 0x00 0x11 is 17.
            var segmentLength = (bytes[i + 2] << 8) | bytes[i + 3];
            // A length below 2 cannot cover itself, so parsing stops and the codec decides.
            if (segmentLength < 2) return true; // malformed segment length — let codec decide
            // C0 to CF are start-of-frame markers, except C4 (Huffman table), C8 (reserved) and CC
            // (arithmetic conditioning).
            var isStartOfFrame = id >= 0xC0 && id <= 0xCF && id != 0xC4 && id != 0xC8 && id != 0xCC;
            if (isStartOfFrame)
            {
                if (i + 8 >= bytes.Length) return true; // truncated SOF, codec handles
                // SOF layout after the length is precision (1 byte), then height (2), then width
                // (2). So height sits at i+5..6 and width at i+7..8.
                var height = (bytes[i + 5] << 8) | bytes[i + 6];
                var width = (bytes[i + 7] << 8) | bytes[i + 8];
                return width > 0 && height > 0 && width <= maxDimension && height <= maxDimension;
            }
            // Skip the marker plus the segment. For example, a segment at i=2 with length 16 moves
            // i to 20.
            i += 2 + segmentLength;
        }
        // No frame header was found before the data ran out, so the bytes are not refused here and
        // the decoder gets the final say.
        return true;
    }
}
