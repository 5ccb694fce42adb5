namespace ZaltaTro.Core.Billing;

/// <summary>
/// Headline billing figures from <c>GET /api/billing/summary</c>; SupportedModels lists the
/// billing models an invoice can be generated under.
/// </summary>
public record BillingSummary(
    int ActiveAccounts,
    int TotalInvoices,
    int Paid,
    int Pending,
    double TotalRevenueTwd,
    IReadOnlyList<string> SupportedModels);

/// <summary>One billed account from <c>GET /api/billing/accounts</c>.</summary>
public record BillingAccount(
    int Id,
    string Name,
    string? ContactEmail,
    string? BillingModel,
    int DeviceCount,
    string Status,
    string? CreatedAt);

/// <summary>One invoice from <c>GET /api/billing/invoices</c>; amounts are in TWD.</summary>
public record Invoice(
    int Id,
    string InvoiceNumber,
    int AccountId,
    string? AccountName,
    string? PeriodStart,
    string? PeriodEnd,
    string? BillingModel,
    double AmountTwd,
    string Status,
    string? IssuedAt,
    string? PaidAt);

/// <summary>
/// Body of an invoice generation for one account and period. A null BillingModel leaves the
/// account's own model to the server.
/// </summary>
public record InvoiceGenerateRequest(
    int AccountId,
    string PeriodStart,
    string PeriodEnd,
    string? BillingModel = null);

/// <summary>
/// Raised when a billing endpoint replies with a non-2xx status; StatusCode keeps the HTTP code
/// apart from the message.
/// </summary>
public class BillingException : Exception
{
    public int StatusCode { get; }

    public BillingException(int statusCode, string message) : base(message) => StatusCode = statusCode;
}
