using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace ZaltaTro.Core.Pon;

/// <summary>
/// Client for the FENVORIX OLT-EMS /emsWebServer API.
///
/// Authentication flow:
///   1. POST /emsWebServer/mail/login with email + password
///      -> { code, message, data: { token, ... } }
///   2. Every subsequent request carries `authorization: &lt;token&gt;` and
///      `language: en`.
///
/// Token persistence: the caller owns the token; this client takes the
/// token as a parameter so the caller can store it in SecureStorage
/// (MAUI) and replay it without re-login. No credentials are stored
/// here.
/// </summary>
public class FenvorixOltEmsClient
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// This is the User-Agent on every request this client sends.
    /// </summary>
    private const string UserAgentHeaderValue = "ZaltaTro";

    public FenvorixOltEmsClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Logs into the EMS and returns the bearer token. The token is an
    /// opaque string that the EMS expects to be echoed back on every
    /// subsequent request in an `authorization` header.
    /// </summary>
    public async Task<string> LoginAsync(string emsHost, string email, string password)
    {
        // The anonymous type serializes with exactly these property names. systemType and
        // verifyCode are sent as empty strings, not omitted.
        var body = new
        {
            email,
            password,
            systemType = string.Empty,
            verifyCode = string.Empty,
        };

        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"http://{emsHost}/emsWebServer/mail/login")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(body),
                Encoding.UTF8,
                "application/json")
        };
        // Login carries no authorization header, because the token exists only after this call
        // succeeds.
        request.Headers.Add("language", "en");
        request.Headers.UserAgent.ParseAdd(UserAgentHeaderValue);

        var response = await _httpClient.SendAsync(request);
        // The body is read before the status check so that an error response can still supply its
        // `message` text.
        var raw = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new FenvorixEmsLoginException(
                ExtractErrorMessage(raw, $"EMS login request failed with HTTP {(int)response.StatusCode}"));
        }

        using var doc = ParseOrThrow(raw, "EMS login");
        var root = doc.RootElement;
        // The envelope carries its own code, so an HTTP 2xx whose code is not 200 still fails. The
        // `message` text is used when it is present.
        var code = RequireProperty(root, "code", JsonValueKind.Number, "EMS login").GetInt32();
        if (code != 200)
        {
            var message = root.TryGetProperty("message", out var msgProp)
                && msgProp.ValueKind == JsonValueKind.String
                ? msgProp.GetString()
                : "unknown error";
            throw new FenvorixEmsLoginException($"EMS login failed: {message}");
        }

        var data = RequireProperty(root, "data", JsonValueKind.Object, "EMS login");
        // The token must be a string under data. A missing token throws rather than returning an
        // empty string.
        return RequireString(data, "token", "EMS login");
    }

    /// <summary>
    /// Fetch the OLT list, requesting a page size of 100. The shape of
    /// each row is the minimum the agent needs to populate
    /// device_polling_config — we do not surface the full column set.
    /// </summary>
    public async Task<IReadOnlyList<FenvorixOltRecord>> GetOltListAsync(
        string emsHost,
        string token,
        string? projectId = null)
    {
        // Keys observed in the SPA bundle for the "All Devices" view:
        //   /emsWebServer/device/olt/list?pageNum=1&pageSize=100&sysMac=
        var projectPart = string.IsNullOrEmpty(projectId)
            ? string.Empty
            : $"&projectId={Uri.EscapeDataString(projectId)}";
        // With projectId "p 1" the URL ends "...&sysMac=&projectId=p%201", and without one it ends
        // at "sysMac=". Only page 1 with page size 100 is requested, and no further pages are
        // fetched.
        var url = $"http://{emsHost}/emsWebServer/device/olt/list?pageNum=1&pageSize=100&sysMac={projectPart}";

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The token is the whole header value, with no scheme prefix.
        request.Headers.Add("authorization", token);
        request.Headers.Add("language", "en");
        request.Headers.UserAgent.ParseAdd(UserAgentHeaderValue);

        var response = await _httpClient.SendAsync(request);
        var raw = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new FenvorixEmsLoginException(
                ExtractErrorMessage(raw, $"EMS OLT list request failed with HTTP {(int)response.StatusCode}"));
        }

        using var doc = ParseOrThrow(raw, "EMS OLT list");
        var root = doc.RootElement;
        var code = RequireProperty(root, "code", JsonValueKind.Number, "EMS OLT list").GetInt32();
        if (code != 200)
        {
            var message = root.TryGetProperty("message", out var msgProp)
                && msgProp.ValueKind == JsonValueKind.String
                ? msgProp.GetString()
                : "unknown error";
            throw new FenvorixEmsLoginException($"EMS OLT list query failed: {message}");
        }

        // OLT rows sit in a root-level `rows` array, not under `data` as in the login and ONU
        // responses.
        var rows = RequireProperty(root, "rows", JsonValueKind.Array, "EMS OLT list");
        var result = new List<FenvorixOltRecord>();
        foreach (var row in rows.EnumerateArray())
        {
            // One row missing sysMac, sysHostName, ip or state fails the whole list. Only model is
            // optional, and it becomes null when absent.
            result.Add(new FenvorixOltRecord(
                SysMac: RequireString(row, "sysMac", "EMS OLT list"),
                SysHostName: RequireString(row, "sysHostName", "EMS OLT list"),
                Ip: RequireString(row, "ip", "EMS OLT list"),
                State: RequireString(row, "state", "EMS OLT list"),
                Model: row.TryGetProperty("model", out var model)
                    && model.ValueKind == JsonValueKind.String
                    ? model.GetString()
                    : null));
        }
        return result;
    }

    /// <summary>
    /// Fetches the EMS account's default projectId. Needed so the OLT
    /// list is scoped to the right project when multiple ISPs share an
    /// EMS host. Returns null when the project list is empty.
    /// </summary>
    public async Task<string?> GetDefaultProjectIdAsync(string emsHost, string token)
    {
        // This lookup is a POST with an empty JSON object body.
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"http://{emsHost}/emsWebServer/system/project/selectProjectList")
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json")
        };
        request.Headers.Add("authorization", token);
        request.Headers.Add("language", "en");
        request.Headers.UserAgent.ParseAdd(UserAgentHeaderValue);

        var response = await _httpClient.SendAsync(request);
        var raw = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new FenvorixEmsLoginException(
                ExtractErrorMessage(raw, $"EMS project list request failed with HTTP {(int)response.StatusCode}"));
        }

        using var doc = ParseOrThrow(raw, "EMS project list");
        var root = doc.RootElement;
        var code = RequireProperty(root, "code", JsonValueKind.Number, "EMS project list").GetInt32();
        if (code != 200)
        {
            // This endpoint reports its error text in `msg`, not `message`.
            var message = root.TryGetProperty("msg", out var msgProp)
                && msgProp.ValueKind == JsonValueKind.String
                ? msgProp.GetString()
                : "unknown error";
            throw new FenvorixEmsLoginException($"EMS project list query failed: {message}");
        }

        var rows = RequireProperty(root, "rows", JsonValueKind.Array, "EMS project list");
        // On an empty array FirstOrDefault yields a default JsonElement, whose ValueKind is
        // Undefined.
        var first = rows.EnumerateArray().FirstOrDefault();
        // Undefined is the default enum value, so an empty project list returns null here.
        if (first.ValueKind == default) return null;
        // The project list payload uses `projectId` as the EMS column
        // name; the first row must carry it.
        return RequireString(first, "projectId", "EMS project list");
    }

    /// <summary>
    /// Fetches the list of ONUs registered on a given OLT. The caller
    /// supplies the OLT MAC (from the earlier OLT-list call) so this
    /// method does not need to know how the caller obtained it.
    /// </summary>
    public async Task<IReadOnlyList<FenvorixOnuRecord>> GetOnuListAsync(
        string emsHost,
        string token,
        string oltMac)
    {
        // The MAC is escaped for the query, so "AA:BB:CC" is sent as "AA%3ABB%3ACC".
        var encodedMac = Uri.EscapeDataString(oltMac);
        var url =
            $"http://{emsHost}/emsWebServer/onuAuthList/getOnuAuthListInfos" +
            $"?oltMac={encodedMac}&portIndex=0";

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("authorization", token);
        request.Headers.Add("language", "en");
        request.Headers.UserAgent.ParseAdd(UserAgentHeaderValue);

        var response = await _httpClient.SendAsync(request);
        var raw = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new FenvorixEmsLoginException(
                ExtractErrorMessage(raw, $"EMS ONU list request failed with HTTP {(int)response.StatusCode}"));
        }

        using var doc = ParseOrThrow(raw, "EMS ONU list");
        var root = doc.RootElement;
        var code = RequireProperty(root, "code", JsonValueKind.Number, "EMS ONU list").GetInt32();
        if (code != 200)
        {
            var message = root.TryGetProperty("message", out var msgProp)
                && msgProp.ValueKind == JsonValueKind.String
                ? msgProp.GetString()
                : "unknown error";
            throw new FenvorixEmsLoginException($"EMS ONU list query failed: {message}");
        }

        var data = RequireProperty(root, "data", JsonValueKind.Array, "EMS ONU list");
        var result = new List<FenvorixOnuRecord>();
        foreach (var row in data.EnumerateArray())
        {
            // Every numeric field is required and must fit Int32, while onuModel and description
            // are optional. OltMac is copied from the argument rather than the response, so each
            // record carries the MAC that was queried.
            result.Add(new FenvorixOnuRecord(
                Id: RequireProperty(row, "id", JsonValueKind.Number, "EMS ONU list").GetInt32(),
                PhaseStatus: RequireString(row, "phaseStatus", "EMS ONU list"),
                AdminStatus: RequireString(row, "adminStatus", "EMS ONU list"),
                AuthFrame: RequireProperty(row, "authFrame", JsonValueKind.Number, "EMS ONU list").GetInt32(),
                AuthSlot: RequireProperty(row, "authSlot", JsonValueKind.Number, "EMS ONU list").GetInt32(),
                AuthPonType: RequireProperty(row, "authPonType", JsonValueKind.Number, "EMS ONU list").GetInt32(),
                AuthPon: RequireProperty(row, "authPon", JsonValueKind.Number, "EMS ONU list").GetInt32(),
                AuthOnu: RequireProperty(row, "authOnu", JsonValueKind.Number, "EMS ONU list").GetInt32(),
                OnuModel: row.TryGetProperty("onuModel", out var model)
                    && model.ValueKind == JsonValueKind.String
                    ? model.GetString()
                    : null,
                Description: row.TryGetProperty("description", out var desc)
                    && desc.ValueKind == JsonValueKind.String
                    ? desc.GetString()
                    : null,
                OltMac: oltMac));
        }
        return result;
    }

    /// <summary>
    /// Fetches the WiFi SSID block for a registered ONU. The
    /// caller-supplied (onu, pon) pair scopes the request to a single
    /// ONU device instance on the OLT.
    ///
    /// Returns the inner <c>data</c> JSON as an opaque string. The wire
    /// shape is intentionally NOT modelled as a typed record here; the
    /// integrating UI binder can re-type the string at render time.
    /// </summary>
    public async Task<string> GetOnuWifiSsidAsync(
        string emsHost,
        string token,
        string oltMac,
        int onu,
        int pon,
        string? indexStr = null,
        int? slotIndex = null)
    {
        var url =
            $"http://{emsHost}/emsWebServer/gonuPriConfig/getOnuPriWifiSSIDInfo" +
            $"?oltMac={Uri.EscapeDataString(oltMac)}&Onu={onu}&Pon={pon}";
        // An empty indexStr is treated like null and left out. slotIndex is appended only when it
        // has a value.
        if (!string.IsNullOrEmpty(indexStr))
            url += $"&indexStr={Uri.EscapeDataString(indexStr)}";
        if (slotIndex is not null)
            url += $"&slotIndex={slotIndex}";

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("authorization", token);
        request.Headers.Add("language", "en");
        request.Headers.UserAgent.ParseAdd(UserAgentHeaderValue);

        var response = await _httpClient.SendAsync(request);
        var raw = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new FenvorixEmsLoginException(
                ExtractErrorMessage(raw, $"EMS ONU wifi get request failed with HTTP {(int)response.StatusCode}"));
        }

        // Validate the envelope shape (must parse + carry a `data`
        // object) before handing the raw body to the caller for
        // typed binding — a non-object data field would otherwise
        // pass through and throw a confusing InvalidOperationException
        // at the caller's deserialize step.
        using var doc = ParseOrThrow(raw, "EMS ONU wifi get");
        // Only the raw JSON text of the `data` object is returned, and the outer envelope is
        // dropped.
        var data = RequireProperty(doc.RootElement, "data", JsonValueKind.Object, "EMS ONU wifi get");
        return data.GetRawText();
    }

    /// <summary>
    /// Updates the SSID block for a registered ONU. This is the
    /// write-side counterpart to <see cref="GetOnuWifiSsidAsync"/>;
    /// it sends a complete <c>ssidInfo</c> payload back to the EMS.
    /// The EMS takes the payload as a URL-encoded JSON string in the
    /// <c>ssidInfo</c> query parameter (not as a JSON request body).
    ///
    /// Wire shape of the successful response:
    /// <code>
    /// { "code": 200, "msg": "", "data": true }
    /// </code>
    /// The method throws <see cref="FenvorixEmsLoginException"/> when the
    /// data field is missing, non-boolean or false, and returns
    /// <see langword="true"/> on success.
    /// </summary>
    public async Task<bool> SetOnuWifiSsidAsync(
        string emsHost,
        string token,
        string oltMac,
        int onu,
        int pon,
        string ssidInfo,
        string? indexStr = null)
    {
        // Wire shape forced by the EMS — escape OLT MAC, URL-encode the
        // ssidInfo JSON string in the query parameter, POST with an
        // empty JSON object body. The ssidInfo string is the
        // JSON-stringified payload the caller serialised client-side.
        var url =
            $"http://{emsHost}/emsWebServer/gonuPriConfig/setOnuPriWifiSSIDInfo" +
            $"?oltMac={Uri.EscapeDataString(oltMac)}&Onu={onu}&Pon={pon}" +
            $"&ssidInfo={Uri.EscapeDataString(ssidInfo)}";
        // ssidInfo is already escaped above, so {"a":1} travels as %7B%22a%22%3A1%7D. An empty
        // indexStr is left out.
        if (!string.IsNullOrEmpty(indexStr))
            url += $"&indexStr={Uri.EscapeDataString(indexStr)}";

        // The payload travels in the query string, and the body is always the literal "{}".
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("authorization", token);
        request.Headers.Add("language", "en");
        request.Headers.UserAgent.ParseAdd(UserAgentHeaderValue);

        var response = await _httpClient.SendAsync(request);
        var raw = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new FenvorixEmsLoginException(
                ExtractErrorMessage(raw, $"EMS ONU wifi set request failed with HTTP {(int)response.StatusCode}"));
        }

        using var doc = ParseOrThrow(raw, "EMS ONU wifi set");
        var root = doc.RootElement;
        // Distinguish a missing/non-boolean `data` field from an explicit
        // `data: false` so the exception message does not mislabel a
        // negative ack.
        if (!root.TryGetProperty("data", out var dataElement) ||
            (dataElement.ValueKind != JsonValueKind.True &&
             dataElement.ValueKind != JsonValueKind.False))
        {
            throw new FenvorixEmsLoginException(
                "EMS ONU wifi set response missing required boolean field 'data'");
        }
        // A boolean false is a negative ack, and its text is read from `message`.
        if (dataElement.ValueKind == JsonValueKind.False)
        {
            var message = root.TryGetProperty("message", out var msgProp) &&
                          msgProp.ValueKind == JsonValueKind.String
                ? msgProp.GetString()
                : "unknown error";
            throw new FenvorixEmsLoginException($"EMS ONU wifi set rejected: {message}");
        }
        return true;
    }

    // Surfaces malformed/truncated success bodies as FenvorixEmsLoginException
    // (the EMS client's documented error shape) instead of leaking
    // System.Text.Json.JsonException to callers that only catch the EMS type.
    private static JsonDocument ParseOrThrow(string body, string context)
    {
        try
        {
            // An empty or truncated body such as "" or {"code": also throws JsonException here.
            // The caller owns the returned document and must dispose it.
            return JsonDocument.Parse(body);
        }
        catch (JsonException ex)
        {
            throw new FenvorixEmsLoginException($"{context} response was not valid JSON: {ex.Message}");
        }
    }

    // Required-field accessors: the EMS contract guarantees these keys on
    // success responses, so a missing/wrongly-typed field is a contract
    // violation we surface as FenvorixEmsLoginException rather than emit
    // empty-string sentinels that downstream stores would persist as data.
    private static JsonElement RequireProperty(JsonElement obj, string name, JsonValueKind expectedKind, string context)
    {
        // A field of the wrong kind counts as missing, so "code":"200" sent as a string fails the
        // Number check.
        if (!obj.TryGetProperty(name, out var prop) || prop.ValueKind != expectedKind)
        {
            throw new FenvorixEmsLoginException($"{context} response missing required field '{name}'");
        }
        return prop;
    }

    private static string RequireString(JsonElement obj, string name, string context)
    {
        // GetString returns null only for a JSON null, which the String kind check has already
        // excluded.
        return RequireProperty(obj, name, JsonValueKind.String, context).GetString()!;
    }

    /// <summary>
    /// Pull the `message` field out of an EMS error response if it is
    /// JSON, otherwise return the fallback string.
    /// </summary>
    private static string ExtractErrorMessage(string body, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("message", out var msg)
                && msg.ValueKind == JsonValueKind.String)
            {
                var s = msg.GetString();
                // An empty message falls through to the fallback, such as "EMS OLT list request
                // failed with HTTP 500".
                if (!string.IsNullOrEmpty(s)) return s;
            }
        }
        catch (JsonException)
        {
            // Body wasn't JSON — fall through to the fallback string.
        }
        return fallback;
    }
}
