using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// A registered inventory device: name, MAC, IP, model, device type, status,
/// serial number, site, warranty and licence status.
///
/// Pure data type.
/// </summary>
public record InventoryAsset(
    int Id,
    string Name,
    string Mac,
    string Ip,
    string Model,
    string DeviceType,
    string Status,
    string SerialNumber,
    string SiteName,
    string WarrantyStatus,
    string LicenseStatus);
