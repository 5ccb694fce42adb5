using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Portal;

/// <summary>
/// Branding returned by GET /api/reseller/portal/branding.
/// </summary>
public record PortalBranding(
    string? CompanyName,
    string? LogoUrl,
    string? PrimaryColor,
    string? FaviconUrl);

/// <summary>
/// Thrown by every ResellerPortalClient method when the response isn't a
/// 2xx. The HTTP status code is preserved on a `StatusCode` property so
/// callers can branch on specific failures
/// (503 = no PAC mapping → portalDegraded; 401/403 → AuthRequired;
/// other 4xx with a server `detail` → keep the server's message so sales
/// reps see "your quote exceeds your reseller cap", not a generic toast).
/// </summary>
public class ResellerPortalException : Exception
{
    /// <summary>
    /// This is the raw numeric status, such as 503 or 401, for callers to branch on.
    /// </summary>
    public int StatusCode { get; }

    /// <summary>
    /// The message is the text callers show, and the status code travels separately from it.
    /// </summary>
    public ResellerPortalException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}
