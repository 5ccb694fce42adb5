using ZaltaTro.Core.Vpn;

namespace ZaltaTro.App.Vpn;

/// <summary>
/// <see cref="IHubTunnelReconnector"/> for the WireGuard tunnel service: a reconnect removes the
/// tunnel service and installs it again from the same config file, so the service resolves the
/// hub's endpoint hostname afresh. The tunnel name and config path are read at reconnect time, so
/// the pair the last install/restore used is the one brought back up.
/// </summary>
public sealed class WireGuardHubTunnelReconnector : IHubTunnelReconnector
{
    private readonly IWireGuardTunnelManager _tunnelManager;
    private readonly Func<(string TunnelName, string ConfPath)> _activeTunnel;

    public WireGuardHubTunnelReconnector(
        IWireGuardTunnelManager tunnelManager,
        Func<(string TunnelName, string ConfPath)> activeTunnel)
    {
        _tunnelManager = tunnelManager;
        _activeTunnel = activeTunnel;
    }

    public async Task ReconnectAsync(CancellationToken ct = default)
    {
        var (tunnelName, confPath) = _activeTunnel();
        ct.ThrowIfCancellationRequested();
        await _tunnelManager.UninstallAsync(tunnelName);
        // Once the old service is gone the tunnel must come back even if the caller gave up
        // meanwhile, so the token is not checked between the two steps.
        await _tunnelManager.InstallAndStartAsync(tunnelName, confPath);
    }
}
