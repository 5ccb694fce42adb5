/*
 * Wraps the portal voucher HTTP endpoints: listing a portal's vouchers, generating a batch,
 * revoking one voucher and reading a revenue summary. Each request goes through the shared
 * FenvoRixApiClient. On a non-success status, the response body becomes a PortalVoucherException
 * whose message comes from ExtractDetailMessage. Successful bodies are read with JsonDocument
 * through lenient TryGet helpers that return null for a missing or wrongly typed property, and
 * callers replace that null with a default. A success body that is not valid JSON yields an empty
 * or zeroed result instead of an error.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Portal;

public class PortalVoucherClient : IPortalVoucherClient
{
    /// <summary>
    /// Drops null-valued properties so that BuildBatchPayload sends only the options a caller set;
    /// new VoucherBatchCreate(5) serializes as {"count":5}.
    /// </summary>
    private static readonly JsonSerializerOptions OmitNulls = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Every request in this class is sent through this client using a relative path.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public PortalVoucherClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// A root that is not an array, or a body that is not JSON, gives an empty list rather than an
    /// error.
    /// </summary>
    public async Task<IReadOnlyList<Voucher>> GetVouchersAsync(int portalId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/portal/vouchers/{portalId}");
        var response = await _api.SendAsync(request);
        // The body is read before the status check so the failure branch can pass it to
        // ExtractDetailMessage.
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch vouchers ({(int)response.StatusCode})";
            throw new PortalVoucherException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Array)
                return Array.Empty<Voucher>();

            var list = new List<Voucher>();
            foreach (var item in root.EnumerateArray())
            {
                // Array entries that are not objects are skipped silently, so the list can be
                // shorter than the JSON array.
                if (item.ValueKind == JsonValueKind.Object)
                    list.Add(ParseVoucher(item));
            }
            return list;
        }
        catch (JsonException)
        {
            return Array.Empty<Voucher>();
        }
    }

    /// <summary>
    /// Only Count is set here, so every other option is null and left out of the payload.
    /// </summary>
    public Task<VoucherBatchResult> GenerateVouchersAsync(int portalId, int count)
        => GenerateVouchersWithOptionsAsync(portalId, new VoucherBatchCreate(count));

    public async Task<VoucherBatchResult> GenerateVouchersWithOptionsAsync(
        int portalId,
        VoucherBatchCreate options)
    {
        var json = BuildBatchPayload(options);
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/portal/vouchers/{portalId}/batch")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };

        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to generate vouchers ({(int)response.StatusCode})";
            throw new PortalVoucherException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            var codes = new List<string>();
            // A missing or non-array "codes" gives an empty list, and non-string entries are
            // dropped, so Codes can hold fewer items than Created reports.
            if (root.TryGetProperty("codes", out var codesEl)
                && codesEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in codesEl.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                        codes.Add(item.GetString()!);
                }
            }

            // A missing "created" becomes 0 and a missing "batch_name" becomes an empty string.
            return new VoucherBatchResult(
                Created: TryGetInt(root, "created") ?? 0,
                BatchName: TryGetString(root, "batch_name") ?? string.Empty,
                Codes: codes);
        }
        catch (JsonException)
        {
            return new VoucherBatchResult(Created: 0, BatchName: string.Empty, Codes: Array.Empty<string>());
        }
    }

    /// <summary>
    /// The body is read only on failure, because a successful revoke returns nothing to the caller.
    /// </summary>
    public async Task RevokeVoucherAsync(int voucherId)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/portal/vouchers/{voucherId}/revoke");
        var response = await _api.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to revoke voucher {voucherId} ({(int)response.StatusCode})";
            throw new PortalVoucherException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    public async Task<VoucherRevenue> GetRevenueAsync(int portalId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/portal/vouchers/{portalId}/revenue");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch voucher revenue ({(int)response.StatusCode})";
            throw new PortalVoucherException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // The by_status lookup is done once, so Stat can fall back for each status on its own.
            var hasByStatus = root.TryGetProperty("by_status", out var byStatus)
                && byStatus.ValueKind == JsonValueKind.Object;

            // For {"by_status":{"used":{"count":"3","amount":12.5}}}, Used becomes (3, 12.5)
            // because TryGetInt accepts numeric strings, while the other four statuses get (0, 0).
            VoucherRevenueStatus Stat(string name) =>
                hasByStatus && byStatus.TryGetProperty(name, out var s) && s.ValueKind == JsonValueKind.Object
                    ? new VoucherRevenueStatus(TryGetInt(s, "count") ?? 0, TryGetDouble(s, "amount") ?? 0)
                    : new VoucherRevenueStatus(0, 0);

            return new VoucherRevenue(
                PortalId: TryGetInt(root, "portal_id") ?? portalId,
                Currency: TryGetString(root, "currency") ?? string.Empty,
                RevenueTotal: TryGetDouble(root, "revenue_total") ?? 0,
                Unused: Stat("unused"),
                Active: Stat("active"),
                Used: Stat("used"),
                Expired: Stat("expired"),
                Revoked: Stat("revoked"));
        }
        catch (JsonException)
        {
            return new VoucherRevenue(
                PortalId: portalId,
                Currency: string.Empty,
                RevenueTotal: 0,
                Unused: new VoucherRevenueStatus(0, 0),
                Active: new VoucherRevenueStatus(0, 0),
                Used: new VoucherRevenueStatus(0, 0),
                Expired: new VoucherRevenueStatus(0, 0),
                Revoked: new VoucherRevenueStatus(0, 0));
        }
    }

    /// <summary>
    /// The anonymous object's property names are the snake_case names sent on the wire, and
    /// OmitNulls removes every unset option.
    /// </summary>
    private static string BuildBatchPayload(VoucherBatchCreate c)
    {
        var create = new
        {
            count = c.Count,
            batch_name = c.BatchName,
            duration_min = c.DurationMin,
            data_limit_mb = c.DataLimitMb,
            bandwidth_mbps = c.BandwidthMbps,
            max_devices = c.MaxDevices,
            price = c.Price,
            currency = c.Currency
        };
        return JsonSerializer.Serialize(create, OmitNulls);
    }

    /// <summary>
    /// Count-like and text fields default to 0 or an empty string, while BatchName, DataLimitMb,
    /// BandwidthMbps, UsedByMac and the timestamps stay null when absent, so callers can tell "not
    /// set" apart.
    /// </summary>
    private static Voucher ParseVoucher(JsonElement obj)
    {
        return new Voucher(
            Id: TryGetInt(obj, "id") ?? 0,
            PortalId: TryGetInt(obj, "portal_id") ?? 0,
            Code: TryGetString(obj, "code") ?? string.Empty,
            BatchName: TryGetString(obj, "batch_name"),
            DurationMin: TryGetInt(obj, "duration_min") ?? 0,
            DataLimitMb: TryGetDouble(obj, "data_limit_mb"),
            BandwidthMbps: TryGetDouble(obj, "bandwidth_mbps"),
            MaxDevices: TryGetInt(obj, "max_devices") ?? 0,
            Price: TryGetDouble(obj, "price") ?? 0,
            Currency: TryGetString(obj, "currency") ?? string.Empty,
            Status: TryGetString(obj, "status") ?? string.Empty,
            UsedByMac: TryGetString(obj, "used_by_mac"),
            UsedAt: TryGetDateTime(obj, "used_at"),
            ExpiresAt: TryGetDateTime(obj, "expires_at"),
            CreatedAt: TryGetDateTime(obj, "created_at"));
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string: 5 and "5" both give 5, while 5.5 fails
    /// TryGetInt32 and "abc" fails parsing, so both give null.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el))
            return null;
        switch (el.ValueKind)
        {
            case JsonValueKind.String when int.TryParse(el.GetString(), out var s):
                return s;
            case JsonValueKind.Number when el.TryGetInt32(out var n):
                return n;
            default:
                return null;
        }
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string; with AllowThousands, "1,234.5" gives 1234.5.
    /// </summary>
    private static double? TryGetDouble(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el))
            return null;
        switch (el.ValueKind)
        {
            // double.TryParse uses the invariant culture, so "1.5" parses as 1.5 under any
            // current culture.
            case JsonValueKind.String when double.TryParse(el.GetString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var s):
                return s;
            case JsonValueKind.Number when el.TryGetDouble(out var n):
                return n;
            default:
                return null;
        }
    }

    /// <summary>
    /// Only real JSON strings count, so a number such as 42 returns null rather than "42".
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el) || el.ValueKind != JsonValueKind.String)
            return null;
        return el.GetString();
    }

    /// <summary>
    /// A missing, non-string or unparseable timestamp gives null instead of throwing.
    /// </summary>
    private static DateTimeOffset? TryGetDateTime(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el) || el.ValueKind != JsonValueKind.String)
            return null;
        return DateTimeOffset.TryParse(el.GetString(), out var parsed) ? parsed : null;
    }

    // Portal backend errors are usually `{"detail": "..."}`. Pydantic-style
    // `{"detail": [{"msg": "..."}, ...]}` arrays are joined into one clean string.
    private static string ExtractDetailMessage(string body, string fallback)
    {
        // Invalid JSON, a missing "detail" or an empty message all end at the caller's fallback,
        // which includes the status code.
        try
        {
            var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var detail))
            {
                // {"detail":{"message":"x"}} yields "x". {"detail":[{"msg":"a"},{"msg":"b"}]}
                // yields "a; b". Items without a string msg are dropped, and an empty join falls
                // back.
                string? message = detail.ValueKind switch
                {
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Object => detail.TryGetProperty("message", out var m) ? m.GetString() : null,
                    JsonValueKind.Array => string.Join(
                        "; ",
                        detail.EnumerateArray()
                            .Select(item =>
                                item.ValueKind == JsonValueKind.Object
                                    && item.TryGetProperty("msg", out var msgEl)
                                    && msgEl.ValueKind == JsonValueKind.String
                                    ? msgEl.GetString()
                                    : null)
                            .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null
                };
                // An empty message counts as no message, so the exception text always has content.
                if (!string.IsNullOrEmpty(message))
                    return message!;
            }
        }
        catch (JsonException)
        {
            // Body wasn't JSON; fall back below.
        }
        return fallback;
    }
}
