using ZaltaTro.Core.Discovery;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Result of <c>ILocalPollSyncService.PushPendingTargetsAsync</c>. Lets the caller distinguish
/// "every pending target was synced" from "this cycle stopped early because the cloud push
/// failed; the rest of this cycle's batch will be retried next cycle".
/// </summary>
public enum LocalPollCloudPushResult
{
    /// <summary>Pushed everything drained this cycle (or nothing was pending).</summary>
    Synced,

    /// <summary>
    /// A remote write hit a cloud-side error, so this cycle stopped and the remaining
    /// targets were deferred.
    /// </summary>
    DeferredCloudUnreachable,
}

/// <summary>Feature guard kept together with the lifecycle behavior.</summary>
public sealed record LocalPollFeatureGuard(string FeatureCode, bool IsEnabled)
{
    /// <summary>
    /// Both guards are enabled by default; a disabled guard reports DisabledMessage.
    /// </summary>
    public static LocalPollFeatureGuard WifiAutoscan { get; } = new("wifi_autoscan", true);
    public static LocalPollFeatureGuard AllLocalDiscovery { get; } = new("local_poll_all", true);
    /// <summary>
    /// For example, a disabled WifiAutoscan guard yields "Local polling disabled by feature guard:
    /// wifi_autoscan.".
    /// </summary>
    public string DisabledMessage => $"Local polling disabled by feature guard: {FeatureCode}.";
}

/// <summary>
/// These defaults are used only when the server gives no online window, and are reported as
/// AssumedDefault: 120 s online and 30 s of cloud lag.
/// </summary>
public record OnlineWindowDefaults(
    int DefaultOnlineSeconds = 120,
    int DefaultCloudLagSeconds = 30);

// Whether the online window came from the server or fell back to OnlineWindowDefaults.
public enum OnlineWindowSource
{
    /// <summary>
    /// The window came from the server's own values.
    /// </summary>
    FromServer,
    /// <summary>
    /// The window fell back to OnlineWindowDefaults.
    /// </summary>
    AssumedDefault,
}
