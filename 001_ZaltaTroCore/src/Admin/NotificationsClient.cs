/*
 * Wraps the admin notification endpoints over a shared API client and turns their JSON replies
 * into typed records for stats, subscriptions and history, and handles creating, toggling and
 * test-sending subscriptions. Each public method builds one request, sends it through
 * _api.SendAsync and checks the status. On a non-success status it throws NotificationsException
 * with the numeric code and a message that ExtractDetailMessage pulls from the body's "detail"
 * field, or a fixed fallback text. Successful bodies are read leniently through TryGetInt and
 * TryGetString, so a missing or wrongly typed field becomes a default such as 0, "" or null rather
 * than an error. The class keeps no state besides the injected client.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace ZaltaTro.Core.Admin;

/// <summary>
/// Admin-scope notifications client. Wraps the
/// <c>/api/notifications/*</c> admin endpoints.
/// </summary>
public class NotificationsClient : INotificationsClient
{
    private readonly FenvoRixApiClient _api;

    /// <summary>
    /// The client is stored as given; every request below carries only a relative path and is sent
    /// through it.
    /// </summary>
    public NotificationsClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<NotificationStats> GetStatsAsync()
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api/notifications/stats");
        var response = await _api.SendAsync(req);
        var raw = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch notification stats ({(int)response.StatusCode})";
            throw new NotificationsException((int)response.StatusCode, ExtractDetailMessage(raw, fallback));
        }

        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;

        var byChannel = new Dictionary<string, int>();
        // Maps channel name to count when "by_channel" is an object. Numeric entries that are
        // fractional or outside Int32 range, such as 2.5, fail TryGetInt32 and are left out rather
        // than stored as 0.
        if (root.TryGetProperty("by_channel", out var chElem) && chElem.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in chElem.EnumerateObject())
            {
                if (prop.Value.TryGetInt32(out var n))
                    byChannel[prop.Name] = n;
            }
        }

        // Missing or unreadable counters become 0, so a reply without them reads the same as one
        // reporting zero activity.
        return new NotificationStats(
            ActiveSubscriptions: TryGetInt(root, "active_subscriptions") ?? 0,
            TotalSent: TryGetInt(root, "total_sent") ?? 0,
            TotalFailed: TryGetInt(root, "total_failed") ?? 0,
            ByChannel: byChannel);
    }

    public async Task<IReadOnlyList<NotificationSubscription>> GetSubscriptionsAsync()
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api/notifications/subscriptions");
        var response = await _api.SendAsync(req);
        var raw = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch notification subscriptions ({(int)response.StatusCode})";
            throw new NotificationsException((int)response.StatusCode, ExtractDetailMessage(raw, fallback));
        }

        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        var results = new List<NotificationSubscription>();
        if (root.TryGetProperty("subscriptions", out var subsElem) && subsElem.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in subsElem.EnumerateArray())
            {
                // Array items that are not objects are skipped silently, so the result can be
                // shorter than the server's array.
                if (item.ValueKind != JsonValueKind.Object) continue;

                var deviceFilter = new List<int>();
                if (item.TryGetProperty("device_filter", out var dFilterElem) && dFilterElem.ValueKind == JsonValueKind.Array)
                {
                    foreach (var d in dFilterElem.EnumerateArray())
                    {
                        if (d.TryGetInt32(out var deviceId))
                            deviceFilter.Add(deviceId);
                    }
                }

                // Enabled is true only for the JSON literal true; false, a missing field or the
                // string "true" all give false. A missing severity_filter defaults to "all", and
                // other missing strings become "" except CreatedAt, which stays null.
                results.Add(new NotificationSubscription(
                    Id: TryGetInt(item, "id") ?? 0,
                    UserId: TryGetString(item, "user_id") ?? "",
                    Channel: TryGetString(item, "channel") ?? "",
                    Target: TryGetString(item, "target") ?? "",
                    SeverityFilter: TryGetString(item, "severity_filter") ?? "all",
                    DeviceFilter: deviceFilter,
                    Enabled: item.TryGetProperty("enabled", out var enElem) && enElem.ValueKind == JsonValueKind.True,
                    CreatedAt: TryGetString(item, "created_at")));
            }
        }

        return results;
    }

    public async Task<int> CreateSubscriptionAsync(NotificationSubscriptionRequest request)
    {
        // user_id is always sent as an empty string. A null DeviceFilter is replaced by an empty
        // array, so the JSON carries [] instead of null.
        var payload = new Dictionary<string, object?>
        {
            ["user_id"] = string.Empty,
            ["channel"] = request.Channel,
            ["target"] = request.Target,
            ["severity_filter"] = request.SeverityFilter,
            ["device_filter"] = request.DeviceFilter ?? Array.Empty<int>(),
        };

        var json = JsonSerializer.Serialize(payload);
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/notifications/subscriptions")
        {
            Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json")
        };
        var response = await _api.SendAsync(req);
        var raw = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to create notification subscription ({(int)response.StatusCode})";
            throw new NotificationsException((int)response.StatusCode, ExtractDetailMessage(raw, fallback));
        }

        using var doc = JsonDocument.Parse(raw);
        // The new id comes from "subscription_id", accepted as a number or numeric string, and is
        // 0 when absent or unparseable.
        return TryGetInt(doc.RootElement, "subscription_id") ?? 0;
    }

    public async Task ToggleSubscriptionAsync(int subscriptionId, bool enabled)
    {
        // enabled is written as lowercase "true"/"false" explicitly, because bool.ToString would
        // give "True"/"False".
        var url = $"/api/notifications/subscriptions/{subscriptionId}/toggle?enabled={(enabled ? "true" : "false")}";
        using var req = new HttpRequestMessage(HttpMethod.Put, url);
        var response = await _api.SendAsync(req);

        if (!response.IsSuccessStatusCode)
        {
            // The body is read only on failure, since a successful toggle returns nothing to the
            // caller.
            var raw = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to toggle notification subscription ({(int)response.StatusCode})";
            throw new NotificationsException((int)response.StatusCode, ExtractDetailMessage(raw, fallback));
        }
    }

    public async Task<bool> TestSubscriptionAsync(string channel, string target)
    {
        var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["channel"] = channel,
            ["target"] = target,
        });
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/notifications/subscriptions/test")
        {
            Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json")
        };
        var response = await _api.SendAsync(req);
        var raw = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to send test notification ({(int)response.StatusCode})";
            throw new NotificationsException((int)response.StatusCode, ExtractDetailMessage(raw, fallback));
        }

        using var doc = JsonDocument.Parse(raw);
        var status = TryGetString(doc.RootElement, "status");
        // Only an exact, case-sensitive "sent" returns true; any other status such as "failed", or
        // no status field at all, returns false without throwing.
        return status == "sent";
    }

    public async Task<IReadOnlyList<NotificationHistoryEntry>> GetHistoryAsync(int? limit = null)
    {
        var path = "/api/notifications/history";
        // The query string is added only when a limit is given, and the value is not
        // range-checked: -5 is sent as "?limit=-5".
        if (limit is not null)
            path += $"?limit={limit.Value}";

        using var req = new HttpRequestMessage(HttpMethod.Get, path);
        var response = await _api.SendAsync(req);
        var raw = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch notification history ({(int)response.StatusCode})";
            throw new NotificationsException((int)response.StatusCode, ExtractDetailMessage(raw, fallback));
        }

        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        var results = new List<NotificationHistoryEntry>();
        if (root.TryGetProperty("history", out var histElem) && histElem.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in histElem.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;

                results.Add(new NotificationHistoryEntry(
                    Id: TryGetInt(item, "id") ?? 0,
                    Channel: TryGetString(item, "channel") ?? "",
                    Target: TryGetString(item, "target") ?? "",
                    Subject: TryGetString(item, "subject") ?? "",
                    Status: TryGetString(item, "status") ?? "",
                    CreatedAt: TryGetString(item, "created_at")));
            }
        }

        return results;
    }

    /// <summary>
    /// Accepts JSON numbers and numeric strings alike, so 42 and "42" both give 42. A missing
    /// property, 4.5, "abc", true, null or a number beyond Int32 range all give null, which callers
    /// turn into defaults with ??.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var v))
            return null;
        switch (v.ValueKind)
        {
            case JsonValueKind.Number:
                return v.TryGetInt32(out var n) ? n : null;
            case JsonValueKind.String:
                var s = v.GetString();
                return int.TryParse(s, out var parsed) ? parsed : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Only JSON strings are returned; a number such as 7 gives null rather than "7".
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (obj.TryGetProperty(propertyName, out var v) && v.ValueKind == JsonValueKind.String)
            return v.GetString();
        return null;
    }

    private static string ExtractDetailMessage(string body, string fallback)
    {
        // The detail may be an object with a message, a bare string,
        // or a list of validation errors; all three surface a message
        // instead of the generic fallback.
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var detailElem))
            {
                switch (detailElem.ValueKind)
                {
                    case JsonValueKind.Object:
                        if (detailElem.TryGetProperty("message", out var msgElem))
                        {
                            var msg = msgElem.GetString();
                            if (!string.IsNullOrEmpty(msg)) return msg!;
                        }
                        break;
                    case JsonValueKind.String:
                        var s = detailElem.GetString();
                        if (!string.IsNullOrEmpty(s)) return s!;
                        break;
                    case JsonValueKind.Array:
                        // Only the "msg" strings of object items are kept and joined, so
                        // [{"msg":"a"},{"loc":"x"},{"msg":"b"}] yields "a; b". An array with no
                        // usable msg falls back.
                        var pieces = detailElem.EnumerateArray()
                            .Select(item => item.ValueKind == JsonValueKind.Object
                                && item.TryGetProperty("msg", out var m)
                                && m.ValueKind == JsonValueKind.String
                                    ? m.GetString()
                                    : null)
                            .Where(p => !string.IsNullOrEmpty(p))
                            .ToArray();
                        if (pieces.Length > 0) return string.Join("; ", pieces!);
                        break;
                }
            }
        }
        catch (JsonException) { /* fall through */ }
        // Reached when the body is not valid JSON, has no "detail", or every candidate message is
        // empty, so the caller still gets a message naming the action and status code.
        return fallback;
    }
}
