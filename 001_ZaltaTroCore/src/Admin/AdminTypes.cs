/*
 * Declares immutable record types for reseller data and for device binding input; they hold
 * values, define no methods of their own, and compare by value.
 */
namespace ZaltaTro.Core.Admin;

public record Reseller(
    int     Id,
    string  CompanyName,
    string  NotifyEmail,
    bool    IsActive,
    string  CreatedAt,
    int?    DistributorId,
    string? DistributorName,
    int     DeviceCount);

public record ResellerCreate(
    string  CompanyName,
    string  NotifyEmail,
    string? TelegramChatId,
    string? LineToken,
    string? WebhookUrl,
    IReadOnlyList<string> NotifyOn,
    int?    DistributorId,
    string? UserEmail,
    string? UserPassword);

/// <summary>
/// Has the same contact and notification fields as ResellerCreate, but no distributor or user
/// credential fields.
/// </summary>
public record ResellerUpdate(
    string  CompanyName,
    string  NotifyEmail,
    string? TelegramChatId,
    string? LineToken,
    string? WebhookUrl,
    IReadOnlyList<string> NotifyOn);

/// <summary>
/// Only DeviceId is required; every other parameter defaults to null, so a binding can be built
/// from a device id alone.
/// </summary>
public record DeviceBindingCreate(
    int DeviceId,
    string? AlertEmail = null,
    string? WebhookUrl = null,
    string? WarrantyStart = null,
    string? WarrantyEnd = null,
    string? ServiceStart = null,
    string? ServiceEnd = null,
    string? ServicePlan = null,
    string? ContractNotes = null,
    int? NotifyDaysBefore = null);
