using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace ZaltaTro.Core.Sync;

/// <summary>
/// Why this PC cannot be confirmed to reach its server -- each value implies a
/// different fix, so the banner must be able to say which one applies.
/// </summary>
public enum ConnectivityState
{
    /// <summary>The server answered and the API token was accepted.</summary>
    Online,

    /// <summary>The request timed out, or nothing refused it -- the server exists but is not answering, which is usually a firewall.</summary>
    TimedOut,

    /// <summary>The server answered with 5xx -- it is up, but operationally unwell, and nothing here is the user's network.</summary>
    ServerError,

    /// <summary>The server answered but the token was rejected.</summary>
    Unauthorized,

    /// <summary>This PC has no usable network interface at all.</summary>
    NetworkDown,

    /// <summary>No more specific cause could be established -- a blanket failure is treated as unreachable, since it is the safe direction to be wrong in.</summary>
    Unreachable,

    /// <summary>The probe was asked to stop before it could finish -- the app is shutting down. Carries no server verdict either way, so the banner must leave the last known state and next-step wording untouched.</summary>
    Cancelled,
}

/// <summary>
/// Pure mappings from raw transport outcomes to a <see cref="ConnectivityState"/>.
/// Kept free of any HttpClient so a firewall, DNS or wrong-port regression
/// can be caught by a unit test.
/// </summary>
public static class ConnectivityClassifier
{
    /// <summary>
    /// Any 2xx is Online; 401 and 403 both count as Unauthorized, 408 and 504 as TimedOut, other
    /// 5xx as ServerError, and everything else, such as 404, as Unreachable.
    /// </summary>
    public static ConnectivityState FromStatusCode(HttpStatusCode status)
    {
        var code = (int)status;
        if (code is >= 200 and < 300)
        {
            return ConnectivityState.Online;
        }

        return status switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => ConnectivityState.Unauthorized,
            HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout => ConnectivityState.TimedOut,
            _ when code is >= 500 and < 600 => ConnectivityState.ServerError,
            _ => ConnectivityState.Unreachable,
        };
    }

    /// <summary>
    /// A null exception is still classified, as Unreachable, so callers never need a separate null
    /// path.
    /// </summary>
    public static ConnectivityState FromException(Exception exception, CancellationToken callerToken = default)
    {
        if (exception is null)
        {
            return ConnectivityState.Unreachable;
        }

        // Flattening lets a SocketException buried inside HttpRequestException or
        // AggregateException decide the state.
        var exceptions = Unwrap(exception).ToList();

        // Only an actual OperationCanceledException can be a cancellation -- checked before
        // the generic timeout buckets below. It only counts as Cancelled when the caller's
        // own token asked for it; otherwise it is treated as a timeout.
        if (exceptions.OfType<OperationCanceledException>().Any())
        {
            // HttpClient timeouts also raise OperationCanceledException, so without the caller's
            // token being cancelled it is read as a timeout.
            return callerToken.IsCancellationRequested
                ? ConnectivityState.Cancelled
                : ConnectivityState.TimedOut;
        }

        if (exceptions.OfType<TimeoutException>().Any())
        {
            return ConnectivityState.TimedOut;
        }

        // Only the first socket error found, outermost first, decides the state.
        var socketException = exceptions.OfType<SocketException>().FirstOrDefault();
        if (socketException is not null)
        {
            return FromSocketError(socketException.SocketErrorCode);
        }

        var httpRequestException = exceptions.OfType<HttpRequestException>().FirstOrDefault();
        if (httpRequestException is not null)
        {
            // Every HttpRequestError currently maps to Unreachable.
            return httpRequestException.HttpRequestError switch
            {
                _ => ConnectivityState.Unreachable,
            };
        }

        return ConnectivityState.Unreachable;
    }

    private static ConnectivityState FromSocketError(SocketError error) => error switch
    {
        // Address, network and host routing failures are all reported as this PC having no network
        SocketError.AddressNotAvailable
            or SocketError.NetworkDown
            or SocketError.NetworkUnreachable
            or SocketError.NetworkReset
            or SocketError.HostDown
            or SocketError.HostUnreachable => ConnectivityState.NetworkDown,

        // WSAETIMEDOUT is what a firewall that DROPs SYNs instead of REJECTing produces --
        // there is no sender-side socket error for "blocked", only for "nobody answered in time"
        SocketError.TimedOut => ConnectivityState.TimedOut,

        _ => ConnectivityState.Unreachable,
    };

    /// <summary>
    /// Walks the InnerException chain outermost first, at most 16 levels per chain, expanding each
    /// AggregateException's inner exceptions recursively so cyclic or very deep chains still end.
    /// </summary>
    private static IEnumerable<Exception> Unwrap(Exception exception)
    {
        var seen = 0;
        for (var current = exception; current is not null && seen < 16; current = current.InnerException, seen++)
        {
            yield return current;
            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    foreach (var nested in Unwrap(inner))
                    {
                        yield return nested;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Last-resort wording per state -- a concrete message always beats a blank banner
    /// field when the server is the thing that cannot be reached.
    /// </summary>
    public static string? ShortLabelFallback(ConnectivityState state) => state switch
    {
        ConnectivityState.Online => null,
        ConnectivityState.Cancelled => null,
        ConnectivityState.Unauthorized => "Signed out",
        ConnectivityState.NetworkDown => "No network on this PC",
        ConnectivityState.TimedOut => "Server not answering",
        ConnectivityState.ServerError => "Server error",
        ConnectivityState.Unreachable => "Cannot reach the server",
        _ => "Cannot reach the server",
    };

    /// <summary>
    /// Returns null for Online and Cancelled so a cancelled probe leaves the existing wording in
    /// place.
    /// </summary>
    public static string? NextStepFallback(ConnectivityState state) => state switch
    {
        ConnectivityState.Online => null,
        ConnectivityState.Cancelled => null,
        ConnectivityState.Unauthorized => "Sign in again -- the server is reachable, your session is not valid. Nothing is wrong with the network.",
        ConnectivityState.NetworkDown => "This PC has no network connection. Check its cable, Wi-Fi or VPN. Nothing can be said about the server until this PC is back online.",
        ConnectivityState.TimedOut => "The server did not answer in time -- nothing refused the connection, so check for a firewall between this PC and the server, then retry.",
        ConnectivityState.ServerError => "The server answered with an error. This PC, its network and your sign-in are all fine -- report this rather than changing settings here.",
        ConnectivityState.Unreachable => "The server address did not answer. Check the server URL in Settings and that the FenvoRix service is running on it.",
        _ => "The server address did not answer. Check the server URL in Settings and that the FenvoRix service is running on it.",
    };

    /// <summary>
    /// Only Online counts as usable; Cancelled and every failure state read as offline.
    /// </summary>
    public static bool IsUsable(ConnectivityState state) => state == ConnectivityState.Online;
}
