namespace ZaltaTro.Core.Sync;

/// <summary>
/// The operator-facing state of the server connection, classified from an
/// HTTP exchange (see <see cref="ZaltaTro.Core.Diagnostics.ConnectivityProbe.Classify"/>).
/// </summary>
/// <remarks>
/// Distinct states carry distinct operator guidance — the Unreachable
/// "server not running?" hint must never be the answer to a correct base
/// address with a stale token or a transient 5xx.
/// </remarks>
public enum ConnectivityState
{
    /// <summary>A response was returned — the server spoke HTTP.</summary>
    Online,

    /// <summary>The server answered 401/403 — the address is right, the token is stale.</summary>
    Unauthorized,

    /// <summary>The host could not be reached at all (DNS failure or refused connection) — the "server not running?" case.</summary>
    Unreachable,

    /// <summary>The machine itself has no network (<c>NetworkInterface.Down</c> / <c>Offline</c>) — distinct from the server being unreachable.</summary>
    NetworkDown,

    /// <summary>A per-request transport timeout (distinct from operator cancellation).</summary>
    TimedOut,

    /// <summary>Any other reachable-but-broken response (5xx, proxy 4xx) — the server likely answered and failed internally, not that it is down.</summary>
    ServerError,

    /// <summary>The operator cancelled the read (a cancel request) — not the server's fault.</summary>
    Cancelled,
}
