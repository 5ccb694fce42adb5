using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Auth;

public class AuthClient
{
    private readonly FenvoRixApiClient _api;

    public AuthClient(FenvoRixApiClient api) => _api = api;

    // Rate-limit tier sent with every API token creation request.
    private const string ApiTokenRateLimitTier = "starter";

    /// <summary>
    /// Login via password, returns JWT access token.
    /// </summary>
    public async Task<LoginResult> LoginAsync(
        string email, string password, bool rememberMe = false)
    {
        // OAuth2PasswordRequestForm: username = email, password
        var formData = new Dictionary<string, string>
        {
            ["username"] = email,
            ["password"] = password,
        };

        // remember_me is requested through the form's scope field.
        if (rememberMe) formData["scope"] = "remember_me";

        // The login is sent as a form-urlencoded body in the OAuth2 password shape, with the email
        // in the username field, not as JSON like the other endpoints.
        var content = new FormUrlEncodedContent(formData);
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/login")
        {
            Content = content
        };

        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        // A non-success login returns the server's detail text, and the failure reason stays None.
        if (!response.IsSuccessStatusCode)
        {
            // Surface the FastAPI detail message so the UI can show the real reason
            // (account locked, email unverified, bad creds) instead of generic text.
            return new LoginResult(false, null, ExtractDetailMessage(body, "Login failed"), LoginFailureReason.None);
        }

        // GetProperty throws when access_token is absent, so a success status with an unexpected
        // body is not turned into a failed LoginResult.
        var doc = JsonDocument.Parse(body);
        var accessToken = doc.RootElement.GetProperty("access_token").GetString()!;

        return new LoginResult(true, accessToken, null, LoginFailureReason.None);
    }

    /// <summary>
    /// Create a long-lived API bearer token using the given JWT as the bearer.
    /// Returns the raw token on success.
    /// </summary>
    public async Task<ApiTokenResult> CreateApiTokenAsync(
        string jwtToken, string scope = "write", string name = "FenvoRix Windows")
    {
        // The bearer is set on the shared api client before sending, so this request is authorized
        // with the JWT passed in.
        _api.SetBearerToken(jwtToken);

        // The anonymous-object property names become the JSON keys exactly as written: name, scope
        // and rate_limit_tier.
        var body = JsonSerializer.Serialize(new { name, scope, rate_limit_tier = ApiTokenRateLimitTier });
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/tokens")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };

        var response = await _api.SendAsync(request);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // The status code is embedded in the fallback text, so a 403 with no usable detail
            // reads "Token creation failed (403)".
            var fallback = $"Token creation failed ({(int)response.StatusCode})";
            return new ApiTokenResult(false, null, ExtractDetailMessage(responseBody, fallback));
        }

        // This is reached only on success. GetProperty throws if the response lacks raw_token, so
        // an unexpected success body surfaces as an exception rather than a failed result.
        var doc = JsonDocument.Parse(responseBody);
        var rawToken = doc.RootElement.GetProperty("raw_token").GetString()!;

        // Caller is responsible for persisting and re-applying the token as the active one.
        return new ApiTokenResult(true, rawToken, null);
    }

    /// <summary>
    /// Exchange a long-lived service API token for a service JWT, using the
    /// existing token as the Bearer.
    /// </summary>
    public async Task<LoginResult> ExchangeServiceTokenAsync(string apiToken)
    {
        _api.SetBearerToken(apiToken);
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/service-token");
        HttpResponseMessage response;
        // Only transport failures and timeouts are caught here. An HttpClient timeout surfaces as
        // a TaskCanceledException, so it maps to Timeout instead of NetworkUnavailable.
        try { response = await _api.SendAsync(request); }
        catch (HttpRequestException ex)
        {
            return new LoginResult(false, null, $"Service token exchange failed: {ex.Message}", LoginFailureReason.NetworkUnavailable);
        }
        catch (TaskCanceledException ex)
        {
            return new LoginResult(false, null, $"Service token exchange timed out: {ex.Message}", LoginFailureReason.Timeout);
        }
        var body = await response.Content.ReadAsStringAsync();
        // Only 401 is reported as InvalidCredentials. Every other non-success status, including 403 and
        // 5xx, maps to ServerError.
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Service token exchange rejected ({(int)response.StatusCode})";
            // 401 = stored token no longer valid (revoked/invalidated).
            return new LoginResult(false, null, ExtractDetailMessage(body, fallback),
                response.StatusCode == HttpStatusCode.Unauthorized ? LoginFailureReason.InvalidCredentials : LoginFailureReason.ServerError);
        }
        var doc = JsonDocument.Parse(body);
        var serviceJwt = doc.RootElement.GetProperty("access_token").GetString()!;
        return new LoginResult(true, serviceJwt, null, LoginFailureReason.None);
    }

    /// <summary>
    /// Refresh an expiring access token via the API's <c>/refresh</c> endpoint, using the
    /// current token as the Bearer. On failure the caller should prompt for fresh
    /// credentials rather than retry blindly.
    /// </summary>
    public async Task<LoginResult> RefreshTokenAsync(string currentToken)
    {
        _api.SetBearerToken(currentToken);
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/refresh");
        HttpResponseMessage response;
        try { response = await _api.SendAsync(request); }
        catch (HttpRequestException ex)
        {
            return new LoginResult(false, null, "Token refresh failed: " + ex.Message, LoginFailureReason.NetworkUnavailable);
        }
        catch (TaskCanceledException ex)
        {
            return new LoginResult(false, null, "Token refresh timed out: " + ex.Message, LoginFailureReason.Timeout);
        }
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The mapping matches the service-token exchange: 401 gives InvalidCredentials and any other
            // non-success status gives ServerError.
            var failure = response.StatusCode == HttpStatusCode.Unauthorized ? LoginFailureReason.InvalidCredentials : LoginFailureReason.ServerError;
            return new LoginResult(false, null, ExtractDetailMessage(body, "Token refresh failed"), failure);
        }
        var doc = JsonDocument.Parse(body);
        var newToken = doc.RootElement.GetProperty("access_token").GetString()!;
        return new LoginResult(true, newToken, null, LoginFailureReason.None);
    }

    /// <summary>
    /// Register a new account.
    /// </summary>
    public async Task<RegisterResult> RegisterAsync(string email, string password, string confirmPassword)
    {
        // A mismatch is rejected locally with no request. The server still receives
        // confirm_password and can apply its own check.
        if (password != confirmPassword)
            return new RegisterResult(false, "Passwords do not match");

        var body = JsonSerializer.Serialize(new
        {
            email,
            password,
            confirm_password = confirmPassword
        });

        var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/register")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };

        var response = await _api.SendAsync(request);
        var errBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            return new RegisterResult(false, ExtractDetailMessage(errBody, "Registration failed"));
        }

        return new RegisterResult(true, null);
    }

    /// <summary>
    /// Sign in with a Google ID token (POST /api/auth/login/google).
    /// </summary>
    public async Task<LoginResult> LoginWithGoogleAsync(string idToken, bool rememberMe = false)
    {
        // Here remember_me travels as a JSON boolean, whereas the password login carries it
        // through the form's scope field.
        var body = JsonSerializer.Serialize(new { id_token = idToken, remember_me = rememberMe });
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/login/google")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        var response = await _api.SendAsync(request);
        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            return new LoginResult(false, null, ExtractDetailMessage(responseBody, "Google sign-in failed"), LoginFailureReason.None);
        }
        var doc = JsonDocument.Parse(responseBody);
        var accessToken = doc.RootElement.GetProperty("access_token").GetString()!;
        return new LoginResult(true, accessToken, null, LoginFailureReason.None);
    }

    /// <summary>
    /// Register a new account with a Google ID token.
    /// </summary>
    public async Task<RegisterResult> RegisterWithGoogleAsync(string idToken)
    {
        var body = JsonSerializer.Serialize(new { id_token = idToken });
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/register/google")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        var response = await _api.SendAsync(request);
        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            return new RegisterResult(false, ExtractDetailMessage(responseBody, "Google registration failed"));
        }
        return new RegisterResult(true, null);
    }

    /// <summary>
    /// Request a password reset email. Fails on any non-success response so the user can retry.
    /// </summary>
    public async Task<ForgotPasswordResult> RequestResetAsync(string email)
    {
        var body = JsonSerializer.Serialize(new { email });
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/forgot-password")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };

        var response = await _api.SendAsync(request);
        var errBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            return new ForgotPasswordResult(false, ExtractDetailMessage(errBody, "Password reset request failed"));
        }

        return new ForgotPasswordResult(true, null);
    }

    /// <summary>
    /// Complete a password reset using the emailed token.
    /// </summary>
    public async Task<ResetPasswordResult> ResetPasswordAsync(string token, string newPassword, string confirmPassword)
    {
        if (newPassword != confirmPassword)
            return new ResetPasswordResult(false, "Passwords do not match");

        // The new password is sent under the key password, alongside the token, to match the
        // snake_case body the other endpoints use.
        var body = JsonSerializer.Serialize(new { token, password = newPassword, confirm_password = confirmPassword });
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/reset-password")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };

        var response = await _api.SendAsync(request);
        var errBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            return new ResetPasswordResult(false, ExtractDetailMessage(errBody, "Password reset failed"));
        }

        return new ResetPasswordResult(true, null);
    }

    /// <summary>
    /// Generate a QR login session. Returns session_id + base64 QR image.
    /// </summary>
    public async Task<QrLoginStartResult> GenerateQrLoginAsync(bool rememberMe = false)
    {
        // The remember_me query parameter is added only when true. Otherwise the plain path is
        // requested.
        var path = rememberMe ? "/api/auth/qr/generate?remember_me=true" : "/api/auth/qr/generate";
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            return new QrLoginStartResult(false, null, null, 0, ExtractDetailMessage(body, "QR code generation failed"));
        }

        var doc = JsonDocument.Parse(body);
        return new QrLoginStartResult(
            true,
            doc.RootElement.GetProperty("session_id").GetString(),
            doc.RootElement.GetProperty("qr_image").GetString(),
            doc.RootElement.GetProperty("expires_in").GetInt32(),
            null
        );
    }

    /// <summary>
    /// Poll QR login status. Returns approved=true with JWT when scanned.
    /// </summary>
    public async Task<QrLoginPollResult> PollQrLoginStatusAsync(string sessionId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/auth/qr/status/{sessionId}");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        // Any non-success poll is reported as "pending" with no token. The caller keeps polling
        // rather than treating a transient error as a final state.
        if (!response.IsSuccessStatusCode)
            return new QrLoginPollResult("pending", null);

        var doc = JsonDocument.Parse(body);
        var status = doc.RootElement.GetProperty("status").GetString();

        if (status == "approved")
        {
            // A token is read only for the "approved" status. If the key is missing, GetProperty
            // throws.
            var token = doc.RootElement.GetProperty("access_token").GetString();
            return new QrLoginPollResult("approved", new LoginResult(true, token, null, LoginFailureReason.None));
        }

        // Any status other than "approved" is passed through verbatim with no login result. It can
        // be null if the JSON value is null.
        return new QrLoginPollResult(status, null);
    }

    // FastAPI returns `detail` as either a plain string or an array of error objects.
    // The array shape is returned for 422 from request-body validation failures; flatten msg fields.
    private static string? ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            // An empty or HTML body makes Parse throw JsonException, which is caught below and
            // yields the fallback.
            var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var detail))
            {
                // Structured detail: an object carrying a `message` field.
                if (detail.ValueKind == JsonValueKind.Object
                    && detail.TryGetProperty("message", out var msg))
                {
                    // An empty message falls through to the fallback instead of showing blank
                    // text.
                    var objMessage = msg.GetString();
                    if (!string.IsNullOrEmpty(objMessage))
                        return objMessage;
                }
                else if (detail.ValueKind == JsonValueKind.String)
                {
                    var strMessage = detail.GetString();
                    if (!string.IsNullOrEmpty(strMessage))
                        return strMessage;
                }
                else if (detail.ValueKind == JsonValueKind.Array)
                {
                    // Only object items with a string msg are kept. For example,
                    // [{"msg":"a"},{"loc":1},{"msg":"b"}] becomes "a; b".
                    var collected = detail.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object
                            && item.TryGetProperty("msg", out var itemMsg)
                            && itemMsg.ValueKind == JsonValueKind.String
                            ? itemMsg.GetString()
                            : null)
                        .Where(s => !string.IsNullOrEmpty(s))
                        .ToList();
                    // When no item carries a usable msg, the result falls through to the fallback.
                    if (collected.Count > 0) return string.Join("; ", collected!);
                }
            }
        }
        catch (JsonException) { /* non-JSON body (proxy HTML) — fall through to generic */ }
        // The fallback is returned when detail is absent, empty, of another kind, or yields no
        // messages, so callers always get non-null text.
        return fallback;
    }
}
