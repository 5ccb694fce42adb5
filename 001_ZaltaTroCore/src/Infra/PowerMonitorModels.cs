namespace ZaltaTro.Core.Infra;

/// <summary>
/// Positional record with value equality over all fields. Unlike PowerDeviceCreate, it has no
/// Id-less form and no NAS password field.
/// </summary>
public record PowerDevice(
    int Id,
    string Name,
    string Type,
    string? Ip,
    string? SnmpCommunity,
    string? SnmpVersion,
    string? ModbusPort,
    int? ModbusAddress,
    double? ElectricityRate,
    string? Currency,
    string? NasVendor,
    string? NasModel,
    string? NasUsername,
    int? NasPort,
    bool Enabled);

/// <summary>
/// Only Name and Type are required. Every other field defaults to null, except Enabled, which
/// defaults to true, so a device created without naming Enabled starts enabled.
/// </summary>
public record PowerDeviceCreate(
    string Name,
    string Type,
    string? Ip = null,
    string? SnmpCommunity = null,
    string? SnmpVersion = null,
    string? ModbusPort = null,
    int? ModbusAddress = null,
    double? ElectricityRate = null,
    string? Currency = null,
    string? NasVendor = null,
    string? NasModel = null,
    string? NasUsername = null,
    string? NasPassword = null,
    int? NasPort = null,
    bool Enabled = true);
