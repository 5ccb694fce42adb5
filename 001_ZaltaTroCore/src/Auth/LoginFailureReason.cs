namespace ZaltaTro.Core.Auth;

/// <summary>
/// None means success; Other covers any failure not classified.
/// </summary>
public enum LoginFailureReason
{
    None,
    /// <summary>The server refused the credentials or the token (401); a stored token is no longer valid.</summary>
    InvalidCredentials,
    NetworkUnavailable,
    Timeout,
    /// <summary>The server answered with another non-success status (403, 5xx...).</summary>
    ServerError,
    Other,
}
