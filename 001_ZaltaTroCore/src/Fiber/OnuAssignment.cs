using System.Net.Http.Json;
using System.Text.Json;

namespace ZaltaTro.Core.Fiber;

/// <summary>
/// One ONU service profile from the FenvoRix API. Optional fields
/// (VLAN, bandwidth) may be null.
/// </summary>
public record OnuServiceProfile(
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
    string? CreatedAt,
    string? UpdatedAt);

/// <summary>
/// The profile currently assigned to an ONU. Null Profile means the
/// ONU has no FenvoRix profile assigned.
/// </summary>
public record OnuCurrentProfile(
    string OnuSn,
    string? AssignedAt,
    OnuServiceProfile? Profile);

/// <summary>
/// Raised only for non-success responses; StatusCode is the raw HTTP status and Message is the
/// server's detail text or a built fallback.
/// </summary>
public class OnuAssignmentException : Exception
{
    public int StatusCode { get; }
    public OnuAssignmentException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}
