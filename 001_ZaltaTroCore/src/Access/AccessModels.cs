namespace ZaltaTro.Core.Access;

/// <summary>Door controlled by badge scanners.</summary>
public record AccessDoor(int Id, string Name, int? DeviceId, string? RelayPort, int? SiteId,
    bool IsActive, int OpenTooLongMinutes, string? DeviceName,
    int? CameraDeviceId = null, string? CameraName = null);

/// <summary>Person with badge UID or QR token for door access.</summary>
public record AccessPerson(int Id, string Name, string? Mac, string? BadgeUid, string? QrToken,
    string? QrExpiresAt, string? Role, bool IsActive, string? CreatedAt, int? SiteId);

/// <summary>Access event log entry.</summary>
public record AccessLog(long Id, int? PersonId, int? DoorId, string? Action, string? Method,
    bool Granted, string? Timestamp, string? PersonName, string? DoorName,
    string? SnapshotPath = null);
