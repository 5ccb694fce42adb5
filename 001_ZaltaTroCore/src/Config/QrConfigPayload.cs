/*
 * Defines the device-id and config-text payload read from a QR code, the exceptions for malformed
 * payloads and failed imports, and the parser that validates raw QR JSON into a payload.
 */
using System;
using System.Text.Json;

namespace ZaltaTro.Core.Config;

public record QrConfigPayload(int DeviceId, string ConfigText);

public sealed class QrConfigPayloadException : Exception
{
    public QrConfigPayloadException(string message) : base(message)
    {
    }
}

public sealed class QrConfigImportException : Exception
{
    public QrConfigImportException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

public static class QrConfigPayloadParser
{
    /// <summary>
    /// Requires a JSON object whose device_id is a number that fits in Int32 and is above zero,
    /// plus a string config_text; for example a device_id of 0 or 1.5 is rejected.
    /// </summary>
    public static QrConfigPayload Parse(string json)
    {
        try
        {
            var root = JsonDocument.Parse(json).RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("device_id", out var deviceIdElement)
                || deviceIdElement.ValueKind != JsonValueKind.Number
                || !deviceIdElement.TryGetInt32(out var deviceId)
                || deviceId <= 0
                || !root.TryGetProperty("config_text", out var configElement)
                || configElement.ValueKind != JsonValueKind.String)
            {
                throw new QrConfigPayloadException("QR payload must be JSON with a positive device_id and a config_text string.");
            }

            return new QrConfigPayload(deviceId, configElement.GetString() ?? string.Empty);
        }
        catch (JsonException)
        {
            // JSON syntax errors are reported through the same exception type as schema failures,
            // with their own message.
            throw new QrConfigPayloadException("QR payload is not valid JSON.");
        }
    }
}
