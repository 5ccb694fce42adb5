using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Admin;

/// <summary>
/// Distributor record as returned by the server: id, company_name,
/// notify_email, is_active, created_at, reseller_count.
/// </summary>
public record Distributor(
    int Id,
    string CompanyName,
    string? NotifyEmail,
    bool IsActive,
    string? CreatedAt,
    int ResellerCount
);

/// <summary>
/// Body payload for POST /api/distributors. The optional user email and
/// password carry the credentials for the distributor's first admin user.
/// </summary>
public record DistributorCreate(
    string CompanyName,
    string? NotifyEmail,
    string? TelegramChatId,
    string? UserEmail,
    string? UserPassword
);

/// <summary>
/// Client for the platform-admin distributor endpoints.
///
/// Endpoints:
///   POST   /api/distributors       → create
///   GET    /api/distributors       → list with reseller_count
///   PATCH  /api/distributors/{id}  → activate / suspend (JSON body {is_active})
/// </summary>
public class DistributorClient : IDistributorClient
{
    private readonly FenvoRixApiClient _api;

    public DistributorClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// POST /api/distributors. On success the server returns
    /// <c>{distributor, ...}</c>; we surface the distributor
    /// envelope as <see cref="Distributor"/>. Non-2xx throws
    /// <see cref="DistributorException"/>.
    /// </summary>
    public async Task<Distributor> CreateDistributorAsync(DistributorCreate distributor)
    {
        // Keys are written out by hand in snake_case; null optional fields are still sent as JSON
        // null rather than left out.
        var json = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["company_name"]     = distributor.CompanyName,
            ["notify_email"]     = distributor.NotifyEmail,
            ["telegram_chat_id"] = distributor.TelegramChatId,
            ["user_email"]       = distributor.UserEmail,
            ["user_password"]    = distributor.UserPassword,
        });

        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/distributors")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(request);

        // The body is read before the status check because the error path needs it for the detail
        // message.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to create distributor ({(int)response.StatusCode})";
            // ExtractDetailMessage always returns either a detail text or the fallback, so the
            // message is never empty.
            throw new DistributorException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        // A success body that is not JSON, or lacks "distributor", throws here rather than
        // returning a partial record.
        using var doc = JsonDocument.Parse(body);
        var distEl = doc.RootElement.GetProperty("distributor");

        return ParseDistributor(distEl);
    }

    /// <summary>
    /// GET /api/distributors. Returns an empty list when the server
    /// returns no distributors or a body that isn't valid JSON.
    /// Non-2xx throws <see cref="DistributorException"/>.
    /// </summary>
    public async Task<IReadOnlyList<Distributor>> ListDistributorsAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/distributors");
        using var response = await _api.SendAsync(request);

        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch distributors ({(int)response.StatusCode})";
            throw new DistributorException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        // Only parsing is guarded; a non-2xx status has already thrown above, so an error body
        // never turns into an empty list.
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            var distributors = new List<Distributor>();
            // A missing or non-array "distributors" yields an empty list instead of an error.
            if (root.TryGetProperty("distributors", out var distsEl) && distsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in distsEl.EnumerateArray())
                {
                    // Non-object entries are skipped silently so one malformed row does not drop
                    // the whole list.
                    if (entry.ValueKind == JsonValueKind.Object)
                    {
                        distributors.Add(ParseDistributor(entry));
                    }
                }
            }

            return distributors;
        }
        catch (JsonException)
        {
            return Array.Empty<Distributor>();
        }
    }

    /// <summary>
    /// PATCH /api/distributors/{id} with a JSON body <c>{is_active}</c>.
    /// Suspends or reactivates a distributor. Non-2xx throws
    /// <see cref="DistributorException"/>.
    /// </summary>
    public async Task ToggleDistributorAsync(int distributorId, bool isActive)
    {
        var json = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["is_active"] = isActive,
        });

        using var request = new HttpRequestMessage(HttpMethod.Patch, $"/api/distributors/{distributorId}")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(request);

        // The body is read only on failure; a successful toggle ignores whatever the server
        // returns.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to toggle distributor ({(int)response.StatusCode})";
            throw new DistributorException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    private static Distributor ParseDistributor(JsonElement entry)
    {
        // Missing or mistyped fields fall back to 0, "" or null, so an Id of 0 means the server
        // sent no usable id.
        return new Distributor(
            TryGetInt(entry, "id") ?? 0,
            TryGetString(entry, "company_name") ?? "",
            TryGetString(entry, "notify_email"),
            entry.TryGetProperty("is_active", out var activeEl) && activeEl.ValueKind == JsonValueKind.True,
            TryGetString(entry, "created_at"),
            TryGetInt(entry, "reseller_count") ?? 0
        );
    }

    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var element))
        {
            return null;
        }

        // Numbers that do not fit in Int32, such as 3000000000 or 1.5, give null rather than
        // throwing.
        return element.ValueKind switch
        {
            JsonValueKind.Number when element.TryGetInt32(out var n) => n,
            JsonValueKind.String when int.TryParse(element.GetString(), out var s) => s,
            _ => null
        };
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var element))
        {
            return null;
        }

        // Non-string values, including numbers and null, return null rather than being converted.
        return element.ValueKind == JsonValueKind.String ? element.GetString() : null;
    }

    /// <summary>
    /// Pulls a user-facing message out of a structured FastAPI error body.
    /// Prefers detail.message (object), then the plain-string detail,
    /// then the joined field messages, then falls back to the caller-supplied default.
    /// </summary>
    private static string? ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            using var parsed = JsonDocument.Parse(body);
            if (parsed.RootElement.TryGetProperty("detail", out var detail))
            {
                if (detail.ValueKind == JsonValueKind.Object &&
                    detail.TryGetProperty("message", out var msg))
                {
                    // GetString throws InvalidOperationException, which is not caught here, if
                    // detail.message is a number or object.
                    var text = msg.GetString();
                    if (!string.IsNullOrEmpty(text))
                    {
                        return text;
                    }
                }
                else if (detail.ValueKind == JsonValueKind.String)
                {
                    var text = detail.GetString();
                    if (!string.IsNullOrEmpty(text))
                    {
                        return text;
                    }
                }
                else if (detail.ValueKind == JsonValueKind.Array)
                {
                    // FastAPI's stock 422 shape: detail is an array of
                    // Pydantic field-violation objects, each with a
                    // human-readable "msg". Join them so the admin sees
                    // what the backend rejected instead of "Failed to …".
                    var joined = string.Join("; ", EnumerateDetailLines(detail).Where(s => !string.IsNullOrEmpty(s)));
                    if (!string.IsNullOrEmpty(joined))
                    {
                        return joined;
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Body wasn't JSON — fall through to the default fallback.
        }

        return fallback;

        static IEnumerable<string?> EnumerateDetailLines(JsonElement detail)
        {
            foreach (var item in detail.EnumerateArray())
            {
                // Non-object items and items without a string "msg" are skipped, so an array of
                // only such items ends in the fallback.
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                if (item.TryGetProperty("msg", out var msgEl) &&
                    msgEl.ValueKind == JsonValueKind.String)
                {
                    yield return msgEl.GetString();
                }
            }
        }
    }
}

/// <summary>
/// Raised when a distributor endpoint answers with a non-success status.
/// </summary>
public class DistributorException : Exception
{
    public DistributorException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
