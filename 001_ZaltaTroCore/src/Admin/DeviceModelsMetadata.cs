namespace ZaltaTro.Core.Admin;

/// <summary>
/// Customer-side view of a device model, parsed from <c>GET /api/device-models/</c>.
/// See <see cref="DeviceModelsClient.GetMyDeviceModelsAsync"/>.
/// </summary>
public record DeviceModelInfo(
    int Id,
    string ModelName,
    string Category,
    string Protocol,
    string Std,
    IReadOnlyList<string> Features,
    string ImageUrl,
    string DatasheetUrl,
    string FirmwarePageUrl,
    string? CreatedAt,
    string? UpdatedAt);

/// <summary>
/// Non-success response from the device-models endpoint.
/// Carries the HTTP status so the UI can show a status-specific message
/// (expired session, server error, etc.) cleanly.
/// </summary>
public class DeviceModelsException : Exception
{
    /// <summary>
    /// statusCode is the raw HTTP status, so callers can branch on values such as 401 versus 5xx.
    /// </summary>
    public DeviceModelsException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
