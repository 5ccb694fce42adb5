namespace ZaltaTro.Core.Realtime;

/// <summary>
/// Shared staleness guard for device-control actions.
///
/// When the most recent refresh from the backend failed, the cached device list is the
/// last-known snapshot from before contact started failing, not a fact about the fleet right
/// now. A control-plane action taken against it can land on the wrong device or on one that no
/// longer exists.
/// </summary>
public static class DeviceCacheStaleGate
{
    /// <summary>
    /// Appended to the fleet source label while the last refresh failed and what is on screen
    /// is last-known data.
    /// </summary>
    public const string LastKnownSuffix =
        " (last-known data -- the last refresh from the backend failed; " +
        "this list may be outdated)";

    /// <summary>
    /// Why <paramref name="action"/> must not proceed right now, or null.
    /// </summary>
    /// <param name="cache">
    /// The device cache whose staleness decides the block.
    /// </param>
    /// <param name="action">
    /// Display-ready noun phrase for what the operator tried, read out
    /// inside the block message exactly as given ("Power-cycle camera 47",
    /// "Remote-service on device 12").
    /// </param>
    public static string? BlockReason(IDeviceCache cache, string action)
    {
        // IsStale is read when this is called, so a refresh still running does not lift the block
        // until it succeeds. An IDeviceCache that keeps the interface's IsStale reports false, so
        // it is never blocked.
        if (!cache.IsStale)
            return null;

        // The action text is inserted verbatim. A null action becomes empty text inside the
        // message.
        return
            $"Blocked: {action} would act on last-known device data -- " +
            "the last refresh from the backend failed, so the device list " +
            "on screen is the snapshot taken before contact was lost and " +
            "may no longer match reality. Refresh the device list " +
            "(any successful refresh clears this automatically) and retry.";
    }
}
