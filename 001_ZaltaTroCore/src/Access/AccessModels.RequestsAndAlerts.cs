/*
 * Immutable records carrying access-control data: requests to create people and doors, alerts
 * raised about doors, and status replies to creations and door actions.
 */
namespace ZaltaTro.Core.Access;

using System.Text.Json;

public record PersonCreate(string Name, string? Mac = null, string? BadgeUid = null, string Role = "guest", int? SiteId = null);

/// <summary>
/// Omitted arguments give relay port "1" and a five-minute open-too-long threshold.
/// </summary>
public record DoorCreate(string Name, int? DeviceId = null, string RelayPort = "1", int? SiteId = null, int OpenTooLongMinutes = 5, int? CameraDeviceId = null);

public record AccessAlert(long Id, int DoorId, string DoorName, string AlertType, string Severity, string Message, int ThresholdMinutes, string CreatedAt, string? ResolvedAt, string OpenedAt, string ClosedAt, string? SnapshotPath = null);

public record AccessCreateResult(int Id, string Status);

/// <summary>
/// Mqtt stays null unless a caller supplies a JSON payload.
/// </summary>
public record DoorActionResult(string Status, int DoorId, string DoorName, JsonElement? Mqtt = null);
