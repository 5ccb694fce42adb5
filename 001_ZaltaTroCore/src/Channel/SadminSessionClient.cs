using System.Text.Json;

namespace ZaltaTro.Core.Channel;

/// <summary>
/// Obtains partner (sadmin) access from the signed-in regular session: the regular client asks
/// <c>POST /api/sadmin/session</c> for an sadmin token, which is then set on the separate sadmin
/// API client that <see cref="ChannelPartnerClient"/> sends through. A refusal comes back as a
/// failed result with the server's reason; only transport failures throw.
/// </summary>
public class SadminSessionClient : ISadminSessionClient
{
    private readonly FenvoRixApiClient _api;
    private readonly FenvoRixApiClient _sadminSession;

    public SadminSessionClient(FenvoRixApiClient api, FenvoRixApiClient sadminSession)
    {
        _api = api;
        _sadminSession = sadminSession;
    }

    public async Task<SadminAuthenticationResult> AuthenticateFromRegularSessionAsync()
    {
        if (string.IsNullOrWhiteSpace(_api.BearerToken))
        {
            return new SadminAuthenticationResult(false, "Sign in first.");
        }

        var response = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Post, "/api/sadmin/session"));
        var content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            return new SadminAuthenticationResult(false, ErrorMessage(content, $"Partner access was refused ({(int)response.StatusCode})"));
        }

        string? token = null;
        try
        {
            using var doc = JsonDocument.Parse(content);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("access_token", out var tokenEl)
                && tokenEl.ValueKind == JsonValueKind.String)
            {
                token = tokenEl.GetString();
            }
        }
        catch (JsonException)
        {
            // reported as a missing token below
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            return new SadminAuthenticationResult(false, "The server granted partner access without a token.");
        }

        _sadminSession.SetBearerToken(token);
        return new SadminAuthenticationResult(true);
    }

    /// <summary>
    /// The readable text of an error body: "detail" as a string, as an object's "message", or as
    /// a validation list's "msg" entries joined with "; ". Anything else, an empty result or a
    /// non-JSON body yields <paramref name="fallback"/>.
    /// </summary>
    public static string ErrorMessage(string content, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(content);
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("detail", out var detail))
            {
                return fallback;
            }
            var message = detail.ValueKind switch
            {
                JsonValueKind.String => detail.GetString(),
                JsonValueKind.Object => detail.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null,
                JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                    .Select(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var msg) && msg.ValueKind == JsonValueKind.String
                        ? msg.GetString()
                        : null)
                    .Where(s => !string.IsNullOrEmpty(s))),
                _ => null,
            };
            return string.IsNullOrEmpty(message) ? fallback : message;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }
}
