namespace ZaltaTro.Core.Vpn;

/// <summary>
/// Injectable seam for re-evaluating the VPN tunnel bring-up to the hub.
/// </summary>
public interface IHubTunnelReconnector
{
    /// <summary>
    /// The token is optional, so callers without cancellation can use the default.
    /// </summary>
    Task ReconnectAsync(CancellationToken ct = default);
}
