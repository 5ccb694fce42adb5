using ZaltaTro.Core.Fleet;

namespace ZaltaTro.Core.Admin;

/// <summary>
/// One read-only asset inventory row for a tenant, with warranty and license
/// expirations flagged by status and days left.
/// </summary>
public record AssetInventoryItem(
    int Id,
    string Name,
    string Mac,
    string Ip,
    string Model,
    string FirmwareVersion,
    string DeviceType,
    string Status,
    string SerialNumber,
    string InstallLocation,
    string PurchaseDate,
    string WarrantyExpires,
    string LicenseType,
    string LicenseExpires,
    string Notes,
    string ContactPerson,
    string ContactPhone,
    string SiteName,
    string RackLocation,
    double? Latitude,
    double? Longitude,
    string CreatedAt,
    string LastSeen,
    string WarrantyStatus,
    int? WarrantyDaysLeft,
    string LicenseStatus,
    int? LicenseDaysLeft)
{
    /// <summary>raw <see cref="DeviceType"/> → human-readable label.</summary>
    public string FriendlyType => DeviceTypeLabel.Friendly(DeviceType);
}

/// <summary>
/// One page of asset inventory rows + the total row count + the limit/offset
/// the page was fetched at.
/// </summary>
public record AssetInventoryPage(IReadOnlyList<AssetInventoryItem> Assets, int Total, int Limit, int Offset);

/// <summary>
/// Fleet rollup: total device count, online count, warranty expiring/expired counts.
/// </summary>
public record AssetInventorySummary(int TotalDevices, int OnlineDevices, int WarrantyExpiring30d, int WarrantyExpired);
