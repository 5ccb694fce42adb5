/*
 * Plain records that carry voucher data between PortalVoucherClient and its callers; nullable
 * members mark values that the backend may omit or the caller may leave unset.
 */
namespace ZaltaTro.Core.Portal;

public record Voucher(
    int Id,
    int PortalId,
    string Code,
    string? BatchName,
    int DurationMin,
    double? DataLimitMb,
    double? BandwidthMbps,
    int MaxDevices,
    double Price,
    string Currency,
    string Status,
    string? UsedByMac,
    DateTimeOffset? UsedAt,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? CreatedAt);

/// <summary>
/// Only Count is required, and each option left null is omitted from the batch request JSON.
/// </summary>
public record VoucherBatchCreate(
    int Count,
    string? BatchName = null,
    int? DurationMin = null,
    double? DataLimitMb = null,
    double? BandwidthMbps = null,
    int? MaxDevices = null,
    double? Price = null,
    string? Currency = null);

public record VoucherBatchResult(
    int Created,
    string BatchName,
    IReadOnlyList<string> Codes);

/// <summary>
/// Count and amount for one voucher status, set to zero when the response lacks that status.
/// </summary>
public record VoucherRevenueStatus(int Count, double Amount);

public record VoucherRevenue(
    int PortalId,
    string Currency,
    double RevenueTotal,
    VoucherRevenueStatus Unused,
    VoucherRevenueStatus Active,
    VoucherRevenueStatus Used,
    VoucherRevenueStatus Expired,
    VoucherRevenueStatus Revoked);
