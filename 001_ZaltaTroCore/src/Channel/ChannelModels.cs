namespace ZaltaTro.Core.Channel;

/// <summary>
/// One partner pre-register request: the serials to pre-claim for the customer with
/// <see cref="CustomerEmail"/>. The security code may be empty.
/// </summary>
public record BulkPreClaimRequest(
    IReadOnlyList<string> SerialNumbers,
    string CustomerEmail,
    string SecurityCode = "");

/// <summary>
/// Outcome of switching to partner (sadmin) access: Success, or the reason it failed.
/// </summary>
public record SadminAuthenticationResult(bool Success, string? ErrorMessage = null);

/// <summary>
/// Raised when a channel-partner endpoint replies with a non-2xx status. StatusCode keeps the HTTP
/// code apart from the readable message.
/// </summary>
public class ChannelPartnerException : Exception
{
    public ChannelPartnerException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
