/*
 * Wraps the site-template HTTP endpoints behind typed methods that send requests through a shared
 * API client and turn the JSON replies into template, version and config records. Every public
 * method builds an HttpRequestMessage, sends it via _api and, on a non-success status, throws
 * SiteTemplateException with the numeric status and a message taken from the body by
 * ExtractDetailMessage. Successful bodies go through TryParseTemplate or an array loop into
 * ParseTemplate and ParseConfig, which read fields with TryGetInt, TryGetString and TryGetBool and
 * fill defaults for missing or wrongly typed values. Outgoing config takes the reverse path
 * through SerializeConfig, which rebuilds snake_case dictionaries and turns the raw radio, alerts
 * and security JSON back into objects. Malformed JSON in a successful reply yields empty results.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Sites;

/// <summary>
/// HTTP client implementation for the Site Configuration Templates library:
/// list, get, create, update, delete, clone, versions and restore.
/// </summary>
public class SiteTemplateClient : ISiteTemplateClient
{
    /// <summary>
    /// Every request in this class goes out through this client, always with a relative path under
    /// /api/site-templates.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    /// <summary>
    /// Create a client bound to an already-authenticated <see cref="FenvoRixApiClient"/>.
    /// </summary>
    public SiteTemplateClient(FenvoRixApiClient api)
    {
        // Stored as given, with no null check.
        _api = api;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<SiteTemplateOut>> ListAsync(string? category = null, string? search = null)
        => ListInternalAsync("/api/site-templates", category, search);

    /// <inheritdoc />
    public Task<IReadOnlyList<SiteTemplateOut>> ListSystemAsync(string? category = null, string? search = null)
        => ListInternalAsync("/api/site-templates/system", category, search);

    /// <summary>
    /// Shared by ListAsync and ListSystemAsync, which differ only in the base path; parsing and
    /// error handling are identical for both.
    /// </summary>
    private async Task<IReadOnlyList<SiteTemplateOut>> ListInternalAsync(
        string basePath, string? category, string? search)
    {
        // Null or empty filters are dropped, so category "guest" with no search gives
        // "?category=guest", and no filters give no query string at all.
        var query = BuildQuery(
            ("category", category),
            ("search", search));

        var request = new HttpRequestMessage(HttpMethod.Get, basePath + query);
        var response = await _api.SendAsync(request);
        // The body is read before the status check so that a failure can surface the server's own
        // detail message.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new SiteTemplateException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to list site templates ({(int)response.StatusCode})"));
        }

        try
        {
            // A root that is valid JSON but not an array yields an empty list rather than an
            // error.
            var root = JsonDocument.Parse(body).RootElement;
            if (root.ValueKind != JsonValueKind.Array)
                return Array.Empty<SiteTemplateOut>();

            var list = new List<SiteTemplateOut>();
            foreach (var element in root.EnumerateArray())
            {
                // Non-object array entries are skipped, so the result can be shorter than the
                // array in the reply.
                if (element.ValueKind != JsonValueKind.Object) continue;
                list.Add(ParseTemplate(element));
            }
            return list;
        }
        catch (JsonException)
        {
            // Unparseable JSON on a success status is reported as an empty list, which callers
            // cannot tell apart from having no templates.
            return Array.Empty<SiteTemplateOut>();
        }
    }

    /// <inheritdoc />
    public async Task<SiteTemplateOut> GetAsync(string templateId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/site-templates/{templateId}");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new SiteTemplateException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to fetch site template {templateId} ({(int)response.StatusCode})"));
        }

        // The requested id is the fallback, so an unparseable reply still produces a template
        // carrying that id.
        return TryParseTemplate(body, templateId);
    }

    /// <inheritdoc />
    public async Task<SiteTemplateOut> CreateAsync(SiteTemplateCreateRequest request)
    {
        // Create always sends all five keys; name, description and category go out as given, even
        // when null, while a null thumbnail becomes an empty string.
        var payload = new Dictionary<string, object?>
        {
            ["name"] = request.Name,
            ["description"] = request.Description,
            ["category"] = request.Category,
            ["config"] = SerializeConfig(request.Config),
            ["thumbnail_url"] = request.ThumbnailUrl ?? string.Empty,
        };

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/site-templates")
        {
            Content = content,
        };

        var response = await _api.SendAsync(httpRequest);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new SiteTemplateException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to create site template ({(int)response.StatusCode})"));
        }

        // A new template's id is only known from the reply, so the fallback id here is empty.
        return TryParseTemplate(body, string.Empty);
    }

    /// <inheritdoc />
    public async Task<SiteTemplateOut> UpdateAsync(string templateId, SiteTemplateUpdateRequest request)
    {
        // Only non-null fields are added, so null means "not sent"; an empty string is still sent,
        // and with every field null the body is just {}.
        var payload = new Dictionary<string, object?>();
        if (request.Name is not null) payload["name"] = request.Name;
        if (request.Description is not null) payload["description"] = request.Description;
        if (request.Category is not null) payload["category"] = request.Category;
        // When config is sent, SerializeConfig always writes the whole config object, not only the
        // parts that changed.
        if (request.Config is not null) payload["config"] = SerializeConfig(request.Config);
        if (request.ThumbnailUrl is not null) payload["thumbnail_url"] = request.ThumbnailUrl;

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var httpRequest = new HttpRequestMessage(HttpMethod.Put, $"/api/site-templates/{templateId}")
        {
            Content = content,
        };

        var response = await _api.SendAsync(httpRequest);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new SiteTemplateException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to update site template {templateId} ({(int)response.StatusCode})"));
        }

        return TryParseTemplate(body, templateId);
    }

    /// <inheritdoc />
    public async Task DeleteAsync(string templateId)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/site-templates/{templateId}");
        var response = await _api.SendAsync(request);
        // On success the response body is never read; it is only read to build the error message.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new SiteTemplateException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to delete site template {templateId} ({(int)response.StatusCode})"));
        }
    }

    /// <inheritdoc />
    public async Task<SiteTemplateOut> CloneAsync(string templateId)
    {
        // The clone request is sent with no content; the copy's id comes only from the reply, so
        // the fallback id below is empty.
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/site-templates/{templateId}/clone");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new SiteTemplateException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to clone site template {templateId} ({(int)response.StatusCode})"));
        }

        return TryParseTemplate(body, string.Empty);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SiteTemplateVersion>> ListVersionsAsync(string templateId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/site-templates/{templateId}/versions");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new SiteTemplateException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to list versions for site template {templateId} ({(int)response.StatusCode})"));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.ValueKind != JsonValueKind.Array)
                return Array.Empty<SiteTemplateVersion>();

            var list = new List<SiteTemplateVersion>();
            foreach (var element in root.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object) continue;
                // Missing numbers default to 0 and a missing template_id falls back to the id that
                // was asked for; a missing or non-object config becomes an empty config.
                list.Add(new SiteTemplateVersion(
                    Id: TryGetInt(element, "id") ?? 0,
                    TemplateId: TryGetString(element, "template_id") ?? templateId,
                    Version: TryGetInt(element, "version") ?? 0,
                    Config: element.TryGetProperty("config", out var config) ? ParseConfig(config) : SiteTemplateConfig.Empty(),
                    ChangeSummary: TryGetString(element, "change_summary"),
                    ChangedBy: TryGetInt(element, "changed_by"),
                    ChangedByName: TryGetString(element, "changed_by_name"),
                    CreatedAt: TryGetString(element, "created_at")));
            }
            return list;
        }
        catch (JsonException)
        {
            return Array.Empty<SiteTemplateVersion>();
        }
    }

    /// <inheritdoc />
    public async Task<SiteTemplateOut> RestoreVersionAsync(string templateId, int version)
    {
        // The version number is written directly into the path, for example version 3 gives
        // .../versions/3/restore.
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/site-templates/{templateId}/versions/{version}/restore");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new SiteTemplateException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to restore site template {templateId} to version {version} ({(int)response.StatusCode})"));
        }

        return TryParseTemplate(body, templateId);
    }

    /// <summary>
    /// Builds a query string from name/value pairs, keeping their order and escaping each value;
    /// for example search "a b&amp;c" becomes "search=a%20b%26c".
    /// </summary>
    private static string BuildQuery(params (string Name, string? Value)[] parameters)
    {
        var parts = new List<string>();
        foreach (var (name, value) in parameters)
        {
            if (string.IsNullOrEmpty(value)) continue;
            parts.Add($"{name}={Uri.EscapeDataString(value)}");
        }

        // Returns either an empty string or a string starting with "?", so callers can append it
        // to a path unconditionally.
        return parts.Count == 0 ? string.Empty : "?" + string.Join("&", parts);
    }

    /// <summary>
    /// JsonException from parsing is turned into SiteTemplateOut.Empty with the given id instead of
    /// being passed on to the caller.
    /// </summary>
    private static SiteTemplateOut TryParseTemplate(string body, string fallbackId)
    {
        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            return ParseTemplate(doc);
        }
        catch (JsonException)
        {
            return SiteTemplateOut.Empty(fallbackId);
        }
    }

    /// <summary>
    /// Maps one template object, using empty strings for id, name and description, 1 for version,
    /// false for is_system and 0 for use_count when those are missing; other fields stay null.
    /// </summary>
    private static SiteTemplateOut ParseTemplate(JsonElement doc)
    {
        var config = doc.TryGetProperty("config", out var cfg)
            ? ParseConfig(cfg)
            : SiteTemplateConfig.Empty();

        return new SiteTemplateOut(
            Id: TryGetString(doc, "id") ?? string.Empty,
            OrgId: TryGetString(doc, "org_id"),
            Name: TryGetString(doc, "name") ?? string.Empty,
            Slug: TryGetString(doc, "slug"),
            Description: TryGetString(doc, "description") ?? string.Empty,
            Category: TryGetString(doc, "category"),
            Version: TryGetInt(doc, "version") ?? 1,
            IsSystem: TryGetBool(doc, "is_system") ?? false,
            UseCount: TryGetInt(doc, "use_count") ?? 0,
            Config: config,
            ThumbnailUrl: TryGetString(doc, "thumbnail_url"),
            CreatedBy: TryGetString(doc, "created_by"),
            CreatedAt: TryGetString(doc, "created_at"),
            UpdatedAt: TryGetString(doc, "updated_at"));
    }

    /// <summary>
    /// A config that is not a JSON object, such as null, becomes SiteTemplateConfig.Empty().
    /// </summary>
    private static SiteTemplateConfig ParseConfig(JsonElement config)
    {
        if (config.ValueKind != JsonValueKind.Object)
            return SiteTemplateConfig.Empty();

        var ssids = new List<SiteTemplateSsid>();
        if (config.TryGetProperty("ssids", out var ssidsElement) && ssidsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in ssidsElement.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                // Per-SSID defaults: auth "psk", encryption "WPA2", splash "none", band "dual",
                // VLAN 1, visible true, walled garden false, and 0 for number and bandwidths.
                ssids.Add(new SiteTemplateSsid(
                    Number: TryGetInt(entry, "number") ?? 0,
                    Name: TryGetString(entry, "name") ?? string.Empty,
                    AuthMode: TryGetString(entry, "auth_mode") ?? "psk",
                    Psk: TryGetString(entry, "psk") ?? string.Empty,
                    VlanId: TryGetInt(entry, "vlan_id") ?? 1,
                    BandwidthUp: TryGetInt(entry, "bandwidth_up") ?? 0,
                    BandwidthDown: TryGetInt(entry, "bandwidth_down") ?? 0,
                    Encryption: TryGetString(entry, "encryption") ?? "WPA2",
                    Splash: TryGetString(entry, "splash") ?? "none",
                    Visible: TryGetBool(entry, "visible") ?? true,
                    Band: TryGetString(entry, "band") ?? "dual",
                    WalledGarden: TryGetBool(entry, "walled_garden") ?? false));
            }
        }

        var vlans = new List<SiteTemplateVlan>();
        if (config.TryGetProperty("vlans", out var vlansElement) && vlansElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in vlansElement.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                // Per-VLAN defaults: id 0, empty name, subnet and range, and DHCP on unless dhcp
                // is explicitly false.
                vlans.Add(new SiteTemplateVlan(
                    Id: TryGetInt(entry, "id") ?? 0,
                    Name: TryGetString(entry, "name") ?? string.Empty,
                    Subnet: TryGetString(entry, "subnet") ?? string.Empty,
                    Dhcp: TryGetBool(entry, "dhcp") ?? true,
                    DhcpRange: TryGetString(entry, "dhcp_range") ?? string.Empty));
            }
        }

        // Radio, alerts and security are not modelled; their raw JSON text is kept as is and
        // turned back into objects by SerializeConfig, so unknown keys survive a read-then-update
        // cycle.
        var radioRaw = config.TryGetProperty("radio", out var radio) ? radio.GetRawText() : null;
        var alertsRaw = config.TryGetProperty("alerts", out var alerts) ? alerts.GetRawText() : null;
        var securityRaw = config.TryGetProperty("security", out var security) ? security.GetRawText() : null;
        // A missing or non-string ntp value falls back to a fixed default host.
        var ntp = TryGetString(config, "ntp") ?? "pool.ntp.org";
        var dns = new List<string>();
        if (config.TryGetProperty("dns", out var dnsElement) && dnsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in dnsElement.EnumerateArray())
            {
                if (entry.ValueKind == JsonValueKind.String)
                    dns.Add(entry.GetString() ?? string.Empty);
            }
        }

        return new SiteTemplateConfig(ssids, vlans, radioRaw, alertsRaw, securityRaw, ntp, dns);
    }

    /// <summary>
    /// Mirrors ParseConfig key for key; dictionaries are used so JsonSerializer writes the
    /// snake_case names exactly as typed.
    /// </summary>
    private static Dictionary<string, object?> SerializeConfig(SiteTemplateConfig config)
    {
        var ssids = config.Ssids.Select(s => new Dictionary<string, object?>
        {
            ["number"] = s.Number,
            ["name"] = s.Name,
            ["auth_mode"] = s.AuthMode,
            ["psk"] = s.Psk,
            ["vlan_id"] = s.VlanId,
            ["bandwidth_up"] = s.BandwidthUp,
            ["bandwidth_down"] = s.BandwidthDown,
            ["encryption"] = s.Encryption,
            ["splash"] = s.Splash,
            ["visible"] = s.Visible,
            ["band"] = s.Band,
            ["walled_garden"] = s.WalledGarden,
        }).ToList();

        var vlans = config.Vlans.Select(v => new Dictionary<string, object?>
        {
            ["id"] = v.Id,
            ["name"] = v.Name,
            ["subnet"] = v.Subnet,
            ["dhcp"] = v.Dhcp,
            ["dhcp_range"] = v.DhcpRange,
        }).ToList();

        // Radio and security default to {} while alerts defaults to [], matching the shapes these
        // helpers return.
        return new Dictionary<string, object?>
        {
            ["ssids"] = ssids,
            ["vlans"] = vlans,
            ["radio"] = DeserializeRawOrEmptyObject(config.RadioRaw),
            ["alerts"] = DeserializeRawOrEmptyArray(config.AlertsRaw),
            ["security"] = DeserializeRawOrEmptyObject(config.SecurityRaw),
            ["ntp"] = config.Ntp,
            ["dns"] = config.Dns,
        };
    }

    /// <summary>
    /// Null or empty raw text gives {}; the text "null" deserializes to null and also gives {}; a
    /// non-object such as "[1]" throws JsonException and gives {}. Values inside come back as
    /// JsonElement and serialize back out as the same JSON.
    /// </summary>
    private static object DeserializeRawOrEmptyObject(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
            return new Dictionary<string, object?>();

        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, object?>>(raw) ?? new Dictionary<string, object?>();
        }
        catch (JsonException)
        {
            return new Dictionary<string, object?>();
        }
    }

    /// <summary>
    /// Counterpart for alerts: null, empty, "null" or non-array text such as "{}" all give an empty
    /// array.
    /// </summary>
    private static object DeserializeRawOrEmptyArray(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
            return Array.Empty<object?>();

        try
        {
            return JsonSerializer.Deserialize<List<object?>>(raw) ?? new List<object?>();
        }
        catch (JsonException)
        {
            return Array.Empty<object?>();
        }
    }

    /// <summary>
    /// Accepts JSON numbers that fit Int32 and numeric strings: 5 and "5" give 5, while 3.5, "abc"
    /// and 3000000000 give null.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        if (!obj.TryGetProperty(propertyName, out var element)) return null;
        return element.ValueKind switch
        {
            JsonValueKind.Number when element.TryGetInt32(out var n) => n,
            JsonValueKind.String when int.TryParse(element.GetString(), out var n) => n,
            _ => null,
        };
    }

    /// <summary>
    /// Only the JSON literals true and false count; the string "true" or the number 1 gives null.
    /// </summary>
    private static bool? TryGetBool(JsonElement obj, string propertyName)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        if (!obj.TryGetProperty(propertyName, out var element)) return null;
        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    /// <summary>
    /// Only JSON strings are returned; a number such as 42 gives null rather than "42".
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        if (!obj.TryGetProperty(propertyName, out var element)) return null;
        return element.ValueKind == JsonValueKind.String ? element.GetString() : null;
    }

    /// <summary>
    /// Understands three shapes of detail: {"detail":"x"} gives "x", {"detail":{"message":"y"}}
    /// gives "y", and {"detail":[{"msg":"a"},{"msg":"b"}]} gives "a; b". Anything else, or a body
    /// that is not JSON, returns the fallback.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            if (doc.TryGetProperty("detail", out var detail))
            {
                var message = detail.ValueKind switch
                {
                    JsonValueKind.Object when detail.TryGetProperty("message", out var msg) => msg.GetString(),
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ",
                        detail.EnumerateArray()
                            .Select(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var msg) && msg.ValueKind == JsonValueKind.String
                                ? msg.GetString()
                                : null)
                            .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An empty result, such as an array with no usable msg entries joining to "", also
                // falls through to the fallback.
                if (!string.IsNullOrEmpty(message))
                    return message;
            }
        }
        catch (JsonException)
        {
            // fall through to fallback
        }

        return fallback;
    }
}
