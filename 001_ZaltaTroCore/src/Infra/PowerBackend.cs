using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Infra;

/// <summary>
/// Metadata payload for editing a configured power device.
/// </summary>
public record PowerDeviceUpdate(
    string? Name = null,
    string? Ip = null,
    string? SnmpCommunity = null,
    string? ModbusPort = null,
    int? ModbusAddress = null,
    double? ElectricityRate = null,
    string? Currency = null,
    string? NasVendor = null,
    string? NasModel = null,
    string? NasUsername = null,
    string? NasPassword = null,
    int? NasPort = null,
    bool? Enabled = null);

/// <summary>
/// Normalized UPS / power-backend status.
/// </summary>
/// <param name="Name">UPS name.</param>
/// <param name="Model">Device model / product string.</param>
/// <param name="Manufacturer">Manufacturer.</param>
/// <param name="Serial">Serial number.</param>
/// <param name="Status">Raw status string, e.g. "OL CHRG", "OB DISCHRG", "OB LB".</param>
/// <param name="StatusText">Human-readable status for display.</param>
/// <param name="BatteryCharge">Battery charge percentage.</param>
/// <param name="LoadPercent">Load percentage.</param>
/// <param name="RuntimeMin">Estimated runtime remaining in minutes.</param>
/// <param name="RuntimeHuman">Runtime formatted for display.</param>
/// <param name="VoltageInput">Input voltage in volts.</param>
/// <param name="VoltageOutput">Output voltage in volts.</param>
/// <param name="Alarms">Active alarms list.</param>
/// <param name="Source">Where the status was read from.</param>
/// <param name="Mode">Power mode.</param>
/// <param name="IsStub">True when the status is a placeholder.</param>
public record NutStatus(
    string Name,
    string Model,
    string Manufacturer,
    string Serial,
    string Status,
    string StatusText,
    int BatteryCharge,
    double LoadPercent,
    int RuntimeMin,
    string RuntimeHuman,
    double VoltageInput,
    double VoltageOutput,
    IReadOnlyList<string> Alarms,
    string Source,
    string Mode,
    bool IsStub);

/// <summary>
/// A stored power alert record.
/// </summary>
/// <param name="Id">Unique identifier (e.g. "demo-battery-001").</param>
/// <param name="Timestamp">Timestamp of the alert.</param>
/// <param name="Device">Device label.</param>
/// <param name="DeviceType">Device type key.</param>
/// <param name="Type">Alert type key.</param>
/// <param name="Severity">Alert severity.</param>
/// <param name="Message">Human-readable alert message.</param>
/// <param name="Status">Current alert status.</param>
public record PowerAlert(
    string Id,
    string Timestamp,
    string Device,
    string DeviceType,
    string Type,
    string Severity,
    string Message,
    string Status)
{
    /// <summary>True when the alert ID starts with "demo-".</summary>
    public bool IsDemo => Id.StartsWith("demo-", StringComparison.Ordinal);
}
