using System;

namespace ZaltaTro.Core.Admin;

/// <summary>
/// A WhatsApp link token issued by the server.
/// </summary>
/// <param name="Token">Link token.</param>
/// <param name="WaLink">wa.me deep-link URL.</param>
/// <param name="Message">Pre-filled message string.</param>
/// <param name="QrBase64">Base64-encoded QR image.</param>
/// <param name="ExpiresAt">Token expiry time.</param>
public record WhatsAppLinkToken(
    string Token,
    string WaLink,
    string Message,
    string QrBase64,
    DateTimeOffset ExpiresAt
);

/// <summary>
/// Status of a WhatsApp link token.
/// </summary>
/// <param name="Status">Token status.</param>
/// <param name="PhoneE164">The linked WhatsApp number, if any.</param>
/// <param name="ExpiresAt">Token expiry time, if any.</param>
/// <param name="ConfirmedAt">Confirmation time, if any.</param>
public record WhatsAppLinkStatus(
    string Status,
    string? PhoneE164,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? ConfirmedAt
);

/// <summary>
/// Exception thrown when the WhatsApp link API returns a non-success response.
/// </summary>
public class WhatsAppLinkException : Exception
{
    /// <summary>
    /// HTTP status code of the failed response, kept so callers can branch on it apart from the
    /// message text.
    /// </summary>
    public int StatusCode { get; }

    /// <summary>
    /// The status code is stored as given; nothing here checks that it is a failure code.
    /// </summary>
    public WhatsAppLinkException(int statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }
}
