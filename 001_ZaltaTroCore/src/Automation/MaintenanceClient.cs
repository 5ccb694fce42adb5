/*
 * Wraps three calls to the maintenance-windows endpoints (list, create, delete), all sent through
 * the injected API client. Each call checks the status code first, and on failure throws
 * MaintenanceException with a message drawn from the error body by ExtractDetailMessage. Success
 * bodies are read leniently: the TryGet helpers accept loosely typed fields, and text that isn't
 * JSON yields empty results rather than an exception. No state is shared besides the client, and
 * the methods can be called in any order.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace ZaltaTro.Core.Automation;

/// <summary>
/// Talks to the FenvoRix maintenance-windows API surface.
/// </summary>
public class MaintenanceClient : IMaintenanceClient
{
    /// <summary>
    /// Every request built in this class is sent through this instance using a relative path.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    /// <param name="api">The shared FenvoRix API client.</param>
    public MaintenanceClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// All maintenance windows plus the ones active right now. Throws
    /// <see cref="MaintenanceException"/> on a non-2xx response; a body that
    /// isn't valid JSON yields an empty snapshot.
    /// </summary>
    public async Task<MaintenanceWindowsSnapshot> GetWindowsAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/maintenance/windows");
        HttpResponseMessage response = await _api.SendAsync(request);
        // The body is read before the status check so that both the error path and the parse path
        // can use the same text.
        string body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to load maintenance windows ({(int)response.StatusCode})";
            throw new MaintenanceException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            // JsonDocument.Parse throws JsonException on malformed text, which the catch below
            // turns into an empty snapshot. A missing or non-array "windows" or "active" property
            // gives an empty list for that half only.
            JsonElement root = JsonDocument.Parse(body).RootElement;
            return new MaintenanceWindowsSnapshot(
                ParseWindows(root, "windows"),
                ParseWindows(root, "active"));
        }
        catch (JsonException)
        {
            return new MaintenanceWindowsSnapshot([], []);
        }
    }

    /// <summary>
    /// Creates a maintenance window and returns the created window ids.
    /// Throws <see cref="MaintenanceException"/> on a non-2xx response.
    /// </summary>
    public async Task<MaintenanceWindowCreateResult> CreateAsync(MaintenanceWindowCreate window)
    {
        // Keys are snake_case to match the API. Null fields here are still sent, and serialize as
        // JSON null.
        var body = new Dictionary<string, object?>
        {
            ["title"] = window.Title,
            ["start_time"] = window.StartTime,
            ["end_time"] = window.EndTime,
            ["device_name"] = window.DeviceName,
            ["recurrence"] = window.Recurrence,
            ["suppress_alerts"] = window.SuppressAlerts,
        };
        // Only send device_id when the caller actually pinned one.
        if (window.DeviceId is { } deviceId)
        {
            // Unlike the other fields, device_id is left out of the payload entirely when null
            // rather than sent as null.
            body["device_id"] = deviceId;
        }

        var request = new HttpRequestMessage(HttpMethod.Post, "/api/maintenance/windows")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(body),
                System.Text.Encoding.UTF8,
                "application/json"),
        };

        HttpResponseMessage response = await _api.SendAsync(request);
        string responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to create maintenance window ({(int)response.StatusCode})";
            throw new MaintenanceException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallback));
        }

        try
        {
            JsonElement root = JsonDocument.Parse(responseBody).RootElement;
            var ids = new List<int>();
            // A "window_ids" array takes precedence over a single "window_id". Entries that aren't
            // numbers, or don't fit in Int32, are skipped. For example, {"window_ids":[4,"x",7]}
            // gives [4,7], and {"window_id":9} gives [9].
            if (root.TryGetProperty("window_ids", out JsonElement idsEl)
                && idsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement idEl in idsEl.EnumerateArray())
                {
                    if (idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt32(out int id))
                    {
                        ids.Add(id);
                    }
                }
            }
            else if (root.TryGetProperty("window_id", out JsonElement singleEl)
                     && singleEl.ValueKind == JsonValueKind.Number
                     && singleEl.TryGetInt32(out int single))
            {
                ids.Add(single);
            }

            // A successful response with neither property still returns a result, with an empty id
            // list.
            return new MaintenanceWindowCreateResult(ids);
        }
        catch (JsonException)
        {
            return new MaintenanceWindowCreateResult([]);
        }
    }

    /// <summary>
    /// Deletes a window by id. Throws <see cref="MaintenanceException"/> on a
    /// non-2xx response.
    /// </summary>
    public async Task DeleteAsync(int windowId)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/maintenance/windows/{windowId}");
        HttpResponseMessage response = await _api.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            // The body is read only on failure, since a successful delete returns nothing this
            // method uses.
            string body = await response.Content.ReadAsStringAsync();
            string fallback = $"Failed to delete maintenance window {windowId} ({(int)response.StatusCode})";
            throw new MaintenanceException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    // Error bodies look like:
    //   {"detail": "Forbidden"}
    //   {"detail": {"code": "...", "message": "...", "details": null}}
    //   {"detail": [{"loc": [...], "msg": "...", "type": "..."}]}
    // Returns the best human-readable message, or fallback when the body
    // isn't JSON/doesn't carry a detail shape we understand.
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            JsonElement root = JsonDocument.Parse(body).RootElement;
            if (root.TryGetProperty("detail", out JsonElement detail))
            {
                // A string detail is used as is. An object detail uses its "message". An array
                // joins every non-empty string "msg" with "; ", so
                // [{"msg":"a"},{"x":1},{"msg":"b"}] gives "a; b". An object without "message", or
                // any other kind, gives null.
                string? message = detail.ValueKind switch
                {
                    JsonValueKind.Object when detail.TryGetProperty("message", out JsonElement messageEl)
                        => messageEl.GetString(),
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join(
                        "; ",
                        detail.EnumerateArray()
                            .Select(item => item.ValueKind == JsonValueKind.Object
                                            && item.TryGetProperty("msg", out JsonElement msgEl)
                                            && msgEl.ValueKind == JsonValueKind.String
                                ? msgEl.GetString()
                                : null)
                            .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An empty result, such as detail "" or an array with no usable msg, falls back in
                // the same way as a body that isn't JSON.
                if (!string.IsNullOrEmpty(message))
                {
                    return message;
                }
            }
        }
        catch (JsonException)
        {
            // fall through to the fallback message below
        }

        return fallback;
    }

    /// <summary>
    /// Reads one named array of window objects from the response root. A missing property or a
    /// non-array value gives an empty list, and non-object array items are skipped.
    /// </summary>
    private static IReadOnlyList<MaintenanceWindowRecord> ParseWindows(JsonElement doc, string propertyName)
    {
        if (!doc.TryGetProperty(propertyName, out JsonElement arrayEl)
            || arrayEl.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var list = new List<MaintenanceWindowRecord>();
        foreach (JsonElement item in arrayEl.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // Missing or unreadable fields take defaults rather than failing the record: Id
            // becomes 0, Title becomes an empty string, SuppressAlerts becomes false, and the
            // other fields become null.
            list.Add(new MaintenanceWindowRecord(
                Id: TryGetInt(item, "id") ?? 0,
                Title: TryGetString(item, "title") ?? string.Empty,
                StartTime: TryGetString(item, "start_time"),
                EndTime: TryGetString(item, "end_time"),
                DeviceId: TryGetInt(item, "device_id"),
                DeviceName: TryGetString(item, "device_name"),
                Recurrence: TryGetString(item, "recurrence"),
                SuppressAlerts: TryGetBool(item, "suppress_alerts"),
                CreatedBy: TryGetString(item, "created_by"),
                CreatedAt: TryGetString(item, "created_at")));
        }
        return list;
    }

    // Accepts either a JSON number or a numeric string.
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out JsonElement el))
        {
            return null;
        }

        // A string is tried first, so "42" gives 42. Strings like "4.5" or "abc" fail both checks
        // and give null.
        if (el.ValueKind == JsonValueKind.String
            && int.TryParse(el.GetString(), out int parsed))
        {
            return parsed;
        }

        // A number only counts if it fits in Int32; 4.5 or 3000000000 give null.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out int number))
        {
            return number;
        }

        return null;
    }

    // Defensive against a bool serialized as 1/0, "true"/"false", or a
    // numeric 0/1 string.
    private static bool TryGetBool(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out JsonElement el))
        {
            return false;
        }

        switch (el.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Number:
                // Any non-zero integer is true, so 2 gives true and 0 gives false. A non-integer
                // such as 1.5 fails TryGetInt32 and gives false.
                return el.TryGetInt32(out int number) && number != 0;
            case JsonValueKind.String:
            {
                string? s = el.GetString();
                // bool.TryParse ignores case, so "TRUE" gives true. Otherwise the string is tried
                // as an integer: "1" gives true, while "0" or "yes" give false.
                if (bool.TryParse(s, out bool parsedBool))
                {
                    return parsedBool;
                }
                return int.TryParse(s, out int parsedInt) && parsedInt != 0;
            }
            default:
                // Null, arrays and objects all read as false, the same as a missing property.
                return false;
        }
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out JsonElement el))
        {
            return null;
        }

        // Numbers come back as their JSON text, so 1700000000 becomes "1700000000". Booleans,
        // arrays and objects give null, just like JSON null.
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.Number => el.ToString(),
            JsonValueKind.Null => null,
            _ => null,
        };
    }
}
