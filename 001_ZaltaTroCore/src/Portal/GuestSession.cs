/*
 * Immutable record for one guest session: portal, MAC and IP, auth method, device, status,
 * timestamps kept as strings, data used in megabytes.
 */
using System.Runtime.CompilerServices;
using ZaltaTro.Core.Portal;

namespace ZaltaTro.Core.Portal;

public record GuestSession(
    int Id,
    int PortalId,
    string Mac,
    string? Ip,
    string AuthMethod,
    string? AuthIdentity,
    int? DeviceId,
    string? Hostname,
    string Status,
    string StartedAt,
    string? ExpiresAt,
    string LastSeenAt,
    double DataUsedMb,
    string? RoamingGroup,
    int? LastApId
);
