using ZaltaTro.Core.Vpn;

namespace ZaltaTro.App.Vpn;

/// <summary>
/// What "reconnect" means for the WireGuard service tunnel: remove it and install it again from
/// the same .conf, so WireGuard resolves the hub's endpoint hostname afresh.
/// </summary>
public sealed class WireGuardHubTunnelReconnector : IHubTunnelReconnector
{
    private readonly IWireGuardTunnelManager _tunnelManager;
    private readonly Func<(string TunnelName, string ConfPath)> _activeTunnel;

    /// <param name="activeTunnel">The tunnel to reconnect, read at reconnect time.</param>
    public WireGuardHubTunnelReconnector(IWireGuardTunnelManager tunnelManager, Func<(string TunnelName, string ConfPath)> activeTunnel)
    {
        _tunnelManager = tunnelManager;
        _activeTunnel = activeTunnel;
    }

    public async Task ReconnectAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var (tunnelName, confPath) = _activeTunnel();
        // InstallAndStartAsync removes the running tunnel of that name before installing it again.
        await _tunnelManager.InstallAndStartAsync(tunnelName, confPath);
    }
}
