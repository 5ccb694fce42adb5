/*
 * Wraps a REST resource of portal configurations. List, create, update and delete each build an
 * HttpRequestMessage, send it through the shared FenvoRixApiClient, and turn a non-success status
 * into a PortalConfigException that carries the status code and the server's detail text when
 * there is one. Outgoing bodies are anonymous objects serialized with snake_case property names.
 * Incoming JSON is read by hand with JsonDocument, where the TryGet helpers turn missing or
 * wrongly typed properties into null and callers swap in defaults. A successful response that
 * fails to parse does not throw; it yields an empty list or an id of 0.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ZaltaTro.Core.Portal;

namespace ZaltaTro.Core.Portal;

/// <summary>
/// Keeps no state besides the API client passed in; every call builds, sends and reads its own
/// request, so the methods need no particular call order.
/// </summary>
public class PortalConfigClient : IPortalConfigClient
{
    private FenvoRixApiClient _api;

    public PortalConfigClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// Returns configs in the order the server lists them and skips array entries that are not JSON
    /// objects. A successful response whose body is not a JSON array, or not valid JSON, gives an
    /// empty list instead of an error, so an empty result does not prove the server holds no
    /// configs.
    /// </summary>
    public async Task<IReadOnlyList<PortalConfig>> GetConfigsAsync()
    {
        // The path is relative, so it resolves against whatever base address the FenvoRixApiClient
        // sends with.
        var req = new HttpRequestMessage(HttpMethod.Get, "/api/portal/configs");
        var response = await _api.SendAsync(req);
        // The body is read before the status check because both branches need it: the error path
        // for its detail message and the success path for parsing.
        var body = await response.Content.ReadAsStringAsync();
        // Example: a 404 with body {"detail":"Not found"} throws with status 404 and message Not
        // found, while a 500 with an HTML body throws with Failed to fetch portal configs (500).
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch portal configs ({(int)response.StatusCode})";
            throw new PortalConfigException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<PortalConfig>();
            }
            var list = new List<PortalConfig>();
            foreach (var item in root.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Object)
                {
                    list.Add(ParsePortal(item));
                }
            }
            return list;
        }
        catch (JsonException)
        {
            return Array.Empty<PortalConfig>();
        }
    }

    /// <summary>
    /// Returns the new config's id from the response's id property, accepted as a JSON number or a
    /// numeric string. A missing, fractional or unparseable id, or a body that is not valid JSON,
    /// yields 0 rather than an exception, so 0 here means the id could not be read.
    /// </summary>
    public async Task<int> CreateAsync(PortalConfigCreate config)
    {
        // Serialized with OmitNulls, so each null property, including those inside radius_config,
        // is left out of the body rather than sent as JSON null.
        var payload = BuildCreatePayload(config);
        var req = new HttpRequestMessage(HttpMethod.Post, "/api/portal/configs")
        {
            Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to create portal config ({(int)response.StatusCode})";
            throw new PortalConfigException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            return TryGetInt(root, "id") ?? 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Sends the whole update object with PUT; the response body is read only on failure, and a
    /// successful response's content is ignored.
    /// </summary>
    public async Task UpdateAsync(int id, PortalConfigUpdate update)
    {
        // Unlike the create payload, nulls are written here: each null field of the update goes
        // out as an explicit JSON null.
        var payload = BuildUpdatePayload(update);
        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/portal/configs/{id}")
        {
            Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(req);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to update portal config {id} ({(int)response.StatusCode})";
            throw new PortalConfigException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    /// <summary>
    /// Deletes by id; like UpdateAsync, it reads the body only to build the error message.
    /// </summary>
    public async Task DeleteAsync(int id)
    {
        var req = new HttpRequestMessage(HttpMethod.Delete, $"/api/portal/configs/{id}");
        var response = await _api.SendAsync(req);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to delete portal config {id} ({(int)response.StatusCode})";
            throw new PortalConfigException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    /// <summary>
    /// Maps the create model to the API's snake_case names. It has no custom_css, custom_html, ad,
    /// mac_cache_days, redirect_delay_sec, provider credential or template_id fields; only the
    /// update payload carries those.
    /// </summary>
    private static string BuildCreatePayload(PortalConfigCreate c)
    {
        return JsonSerializer.Serialize(new
        {
            name = c.Name,
            slug = c.Slug,
            site_id = c.SiteId,
            enabled = c.Enabled,
            logo_url = c.LogoUrl,
            background_url = c.BackgroundUrl,
            background_color = c.BackgroundColor,
            accent_color = c.AccentColor,
            welcome_title = c.WelcomeTitle,
            welcome_text = c.WelcomeText,
            terms_text = c.TermsText,
            footer_text = c.FooterText,
            auth_splash = c.AuthSplash,
            auth_password = c.AuthPassword,
            auth_password_value = c.AuthPasswordValue,
            auth_email_otp = c.AuthEmailOtp,
            auth_sms_otp = c.AuthSmsOtp,
            auth_google = c.AuthGoogle,
            auth_voucher = c.AuthVoucher,
            auth_line = c.AuthLine,
            auth_whatsapp = c.AuthWhatsapp,
            auth_ad = c.AuthAd,
            auth_radius = c.AuthRadius,
            radius_config = BuildRadiusConfigPayload(c.RadiusConfig),
            session_timeout_min = c.SessionTimeoutMin,
            bandwidth_limit_mbps = c.BandwidthLimitMbps,
            max_devices_per_guest = c.MaxDevicesPerGuest,
            daily_data_limit_mb = c.DailyDataLimitMb,
            roaming_enabled = c.RoamingEnabled,
            roaming_group = c.RoamingGroup,
            redirect_url = c.RedirectUrl,
            walled_garden = c.WalledGarden,
            device_ids = c.DeviceIds,
        }, OmitNulls);
    }

    /// <summary>
    /// Mirrors PortalConfigUpdate field by field. The explicit null cast selects the Serialize
    /// overload that takes JsonSerializerOptions, which then runs with default settings.
    /// </summary>
    private static string BuildUpdatePayload(PortalConfigUpdate u)
    {
        return JsonSerializer.Serialize(new
        {
            name = u.Name,
            slug = u.Slug,
            site_id = u.SiteId,
            enabled = u.Enabled,
            logo_url = u.LogoUrl,
            background_url = u.BackgroundUrl,
            background_color = u.BackgroundColor,
            accent_color = u.AccentColor,
            welcome_title = u.WelcomeTitle,
            welcome_text = u.WelcomeText,
            terms_text = u.TermsText,
            footer_text = u.FooterText,
            custom_css = u.CustomCss,
            custom_html = u.CustomHtml,
            auth_splash = u.AuthSplash,
            auth_password = u.AuthPassword,
            auth_password_value = u.AuthPasswordValue,
            auth_email_otp = u.AuthEmailOtp,
            auth_sms_otp = u.AuthSmsOtp,
            auth_google = u.AuthGoogle,
            auth_voucher = u.AuthVoucher,
            auth_line = u.AuthLine,
            auth_whatsapp = u.AuthWhatsapp,
            auth_ad = u.AuthAd,
            ad_url = u.AdUrl,
            ad_duration_sec = u.AdDurationSec,
            ad_type = u.AdType,
            mac_cache_days = u.MacCacheDays,
            redirect_delay_sec = u.RedirectDelaySec,
            google_client_id = u.GoogleClientId,
            line_channel_id = u.LineChannelId,
            line_channel_secret = u.LineChannelSecret,
            whatsapp_phone_id = u.WhatsappPhoneId,
            whatsapp_token = u.WhatsappToken,
            auth_radius = u.AuthRadius,
            radius_config = BuildRadiusConfigPayload(u.RadiusConfig),
            session_timeout_min = u.SessionTimeoutMin,
            bandwidth_limit_mbps = u.BandwidthLimitMbps,
            max_devices_per_guest = u.MaxDevicesPerGuest,
            daily_data_limit_mb = u.DailyDataLimitMb,
            roaming_enabled = u.RoamingEnabled,
            roaming_group = u.RoamingGroup,
            redirect_url = u.RedirectUrl,
            walled_garden = u.WalledGarden,
            template_id = u.TemplateId,
            device_ids = u.DeviceIds,
        }, (JsonSerializerOptions?)null);
    }

    /// <summary>
    /// Returns null for a missing RADIUS config, so the parent payload either omits radius_config
    /// (create) or sends it as null (update); otherwise it renames the six fields to snake_case.
    /// </summary>
    private static object? BuildRadiusConfigPayload(RadiusConfig? config)
    {
        if (config == null)
        {
            return null;
        }
        return new
        {
            server = config.Server,
            port = config.Port,
            secret = config.Secret,
            nas_ip = config.NasIp,
            nas_id = config.NasId,
            timeout = config.Timeout,
        };
    }

    /// <summary>
    /// Builds a PortalConfig from one JSON object. Absent or wrongly typed values become null for
    /// optional fields, an empty string or 0 for non-nullable ones, and false for every flag.
    /// </summary>
    private static PortalConfig ParsePortal(JsonElement obj)
    {
        var walled = new List<string>();
        // Only string entries are kept, so ["a.com", 5, null] gives ["a.com"]; a missing or
        // non-array walled_garden gives an empty list, never null.
        if (obj.TryGetProperty("walled_garden", out var garden) && garden.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in garden.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    walled.Add(item.GetString()!);
                }
            }
        }
        var deviceIds = new List<int>();
        if (obj.TryGetProperty("device_ids", out var devIdsNode) && devIdsNode.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in devIdsNode.EnumerateArray())
            {
                // Only JSON numbers that fit an Int32 are kept: [1, "2", 3.5] yields [1], because
                // the string is not a number and 3.5 fails TryGetInt32.
                if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var v))
                {
                    deviceIds.Add(v);
                }
            }
        }
        // Each flag is true only for a literal JSON true; the string "true", the number 1 or a
        // missing property all read as false. BandwidthLimitMbps and DailyDataLimitMb stay
        // nullable, unlike the other numeric settings, which default to 0.
        return new PortalConfig(
            Id: TryGetInt(obj, "id") ?? 0,
            Name: TryGetString(obj, "name") ?? string.Empty,
            Slug: TryGetString(obj, "slug") ?? string.Empty,
            SiteId: TryGetInt(obj, "site_id"),
            Enabled: obj.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.True,
            LogoUrl: TryGetString(obj, "logo_url"),
            BackgroundUrl: TryGetString(obj, "background_url"),
            BackgroundColor: TryGetString(obj, "background_color") ?? string.Empty,
            AccentColor: TryGetString(obj, "accent_color") ?? string.Empty,
            WelcomeTitle: TryGetString(obj, "welcome_title") ?? string.Empty,
            WelcomeText: TryGetString(obj, "welcome_text") ?? string.Empty,
            TermsText: TryGetString(obj, "terms_text"),
            FooterText: TryGetString(obj, "footer_text"),
            CustomCss: TryGetString(obj, "custom_css"),
            CustomHtml: TryGetString(obj, "custom_html"),
            AuthSplash: obj.TryGetProperty("auth_splash", out var sp) && sp.ValueKind == JsonValueKind.True,
            AuthPassword: obj.TryGetProperty("auth_password", out var ap) && ap.ValueKind == JsonValueKind.True,
            AuthPasswordValue: TryGetString(obj, "auth_password_value"),
            AuthEmailOtp: obj.TryGetProperty("auth_email_otp", out var eo) && eo.ValueKind == JsonValueKind.True,
            AuthSmsOtp: obj.TryGetProperty("auth_sms_otp", out var so) && so.ValueKind == JsonValueKind.True,
            AuthGoogle: obj.TryGetProperty("auth_google", out var ag) && ag.ValueKind == JsonValueKind.True,
            AuthVoucher: obj.TryGetProperty("auth_voucher", out var av) && av.ValueKind == JsonValueKind.True,
            AuthLine: obj.TryGetProperty("auth_line", out var al) && al.ValueKind == JsonValueKind.True,
            AuthWhatsapp: obj.TryGetProperty("auth_whatsapp", out var auw) && auw.ValueKind == JsonValueKind.True,
            AuthAd: obj.TryGetProperty("auth_ad", out var aa) && aa.ValueKind == JsonValueKind.True,
            AdUrl: TryGetString(obj, "ad_url"),
            AdDurationSec: TryGetInt(obj, "ad_duration_sec") ?? 0,
            AdType: TryGetString(obj, "ad_type") ?? string.Empty,
            MacCacheDays: TryGetInt(obj, "mac_cache_days") ?? 0,
            RedirectDelaySec: TryGetInt(obj, "redirect_delay_sec") ?? 0,
            GoogleClientId: TryGetString(obj, "google_client_id"),
            LineChannelId: TryGetString(obj, "line_channel_id"),
            LineChannelSecret: TryGetString(obj, "line_channel_secret"),
            WhatsappPhoneId: TryGetString(obj, "whatsapp_phone_id"),
            WhatsappToken: TryGetString(obj, "whatsapp_token"),
            AuthRadius: obj.TryGetProperty("auth_radius", out var ar) && ar.ValueKind == JsonValueKind.True,
            RadiusConfig: ParseRadiusConfig(obj),
            SessionTimeoutMin: TryGetInt(obj, "session_timeout_min") ?? 0,
            BandwidthLimitMbps: TryGetDouble(obj, "bandwidth_limit_mbps"),
            MaxDevicesPerGuest: TryGetInt(obj, "max_devices_per_guest") ?? 0,
            DailyDataLimitMb: TryGetDouble(obj, "daily_data_limit_mb"),
            RoamingEnabled: obj.TryGetProperty("roaming_enabled", out var re) && re.ValueKind == JsonValueKind.True,
            RoamingGroup: TryGetString(obj, "roaming_group"),
            RedirectUrl: TryGetString(obj, "redirect_url") ?? string.Empty,
            WalledGarden: walled,
            TemplateId: TryGetString(obj, "template_id"),
            DeviceIds: deviceIds
        );
    }

    /// <summary>
    /// Returns null unless radius_config is a JSON object. Inside it every field is optional, and
    /// port and timeout accept numbers or numeric strings through TryGetInt.
    /// </summary>
    private static RadiusConfig? ParseRadiusConfig(JsonElement obj)
    {
        if (!obj.TryGetProperty("radius_config", out var raw) || raw.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        return new RadiusConfig(
            Server: TryGetString(raw, "server"),
            Port: TryGetInt(raw, "port"),
            Secret: TryGetString(raw, "secret"),
            NasIp: TryGetString(raw, "nas_ip"),
            NasId: TryGetString(raw, "nas_id"),
            Timeout: TryGetInt(raw, "timeout")
        );
    }

    /// <summary>
    /// Reads an integer from either a JSON number or a string. Returns null when the property is
    /// absent, is another kind such as null or a boolean, or does not parse.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value))
        {
            return null;
        }
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                // int.TryParse uses the current culture and the default integer style, so "42"
                // gives 42 while "4.2" or "" gives null.
                return int.TryParse(value.GetString(), out var parsedStr) ? parsedStr : null;
            case JsonValueKind.Number:
                // TryGetInt32 fails for fractions and out-of-range values, so 7.5 and 3000000000
                // both give null rather than a truncated number.
                return value.TryGetInt32(out var parsedNum) ? parsedNum : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Same shape as TryGetInt but for doubles; the string branch parses with the invariant
    /// culture, so a dot is always the decimal separator.
    /// </summary>
    private static double? TryGetDouble(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value))
        {
            return null;
        }
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                // NumberStyles.Float allows a sign, a decimal point, an exponent and surrounding
                // spaces but no thousands separators: "1.5e2" gives 150 and "1,500" gives null.
                return double.TryParse(value.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsedStr) ? parsedStr : null;
            case JsonValueKind.Number:
                return value.TryGetDouble(out var parsedNum) ? parsedNum : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Returns only genuine JSON strings; a number such as 5 or a JSON null yields null, not "5".
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    /// <summary>
    /// Pulls a readable message from an error body's detail property, which may be a string, an
    /// object with a message property, or an array of validation items. Any other shape, an empty
    /// result, or a body that is not JSON returns the fallback.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.TryGetProperty("detail", out var detail))
            {
                // Array example: [{"msg":"field required"},{"type":"x"},{"msg":"too short"}] joins
                // to field required; too short, because items without a string msg are dropped.
                string? message = detail.ValueKind switch
                {
                    JsonValueKind.Object => detail.TryGetProperty("message", out var msg) ? msg.GetString() : null,
                    JsonValueKind.String => detail.GetString(),
                    // Validation errors carry an ARRAY of {loc, msg, type}
                    // objects — join their messages.
                    JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object
                            && item.TryGetProperty("msg", out var msgProp)
                            && msgProp.ValueKind == JsonValueKind.String
                                ? msgProp.GetString()
                                : null)
                        .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An empty string counts as no message, so a detail of "" or an array with no
                // usable msg falls through to the fallback.
                if (!string.IsNullOrEmpty(message))
                {
                    return message;
                }
            }
        }
        catch (JsonException)
        {
        }
        // Also reached when the body is empty, because parsing an empty string throws
        // JsonException and the catch swallows it.
        return fallback;
    }

    /// <summary>
    /// Static readonly, so it is initialized before first use even though it is declared last; all
    /// create calls share this one options instance.
    /// </summary>
    private static readonly JsonSerializerOptions OmitNulls = new JsonSerializerOptions
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}
