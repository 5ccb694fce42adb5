/*
 * Talks to a vendor portal over HTTP with JSON and turns each response into the records callers
 * use. LoginAsync must run first: it stores the returned bearer token, and SendAsync, which every
 * request goes through, refuses to send anything else until a token is set, while Logout clears
 * it. SendAsync attaches the token, serializes any body, turns a failed status into a
 * VendorPortalException and returns the parsed root element. The String, Int, Bool and Array
 * helpers read fields leniently, so absent fields become null, 0, false or an empty sequence
 * instead of throwing.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Vendor;

public sealed class VendorPortalClient : IVendorPortalClient
{
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    /// <summary>
    /// True only when the constructor created the client itself, so Dispose leaves a
    /// caller-supplied client for the caller to dispose.
    /// </summary>
    private readonly bool _ownsHttpClient;
    /// <summary>
    /// Set by a successful LoginAsync and cleared by Logout; null means every request except login
    /// is refused.
    /// </summary>
    private string? _vendorToken;

    public VendorPortalClient(string baseUrl, HttpClient? httpClient = null)
    {
        // Every path starts with '/', so a base ending in '/' would otherwise produce a double
        // slash before "api".
        _baseUrl = baseUrl.TrimEnd('/');
        _httpClient = httpClient ?? new HttpClient();
        _ownsHttpClient = httpClient is null;
    }

    public async Task<VendorLoginResult> LoginAsync(string email, string password)
    {
        // Login is the call that obtains the token, so it is the one request sent without one.
        var element = await SendAsync(HttpMethod.Post, "/api/vendor/login", new { email, password }, includeVendorToken: false);
        var accessToken = String(element, "access_token");
        // The HTTP call succeeded, so status 200 is reported; the earlier token, if any, stays in
        // place because it is only replaced below.
        if (string.IsNullOrWhiteSpace(accessToken))
            throw new VendorPortalException(200, "Vendor login did not return an access token");

        _vendorToken = accessToken;
        // Missing token_type or vendor_id come through as null.
        return new VendorLoginResult(accessToken, String(element, "token_type"), String(element, "vendor_id"));
    }

    public void Logout()
    {
        // After this, every call but LoginAsync throws InvalidOperationException before any
        // request is sent.
        _vendorToken = null;
    }

    public async Task<VendorSummary> GetSummaryAsync()
    {
        var element = await SendAsync(HttpMethod.Get, "/api/vendor/summary");
        return new VendorSummary(
            String(element, "vendor_id"),
            Int(element, "total_devices"),
            Int(element, "active_devices"),
            Int(element, "connected_devices"),
            Int(element, "slots_left"));
    }

    public async Task<IReadOnlyList<VendorDeviceStatus>> GetDeviceStatusAsync()
    {
        var element = await SendAsync(HttpMethod.Get, "/api/vendor/device/status");
        // A missing or non-array "devices" gives an empty list, and connected is true only for a
        // JSON true.
        return Array(element, "devices").Select(device => new VendorDeviceStatus(
            String(device, "mac_address"),
            String(device, "device_name"),
            String(device, "mqtt_client_id"),
            String(device, "topic_prefix"),
            Bool(device, "connected"),
            String(device, "status"),
            String(device, "expires_at"),
            String(device, "created_at"))).ToList();
    }

    public async Task<VendorMqttCredentials> OnboardDeviceAsync(string macAddress, string deviceName, string deviceModel)
    {
        var element = await SendAsync(
            HttpMethod.Post,
            "/api/vendor/device/onboard",
            new { mac_address = macAddress, device_name = deviceName, device_model = deviceModel });
        // When "topics" is absent, the default element has kind Undefined, so String returns null
        // for all four topic fields.
        var topics = element.TryGetProperty("topics", out var topicsElement) ? topicsElement : default;
        return new VendorMqttCredentials(
            String(element, "mqtt_broker"),
            Int(element, "mqtt_port"),
            String(element, "mqtt_username"),
            String(element, "mqtt_password"),
            String(element, "mqtt_client_id"),
            String(topics, "telemetry"),
            String(topics, "status"),
            String(topics, "command"),
            String(topics, "config"),
            String(element, "expires_at"),
            String(element, "note"));
    }

    public async Task<VendorReport> GetReportAsync(string macAddress)
    {
        // Escaping keeps the MAC in one path segment, e.g. "AA:BB" becomes "AA%3ABB".
        var element = await SendAsync(HttpMethod.Get, "/api/vendor/report/" + Uri.EscapeDataString(macAddress));
        var summaryElement = element.TryGetProperty("test_summary", out var testSummary)
            ? testSummary
            : default;
        // A missing test_summary leaves this with zero counts and null strings, as with topics
        // above.
        var summary = new VendorReportSummary(
            Int(summaryElement, "total_sessions"),
            Int(summaryElement, "total_messages_received"),
            String(summaryElement, "topic_prefix"),
            String(summaryElement, "broker"));
        return new VendorReport(
            String(element, "vendor_id"),
            String(element, "mac_address"),
            String(element, "device_model"),
            summary,
            Array(element, "sessions").Select(session => new VendorTestSession(
                String(session, "connected_at"),
                String(session, "disconnected_at"),
                Int(session, "messages"),
                Int(session, "status_messages"),
                Bool(session, "telemetry_valid"),
                String(session, "result"))).ToList(),
            Array(element, "test_cases").Select(testCase => new VendorTestCase(
                String(testCase, "name"),
                String(testCase, "status"),
                String(testCase, "detail"))).ToList(),
            Array(element, "deferred_test_cases").Select(testCase => new VendorDeferredTestCase(
                String(testCase, "name"),
                String(testCase, "reason"))).ToList(),
            String(element, "compatibility_status"));
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
            _httpClient.Dispose();
    }

    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body = null, bool includeVendorToken = true)
    {
        using var request = new HttpRequestMessage(method, new Uri(_baseUrl + path));
        if (includeVendorToken)
        {
            // Checked before any I/O, so calling without a login fails fast with no network
            // traffic.
            if (string.IsNullOrWhiteSpace(_vendorToken))
                throw new InvalidOperationException("Vendor login is required");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _vendorToken);
        }
        if (body is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }

        using var response = await _httpClient.SendAsync(request);
        // The body is read before the status check so a failure can pass it to Error for its
        // detail message.
        var content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw Error(response.StatusCode, content, $"Vendor portal request failed ({(int)response.StatusCode})");
        // Clone gives an element that does not depend on the parsed document, so callers can keep
        // reading it after this method returns.
        return JsonDocument.Parse(content).RootElement.Clone();
    }

    private static VendorPortalException Error(System.Net.HttpStatusCode status, string body, string fallback)
    {
        try
        {
            // For status 404 with body {"detail":"Device not found"}, the exception carries 404
            // and that text; a body without a string detail falls through to the fallback.
            var root = JsonDocument.Parse(body).RootElement;
            if (root.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String)
                return new VendorPortalException((int)status, detail.GetString() ?? fallback);
        }
        catch (JsonException)
        {
        }
        // Reached for bodies that are not JSON, including an empty body, since the parse error is
        // swallowed above.
        return new VendorPortalException((int)status, fallback);
    }

    /// <summary>
    /// Unlike the scalar helpers, this does not check that value is an object before looking up the
    /// property.
    /// </summary>
    private static IEnumerable<JsonElement> Array(JsonElement value, string name) =>
        value.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Array
            ? element.EnumerateArray()
            : [];

    /// <summary>
    /// A number or null field also yields null, not a string conversion.
    /// </summary>
    private static string? String(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object &&
        value.TryGetProperty(name, out var element) &&
        element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    /// <summary>
    /// A value that does not fit an Int32, e.g. 3.5 or 3000000000, makes TryGetInt32 fail and
    /// yields 0.
    /// </summary>
    private static int Int(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object &&
        value.TryGetProperty(name, out var element) &&
        element.TryGetInt32(out var number)
            ? number
            : 0;

    /// <summary>
    /// Only a JSON true counts; false, null, a missing field or the string "true" all yield false.
    /// </summary>
    private static bool Bool(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object &&
        value.TryGetProperty(name, out var element) &&
        element.ValueKind == JsonValueKind.True;
}
