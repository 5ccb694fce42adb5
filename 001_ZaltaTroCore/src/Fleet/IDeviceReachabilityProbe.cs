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
