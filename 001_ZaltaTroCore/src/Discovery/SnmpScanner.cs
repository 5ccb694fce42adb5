using ZaltaTro.Core.Fleet;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace ZaltaTro.Core.Discovery;

/// <summary>
/// Parallel SNMP v2c/v3 reachability scan over an arbitrary IP range. For each IP in range we issue
/// a SNMPv2-MIB sysName GET and report devices that respond.
///
/// Per-IP probe is a single SNMP GET with a short timeout; probes run in batches of
/// <see cref="BatchSize"/> to avoid flooding the network segment. Range is capped at 256 IPs to keep
/// the scan bounded — larger subnets must be split and run repeatedly.
/// </summary>
public static class SnmpScanner
{
    private const int BatchSize = 20; // concurrent probes per round

    // SNMPv2-MIB::sysName — queried per IP during scan.
    private static readonly ObjectIdentifier SysNameOid = new("1.3.6.1.2.1.1.5.0");
    private static readonly ObjectIdentifier SysDescrOid = new("1.3.6.1.2.1.1.1.0");
    private static readonly ObjectIdentifier SysObjectIdOid = new("1.3.6.1.2.1.1.2.0");
    private static readonly ObjectIdentifier SysUpTimeOid = new("1.3.6.1.2.1.1.3.0");
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Scans the given IP range for SNMP-responsive devices using the given credentials. Each host is
    /// probed with a v2c community GET. If it answers and v3 credentials are on file we do an
    /// engine-ID discovery and repeat the GET with v3 USM to confirm v3 support.
    /// </summary>
    public static async Task<SnmpScanResult> ScanAsync(
        string ipRange,
        SnmpConnectivityParams connectivity,
        CancellationToken cancellationToken = default)
    {
        // CIDR ranges are sized before expansion so oversized subnets are rejected up front.
        if (TryGetCidrHostCount(ipRange, out var cidrHosts) && cidrHosts > 256)
        {
            // A /16 gives 65534 hosts and is refused here without building that list; non-CIDR
            // input falls through to the count check after parsing.
            return SnmpScanResult.Empty(
                $"Too many IPs ({cidrHosts}). Max 256 per scan.");
        }

        IReadOnlyList<string> ips;
        try
        {
            ips = IpRangeParser.Parse(ipRange);
        }
        catch (FormatException fmt)
        {
            return SnmpScanResult.Empty(fmt.Message);
        }

        // Cap to avoid pathological 65k+ ranges.
        if (ips.Count > 256)
        {
            // Catches dash ranges and anything the CIDR pre-check did not size, for example a /23
            // of 510 hosts.
            return SnmpScanResult.Empty(
                $"Too many IPs ({ips.Count}). Max 256 per scan.");
        }

        var results = new List<SnmpScanDevice>();
        // Batches run one after another, so at most BatchSize probes are in flight at once; 256
        // hosts take 13 rounds (12 full and one of 16), each as slow as its slowest probe, up to
        // about 3 s.
        for (var i = 0; i < ips.Count; i += BatchSize)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var chunk = ips.Skip(i).Take(BatchSize);
            var probes = chunk.Select(ip => ProbeIpAsync(ip, connectivity, cancellationToken));
            var batch = await Task.WhenAll(probes);
            // Silent hosts come back as null and are dropped here, so DevicesFound counts only
            // responders and can be smaller than IpsProbed.
            results.AddRange(batch.Where(d => d is not null)!);
        }

        return new SnmpScanResult(
            Scanned: ips.Count,
            Found: results.Count,
            Devices: results,
            Success: true,
            ErrorMessage: null);
    }

    /// <summary>
    /// Probes a single IP for SNMP reachability. Hosts that respond with a sysName become
    /// SnmpScanDevice; silent hosts return null.
    /// </summary>
    private static async Task<SnmpScanDevice?> ProbeIpAsync(
        string ip,
        SnmpConnectivityParams connectivity,
        CancellationToken cancellationToken)
    {
        try
        {
            var endpoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ip), connectivity.Port);

            // v2c first; a host that does not answer it is treated as silent.
            var v2Result = await TryGetSysNameV2Async(endpoint, connectivity.CommunityRo, cancellationToken);
            if (!v2Result.HasValue)
            {
                return null;
            }

            var sysName = v2Result.Value.SysName;
            // A device that answers v2c is always reported, at least as "v2c"; a failed v3
            // confirmation never removes it.
            string? version = "v2c";
            string? engineId = null;
            if (!string.IsNullOrEmpty(connectivity.V3Username))
            {
                try
                {
                    var discoveredEngineId = await DiscoverEngineIdAsync(
                        endpoint, cancellationToken);
                    var v3Ok = discoveredEngineId is not null;
                    if (v3Ok)
                    {
                        // Engine ID responsive — re-run the GET with USM V3.
                        v3Ok = await TryGetSysNameV3Async(endpoint, connectivity, discoveredEngineId!, cancellationToken);
                    }
                    if (v3Ok)
                    {
                        version = "v3";
                        // Engine ID is reported as uppercase hex, and only when the v3 GET
                        // succeeded.
                        engineId = Convert.ToHexString(discoveredEngineId!.GetRaw());
                    }
                }
                catch
                {
                    // v3 confirmation is best-effort — an unanswered probe is normal and not an error.
                }
            }

            return new SnmpScanDevice(ip, sysName, version, engineId);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Unreachable / refused / parse error / SNMP timeout — treat as silent host.
            return null;
        }
    }

    /// <summary>
    /// v2c community GET against SNMPv2-MIB::sysName with the supplied community string. Used as
    /// the cheapest probe. Returns null when the host does not answer.
    /// </summary>
    private static async Task<(string? SysName, bool Ok)?> TryGetSysNameV2Async(
        System.Net.IPEndPoint endpoint,
        string community,
        CancellationToken cancellationToken)
    {
        try
        {
            var variables = new List<Variable> { new(SysNameOid) };

            // Messenger.Get blocks, so it runs on the thread pool; the token only stops the task
            // from starting and does not cut short a send already in progress.
            var response = await Task.Run(
                () => Messenger.Get(VersionCode.V2, endpoint, new OctetString(community), variables, (int)ProbeTimeout.TotalMilliseconds),
                cancellationToken);

            // An empty variable list still counts as a reply, giving a device with a null sysName.
            var sysName = response.Count > 0 ? response[0].Data.ToString() : null;
            // The nullable tuple keeps "no answer" (null) apart from "answered without a name"
            // (SysName null, Ok true).
            return (sysName, Ok: true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return null;
        }
        catch (TimeoutException)
        {
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Per-IP detail probe. Returns null for unreachable / non-responding hosts; otherwise a small
    /// bag of useful metadata.
    /// </summary>
    public static async Task<SnmpBasicInfo?> TryGetBasicInfoAsync(
        string ip,
        SnmpConnectivityParams connectivity,
        CancellationToken cancellationToken = default)
    {
        System.Net.IPEndPoint endpoint;
        try
        {
            endpoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ip), connectivity.Port);
        }
        catch (FormatException)
        {
            return null;
        }

        // With a v3 username set, this takes the v3 path only; a host that speaks only v2c returns
        // null here.
        if (!string.IsNullOrEmpty(connectivity.V3Username))
        {
            var v3 = await TryGetBasicInfoV3Async(endpoint, connectivity, cancellationToken);
            if (v3 is not null) return v3;
            // v3 failed and there is no v2c fallback when v3 is configured.
            return null;
        }

        return await TryGetBasicInfoV2Async(endpoint, connectivity.CommunityRo, cancellationToken);
    }

    private static async Task<SnmpBasicInfo?> TryGetBasicInfoV2Async(
        System.Net.IPEndPoint endpoint,
        string community,
        CancellationToken cancellationToken)
    {
        try
        {
            var variables = new List<Variable>
            {
                new(SysDescrOid),
                new(SysObjectIdOid),
                new(SysUpTimeOid),
                new(SysNameOid),
            };

            var response = await Task.Run(
                () => Messenger.Get(VersionCode.V2, endpoint, new OctetString(community), variables, (int)ProbeTimeout.TotalMilliseconds),
                cancellationToken);

            return ToBasicInfo(response);
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            return null;
        }
    }

    private static async Task<SnmpBasicInfo?> TryGetBasicInfoV3Async(
        System.Net.IPEndPoint endpoint,
        SnmpConnectivityParams connectivity,
        CancellationToken cancellationToken)
    {
        try
        {
            var engineId = await DiscoverEngineIdAsync(endpoint, cancellationToken);
            if (engineId is null) return null;

            var privacy = BuildPrivacyProvider(connectivity);
            // The GET is built from this new discovery report, so the engine ID read above serves
            // only as a check that the host answers.
            var discovery = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu);
            var report = await Task.Run(
                () => discovery.GetResponse((int)ProbeTimeout.TotalMilliseconds, endpoint),
                cancellationToken);

            var variables = new List<Variable>
            {
                new(SysDescrOid),
                new(SysObjectIdOid),
                new(SysUpTimeOid),
                new(SysNameOid),
            };
            var request = new GetRequestMessage(
                VersionCode.V3,
                Messenger.NextMessageId,
                Messenger.NextRequestId,
                new OctetString(connectivity.V3Username ?? string.Empty),
                variables,
                privacy,
                Messenger.MaxMessageSize,
                report);
            var response = await Task.Run(
                () => request.GetResponse((int)ProbeTimeout.TotalMilliseconds, endpoint),
                cancellationToken);

            // A nonzero SNMP error status, such as a failed auth, counts as no answer.
            if (response.Pdu().ErrorStatus.ToInt32() != 0) return null;
            return ToBasicInfo(response.Pdu().Variables);
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            return null;
        }
    }

    private static SnmpBasicInfo? ToBasicInfo(IList<Variable> variables)
    {
        // The order is fixed by the request list: descr, objectId, upTime, name. Fewer than four
        // bindings cannot be mapped.
        if (variables.Count < 4) return null;
        return new SnmpBasicInfo(
            SysDescr: variables[0].Data?.ToString(),
            SysObjectId: variables[1].Data?.ToString(),
            SysUpTime: variables[2].Data?.ToString(),
            SysName: variables[3].Data?.ToString());
    }

    private static async Task<OctetString?> DiscoverEngineIdAsync(
        System.Net.IPEndPoint endpoint,
        CancellationToken cancellationToken)
    {
        try
        {
            var discovery = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu);
            var report = await Task.Run(
                () => discovery.GetResponse((int)ProbeTimeout.TotalMilliseconds, endpoint),
                cancellationToken);
            // Any failure, cancellation included, yields null here, so the callers see "no v3" and
            // not an exception.
            return report.Parameters.EngineId;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true only when the v3 GET gets a reply whose error status is zero; timeouts and auth
    /// failures give false.
    /// </summary>
    private static async Task<bool> TryGetSysNameV3Async(
        System.Net.IPEndPoint endpoint,
        SnmpConnectivityParams connectivity,
        OctetString engineId,
        CancellationToken cancellationToken)
    {
        try
        {
            var privacy = BuildPrivacyProvider(connectivity);

            var discovery = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu);
            var report = await Task.Run(
                () => discovery.GetResponse((int)ProbeTimeout.TotalMilliseconds, endpoint),
                cancellationToken);

            var variables = new List<Variable> { new(SysNameOid) };

            var request = new GetRequestMessage(
                VersionCode.V3,
                Messenger.NextMessageId,
                Messenger.NextRequestId,
                new OctetString(connectivity.V3Username ?? string.Empty),
                variables,
                privacy,
                Messenger.MaxMessageSize,
                report);

            var response = await Task.Run(
                () => request.GetResponse((int)ProbeTimeout.TotalMilliseconds, endpoint),
                cancellationToken);

            return response.Pdu().ErrorStatus.ToInt32() == 0;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryGetCidrHostCount(string ipRange, out long hostCount)
    {
        hostCount = 0;
        var parts = ipRange?.Trim().Split('/');
        if (parts is null
            || parts.Length != 2
            || !System.Net.IPAddress.TryParse(parts[0], out _)
            || !int.TryParse(parts[1], out var prefixLen)
            || prefixLen is < 0 or > 32)
        {
            return false;
        }

        var hostBits = 32 - prefixLen;
        // Matches IpRangeParser: /31 gives 2 and /32 gives 1 with no addresses dropped; for /24
        // the network and broadcast addresses are dropped, giving 254.
        hostCount = hostBits <= 1 ? 1L << hostBits : (1L << hostBits) - 2;
        return true;
    }

    private static IPrivacyProvider BuildPrivacyProvider(SnmpConnectivityParams connectivity)
    {
        // An unknown or missing auth protocol falls back to no authentication and not to an error.
        IAuthenticationProvider auth = connectivity.V3AuthProtocol?.ToUpperInvariant() switch
        {
            "SHA" => new SHA1AuthenticationProvider(new OctetString(connectivity.V3AuthPassword ?? string.Empty)),
            "MD5" => new MD5AuthenticationProvider(new OctetString(connectivity.V3AuthPassword ?? string.Empty)),
            _ => DefaultAuthenticationProvider.Instance,
        };

        // Without a privacy password the message is not encrypted, whatever privacy protocol is
        // named.
        if (string.IsNullOrEmpty(connectivity.V3PrivPassword))
        {
            return new DefaultPrivacyProvider(auth);
        }

        return connectivity.V3PrivProtocol?.ToUpperInvariant() switch
        {
            "AES" => new AESPrivacyProvider(new OctetString(connectivity.V3PrivPassword), auth),
            "DES" => new DESPrivacyProvider(new OctetString(connectivity.V3PrivPassword), auth),
            _ => new DefaultPrivacyProvider(auth),
        };
    }

}
