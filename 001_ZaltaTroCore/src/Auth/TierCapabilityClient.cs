/*
 * Fetches the signed-in user's tier permissions from /api/tiers/me and turns them into a
 * TierCapabilities record. A failed HTTP response yields an empty record whose error message comes
 * from the response body when ExtractDetailMessage recognizes its shape. A successful body without
 * a permissions object also yields an empty record, but with no error, so Success is still true.
 */
using System.Net.Http;
using System.Text.Json;
using ZaltaTro.Core.Auth;

namespace ZaltaTro.Core.Auth;

public record TierCapabilities(
    IReadOnlySet<string> AllowedPages,
    bool CanControl,
    bool CanShare,
    bool CanAdmin,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Success depends only on whether an error message was set; an empty record with no message
    /// still counts as success.
    /// </summary>
    public bool Success => ErrorMessage is null;

    public static TierCapabilities Empty(string? errorMessage = null)
        => new(new HashSet<string>(), false, false, false, errorMessage);
}

public class TierCapabilityClient : ITierCapabilityClient
{
    private readonly FenvoRixApiClient _api;

    public TierCapabilityClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<TierCapabilities> GetMyCapabilitiesAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/tiers/me");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // This is the fallback text: a 403 response whose body has no usable detail gives
            // "Failed to fetch tier capabilities (403)".
            var detail = $"Failed to fetch tier capabilities ({(int)response.StatusCode})";

            return TierCapabilities.Empty(ExtractDetailMessage(body, detail));
        }

        var json = JsonDocument.Parse(body).RootElement;

        if (!json.TryGetProperty("permissions", out var permissions) ||
            permissions.ValueKind != JsonValueKind.Object)
        {
            return TierCapabilities.Empty();
        }

        var allowedPages = new HashSet<string>();
        // A missing or non-array pages value leaves the set empty, and JSON null entries in the
        // array are skipped.
        if (permissions.TryGetProperty("pages", out var pagesEl) &&
            pagesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var pageEl in pagesEl.EnumerateArray())
            {
                var page = pageEl.GetString();
                if (page is not null) allowedPages.Add(page);
            }
        }

        // Each flag is true only for a literal JSON true; a missing field, false, the string
        // "true" or 1 all give false.
        var canControl = permissions.TryGetProperty("deviceControl", out var ccEl) &&
                         ccEl.ValueKind == JsonValueKind.True;
        var canShare = permissions.TryGetProperty("canShare", out var csEl) &&
                       csEl.ValueKind == JsonValueKind.True;
        var canAdmin = permissions.TryGetProperty("canAdmin", out var caEl) &&
                       caEl.ValueKind == JsonValueKind.True;

        return new TierCapabilities(allowedPages, canControl, canShare, canAdmin);
    }

    // Cloud error bodies use one of three wire shapes:
    //   {"detail": {"code": "...", "message": "..."}}  — known-condition paths
    //   {"detail": "plain string"}                      — plain HTTPException
    //   {"detail": [{"loc": [...], "msg": "..."}]}     — FastAPI RequestValidationError
    // Fall back to the caller-provided generic message when no shape matches so the failure
    // is still legible to the end user.
    private static string? ExtractDetailMessage(string body, string? fallback)
    {
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (!root.TryGetProperty("detail", out var detail)) return fallback;
            // For example, {"detail": [{"msg": "a"}, {"msg": "b"}]} becomes "a; b", and array
            // items without a string msg are dropped.
            string? message = detail.ValueKind switch
            {
                JsonValueKind.Object when detail.TryGetProperty("message", out var m) => m.GetString(),
                JsonValueKind.String => detail.GetString(),
                JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                    .Select(item => item.ValueKind == JsonValueKind.Object
                        && item.TryGetProperty("msg", out var msg)
                        && msg.ValueKind == JsonValueKind.String
                        ? msg.GetString() : null)
                    .Where(s => !string.IsNullOrEmpty(s))),
                _ => null,
            };
            // An empty result, such as an object detail with no message or an array with no usable
            // msg, falls back to the caller's text.
            return string.IsNullOrEmpty(message) ? fallback : message;
        }
        catch (JsonException)
        {
            // A body that is empty or not valid JSON also falls back.
            return fallback;
        }
    }
}
