using ZaltaTro.Core.Fleet;

namespace ZaltaTro.Core.Discovery;

/// <summary>
/// Joins the discovery window's per-source scan rows into one row per device. Rows of one device
/// share a MAC or an IP address; rows with neither (mDNS / SSDP names) each stay a row of their
/// own. The sources are given in precedence order (ping, ONVIF, mDNS/SSDP, raw ARP, SNMP): the
/// merged row takes its fields from the first row that has them, carries every source flag, and
/// offers the strongest action any of its rows offers (adopt, then register).
/// </summary>
public static class UnifiedDiscoveryMerger
{
    public static IReadOnlyList<UnifiedDeviceRow> Merge(params IReadOnlyList<UnifiedDeviceRow>[] sources)
    {
        var groups = new List<List<UnifiedDeviceRow>>();
        var byMac = new Dictionary<string, List<UnifiedDeviceRow>>(StringComparer.OrdinalIgnoreCase);
        var byIp = new Dictionary<string, List<UnifiedDeviceRow>>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in sources.SelectMany(rows => rows))
        {
            var mac = NormalizeMac(row.Mac);
            var ip = NormalizeIp(row.Ip);
            List<UnifiedDeviceRow>? group = null;
            if (mac is not null) byMac.TryGetValue(mac, out group);
            if (group is null && ip is not null) byIp.TryGetValue(ip, out group);

            if (group is null)
            {
                group = new List<UnifiedDeviceRow>();
                groups.Add(group);
            }
            group.Add(row);
            if (mac is not null) byMac.TryAdd(mac, group);
            if (ip is not null) byIp.TryAdd(ip, group);
        }

        return groups.Select(MergeGroup).ToList();
    }

    /// <summary>
    /// ARP hosts (by MAC, else IP) that no merged row recognised through a source other than the
    /// raw ARP sweep itself.
    /// </summary>
    public static int CountUnrecognizedHosts(IReadOnlyList<ArpEntry> arpEntries, IReadOnlyList<UnifiedDeviceRow> mergedRows)
    {
        var recognizedMacs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var recognizedIps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in mergedRows.Where(r => (r.Sources & ~DiscoverySourceProtocol.RawArp) != DiscoverySourceProtocol.None))
        {
            if (NormalizeMac(row.Mac) is { } mac) recognizedMacs.Add(mac);
            if (NormalizeIp(row.Ip) is { } ip) recognizedIps.Add(ip);
        }

        return arpEntries
            .Where(e => !(NormalizeMac(e.Mac) is { } mac && recognizedMacs.Contains(mac))
                        && !(NormalizeIp(e.Ip) is { } ip && recognizedIps.Contains(ip)))
            .Select(e => NormalizeMac(e.Mac) ?? NormalizeIp(e.Ip))
            .Where(key => key is not null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }

    private static UnifiedDeviceRow MergeGroup(List<UnifiedDeviceRow> rows)
    {
        var first = rows[0];
        if (rows.Count == 1)
            return first;

        var ip = rows.Select(r => NormalizeIp(r.Ip)).FirstOrDefault(address => address is not null);
        var action = rows.Any(r => r.Action == DeviceRowAction.Adopt) ? DeviceRowAction.Adopt
            : rows.Any(r => r.Action == DeviceRowAction.Register) ? DeviceRowAction.Register
            : DeviceRowAction.None;
        return new UnifiedDeviceRow
        {
            Ip = ip!,
            Mac = rows.Select(r => r.Mac).FirstOrDefault(mac => NormalizeMac(mac) is not null),
            // A name that is only the address says nothing more than the IP column does.
            Name = rows.Select(r => r.Name).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n) && n != ip) ?? first.Name,
            Vendor = first.Vendor,
            Status = rows.Select(r => r.Status).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? first.Status,
            Sources = rows.Aggregate(DiscoverySourceProtocol.None, (acc, r) => acc | r.Sources),
            Action = action,
            AdoptPayload = rows.Select(r => r.AdoptPayload).FirstOrDefault(p => p is not null),
            RegisterPayload = rows.Select(r => r.RegisterPayload).FirstOrDefault(p => p is not null),
        };
    }

    private static string? NormalizeMac(string? mac) =>
        string.IsNullOrWhiteSpace(mac) ? null : mac.Trim().ToUpperInvariant().Replace('-', ':');

    // Scan rows without an address carry null or "N/A".
    private static string? NormalizeIp(string? ip) =>
        string.IsNullOrWhiteSpace(ip) || ip == "N/A" ? null : ip.Trim();
}
