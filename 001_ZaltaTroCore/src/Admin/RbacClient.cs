/*
 * Calls the RBAC user endpoints through the shared FenvoRixApiClient, turning the JSON user list
 * into ScopedUser records and sending role changes as a small JSON body. Both public calls share
 * one error path: a non-success status becomes an RbacException whose message is taken from the
 * server's detail field when it can be read, and otherwise from a fallback that contains the
 * status code. Parsing is lenient, so missing or wrongly typed fields become defaults or null
 * instead of failing. The helpers are static, and the only state is the injected client.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace ZaltaTro.Core.Admin;

/// <summary>
/// Typed HTTP wrapper around the <c>/api/rbac/users</c> endpoints used
/// by the sub-admin user management screens.
///
/// <para>
/// Endpoints:
/// <list type="bullet">
///   <item><description>
///       <c>GET /api/rbac/users</c> — list scoped users. Reads the
///       <c>users</c> array from the response; a missing or non-array
///       value yields an empty list.
///   </description></item>
///   <item><description>
///       <c>PUT /api/rbac/users/{id}/role</c> — update one user's role.
///   </description></item>
/// </list>
/// </para>
/// </summary>
public class RbacClient : IRbacClient
{
    /// <summary>
    /// Every request in this class is sent through this one client, which is assigned once in the
    /// constructor and only read afterwards.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public RbacClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<IReadOnlyList<ScopedUser>> ListScopedUsersAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/rbac/users");
        var response = await _api.SendAsync(request);
        // The body is read before the status check because the failure branch also needs it to
        // extract the detail message.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch users ({(int)response.StatusCode})";
            // For a 403 with no usable detail, the message becomes "Failed to fetch users (403)";
            // the same integer status is also kept on the exception.
            throw new RbacException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            // A body that is not valid JSON throws JsonException here and lands in the catch
            // below, so a success response never fails on malformed text.
            var root = JsonDocument.Parse(body).RootElement;
            var output = new List<ScopedUser>();
            if (root.TryGetProperty("users", out var usersEl)
                && usersEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in usersEl.EnumerateArray())
                {
                    // Entries that are not objects, such as null or numbers, are skipped, so the
                    // result can be shorter than the server's array.
                    if (entry.ValueKind != JsonValueKind.Object) continue;
                    output.Add(ParseUser(entry));
                }
            }
            return output;
        }
        catch (JsonException)
        {
            // Non-JSON 200 — return an empty list rather than throwing.
            return Array.Empty<ScopedUser>();
        }
    }

    public async Task UpdateUserRoleAsync(int userId, string role)
    {
        // A dictionary is used so the wire key is exactly "role", whatever naming policy the
        // serializer has.
        var payload = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["role"] = role,
        });
        var request = new HttpRequestMessage(HttpMethod.Put, $"/api/rbac/users/{userId}/role")
        {
            Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(request);
        // The body is read only on failure, since a successful update returns nothing to the
        // caller.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to update role ({(int)response.StatusCode})";
            throw new RbacException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    private static ScopedUser ParseUser(JsonElement entry)
    {
        // Missing fields get defaults: Id 0, Username and Email "", Role "viewer". IsActive is
        // true only for a JSON true literal, so "true" as a string or 1 gives false. CreatedAt and
        // ManagedById stay null when absent or of the wrong type.
        return new ScopedUser(
            Id: TryGetInt(entry, "id") ?? 0,
            Username: TryGetString(entry, "username") ?? "",
            Email: TryGetString(entry, "email") ?? "",
            Role: TryGetString(entry, "role") ?? "viewer",
            IsActive: entry.TryGetProperty("is_active", out var actEl)
                && actEl.ValueKind == JsonValueKind.True,
            CreatedAt: TryGetString(entry, "created_at"),
            ManagedById: TryGetInt(entry, "managed_by_id")
        );
    }

    /// <summary>
    /// Accepts both numeric and string forms: 7 or "7" gives 7. A number outside int range such as
    /// 3000000000, a fraction such as 2.5, or "abc" gives null.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var intValue) => intValue,
            JsonValueKind.String when int.TryParse(value.GetString(), out var strValue) => strValue,
            _ => null,
        };
    }

    /// <summary>
    /// Only JSON strings count; a number, boolean or null value gives null rather than text.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value)) return null;
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Handles three detail shapes: {"detail":{"message":"x"}} gives "x", {"detail":"x"} gives "x",
    /// and {"detail":[{"msg":"a"},{"msg":"b"}]} gives "a; b". Any other shape, or invalid JSON,
    /// returns the fallback.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.TryGetProperty("detail", out var detail))
            {
                string? msg = detail.ValueKind switch
                {
                    JsonValueKind.Object when detail.TryGetProperty("message", out var m) => m.GetString(),
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object
                            && item.TryGetProperty("msg", out var m)
                            && m.ValueKind == JsonValueKind.String
                                ? m.GetString()
                                : null)
                        .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An empty string, or an array whose entries have no string msg (which joins to
                // ""), falls through to the fallback.
                if (!string.IsNullOrEmpty(msg)) return msg;
            }
        }
        catch (JsonException)
        {
            // Fall through to the caller-supplied fallback.
        }
        return fallback;
    }
}

/// <summary>
/// One row in <c>GET /api/rbac/users</c>.
/// </summary>
public record ScopedUser(
    int Id,
    string Username,
    string Email,
    string Role,
    bool IsActive,
    string? CreatedAt,
    int? ManagedById);

/// <summary>
/// Distinct exception type so callers can surface the server-side detail
/// message without parsing status codes in the UI.
/// </summary>
public class RbacException : Exception
{
    /// <summary>
    /// The HTTP status is kept beside the message, so callers can branch on the code without
    /// parsing the text.
    /// </summary>
    public RbacException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
