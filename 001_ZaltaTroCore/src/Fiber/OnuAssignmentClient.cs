/*
 * Wraps a FenvoRix API client to list ONU service profiles, read the profile held by one ONU, and
 * assign a profile to an ONU. Each public method sends its request through the injected client and
 * reads the body as a string. On a non-success status it throws OnuAssignmentException with the
 * HTTP status code and a message taken from the body's detail field or a built fallback.
 * Successful bodies are read leniently: the TryGet helpers return null for missing or mistyped
 * properties, and unparseable JSON gives an empty list or a result built from the caller's own
 * arguments.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Fiber;

public class OnuAssignmentClient : IOnuAssignmentClient
{
    private readonly FenvoRixApiClient _api;

    public OnuAssignmentClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>GET /api/onu-profiles — full profile catalog.</summary>
    public async Task<IReadOnlyList<OnuServiceProfile>> GetProfilesAsync(CancellationToken ct = default)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/onu-profiles");
        var response = await _api.SendAsync(request, ct);
        // The body is read before the status check so a failing response's detail text can go into
        // the exception.
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch ONU profiles ({(int)response.StatusCode})";
            throw new OnuAssignmentException((int)response.StatusCode,
                ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A root that is not an array, such as an object, gives an empty catalog rather than
            // an error.
            if (root.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<OnuServiceProfile>();
            }
            // Non-object elements are dropped, so [{"id":1}, 5, null] yields one profile.
            return root.EnumerateArray()
                .Where(entry => entry.ValueKind == JsonValueKind.Object)
                .Select(ParseProfile)
                .ToList();
        }
        catch (JsonException)
        {
            // Malformed JSON likewise returns an empty catalog instead of throwing.
            return Array.Empty<OnuServiceProfile>();
        }
    }

    /// <summary>
    /// GET /api/devices/{sn}/onu-profile — the profile the ONU currently
    /// holds. ONUs that were never assigned return a 200 with a null
    /// <c>profile</c> field, so the caller sees <see cref="OnuCurrentProfile.Profile"/> == null.
    /// </summary>
    public async Task<OnuCurrentProfile> GetCurrentProfileAsync(string onuSn, CancellationToken ct = default)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/devices/{onuSn}/onu-profile");
        var response = await _api.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch current profile for ONU {onuSn} ({(int)response.StatusCode})";
            throw new OnuAssignmentException((int)response.StatusCode,
                ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            OnuServiceProfile? profile = null;
            // profile stays null when the property is missing, JSON null or not an object, which
            // is how an unassigned ONU is represented.
            if (root.TryGetProperty("profile", out var profileEl) && profileEl.ValueKind == JsonValueKind.Object)
            {
                profile = ParseProfile(profileEl);
            }

            // The response's onu_sn wins; the requested serial is used only when it is absent or
            // not a string.
            return new OnuCurrentProfile(
                TryGetString(root, "onu_sn") ?? onuSn,
                TryGetString(root, "assigned_at"),
                profile);
        }
        catch (JsonException)
        {
            // Unparseable JSON is reported as the requested ONU with no assignment time and no
            // profile.
            return new OnuCurrentProfile(onuSn, null, null);
        }
    }

    /// <summary>
    /// POST /api/onu-profiles/{id}/assign — assigns the profile to the ONU.
    /// The result reports the OLT and whether the change was pushed.
    /// </summary>
    public async Task<AssignResult> AssignProfileAsync(int profileId, string onuSn, CancellationToken ct = default)
    {
        // The request body carries only the serial, as {"onu_sn": "..."}; the profile id travels
        // in the path.
        var body = new Dictionary<string, object?>
        {
            ["onu_sn"] = onuSn,
        };
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/onu-profiles/{profileId}/assign")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(body),
                Encoding.UTF8,
                "application/json"),
        };

        var response = await _api.SendAsync(request, ct);
        var responseBody = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to assign profile {profileId} to ONU {onuSn} ({(int)response.StatusCode})";
            throw new OnuAssignmentException((int)response.StatusCode,
                ExtractDetailMessage(responseBody, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;
            // Each field falls back to the request's own values; pushed is true only for a literal
            // JSON true, so "true" or 1 read as false.
            return new AssignResult(
                TryGetString(root, "status") ?? string.Empty,
                TryGetString(root, "onu_sn") ?? onuSn,
                TryGetInt(root, "profile_id") ?? profileId,
                TryGetString(root, "olt_sn"),
                root.TryGetProperty("pushed", out var pushedProp) && pushedProp.ValueKind == JsonValueKind.True);
        }
        catch (JsonException)
        {
            // Unparseable JSON gives an empty status, the requested serial and profile id, no OLT
            // and pushed false.
            return new AssignResult(string.Empty, onuSn, profileId, null, false);
        }
    }

    private static OnuServiceProfile ParseProfile(JsonElement entry)
    {
        // A missing or unreadable id becomes 0 and a missing name an empty string; each boolean
        // flag is false unless its property is a literal JSON true.
        return new OnuServiceProfile(
            TryGetInt(entry, "id") ?? 0,
            TryGetString(entry, "name") ?? string.Empty,
            TryGetString(entry, "description"),
            TryGetInt(entry, "vlan_id"),
            TryGetInt(entry, "downstream_mbps"),
            TryGetInt(entry, "upstream_mbps"),
            entry.TryGetProperty("multicast_enabled", out var multicast) && multicast.ValueKind == JsonValueKind.True,
            entry.TryGetProperty("igmp_snooping", out var igmp) && igmp.ValueKind == JsonValueKind.True,
            entry.TryGetProperty("dhcp_snooping", out var dhcp) && dhcp.ValueKind == JsonValueKind.True,
            entry.TryGetProperty("voip_priority", out var voip) && voip.ValueKind == JsonValueKind.True,
            TryGetString(entry, "config_json"),
            TryGetString(entry, "created_at"),
            TryGetString(entry, "updated_at"));
    }

    /// <summary>Reads a numeric or string-formatted integer property.</summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value)) return null;
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                // String values are parsed, so "42" gives 42 while "abc" or "" gives null.
                return int.TryParse(value.GetString(), out var parsedString) ? parsedString : null;
            case JsonValueKind.Number:
                // Numbers must fit an Int32 with no fraction: 42 gives 42, but 42.5 or 3000000000
                // gives null.
                return value.TryGetInt32(out var parsedNumber) ? parsedNumber : null;
            default:
                return null;
        }
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value)) return null;
        // Unlike TryGetInt, no conversion is done here: a numeric "onu_sn": 123 reads as null.
        if (value.ValueKind != JsonValueKind.String) return null;
        return value.GetString();
    }

    /// <summary>
    /// FenvoRix API errors carry a <c>detail</c> field that is a string,
    /// an object with a <c>message</c>, or a list of entries with
    /// <c>msg</c>. Falls back to the supplied message otherwise.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("detail", out var detailProp))
            {
                // For example {"detail":"Not found"} gives "Not found", {"detail":{"message":"x"}}
                // gives "x", and {"detail":[{"msg":"a"},{"msg":"b"}]} gives "a; b"; array entries
                // that are not objects or lack a string msg are skipped before joining.
                var detail = detailProp.ValueKind switch
                {
                    JsonValueKind.Object => detailProp.TryGetProperty("message", out var msg)
                        ? msg.GetString()
                        : null,
                    JsonValueKind.String => detailProp.GetString(),
                    JsonValueKind.Array => string.Join(
                        "; ",
                        detailProp.EnumerateArray()
                            .Select(item => item.ValueKind == JsonValueKind.Object
                                && item.TryGetProperty("msg", out var msg) && msg.ValueKind == JsonValueKind.String
                                    ? msg.GetString()
                                    : null)
                            .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // A null or empty result, such as an array with no usable msg entries, falls
                // through to the fallback.
                if (!string.IsNullOrEmpty(detail))
                {
                    return detail;
                }
            }
        }
        catch (JsonException)
        {
            // Body wasn't JSON — fall through to fallback message.
        }
        // Reached when the body is not JSON, has no detail, or its detail yields no text.
        return fallback;
    }
}
