/*
 * Positional records carry reseller portal data: an SLA report summarising devices over a period,
 * per-device warranty and service contract terms, and a notification profile plus the narrower
 * shape used to update it.
 */
using System.Collections.Generic;

namespace ZaltaTro.Core.Portal;

/// <summary>
/// UptimePercentage is nullable, so a report can exist with no uptime figure, and consumers must
/// handle that case.
/// </summary>
public record ResellerPortalSlaReport(
    string Period,
    string PeriodLabel,
    int TotalDevices,
    int OfflineCount,
    double? UptimePercentage,
    string AverageRecoveryTime,
    IReadOnlyList<ResellerPortalSlaDevice> Devices);

/// <summary>
/// Warranty and service end dates are held as strings beside their status strings, so nothing here
/// parses or checks them.
/// </summary>
public record ResellerPortalContract(
    string Name,
    string Ip,
    string Vendor,
    string WarrantyEnd,
    string ServiceEnd,
    string ServicePlan,
    string ContractNotes,
    string WarrantyStatus,
    string ServiceStatus);

public record ResellerPortalProfile(
    int Id,
    string CompanyName,
    string NotifyEmail,
    string TelegramChatId,
    string LineToken,
    string WebhookUrl,
    IReadOnlyList<string> NotifyOn,
    bool IsActive,
    string CreatedAt);

/// <summary>
/// Id, IsActive and CreatedAt are absent here, so an update in this shape cannot carry changes to
/// them.
/// </summary>
public record ResellerPortalProfileUpdate(
    string CompanyName,
    string NotifyEmail,
    string TelegramChatId,
    string LineToken,
    string WebhookUrl,
    IReadOnlyList<string> NotifyOn);
