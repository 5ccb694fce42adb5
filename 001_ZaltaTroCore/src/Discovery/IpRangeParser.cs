/*
 * Turns a range expression into a list of dotted-quad host strings: input with '/' is read as
 * CIDR, otherwise input with '-' as a last-octet range, otherwise as one address. CIDR expansion
 * treats the address as a 32-bit integer, masks it to the network base and emits consecutive
 * hosts.
 */
using System.Net;

namespace ZaltaTro.Core.Discovery;

/// <summary>
/// Parses operator-friendly IP range expressions ("192.168.0.0/24" or "192.168.0.1-254") into a
/// fully-expanded host list so SnmpScanner can probe each address individually.
/// </summary>
public static class IpRangeParser
{
    public static IReadOnlyList<string> Parse(string ipRange)
    {
        ipRange = ipRange.Trim();
        if (string.IsNullOrEmpty(ipRange))
        {
            throw new FormatException("IP range is empty.");
        }

        // '/' is tested first, so an input containing both characters takes the CIDR path.
        if (ipRange.Contains('/'))
        {
            return ParseCidr(ipRange);
        }

        if (ipRange.Contains('-'))
        {
            return ParseRange(ipRange);
        }

        // Single IP — validate and return it as a single-element list.
        if (!IPAddress.TryParse(ipRange, out _))
        {
            throw new FormatException($"Invalid IP address: {ipRange}");
        }
        return new[] { ipRange };
    }

    private static IReadOnlyList<string> ParseCidr(string cidr)
    {
        var parts = cidr.Split('/');
        if (parts.Length != 2
            || !IPAddress.TryParse(parts[0], out var baseIp)
            || !int.TryParse(parts[1], out var prefixLen)
            || prefixLen is < 0 or > 32)
        {
            throw new FormatException($"Invalid CIDR: {cidr}");
        }

        var ipBytes = baseIp.GetAddressBytes();
        // Packs the octets big-endian; a first octet of 128 or more makes this int negative, and
        // the uint cast below restores the right value.
        var ipInt = (ipBytes[0] << 24) | (ipBytes[1] << 16) | (ipBytes[2] << 8) | ipBytes[3];
        var hostBits = 32 - prefixLen;
        // 32 host bits need their own case because C# masks int shift counts to five bits, so -1
        // << 32 would stay -1 instead of 0.
        var mask = hostBits == 32 ? 0u : unchecked((uint)(-1 << hostBits));
        var networkBase = (uint)ipInt & mask;
        // Network and broadcast addresses are skipped except for /31 and /32. For /24, 8 host bits
        // give 256 - 2 = 254 hosts starting at base + 1, while /31 yields both of its addresses.
        var hostCount = unchecked((uint)(hostBits <= 1 ? 1 << hostBits : (1 << hostBits) - 2));
        var firstHost = hostBits <= 1 ? networkBase : networkBase + 1;

        var results = new List<string>();
        for (uint h = 0; h < hostCount; h++)
        {
            var hostInt = firstHost + h;
            results.Add($"{(hostInt >> 24) & 255}.{(hostInt >> 16) & 255}.{(hostInt >> 8) & 255}.{hostInt & 255}");
        }
        return results;
    }

    private static IReadOnlyList<string> ParseRange(string range)
    {
        var lastDot = range.LastIndexOf('.');
        if (lastDot < 0)
        {
            throw new FormatException($"Invalid IP range format. Use: 192.168.0.1-254 : {range}");
        }
        var prefix = range.Substring(0, lastDot);
        var suffix = range.Substring(lastDot + 1);
        var parts = suffix.Split('-');

        if (parts.Length != 2
            || !int.TryParse(parts[0], out var start)
            || !int.TryParse(parts[1], out var end)
            || start < 0
            || end > 255
            || start > end)
        {
            throw new FormatException($"Invalid IP range format. Use: 192.168.0.1-254 : {range}");
        }

        var results = new List<string>();
        for (var i = start; i <= end; i++)
        {
            results.Add($"{prefix}.{i}");
        }
        return results;
    }
}
