using System.Collections.Concurrent;
using System.Text.Json;
using ZaltaTro.Core.Adoption;

namespace ZaltaTro.Core.Sync;

/// <summary>
/// Drains the offline sync queue to the cloud while the server is reachable: discovered devices
/// and the activity log, the telemetry kinds (clip metadata, detection events, NAS backups), and
/// adoption intents. An item is sent at most once per entry of <see cref="BackoffSchedule"/>,
/// each attempt after that entry's wait since the last failure; once it has failed as many times
/// as the schedule is long it waits for the user (Sync Issues: Retry or Dismiss). A "conflict: "
/// failure is never retried by itself.
/// </summary>
public sealed class SyncEngine
{
    /// <summary>
    /// Wait since the last failure before attempt n (index n, the item's retry count); the
    /// first attempt is immediate.
    /// </summary>
    public static readonly TimeSpan[] BackoffSchedule =
    [
        TimeSpan.Zero,
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(10),
        TimeSpan.FromMinutes(30),
    ];

    /// <summary>LastError prefix of an adoption the server refused as a conflict.</summary>
    public const string ConflictPrefix = "conflict: ";

    private const int ActivityBatchSize = 100;

    private readonly ISyncStore _store;
    private readonly IConnectivityMonitor _connectivity;
    private readonly IAdoptWizardClient _adoptWizardClient;
    private readonly IClaimStatusClient _claimStatusClient;
    private readonly ICompanionSyncClient _syncClient;
    private readonly Func<DateTime> _utcNow;
    private readonly SemaphoreSlim _cycleGate = new(1, 1);

    // When each item last failed in this process; an item failed before this start is due now.
    private readonly ConcurrentDictionary<Guid, DateTime> _lastFailureUtc = new();

    /// <summary>Raised after a cycle adopted devices, with how many.</summary>
    public event Action<int>? AdoptionsSynced;

    public SyncEngine(
        ISyncStore store,
        IConnectivityMonitor connectivity,
        IAdoptWizardClient adoptWizardClient,
        IClaimStatusClient claimStatusClient,
        ICompanionSyncClient syncClient)
        : this(store, connectivity, adoptWizardClient, claimStatusClient, syncClient, () => DateTime.UtcNow)
    {
    }

    public SyncEngine(
        ISyncStore store,
        IConnectivityMonitor connectivity,
        IAdoptWizardClient adoptWizardClient,
        IClaimStatusClient claimStatusClient,
        ICompanionSyncClient syncClient,
        Func<DateTime> utcNow)
    {
        _store = store;
        _connectivity = connectivity;
        _adoptWizardClient = adoptWizardClient;
        _claimStatusClient = claimStatusClient;
        _syncClient = syncClient;
        _utcNow = utcNow;
    }

    /// <summary>
    /// The timer's drain: runs one cycle unless one is already running. Returns true when a
    /// cycle ran.
    /// </summary>
    public async Task<bool> TryDrainAsync(CancellationToken cancellationToken = default)
    {
        if (!await _cycleGate.WaitAsync(0, cancellationToken))
            return false;
        try
        {
            await RunCycleCoreAsync(cancellationToken);
            return true;
        }
        finally
        {
            _cycleGate.Release();
        }
    }

    /// <summary>
    /// One full sync cycle (after a running one ends). Does nothing while the server is not
    /// reachable.
    /// </summary>
    public async Task RunSyncCycleAsync(CancellationToken cancellationToken)
    {
        await _cycleGate.WaitAsync(cancellationToken);
        try
        {
            await RunCycleCoreAsync(cancellationToken);
        }
        finally
        {
            _cycleGate.Release();
        }
    }

    /// <summary>
    /// True when an item may be sent now: the wait for its retry count has passed since it last
    /// failed (or it has not failed in this process). Items that failed as often as the schedule
    /// is long, and conflicts, are left for the user.
    /// </summary>
    public static bool IsDue(SyncQueueItem item, DateTime? lastFailureUtc, DateTime nowUtc)
    {
        if (item.Status != "failed")
            return true;
        if (item.LastError?.StartsWith(ConflictPrefix, StringComparison.Ordinal) == true)
            return false;
        if (item.RetryCount >= BackoffSchedule.Length)
            return false;
        return lastFailureUtc is not DateTime failedAt || nowUtc - failedAt >= BackoffSchedule[item.RetryCount];
    }

    private async Task RunCycleCoreAsync(CancellationToken cancellationToken)
    {
        if (!await _connectivity.CheckOnlineAsync())
            return;

        cancellationToken.ThrowIfCancellationRequested();
        await SyncDiscoveryAsync();

        cancellationToken.ThrowIfCancellationRequested();
        await SyncTelemetryAsync();

        cancellationToken.ThrowIfCancellationRequested();
        var adopted = await SyncAdoptionsAsync(cancellationToken);
        if (adopted > 0)
            AdoptionsSynced?.Invoke(adopted);
    }

    private async Task<IReadOnlyList<SyncQueueItem>> DueAsync(string itemType)
    {
        var now = _utcNow();
        var pending = await _store.GetPendingAsync(itemType);
        return pending
            .Where(i => IsDue(i, _lastFailureUtc.TryGetValue(i.ClientItemId, out var at) ? at : null, now))
            .ToList();
    }

    private async Task SyncDiscoveryAsync()
    {
        var devices = await DueAsync("discovered_device");
        var activity = await _store.GetUnsyncedActivityAsync(ActivityBatchSize);
        if (devices.Count == 0 && activity.Count == 0)
            return;

        IReadOnlyList<Guid> acked;
        try
        {
            acked = await _syncClient.SyncBatchAsync(devices, activity);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            await MarkFailedAsync(devices, ex.Message);
            return;
        }

        var ackedSet = acked.ToHashSet();
        await ApplyAcksAsync(devices, ackedSet);
        foreach (var entry in activity.Where(e => ackedSet.Contains(e.ClientItemId)))
            await _store.MarkActivitySyncedAsync(entry.ClientItemId);
    }

    private async Task SyncTelemetryAsync()
    {
        var clips = await DueAsync("clip_metadata");
        var detections = await DueAsync("detection_event");
        var backups = await DueAsync("nas_backup");
        if (clips.Count == 0 && detections.Count == 0 && backups.Count == 0)
            return;

        var all = clips.Concat(detections).Concat(backups).ToList();
        IReadOnlyList<Guid> acked;
        try
        {
            acked = await _syncClient.SyncTelemetryBatchAsync(clips, detections, backups);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            await MarkFailedAsync(all, ex.Message);
            return;
        }

        await ApplyAcksAsync(all, acked.ToHashSet());
    }

    private async Task<int> SyncAdoptionsAsync(CancellationToken cancellationToken)
    {
        var intents = (await DueAsync("adoption_intent"))
            .Select(item => (Item: item, Intent: AdoptionIntent.TryParse(item.PayloadJson)))
            .ToList();
        if (intents.Count == 0)
            return 0;

        foreach (var bad in intents.Where(i => i.Intent is null))
            await FailAsync(bad.Item, "adoption intent payload has no MAC or site id");

        var valid = intents.Where(i => i.Intent is not null).Select(i => (i.Item, Intent: i.Intent!)).ToList();
        if (valid.Count == 0)
            return 0;

        // One claim-status lookup for the whole batch: a device already claimed by this account
        // needs no adoption, one claimed by another account is a conflict unless forced.
        IReadOnlyDictionary<string, ClaimStatusEntry> claims;
        try
        {
            claims = await _claimStatusClient.CheckAsync(valid.Select(v => v.Intent.Mac).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            await MarkFailedAsync(valid.Select(v => v.Item).ToList(), ex.Message);
            return 0;
        }

        var adopted = 0;
        foreach (var (item, intent) in valid)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var claim = claims.FirstOrDefault(c => string.Equals(c.Key, intent.Mac, StringComparison.OrdinalIgnoreCase)).Value;
            if (claim is { Claimed: true, OwnedByYou: true })
            {
                await MarkSyncedAsync(item);
                adopted++;
                continue;
            }
            if (claim is { Claimed: true, OwnedByYou: false } && !intent.Force)
            {
                await FailAsync(item, ConflictPrefix + "device is claimed by another account");
                continue;
            }

            AdoptWizardResult result;
            try
            {
                result = await _adoptWizardClient.AdoptAsync(intent.ToRequest());
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or KeyNotFoundException)
            {
                await FailAsync(item, ex.Message);
                continue;
            }

            if (result.Success)
            {
                await MarkSyncedAsync(item);
                adopted++;
            }
            else if (result.StatusCode == 409)
            {
                await FailAsync(item, ConflictPrefix + (result.ErrorMessage ?? "adoption conflict"));
            }
            else
            {
                await FailAsync(item, result.ErrorMessage ?? $"adoption failed ({result.StatusCode})");
            }
        }

        return adopted;
    }

    private async Task ApplyAcksAsync(IReadOnlyList<SyncQueueItem> sent, HashSet<Guid> acked)
    {
        foreach (var item in sent)
        {
            if (acked.Contains(item.ClientItemId))
                await MarkSyncedAsync(item);
            else
                await FailAsync(item, "not acknowledged by the server");
        }
    }

    private async Task MarkFailedAsync(IReadOnlyList<SyncQueueItem> items, string error)
    {
        foreach (var item in items)
            await FailAsync(item, error);
    }

    private async Task MarkSyncedAsync(SyncQueueItem item)
    {
        await _store.MarkSyncedAsync(item.ClientItemId);
        _lastFailureUtc.TryRemove(item.ClientItemId, out _);
    }

    private async Task FailAsync(SyncQueueItem item, string error)
    {
        await _store.MarkFailedAsync(item.ClientItemId, error);
        _lastFailureUtc[item.ClientItemId] = _utcNow();
    }

    /// <summary>
    /// An adoption_intent payload. The queue holds it in three spellings (the onboarding queue's
    /// mac/site_id, the confirmed-conflict retry's intent_mac/intent_site_id, the discovery
    /// window's serialNumber/siteId); each is read here.
    /// </summary>
    private sealed record AdoptionIntent(string Mac, int SiteId, string? Ip, string? Model, string? Sn, string? DeviceType, string? Name, bool Force)
    {
        public AdoptWizardRequest ToRequest() => new(
            Mac,
            SiteId,
            Ip: Ip,
            Model: Model,
            Sn: Sn,
            DeviceType: DeviceType,
            Name: Name,
            ForceAdopt: Force);

        public static AdoptionIntent? TryParse(string payloadJson)
        {
            try
            {
                using var doc = JsonDocument.Parse(payloadJson);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return null;
                var mac = Text(root, "mac", "intent_mac", "serialNumber");
                int? siteId = Int(root, "site_id", "intent_site_id", "siteId");
                if (string.IsNullOrWhiteSpace(mac) || siteId is null)
                    return null;
                return new AdoptionIntent(
                    mac,
                    siteId.Value,
                    Text(root, "ip", "intent_static_ip", "localIpAddress"),
                    Text(root, "model", "modelNumber"),
                    Text(root, "sn"),
                    Text(root, "device_type", "type", "deviceType"),
                    Text(root, "name"),
                    Bool(root, "force", "forceAdopt"));
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static string? Text(JsonElement root, params string[] names)
        {
            foreach (var name in names)
                if (root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String)
                    return el.GetString();
            return null;
        }

        private static int? Int(JsonElement root, params string[] names)
        {
            foreach (var name in names)
                if (root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var value))
                    return value;
            return null;
        }

        private static bool Bool(JsonElement root, params string[] names)
        {
            foreach (var name in names)
                if (root.TryGetProperty(name, out var el) && el.ValueKind is JsonValueKind.True)
                    return true;
            return false;
        }
    }
}
