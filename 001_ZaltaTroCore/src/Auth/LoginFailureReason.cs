namespace ZaltaTro.Core.Auth;

/// <summary>
/// None means success; Other covers any failure not classified.
/// </summary>
public enum LoginFailureReason
{
    None,
    AuthRejected,
    NetworkUnavailable,
    Timeout,
    Other,
}
