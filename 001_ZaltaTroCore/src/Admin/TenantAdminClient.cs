/*
 * Wraps the device-share, tier and user-search endpoints behind ITenantAdminClient. Each method
 * builds an HttpRequestMessage, sends it through the one stored API client and, on a non-success
 * status, throws TenantAdminException with the status code and a message taken from the error body
 * by ExtractDetailMessage. List responses are parsed tolerantly: a non-array root or malformed
 * JSON gives an empty list, non-object entries are skipped, and missing or mistyped fields fall
 * back to 0, "" or null through the TryGet helpers. ShareDevicesAsync is built by looping over
 * ShareDeviceAsync.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Admin;

// Device sharing client. Talks to the per-device
// share endpoints:
//
//   GET    /api/devices/{id}/shares
//   POST   /api/devices/{id}/shares
//   DELETE /api/devices/{id}/shares/{share_id}

/// <summary>
/// Concrete <see cref="ITenantAdminClient"/> over
/// <see cref="FenvoRixApiClient"/>.
/// </summary>
public class TenantAdminClient : ITenantAdminClient {
    /// <summary>
    /// Only state of the class; every request goes through this client.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public TenantAdminClient(FenvoRixApiClient api) {
        _api = api;
    }

    public async Task<IReadOnlyList<DeviceShare>> GetDeviceSharesAsync(int deviceId) {
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/devices/{deviceId}/shares");
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        // The body is read before the status check so the same text serves both the error message
        // and the parse.
        if (!response.IsSuccessStatusCode) {
            string fallback = $"Failed to fetch device shares ({(int)response.StatusCode})";
            throw new TenantAdminException((int)response.StatusCode,
                ExtractDetailMessage(body, fallback));
        }

        try {
            var root = JsonDocument.Parse(body).RootElement;
            // A 2xx body that is valid JSON but not an array, such as an object, is treated as no
            // shares.
            if (root.ValueKind != JsonValueKind.Array) {
                return Array.Empty<DeviceShare>();
            }
            var shares = new List<DeviceShare>();
            foreach (var entry in root.EnumerateArray()) {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                shares.Add(ParseShare(entry));
            }
            return shares;
        } catch (JsonException) {
            return Array.Empty<DeviceShare>();
        }
    }

    public async Task ShareDeviceAsync(int deviceId, ShareRequest request) {
        // Keys use the server's snake_case names; the dictionary is serialized as-is, so these
        // strings must match the API exactly.
        var body = new Dictionary<string, object?> {
            ["shared_with_email"] = request.SharedWithEmail,
            ["permission"] = request.Permission,
        };
        // expires_at is left out entirely when ExpiresAt is null, rather than sent as a JSON null.
        if (request.ExpiresAt is { } expiresAt) {
            body["expires_at"] = expiresAt;
        }
        string json = JsonSerializer.Serialize(body);
        var req = new HttpRequestMessage(HttpMethod.Post, $"/api/devices/{deviceId}/shares") {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(req);
        // The response body is only read on failure, to build the error message; a successful
        // response body is ignored.
        if (!response.IsSuccessStatusCode) {
            var errBody = await response.Content.ReadAsStringAsync();
            string fallback = $"Failed to share device ({(int)response.StatusCode})";
            throw new TenantAdminException((int)response.StatusCode,
                ExtractDetailMessage(errBody, fallback));
        }
    }

    /// <summary>
    /// Sends one POST per device in list order, so n ids cost n round trips. An empty list returns
    /// a count of 0 without any request.
    /// </summary>
    public async Task<ShareDevicesResult> ShareDevicesAsync(
        IReadOnlyList<int> deviceIds,
        ShareRequest request) {
        if (deviceIds.Count == 0) {
            return new ShareDevicesResult(0);
        }
        // One grant per device. Failures bubble up as
        // TenantAdminException on the first failed grant.
        int sharedCount = 0;
        foreach (int id in deviceIds) {
            // An exception here stops the loop and propagates; requests already sent for earlier
            // ids are not undone and the partial count is not returned.
            await ShareDeviceAsync(id, request);
            sharedCount += 1;
        }
        return new ShareDevicesResult(sharedCount);
    }

    public async Task RevokeDeviceShareAsync(int deviceId, int shareId) {
        var req = new HttpRequestMessage(HttpMethod.Delete,
            $"/api/devices/{deviceId}/shares/{shareId}");
        var response = await _api.SendAsync(req);
        if (!response.IsSuccessStatusCode) {
            var errBody = await response.Content.ReadAsStringAsync();
            string fallback =
                $"Failed to revoke share {shareId} for device {deviceId} " +
                $"({(int)response.StatusCode})";
            throw new TenantAdminException((int)response.StatusCode,
                ExtractDetailMessage(errBody, fallback));
        }
    }

    public async Task<TierInfo> GetMyTierAsync() {
        var req = new HttpRequestMessage(HttpMethod.Get, "/api/tiers/me");
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        // Unlike the list methods, the success body below is parsed outside a try block, so
        // malformed JSON surfaces as JsonException to the caller.
        if (!response.IsSuccessStatusCode) {
            string fallback = $"Failed to fetch tier info ({(int)response.StatusCode})";
            throw new TenantAdminException((int)response.StatusCode,
                ExtractDetailMessage(body, fallback));
        }

        var root = JsonDocument.Parse(body).RootElement;
        // A missing "tier" key or a JSON null value both give an empty tier string.
        string tier = root.TryGetProperty("tier", out var tierEl)
            ? tierEl.GetString() ?? ""
            : "";

        // Permissions block can come back lean; missing
        // keys default to no pages and false flags.
        List<string> pages = [];
        bool deviceControl = false;
        bool canShare = false;
        bool canAdmin = false;
        bool isSuperadmin = false;
        // Each flag is true only when its key is present and is the JSON literal true; a string
        // "true" or a 1 leaves it false.
        if (root.TryGetProperty("permissions", out var perms) &&
            perms.ValueKind == JsonValueKind.Object) {
            if (perms.TryGetProperty("pages", out var pagesEl) &&
                pagesEl.ValueKind == JsonValueKind.Array) {
                foreach (var p in pagesEl.EnumerateArray()) {
                    var s = p.GetString();
                    // Null array items are skipped, so pages holds only the non-null entries.
                    if (s is not null) pages.Add(s);
                }
            }
            deviceControl = perms.TryGetProperty("deviceControl", out var dc) &&
                dc.ValueKind == JsonValueKind.True;
            canShare = perms.TryGetProperty("canShare", out var cs) &&
                cs.ValueKind == JsonValueKind.True;
            canAdmin = perms.TryGetProperty("canAdmin", out var ca) &&
                ca.ValueKind == JsonValueKind.True;
            isSuperadmin = perms.TryGetProperty("isSuperadmin", out var sa) &&
                sa.ValueKind == JsonValueKind.True;
        }

        return new TierInfo(tier, pages, deviceControl, canShare, canAdmin, isSuperadmin);
    }

    public async Task<IReadOnlyList<TenantUserSuggestion>> SearchTenantUsersAsync(string query) {
        // A null, empty or whitespace query returns no suggestions without contacting the server.
        if (string.IsNullOrWhiteSpace(query)) return Array.Empty<TenantUserSuggestion>();

        var req = new HttpRequestMessage(HttpMethod.Get,
            "/api/share/users?q=" + Uri.EscapeDataString(query));
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode) {
            string fallback = $"Failed to search users ({(int)response.StatusCode})";
            throw new TenantAdminException((int)response.StatusCode,
                ExtractDetailMessage(body, fallback));
        }

        try {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.ValueKind != JsonValueKind.Array) {
                return Array.Empty<TenantUserSuggestion>();
            }
            var results = new List<TenantUserSuggestion>();
            foreach (var entry in root.EnumerateArray()) {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                // An entry with no usable id still appears with id 0, but an entry without a
                // non-empty email is dropped.
                int id = TryGetInt(entry, "id") ?? 0;
                string email = TryGetString(entry, "email") ?? "";
                if (!String.IsNullOrEmpty(email)) {
                    results.Add(new TenantUserSuggestion(id, email));
                }
            }
            return results;
        } catch (JsonException) {
            return Array.Empty<TenantUserSuggestion>();
        }
    }

    /// <summary>
    /// List every share the caller owns via
    /// <c>GET /api/v1/shares</c>.
    /// </summary>
    public async Task<IReadOnlyList<TenantShare>> GetAllMySharesAsync() {
        var req = new HttpRequestMessage(HttpMethod.Get, "/api/v1/shares");
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode) {
            string fallback = $"Failed to fetch tenant-wide shares ({(int)response.StatusCode})";
            throw new TenantAdminException((int)response.StatusCode,
                ExtractDetailMessage(body, fallback));
        }

        // Same tolerant parsing as GetDeviceSharesAsync, using the tenant-wide field names in
        // ParseTenantShare.
        try {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.ValueKind != JsonValueKind.Array) {
                return Array.Empty<TenantShare>();
            }
            var shares = new List<TenantShare>();
            foreach (var entry in root.EnumerateArray()) {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                shares.Add(ParseTenantShare(entry));
            }
            return shares;
        } catch (JsonException) {
            return Array.Empty<TenantShare>();
        }
    }

    // ------------------------------- Helpers -------------------------------

    private static DeviceShare ParseShare(JsonElement entry) {
        // Missing or mistyped fields do not throw: ints become 0, required strings become "", and
        // ExpiresAt and CreatedAt stay null. CreatedAt is kept as the raw string, while ExpiresAt
        // is parsed to a DateTimeOffset.
        return new DeviceShare(
            Id: TryGetInt(entry, "id") ?? 0,
            DeviceId: TryGetInt(entry, "device_id") ?? 0,
            UserId: TryGetInt(entry, "user_id") ?? 0,
            SharedWithEmail: TryGetString(entry, "shared_with_email") ?? "",
            SharedById: TryGetInt(entry, "shared_by_id") ?? 0,
            SharedByEmail: TryGetString(entry, "shared_by_email") ?? "",
            Permission: TryGetString(entry, "permission") ?? "",
            ExpiresAt: TryGetDateTimeOffset(entry, "expires_at"),
            CreatedAt: TryGetString(entry, "created_at"));
    }

    private static TenantShare ParseTenantShare(JsonElement entry) {
        // The tenant-wide shape uses different keys from ParseShare, such as target_email and
        // shared_by, and DeviceName and LevelId stay null when absent.
        return new TenantShare(
            Id: TryGetInt(entry, "id") ?? 0,
            DeviceId: TryGetInt(entry, "device_id") ?? 0,
            DeviceName: TryGetString(entry, "device_name"),
            UserId: TryGetInt(entry, "user_id") ?? 0,
            TargetEmail: TryGetString(entry, "target_email") ?? "",
            SharedById: TryGetInt(entry, "shared_by") ?? 0,
            Permission: TryGetString(entry, "permission") ?? "",
            LevelId: TryGetString(entry, "level_id"),
            CreatedAt: TryGetString(entry, "created_at"));
    }

    /// <summary>
    /// Accepts an id sent either as a number or as a numeric string. For example, 42 and "42" both
    /// give 42, while 3.5, a value beyond Int32 range or "abc" give null.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName) {
        if (!obj.TryGetProperty(propertyName, out var el)) return null;
        switch (el.ValueKind) {
            case JsonValueKind.Number:
                // The platform sometimes serializes numeric
                // ids as JSON numbers, sometimes as strings.
                if (el.TryGetInt32(out var i)) return i;
                break;
            case JsonValueKind.String:
                if (int.TryParse(el.GetString(), out var parsed)) return parsed;
                break;
        }
        return null;
    }

    private static string? TryGetString(JsonElement obj, string propertyName) {
        if (!obj.TryGetProperty(propertyName, out var el)) return null;
        // Only JSON strings are returned; a number, a boolean or an explicit null under the key
        // all give null.
        return el.ValueKind == JsonValueKind.String ? el.GetString() : null;
    }

    private static DateTimeOffset? TryGetDateTimeOffset(JsonElement obj, string propertyName) {
        if (!obj.TryGetProperty(propertyName, out var el)) return null;
        if (el.ValueKind != JsonValueKind.String) return null;
        // A string that is not a valid DateTimeOffset in the format TryGetDateTimeOffset accepts
        // gives null rather than throwing.
        if (el.TryGetDateTimeOffset(out var parsed)) return parsed;
        return null;
    }

    private static string ExtractDetailMessage(string body, string fallback) {
        // FastAPI returns `{"detail": "..."}` for
        // HTTPException and a `{"detail": [{...}, ...]}`
        // array for 422 validation errors. Pull the first
        // human-readable string out of either shape so the
        // status banner reads cleanly.
        try {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.TryGetProperty("detail", out var detail)) {
                // Handles three shapes: an object with "message", a plain string, and an array of
                // objects with "msg". For example, [{"msg":"a"},{"msg":""},{"msg":"b"}] yields "a;
                // b", because empty or non-string msg values are filtered before joining.
                string? msg = detail.ValueKind switch {
                    JsonValueKind.Object => detail.TryGetProperty("message", out var inner)
                        ? inner.GetString()
                        : null,
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ",
                        System.Linq.Enumerable.Where(
                            System.Linq.Enumerable.Select(
                                detail.EnumerateArray(),
                                item => item.ValueKind == JsonValueKind.Object
                                        && item.TryGetProperty("msg", out var m)
                                        && m.ValueKind == JsonValueKind.String
                                            ? m.GetString()
                                            : null),
                            s => !String.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An empty result, such as an array whose items have no msg, or a detail of any
                // other kind, falls through to the fallback.
                if (!String.IsNullOrEmpty(msg)) return msg;
            }
        } catch (JsonException) {
            // Non-JSON error bodies fall through to the
            // fallback message rather than crashing the caller.
        }
        // Reached for non-JSON bodies, bodies without "detail", and details from which no text
        // could be taken.
        return fallback;
    }
}
