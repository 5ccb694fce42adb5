namespace ZaltaTro.Core.Config;

/// <summary>
/// A Zero-Touch Provisioning config entry returned by the API.
/// </summary>
public record ZtpConfigEntry(
    int Id,
    string MacAddress,
    string? Model,
    int? FirmwareId,
    bool IsActive,
    string? ProvisionedAt,
    string? CreatedAt,
    string? ConfigPreview,
    string? ConfigText);

/// <summary>
/// Payload for creating a new ZTP config entry.
/// </summary>
public record ZtpConfigCreate(
    string MacAddress,
    string ConfigText,
    string? Model = null,
    int? FirmwareId = null);

/// <summary>
/// Payload for updating an existing ZTP config entry.
/// Null fields are omitted (no change). Use ClearModel/ClearFirmwareId to explicitly null them.
/// </summary>
public record ZtpConfigUpdate(
    string? ConfigText = null,
    string? Model = null,
    int? FirmwareId = null,
    bool? IsActive = null,
    bool ClearModel = false,
    bool ClearFirmwareId = false);
