namespace ZaltaTro.Core.Gateway;

public interface IVpnClient
{
    Task<IReadOnlyList<VpnProfile>> GetProfilesAsync();
    Task<VpnProfile> CreateProfileAsync(VpnProfileWrite profile);
    Task<VpnProfile> UpdateProfileAsync(int profileId, VpnProfileWrite profile);

    /// <summary>
    /// Active VPN connections visible to the caller.
    /// </summary>
    Task<IReadOnlyList<VpnConnection>> GetConnectionsAsync();
    /// <summary>
    /// VPN connections are keyed by site id, not by profile id.
    /// </summary>
    Task<VpnConnectResult> ConnectAsync(int siteId);
    /// <summary>
    /// Closes the connection for the given site id.
    /// </summary>
    Task DisconnectAsync(int siteId);

    /// <summary>
    /// Periodic VPN-liveness heartbeat for an established connection
    /// (POST /api/v1/vpn/connections/{siteId}/heartbeat).
    /// </summary>
    Task<VpnHeartbeatResult> HeartbeatAsync(int siteId);
}
