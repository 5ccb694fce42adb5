/*
 * Runs a browser-based Google sign-in using the OAuth authorization code flow with PKCE and
 * returns the resulting ID token. AuthenticateAsync builds a verifier/challenge pair and a state
 * value, opens the authorization URL through the caller's callback, and waits on a loopback
 * listener for the redirect. Only when the callback passes every check does ExchangeCodeAsync post
 * the code and verifier to Google's token endpoint and read id_token from the reply. Checked
 * failures come back as a result with Success false.
 */
using System.Net.Http;
using System.Text.Json;

namespace ZaltaTro.Core.Auth;

public record GoogleOAuthResult(bool Success, string? IdToken, string? ErrorMessage);

public class GoogleOAuthClient : IGoogleOAuthClient
{
    private readonly HttpClient _httpClient;
    private readonly string _clientId;

    public GoogleOAuthClient(HttpClient httpClient, string clientId)
    {
        _httpClient = httpClient;
        _clientId = clientId;
    }

    public async Task<GoogleOAuthResult> AuthenticateAsync(Action<string> openBrowser, CancellationToken ct = default)
    {
        // The verifier stays local until the token exchange; only the challenge goes into the
        // browser URL.
        var (verifier, challenge) = PkceGenerator.Generate();
        var state = OAuthStateGenerator.Generate();

        // The listener lives until the method returns, so its RedirectUri can be sent again in the
        // exchange, where it must match the one used in the authorization request.
        using var listener = new LoopbackCodeListener();

        var authUrl = GoogleAuthUrlBuilder.Build(_clientId, listener.RedirectUri, challenge, state);

        openBrowser(authUrl);
        var (code, receivedState, error) = await listener.WaitForCallbackAsync(CallbackTimeout);

        if (error == "timeout")
            return new GoogleOAuthResult(false, null, "Sign-in timed out. Please try again.");
        if (error is not null)
            return new GoogleOAuthResult(false, null, null);
        // The returned state must equal the value generated above, or the callback is rejected
        // before any code is exchanged.
        if (receivedState != state)
            return new GoogleOAuthResult(false, null, "OAuth state mismatch -- possible CSRF, please try again.");
        if (code is null)
            return new GoogleOAuthResult(false, null, "No authorization code received.");

        return await ExchangeCodeAsync(code, verifier, listener.RedirectUri, ct);
    }

    private async Task<GoogleOAuthResult> ExchangeCodeAsync(string code, string verifier, string redirectUri, CancellationToken ct)
    {
        var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = _clientId,
            ["code"] = code,
            ["code_verifier"] = verifier,
            ["grant_type"] = "authorization_code",
            ["redirect_uri"] = redirectUri
        });

        var request = new HttpRequestMessage(HttpMethod.Post, "https://oauth2.googleapis.com/token")
        {
            Content = content
        };

        var response = await _httpClient.SendAsync(request, ct);
        var responseBody = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            return new GoogleOAuthResult(false, null, $"Google token exchange failed ({(int)response.StatusCode}).");
        }

        var json = JsonDocument.Parse(responseBody).RootElement;
        var idToken = json.TryGetProperty("id_token", out var tokenEl) ? tokenEl.GetString() : null;

        if (idToken is null)
            return new GoogleOAuthResult(false, null, "Google did not return an id_token.");

        return new GoogleOAuthResult(true, idToken, null);
    }

    private static readonly TimeSpan CallbackTimeout = TimeSpan.FromMinutes(3);
}
