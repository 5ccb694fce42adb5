namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Immutable cloud-sourced NVR/channel desired state. DeviceAddress/AccessProtocol/
/// CameraDeviceId describe the channel's source camera.
/// </summary>
public record NvrChannelSourceInfo(
    int NvrId,
    int ChannelId,
    bool Configured,
    string? DeviceAddress,
    int? DevicePort,
    string? DeviceLoginName,
    int? DeviceAccessProtocol,
    int? CameraDeviceId,
    DateTime? LastVerifiedAt,
    int Revision);

/// <summary>
/// Current + terminal operation status for a channel source update.
/// </summary>
public record NvrChannelOperationStatus(
    int OperationId,
    string State,
    int NvrId,
    int ChannelId,
    string? OperationType,
    string? ErrorCode,
    string? ErrorDetail,
    DateTime? CreatedAt,
    DateTime? CompletedAt)
{
    /// <summary>
    /// True when State is one of the fixed terminal values:
    /// succeeded/failed/outcome_unknown. Every other value is non-terminal.
    /// </summary>
    public bool IsTerminal => State is "succeeded" or "failed" or "outcome_unknown";
}

/// <summary>
/// Request to write a camera's source address, port, access protocol and login to a channel.
/// </summary>
public record NvrChannelSourceWriteRequest(
    int? CameraDeviceId,
    string? DeviceAddress,
    int? DevicePort,
    int? DeviceAccessProtocol,
    string? DeviceLoginName,
    string? DevicePasswordSecret,
    bool DevicePasswordProvided);

/// <summary>
/// One segment of an NVR week plan: begin/end time and arming type.
/// </summary>
public sealed record NvrWeekPlanSegment(
    int BeginMinutes,
    int EndMinutes,
    int ArmingType);
