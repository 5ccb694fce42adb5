using System;

namespace ZaltaTro.Core.Admin;

/// <summary>
/// One device share. Mirrors the JSON shape
/// returned by <c>GET /api/devices/{id}/shares</c>:
///
/// <code>
/// {
///   "id": 7,
///   "device_id": 42,
///   "user_id": 11,
///   "shared_with_email": "tech@tenant.example",
///   "shared_by_id": 1,
///   "shared_by_email": "owner@tenant.example",
///   "permission": "full",
///   "expires_at": "2026-12-31T23:59:59Z",
///   "created_at": "2026-05-09T16:14:33Z"
/// }
/// </code>
/// </summary>
public record DeviceShare(
    int Id,
    int DeviceId,
    int UserId,
    string SharedWithEmail,
    int SharedById,
    string SharedByEmail,
    string Permission,
    DateTimeOffset? ExpiresAt,
    string? CreatedAt);

/// <summary>
/// Payload for <c>POST /api/devices/{id}/shares</c>.
/// </summary>
public record ShareRequest(
    string SharedWithEmail,
    string Permission,
    DateTimeOffset? ExpiresAt = null);

/// <summary>
/// Result returned by
/// <see cref="ITenantAdminClient.ShareDevicesAsync"/>.
/// </summary>
public record ShareDevicesResult(int SharedCount);
