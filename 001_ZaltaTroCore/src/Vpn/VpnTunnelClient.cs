/*
 * Manages the customer's WireGuard client registry on the cloud API: creating, listing and
 * deleting clients and downloading one client's config. Each method builds a request, sends it
 * through the shared FenvoRixApiClient and calls EnsureSuccessStatusCode, so any non-success
 * status throws HttpRequestException before parsing. Parsing is strict. A missing property throws
 * KeyNotFoundException from GetProperty, and a value of the wrong kind throws
 * InvalidOperationException. A JSON null in a required string becomes a JsonException naming the
 * field.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Vpn;

/// <summary>
/// One registered WireGuard client as returned by the cloud API.
/// </summary>
public record VpnClient(
    int Id,
    string Name,
    string VpnAddress,
    string WgPublicKey,
    bool Enabled);

/// <summary>
/// A downloaded WireGuard configuration file for one client.
/// </summary>
public record VpnClientConfig(
    string Config,
    string Filename,
    string ClientName);

/// <summary>
/// API client for managing the customer's WireGuard tunnel registry.
/// </summary>
public interface IVpnTunnelClient
{
    Task<VpnClient> CreateAsync(string name);
    Task<VpnClientConfig> GetConfigAsync(int clientId);
    Task DeleteAsync(int clientId);
    Task<IReadOnlyList<VpnClient>> ListAsync();
}

/// <summary>
/// Implementation that talks to the cloud API through an
/// <see cref="FenvoRixApiClient"/>.
/// </summary>
public class VpnTunnelClient : IVpnTunnelClient
{
    private readonly FenvoRixApiClient api;

    public VpnTunnelClient(FenvoRixApiClient api)
    {
        this.api = api;
    }

    public async Task<VpnClient> CreateAsync(string name)
    {
        // Serializes to {"name": "..."}, matching the key the endpoint reads.
        var body = JsonSerializer.Serialize(new { name });
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/vpn/clients")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        var response = await api.SendAsync(request);
        response.EnsureSuccessStatusCode();

        // The response is a single client object in the same shape as each list entry, so
        // ParseClient handles both.
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return ParseClient(doc.RootElement);
    }

    public async Task<VpnClientConfig> GetConfigAsync(int clientId)
    {
        var response = await api.SendAsync(new HttpRequestMessage(
            HttpMethod.Get, $"/api/vpn/clients/{clientId}/config"));
        response.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // All three fields are required; any one missing or null fails the whole download rather
        // than returning a partial config.
        return new VpnClientConfig(
            Config: doc.RootElement.GetProperty("config").GetString()
                ?? throw new JsonException("Manifest \"config\" field was null."),
            Filename: doc.RootElement.GetProperty("filename").GetString()
                ?? throw new JsonException("Manifest \"filename\" field was null."),
            ClientName: doc.RootElement.GetProperty("client_name").GetString()
                ?? throw new JsonException("Manifest \"client_name\" field was null."));
    }

    public async Task DeleteAsync(int clientId)
    {
        var response = await api.SendAsync(new HttpRequestMessage(
            HttpMethod.Delete, $"/api/vpn/clients/{clientId}"));
        // No body is read, so a success status is the only confirmation of the delete.
        response.EnsureSuccessStatusCode();
    }

    public async Task<IReadOnlyList<VpnClient>> ListAsync()
    {
        var response = await api.SendAsync(new HttpRequestMessage(
            HttpMethod.Get, "/api/vpn/clients"));
        response.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var clients = new List<VpnClient>();
        // EnumerateArray requires the root to be an array; an object root throws
        // InvalidOperationException.
        foreach (var element in doc.RootElement.EnumerateArray())
        {
            clients.Add(ParseClient(element));
        }
        return clients;
    }

    /// <summary>
    /// Shared by CreateAsync and ListAsync. "id" must be a number that fits Int32, and "enabled"
    /// must be JSON true or false; a string such as "true" throws.
    /// </summary>
    private static VpnClient ParseClient(JsonElement doc) => new(
        Id: doc.GetProperty("id").GetInt32(),
        Name: doc.GetProperty("name").GetString()
            ?? throw new JsonException("Manifest \"name\" field was null."),
        VpnAddress: doc.GetProperty("vpn_address").GetString()
            ?? throw new JsonException("Manifest \"vpn_address\" field was null."),
        WgPublicKey: doc.GetProperty("wg_public_key").GetString()
            ?? throw new JsonException("Manifest \"wg_public_key\" field was null."),
        Enabled: doc.GetProperty("enabled").GetBoolean());
}
