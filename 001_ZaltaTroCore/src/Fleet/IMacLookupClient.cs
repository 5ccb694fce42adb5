namespace ZaltaTro.Core.Fleet;

public interface IMacLookupClient
{
    /// <summary>
    /// GET /api/v1/mac-lookup?mac. Looks up a previously-discovered device by MAC; a lookup
    /// that found nothing has <see cref="MacLookupResult.Found"/> = false.
    /// </summary>
    Task<MacLookupResult> LookupAsync(string mac);

    /// <summary>
    /// POST /api/v1/mac-lookup/scan. Reads the server's own ARP table; <paramref name="sweep"/>
    /// additionally pings every host in the server's subnets first.
    /// </summary>
    Task<MacScanResult> ScanAsync(bool sweep = false);

    /// <summary>
    /// POST /api/v1/mac-lookup/discover: ARP sweep against the server's local subnets,
    /// correlated by MAC against Hub-known topology.
    /// </summary>
    Task<NetworkDiscoveryResult> DiscoverAsync();

    /// <summary>
    /// POST /api/v1/devices: registers a device at a site.
    /// </summary>
    Task AddDeviceAsync(MacLookupAddDeviceRequest request);

    /// <summary>
    /// POST /api/v1/network/topology/demand-refresh: requests an out-of-band topology refresh.
    /// </summary>
    Task RefreshTopologyAsync();
}
