/*
 * Wraps the permission-tier admin endpoints: each public method builds an HttpRequestMessage,
 * sends it through the shared FenvoRixApiClient, and turns a non-success status into a
 * TierException. The exception's message comes from ExtractDetailMessage, falling back to a
 * generic text with the status code. Reads parse JSON by hand through ParseTier and ParseLevel,
 * which default any missing or mistyped field rather than failing. Writes serialize a TierWrite
 * with BuildPermissionsPayload and BuildLevelPayload, whose bit names are the same ones ParseLevel
 * reads back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Admin;

/// <summary>
/// HttpClient wrapper for the Permission Tier admin endpoints. Each call goes
/// through <see cref="FenvoRixApiClient"/>.
/// </summary>
public class TierClient : ITierClient
{
    /// <summary>
    /// Every request goes through this client; the class keeps no other state, so calls need no
    /// particular order.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public TierClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>Return the list of permission tiers from /tiers.</summary>
    public async Task<IReadOnlyList<TierSummary>> ListTiersAsync()
    {
        // The path is relative, so it relies on the API client to resolve it against a base
        // address.
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/tiers");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch tiers ({(int)response.StatusCode})";
            throw new TierException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        // Only JSON syntax errors are caught here: a malformed success body yields an empty list,
        // while an HTTP failure has already thrown above.
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            var result = new List<TierSummary>();
            // A body without a "tiers" array, such as {}, also gives an empty list rather than an
            // error.
            if (root.TryGetProperty("tiers", out var tiers) && tiers.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in tiers.EnumerateArray())
                {
                    // Entries that are not objects, such as a stray number, are skipped so that
                    // ParseTier only ever sees objects.
                    if (entry.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    result.Add(ParseTier(entry));
                }
            }
            return result;
        }
        catch (JsonException)
        {
            return System.Array.Empty<TierSummary>();
        }
    }

    /// <summary>Return the page-access catalogue from /tiers/pages.</summary>
    public async Task<IReadOnlyList<string>> ListAvailablePagesAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/tiers/pages");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch available pages ({(int)response.StatusCode})";
            throw new TierException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            var result = new List<string>();
            if (root.TryGetProperty("pages", out var pages) && pages.ValueKind == JsonValueKind.Array)
            {
                foreach (var page in pages.EnumerateArray())
                {
                    // A JSON null entry reads as null and is dropped, so the catalogue holds only
                    // real page names.
                    var s = page.GetString();
                    if (s != null)
                    {
                        result.Add(s);
                    }
                }
            }
            return result;
        }
        catch (JsonException)
        {
            return System.Array.Empty<string>();
        }
    }

    /// <summary>Create a custom tier.</summary>
    public async Task<TierSummary> CreateTierAsync(TierWrite tier)
    {
        // The description may be null and is then sent as JSON null; the permission block comes
        // from the same builder as UpdateTierAsync, so both send identical shapes.
        var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["name"] = tier.Name,
            ["description"] = tier.Description,
            ["permissions"] = BuildPermissionsPayload(tier),
        });
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/tiers")
        {
            Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to create tier ({(int)response.StatusCode})";
            throw new TierException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        // Unlike the list calls, this parse has no JsonException guard, so a malformed success
        // body reaches the caller as a JsonException.
        return ParseTier(JsonDocument.Parse(body).RootElement);
    }

    /// <summary>Update a tier's name and permission definition.</summary>
    public async Task<TierSummary> UpdateTierAsync(int tierId, TierWrite tier)
    {
        // The PUT sends the full definition, name and permissions together, rather than only the
        // changed fields.
        var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["name"] = tier.Name,
            ["description"] = tier.Description,
            ["permissions"] = BuildPermissionsPayload(tier),
        });
        var request = new HttpRequestMessage(HttpMethod.Put, $"/api/tiers/{tierId}")
        {
            Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to update tier ({(int)response.StatusCode})";
            throw new TierException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        return ParseTier(JsonDocument.Parse(body).RootElement);
    }

    /// <summary>Delete a custom tier.</summary>
    public async Task DeleteTierAsync(int tierId)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/tiers/{tierId}");
        var response = await _api.SendAsync(request);

        // The body is read only on failure, because a successful delete returns nothing this
        // method uses.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to delete tier ({(int)response.StatusCode})";
            throw new TierException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    /// <summary>
    /// Keys are camelCase to match the "permissions" object that ParseTier reads, so a tier written
    /// here parses back to the same flags and pages.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, object?> BuildPermissionsPayload(TierWrite tier)
    {
        return new System.Collections.Generic.Dictionary<string, object?>
        {
            ["pages"] = tier.Pages,
            ["deviceControl"] = tier.DeviceControl,
            ["canShare"] = tier.CanShare,
            ["canAdmin"] = tier.CanAdmin,
            ["levels"] = tier.Layers.Select(BuildLevelPayload).ToList(),
        };
    }

    /// <summary>Wire level dict: id/label/name/description/bits/is_builtin per permissions schema v2 (name mirrors label, description is empty).</summary>
    private static System.Collections.Generic.Dictionary<string, object?> BuildLevelPayload(PermissionLayer layer)
    {
        // Bits are added in a fixed order, so a layer with ViewBit and ShareBit set sends
        // ["view","share"], regardless of the order the flags were set in.
        var bits = new System.Collections.Generic.List<string>();
        if (layer.ViewBit) bits.Add("view");
        if (layer.ControlBit) bits.Add("control");
        if (layer.ShareBit) bits.Add("share");
        if (layer.ManageUsersBit) bits.Add("manage_users");
        if (layer.AdminBit) bits.Add("admin");

        return new System.Collections.Generic.Dictionary<string, object?>
        {
            ["id"] = layer.Id,
            ["label"] = layer.Label,
            ["name"] = layer.Label,
            ["description"] = "",
            ["bits"] = bits,
            ["is_builtin"] = layer.IsBuiltin,
        };
    }

    /// <summary>Parse backend permission tier JSON into <see cref="TierSummary"/>.</summary>
    private static TierSummary ParseTier(JsonElement entry)
    {
        // Every field starts at an empty or false default, so a tier with no "permissions" object
        // parses as having no pages, no levels and every flag off.
        var pages = new List<string>();
        var layers = new List<PermissionLayer>();
        bool deviceControl = false;
        bool canShare = false;
        bool canAdmin = false;
        bool isSuperadmin = false;

        if (entry.TryGetProperty("permissions", out var permsElement) && permsElement.ValueKind == JsonValueKind.Object)
        {
            if (permsElement.TryGetProperty("pages", out var pagesProp) && pagesProp.ValueKind == JsonValueKind.Array)
            {
                foreach (var page in pagesProp.EnumerateArray())
                {
                    var s = page.GetString();
                    if (s != null)
                    {
                        pages.Add(s);
                    }
                }
            }
            // Only a JSON literal true sets a flag; a string "true", a 1 or a missing key all read
            // as false.
            deviceControl = permsElement.TryGetProperty("deviceControl", out var dcProp) && dcProp.ValueKind == JsonValueKind.True;
            canShare = permsElement.TryGetProperty("canShare", out var csProp) && csProp.ValueKind == JsonValueKind.True;
            canAdmin = permsElement.TryGetProperty("canAdmin", out var caProp) && caProp.ValueKind == JsonValueKind.True;
            isSuperadmin = permsElement.TryGetProperty("isSuperadmin", out var iaProp) && iaProp.ValueKind == JsonValueKind.True;

            if (permsElement.TryGetProperty("levels", out var levelsProp) && levelsProp.ValueKind == JsonValueKind.Array)
            {
                foreach (var level in levelsProp.EnumerateArray())
                {
                    // Level entries that are not objects are skipped, as in ListTiersAsync.
                    if (level.ValueKind == JsonValueKind.Object)
                    {
                        layers.Add(ParseLevel(level));
                    }
                }
            }
        }

        // A missing or unparseable id becomes 0 and a missing name becomes "", while description,
        // created_by and created_at stay null when absent.
        var id = TryGetInt(entry, "id") ?? 0;
        var name = TryGetString(entry, "name") ?? "";
        var description = TryGetString(entry, "description");
        var isBuiltin = entry.TryGetProperty("is_builtin", out var ibProp) && ibProp.ValueKind == JsonValueKind.True;
        var createdBy = TryGetInt(entry, "created_by");
        var createdAt = TryGetString(entry, "created_at");

        return new TierSummary(
            id, name, description, isBuiltin,
            pages, deviceControl, canShare, canAdmin, isSuperadmin,
            createdBy, createdAt,
            layers);
    }

    /// <summary>Build <see cref="PermissionLayer"/> from a JSON level entry; each bit reads as granted only when present
    /// in the level's "bits" array. The label falls back to "name", then to the id.</summary>
    private static PermissionLayer ParseLevel(JsonElement level)
    {
        // Bits go into a set, so a duplicate like ["view","view"] counts once, and a name outside
        // the five known bits is ignored.
        var bits = new System.Collections.Generic.HashSet<string>();
        if (level.TryGetProperty("bits", out var bitsProp) && bitsProp.ValueKind == JsonValueKind.Array)
        {
            foreach (var b in bitsProp.EnumerateArray())
            {
                var s = b.GetString();
                if (s != null)
                {
                    bits.Add(s);
                }
            }
        }

        var id = TryGetString(level, "id") ?? "";
        // With {"id":"ops","bits":["view"]} there is no label or name, so Label becomes "ops" and
        // only ViewBit is true.
        var label = TryGetString(level, "label") ?? TryGetString(level, "name") ?? id;
        var isBuiltin = level.TryGetProperty("is_builtin", out var ibProp) && ibProp.ValueKind == JsonValueKind.True;

        return new PermissionLayer(
            Id: id,
            Label: label,
            ViewBit: bits.Contains("view"),
            ControlBit: bits.Contains("control"),
            ShareBit: bits.Contains("share"),
            ManageUsersBit: bits.Contains("manage_users"),
            AdminBit: bits.Contains("admin"),
            IsBuiltin: isBuiltin);
    }

    /// <summary>
    /// Accepts an int sent as either a number or a numeric string: "12" and 12 both give 12, while
    /// "abc", 3.5, a value beyond the Int32 range or a missing key give null.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop))
            return null;
        return prop.ValueKind switch
        {
            JsonValueKind.String  => int.TryParse(prop.GetString(), out var s) ? s : null,
            JsonValueKind.Number  => prop.TryGetInt32(out var n) ? n : null,
            _                     => null
        };
    }

    /// <summary>
    /// Returns null both for a missing key and for a non-string value, so a number 5 under this key
    /// reads the same as absent.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop))
            return null;
        return prop.ValueKind == JsonValueKind.String ? prop.GetString() : null;
    }

    /// <summary>Extracts a human-readable message from a FastAPI error body (validation 422 arrays, 403 role checks, 409 conflicts), falling back to the generic HTTP-code text.</summary>
    private static string ExtractDetailMessage(string? body, string fallback)
    {
        // An empty or null body makes Parse throw a JsonException, which lands in the fallback.
        try
        {
            var root = JsonDocument.Parse(body ?? "");
            if (root.RootElement.TryGetProperty("detail", out var detailProp))
            {
                // FastAPI puts different shapes under "detail": an object carrying "message", a
                // plain string, or a validation list. An object without "message" reaches the
                // default arm and gives null.
                var message = detailProp.ValueKind switch
                {
                    JsonValueKind.Object when detailProp.TryGetProperty("message", out var msgProp) => msgProp.GetString(),
                    JsonValueKind.String => detailProp.GetString(),
                    JsonValueKind.Array => string.Join("; ", detailProp.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object
                            && item.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String
                            ? m.GetString()
                            : null)
                        .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null
                };
                // An empty result, such as a list with no usable "msg" entries, also falls through
                // to the fallback, so the exception never carries blank text.
                if (!string.IsNullOrEmpty(message))
                {
                    return message!;
                }
            }
        }
        catch (JsonException)
        {
            // not JSON — fall through to the fallback
        }
        return fallback;
    }
}
