namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Decides which of this main's locally stored SNMP credentials are eligible for
/// the sync-agent credential export.
///
/// <para>A credential is exported ONLY when its device is known and
/// <see cref="LocalPollPlanner"/> yields a local poll plan for it. Devices without
/// such a plan poll through a different path, so their credentials are not shipped
/// to the site agent.</para>
/// </summary>
public static class SyncAgentCredentialExport
{
    /// <summary>
    /// The device ids whose locally stored SNMP credentials should be staged for
    /// export, given a device inventory. Keeps only credentials whose device exists
    /// in <paramref name="inventory"/> and passes <see cref="LocalPollPlanner.For"/>
    /// (a non-null local poll plan). Order-preserving first-seen dedup.
    /// </summary>
    public static IReadOnlyList<int> SelectExportableDeviceIds(
        IEnumerable<int> localCredentialDeviceIds,
        IReadOnlyList<FleetDevice> inventory)
    {
        ArgumentNullException.ThrowIfNull(localCredentialDeviceIds);
        ArgumentNullException.ThrowIfNull(inventory);

        // When the inventory repeats an id, the first row is kept, matching the first-seen rule
        // used for credentials.
        var byId = new Dictionary<int, FleetDevice>();
        foreach (var device in inventory)
        {
            if (!byId.ContainsKey(device.Id))
            {
                byId[device.Id] = device;
            }
        }

        var seen = new HashSet<int>();
        var selected = new List<int>();
        foreach (var deviceId in localCredentialDeviceIds)
        {
            // A repeated credential id is skipped even if its first occurrence was rejected, so
            // each id is evaluated once.
            if (!seen.Add(deviceId))
            {
                continue;
            }

            if (!byId.TryGetValue(deviceId, out var device))
            {
                // No inventory row for this credential — do not export it blind.
                continue;
            }

            // Only the device type is consulted; other fields of the inventory row do not affect
            // eligibility.
            if (LocalPollPlanner.For(device.DeviceType) is not null)
            {
                selected.Add(deviceId);
            }
        }

        return selected;
    }
}
