/*
 * Posts a list of MAC addresses to the cloud claim-status endpoint through the shared
 * FenvoRixApiClient and turns the reply into a dictionary of ClaimStatusEntry values. A
 * non-success HTTP status throws from EnsureSuccessStatusCode, while a reply with no object-valued
 * "results" yields an empty dictionary.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Adoption;

/// <summary>
/// Per-MAC claim status from the cloud.
/// Read-only and side-effect free.
/// </summary>
public record ClaimStatusEntry(bool Claimed, string? DeviceId, string? Name, bool OwnedByYou = true);

public class ClaimStatusClient : IClaimStatusClient
{
    private readonly FenvoRixApiClient _api;

    public ClaimStatusClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async System.Threading.Tasks.Task<IReadOnlyDictionary<string, ClaimStatusEntry>> CheckAsync(
        IReadOnlyList<string> macs)
    {
        // The anonymous object serializes as {"macs":[...]}, with the property name taken from the
        // variable name.
        var body = JsonSerializer.Serialize(new { macs });
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/devices/claim-status")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(request);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var results = new Dictionary<string, ClaimStatusEntry>();
        if (!root.TryGetProperty("results", out var resultsEl)
            || resultsEl.ValueKind != JsonValueKind.Object)
        {
            return results;
        }

        foreach (var prop in resultsEl.EnumerateObject())
        {
            var entry = prop.Value;
            // GetProperty throws when "claimed" is missing and GetBoolean throws when it is not a
            // JSON boolean, so one malformed entry fails the whole call.
            var claimed = entry.GetProperty("claimed").GetBoolean();
            // owned_by_you is absent on older cloud builds; device id and name are only
            // taken for devices claimed by us.
            // Missing owned_by_you → claimed-by-us.
            var ownedByYou = !claimed || !entry.TryGetProperty("owned_by_you", out var ownedEl) || ownedEl.GetBoolean();
            // Keys are the reply's property names, not the input list, so a MAC the cloud leaves
            // out is simply absent. A numeric device_id such as 42 becomes the string "42".
            results[prop.Name] = new ClaimStatusEntry(
                Claimed: claimed,
                DeviceId: claimed && ownedByYou && entry.TryGetProperty("device_id", out var id)
                    ? id.GetInt32().ToString()
                    : null,
                Name: claimed && ownedByYou && entry.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null,
                OwnedByYou: ownedByYou);
        }

        return results;
    }
}
