using ZaltaTro.Core.Discovery;

namespace ZaltaTro.Core.Fleet;

public class UnifiedDeviceRow
{
    public string Key { get; init; } = "";

    public required string Name { get; init; }

    public string Ip { get; init; }

    public string Type { get; init; } = "";

    public required string Vendor { get; init; }

    public required string Status { get; init; }

    public int? SiteId { get; init; }

    public string SiteLabel { get; init; } = "";

    public string LastSeenDisplay { get; init; } = "";

    public int? Id { get; init; }

    public bool Pingable { get; init; }

    /// <summary>
    /// Set on scan rows: the MAC when one was resolved, and the protocols that found the device.
    /// </summary>
    public string? Mac { get; init; }

    public DiscoverySourceProtocol Sources { get; init; }

    /// <summary>
    /// Set on scan rows: the action offered for the device, with what the adopt and register
    /// actions work on (the discovery window's own row types).
    /// </summary>
    public DeviceRowAction Action { get; init; }

    public object? AdoptPayload { get; init; }

    public object? RegisterPayload { get; init; }

    /// <summary>
    /// Builds a display row. An empty or null IP shows as "N/A", and the last-seen time is
    /// reformatted for display.
    /// </summary>
    public static UnifiedDeviceRow From(UnifiedDevice d) => new()
    {
        Key = d.Key,
        Name = d.Name,
        Ip = string.IsNullOrEmpty(d.Ip) ? "N/A" : d.Ip,
        Type = d.Type,
        Vendor = d.Vendor,
        Status = d.Status,
        SiteId = d.SiteId,
        SiteLabel = d.SiteLabel,
        LastSeenDisplay = FormatLastSeen(d.LastSeen),
        Id = d.Id,
        Pingable = d.Pingable,
    };

    /// <summary>
    /// Empty input gives "N/A". If the wire time cannot be converted to local time, the raw string
    /// is shown unchanged instead of being dropped.
    /// </summary>
    private static string FormatLastSeen(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return "N/A";
        }
        return DeviceOnline.WireTimeToLocal(raw) is { } local
            ? local.ToString("g")
            : raw;
    }
}
