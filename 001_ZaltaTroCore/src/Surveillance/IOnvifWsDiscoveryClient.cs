namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Results depend on timeout; a longer window collects more replies.
/// </summary>
public interface IOnvifWsDiscoveryClient
{
    /// <summary>
    /// Sends ONVIF WS-Discovery probe and returns responses within a time window.
    /// Must only be used on high-speed on-site LAN (NeverLag).
    /// </summary>
    Task<IReadOnlyList<OnvifDiscoveredDevice>> DiscoverAsync(TimeSpan timeout, CancellationToken cancellationToken = default);
}
