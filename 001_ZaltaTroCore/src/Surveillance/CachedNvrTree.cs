using ZaltaTro.Core.Fleet;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// A point-in-time snapshot of the NVR tree — the NVRs, their channels by NVR id, and when the
/// snapshot was taken.
/// </summary>
public record CachedNvrTree(
    IReadOnlyList<NvrDevice> Nvrs,
    IReadOnlyDictionary<int, IReadOnlyList<FleetDevice>> ChannelsByNvrId,
    DateTime CachedAtUtc);
