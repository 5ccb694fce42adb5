namespace ZaltaTro.Core.Fleet;

/// <summary>
/// One host on the local network found by a MAC scan.
/// </summary>
public record MacDiscoveryDevice(string Ip, string Mac, string Brand, bool IsAldatec, string State);

/// <summary>
/// Result of a subnet sweep.
/// </summary>
public record MacScanResult(
    int TotalHosts, int AldatecCount, string Subnet, string ScannedAt,
    IReadOnlyList<MacDiscoveryDevice> AldatecDevices, IReadOnlyList<MacDiscoveryDevice> AllDevices);
