using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ZaltaTro.Core.Discovery;

/// <summary>
/// Reads the operating system's ARP cache: /proc/net/arp on Linux, the output of "arp -a"
/// elsewhere. Incomplete rows (no MAC yet) are left out.
/// </summary>
public sealed partial class ArpCacheReader : IArpCacheReader
{
    private readonly string _procArpPath;

    public ArpCacheReader(string procArpPath = "/proc/net/arp")
    {
        _procArpPath = procArpPath;
    }

    public async Task<IReadOnlyList<ArpEntry>> ReadAsync()
    {
        var text = File.Exists(_procArpPath)
            ? await File.ReadAllTextAsync(_procArpPath)
            : await RunArpAsync();
        return Parse(text);
    }

    /// <summary>
    /// Takes every line holding an IPv4 address followed by a MAC (colon or dash separated), the
    /// shape of both /proc/net/arp and "arp -a"; MACs come back upper case with colons.
    /// </summary>
    internal static IReadOnlyList<ArpEntry> Parse(string text)
    {
        var entries = new List<ArpEntry>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in text.Split('\n'))
        {
            var match = ArpLine().Match(line);
            if (!match.Success)
            {
                continue;
            }
            var mac = match.Groups["mac"].Value.Replace('-', ':').ToUpperInvariant();
            // The all-zero MAC is an incomplete entry, as is the broadcast one.
            if (mac is "00:00:00:00:00:00" or "FF:FF:FF:FF:FF:FF")
            {
                continue;
            }
            var ip = match.Groups["ip"].Value;
            if (seen.Add(ip))
            {
                entries.Add(new ArpEntry(ip, mac));
            }
        }
        return entries;
    }

    private static async Task<string> RunArpAsync()
    {
        using var process = Process.Start(new ProcessStartInfo("arp", "-a")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        }) ?? throw new InvalidOperationException("Could not start arp.");
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return output;
    }

    [GeneratedRegex(@"(?<ip>\b\d{1,3}(?:\.\d{1,3}){3}\b)\D.*?(?<mac>\b[0-9A-Fa-f]{2}(?:[:-][0-9A-Fa-f]{2}){5}\b)")]
    private static partial Regex ArpLine();
}
