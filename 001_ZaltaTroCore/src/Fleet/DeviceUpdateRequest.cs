namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Body for PATCH /api/fleet-devices/{id} per docs/api-contract.md.
/// All fields optional — only set the keys you want changed.
///
/// All the fields below are nullable: pass null to leave the existing value alone.
/// </summary>
public record DeviceUpdateRequest(
    string? Name = null,
    string? Ip = null,
    int? Port = null,
    string? Username = null,
    string? Password = null,
    string? Notes = null,
    string? InstallLocation = null,
    string? Status = null,
    string? ApMode = null,
    string? DriverType = null,
    string? ProtocolVersion = null
);
