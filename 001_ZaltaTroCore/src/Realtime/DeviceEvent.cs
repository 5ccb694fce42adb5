using System.Text.Json;

namespace ZaltaTro.Core.Realtime;

/// <summary>
/// Event shape: <c>{"type": "...", "version": 1, "payload": {...}}</c>.
///
/// EventType is the value from the "type" field (e.g. "DeviceOnline", "DeviceHealthCheck");
/// DeviceId/Mac are best-effort extractions from the payload since the shape varies by type;
/// DeviceName reads the payload "name" property.
/// </summary>
public record DeviceEvent(string EventType, string? DeviceId, string? Mac, JsonElement Payload, string? DeviceName = null);
