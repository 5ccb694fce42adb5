/*
 * Sends each live-view request through the shared API client and turns the gateway's JSON replies
 * into result records. StartAsync and StopAsync throw LiveViewException on a failed status, with
 * the message taken from ExtractDetail. GetWhepSessionAsync instead returns null on failure.
 * ExchangeWhepOfferAsync reports failure inside WhepExchangeResult. A session returned by
 * GetWhepSessionAsync is what ExchangeWhepOfferAsync takes as input, and that exchange bypasses
 * the relative-path send used by every other call.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// <see cref="ILiveViewClient"/> over the Camera Manager HLS live-view and WHEP
/// handshake endpoints. <see cref="GetWhepSessionAsync"/> requests
/// <c>/api/cameras/{id}/webrtc/whep-session</c> and surfaces the gateway's WHEP URL, ICE servers,
/// and auth header untouched.
/// </summary>
public sealed class LiveViewClient : ILiveViewClient
{
    /// <summary>
    /// Shared client that supplies the base URL, the bearer token and both send paths used below.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public LiveViewClient(FenvoRixApiClient api) => _api = api;

    public async Task<LiveViewStartResult> StartAsync(int deviceId, LiveStreamKind? stream = null)
    {
        // No ?stream= ⇒ the gateway applies its server-side default.
        var query = stream switch
        {
            LiveStreamKind.Main => "?stream=main",
            LiveStreamKind.Sub => "?stream=sub",
            _ => string.Empty
        };
        // The same path, query string included, is used for the POST and for any GET retry.
        var startPath = $"/api/cameras/{deviceId}/live/start{query}";
        var response = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Post, startPath));
        // A 404 or 405 on the POST triggers exactly one GET to the same path, and the GET's
        // response is used whatever its status.
        if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.MethodNotAllowed)
        {
            response = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Get, startPath));
        }

        // The body is read before the status check so a failure can still carry the gateway's
        // detail text.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // With no string "detail" in the body, a 503 yields the message "Could not start live
            // view (503).".
            throw new LiveViewException((int)response.StatusCode, ExtractDetail(body, $"Could not start live view ({(int)response.StatusCode})."));
        }

        var root = JsonDocument.Parse(body).RootElement;
        // Only a JSON true counts, so a missing property or the string "true" reads as false.
        var success = root.TryGetProperty("success", out var successEl) && successEl.ValueKind == JsonValueKind.True;
        // Falls back to the requested id when device_id is missing, not a number or outside Int32
        // range; a request for 7 with no echo returns 7.
        var deviceIdParsed = root.TryGetProperty("device_id", out var idEl) && idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt32(out var echoedDeviceId)
            ? echoedDeviceId
            : deviceId;
        // A missing or JSON-null hls_url becomes an empty string rather than null.
        var hlsPath = root.TryGetProperty("hls_url", out var hlsEl) ? hlsEl.GetString() ?? string.Empty : string.Empty;
        var message = root.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : null;
        // Optional stream fields; absent ones read as null / false.
        var streamServed = ReadString(root, "stream");
        var streamRequested = ReadString(root, "stream_requested");
        var streamFallback = root.TryGetProperty("stream_fallback", out var fellBackEl) && fellBackEl.ValueKind == JsonValueKind.True;
        return new LiveViewStartResult(success, deviceIdParsed, hlsPath, message, streamServed, streamRequested, streamFallback);
    }

    /// <summary>
    /// Unlike the hls_url and message reads, a non-string value here reads as null instead of being
    /// read as a string.
    /// </summary>
    private static string? ReadString(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    public async Task StopAsync(int deviceId)
    {
        var response = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Post, $"/api/cameras/{deviceId}/live/stop"));
        if (!response.IsSuccessStatusCode)
        {
            // The body is read only on failure, where it feeds ExtractDetail.
            var body = await response.Content.ReadAsStringAsync();
            throw new LiveViewException((int)response.StatusCode, ExtractDetail(body, $"Could not stop live view ({(int)response.StatusCode})."));
        }
    }

    public Uri GetAuthenticatedPlaylistUrl(string hlsUrl) => _api.GetAuthenticatedUrl(hlsUrl);

    public string? BearerToken => _api.BearerToken;

    public async Task<WhepSession?> GetWhepSessionAsync(int deviceId)
    {
        // Any non-success status yields null here rather than an exception.
        var response = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Get, $"/api/cameras/{deviceId}/webrtc/whep-session"));
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) return null;
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            var whepUrl = root.TryGetProperty("whep_url", out var whepUrlEl) ? whepUrlEl.GetString() : null;
            var authHeader = root.TryGetProperty("whep_auth_header", out var authEl) ? authEl.GetString() : null;
            // A session needs both the URL and the auth header, so missing or blank values for
            // either give null.
            if (string.IsNullOrWhiteSpace(whepUrl) || string.IsNullOrWhiteSpace(authHeader)) return null;

            // ICE servers are kept as raw JSON text; a missing property becomes an empty array.
            var iceServersJson = root.TryGetProperty("ice_servers", out var iceEl) ? iceEl.GetRawText() : "[]";
            return new WhepSession(whepUrl, authHeader, iceServersJson);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// POST the local WebRTC offer (<c>application/sdp</c> body) to the gateway-supplied WHEP URL,
    /// preserving the whole <see cref="WhepSession.WhepUrl"/> and carrying the gateway's own
    /// <c>Authorization</c> header VERBATIM. Never throws on a transport or gateway-status
    /// failure — see <see cref="WhepExchangeResult"/>.
    /// </summary>
    public async Task<WhepExchangeResult> ExchangeWhepOfferAsync(
        WhepSession session,
        string offerSdp,
        CancellationToken cancellationToken = default)
    {
        // A relative WHEP URL is joined to the API base URL before sending.
        var uri = ResolveWhepUri(session.WhepUrl);
        var host = WhepSession.DescribeHost(session.WhepUrl);
        var content = new StringContent(offerSdp);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/sdp");
        var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = content };
        // TryAddWithoutValidation passes the gateway's header value through exactly as given,
        // without header parsing.
        request.Headers.TryAddWithoutValidation("Authorization", session.AuthHeader);

        HttpResponseMessage response;
        try
        {
            response = await _api.SendAbsoluteAsync(request, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            return WhepExchangeResult.Unreachable(host, ex.Message);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // HTTP-stack timeout (not the caller's own cancellation) — same "couldn't reach it"
            // meaning as a connection failure.
            return WhepExchangeResult.Unreachable(host, ex.Message);
        }

        // Cancellation during the body read is not caught, so it reaches the caller as an
        // exception.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // With no JSON detail in the body, the HTTP reason phrase becomes the rejection
            // detail, or an empty string if there is none.
            return WhepExchangeResult.Rejected(host, (int)response.StatusCode, ExtractDetail(body, response.ReasonPhrase ?? string.Empty));
        }
        return WhepExchangeResult.Ok(host, body);
    }

    /// <summary>Resolve the gateway-supplied WHEP URL against this client's base URL when it is
    /// not an absolute http/https URL — an absolute one passes through unchanged.</summary>
    private Uri ResolveWhepUri(string whepUrl)
    {
        // The scheme check sends a non-http absolute result, such as a file URI, to the relative
        // branch.
        if (Uri.TryCreate(whepUrl, UriKind.Absolute, out var absolute)
            && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
        {
            return absolute;
        }
        return new Uri(_api.BaseUrl + (whepUrl.StartsWith('/') ? whepUrl : "/" + whepUrl));
    }

    private static string ExtractDetail(string body, string fallback)
    {
        try
        {
            // Any body that is not JSON, or JSON without a string "detail", yields the caller's
            // fallback text.
            var root = JsonDocument.Parse(body).RootElement;
            return root.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String
                ? detail.GetString() ?? fallback
                : fallback;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }
}
