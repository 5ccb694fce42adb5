/*
 * Lists, creates, updates and deletes custom portal templates over HTTP through the injected API
 * client. Each call reads the response body as text before checking the status, so that a failed
 * call can throw PortalTemplateException with the status code and a message taken from the body by
 * ExtractDetailMessage. Create and update share one JSON body builder that leaves null fields out.
 * Reads go through small lenient helpers, so a missing or wrongly typed field becomes a default
 * instead of an error. The only state is the API client field, which every request goes through.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Portal;

/// <summary>
/// Wraps the panel's custom portal templates endpoint
/// (<c>/api/portal/custom-templates</c>): list, create, update and delete.
///
/// The list endpoint returns a bare JSON array, not a wrapper object, so the
/// response handling below parses from the document root directly rather
/// than walking a nested "value" property.
/// </summary>
public class PortalTemplateClient : IPortalTemplateClient
{
    private FenvoRixApiClient _api;
    public PortalTemplateClient(FenvoRixApiClient api) { _api = api; }

    public async Task<IReadOnlyList<PortalTemplate>> GetTemplatesAsync()
    {
        var req = new HttpRequestMessage(HttpMethod.Get, "/api/portal/custom-templates");
        var response = await _api.SendAsync(req);
        // The body is read before the status check because ExtractDetailMessage needs it on
        // failure.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The fallback carries the numeric status, e.g. "Failed to fetch portal templates
            // (500)", and is used when the body gives no detail message.
            var fallback = $"Failed to fetch portal templates ({(int)response.StatusCode})";
            throw new PortalTemplateException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            // A successful response whose root is not an array yields an empty list rather than an
            // exception.
            if (root.ValueKind != JsonValueKind.Array)
                return Array.Empty<PortalTemplate>();

            var list = new List<PortalTemplate>();
            foreach (var obj in root.EnumerateArray())
            {
                // Entries that are not objects are skipped, so [ {...}, 5, null ] yields a single
                // template.
                if (obj.ValueKind != JsonValueKind.Object) continue;
                list.Add(ParseTemplate(obj));
            }

            return list;
        }
        catch (JsonException)
        {
            // Malformed JSON in a successful response also gives an empty list, which callers
            // cannot tell apart from having no templates.
            return Array.Empty<PortalTemplate>();
        }
    }

    public async Task<int> CreateCustomTemplateAsync(PortalTemplateCreate template)
    {
        // Create and update send the same body shape; see BuildCreatePayload for how nulls are
        // dropped.
        var payload = BuildCreatePayload(template);
        var req = new HttpRequestMessage(HttpMethod.Post, "/api/portal/custom-templates")
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json")
        };

        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to create portal template ({(int)response.StatusCode})";
            throw new PortalTemplateException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            // The new id is read leniently: "12" and 12 both give 12, while a missing, fractional
            // or out-of-range id gives 0.
            return TryGetInt(root, "id") ?? 0;
        }
        catch (JsonException)
        {
            // No id back — caller treats as success-without-details.
            return 0;
        }
    }

    public async Task UpdateCustomTemplateAsync(int id, PortalTemplateCreate template)
    {
        var payload = BuildCreatePayload(template);
        // The id is put into the path, so updating template 7 sends PUT to
        // /api/portal/custom-templates/7.
        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/portal/custom-templates/{id}")
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json")
        };

        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to update portal template {id} ({(int)response.StatusCode})";
            throw new PortalTemplateException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    public async Task DeleteCustomTemplateAsync(int id)
    {
        var req = new HttpRequestMessage(HttpMethod.Delete, $"/api/portal/custom-templates/{id}");
        var response = await _api.SendAsync(req);
        // The body is only used to build the error message; a successful delete returns nothing.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to delete portal template {id} ({(int)response.StatusCode})";
            throw new PortalTemplateException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    /// <summary>
    /// Serializer options for the create/update request bodies; null fields
    /// are left out of the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions OmitNulls = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The anonymous type's lowercase member names are written as the JSON keys exactly as spelled,
    /// since OmitNulls sets no naming policy. Members whose value is null are left out of the body
    /// altogether instead of being sent as null.
    /// </summary>
    private static string BuildCreatePayload(PortalTemplateCreate t)
    {
        var body = new
        {
            name = t.Name,
            description = t.Description,
            icon = t.Icon,
            bg_color = t.BgColor,
            fg_color = t.FgColor,
            accent_color = t.AccentColor,
            welcome_title = t.WelcomeTitle,
            welcome_text = t.WelcomeText,
            logo_url = t.LogoUrl,
            background_url = t.BackgroundUrl,
            footer_text = t.FooterText,
            terms_text = t.TermsText,
            custom_css = t.CustomCss,
            custom_html = t.CustomHtml,
            auth_splash = t.AuthSplash,
            auth_password = t.AuthPassword,
            auth_email_otp = t.AuthEmailOtp,
            auth_sms_otp = t.AuthSmsOtp,
            auth_google = t.AuthGoogle,
            auth_whatsapp = t.AuthWhatsapp,
            auth_ad = t.AuthAd,
            auth_voucher = t.AuthVoucher,
            session_timeout_min = t.SessionTimeoutMin,
            bandwidth_limit_mbps = t.BandwidthLimitMbps,
            max_devices_per_guest = t.MaxDevicesPerGuest,
            daily_data_limit_mb = t.DailyDataLimitMb,
        };
        return JsonSerializer.Serialize(body, OmitNulls);
    }

    /// <summary>
    /// Arguments are positional and must match the PortalTemplate constructor order. Missing or
    /// non-string text fields become "", and auth flags are true only for a JSON literal true, so
    /// "true" or 1 reads as false. Counts and bandwidth default to 0, while daily_data_limit_mb and
    /// owner_id stay null when absent or unreadable.
    /// </summary>
    private static PortalTemplate ParseTemplate(JsonElement obj)
    {
        return new PortalTemplate(
            TryGetInt(obj, "id") ?? 0,
            TryGetString(obj, "name") ?? "",
            TryGetString(obj, "description") ?? "",
            TryGetString(obj, "icon") ?? "",
            TryGetString(obj, "bg_color") ?? "",
            TryGetString(obj, "fg_color") ?? "",
            TryGetString(obj, "accent_color") ?? "",
            TryGetString(obj, "welcome_title") ?? "",
            TryGetString(obj, "welcome_text") ?? "",
            TryGetString(obj, "logo_url") ?? "",
            TryGetString(obj, "background_url") ?? "",
            TryGetString(obj, "footer_text") ?? "",
            TryGetString(obj, "terms_text") ?? "",
            TryGetString(obj, "custom_css") ?? "",
            TryGetString(obj, "custom_html") ?? "",
            obj.TryGetProperty("auth_splash", out var as0) && as0.ValueKind == JsonValueKind.True,
            obj.TryGetProperty("auth_password", out var ap) && ap.ValueKind == JsonValueKind.True,
            obj.TryGetProperty("auth_email_otp", out var aeo) && aeo.ValueKind == JsonValueKind.True,
            obj.TryGetProperty("auth_sms_otp", out var aso) && aso.ValueKind == JsonValueKind.True,
            obj.TryGetProperty("auth_google", out var ag) && ag.ValueKind == JsonValueKind.True,
            obj.TryGetProperty("auth_whatsapp", out var aw) && aw.ValueKind == JsonValueKind.True,
            obj.TryGetProperty("auth_ad", out var aa) && aa.ValueKind == JsonValueKind.True,
            obj.TryGetProperty("auth_voucher", out var av) && av.ValueKind == JsonValueKind.True,
            TryGetInt(obj, "session_timeout_min") ?? 0,
            TryGetDouble(obj, "bandwidth_limit_mbps") ?? 0,
            TryGetInt(obj, "max_devices_per_guest") ?? 0,
            TryGetDouble(obj, "daily_data_limit_mb"),
            TryGetInt(obj, "owner_id"));
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string; 3.5, 3000000000 or "abc" give null, as does a
    /// missing property.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop))
            return null;

        return prop.ValueKind switch
        {
            // Ints may arrive as strings — accept both.
            JsonValueKind.String when int.TryParse(prop.GetString(), out var s) => s,
            JsonValueKind.Number when prop.TryGetInt32(out var n) => n,
            _ => null,
        };
    }

    /// <summary>
    /// String values are parsed with the invariant culture and Float style, so "1.5" gives 1.5
    /// under any locale and "1e3" gives 1000, but "1,000" gives null.
    /// </summary>
    private static double? TryGetDouble(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop))
            return null;

        return prop.ValueKind switch
        {
            JsonValueKind.String when double.TryParse(prop.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
            JsonValueKind.Number when prop.TryGetDouble(out var n) => n,
            _ => null,
        };
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop))
            return null;

        // Only JSON strings count; a number such as 5 gives null, not "5".
        return prop.ValueKind == JsonValueKind.String ? prop.GetString() : null;
    }

    /// <summary>
    /// Error bodies carry <c>detail</c> as an object (<c>{ "message": "..." }</c>),
    /// a plain string, or an array of validation entries (<c>[{ "msg": "..." }, ...]</c>).
    /// Probe these shapes and fall back to the caller's text if none yields a message.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            // An empty or non-JSON body, such as an HTML error page, throws JsonException here and
            // falls through to the fallback.
            var root = JsonDocument.Parse(body).RootElement;
            if (!root.TryGetProperty("detail", out var detail))
                return fallback;

            // For an array detail such as [{"msg":"a"},{"loc":"x"},{"msg":"b"}], entries without a
            // string msg are dropped and the rest are joined as "a; b". An object detail with no
            // message property gives null.
            string? message = detail.ValueKind switch
            {
                JsonValueKind.Object when detail.TryGetProperty("message", out var msgProp) => msgProp.GetString(),
                JsonValueKind.String => detail.GetString(),
                JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                    .Select(item => item.ValueKind == JsonValueKind.Object
                        && item.TryGetProperty("msg", out var msgProp)
                        && msgProp.ValueKind == JsonValueKind.String
                            ? msgProp.GetString()
                            : null)
                    .Where(s => !string.IsNullOrEmpty(s))),
                _ => null,
            };

            // An empty result, e.g. from detail: [] or "", also falls back, so the exception
            // message is never blank.
            return string.IsNullOrEmpty(message) ? fallback : message!;
        }
        catch (JsonException)
        {
            // The fallback here reads like "Failed to delete portal template 7 (502)".
            return fallback;
        }
    }
}
