using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Storage;
namespace ZaltaTro.Core.Surveillance;
/// <summary>Process-scoped <see cref="IDeviceTreeCache"/>: the cold-start snapshot for NVR restore, with no disk file (a process
/// restart is a real cold start, and a user that signs out + back in is on the same process). Channel entries are projected
/// through <see cref="Project"/>, so a cached channel keeps only its basic identity columns.</summary>
public class InMemoryDeviceTreeCache : IDeviceTreeCache
{
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by NVR id. Each entry carries its own save time so LoadTree can report the oldest
    /// snapshot age.
    /// </summary>
    private readonly Dictionary<int, (List<FleetDevice> Channels, DateTime SavedAtUtc)> _channels = [];
    private List<NvrDevice>? _nvrs;
    private DateTime? _nvrsSavedAtUtc;

    public void SaveNvrList(IReadOnlyList<NvrDevice> nvrs)
    {
        ArgumentNullException.ThrowIfNull(nvrs);
        lock (_gate)
        {
            // Copy the list, so later changes to the caller's list never reach the cache.
            _nvrs = [.. nvrs];
            _nvrsSavedAtUtc = DateTime.UtcNow;
        }
    }

    public void SaveChannels(int nvrId, IReadOnlyList<FleetDevice> channels)
    {
        ArgumentNullException.ThrowIfNull(channels);
        lock (_gate)
        {
            // A second save for the same NVR replaces its channel list and timestamp, never
            // merging them.
            _channels[nvrId] = ([.. channels.Select(Project)], DateTime.UtcNow);
        }
    }

    /// <summary>Reduce a channel row to its id, name, MAC, IP, status, model, device type, serial and driver type;
    /// every other column is left at its default.</summary>
    private static FleetDevice Project(FleetDevice device) => new(
        device.Id, device.Name, device.Mac, device.Ip, device.Status, device.Model, device.DeviceType, device.Sn,
        DriverType: device.DriverType);

    public CachedNvrTree? LoadTree()
    {
        lock (_gate)
        {
            // Channel lists saved without an NVR list do not form a tree, so this reads as no
            // cache.
            if (_nvrs is null || _nvrsSavedAtUtc is null) return null;
            var channels = new Dictionary<int, IReadOnlyList<FleetDevice>>();
            // The tree's age is the oldest of all saves. For example, NVRs saved at 10:00 and one
            // channel list at 09:55 report 09:55.
            var oldest = _nvrsSavedAtUtc.Value;
            foreach (var (nvrId, (rows, savedAtUtc)) in _channels)
            {
                // Hand out copies so callers cannot change what is cached.
                channels[nvrId] = [.. rows];
                if (savedAtUtc < oldest) oldest = savedAtUtc;
            }
            // This includes channel lists for NVR ids that may not appear in the NVR list. Nothing
            // here cross-checks them.
            return new CachedNvrTree([.. _nvrs], channels, oldest);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _nvrs = null;
            _nvrsSavedAtUtc = null;
            _channels.Clear();
        }
    }
}
