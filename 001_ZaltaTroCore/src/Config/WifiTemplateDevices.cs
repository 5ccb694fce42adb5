namespace ZaltaTro.Core.Config;

/// <summary>
/// One AP a WiFi template is bound to. AppliedAt is null until the template has been applied;
/// ErrorMsg carries the last apply failure, if any.
/// </summary>
public record TemplateDeviceBinding(string Mac, bool IsApplied, DateTime? AppliedAt, string? ErrorMsg);

/// <summary>
/// The devices a WiFi template is currently applied to.
/// </summary>
public record TemplateDevicesResult(int TemplateId, IReadOnlyList<TemplateDeviceBinding> Devices);

/// <summary>
/// A non-success answer from the WiFi template endpoints, carrying the HTTP status code.
/// </summary>
public class WifiTemplateException : Exception
{
    public WifiTemplateException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
