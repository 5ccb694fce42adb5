using System.Net;
using System.Net.Sockets;
using ZaltaTro.Core.Discovery;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Keeps the scan's SNMP-answering devices in the local monitoring set: each row found over SNMP
/// is verified with a read-only GET of its system group under the authorized profiles, tried in
/// order, and stored with the outcome.
/// </summary>
public sealed class AutoSnmpMonitorService : IAutoSnmpMonitorService
{
    /// <summary>Devices verified at the same time.</summary>
    private const int MaxConcurrentVerifications = 8;

    private readonly IAutoSnmpMonitorStore _store;
    private readonly int _snmpPort;
    private readonly TimeProvider _clock;

    public AutoSnmpMonitorService(IAutoSnmpMonitorStore store, int snmpPort = 161, TimeProvider? clock = null)
    {
        _store = store;
        _snmpPort = snmpPort;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Only rows found over SNMP with an IPv4 address are candidates; rows of one device (same
    /// MAC, else same IP, in the same LAN scope) count once. Excluded devices are counted and left
    /// alone. A cancelled pass stops verifying and reports the rest as still verifying.
    /// </summary>
    public async Task<AutoSnmpMonitorBatchResult> ProcessScanResultsAsync(
        IReadOnlyList<UnifiedDeviceRow> scanRows,
        string? lanScopeKey,
        IReadOnlyList<AutoSnmpMonitorCredentialProfile> authorizedProfiles,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scanRows);
        ArgumentNullException.ThrowIfNull(authorizedProfiles);
        var scope = lanScopeKey ?? "";

        var candidates = scanRows
            .Where(row => (row.Sources & DiscoverySourceProtocol.Snmp) != 0 && IsIPv4(row.Ip))
            .GroupBy(row => DedupeKey(scope, row), StringComparer.OrdinalIgnoreCase)
            .Select(group => (Key: group.Key, Row: group.First()))
            .ToList();

        var excluded = 0;
        var toVerify = new List<AutoMonitoredSnmpDevice>();
        foreach (var (key, row) in candidates)
        {
            var existing = await _store.GetAsync(key, cancellationToken);
            if (existing is { Excluded: true })
            {
                excluded++;
                continue;
            }
            var now = _clock.GetUtcNow();
            // A newly seen device is stored as Verifying at once, before its poll runs.
            var verifying = existing is null
                ? new AutoMonitoredSnmpDevice(key, scope, row.Ip, NormalizeMac(row.Mac) ?? "", SnmpMonitoringStatus.Verifying,
                    "Verifying SNMP access", "", "", "", "", 0, now, now, null, "", false)
                : existing with { LanScopeKey = scope, Ip = row.Ip, Mac = NormalizeMac(row.Mac) ?? existing.Mac };
            if (existing is null)
            {
                await _store.UpsertAsync(verifying, cancellationToken);
            }
            toVerify.Add(verifying);
        }

        var updated = new AutoMonitoredSnmpDevice[toVerify.Count];
        using var gate = new SemaphoreSlim(MaxConcurrentVerifications);
        await Task.WhenAll(toVerify.Select(async (device, index) =>
        {
            try
            {
                await gate.WaitAsync(cancellationToken);
                try
                {
                    updated[index] = await VerifyAsync(device, authorizedProfiles, cancellationToken);
                }
                finally
                {
                    gate.Release();
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                updated[index] = device;
            }
        }));

        return new AutoSnmpMonitorBatchResult(
            CandidatesConsidered: candidates.Count,
            NewlyActive: updated.Count(d => d.Status == SnmpMonitoringStatus.Active && d.ConsecutiveSuccessfulPolls == 1),
            StillVerifying: updated.Count(d => d.Status == SnmpMonitoringStatus.Verifying),
            NeedsCredential: updated.Count(d => d.Status == SnmpMonitoringStatus.NeedsCredential),
            VerificationFailed: updated.Count(d => d.Status == SnmpMonitoringStatus.VerificationFailed),
            NotResponding: updated.Count(d => d.Status == SnmpMonitoringStatus.NotResponding),
            Excluded: excluded,
            Updated: updated);
    }

    /// <summary>
    /// Returns null when no device has the key; an excluded device is polled and stays excluded.
    /// </summary>
    public async Task<AutoMonitoredSnmpDevice?> RetryAsync(
        string dedupeKey,
        IReadOnlyList<AutoSnmpMonitorCredentialProfile> profiles,
        CancellationToken cancellationToken = default)
    {
        var existing = await _store.GetAsync(dedupeKey, cancellationToken);
        return existing is null ? null : await VerifyAsync(existing, profiles, cancellationToken);
    }

    /// <summary>
    /// An unknown key is ignored.
    /// </summary>
    public async Task ExcludeAsync(string dedupeKey, CancellationToken cancellationToken = default)
    {
        var existing = await _store.GetAsync(dedupeKey, cancellationToken);
        if (existing is not null && !existing.Excluded)
        {
            await _store.UpsertAsync(existing with { Excluded = true }, cancellationToken);
        }
    }

    public Task<IReadOnlyList<AutoMonitoredSnmpDevice>> GetSnapshotAsync(CancellationToken cancellationToken = default) =>
        _store.GetAllAsync(cancellationToken);

    /// <summary>
    /// Tries the profiles in order; the first that answers makes the device Active. With no
    /// profile the device needs a credential; when none answers it failed verification if it had
    /// ever answered before, else it is not responding. The outcome is stored.
    /// </summary>
    private async Task<AutoMonitoredSnmpDevice> VerifyAsync(
        AutoMonitoredSnmpDevice device,
        IReadOnlyList<AutoSnmpMonitorCredentialProfile> profiles,
        CancellationToken cancellationToken)
    {
        AutoMonitoredSnmpDevice result;
        if (profiles.Count == 0)
        {
            result = device with
            {
                Status = SnmpMonitoringStatus.NeedsCredential,
                StatusDetail = "No authorized SNMP credential to verify with",
                ConsecutiveSuccessfulPolls = 0,
                LastAttemptAtUtc = _clock.GetUtcNow(),
            };
        }
        else
        {
            result = await PollAsync(device, profiles, cancellationToken);
        }
        await _store.UpsertAsync(result, cancellationToken);
        return result;
    }

    private async Task<AutoMonitoredSnmpDevice> PollAsync(
        AutoMonitoredSnmpDevice device,
        IReadOnlyList<AutoSnmpMonitorCredentialProfile> profiles,
        CancellationToken cancellationToken)
    {
        foreach (var profile in profiles)
        {
            var info = await SnmpScanner.TryGetBasicInfoAsync(device.Ip, profile.ToConnectivity(device.Ip, _snmpPort), cancellationToken);
            if (info is null)
            {
                continue;
            }
            var now = _clock.GetUtcNow();
            return device with
            {
                Status = SnmpMonitoringStatus.Active,
                StatusDetail = $"Answered with profile {profile.Label}",
                SysDescr = info.SysDescr ?? "",
                SysObjectId = info.SysObjectId ?? "",
                SysUpTime = info.SysUpTime ?? "",
                SysName = info.SysName ?? "",
                ConsecutiveSuccessfulPolls = device.ConsecutiveSuccessfulPolls + 1,
                LastAttemptAtUtc = now,
                LastSuccessfulSampleAtUtc = now,
                CredentialProfileLabel = profile.Label,
            };
        }

        var answeredBefore = device.LastSuccessfulSampleAtUtc is not null;
        return device with
        {
            Status = answeredBefore ? SnmpMonitoringStatus.VerificationFailed : SnmpMonitoringStatus.NotResponding,
            StatusDetail = $"No answer to any of {profiles.Count} SNMP profile(s)",
            ConsecutiveSuccessfulPolls = 0,
            LastAttemptAtUtc = _clock.GetUtcNow(),
        };
    }

    /// <summary>
    /// The LAN scope joined with the MAC when known, else the IP.
    /// </summary>
    private static string DedupeKey(string scope, UnifiedDeviceRow row) =>
        $"{scope}|{NormalizeMac(row.Mac) ?? row.Ip.Trim()}";

    private static string? NormalizeMac(string? mac) =>
        string.IsNullOrWhiteSpace(mac) ? null : mac.Trim().ToUpperInvariant().Replace('-', ':');

    private static bool IsIPv4(string? ip) =>
        IPAddress.TryParse(ip?.Trim(), out var address) && address.AddressFamily == AddressFamily.InterNetwork;
}
