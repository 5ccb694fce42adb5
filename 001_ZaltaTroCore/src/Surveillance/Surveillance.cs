using System.Collections.Generic;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Camera summary. The NVR channel stays null unless one is known.
/// </summary>
public record Camera(
    int Id,
    string Name,
    string Ip,
    string Model,
    string DeviceType,
    string Status,
    string LastSeen,
    string RtspUrl,
    bool HasPhoto,
    CameraNvrChannel? NvrChannel = null);

/// <summary>
/// NVR camera channel metadata.
/// </summary>
public record CameraNvrChannel(
    int ParentNvrId,
    string ParentNvrName,
    int ChannelId,
    int? ChannelStatus);

/// <summary>
/// Summary of an AI detection event.
/// </summary>
public record AiDetectionEvent(
    string Id,
    string Timestamp,
    string Type,
    string Channel,
    string Signal);

/// <summary>
/// Row returned by local AI semantic search, with an optional snapshot path.
/// </summary>
public record CameraSearchHit(
    string Id,
    int DeviceId,
    double Score,
    IReadOnlyList<string> Labels,
    string Timestamp,
    string? SnapshotPath);

/// <summary>
/// Switch and uplink health reported for a camera.
/// </summary>
public record CameraUplinkHealth(
    int DeviceId,
    int? SwitchId,
    string? SwitchPort,
    string? UplinkPort,
    string? UplinkStatus,
    bool? UplinkCarrier,
    int? Errors);
