using System.Text.Json;

namespace ZaltaTro.Core.Discovery;

/// <summary>
/// GET /api/mac/oui-prefixes: the vendor's MAC prefixes, as a JSON array of strings or an object
/// holding one under "prefixes".
/// </summary>
public class ApiAldaTecOuiSource : IAldaTecOuiSource
{
    private readonly FenvoRixApiClient _api;

    public ApiAldaTecOuiSource(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// A non-success status throws HttpRequestException; blank and non-string entries are skipped.
    /// </summary>
    public async Task<IReadOnlyList<string>> FetchPrefixesAsync(CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/mac/oui-prefixes");
        using var response = await _api.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        using var doc = JsonDocument.Parse(json);
        var list = doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("prefixes", out var inner)
            ? inner
            : doc.RootElement;
        if (list.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException("OUI prefix list is not an array.");
        }
        return list.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(e.GetString()))
            .Select(e => e.GetString()!.Trim())
            .ToList();
    }
}
