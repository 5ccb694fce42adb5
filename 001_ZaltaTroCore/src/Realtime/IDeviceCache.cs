using ZaltaTro.Core.Fleet;

namespace ZaltaTro.Core.Realtime;

/// <summary>
/// Device list cache. Serves the fleet list instantly on subsequent calls.
/// </summary>
public interface IDeviceCache
{
    /// <summary>
    /// Current devices from the cache, or a fresh fetch on first call / after a stale
    /// event re-fetch. On initial-fetch failure with an existing last-known cache, returns that.
    /// </summary>
    Task<IReadOnlyList<FleetDevice>> GetDevicesAsync();

    /// <summary>
    /// Forces a fetch and swap -- the UI's existing refresh buttons go through this.
    /// </summary>
    Task<IReadOnlyList<FleetDevice>> RefreshAsync();

    /// <summary>
    /// DeviceCache raises this after each successful fetch and after a presence patch that changed
    /// a status.
    /// </summary>
    public event Action<DeviceCacheChangedEventArgs>? DevicesChanged;

    /// <summary>
    /// True when the last result on screen is last-known data because the most recent refresh from
    /// the backend failed (initial fetch included), rather than a confirmed answer about the fleet.
    /// Cleared by any successful refresh.
    /// </summary>
    public bool IsStale { get { return false; } }
}

/// <summary>
/// The collection can be empty: DeviceCache raises the event even when a refetch finds no
/// differences.
/// </summary>
public sealed record DeviceCacheChangedEventArgs(IReadOnlyCollection<int> ChangedDeviceIds);
