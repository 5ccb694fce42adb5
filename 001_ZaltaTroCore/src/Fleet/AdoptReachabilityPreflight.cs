namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Split of an adopt batch: what to post, what the probe blocked (already in the per-device result
/// shape) and which sent MACs could not be verified.
/// </summary>
public sealed record AdoptReachabilityPlan(
    IReadOnlyList<ReportDeviceRequest> ToSend,
    IReadOnlyList<ReportDeviceResult> Blocked,
    IReadOnlySet<string> UnverifiedMacs);

/// <summary>
/// Probes every adopt target before anything is posted. Only a definite Unreachable verdict blocks
/// a device; an Indeterminate one (a VPN tunnel, a timeout) is still sent and marked unverified.
/// </summary>
public static class AdoptReachabilityPreflight
{
    public static async Task<AdoptReachabilityPlan> PlanAsync(
        IReadOnlyList<ReportDeviceRequest> devices,
        IDeviceReachabilityProbe probe,
        int timeoutMs)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(probe);

        // All targets are probed at once, each under its own time limit.
        var verdicts = await Task.WhenAll(devices.Select(async device =>
        {
            using var timeout = new CancellationTokenSource(timeoutMs);
            return await probe.ProbeAsync(device.Ip, timeout.Token);
        }));

        var toSend = new List<ReportDeviceRequest>();
        var blocked = new List<ReportDeviceResult>();
        var unverified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < devices.Count; i++)
        {
            var device = devices[i];
            var verdict = verdicts[i];
            switch (verdict.Verdict)
            {
                case ReachabilityVerdict.Unreachable:
                    blocked.Add(new ReportDeviceResult(
                        DeviceId: null,
                        Mac: device.Mac,
                        Name: device.Name,
                        DeviceType: null,
                        Model: null,
                        PendingXadminApproval: false,
                        SkipReason: verdict.Detail is null
                            ? verdict.OfflineReasonCode
                            : $"{verdict.OfflineReasonCode}: {verdict.Detail}"));
                    break;
                case ReachabilityVerdict.Indeterminate:
                    toSend.Add(device);
                    unverified.Add(device.Mac);
                    break;
                default:
                    toSend.Add(device);
                    break;
            }
        }
        return new AdoptReachabilityPlan(toSend, blocked, unverified);
    }
}
