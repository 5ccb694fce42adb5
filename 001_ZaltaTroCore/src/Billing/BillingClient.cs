/*
 * Sends billing requests through the shared FenvoRixApiClient and turns each JSON reply into
 * billing records. Every public method goes through GetAsync or SendAsync, which read the whole
 * body first and turn a non-2xx status into a BillingException whose message comes from
 * ExtractDetailMessage. The read methods then map fields with TryGetInt, TryGetDouble and
 * TryGetString, so a missing or mistyped field becomes a default (0, empty text, "unknown" or
 * null) rather than an error. The client holds no state beyond the api client it is given.
 */
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Billing;

/// <summary>
/// Client for the cloud's own billing endpoints under <c>/api/billing</c>: the summary, accounts
/// and invoices, invoice generation and marking an invoice paid. A non-2xx reply throws
/// <see cref="BillingException"/> with the server's detail; a 2xx reply with no body means nothing
/// is available and reads as null.
/// </summary>
public class BillingClient : IBillingClient
{
    private readonly FenvoRixApiClient _api;

    public BillingClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<BillingSummary?> GetSummaryAsync()
    {
        var root = await GetAsync("/api/billing/summary", "Failed to fetch billing summary");
        // A root that is not an object, such as an array, is treated as no summary rather than as
        // an error.
        if (root is not { ValueKind: JsonValueKind.Object } summary)
        {
            return null;
        }

        var models = new List<string>();
        // A missing or non-array supported_models gives an empty list; only non-empty string
        // entries are kept.
        if (summary.TryGetProperty("supported_models", out var modelsEl) && modelsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var model in modelsEl.EnumerateArray())
            {
                if (model.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(model.GetString()))
                {
                    models.Add(model.GetString()!);
                }
            }
        }

        // Each count falls back to 0 when it is missing or unreadable, so a partial reply still
        // gives a full record; for example {"paid": "3"} gives Paid 3 and every other count 0.
        return new BillingSummary(
            ActiveAccounts: TryGetInt(summary, "active_accounts") ?? 0,
            TotalInvoices: TryGetInt(summary, "total_invoices") ?? 0,
            Paid: TryGetInt(summary, "paid") ?? 0,
            Pending: TryGetInt(summary, "pending") ?? 0,
            TotalRevenueTwd: TryGetDouble(summary, "total_revenue_twd") ?? 0,
            SupportedModels: models);
    }

    public async Task<IReadOnlyList<BillingAccount>?> GetAccountsAsync()
    {
        var root = await GetAsync("/api/billing/accounts", "Failed to fetch billing accounts");
        // Only an empty body returns null; any other JSON, even without the list, gives an empty
        // list through Items.
        if (root is null)
        {
            return null;
        }

        // Id falls back to 0 and Status to "unknown" when absent, while the optional text fields
        // stay null.
        return Items(root.Value, "accounts")
            .Select(item => new BillingAccount(
                Id: TryGetInt(item, "id") ?? 0,
                Name: TryGetString(item, "name") ?? string.Empty,
                ContactEmail: TryGetString(item, "contact_email"),
                BillingModel: TryGetString(item, "billing_model"),
                DeviceCount: TryGetInt(item, "device_count") ?? 0,
                Status: TryGetString(item, "status") ?? "unknown",
                CreatedAt: TryGetString(item, "created_at")))
            .ToList();
    }

    public async Task<IReadOnlyList<Invoice>?> GetInvoicesAsync()
    {
        var root = await GetAsync("/api/billing/invoices", "Failed to fetch invoices");
        if (root is null)
        {
            return null;
        }

        return Items(root.Value, "invoices")
            .Select(item => new Invoice(
                Id: TryGetInt(item, "id") ?? 0,
                InvoiceNumber: TryGetString(item, "invoice_number") ?? string.Empty,
                AccountId: TryGetInt(item, "account_id") ?? 0,
                AccountName: TryGetString(item, "account_name"),
                PeriodStart: TryGetString(item, "period_start"),
                PeriodEnd: TryGetString(item, "period_end"),
                BillingModel: TryGetString(item, "billing_model"),
                AmountTwd: TryGetDouble(item, "amount_twd") ?? 0,
                Status: TryGetString(item, "status") ?? "unknown",
                IssuedAt: TryGetString(item, "issued_at"),
                PaidAt: TryGetString(item, "paid_at")))
            .ToList();
    }

    /// <summary>
    /// The billing model is sent only when chosen. A 2xx reply without a numeric id throws with
    /// StatusCode 0: the invoice may exist, but its id is unknown here.
    /// </summary>
    public async Task<int> GenerateInvoiceAsync(InvoiceGenerateRequest request)
    {
        var payload = new Dictionary<string, object?>
        {
            ["account_id"] = request.AccountId,
            ["period_start"] = request.PeriodStart,
            ["period_end"] = request.PeriodEnd,
        };
        // A blank or whitespace-only model leaves the key out of the payload entirely.
        if (!string.IsNullOrWhiteSpace(request.BillingModel))
        {
            payload["billing_model"] = request.BillingModel;
        }

        // SendAsync has already thrown for a non-2xx status, so body here is a 2xx reply.
        var body = await SendAsync(HttpMethod.Post, "/api/billing/invoices/generate", payload, "Failed to generate invoice");
        try
        {
            // An empty or malformed body makes Parse throw JsonException, which ends at the same
            // missing-id error; an id sent as a numeric string also counts, so "42" gives 42.
            var root = JsonDocument.Parse(body).RootElement;
            if (root.ValueKind == JsonValueKind.Object && TryGetInt(root, "id") is { } id)
            {
                return id;
            }
        }
        catch (JsonException)
        {
            // falls through to the missing-id error below
        }
        throw new BillingException(0, "Invoice generation returned no invoice id; check the invoice list.");
    }

    public async Task MarkPaidAsync(int invoiceId)
    {
        // Serializing an empty dictionary sends "{}" as the JSON body; the reply body is not read
        // for any value.
        await SendAsync(HttpMethod.Post, $"/api/billing/invoices/{invoiceId}/mark-paid", new Dictionary<string, object?>(),
            $"Failed to mark invoice {invoiceId} paid");
    }

    /// <summary>
    /// A list body may be a bare array or an object carrying the array under <paramref name="key"/>;
    /// non-object entries are skipped.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement root, string key)
    {
        // default(JsonElement) has ValueKind Undefined, so the check below treats it as having no
        // array.
        var array = root.ValueKind == JsonValueKind.Array
            ? root
            : root.ValueKind == JsonValueKind.Object && root.TryGetProperty(key, out var inner) && inner.ValueKind == JsonValueKind.Array
                ? inner
                : default;
        // Entries that are not objects are dropped; for example [1, {"id": 2}] yields only the
        // second entry.
        return array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).ToList()
            : Enumerable.Empty<JsonElement>();
    }

    /// <summary>Null for an empty 2xx body; a malformed 2xx body propagates as JsonException.</summary>
    private async Task<JsonElement?> GetAsync(string path, string failure)
    {
        // The body is read before the status check so that an error can carry the server's own
        // detail.
        var response = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Get, path));
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // Without a usable detail, a 404 on the summary reads "Failed to fetch billing summary
            // (404)".
            var fallback = $"{failure} ({(int)response.StatusCode})";
            throw new BillingException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }
        // Clone gives an element that does not depend on the parsed JsonDocument, so callers can
        // still read it after this method returns.
        return JsonDocument.Parse(body).RootElement.Clone();
    }

    private async Task<string> SendAsync(HttpMethod method, string path, Dictionary<string, object?> payload, string failure)
    {
        var request = new HttpRequestMessage(method, path)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"{failure} ({(int)response.StatusCode})";
            throw new BillingException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        return body;
    }

    /// <summary>
    /// A number that does not fit in Int32, or a fractional one such as 3.5, returns null, as does
    /// any value that is neither a number nor a string.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var i) => i,
            JsonValueKind.String when int.TryParse(value.GetString(), out var s) => s,
            _ => null,
        };
    }

    /// <summary>
    /// A string value is parsed with the invariant culture, so "12.5" reads as 12.5 whatever the
    /// machine's locale.
    /// </summary>
    private static double? TryGetDouble(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetDouble(out var d) => d,
            JsonValueKind.String when double.TryParse(value.GetString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var s) => s,
            _ => null,
        };
    }

    /// <summary>
    /// A property that is present but not a string, such as a number, reads as null.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName) =>
        obj.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Accepts the three shapes of "detail": an object with "message", a plain string, or an array
    /// of objects whose "msg" strings are joined with "; ". Anything else yields the fallback.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        // A body that is not JSON, such as an HTML error page, makes Parse throw and lands on the
        // fallback.
        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            if (doc.ValueKind == JsonValueKind.Object && doc.TryGetProperty("detail", out var detailProp))
            {
                // For the array shape, [{"msg":"a"},{"msg":"b"}] gives "a; b"; entries without a
                // string msg are dropped.
                var detail = detailProp.ValueKind switch
                {
                    JsonValueKind.Object => detailProp.TryGetProperty("message", out var msgProp) && msgProp.ValueKind == JsonValueKind.String ? msgProp.GetString() : null,
                    JsonValueKind.String => detailProp.GetString(),
                    JsonValueKind.Array => string.Join(
                        "; ",
                        detailProp.EnumerateArray()
                            .Select(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var msgProp) && msgProp.ValueKind == JsonValueKind.String ? msgProp.GetString() : null)
                            .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An empty result from any shape, such as an array with no usable msg, also falls
                // through to the fallback.
                if (!string.IsNullOrEmpty(detail))
                {
                    return detail;
                }
            }
        }
        catch (JsonException)
        {
            // fall through to fallback
        }

        return fallback;
    }
}
