namespace ZaltaTro.Core.CameraHealth;

/// <summary>
/// One camera's current health as the core reports it: degraded or healthy, and for a degraded
/// camera its latest alert and how many alerts it raised in the last 24 hours. Absent values
/// are null (the core omits unset optional properties).
/// </summary>
public record CameraHealthEntry(
    int Id,
    string Name,
    string? Ip,
    bool IsDegraded,
    string? LastAlertMessage,
    string? LastAlertAt,
    int AlertCount24h);

/// <summary>
/// A non-success answer from the camera health endpoint; StatusCode holds the HTTP status.
/// </summary>
public class CameraHealthException : Exception
{
    public CameraHealthException(int statusCode, string message) : base(message) => StatusCode = statusCode;

    public int StatusCode { get; }
}
