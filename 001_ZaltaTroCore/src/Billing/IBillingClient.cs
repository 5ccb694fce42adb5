/*
 * Declares nullable billing reads, invoice generation returning an int, and marking an invoice
 * paid by its int id.
 */
namespace ZaltaTro.Core.Billing;

public interface IBillingClient
{
    Task<BillingSummary?> GetSummaryAsync();
    Task<IReadOnlyList<BillingAccount>?> GetAccountsAsync();
    Task<IReadOnlyList<Invoice>?> GetInvoicesAsync();
    Task<int> GenerateInvoiceAsync(InvoiceGenerateRequest request);
    Task MarkPaidAsync(int invoiceId);
}
