namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Three-way outcome of a local TCP probe. An inconclusive probe is kept apart
/// from an unreachable one so it is never classified OFFLINE.
/// </summary>
public enum ReachabilityVerdict
{
    /// <summary>Connect succeeded, or was actively refused (host exists, port closed).</summary>
    Reachable,

    /// <summary>Explicit No-Route / NetworkUnreachable / HostUnreachable. The one
    /// verdict that can yield an actionable OFFLINE.</summary>
    Unreachable,

    /// <summary>Timed out, or a socket-layer error that says nothing about the host.
    /// Never yields OFFLINE.</summary>
    Indeterminate,
}

/// <summary>
/// Result of <see cref="IDeviceReachabilityProbe"/>.
/// </summary>
public readonly record struct ReachabilityResult(
    ReachabilityVerdict Verdict,
    string? OfflineReasonCode,
    string? Detail)
{
    /// <summary>
    /// Reachable and Indeterminate never carry a reason code; only Unreachable does.
    /// </summary>
    public static ReachabilityResult Reachable(string? detail = null) =>
        new(ReachabilityVerdict.Reachable, null, detail);

    /// <summary>
    /// The probe always passes "NO_ROUTE" here, so consumers can switch on that code.
    /// </summary>
    public static ReachabilityResult Unreachable(string offlineReasonCode, string? detail = null) =>
        new(ReachabilityVerdict.Unreachable, offlineReasonCode, detail);

    public static ReachabilityResult Indeterminate(string? detail = null) =>
        new(ReachabilityVerdict.Indeterminate, null, detail);
}
