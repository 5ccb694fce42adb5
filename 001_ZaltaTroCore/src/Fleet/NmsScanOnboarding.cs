/*
 * Splits the scan devices a user selected into those whose IP matches a known fleet device and
 * those that match none. For each match it builds an SNMP credential write from the scan result
 * plus one shared set of connectivity settings. Known devices are indexed by IP once, then each
 * selected scan device is looked up in that index.
 */
namespace ZaltaTro.Core.Fleet;

/// <summary>Dependency-free planning helpers for the NMS scan onboarding flow.</summary>
public sealed record NmsCredentialSeed(FleetDevice Device, SnmpScanDevice ScanDevice, SnmpCredentialWrite Credential);

public sealed record NmsScanOnboardingPlan(
    IReadOnlyList<NmsCredentialSeed> Matches,
    IReadOnlyList<SnmpScanDevice> Unmatched);

public static class NmsScanOnboarding
{
    public static NmsScanOnboardingPlan BuildPlan(
        IEnumerable<SnmpScanDevice> selectedScanDevices,
        IEnumerable<FleetDevice> knownDevices,
        SnmpConnectivityParams connectivity)
    {
        ArgumentNullException.ThrowIfNull(selectedScanDevices);
        ArgumentNullException.ThrowIfNull(knownDevices);
        ArgumentNullException.ThrowIfNull(connectivity);

        var knownByIp = knownDevices
            .Where(device => !string.IsNullOrWhiteSpace(device.Ip))
            .GroupBy(device => device.Ip, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var matches = new List<NmsCredentialSeed>();
        var unmatched = new List<SnmpScanDevice>();
        foreach (var scanDevice in selectedScanDevices)
        {
            if (!knownByIp.TryGetValue(scanDevice.Ip, out var knownDevice))
            {
                unmatched.Add(scanDevice);
                continue;
            }

            // The version and engine ID come from the scan, and the engine ID falls back to the
            // connectivity context engine ID when the scan has none. The remaining fields come
            // from the connectivity settings.
            matches.Add(new NmsCredentialSeed(
                knownDevice,
                scanDevice,
                new SnmpCredentialWrite(
                    knownDevice.Id,
                    scanDevice.Version,
                    connectivity.CommunityRo,
                    "private",
                    connectivity.V3Username,
                    connectivity.V3AuthProtocol,
                    connectivity.V3AuthPassword,
                    connectivity.V3PrivProtocol,
                    connectivity.V3PrivPassword,
                    connectivity.V3SecurityLevel,
                    scanDevice.EngineId ?? connectivity.V3ContextEngineId,
                    connectivity.Port,
                    300,
                    true)));
        }

        // Both lists keep the order in which the selected scan devices were given.
        return new NmsScanOnboardingPlan(matches, unmatched);
    }
}
