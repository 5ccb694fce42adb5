namespace ZaltaTro.Core.Portal;

/// <summary>
/// Raised when a portal configuration request fails; carries the HTTP status code.
/// </summary>
public class PortalConfigException : Exception
{
    /// <summary>
    /// Status code is kept apart from the message so callers can branch on it without parsing the
    /// text.
    /// </summary>
    public PortalConfigException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
