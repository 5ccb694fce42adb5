using System.Net.Http;
using System.Text.Json;

namespace ZaltaTro.Core.Admin;

/// <summary>A single device share (device -> recipient user) at one permission level.</summary>
public record TenantShare(
    int Id,
    int DeviceId,
    string DeviceName,
    int UserId,
    string TargetEmail,
    int SharedById,
    string Permission,
    string LevelId,
    string CreatedAt);
