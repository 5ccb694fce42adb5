namespace ZaltaTro.Core.Admin;

/// <summary>
/// One device-model row the customer's license is allowed to talk to.
/// Matches a single entry inside the server's <c>{categories: [{devices: [...]}]}</c>
/// envelope.
/// </summary>
public record SupportedDeviceInfo(
    string Model,
    string Protocol,
    string Std,
    IReadOnlyList<string> Features);

/// <summary>
/// A logical bucket of supported devices (e.g. "Battery Meters", "Inverters").
/// </summary>
public record DeviceSupportCategory(
    string Key,
    string Label,
    string Icon,
    IReadOnlyList<SupportedDeviceInfo> Devices);

/// <summary>
/// What the customer's license permits them to send commands to.
/// Materialised from the <c>/api/support/devices</c> response; <c>Total</c>
/// and <c>V2Count</c> mirror the server's own counts.
/// </summary>
public record DeviceSupportMatrix(
    IReadOnlyList<DeviceSupportCategory> Categories,
    int Total,
    int V2Count);

/// <summary>
/// Non-success response from the device-support endpoint. Carries
/// the original HTTP status so the sidebar's login/retry logic can choose
/// whether to surface a "session expired" prompt vs a transient network message.
/// </summary>
public class DeviceSupportException : Exception
{
    /// <summary>
    /// message is already a readable fragment, either the server's detail or the wrapper fallback.
    /// </summary>
    public DeviceSupportException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
