namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Decides whether a device-type group section renders: it is shown only when the
/// fleet summary (device type → count) carries at least one device of one of its
/// trigger types.
/// </summary>
public static class DeviceTypeGroupVisibility
{
    /// <summary>
    /// A type absent from the summary or with count 0 never triggers; no trigger types means
    /// hidden.
    /// </summary>
    public static bool HasAnyDeviceType(
        IReadOnlyDictionary<string, int> summary, params string[] triggerTypes)
        => triggerTypes.Any(t => summary.TryGetValue(t, out var n) && n > 0);
}
