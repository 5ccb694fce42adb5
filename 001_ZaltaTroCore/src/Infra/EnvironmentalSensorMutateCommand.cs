namespace ZaltaTro.Core.Infra;

/// <summary>
/// Create request for an environmental sensor. <see cref="SiteId"/> is nullable — a sensor
/// may be created without a site assignment.
/// </summary>
public record EnvSensorCreate(
    string Name,
    string Ip,
    string Vendor,
    string SnmpCommunity,
    string MqttTopic,
    int? SiteId
);

/// <summary>
/// A sensor's id together with its reported status.
/// </summary>
public record EnvSensorReading(int SensorId, string Status);

/// <summary>
/// A non-2xx response from the server's environmental-sensor endpoints, carrying the
/// HTTP status code.
/// </summary>
public class EnvSensorException : Exception
{
    /// <summary>
    /// Keeps the raw HTTP status next to the message so callers can branch on the code, for example
    /// 404 or 409, without parsing text.
    /// </summary>
    public EnvSensorException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
