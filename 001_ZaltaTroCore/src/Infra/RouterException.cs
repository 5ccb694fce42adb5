namespace ZaltaTro.Core.Infra;

/// <summary>
/// Thrown when the host returns a router-management error.
/// <see cref="StatusCode"/> carries the HTTP status code of the failure.
/// </summary>
public class RouterException : Exception
{
    /// <summary>
    /// The status code is kept so callers can tell failure kinds apart without parsing the message.
    /// </summary>
    public RouterException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
