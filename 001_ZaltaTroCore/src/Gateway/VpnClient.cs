/*
 * Maps the VPN REST endpoints to typed calls. Each public method hands its HTTP method, path and
 * optional body to SendAsync. SendAsync serializes the body as JSON and throws GatewayException on
 * a non-success status; otherwise it returns the parsed response root. The static helpers then
 * read fields from that root into profile, connection and result records. They are lenient: a
 * missing or wrongly typed number reads as 0, a boolean reads as false unless it is JSON true, and
 * an optional string reads as null; only String throws.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Gateway;

/// <summary>
/// HTTP-backed <see cref="IVpnClient"/> for the `/api/vpn/*` endpoints. Non-2xx
/// responses become <see cref="GatewayException"/> with the server's `detail` exposed.
/// </summary>
public sealed class VpnClient : IVpnClient
{
    private readonly FenvoRixApiClient _api;

    public VpnClient(FenvoRixApiClient api) => _api = api;

    public async Task<IReadOnlyList<VpnProfile>> GetProfilesAsync()
    {
        var root = await SendAsync(HttpMethod.Get, "/api/vpn/profile");
        var profiles = new List<VpnProfile>();
        // Expects the response to be a JSON array. EnumerateArray throws InvalidOperationException
        // for any other root, including the empty object that a blank body becomes.
        foreach (var item in root.EnumerateArray())
            profiles.Add(ParseProfile(item));
        return profiles;
    }

    public async Task<VpnProfile> CreateProfileAsync(VpnProfileWrite profile)
    {
        var root = await SendAsync(HttpMethod.Post, "/api/vpn/profile", ProfileBody(profile));
        return ParseProfile(root);
    }

    public async Task<VpnProfile> UpdateProfileAsync(int profileId, VpnProfileWrite profile)
    {
        var root = await SendAsync(HttpMethod.Put, $"/api/vpn/profile/{profileId}", ProfileBody(profile));
        return ParseProfile(root);
    }

    public async Task<IReadOnlyList<VpnConnection>> GetConnectionsAsync()
    {
        var root = await SendAsync(HttpMethod.Get, "/api/vpn/connections");
        var connections = new List<VpnConnection>();
        foreach (var item in root.EnumerateArray())
            connections.Add(ParseConnection(item));
        return connections;
    }

    public async Task<VpnConnectResult> ConnectAsync(int siteId)
    {
        var root = await SendAsync(HttpMethod.Post, $"/api/vpn/sites/{siteId}/connect");
        // session_token and site_name must be JSON strings, or String throws JsonException. A
        // missing ok reads as false and a missing connection_id as 0.
        return new VpnConnectResult(
            Bool(root, "ok"),
            Int(root, "connection_id"),
            String(root, "session_token"),
            String(root, "site_name"));
    }

    public async Task DisconnectAsync(int siteId)
    {
        await SendAsync(HttpMethod.Delete, $"/api/vpn/sites/{siteId}/connect");
    }

    public async Task<VpnHeartbeatResult> HeartbeatAsync(int siteId)
    {
        var root = await SendAsync(HttpMethod.Post, $"/api/vpn/sites/{siteId}/heartbeat");
        return new VpnHeartbeatResult(Bool(root, "ok"), Bool(root, "site_online"));
    }

    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body = null)
    {
        var request = new HttpRequestMessage(method, path);
        if (body != null)
            request.Content = new StringContent(
                JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        var response = await _api.SendAsync(request, default);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The message is the body's detail string when there is one, otherwise a fallback such
            // as "VPN request failed (404)".
            throw new GatewayException(
                (int)response.StatusCode,
                Detail(text, $"VPN request failed ({(int)response.StatusCode})"));
        }

        // A blank success body, as a DELETE may return, is read as an empty object so that parsing
        // does not throw.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        // Clone is needed because the document is disposed on return, which would invalidate its
        // RootElement.
        return doc.RootElement.Clone();
    }

    // MARK: - JSON mapping

    private static object ProfileBody(VpnProfileWrite profile) => new
    {
        name = profile.Name,
        local_subnet = profile.LocalSubnet,
        local_gateway = profile.LocalGateway,
        local_ip = profile.LocalIp
    };

    private static VpnProfile ParseProfile(JsonElement j) => new(
        Int(j, "id"),
        String(j, "name"),
        Nullable(j, "local_subnet"),
        Nullable(j, "local_gateway"),
        Nullable(j, "local_ip"),
        Bool(j, "is_default"),
        String(j, "created_at"));

    private static VpnConnection ParseConnection(JsonElement j) => new(
        Int(j, "id"),
        Int(j, "site_id"),
        String(j, "site_name"),
        Bool(j, "site_online"),
        String(j, "connected_at"),
        String(j, "status"));

    private static string String(JsonElement j, string key) =>
        Nullable(j, key) ?? throw new JsonException($"Missing {key}");

    private static string? Nullable(JsonElement j, string key)
    {
        // Numbers, booleans and JSON null all read as absent here, so a numeric value under a
        // string key yields null.
        if (!j.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.String) return null;
        return v.GetString();
    }

    /// <summary>
    /// TryGetInt32 fails for fractions or values outside Int32, such as 1.5 or 3000000000, and
    /// these also read as 0.
    /// </summary>
    private static int Int(JsonElement j, string key) =>
        j.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : 0;

    /// <summary>
    /// Only JSON true counts, so the string "true" or the number 1 reads as false.
    /// </summary>
    private static bool Bool(JsonElement j, string key) =>
        j.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;

    private static string Detail(string body, string fallback)
    {
        // A non-JSON body, such as a plain-text error page, makes Parse throw JsonException, and
        // the fallback message is used.
        try
        {
            using var doc = JsonDocument.Parse(body);
            return Nullable(doc.RootElement, "detail") ?? fallback;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }
}
