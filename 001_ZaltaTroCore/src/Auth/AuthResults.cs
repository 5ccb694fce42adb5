namespace ZaltaTro.Core.Auth;

/// <summary>
/// Outcome of a sign-in, refresh or service-token exchange: the JWT on success, otherwise the
/// server's (or a fallback) message and the classified reason.
/// </summary>
public record LoginResult(bool Success, string? JwtToken, string? ErrorMessage, LoginFailureReason Reason);

public record RegisterResult(bool Success, string? ErrorMessage);

public record ForgotPasswordResult(bool Success, string? ErrorMessage);

public record ResetPasswordResult(bool Success, string? ErrorMessage);

/// <summary>A created long-lived API token (raw_token), shown once by the server.</summary>
public record ApiTokenResult(bool Success, string? Token, string? ErrorMessage);

/// <summary>A started QR login session: its id, the QR image as a data URI and its lifetime.</summary>
public record QrLoginStartResult(bool Success, string? SessionId, string? QrImageDataUri, int ExpiresInSeconds, string? ErrorMessage);

/// <summary>The session status ("pending", "approved", "expired"...); LoginResult is set once approved.</summary>
public record QrLoginPollResult(string? Status, LoginResult? LoginResult);
