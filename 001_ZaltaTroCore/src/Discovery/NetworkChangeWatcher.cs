using System.Net.NetworkInformation;

namespace ZaltaTro.Core.Discovery;

/// <summary>
/// Raises NetworkChanged when the host's addresses or network availability change, so discovery
/// can run again on the new network.
/// </summary>
public sealed class NetworkChangeWatcher : INetworkChangeWatcher, IDisposable
{
    public event EventHandler? NetworkChanged;

    public NetworkChangeWatcher()
    {
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e) =>
        NetworkChanged?.Invoke(this, EventArgs.Empty);

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) =>
        NetworkChanged?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
    }
}
