namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Reachability probe for the LAN discovery layer, with an explicit Indeterminate verdict.
/// </summary>
public interface IDeviceReachabilityProbe
{
    /// <summary>
    /// Implementations should return Indeterminate rather than Unreachable when the path could not
    /// be measured.
    /// </summary>
    Task<ReachabilityResult> ProbeAsync(string ip, CancellationToken cancellationToken);
}

/// <summary>
/// Indeterminate must not be read as Unreachable, because a tunnel can hide a live device.
/// </summary>
public enum ReachabilityVerdict
{
    /// <summary>At least one successful attempt.</summary>
    Reachable,
    /// <summary>No attempt succeeded and every failure was a definite destination-side answer.</summary>
    Unreachable,
    /// <summary>The path could not be measured (often a VPN tunnel).</summary>
    Indeterminate,
}
