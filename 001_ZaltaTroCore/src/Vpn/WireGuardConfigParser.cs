namespace ZaltaTro.Core.Vpn;

/// <summary>
/// Helpers for reading the [Interface]/[Peer] config the cloud generates.
/// </summary>
public static class WireGuardConfigParser
{
    /// <summary>
    /// Returns the host part of the config's "Endpoint = host:port" line, or null if absent.
    /// </summary>
    public static string? TryGetEndpointHost(string confText)
    {
        // Splitting on '\n' alone leaves any '\r' at line ends, which the Trim below removes, so
        // CRLF and LF configs read the same.
        foreach (var rawLine in confText.Split('\n'))
        {
            var line = rawLine.Trim();
            // Case-insensitive prefix match, so any key starting with "Endpoint" matches too; the
            // first line that yields a non-empty value wins.
            if (!line.StartsWith("Endpoint", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var eq = line.IndexOf('=');
            if (eq < 0)
            {
                continue;
            }
            var value = line[(eq + 1)..].Trim();
            if (value.Length == 0)
            {
                continue;
            }
            // LastIndexOf keeps a colon inside the host: "[fd00::1]:51820" gives "[fd00::1]" with
            // brackets kept, and "vpn.example:51820" gives "vpn.example".
            var colon = value.LastIndexOf(':');
            // A value with no colon is taken whole as the host.
            return colon < 0 ? value : value[..colon];
        }
        return null;
    }
}
