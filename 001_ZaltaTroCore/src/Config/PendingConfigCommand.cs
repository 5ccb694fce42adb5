using System.Text.Json;

namespace ZaltaTro.Core.Config;

/// <summary>
/// One queued server-driven reconfiguration command. AttemptToken and LeaseExpiresAt are set only
/// when the command was claimed (not merely discovered).
/// </summary>
public record PendingConfigCommand(
    string CommandId,
    int DeviceId,
    string DeviceType,
    string TabOrAction,
    JsonElement ConfigPayload,
    string? RequestedAt,
    string? AttemptToken = null,
    string? LeaseExpiresAt = null);
