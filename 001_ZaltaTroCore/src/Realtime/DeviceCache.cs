using System.Text.Json;
using System.Threading;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Realtime;

namespace ZaltaTro.Core.Realtime;

/// <summary>
/// Thread-safe device-list cache. Subscribes to <see cref="IEventsWebSocketClient.EventReceived"/>
/// and re-fetches on device events. Keeps last-known list on failure.
///
/// Concurrency model: refresh calls are serialized through a single in-flight Task. An event that
/// arrives while a fetch is in flight marks the cache dirty so exactly one follow-up fetch runs after
/// the in-flight one completes — instead of launching a parallel fetch that races on _current and can
/// emit DevicesChanged out of order.
/// </summary>
public sealed class DeviceCache : IDeviceCache
{
    private readonly IDeviceListClient _deviceListClient;
    private readonly object _gate = new();
    /// <summary>
    /// Null until the first successful fetch. A fetch swaps it whole, presence patches edit it in
    /// place, and both happen only under _gate.
    /// </summary>
    private Dictionary<int, FleetDevice>? _current;
    private bool _stale;
    private Task<IReadOnlyList<FleetDevice>>? _inFlight;
    private bool _refetchQueued;

    public event Action<DeviceCacheChangedEventArgs>? DevicesChanged;

    public bool IsStale { get { lock (_gate) { return _stale; } } }

    public DeviceCache(IDeviceListClient deviceListClient, IEventsWebSocketClient eventsClient)
    {
        _deviceListClient = deviceListClient;
        eventsClient.EventReceived += OnEventReceived;
        eventsClient.Reconnected += OnReconnected;
    }

    private void OnEventReceived(DeviceEvent evt)
    {
        // Presence events for a cached device update only that entry and skip the full fetch.
        if (TryApplyTargetedStatusPatch(evt))
            return;

        // An event can describe state that a running fetch already missed, so it queues one
        // follow-up fetch rather than joining silently.
        EnsureFetchAsync(markDirtyIfInFlight: true);
    }

    /// <summary>
    /// Online/Offline presence events carry the affected device's id and an unambiguous target
    /// state. Those patch just the cached device's status instead of going through a full refetch.
    /// Returns false when the event is not a presence event or the device is not cached.
    /// </summary>
    private bool TryApplyTargetedStatusPatch(DeviceEvent evt)
    {
        string? targetStatus = evt.EventType switch
        {
            "DeviceOnline" => "online",
            "DeviceOffline" => "offline",
            _ => null,
        };
        // Non-presence events and ids that are missing or not numeric fall back to a full fetch.
        if (targetStatus is null || evt.DeviceId is null || !int.TryParse(evt.DeviceId, out int deviceId))
            return false;

        DeviceCacheChangedEventArgs? patch = null;
        lock (_gate)
        {
            if (_current is null || !_current.TryGetValue(deviceId, out FleetDevice existing))
                return false;

            // Returns true with no event, so an already-matching status triggers neither a refetch
            // nor a change notification.
            if (existing.Status == targetStatus)
                return true;

            // A running fetch may carry an older status, so one follow-up fetch is queued behind it.
            if (_inFlight is not null && !_inFlight.IsCompleted)
                _refetchQueued = true;

            // Going offline keeps the previous LastSeen. Only going online stamps the current
            // time.
            DateTime? lastSeen = targetStatus == "online" ? DateTime.UtcNow : existing.LastSeen;
            _current[deviceId] = existing with
            {
                Status = targetStatus,
                UpdatedAt = DateTime.UtcNow,
                LastSeen = lastSeen,
            };
            patch = new DeviceCacheChangedEventArgs(new[] { deviceId });
        }

        // Raised after _gate is released so handler work does not hold the lock against other
        // threads.
        DevicesChanged?.Invoke(patch);
        return true;
    }

    private void OnReconnected(int retryCount)
    {
        // Refetch after the reconnect to catch up on any state missed during the disconnect window.
        EnsureFetchAsync(markDirtyIfInFlight: true);
    }

    public Task<IReadOnlyList<FleetDevice>> GetDevicesAsync()
    {
        lock (_gate)
        {
            // While stale, every call tries a new fetch instead of serving the cached list.
            if (_current is not null && !_stale)
                return Task.FromResult<IReadOnlyList<FleetDevice>>(_current.Values.ToList());
        }

        return RefreshOrServeLastKnownAsync();
    }

    private async Task<IReadOnlyList<FleetDevice>> RefreshOrServeLastKnownAsync()
    {
        try
        {
            return await EnsureFetchAsync(markDirtyIfInFlight: false).ConfigureAwait(false);
        }
        catch
        {
            lock (_gate)
            {
                // Failure is hidden only when a list was loaded earlier. By this point
                // FetchAndDiffAsync has already set _stale.
                if (_current is not null)
                    return _current.Values.ToList();
            }
            throw;
        }
    }

    public Task<IReadOnlyList<FleetDevice>> RefreshAsync()
    {
        return EnsureFetchAsync(markDirtyIfInFlight: false);
    }

    private Task<IReadOnlyList<FleetDevice>> EnsureFetchAsync(bool markDirtyIfInFlight)
    {
        Task<IReadOnlyList<FleetDevice>> task;
        lock (_gate)
        {
            // A completed task, faulted or not, is never reused, so the next call starts a new
            // fetch.
            if (_inFlight is not null && !_inFlight.IsCompleted)
            {
                if (markDirtyIfInFlight)
                    _refetchQueued = true;
                task = _inFlight;
            }
            else
            {
                // Task.Yield at the top of FetchAndDiffAsync means no part of the fetch runs while
                // _gate is held here.
                _inFlight = FetchAndDiffAsync();
                task = _inFlight;
            }
        }
        return task;
    }

    private async Task<IReadOnlyList<FleetDevice>> FetchAndDiffAsync()
    {
        // Yield first so the caller publishes the in-flight task before the fetch itself runs.
        await Task.Yield();

        IReadOnlyList<FleetDevice> fetched;
        try
        {
            fetched = await _deviceListClient.GetAllDevicesAsync(bypassCache: true).ConfigureAwait(false);
        }
        catch
        {
            lock (_gate)
            {
                // A failed refresh leaves last-known data in place; mark it stale so IsStale
                // reports it until the next successful fetch clears it.
                _stale = true;
            }
            throw;
        }

        // ToDictionary throws on a repeated Id. That exception propagates with _current and _stale
        // left as they were.
        var nextById = fetched.ToDictionary(d => d.Id);

        Dictionary<int, FleetDevice>? previous;
        lock (_gate)
        {
            previous = _current;
            // The whole dictionary is replaced; a status patched into the previous one meanwhile
            // queued a follow-up fetch that picks it up.
            _current = nextById;
            _stale = false;
        }

        // Diffing outside the lock works because previous is no longer _current, so patches cannot
        // modify it mid-diff.
        var changedIds = ComputeChangedIds(previous, nextById);
        DevicesChanged?.Invoke(new DeviceCacheChangedEventArgs(changedIds));

        bool refetch;
        lock (_gate)
        {
            refetch = _refetchQueued;
            _refetchQueued = false;
            if (refetch)
                _inFlight = FetchAndDiffAsync();
        }

        // Callers of this fetch do not wait for the follow-up. Its result arrives through _current
        // and DevicesChanged.
        if (refetch)
            ObserveTrailingAsync(_inFlight!);

        // Returns the fetched list, not the cached dictionary that later patches may modify.
        return fetched;
    }

    /// <summary>
    /// Observe-and-swallow the trailing fetch so its failure doesn't surface as an unobserved
    /// task exception.
    /// </summary>
    private static async Task ObserveTrailingAsync(Task<IReadOnlyList<FleetDevice>> trailing)
    {
        try
        {
            await trailing.ConfigureAwait(false);
        }
        catch
        {
            // The failure is recorded through the stale flag set inside FetchAndDiffAsync.
        }
    }

    /// <summary>
    /// Compares two device snapshots and returns the set of Ids that were added, removed, or whose
    /// UpdatedAt changed. Devices without a timestamp on either side are always reported as changed.
    /// </summary>
    internal static IReadOnlyCollection<int> ComputeChangedIds(
        Dictionary<int, FleetDevice>? previous,
        Dictionary<int, FleetDevice> next)
    {
        // A first load reports every id as changed.
        if (previous is null)
            return next.Keys.ToList();

        var changedIds = new List<int>();
        // For example, previous {1 at t1, 2 at t1} and next {1 at t2, 3 at t1} yield 1 and 3 from
        // this loop and 2 from the removal loop.
        foreach (var (id, device) in next)
        {
            if (!previous.TryGetValue(id, out var prev))
            {
                changedIds.Add(id); // Added
            }
            else if (device.UpdatedAt.HasValue && prev.UpdatedAt.HasValue)
            {
                // Compare by UpdatedAt: an unchanged device keeps its timestamp across snapshots
                // while a real change bumps it.
                if (device.UpdatedAt != prev.UpdatedAt)
                    changedIds.Add(id);
            }
            else
            {
                changedIds.Add(id); // No timestamp to compare on: assume changed.
            }
        }
        foreach (var id in previous.Keys)
        {
            if (!next.ContainsKey(id))
                changedIds.Add(id); // Removed
        }
        return changedIds;
    }
}
