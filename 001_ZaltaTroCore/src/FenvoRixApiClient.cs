/*
 * Wraps one HttpClient for calls to a backend API. Relative paths are resolved against a base URL,
 * which is either fixed at construction or read from a provider on each call. The stored bearer
 * token is added as an Authorization header, each outcome is logged to an optional request log,
 * and an event is raised on a 401 from any path that is not a credential submission. The typed
 * methods build requests for heartbeats, relay clips, config commands, pre-registration and the
 * client inventory, and all of them go through SendAsync. They parse JSON replies by skipping
 * malformed entries or defaulting missing fields. SetBearerToken must be called before any call
 * that needs a session, and the claim readers only decode the token's second dot-separated
 * segment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZaltaTro.Core.Diagnostics;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Channel;
using System.IO;
using System.Net.Http;

namespace ZaltaTro.Core;

/// <summary>
/// Holds mutable state in the bearer token field and the request log property. A change to either
/// affects the next request and every claim read that follows.
/// </summary>
public class FenvoRixApiClient
{
    /// <summary>
    /// SendAsync and SendAbsoluteAsync both send through this one instance. The class only uses it
    /// and never disposes it.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly Func<String> _baseUrlProvider;
    /// <summary>
    /// Null means no Authorization header is added. Every claim reader and every request reads this
    /// field at call time, so a new token applies to the next request without rebuilding the
    /// client.
    /// </summary>
    private String? _bearerToken;

    /// <summary>
    /// Diagnostics log for API requests. When null, falls back to
    /// <see cref="DefaultRequestLog"/>; an explicitly-set value always wins.
    /// </summary>
    public CompanionLog? RequestLog { get; set; }

    /// <summary>
    /// Process-wide fallback request log, consulted when
    /// <see cref="RequestLog"/> is unset. Null means no request breadcrumbs.
    /// </summary>
    public static CompanionLog? DefaultRequestLog { get; set; }

    /// <summary>
    /// An instance log set on RequestLog wins even when the static default is also set. This is
    /// evaluated on every request, so a later change to DefaultRequestLog reaches existing clients
    /// that have no instance log.
    /// </summary>
    private CompanionLog? EffectiveRequestLog => RequestLog ?? DefaultRequestLog;

    /// <summary>
    /// Raised synchronously inside SendAsync with the request's path and query. It fires after the
    /// outcome is logged and before the response is returned, so an exception thrown by a handler
    /// propagates out of SendAsync.
    /// </summary>
    public event Action<String>? UnauthorizedResponseReceived;

    /// <summary>Paths used to submit credentials. A 401 from these must not
    /// trigger session-expiry logout — a wrong password is an invalid attempt,
    /// not an expired session. Match by prefix.</summary>
    private static readonly String[] CredentialSubmissionPaths =
    [
        "/api/auth/login",
        "/api/auth/register",
        "/api/auth/refresh",
        "/api/auth/forgot-password",
        "/api/auth/reset-password",
        "/api/auth/qr/",
    ];

    /// <summary>
    /// Matches case-insensitively against the start of the path, and the query string is included.
    /// "/api/auth/qr/abc" matches, and so does any longer path that begins with a listed entry,
    /// such as "/api/auth/login2".
    /// </summary>
    private static Boolean IsCredentialSubmission(String path)
    {
        foreach (var prefix in CredentialSubmissionPaths)
        {
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    public FenvoRixApiClient(HttpClient httpClient, String baseUrl)
    {
        // The URL is trimmed once here, so every request from this instance uses the same base.
        var pinned = baseUrl.TrimEnd('/');
        _httpClient = httpClient;
        _baseUrlProvider = () => pinned;
    }

    public FenvoRixApiClient(HttpClient httpClient, Func<String> baseUrlProvider)
    {
        _httpClient = httpClient;
        // The provider runs on every BaseUrl read, so the target can change between requests. A
        // provider that returns null fails with a NullReferenceException at request time, not at
        // construction.
        _baseUrlProvider = () => baseUrlProvider().TrimEnd('/');
    }

    /// <summary>
    /// Passing null stops the Authorization header from being added to later requests. The claim
    /// readers then return null, and GetAuthenticatedUrl throws.
    /// </summary>
    public void SetBearerToken(String? token) => _bearerToken = token;
    public String? BearerToken => _bearerToken;

    public String BaseUrl => _baseUrlProvider();

    /// <summary>
    /// True/false/null reading of the `is_system_root` claim from the current
    /// bearer token: true for a system admin, false for a regular account,
    /// null when there is no token or it cannot be parsed. Reads the raw JWT
    /// payload directly so it stays in sync with the live token.
    /// </summary>
    public Boolean? IsSystemRootClaim()
    {
        // No token, or a token with fewer than two dot-separated segments, gives null. A parsed
        // payload without the claim gives false rather than null. A number counts as true when it
        // fits Int32 and is nonzero, so 1 gives true, while 0 or 1.5 give false. A string such as
        // "true" also gives false.
        if (String.IsNullOrWhiteSpace(_bearerToken))
            return null;
        var parts = _bearerToken.Split('.');
        if (parts.Length < 2)
            return null;
        try
        {
            // Both catches below turn a bad Base64 segment (FormatException) or a bad JSON text
            // (JsonException) into null.
            var json = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
            var payload = JsonDocument.Parse(json).RootElement;
            if (!payload.TryGetProperty("is_system_root", out var flag))
                return false;
            return flag.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => flag.TryGetInt32(out var i) && i != 0,
                _ => false,
            };
        }
        catch (FormatException) { return null; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Account email (the JWT <c>sub</c> claim) from the current bearer token,
    /// or null if there is no token or the claim is missing / unparseable.
    /// </summary>
    public String? GetAccountIdentityClaim()
    {
        if (String.IsNullOrWhiteSpace(_bearerToken))
            return null;
        var parts = _bearerToken.Split('.');
        if (parts.Length < 2)
            return null;
        try
        {
            var json = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
            var payload = JsonDocument.Parse(json).RootElement;
            // The claim must be a JSON string. A numeric or object sub gives null, as does a
            // missing one.
            return payload.TryGetProperty("sub", out var sub) && sub.ValueKind == JsonValueKind.String ? sub.GetString() : null;
        }
        catch (FormatException) { return null; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Maps the URL-safe alphabet back to standard Base64 and restores the stripped padding. A
    /// segment of length 6 has remainder 2 and gets "==", making 8. Remainder 0 needs nothing.
    /// Remainder 1 is left as is, so Convert throws a FormatException, which both callers catch and
    /// return as null.
    /// </summary>
    private static byte[] Base64UrlDecode(String input)
    {
        var padded = input.Replace('-', '+').Replace('_', '/');
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
        }
        return Convert.FromBase64String(padded);
    }

    /// <summary>
    /// Append the live bearer token as the <c>token</c> query param, for
    /// media loaded outside the API client's own header machinery.
    /// </summary>
    public Uri GetAuthenticatedUrl(String path)
    {
        // A string that parses as an absolute http or https URI is used as is. Any other string is
        // joined to BaseUrl, including one that parses as absolute with another scheme:
        // "media/1.jpg" becomes BaseUrl + "/media/1.jpg".
        if (String.IsNullOrWhiteSpace(_bearerToken))
            throw new InvalidOperationException("An authenticated session is required.");
        var uri = Uri.TryCreate(path, UriKind.Absolute, out var absolute) &&
                  (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps)
            ? absolute
            : new Uri(BaseUrl + (path.StartsWith('/') ? path : "/" + path));
        // Uses "&" when a query is already present, so "…/a?x=1" becomes "…/a?x=1&token=…". The
        // token is escaped so that characters such as "+" or "/" survive as data.
        var separator = String.IsNullOrEmpty(uri.Query) ? "?" : "&";
        return new Uri($"{uri}{separator}token={Uri.EscapeDataString(_bearerToken)}");
    }

    public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
    {
        // The request passed in is modified in place: a relative URI is replaced with an absolute
        // one built with the same joining rule as GetAuthenticatedUrl. An Authorization header the
        // caller has already set is kept, not overwritten.
        if (request.RequestUri is null)
            throw new InvalidOperationException("SendAsync requires a request with a RequestUri.");
        if (!request.RequestUri.IsAbsoluteUri)
            request.RequestUri = new Uri(BaseUrl + (request.RequestUri.OriginalString.StartsWith('/') ? request.RequestUri.OriginalString : "/" + request.RequestUri.OriginalString));

        if (_bearerToken is not null && request.Headers.Authorization is null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _bearerToken);

        var method = request.Method;
        // The URI is absolute by this point, so the logged and event path is PathAndQuery, query
        // string included.
        var normalizedPath = request.RequestUri.IsAbsoluteUri ? request.RequestUri.PathAndQuery : request.RequestUri.OriginalString;

        // The elapsed time covers everything until the inner SendAsync returns. A thrown call,
        // cancellation included, is logged as a Warn failure, and "throw;" then rethrows the same
        // exception unchanged.
        var startedAt = Stopwatch.GetTimestamp();
        HttpResponseMessage response;
        try
        {
            response = await _httpClient.SendAsync(request, cancellationToken);
        }
        catch (Exception ex)
        {
            var failLog = EffectiveRequestLog;
            if (failLog is not null)
                SafeLogRequest(() => failLog.Warn("Net", $"{method} {normalizedPath} failed: {ex.GetType().Name}: {ex.Message}", ex));
            throw;
        }
        // Logging happens before the 401 check, so an unauthorized response is always logged
        // before handlers see it. The caller owns the returned response and must dispose it.
        LogRequestOutcome(method, normalizedPath, response.StatusCode, startedAt);

        if (response.StatusCode == HttpStatusCode.Unauthorized && !IsCredentialSubmission(normalizedPath))
            UnauthorizedResponseReceived?.Invoke(normalizedPath);

        return response;
    }

    /// <summary>
    /// Per-request breadcrumb: 2xx → Info, anything else → Warn, with the
    /// elapsed time measured from <paramref name="startedAtTimestamp"/>.
    /// </summary>
    private void LogRequestOutcome(HttpMethod method, String path, HttpStatusCode status, long startedAtTimestamp)
    {
        // The elapsed time is truncated to whole milliseconds. Only status codes 200–299 log at
        // Info: 204 logs Info, while 304 or 401 log Warn.
        var log = EffectiveRequestLog;
        if (log is null)
            return;
        var elapsedMs = (Int64)Stopwatch.GetElapsedTime(startedAtTimestamp).TotalMilliseconds;
        var code = (Int32)status;
        var line = $"{method} {path} -> {code} ({elapsedMs} ms)";
        if (code >= 200 && code < 300)
            SafeLogRequest(() => log.Info("Net", line));
        else
            SafeLogRequest(() => log.Warn("Net", line));
    }

    /// <summary>
    /// A failing log write must not make an API call throw.
    /// </summary>
    private static void SafeLogRequest(Action logAction)
    {
        // Swallows every exception from the log call, so that a logging problem never replaces the
        // request's own result or exception.
        try { logAction(); }
        catch { /* the breadcrumb is best-effort */ }
    }

    /// <summary>
    /// Send an absolute-URI <see cref="HttpRequestMessage"/> without applying the
    /// base URL or the bearer token. Use only for targets (e.g. a live camera)
    /// that are not the cloud backend.
    /// </summary>
    public Task<HttpResponseMessage> SendAbsoluteAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
    {
        // Adds no base URL, no token, no logging and no 401 event. The caller must attach any
        // credentials the target needs.
        if (request.RequestUri is null || !request.RequestUri.IsAbsoluteUri)
            throw new InvalidOperationException("SendAbsoluteAsync requires an absolute request URI.");
        return _httpClient.SendAsync(request, cancellationToken);
    }

    public async Task<HttpResponseMessage> HeartbeatAsync(Int32 deviceId, String status = "online", CancellationToken cancellationToken = default)
    {
        // With the default status the body is {"status":"online"}. The response comes back
        // unchecked, so the caller decides on failure handling and disposes it.
        var body = JsonSerializer.Serialize(new { status });
        var request = new HttpRequestMessage(HttpMethod.Patch, $"/api/devices/{deviceId}/heartbeat")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        return await SendAsync(request, cancellationToken);
    }

    public async Task<IReadOnlyList<PendingRelayRequest>> GetPendingRelayRequestsAsync(CancellationToken cancellationToken = default)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/recordings/pending-relay-requests");
        var response = await SendAsync(request, cancellationToken);
        // A non-success status throws an HttpRequestException before the body is read. The body
        // root must be a JSON array, or EnumerateArray throws.
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var doc = JsonDocument.Parse(content);
        var results = new List<PendingRelayRequest>();
        foreach (var element in doc.RootElement.EnumerateArray())
        {
            // An entry missing any of the three fields, or holding JSON null for one of them, is
            // dropped silently rather than failing the whole list.
            if (!element.TryGetProperty("clip_id", out var clipIdEl) || clipIdEl.ValueKind == JsonValueKind.Null)
                continue;
            if (!element.TryGetProperty("segment_path", out var segEl) || segEl.ValueKind == JsonValueKind.Null)
                continue;
            if (!element.TryGetProperty("camera_mac", out var macEl) || macEl.ValueKind == JsonValueKind.Null)
                continue;
            var clipId = clipIdEl.GetString();
            var segmentPath = segEl.GetString();
            var cameraMac = macEl.GetString();
            if (clipId is null || segmentPath is null || cameraMac is null)
                continue;
            results.Add(new PendingRelayRequest(clipId, segmentPath, cameraMac));
        }
        return results;
    }

    public async Task<HttpResponseMessage> UploadRelayClipAsync(String clipId, String filePath, CancellationToken cancellationToken = default)
    {
        // The file is opened before the request is built, so a missing file throws before anything
        // is sent. The method awaits SendAsync instead of returning its task, so the stream and
        // multipart content stay open until the upload finishes and are disposed only afterwards.
        using var fileStream = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        using var streamContent = new StreamContent(fileStream);
        streamContent.Headers.ContentType = new MediaTypeHeaderValue("video/mp4");
        // The server receives the file under the form field "file", with the local file name and a
        // video/mp4 content type.
        content.Add(streamContent, "file", System.IO.Path.GetFileName(filePath));

        var request = new HttpRequestMessage(HttpMethod.Post, "/api/recordings/" + clipId + "/relay-upload")
        {
            Content = content
        };
        return await SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Read-only discovery of queued server-driven reconfiguration commands the
    /// relay's own sync-agent identity has not yet reported back a result for.
    /// </summary>
    public async Task<IReadOnlyList<PendingConfigCommand>> GetPendingConfigCommandsAsync(CancellationToken cancellationToken = default)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/sync-agent/pending-config-commands");
        var response = await SendAsync(request, cancellationToken);
        // The same pattern as the relay list: a non-success status throws, and entries with a
        // missing or null required field are skipped.
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var doc = JsonDocument.Parse(content);
        var results = new List<PendingConfigCommand>();
        foreach (var element in doc.RootElement.EnumerateArray())
        {
            if (!element.TryGetProperty("command_id", out var commandIdEl) || commandIdEl.ValueKind == JsonValueKind.Null)
                continue;
            // device_id must be a JSON number that also fits Int32. A value such as 3000000000
            // fails TryGetInt32 below, and the entry is skipped.
            if (!element.TryGetProperty("device_id", out var deviceIdEl) || deviceIdEl.ValueKind != JsonValueKind.Number)
                continue;
            if (!element.TryGetProperty("device_type", out var deviceTypeEl) || deviceTypeEl.ValueKind == JsonValueKind.Null)
                continue;
            if (!element.TryGetProperty("tab_or_action", out var tabEl) || tabEl.ValueKind == JsonValueKind.Null)
                continue;
            // config_payload only has to be present. Any JSON kind, null included, is accepted and
            // cloned as is.
            if (!element.TryGetProperty("config_payload", out var payloadEl))
                continue;
            var commandId = commandIdEl.GetString();
            var deviceType = deviceTypeEl.GetString();
            var tab = tabEl.GetString();
            if (commandId is null || deviceType is null || tab is null || !deviceIdEl.TryGetInt32(out var deviceId))
                continue;
            String? requestedAt = null;
            if (element.TryGetProperty("requested_at", out var requestedAtEl) && requestedAtEl.ValueKind == JsonValueKind.String)
                requestedAt = requestedAtEl.GetString();
            // Clone: a JsonElement is only valid while its source JsonDocument is alive.
            results.Add(new PendingConfigCommand(
                CommandId: commandId,
                DeviceId: deviceId,
                DeviceType: deviceType,
                TabOrAction: tab,
                ConfigPayload: payloadEl.Clone(),
                RequestedAt: requestedAt));
        }
        return results;
    }

    /// <summary>
    /// Claim a short lease of server-driven reconfiguration commands for
    /// execution. Distinct from the read-only <see cref="GetPendingConfigCommandsAsync"/>.
    /// The limits go in the query string; the request has no body. A server
    /// without this endpoint (404/405) yields <see cref="ConfigCommandClaimResult.Unsupported"/>.
    /// </summary>
    public async Task<ConfigCommandClaimResult> ClaimConfigCommandsAsync(
        Int32 maxCommands = 25,
        Int32 leaseSeconds = 300,
        CancellationToken cancellationToken = default)
    {
        // The response is only read after the 404/405 check, so an older server maps to
        // Unsupported without parsing. Any other non-success status throws from
        // EnsureSuccessStatusCode.
        var request = new HttpRequestMessage(HttpMethod.Post,
            $"/api/sync-agent/claim-config-commands?max_commands={maxCommands}&lease_seconds={leaseSeconds}");
        var response = await SendAsync(request, cancellationToken);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
        {
            response.Dispose();
            return ConfigCommandClaimResult.Unsupported;
        }
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var doc = JsonDocument.Parse(content);
        var root = doc.RootElement;
        // A successful reply that is not an object, or that has no "commands" array, counts as
        // supported with nothing claimed, not as an error.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("commands", out var commandsEl) || commandsEl.ValueKind != JsonValueKind.Array)
            return new ConfigCommandClaimResult(true, Array.Empty<PendingConfigCommand>());
        var results = new List<PendingConfigCommand>();
        foreach (var element in commandsEl.EnumerateArray())
        {
            // Stricter than the discovery parser: each field must be a JSON string rather than
            // merely non-null, and attempt_token is also required, so an entry without one is
            // never handed out for execution.
            if (!element.TryGetProperty("command_id", out var commandIdEl) || commandIdEl.ValueKind != JsonValueKind.String)
                continue;
            if (!element.TryGetProperty("device_id", out var deviceIdEl) || deviceIdEl.ValueKind != JsonValueKind.Number)
                continue;
            if (!element.TryGetProperty("device_type", out var deviceTypeEl) || deviceTypeEl.ValueKind != JsonValueKind.String)
                continue;
            if (!element.TryGetProperty("tab_or_action", out var tabEl) || tabEl.ValueKind != JsonValueKind.String)
                continue;
            if (!element.TryGetProperty("config_payload", out var payloadEl))
                continue;
            if (!element.TryGetProperty("attempt_token", out var attemptTokenEl) || attemptTokenEl.ValueKind != JsonValueKind.String)
                continue;
            var commandId = commandIdEl.GetString();
            var deviceType = deviceTypeEl.GetString();
            var tab = tabEl.GetString();
            var attemptToken = attemptTokenEl.GetString();
            if (commandId is null || deviceType is null || tab is null || attemptToken is null || !deviceIdEl.TryGetInt32(out var deviceId))
                continue;
            String? requestedAt = null;
            if (element.TryGetProperty("requested_at", out var requestedAtEl) && requestedAtEl.ValueKind == JsonValueKind.String)
                requestedAt = requestedAtEl.GetString();
            String? leaseExpiresAt = null;
            if (element.TryGetProperty("lease_expires_at", out var leaseEl) && leaseEl.ValueKind == JsonValueKind.String)
                leaseExpiresAt = leaseEl.GetString();
            // Clone: a JsonElement is only valid while its source JsonDocument is alive.
            results.Add(new PendingConfigCommand(
                CommandId: commandId,
                DeviceId: deviceId,
                DeviceType: deviceType,
                TabOrAction: tab,
                ConfigPayload: payloadEl.Clone(),
                RequestedAt: requestedAt,
                AttemptToken: attemptToken,
                LeaseExpiresAt: leaseExpiresAt));
        }
        return new ConfigCommandClaimResult(true, results);
    }

    /// <summary>
    /// Report success/failure for a previously-discovered config command.
    /// </summary>
    public async Task<HttpResponseMessage> ReportConfigCommandResultAsync(String commandId, Boolean success, String? resultMessage = null, String? attemptToken = null, CancellationToken cancellationToken = default)
    {
        // The body uses snake_case names. With the serializer's default options a null
        // resultMessage or attemptToken is written as JSON null rather than omitted. The attempt
        // token is the one a claim returned, if any.
        var body = JsonSerializer.Serialize(new { command_id = commandId, success, result_message = resultMessage, attempt_token = attemptToken });
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/sync-agent/config-command-result")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        return await SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// One POST registers a batch of serials under the same pre-registration
    /// request and returns the per-serial outcome.
    /// </summary>
    public async Task<BulkPreClaimResult> PreClaimBulkAsync(IReadOnlyList<String> serialNumbers, String securityCode = "", String? note = "", CancellationToken cancellationToken = default)
    {
        // A null security code is sent as an empty string. A null, empty or whitespace note is
        // sent as null, so the default "" note also becomes null.
        var body = JsonSerializer.Serialize(new
        {
            device_sns = serialNumbers,
            security_code = securityCode ?? String.Empty,
            note = String.IsNullOrWhiteSpace(note) ? null : note,
        });
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/devices/pre-claim-bulk")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        var response = await SendAsync(request, cancellationToken);
        // The body is read before the status check so the thrown ChannelPartnerException can carry
        // a message taken from the server's error body, with the given text as fallback.
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new Channel.ChannelPartnerException((Int32)response.StatusCode, Channel.SadminSessionClient.ErrorMessage(content, $"Bulk pre-register failed ({(Int32)response.StatusCode})"));
        using var doc = JsonDocument.Parse(content);
        var root = doc.RootElement;
        // ToList runs inside the using scope on purpose, because the lazy Select reads
        // JsonElements that become invalid once the document is disposed.
        var results = JsonArray(root, "results")
            .Select(item => new BulkPreClaimSerialResult(
                JsonBool(item, "ok"),
                JsonString(item, "sn_input"),
                JsonString(item, "sn"),
                JsonString(item, "error"),
                JsonString(item, "message"),
                JsonBool(item, "already_claimed")))
            .ToList();
        // Counts that are missing or not Int32 numbers become 0, and a missing customer_email
        // becomes an empty string. A reply without "results" yields an empty list rather than an
        // error.
        return new BulkPreClaimResult(JsonInt(root, "total"), JsonInt(root, "succeeded"), JsonInt(root, "failed"), JsonString(root, "customer_email") ?? String.Empty, results);
    }

    /// <summary>
    /// The partner's own pre-registered serials, each with its note and
    /// whether the device has connected.
    /// </summary>
    public async Task<IReadOnlyList<PreClaimEntry>> ListPreClaimsAsync(CancellationToken cancellationToken = default)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/devices/pre-claim");
        var response = await SendAsync(request, cancellationToken);
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new Channel.ChannelPartnerException((Int32)response.StatusCode, Channel.SadminSessionClient.ErrorMessage(content, $"Listing pre-registrations failed ({(Int32)response.StatusCode})"));
        using var doc = JsonDocument.Parse(content);
        // Enumerated to a list before the document is disposed, for the same reason as in the bulk
        // call. An entry without a string sn keeps its place with an empty serial.
        return JsonArray(doc.RootElement, "pre_claims")
            .Select(item => new PreClaimEntry(
                JsonString(item, "sn") ?? String.Empty,
                JsonString(item, "note"),
                JsonBool(item, "connected")))
            .ToList();
    }

    /// <summary>
    /// Returns an empty sequence when the property is absent or not an array, so callers iterate
    /// safely without checks.
    /// </summary>
    private static IEnumerable<JsonElement> JsonArray(JsonElement root, String name)
        => root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Array
            ? element.EnumerateArray()
            : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// Null both when the property is absent and when it has a non-string kind, such as a number.
    /// </summary>
    private static String? JsonString(JsonElement root, String name)
        => root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    /// <summary>
    /// A missing field, a non-number, or a number outside Int32 or with a fraction gives 0: 2.5
    /// gives 0.
    /// </summary>
    private static Int32 JsonInt(JsonElement root, String name)
        => root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var value)
            ? value
            : 0;

    /// <summary>
    /// True only for JSON true. The string "true", the number 1 and a missing field all give false.
    /// </summary>
    private static Boolean JsonBool(JsonElement root, String name)
        => root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.True;

    /// <summary>
    /// The partner's client inventory as assembled by the server: one entry per
    /// client with vendor and attachment details, plus the state of each data
    /// source. This client only transports the server's result.
    /// </summary>
    public async Task<ClientInventoryResult> GetClientsAsync(Int32 limit = 200, CancellationToken cancellationToken = default)
    {
        // The limit is only forwarded in the query string, and the server applies it. Errors throw
        // ChannelPartnerException with the body's message, as in the pre-claim calls.
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/clients?limit={limit}");
        var response = await SendAsync(request, cancellationToken);
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new Channel.ChannelPartnerException((Int32)response.StatusCode, Channel.SadminSessionClient.ErrorMessage(content, $"Listing clients failed ({(Int32)response.StatusCode})"));
        using var doc = JsonDocument.Parse(content);
        var root = doc.RootElement;
        var clients = JsonArray(root, "clients")
            .Select(item =>
            {
                // When vendor or attachment is absent or not an object, the default JsonElement
                // has kind Undefined. The object checks below then give false or null instead of
                // reading from it.
                var vendor = item.TryGetProperty("vendor", out var vendorElement) && vendorElement.ValueKind == JsonValueKind.Object
                    ? vendorElement
                    : default;
                var attachment = item.TryGetProperty("attachment", out var attachmentElement) && attachmentElement.ValueKind == JsonValueKind.Object
                    ? attachmentElement
                    : default;
                return new ClientInventoryEntry(
                    Mac: JsonString(item, "mac") ?? String.Empty,
                    Hostname: JsonString(item, "hostname"),
                    Ip: JsonString(item, "ip"),
                    IsAldatecVendor: vendor.ValueKind == JsonValueKind.Object ? JsonBool(vendor, "is_aldatec") : false,
                    VendorBrand: vendor.ValueKind == JsonValueKind.Object ? JsonString(vendor, "brand") : null,
                    Ssid: attachment.ValueKind == JsonValueKind.Object ? JsonString(attachment, "ssid") : null,
                    Band: attachment.ValueKind == JsonValueKind.Object ? JsonString(attachment, "band") : null,
                    RssiDbm: attachment.ValueKind == JsonValueKind.Object && attachment.TryGetProperty("rssi", out var rssiElement) && rssiElement.ValueKind == JsonValueKind.Number
                        ? rssiElement.GetInt32()
                        : null,
                    AgeSeconds: item.TryGetProperty("age_s", out var ageElement) && ageElement.ValueKind == JsonValueKind.Number
                        ? ageElement.GetInt32()
                        : null,
                    Source: JsonString(item, "source") ?? String.Empty);
            })
            .ToList();
        var sources = JsonArray(root, "sources")
            .Select(item => new ClientInventorySource(
                Name: JsonString(item, "name") ?? String.Empty,
                State: JsonString(item, "state") ?? String.Empty,
                Rows: item.TryGetProperty("rows", out var rowsElement) && rowsElement.ValueKind == JsonValueKind.Number
                    ? rowsElement.GetInt32()
                    : null,
                NewestAgeSeconds: item.TryGetProperty("newest_age_s", out var ageElement) && ageElement.ValueKind == JsonValueKind.Number
                    ? ageElement.GetInt32()
                    : null))
            .ToList();
        // scoped_device_ids is read as a single integer, and 0 when missing or not a number.
        // Clients and sources were already materialized, so disposing the document afterwards is
        // harmless.
        return new ClientInventoryResult(
            Clients: clients,
            Sources: sources,
            CoverageNote: JsonString(root, "coverage_note"),
            ScopedDeviceIds: root.TryGetProperty("scoped_device_ids", out var scopedElement) && scopedElement.ValueKind == JsonValueKind.Number
                ? scopedElement.GetInt32()
                : 0,
            GeneratedAt: JsonString(root, "generated_at"));
    }
}
