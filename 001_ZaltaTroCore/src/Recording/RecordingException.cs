namespace ZaltaTro.Core.Recording;

/// <summary>
/// Raised when an FenvoRix recording API call fails (bad request, unauthorized,
/// forbidden, not found, server error). Carries the HTTP status and the
/// FenvoRix error message so the GUI/headless layers can render it.
/// </summary>
public class RecordingException : Exception
{
    /// <summary>
    /// statusCode is the raw HTTP status, so callers can branch on 401, 404 and so on without
    /// parsing the message.
    /// </summary>
    public RecordingException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
