/*
 * Calls the signed-in user's self-service endpoints under /api/auth through a shared
 * FenvoRixApiClient: reading the profile and auth settings, changing email and password, binding
 * and removing a phone, linking Google, uploading an avatar and approving a QR login. Each method
 * builds one HttpRequestMessage with a JSON body, a multipart form or no body, and sends it
 * through _api. On a non-success status it reads the response body and throws ProfileException
 * with the numeric status and a message chosen by ExtractDetailMessage. The two read methods pull
 * fields one by one with TryGetString, TryGetInt and literal-true checks, so missing or mistyped
 * fields become null, 0, an empty string or false instead of errors.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Admin;

/// <summary>Profile data returned by /api/auth/me.</summary>
public record UserProfile(
    int Id,
    string? Email,
    string? Phone,
    string? CountryCode,
    string Role,
    bool IsSystemRoot,
    bool IsActive,
    string? AvatarUrl,
    string? GoogleId,
    bool HasGoogle,
    bool HasTotp,
    string? CreatedAt);

/// <summary>Auth settings the profile page needs (client-side Google sign-in).</summary>
public record ProfileAuthConfig(string? GoogleClientId, bool QrLoginEnabled);

/// <summary>Payload for PATCH /api/auth/me.</summary>
public record ProfileUpdate(string? Email, string? CurrentPassword = null);

/// <summary>Tenant self-service profile operations — /api/auth/me + sub-resources.</summary>
public interface IProfileClient
{
    Task<UserProfile> GetProfileAsync();
    Task<ProfileAuthConfig> GetAuthConfigAsync();
    Task UpdateProfileAsync(ProfileUpdate update);
    Task ChangePasswordAsync(string currentPassword, string newPassword);

    /// <summary>
    /// Both phone calls take countryCode and phone and post them as country_code and phone;
    /// VerifyPhoneAsync adds the code.
    /// </summary>
    Task SendPhoneOtpAsync(string? countryCode, string phone);
    Task VerifyPhoneAsync(string? countryCode, string phone, string code);
    Task UnbindPhoneAsync();

    /// <summary>
    /// Linking and unlinking Google both send current_password in the request body.
    /// </summary>
    Task LinkGoogleAsync(string idToken, string currentPassword);
    Task UnlinkGoogleAsync(string currentPassword);

    Task UploadAvatarAsync(byte[] imageBytes, string fileName);

    Task ApproveQrLoginAsync(string sessionId);
}

/// <summary>Thin wrapper around FenvoRixApiClient for the profile endpoints.</summary>
public class ProfileClient : IProfileClient
{
    /// <summary>
    /// Every request in this class goes out through this client's SendAsync, and it is the only
    /// state the class keeps.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public ProfileClient(FenvoRixApiClient api)
    {
        // The client is stored as given and shared by all calls on this instance.
        _api = api;
    }

    // ------------------------------------------------------------------ profile

    public async Task<UserProfile> GetProfileAsync()
    {
        // The body is read before the status check because it is needed for the error message on
        // failure and for parsing on success.
        var response = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/api/auth/me"));
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch profile ({(int)response.StatusCode})";
            throw new ProfileException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }

        // On success the body is read as a JSON object, one field at a time, so one missing or
        // wrongly typed field does not fail the whole read.
        var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        // A missing or non-integer id becomes 0 and a missing role an empty string, since
        // UserProfile declares both non-nullable; {"id":"42"} still gives Id 42 through TryGetInt.
        var id = TryGetInt(root, "id") ?? 0;
        var email = TryGetString(root, "email");
        var phone = TryGetString(root, "phone");
        var countryCode = TryGetString(root, "country_code");
        var role = TryGetString(root, "role") ?? "";
        // Flags count as true only for a JSON true literal; false, null, the string "true" or an
        // absent property all give false.
        var isSystemRoot = root.TryGetProperty("is_system_root", out var srEl) && srEl.ValueKind == JsonValueKind.True;
        var isActive = root.TryGetProperty("is_active", out var actEl) && actEl.ValueKind == JsonValueKind.True;
        var avatarUrl = TryGetString(root, "avatar_url");
        var googleId = TryGetString(root, "google_id");
        var hasGoogle = root.TryGetProperty("has_google", out var hgEl) && hgEl.ValueKind == JsonValueKind.True;
        var hasTotp = root.TryGetProperty("has_totp", out var htEl) && htEl.ValueKind == JsonValueKind.True;
        var createdAt = TryGetString(root, "created_at");

        return new UserProfile(
            id, email, phone, countryCode, role, isSystemRoot, isActive,
            avatarUrl, googleId, hasGoogle, hasTotp, createdAt);
    }

    public async Task<ProfileAuthConfig> GetAuthConfigAsync()
    {
        var response = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/api/auth/config"));
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch auth config ({(int)response.StatusCode})";
            throw new ProfileException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }

        var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var gid = TryGetString(root, "google_client_id");
        // QR login counts as enabled when the property is absent, but once present only a JSON
        // true enables it: {} gives true, while {"qr_login_enabled":false} or a null value gives
        // false.
        var qr = !root.TryGetProperty("qr_login_enabled", out var qrEl) || qrEl.ValueKind == JsonValueKind.True;
        return new ProfileAuthConfig(gid, qr);
    }

    public async Task UpdateProfileAsync(ProfileUpdate update)
    {
        // A dictionary with nullable values is serialized, so a null Email or CurrentPassword is
        // still sent as an explicit JSON null rather than left out.
        var payload = JsonSerializer.Serialize(new Dictionary<string, string?>
        {
            ["email"] = update.Email,
            ["current_password"] = update.CurrentPassword,
        });

        var request = new HttpRequestMessage(HttpMethod.Patch, "/api/auth/me")
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            // Unlike the read methods, the body is read only on failure, since a successful PATCH
            // response is not used.
            var body = await response.Content.ReadAsStringAsync();
            var msg = $"Failed to update profile ({(int)response.StatusCode})";
            throw new ProfileException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
    }

    public async Task ChangePasswordAsync(string currentPassword, string newPassword)
    {
        // confirm_password is filled from newPassword, so the confirmation sent to the server
        // always matches the new password and callers supply only one copy.
        var payload = JsonSerializer.Serialize(new
        {
            current_password = currentPassword,
            new_password = newPassword,
            confirm_password = newPassword,
        });
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/change-password")
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var msg = $"Failed to change password ({(int)response.StatusCode})";
            throw new ProfileException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
    }

    // ------------------------------------------------------------------ phone

    public async Task SendPhoneOtpAsync(string? countryCode, string phone)
    {
        // The anonymous object's member names become the JSON keys, so phone serializes as "phone"
        // and a null countryCode as "country_code": null.
        var payload = JsonSerializer.Serialize(new { country_code = countryCode, phone });
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/me/phone/send-otp")
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var msg = $"Failed to send phone OTP ({(int)response.StatusCode})";
            throw new ProfileException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
    }

    public async Task VerifyPhoneAsync(string? countryCode, string phone, string code)
    {
        // Carries the same country_code and phone fields as SendPhoneOtpAsync, plus the code.
        var payload = JsonSerializer.Serialize(new
        {
            country_code = countryCode,
            phone,
            code,
        });
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/me/phone/verify")
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var msg = $"Failed to verify phone OTP ({(int)response.StatusCode})";
            throw new ProfileException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
    }

    public async Task UnbindPhoneAsync()
    {
        // Removing the phone sends no body and no password, only the DELETE on the phone
        // sub-resource.
        var response = await _api.SendAsync(
            new HttpRequestMessage(HttpMethod.Delete, "/api/auth/me/phone"));
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var msg = $"Failed to unbind phone ({(int)response.StatusCode})";
            throw new ProfileException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
    }

    // ------------------------------------------------------------------ google

    public async Task LinkGoogleAsync(string idToken, string currentPassword)
    {
        // The Google ID token and the current password travel together in one JSON body.
        var payload = JsonSerializer.Serialize(new
        {
            id_token = idToken,
            current_password = currentPassword,
        });
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/me/google")
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var msg = $"Failed to link Google account ({(int)response.StatusCode})";
            throw new ProfileException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
    }

    public async Task UnlinkGoogleAsync(string currentPassword)
    {
        // DELETE with a JSON body carrying current_password.
        var body = new { current_password = currentPassword };
        var request = new HttpRequestMessage(HttpMethod.Delete, "/api/auth/me/google")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            // The failure text goes into responseBody because body already names the payload
            // object.
            var responseBody = await response.Content.ReadAsStringAsync();
            var msg = $"Failed to unlink Google account ({(int)response.StatusCode})";
            throw new ProfileException((int)response.StatusCode, ExtractDetailMessage(responseBody, msg));
        }
    }

    // ------------------------------------------------------------------ avatar

    public async Task UploadAvatarAsync(byte[] imageBytes, string fileName)
    {
        // Disposing the multipart container when the method returns also disposes the byte part
        // added to it.
        using var content = new MultipartFormDataContent();
        var part = new ByteArrayContent(imageBytes);
        // The media type comes from the file name alone, not the bytes: "Photo.JPG" gives
        // image/jpeg after lowercasing, while ".bmp" or a name without an extension falls back to
        // image/png.
        part.Headers.ContentType = new MediaTypeHeaderValue(GuessContentType(fileName));
        // The form field is named "file" and carries fileName as its file name.
        content.Add(part, "file", fileName);

        var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/me/avatar")
        {
            Content = content,
        };
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var msg = $"Failed to upload avatar ({(int)response.StatusCode})";
            throw new ProfileException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
    }

    // ------------------------------------------------------------------ qr login

    /// <summary>
    /// Approve another device's QR login with this already-authenticated session.
    /// </summary>
    public async Task ApproveQrLoginAsync(string sessionId)
    {
        // Only session_id is sent, and the response body is read only on failure.
        var body = new { session_id = sessionId };
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/qr/approve")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var responseBody = await response.Content.ReadAsStringAsync();
            var msg = $"Failed to approve QR login ({(int)response.StatusCode})";
            throw new ProfileException((int)response.StatusCode, ExtractDetailMessage(responseBody, msg));
        }
    }

    // ------------------------------------------------------------------ helpers

    private static string GuessContentType(string fileName) =>
        Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => "image/png",
        };

    /// <summary>Safe field-by-field extraction. Returns null if the property is missing or
    /// not an integer; numeric strings are parsed.</summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        // An absent property gives null before its kind is examined.
        if (!obj.TryGetProperty(propertyName, out var el)) return null;
        // A JSON number must fit in Int32, so 3000000000 or 1.5 give null; booleans, JSON null and
        // other kinds also give null.
        return el.ValueKind switch
        {
            JsonValueKind.Number when el.TryGetInt32(out var n) => n,
            JsonValueKind.String when int.TryParse(el.GetString(), out var n) => n,
            _ => null,
        };
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el)) return null;
        // Only JSON string values are returned; a number such as 5 or a JSON null gives null, not
        // its text.
        return el.ValueKind == JsonValueKind.String ? el.GetString() : null;
    }

    /// <summary>Extract a user-facing message from a FastAPI-style detail body. Handles
    /// string, object ({"message":...}), and list (pydantic validation) shapes.</summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        // Only JsonException is caught, which covers an empty or non-JSON body such as an HTML
        // error page; such bodies go straight to the fallback.
        try
        {
            var doc = JsonDocument.Parse(body);
            // Only a top-level "detail" property is consulted; any other error shape yields the
            // fallback.
            if (doc.RootElement.TryGetProperty("detail", out var detail))
            {
                string? message = null;
                switch (detail.ValueKind)
                {
                    // For an object detail only its "message" property is used, so
                    // {"detail":{"message":"Email taken"}} gives "Email taken".
                    case JsonValueKind.Object:
                        if (detail.TryGetProperty("message", out var inner))
                            message = inner.GetString();
                        break;
                    case JsonValueKind.String:
                        message = detail.GetString();
                        break;
                    case JsonValueKind.Array:
                        // Pydantic validation errors — extract just the msg bits.
                        var msgs = detail.EnumerateArray()
                            .Select(item =>
                                item.ValueKind == JsonValueKind.Object
                                && item.TryGetProperty("msg", out var msg)
                                && msg.ValueKind == JsonValueKind.String
                                    ? msg.GetString()
                                    : null)
                            .Where(s => !string.IsNullOrEmpty(s));
                        // Entries without a string msg are dropped and the rest joined with "; ":
                        // [{"msg":"a"},{"loc":[]},{"msg":"b"}] gives "a; b".
                        message = string.Join("; ", msgs);
                        break;
                }
                // An empty result, such as an array with no usable msg or an empty string detail,
                // falls back instead of returning blank text; other detail kinds such as numbers
                // leave message null and fall back too.
                if (!string.IsNullOrEmpty(message))
                    return message;
            }
        }
        catch (JsonException)
        {
            // Fall through to message fallback.
        }
        // The fallback is the caller's fixed text with the status, for example "Failed to upload
        // avatar (413)".
        return fallback;
    }
}

/// <summary>Raised for any /api/auth/me/* failure — carries the HTTP status.</summary>
public class ProfileException : Exception
{
    /// <summary>
    /// The message goes to the base Exception, so it is what Message returns.
    /// </summary>
    public ProfileException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    /// <summary>
    /// Holds the numeric HTTP status of the failed response, such as 400 or 401, so callers can
    /// branch on it separately from the text.
    /// </summary>
    public int StatusCode { get; }
}
