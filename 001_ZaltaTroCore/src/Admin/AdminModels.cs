using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Admin;

/// <summary>v2.18.5: per-device MQTT TCP session row, derived from the
/// device registry joined against the broker's connected clients.</summary>
public record MqttClientStatus(
    int DeviceId,
    string DeviceName,
    string? MqttClientId,
    bool? Connected,
    string? ConnectedSince,
    string? SourceIp);

/// <summary>v2.18.5: most recent MQTT auth event for a single device,
/// in "would this authenticate?" terms.</summary>
public record MqttAuthEvent(
    string? Timestamp,
    int DeviceId,
    string? DeviceName,
    bool WouldAllow,
    string? Reason,
    string? DeviceType);

/// <summary>Raised when an admin MQTT-diagnostic endpoint returns a non-2xx status code.</summary>
public class MqttDiagnosticsException : Exception
{
    /// <summary>
    /// Carries the HTTP status alongside the readable message so callers can branch on codes such
    /// as 404 without parsing text.
    /// </summary>
    public MqttDiagnosticsException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    /// <summary>
    /// The raw numeric status, for example 403 or 500, as received from the non-2xx response.
    /// </summary>
    public int StatusCode { get; }
}
