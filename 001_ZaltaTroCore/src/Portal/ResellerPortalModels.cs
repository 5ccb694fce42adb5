/*
 * Immutable positional records carrying portal data: a dashboard summary, device rows, alert rows
 * and SLA rows; they only hold values, with no logic or checks.
 */
namespace ZaltaTro.Core.Portal;

public record ResellerPortalDashboard(
    int TotalDevices,
    int Online,
    int Offline,
    double UptimePercent,
    int AlertsThisMonth,
    int ContractsExpiring);

/// <summary>
/// Dates and statuses here are plain strings, so their format depends on whoever builds the record.
/// </summary>
public record ResellerPortalDevice(
    int Id,
    string Name,
    string Ip,
    string Status,
    string Vendor,
    string DeviceType,
    string UpdatedAt,
    string WarrantyEnd,
    string ServiceEnd,
    string ServicePlan,
    string WarrantyStatus,
    string ServiceStatus);

public record ResellerPortalAlert(
    int Id,
    int DeviceId,
    string DeviceName,
    string Ip,
    string EventType,
    string Channel,
    string Status,
    string NotifiedAt,
    string CreatedAt);

public record ResellerPortalSlaDevice(
    string Name,
    string Ip,
    string Vendor,
    string Status,
    int DownEvents);
