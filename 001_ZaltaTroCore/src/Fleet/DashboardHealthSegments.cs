using ZaltaTro.Core.Config;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// The composite "where is the fleet degraded?" <see cref="DashboardHealthSegment"/>
/// model. Two segment sets are COMPOSED, never flattened:
/// <list type="number">
///   <item><description>CURATED builtin groups, fixed order and fixed label, each carrying
///   the union of one or more device-type keys. A group is always present; an absent
///   group is a <c>0 of 0</c>, not a hidden card, so a small topology reads as an
///   honest "no APs at this site" rather than a missing tile.</description></item>
///   <item><description>RESIDUAL rows, one per device type that is NOT swallowed by any
///   curated group, in descending-count order with case-insensitive type-key ties. These
///   carry the stored type string as their key and the short label from
///   <see cref="DeviceTypeLabel.Friendly(string)"/>, so an unrecognized type still
///   appears as its own row instead of being silently merged into a neighbouring
///   bucket.</description></item>
/// </list>
/// The caller passes projections for the device type and online state, so any surface
/// can use this classifier without depending on a particular view model.
/// </summary>
public static class DashboardHealthSegments
{
    /// <summary>
    /// The builtin curated groups. "WiFi AP" counts exactly one classified type
    /// (<c>wifi_ap</c>); "Camera" UNIONS the three camera variants
    /// (<c>camera_xai</c> + <c>camera_older</c> + <c>camera</c>) because operators
    /// think of all of them as cameras.
    /// </summary>
    public static readonly IReadOnlyList<DashboardHealthCuratedGroup> DefaultCuratedGroups =
    [
        new("ap", "WiFi AP", ["wifi_ap"]),
        new("nvr", "NVR", ["nvr"]),
        new("camera", "Camera", ["camera_xai", "camera_older", "camera"]),
        // The Switch group also counts `cgi_switch` devices; without it they would
        // render as a separate residual tile below the curated groups.
        new("switch", "Switch", ["switch", "cgi_switch"]),
        // Router and wireless-controller groups keep those types in the curated
        // set instead of the residual tail of this segment list.
        new("router", "Router", ["router"]),
        new("controller", "Wireless Controller", ["wireless_controller"])
    ];

    /// <summary>
    /// Devices are grouped once by type, then read twice: the curated groups come first in their
    /// given order, then the residual types.
    /// </summary>
    public static IReadOnlyList<DashboardHealthSegment> Build<T>(
        IReadOnlyList<T> devices,
        Func<T, string> deviceType,
        Func<T, bool> isOnline,
        IReadOnlyList<DashboardHealthCuratedGroup>? curated = null)
    {
        curated ??= DefaultCuratedGroups;

        // Matching ignores case, so "WiFi_AP" and "wifi_ap" share one bucket and a curated key
        // matches stored strings of either case.
        var byType = new Dictionary<string, List<T>>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in devices)
        {
            var type = deviceType(device);
            // A null, empty or whitespace type is grouped as "unknown"; it shows as a residual row
            // unless a curated group lists that key.
            var key = string.IsNullOrWhiteSpace(type) ? "unknown" : type;
            if (!byType.TryGetValue(key, out var bucket))
            {
                bucket = [];
                byType[key] = bucket;
            }
            bucket.Add(device);
        }

        // Types listed by any curated group never get a residual row, even when a group holds no
        // devices.
        var covered = new HashSet<string>(
            curated.SelectMany(g => g.Types), StringComparer.OrdinalIgnoreCase);
        // Capacity is the upper bound: every curated group plus every distinct type if none is
        // covered.
        var segments = new List<DashboardHealthSegment>(curated.Count + byType.Count);

        // Curated first, in their declaration order, ALWAYS present: an empty group
        // is still shown so its absence is an observed fact rather than a hidden
        // segment.
        foreach (var group in curated)
        {
            // A type listed by two curated groups is counted in both. A listed type with no
            // devices adds nothing, so the group can be 0 of 0.
            var members = group.Types.Where(byType.ContainsKey)
                .SelectMany(type => byType[type]).ToList();
            var online = members.Count(isOnline);
            // The last argument is false for curated rows and true for residual rows, telling the
            // two sets apart.
            segments.Add(new DashboardHealthSegment(group.Key, group.Label, members.Count, online, false));
        }

        // Then every type NOT covered by a curated group, each keyed BY ITS TYPE
        // STRING, so the operator sees the actual type as its own segment.
        foreach (var type in byType.Keys
                     .Where(t => !covered.Contains(t))
                     .OrderByDescending(t => byType[t].Count)
                     .ThenBy(t => t, StringComparer.OrdinalIgnoreCase))
        {
            var bucket = byType[type];
            var online = bucket.Count(isOnline);
            // The row key stays the stored type string; only the label is shortened.
            var label = DeviceTypeLabel.Friendly(type);
            segments.Add(new DashboardHealthSegment(type, label, bucket.Count, online, true));
        }

        return segments;
    }
}
