using ZaltaTro.Core.Fleet;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Local SQLite cache of the Cameras-page NVR tree.
/// Reopening the Cameras page after a normal close or an abrupt exit
/// shows the last group and standalone-camera state while the backend
/// refreshes — otherwise a crash-close reopened onto empty not-configured
/// NVR cards.
/// The cache holds NVR identity plus BOTH standalone and
/// NVR-attached child devices — `device_kind` (nvr/child/standalone)
/// distinguishes them on load, so loading pre-fills the child lists and
/// the standalone group too.
/// Tokens never live here — that's what <see cref="Credentials.ITokenStore"/>
/// is for; this clears with Credentials → Delete all stored credentials.
/// </summary>
public interface IDeviceTreeCache
{
    /// <summary>
    /// Must run before SaveChannels, whose rows require the NVR row to exist.
    /// </summary>
    void SaveNvrList(IReadOnlyList<NvrDevice> nvrs);

    /// <summary>
    /// Upserts one NVR's standalone AND attached child devices,
    /// preserving the NVR's last-known OnlineStatus. The NVR row must
    /// already exist (<see cref="SaveNvrList"/> runs first on every
    /// backend refresh). Callers typically pass the NVR's fully
    /// populated Children list so the rebuild is atomic
    /// per-NVR — a NVR with no children (camera remove_channel last
    /// child) clears its row instead of leaving stale children.
    /// `deviceKind` lets the mapper pick child/standalone; collisions on
    /// device_mac across NVRs are extremely unlikely (vendor MACs are
    /// globally unique).</summary>
    void SaveChannels(int nvrId, IReadOnlyList<FleetDevice> channels);

    /// <summary>
    /// Reads NVRs, children and standalone devices back in a single tree.
    /// </summary>
    CachedNvrTree? LoadTree();
    /// <summary>
    /// Removes all cached rows; tokens are not stored here.
    /// </summary>
    void Clear();
}
