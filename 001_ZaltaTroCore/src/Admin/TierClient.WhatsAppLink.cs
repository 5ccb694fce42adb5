/*
 * Wraps the WhatsApp-link HTTP endpoints and defines an exception type that carries an HTTP status
 * code. Each public method builds a request, sends it through the shared API client with no
 * cancellation token, and checks the reply status. A non-2xx reply throws WhatsAppLinkException
 * with the numeric status and a readable message taken from the error body by
 * ExtractDetailMessage. A successful reply is parsed into a result record, and missing fields get
 * defaults through the TryGet helpers.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Admin;

/// <summary>Raised when a tier endpoint replies with a non-2xx status.</summary>
public class TierException : global::System.Exception
{
    /// <summary>
    /// Keeps the numeric status separate from the message so callers can branch on the code without
    /// parsing text.
    /// </summary>
    public TierException(int statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

/// <summary>
/// Wraps the ``/api/whatsapp-link`` endpoints on top of ``FenvoRixApiClient``: creating a link
/// token, reading the link status and unlinking. Non-2xx replies raise ``WhatsAppLinkException``.
/// </summary>
public class WhatsAppLinkClient : IWhatsAppLinkClient
{
    private readonly FenvoRixApiClient _api;

    public WhatsAppLinkClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// The body is read before the status check so an error reply's text can reach
    /// ExtractDetailMessage. Missing string fields become empty strings, and a missing or
    /// unparsable expires_at becomes the current UTC time, so the returned token never holds nulls.
    /// </summary>
    public async Task<WhatsAppLinkToken> CreateTokenAsync()
    {
        var req = new HttpRequestMessage(HttpMethod.Post, "/api/whatsapp-link/token");
        var res = await _api.SendAsync(req, CancellationToken.None);
        var json = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
        {
            // This is used only when the body has no usable detail. For a 403 reply it reads
            // "Failed to generate WhatsApp link (403)".
            var msg = $"Failed to generate WhatsApp link ({(int)res.StatusCode})";
            throw new WhatsAppLinkException((int)res.StatusCode, ExtractDetailMessage(json, msg));
        }
        var root = JsonDocument.Parse(json).RootElement;
        return new WhatsAppLinkToken(
            Token: TryGetString(root, "token") ?? string.Empty,
            WaLink: TryGetString(root, "wa_link") ?? string.Empty,
            Message: TryGetString(root, "message") ?? string.Empty,
            QrBase64: TryGetString(root, "qr_base64") ?? string.Empty,
            ExpiresAt: TryGetDateTimeOffset(root, "expires_at") ?? DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Unlike the token call, a missing phone number or timestamp stays null here, and only a
    /// missing status falls back to "unlinked".
    /// </summary>
    public async Task<WhatsAppLinkStatus> GetStatusAsync()
    {
        var req = new HttpRequestMessage(HttpMethod.Get, "/api/whatsapp-link/status");
        var res = await _api.SendAsync(req, CancellationToken.None);
        var json = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode) {
            var msg = $"Failed to fetch WhatsApp link status ({(int)res.StatusCode})";
            throw new WhatsAppLinkException((int)res.StatusCode, ExtractDetailMessage(json, msg));
        }
        var root = JsonDocument.Parse(json).RootElement;
        return new WhatsAppLinkStatus(
            Status: TryGetString(root, "status") ?? "unlinked",
            PhoneE164: TryGetString(root, "phone_e164"),
            ExpiresAt: TryGetDateTimeOffset(root, "expires_at"),
            ConfirmedAt: TryGetDateTimeOffset(root, "confirmed_at"));
    }

    /// <summary>
    /// The body is read only on failure, so a successful unlink reply is never parsed.
    /// </summary>
    public async Task UnlinkAsync()
    {
        var req = new HttpRequestMessage(HttpMethod.Delete, "/api/whatsapp-link/unlink");
        var res = await _api.SendAsync(req, CancellationToken.None);
        if (!res.IsSuccessStatusCode) {
            var json = await res.Content.ReadAsStringAsync();
            var msg = $"Failed to unlink WhatsApp ({(int)res.StatusCode})";
            throw new WhatsAppLinkException((int)res.StatusCode, ExtractDetailMessage(json, msg));
        }
    }

    /// <summary>
    /// Returns null when the property is absent or is not a JSON string, so a value such as 5 or
    /// null gives null and GetString is never called on it.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var p)) return null;
        return p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    }

    /// <summary>
    /// Text that DateTimeOffset.TryParse rejects yields null instead of an exception, the same as
    /// an absent property.
    /// </summary>
    private static DateTimeOffset? TryGetDateTimeOffset(JsonElement obj, string propertyName)
    {
        var s = TryGetString(obj, propertyName);
        if (s is null) return null;
        return DateTimeOffset.TryParse(s, out var dt) ? dt : null;
    }

    /// <summary>
    /// FastAPI's default error envelope is ``{"detail": "human text"}``. FenvoRix's
    /// own ``HTTPException`` calls sometimes wrap a dict (``{"detail":
    /// {"message": "...", "status": 403}}``) or a list (validation errors). This
    /// digs whatever human-readable string we can find so callers get a clean
    /// message, never raw JSON leaking into a snackbar.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        // A body that is not JSON, such as an HTML error page, raises JsonException and falls
        // through to the fallback text.
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (!root.TryGetProperty("detail", out var detail)) return fallback;
            // A detail array such as [{"msg":"field required"},{"msg":"too short"}] becomes "field
            // required; too short". Items without a string msg are dropped.
            string? msg = detail.ValueKind switch
            {
                JsonValueKind.Object => detail.TryGetProperty("message", out var m)
                    ? m.GetString() : null,
                JsonValueKind.String => detail.GetString(),
                JsonValueKind.Array => string.Join(
                    "; ",
                    detail.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object
                            && item.TryGetProperty("msg", out var msgProp)
                            && msgProp.ValueKind == JsonValueKind.String
                                ? msgProp.GetString()
                                : null)
                        .Where(s => !string.IsNullOrEmpty(s))),
                _ => null,
            };
            // An empty detail string, or an array with no usable msg entries, produces an empty
            // result and falls back as well.
            return string.IsNullOrEmpty(msg) ? fallback : msg!;
        }
        catch (JsonException) { return fallback; }
    }
}
