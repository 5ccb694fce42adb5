namespace ZaltaTro.Core.Surveillance;

/// <summary>Live-view wire encoding (<c>?stream=</c>). Omit the parameter to use the gateway's server-side default.</summary>
public enum LiveStreamKind
{
    /// <summary>Main / full stream.</summary>
    Main,

    /// <summary>Sub / lighter stream.</summary>
    Sub,
}

/// <summary>Result of starting a live view. <see cref="Stream"/> is the actual rung; <see cref="StreamRequested"/> is what was asked; <see cref="StreamFallback"/> tells you whether they differ.</summary>
public record LiveViewStartResult(
    bool Success,
    int DeviceId,
    string HlsUrl,
    string? Message,
    string? Stream = null,
    string? StreamRequested = null,
    bool StreamFallback = false);

/// <summary>The gateway-supplied WHEP handshake triple: the feed URL, the gateway's own
/// <c>Authorization</c> header (used VERBATIM), and a JSON array of ICE server objects.
/// Never rebuilt client-side.</summary>
public record WhepSession(string WhepUrl, string AuthHeader, string IceServersJson)
{
    /// <summary>A redaction-safe render of the feed URL — just <c>host</c> or <c>host:port</c>,
    /// never the path or query string, for human-facing diagnostics.</summary>
    public string GatewayHost => DescribeHost(WhepUrl);

    // Internal (not private) so other helpers redact a supplied WHEP URL the SAME way the
    // client does, rather than re-implementing it.
    internal static string DescribeHost(string whepUrl)
    {
        if (Uri.TryCreate(whepUrl, UriKind.Absolute, out var parsed))
        {
            // Carry the port through when it is not the scheme's default.
            return parsed.IsDefaultPort ? parsed.Host : $"{parsed.Host}:{parsed.Port}";
        }
        // Non-absolute text is returned as it stands. Only blank input gets the placeholder.
        return string.IsNullOrWhiteSpace(whepUrl) ? "(unknown gateway)" : whepUrl;
    }
}

/// <summary>
/// Raised by start and stop when the gateway returns a non-success status. StatusCode holds that
/// HTTP status.
/// </summary>
public class LiveViewException : Exception
{
    public int StatusCode { get; }
    public LiveViewException(int statusCode, string message) : base(message) { StatusCode = statusCode; }
}
