/*
 * Three records describe an ONU profile: the full profile with Id and string timestamps, and
 * create and update inputs carrying the same editable fields and defaults.
 */
namespace ZaltaTro.Core.Fiber;

/// <summary>
/// Configuration profile for an ONU device.
/// Defines VLANs, bandwidth limits, multicast settings, and service rules.
/// </summary>
public record OnuProfile(
    int Id,
    string Name,
    string? Description,
    int? VlanId,
    int? DownstreamMbps,
    int? UpstreamMbps,
    bool MulticastEnabled,
    bool IgmpSnooping,
    bool DhcpSnooping,
    bool VoipPriority,
    string? ConfigJson,
    string CreatedAt,
    string UpdatedAt
);

/// <summary>
/// Omitted arguments leave VLAN, bandwidth, description and JSON null, turn IGMP and DHCP snooping
/// on, and turn multicast and VoIP priority off.
/// </summary>
public record OnuProfileCreate(
    string Name,
    string? Description = null,
    int? VlanId = null,
    int? DownstreamMbps = null,
    int? UpstreamMbps = null,
    bool MulticastEnabled = false,
    bool IgmpSnooping = true,
    bool DhcpSnooping = true,
    bool VoipPriority = false,
    string? ConfigJson = null
);

/// <summary>
/// Booleans here are non-nullable, so an omitted flag sends its default rather than marking it
/// unchanged.
/// </summary>
public record OnuProfileUpdate(
    string Name,
    string? Description = null,
    int? VlanId = null,
    int? DownstreamMbps = null,
    int? UpstreamMbps = null,
    bool MulticastEnabled = false,
    bool IgmpSnooping = true,
    bool DhcpSnooping = true,
    bool VoipPriority = false,
    string? ConfigJson = null
);
