namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Per-camera outcome of one WHEP SDP exchange.
/// Carried per tile on
/// <see cref="WhepExchangeResult"/>: the render tier reports the outcome of
/// EACH camera's POST - ICE-response correlation is per-connection, so a
/// gateway that serves some cameras and not others is a normal steady state,
/// not one shared verdict. NOT <see cref="VideoWallSource"/> - that names the
/// FEED (live vs recording); this names one camera's exchange result.
/// </summary>
public enum WhepExchangeOutcome
{
    /// <summary>2xx answer - the answer SDP drove the track.</summary>
    Success = 0,

    /// <summary>Connect-level failure (refused/reset/timeout) - the gateway process is down. Triggers the one-shot surveillance self-heal rung.</summary>
    GatewayUnreachable = 1,

    /// <summary>4xx/5xx <c>{"ok":false}</c> - the gateway IS alive, this camera's exchange was refused. Per-camera; no self-heal.</summary>
    GatewayRejected = 2,
}
