namespace ZaltaTro.Core.Fleet;

/// <summary>
/// One M2M gateway of the account, keyed by its serial number. Flags is the device's raw flag
/// bitmask; the detail view carries its labels.
/// </summary>
public record M2MDevice(
    string Sn,
    string Name,
    string? Model,
    string? FirmwareVersion,
    string? Ip,
    string? Mac,
    bool Online,
    string? LastSeen,
    int Flags);
