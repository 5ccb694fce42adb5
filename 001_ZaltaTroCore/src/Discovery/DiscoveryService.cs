/*
 * Finds devices on the local network by several routes and turns each one into a result record.
 * The ARP path sweeps one or more CIDR ranges and keeps hosts whose MAC passes
 * OuiFilter.IsAldaTecDevice, or every live host in one overload. It then asks the injected CGI
 * probe to identify each host, and the shared ProbeCandidatesAsync runs those probes in parallel
 * under a cap while keeping candidate order. Separate methods cover ONVIF WS-Discovery with an ARP
 * lookup of each device's MAC, combined mDNS and SSDP listening with a coarse device-type label,
 * and an EMS port scan.
 */
using System.Text.Json;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.Core.Discovery;

/// <summary>
/// Ip is null when XAddr isn't an absolute URI with an IPv4 literal host, and Mac stays null when
/// there is no Ip or the ARP lookup yields none.
/// </summary>
public record OnvifProbedDevice(string XAddr, string? Ip, bool IsNvr, string? Mac);

public class DiscoveryService
{
    private IArpSweeper _arpSweeper;
    private IDeviceCgiProbe _cgiProbe;
    private readonly IMdnsDiscoveryClient _mdnsClient;
    private readonly ISsdpDiscoveryClient _ssdpClient;
    private readonly IOnvifWsDiscoveryClient _onvifClient;
    private readonly IEmsProbe _emsProbe;

    // Cap on simultaneous device probes.
    private const int MaxConcurrentProbes = 16;

    /// <summary>
    /// The ARP sweeper and CGI probe are stored as passed; each other client falls back to its
    /// default implementation when null.
    /// </summary>
    public DiscoveryService(IArpSweeper arpSweeper, IDeviceCgiProbe cgiProbe,
        IMdnsDiscoveryClient? mdnsClient = null, ISsdpDiscoveryClient? ssdpClient = null,
        IOnvifWsDiscoveryClient? onvifClient = null, IEmsProbe? emsProbe = null)
    {
        _arpSweeper = arpSweeper;
        _cgiProbe = cgiProbe;
        _mdnsClient = mdnsClient ?? new MdnsDiscoveryClient();
        _ssdpClient = ssdpClient ?? new SsdpDiscoveryClient();
        _onvifClient = onvifClient ?? new OnvifWsDiscoveryClient();
        _emsProbe = emsProbe ?? new DefaultEmsProbe();
    }

    public async Task<IReadOnlyList<ProbedDevice>> DiscoverAsync(string cidr, CancellationToken cancellationToken = default)
    {
        return await DiscoverAsync(new[] { cidr }, cancellationToken);
    }

    /// <summary>
    /// Each ARP entry whose MAC passes the OUI filter is probed; hosts the probe can't identify are
    /// dropped, and the rest keep sweep order.
    /// </summary>
    public async Task<IReadOnlyList<ProbedDevice>> DiscoverAsync(IEnumerable<string> cidrs, CancellationToken cancellationToken = default)
    {
        var arpResults = await _arpSweeper.SweepAsync(cidrs, ArpSweeper.DefaultSweepConcurrency, cancellationToken);
        var candidates = arpResults
            .Where(e => OuiFilter.IsAldaTecDevice(e.Mac))
            .ToList();
        var probed = await ProbeCandidatesAsync(candidates, cancellationToken);
        return probed.Where(d => d != null).Select(d => d!).ToList();
    }

    /// <summary>
    /// Returns an array aligned with candidates, where slot i holds the result for candidates[i] or
    /// null. The gate is taken before each task starts, so the loop waits once 16 probes are in
    /// flight and at most 16 run at once. Each task releases its slot in finally, even when the
    /// probe throws. The token can stop the wait for a slot or the final wait, but the probe calls
    /// themselves get no token.
    /// </summary>
    private async Task<ProbedDevice?[]> ProbeCandidatesAsync(IReadOnlyList<ArpEntry> candidates, CancellationToken cancellationToken)
    {
        var probed = new ProbedDevice?[candidates.Count];
        var gate = new SemaphoreSlim(MaxConcurrentProbes);
        try
        {
            var probes = new List<Task>(candidates.Count);
            for (int i = 0; i < candidates.Count; i++)
            {
                // The for variable is shared across iterations, so it is copied here to make each
                // lambda write its own slot.
                var index = i;
                var candidate = candidates[index];
                await gate.WaitAsync(cancellationToken);
                probes.Add(Task.Run(async () =>
                {
                    try
                    {
                        probed[index] = await _cgiProbe.ProbeAsync(candidate.Ip, candidate.Mac);
                    }
                    finally
                    {
                        gate.Release();
                    }
                }, cancellationToken));
            }
            await Task.WhenAll(probes).WaitAsync(cancellationToken);
        }
        finally
        {
            gate.Dispose();
        }
        return probed;
    }

    public async Task<IReadOnlyList<ProbedDevice>> DiscoverAsync(string cidr, bool includeMacOuiFallback, CancellationToken cancellationToken = default)
    {
        return await DiscoverAsync(new[] { cidr }, includeMacOuiFallback, cancellationToken);
    }

    /// <summary>
    /// Unlike the filtering overload, every OUI candidate appears in the result, in sweep order: a
    /// failed probe becomes a placeholder with empty model, hostname and serial and
    /// IdentifiedByOuiOnly set. For example, three OUI hosts of which one answers give one probed
    /// entry and two placeholders.
    /// </summary>
    public async Task<IReadOnlyList<ProbedDevice>> DiscoverAsync(IEnumerable<string> cidrs, bool includeMacOuiFallback, CancellationToken cancellationToken = default)
    {
        if (!includeMacOuiFallback)
        {
            return await DiscoverAsync(cidrs, cancellationToken);
        }
        var arpResults = await _arpSweeper.SweepAsync(cidrs, ArpSweeper.DefaultSweepConcurrency, cancellationToken);
        var candidates = arpResults.Where(e => OuiFilter.IsAldaTecDevice(e.Mac)).ToList();
        var probed = await ProbeCandidatesAsync(candidates, cancellationToken);
        var results = new List<ProbedDevice>(candidates.Count);
        for (int i = 0; i < candidates.Count; i++)
        {
            var probedDevice = probed[i];
            if (probedDevice != null)
            {
                results.Add(probedDevice);
            }
            else
            {
                var candidate = candidates[i];
                results.Add(new ProbedDevice(
                    Ip: candidate.Ip,
                    Mac: candidate.Mac,
                    Model: "",
                    Hostname: "",
                    Sn: "",
                    ModelIsHostnameFallback: false,
                    IdentifiedByOuiOnly: true));
            }
        }
        return results;
    }

    /// <summary>
    /// A call with only cidrs and a bool binds here rather than to the includeMacOuiFallback
    /// overload, because C# prefers the candidate that needs no default arguments. Every ARP entry
    /// is probed, one at a time and with no cancellation token.
    /// </summary>
    public async Task<IReadOnlyList<ProbedDevice>> DiscoverAsync(IEnumerable<string> cidrs, bool probeUnknownOui)
    {
        if (!probeUnknownOui)
        {
            return await DiscoverAsync(cidrs);
        }

        // Probe order: recognized OUI devices first, then all other live hosts.
        var arpResults = await _arpSweeper.SweepAsync(cidrs, ArpSweeper.DefaultSweepConcurrency, default);
        // Both queries are lazy over arpResults, so each filter runs as Concat enumerates it.
        var ouiDevices = arpResults.Where(e => OuiFilter.IsAldaTecDevice(e.Mac));
        var otherLive = arpResults.Where(e => !OuiFilter.IsAldaTecDevice(e.Mac));
        var results = new List<ProbedDevice>();
        foreach (var entry in ouiDevices.Concat(otherLive))
        {
            var probed = await _cgiProbe.ProbeAsync(entry.Ip, entry.Mac);
            if (probed != null)
            {
                results.Add(probed);
            }
        }
        return results;
    }

    /// <summary>
    /// Returns the raw sweep, with no OUI filtering and no probing.
    /// </summary>
    public async Task<IReadOnlyList<ArpEntry>> DiscoverAllAsync(string cidr, CancellationToken cancellationToken = default)
    {
        return await _arpSweeper.SweepAsync(cidr, ArpSweeper.DefaultSweepConcurrency, cancellationToken);
    }

    public async Task<IReadOnlyList<ArpEntry>> DiscoverAllAsync(IEnumerable<string> cidrs, CancellationToken cancellationToken = default)
    {
        return await _arpSweeper.SweepAsync(cidrs, ArpSweeper.DefaultSweepConcurrency, cancellationToken);
    }

    public async Task<string?> ResolveMacForIpAsync(string ip)
    {
        return await _arpSweeper.ResolveMacAsync(ip);
    }

    public async Task<IReadOnlyList<OnvifProbedDevice>> DiscoverOnvifAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        var discovered = await _onvifClient.DiscoverAsync(timeout, cancellationToken);
        var results = new List<OnvifProbedDevice>(discovered.Count);
        foreach (var device in discovered)
        {
            var ip = ParseXAddrIp(device.XAddr);

            string? mac = null;
            if (ip is not null)
            {
                // Socket and argument errors from the lookup only leave the MAC null; any other
                // exception ends the whole ONVIF discovery.
                try
                {
                    mac = await _arpSweeper.ResolveMacAsync(ip);
                }
                catch (Exception ex) when (
                    ex is System.Net.Sockets.SocketException or
                    ArgumentException)
                {
                }
            }

            results.Add(new OnvifProbedDevice(
                XAddr: device.XAddr,
                Ip: ip,
                IsNvr: device.IsNvr,
                Mac: mac));
        }
        return results;
    }

    internal static string? ParseXAddrIp(string xAddr)
    {
        if (!Uri.TryCreate(xAddr, UriKind.Absolute, out var uri))
        {
            return null;
        }
        if (!System.Net.IPAddress.TryParse(uri.Host, out var ipAddress) || ipAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return null;
        }
        return uri.Host;
    }

    public async Task<IReadOnlyList<GenericDiscoveredDevice>> DiscoverGenericAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // Both listeners start before either is awaited, so they share one timeout window. If
        // either faults, WhenAll rethrows and nothing is returned; reading Result afterwards
        // doesn't block because both tasks have finished.
        var mdnsTask = _mdnsClient.DiscoverAsync(timeout, cancellationToken);
        var ssdpTask = _ssdpClient.DiscoverAsync(timeout, cancellationToken);

        await Task.WhenAll(mdnsTask, ssdpTask);

        var results = new List<GenericDiscoveredDevice>();

        // mDNS entries come first, then SSDP ones, each mapped to a coarse type label.
        results.AddRange(mdnsTask.Result.Select(d => new GenericDiscoveredDevice(
            Source: "mdns",
            DeviceType: ClassifyMdnsServiceType(d.ServiceType),
            Name: d.ServiceInstance,
            Detail: d.ServiceType)));

        results.AddRange(ssdpTask.Result.Select(d => new GenericDiscoveredDevice(
            Source: "ssdp",
            DeviceType: ClassifySsdpSearchTarget(d.SearchTarget),
            Name: d.Location,
            Detail: d.Server)));

        return results;
    }

    public async Task<IReadOnlyList<EmsDiscoveredDevice>> DiscoverEmsAsync(
        int port = 38880,
        int timeoutMs = 300,
        CancellationToken cancellationToken = default)
    {
        // The same port is passed to the scan and stamped onto every returned host.
        var hosts = await _emsProbe.ScanAsync(port, timeoutMs, cancellationToken);
        return hosts.Select(h => new EmsDiscoveredDevice(h, port)).ToList();
    }

    /// <summary>
    /// This is an exact, case-sensitive match on the full service type; for example,
    /// _smb._tcp.local maps to nas and anything unlisted maps to generic.
    /// </summary>
    private static string ClassifyMdnsServiceType(string serviceType) => serviceType switch
    {
        "_ipp._tcp.local" or "_printer._tcp.local" => "printer",
        "_smb._tcp.local" or "_afpovertcp._tcp.local" => "nas",
        _ => "generic",
    };

    /// <summary>
    /// Case-insensitive substring checks run in a fixed order and the first hit wins:
    /// urn:schemas-upnp-org:device:MediaServer:1 gives nas, and a target containing both Printer
    /// and MediaServer gives printer.
    /// </summary>
    private static string ClassifySsdpSearchTarget(string searchTarget)
    {
        if (searchTarget.Contains("Printer", StringComparison.OrdinalIgnoreCase)) return "printer";
        if (searchTarget.Contains("MediaServer", StringComparison.OrdinalIgnoreCase)) return "nas";
        if (searchTarget.Contains("MediaRenderer", StringComparison.OrdinalIgnoreCase)) return "media_renderer";
        return "generic";
    }
}
