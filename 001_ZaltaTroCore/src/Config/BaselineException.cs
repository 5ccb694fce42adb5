namespace ZaltaTro.Core.Config;

/// <summary>
/// Thrown when the server API returns a non-2xx response.
/// </summary>
public class BaselineException : Exception
{
    public BaselineException(int statusCode, string message) : base(message)
    {
        // Status code is kept apart from the message so callers can branch on it without parsing
        // text.
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
