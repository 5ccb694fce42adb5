namespace ZaltaTro.Core.Adoption;

/// <summary>Result of a single device claim -- success/failure, the assigned
/// device id and ZTP state echoed back, or an error.</summary>
/// <param name="Success">Whether the server created the device claim.</param>
/// <param name="DeviceId">The server's assigned device id (when present).</param>
/// <param name="ZtpStatus">The device's ZTP state as reported by the server.</param>
/// <param name="ErrorMessage">A server-supplied error string when the call failed.</param>
/// <param name="StatusCode">The HTTP status code the server responded with, when known.</param>
public record DeviceClaimResult(
    bool Success,
    string? DeviceId,
    string? ZtpStatus,
    string? ErrorMessage,
    int? StatusCode = null
);
