/*
 * Per-portal voucher listing, revenue and batch generation, by plain count or by a
 * VoucherBatchCreate; revocation takes only the voucher id.
 */
namespace ZaltaTro.Core.Portal;

public interface IPortalVoucherClient
{
    Task<IReadOnlyList<Voucher>> GetVouchersAsync(int portalId);
    Task<VoucherBatchResult> GenerateVouchersAsync(int portalId, int count);
    Task<VoucherBatchResult> GenerateVouchersWithOptionsAsync(int portalId, VoucherBatchCreate options);
    Task RevokeVoucherAsync(int voucherId);
    Task<VoucherRevenue> GetRevenueAsync(int portalId);
}
