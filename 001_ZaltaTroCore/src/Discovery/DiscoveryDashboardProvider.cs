using ZaltaTro.Core.Sync;

namespace ZaltaTro.Core.Discovery;

/// <summary>
/// Only the reference carried across -- name/ip/mac are here purely to match a synced device back
/// to what was scanned.
/// </summary>
public record ScannedDeviceRef(string? Mac, string Ip, string Name)
{
    /// <summary>
    /// The key a synced device is matched by -- the MAC in upper case with colon separators,
    /// or else the trimmed IP, or null when neither is present.
    /// </summary>
    public string? MatchKey()
    {
        if (!string.IsNullOrWhiteSpace(Mac))
        {
            // Dashes become colons so "aa-bb-cc" and "AA:BB:CC" give the same key; the IP is used
            // only when the MAC is blank.
            return Mac.Trim().ToUpperInvariant().Replace("-", ":");
        }

        if (!string.IsNullOrWhiteSpace(Ip))
        {
            return Ip.Trim();
        }

        return null;
    }
}

public record DiscoveryScanSnapshot(
    DateTimeOffset ScannedAt,
    int? SiteId,
    IReadOnlyList<ScannedDeviceRef> Scanned,
    IReadOnlyList<ScannedDeviceRef> Synced,
    DiscoverySyncOutcome Outcome,
    string? FailureReason);

// repeated: DiscoverySyncGapItem is built from Sync/DiscoverySyncGap.cs, the copy its users take.
