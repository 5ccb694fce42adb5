using ZaltaTro.Core.Fleet;

namespace ZaltaTro.SyncAgent.Credentials;

/// <summary>
/// Chooses which stored device credentials are carried in a pair/recovery bundle.
/// Selection is driven solely by LocalPollPlanner.RequiresCredential for the
/// device type.
/// </summary>
public static class SyncAgentCredentialSelector
{
    /// <summary>True iff the planner classifies the device type as carrying a
    /// device credential in the pair bundle.</summary>
    public static bool RequiresCarriedCredential(string deviceType)
    {
        // An unknown device type yields a null plan, which is treated as not carrying a
        // credential.
        var plan = LocalPollPlanner.For(deviceType);
        return plan is not null && plan.RequiresCredential;
    }

    /// <summary>
    /// Build the carried device_credentials list for a pair/recovery bundle: for each
    /// local device id with a stored credential AND whose device_type the planner marks
    /// RequiresCredential, emit (id, username, password).
    ///
    /// <paramref name="deviceTypeById"/> maps local device ids to their device type;
    /// ids without an entry are skipped.
    /// </summary>
    public static IReadOnlyList<SyncAgentDeviceCredential> Select(
        IReadOnlyList<int> localDeviceIds,
        Func<int, ZaltaTro.Core.Auth.DeviceCredential?> loadCredential,
        IReadOnlyDictionary<int, string> deviceTypeById)
    {
        var result = new List<SyncAgentDeviceCredential>();
        // Output keeps the order of localDeviceIds and adds one entry per id that passes.
        // Duplicate ids are emitted twice.
        foreach (var id in localDeviceIds)
        {
            // The loader runs before the type checks, so it is called for every id, including ones
            // that are later skipped.
            var cred = loadCredential(id);
            if (cred is null) continue;
            if (!deviceTypeById.TryGetValue(id, out var dt)) continue;
            // For example, with ids [1,2,3] where 2 has no credential and 3 has a type whose plan
            // is null, only id 1 is returned.
            if (!RequiresCarriedCredential(dt)) continue;
            result.Add(new SyncAgentDeviceCredential(id, cred.Username, cred.Password));
        }
        return result;
    }
}
