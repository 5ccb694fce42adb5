/*
 * Reads MQTT diagnostics from the server through the shared FenvoRixApiClient and turns the JSON
 * replies into MqttClientStatus and MqttAuthEvent records. Both methods follow the same path: they
 * send a GET, and on a non-success status they throw MqttDiagnosticsException carrying the status
 * code, reason phrase and raw body. Otherwise they parse the body as a top-level JSON array and
 * map each element field by field. Required fields are read strictly, while a client's optional
 * connection fields may be absent or null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Admin;

// MqttClientStatus and MqttAuthEvent: single copy built in AdminModels.cs.

/// <summary>
/// Client for MQTT diagnostics endpoints.
///
/// Fetches per-device MQTT connection status and recent auth events
/// from the server's monitoring service
/// (/api/mqtt-diagnostics/clients, /api/mqtt-diagnostics/auth-events).
/// </summary>
public class MqttDiagnosticsClient : IMqttDiagnosticsClient
{
    private readonly FenvoRixApiClient _api;

    public MqttDiagnosticsClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// GET /api/mqtt-diagnostics/clients — returns per-device MQTT status.
    /// </summary>
    public async Task<IReadOnlyList<MqttClientStatus>> GetClientsAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/mqtt-diagnostics/clients");

        using var response = await _api.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            // The body is read here only on failure and goes verbatim into the exception message.
            var body = await response.Content.ReadAsStringAsync();
            throw new MqttDiagnosticsException(
                (int)response.StatusCode,
                $"Failed to get MQTT diagnostics: {response.StatusCode} {response.ReasonPhrase} - {body}");
        }

        var responseBody = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;
        var clients = new List<MqttClientStatus>();

        // The body must be a top-level JSON array, because EnumerateArray throws
        // InvalidOperationException for an object or any other kind.
        foreach (var item in root.EnumerateArray())
        {
            // device_id and device_name are required: GetProperty throws KeyNotFoundException when
            // either is missing, which fails the whole list.
            var deviceId = item.GetProperty("device_id").GetInt32();
            var deviceName = item.GetProperty("device_name").GetString() ?? "";
            // An absent or JSON null mqtt_client_id becomes null, but any other non-string value
            // makes GetString throw.
            string? mqttClientId = item.TryGetProperty("mqtt_client_id", out var mci) && mci.ValueKind != JsonValueKind.Null
                ? mci.GetString() : null;
            // This stays null when the field is missing, null or not a boolean, so callers can
            // tell an unknown state from false.
            bool? connected = null;
            if (item.TryGetProperty("connected", out var connEl))
            {
                if (connEl.ValueKind == JsonValueKind.True) connected = true;
                else if (connEl.ValueKind == JsonValueKind.False) connected = false;
            }
            string? connectedSince = item.TryGetProperty("connected_since", out var cs) && cs.ValueKind != JsonValueKind.Null
                ? cs.GetString() : null;
            string? sourceIp = item.TryGetProperty("source_ip", out var si) && si.ValueKind != JsonValueKind.Null
                ? si.GetString() : null;

            clients.Add(new MqttClientStatus(deviceId, deviceName, mqttClientId, connected, connectedSince, sourceIp));
        }

        return clients;
    }

    /// <summary>
    /// GET /api/mqtt-diagnostics/auth-events — returns recent MQTT auth evaluations.
    /// </summary>
    public async Task<IReadOnlyList<MqttAuthEvent>> GetAuthEventsAsync(string since = "1h")
    {
        // The window is escaped, so "1h" is sent as since=1h, and characters such as spaces or &
        // cannot break the query string.
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"/api/mqtt-diagnostics/auth-events?since={Uri.EscapeDataString(since)}");

        using var response = await _api.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new MqttDiagnosticsException(
                (int)response.StatusCode,
                $"Failed to get MQTT auth events: {response.StatusCode} {response.ReasonPhrase} - {body}");
        }

        var responseBody = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;
        var events = new List<MqttAuthEvent>();

        foreach (var item in root.EnumerateArray())
        {
            // Every auth-event field is required, so a missing one throws, and would_allow must be
            // a JSON boolean or GetBoolean throws.
            var timestamp = item.GetProperty("timestamp").GetString() ?? "";
            var deviceId = item.GetProperty("device_id").GetInt32();
            var deviceName = item.GetProperty("device_name").GetString() ?? "";
            var wouldAllow = item.GetProperty("would_allow").GetBoolean();
            var reason = item.GetProperty("reason").GetString() ?? "";
            var deviceType = item.GetProperty("device_type").GetString() ?? "";

            events.Add(new MqttAuthEvent(timestamp, deviceId, deviceName, wouldAllow, reason, deviceType));
        }

        return events;
    }
}
