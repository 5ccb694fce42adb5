using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Fleet;

// --- Topology --------------------------------------------------------------

public record TopologyNode(
    string Id,
    string Label,
    string? DeviceType,
    string? Status,
    bool Online,
    int? DeviceId,
    int Level = 5,
    bool IsCoreSwitch = false)
{
    /// <summary>DeviceType mapped through the shared <see cref="DeviceTypeLabel.Friendly"/>
    /// vocabulary.</summary>
    public string FriendlyType => DeviceTypeLabel.Friendly(DeviceType);

    /// <summary>Status mapped through the shared <see cref="DisplayFormat.StatusLabel"/>
    /// vocabulary.</summary>
    public string StatusDisplay => DisplayFormat.StatusLabel(Status);
}
