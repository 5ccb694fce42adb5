/*
 * Wraps the reseller portal's HTTP endpoints and turns each JSON response into the portal's model
 * records over one shared FenvoRixApiClient. Every read goes through GetObjectAsync, which throws
 * when the status is not a success and otherwise returns the parsed root. The small field readers
 * then pick values by key and put null, zero, false or an empty sequence in place of any key that
 * is missing or has the wrong JSON kind, so a partial payload still yields an object. The one
 * write, UpdateProfileAsync, sends the profile with PUT and reports failure through the same Error
 * builder.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Portal;

// VoucherBatchCreate, VoucherRevenueStatus and VoucherRevenue: single copy built in PortalVoucherModels.cs.

public class PortalVoucherException : Exception
{
    /// <summary>
    /// Keeps the numeric HTTP status with the message so both reach the catch site together.
    /// </summary>
    public PortalVoucherException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

public class ResellerPortalClient : IResellerPortalClient
{
    private readonly FenvoRixApiClient _api;
    public ResellerPortalClient(FenvoRixApiClient api) { _api = api; }

    public async Task<ResellerPortalDashboard> GetDashboardAsync()
    {
        var json = await GetObjectAsync("/api/portal/dashboard");
        return new ResellerPortalDashboard(
            Int(json, "total_devices"), Int(json, "online"), Int(json, "offline"),
            Double(json, "uptime_pct"), Int(json, "alerts_this_month"), Int(json, "contracts_expiring"));
    }

    public async Task<IReadOnlyList<ResellerPortalDevice>> GetDevicesAsync()
    {
        var json = await GetObjectAsync("/api/portal/devices");
        return Array(json, "devices").Select(item => new ResellerPortalDevice(
            Int(item, "id"), String(item, "name"), String(item, "ip"), String(item, "status"),
            String(item, "vendor"), String(item, "device_type"), String(item, "updated_at"),
            String(item, "warranty_end"), String(item, "service_end"), String(item, "service_plan"),
            String(item, "warranty_status"), String(item, "service_status"))).ToList();
    }

    public async Task<IReadOnlyList<ResellerPortalAlert>> GetAlertsAsync(int limit = 100)
    {
        // The limit is clamped before it is sent, so 500 becomes 200 and 0 or a negative value
        // becomes 1.
        var json = await GetObjectAsync($"/api/portal/alerts?limit={Math.Clamp(limit, 1, 200)}");
        return Array(json, "alerts").Select(item => new ResellerPortalAlert(
            Int(item, "id"), Int(item, "device_id"), String(item, "device_name"), String(item, "ip"),
            String(item, "event_type"), String(item, "channel"), String(item, "status"),
            String(item, "notified_at"), String(item, "created_at"))).ToList();
    }

    public async Task<ResellerPortalSlaReport> GetSlaReportAsync(string? month = null)
    {
        // A null, empty or whitespace month sends no query at all, while any other value is
        // percent-escaped, so "2024-05" goes through unchanged and spaces become %20.
        var path = string.IsNullOrWhiteSpace(month) ? "/api/portal/reports/sla"
            : "/api/portal/reports/sla?month=" + Uri.EscapeDataString(month);
        var json = await GetObjectAsync(path);
        return new ResellerPortalSlaReport(
            String(json, "period"), String(json, "period_label"), Int(json, "total_devices"),
            Int(json, "offline_count"), NullableDouble(json, "uptime_percentage"), String(json, "avg_recovery_time"),
            Array(json, "device_stats").Select(item => new ResellerPortalSlaDevice(
                String(item, "name"), String(item, "ip"), String(item, "vendor"),
                String(item, "status"), Int(item, "down_events"))).ToList());
    }

    public async Task<IReadOnlyList<ResellerPortalContract>> GetExpiringContractsAsync(int days = 30)
    {
        // Unlike the alert limit, days is passed through with no clamping.
        var json = await GetObjectAsync($"/api/portal/contracts/expiring?days={days}");
        return Array(json, "expiring").Select(item => new ResellerPortalContract(
            String(item, "name"), String(item, "ip"), String(item, "vendor"), String(item, "warranty_end"),
            String(item, "service_end"), String(item, "service_plan"), String(item, "contract_notes"),
            String(item, "warranty_status"), String(item, "service_status"))).ToList();
    }

    public async Task<ResellerPortalProfile?> GetProfileAsync()
    {
        var json = await GetObjectAsync("/api/portal/profile");
        // Returns null when "profile" is missing or is not a JSON object, for example a JSON null.
        // Entries of notify_on that are not strings read as null from GetString and are then
        // filtered out.
        return json.TryGetProperty("profile", out var profile) && profile.ValueKind == JsonValueKind.Object
            ? new ResellerPortalProfile(
                Int(profile, "id"), String(profile, "company_name"), String(profile, "notify_email"),
                String(profile, "telegram_chat_id"), String(profile, "line_token"), String(profile, "webhook_url"),
                Array(profile, "notify_on").Select(x => x.GetString()).Where(x => x is not null).Cast<string>().ToList(),
                Bool(profile, "is_active"), String(profile, "created_at"))
            : null;
    }

    public async Task UpdateProfileAsync(ResellerPortalProfileUpdate update)
    {
        // The anonymous type's member names become the JSON keys exactly as written, since the
        // default serializer options apply no naming policy, and null update values are sent as
        // JSON null.
        var payload = JsonSerializer.Serialize(new
        {
            company_name = update.CompanyName,
            notify_email = update.NotifyEmail,
            telegram_chat_id = update.TelegramChatId,
            line_token = update.LineToken,
            webhook_url = update.WebhookUrl,
            notify_on = update.NotifyOn,
        });
        var response = await _api.SendAsync(new HttpRequestMessage(
            HttpMethod.Put, "/api/portal/profile")
        { Content = new StringContent(payload, Encoding.UTF8, "application/json") });
        // The response body is read only on the failure path, where Error may take its message
        // from it.
        if (!response.IsSuccessStatusCode)
            throw Error(await response.Content.ReadAsStringAsync(), response.StatusCode,
                "Failed to update reseller profile");
    }

    public async Task<PortalBranding> GetBrandingAsync()
    {
        var json = await GetObjectAsync("/api/branding");
        return new PortalBranding(
            String(json, "company_name"),
            String(json, "logo_url"),
            String(json, "primary_color"),
            String(json, "favicon_url"));
    }

    /// <summary>
    /// Shared GET path for every read method: failure becomes an exception, and success is parsed
    /// as JSON, so a non-JSON success body makes JsonDocument.Parse throw JsonException.
    /// </summary>
    private async Task<JsonElement> GetObjectAsync(string path)
    {
        var response = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Get, path));
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw Error(body, response.StatusCode, $"Failed to fetch reseller portal data ({(int)response.StatusCode})");
        // Clone returns an element that no longer depends on the JsonDocument, so callers can keep
        // it after the document itself is gone.
        return JsonDocument.Parse(body).RootElement.Clone();
    }

    /// <summary>
    /// Uses the server's "detail" string as the message when the body is a JSON object that has
    /// one; a body that is not JSON, or a detail that is missing or not a string, gives the
    /// fallback text instead.
    /// </summary>
    private static ResellerPortalException Error(string body, HttpStatusCode status, string fallback)
    {
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String)
                return new ResellerPortalException((int)status, detail.GetString() ?? fallback);
        }
        catch (JsonException) { }
        return new ResellerPortalException((int)status, fallback);
    }

    private static IEnumerable<JsonElement> Array(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray()
            : Enumerable.Empty<JsonElement>();

    private static string? String(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only a number that fits in Int32 is returned, so 3.5 or 3000000000 read as 0, the same as a
    /// missing key.
    /// </summary>
    private static int Int(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : 0;

    /// <summary>
    /// Folds a missing or non-numeric value to 0, whereas the SLA report reads NullableDouble so an
    /// absent uptime stays null.
    /// </summary>
    private static double Double(JsonElement root, string name) => NullableDouble(root, name) ?? 0;

    private static double? NullableDouble(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)
            ? number
            : null;

    /// <summary>
    /// Only a literal JSON true gives true, so the string "true" or the number 1 read as false.
    /// </summary>
    private static bool Bool(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
}
