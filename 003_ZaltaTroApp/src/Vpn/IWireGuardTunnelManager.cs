namespace ZaltaTro.App.Vpn;

/// <summary>
/// Seam over the WireGuard Windows tunnel service so connection profiles
/// can be imported and connected. Install registers the tunnel and starts
/// it; uninstall removes it.
/// </summary>
public interface IWireGuardTunnelManager
{
    /// <summary>
    /// Registers <paramref name="confPath"/> as a tunnel service named
    /// <paramref name="tunnelName"/> and starts it.
    /// </summary>
    Task InstallAndStartAsync(string tunnelName, string confPath);

    /// <summary>Removes the tunnel service named <paramref name="tunnelName"/>.</summary>
    Task UninstallAsync(string tunnelName);
}
