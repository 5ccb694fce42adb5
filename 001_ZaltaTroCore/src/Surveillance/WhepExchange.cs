using System.Net.Http;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Pure classifier of the gateway's WHEP answer. The network call
/// (<see cref="WhepProxyService"/>) folds a <see cref="HttpResponseMessage"/> into one
/// of these; the WebView2 is the browser-trust port the cert makes valid, and this is
/// the answer it receives — so the success/rejection/unreachable split is what must not
/// regress, and it is decidable here without a socket.
/// </summary>
public enum WhepExchangeOutcome
{
    /// <summary>The camera answered; <see cref="WhepExchangeResult.AnswerSdp"/> is its SDP.</summary>
    Success,

    /// <summary>MediaMTX answered but refused the path (disabled/unknown camera, codec,
    /// maxReaders, or requireCredential) — carries the status and body.</summary>
    GatewayRejected,

    /// <summary>The gateway host is not listening (stopped, blocked, or no VPN) — the stable
    /// "play unavailable" signal.</summary>
    GatewayUnreachable,
}

/// <summary>
/// The outcome of brokering one WHEP offer: the WebView2 receives the answer bytes
/// (<see cref="AnswerSdp"/>) and owns <c>setRemoteDescription</c> — it never calls
/// <c>fetch</c>. Pure and value-typed so the shell ↔ core shape is fixed and testable.
/// </summary>
public record WhepExchangeResult(
    WhepExchangeOutcome Outcome,
    string GatewayHost,
    string? AnswerSdp = null,
    int StatusCode = 0,
    string? Detail = null)
{
    /// <summary>
    /// Success depends only on the outcome; a rejected result can still carry a nonzero status
    /// code, so callers must not test StatusCode instead.
    /// </summary>
    public bool IsSuccess => Outcome == WhepExchangeOutcome.Success;

    /// <summary>
    /// Success always records status 200, and the answer SDP is set only here, so only successful
    /// results carry one.
    /// </summary>
    public static WhepExchangeResult Ok(string host, string answerSdp) =>
        new(WhepExchangeOutcome.Success, host, AnswerSdp: answerSdp, StatusCode: 200);

    /// <summary>
    /// Unreachable leaves StatusCode at 0, since no gateway answered and no HTTP status exists to
    /// report.
    /// </summary>
    public static WhepExchangeResult Unreachable(string host, string detail) =>
        new(WhepExchangeOutcome.GatewayUnreachable, host, Detail: detail);

    /// <summary>
    /// Rejected keeps the gateway's status and body, so the page can show why the path was refused.
    /// </summary>
    public static WhepExchangeResult Rejected(string host, int statusCode, string detail) =>
        new(WhepExchangeOutcome.GatewayRejected, host, StatusCode: statusCode, Detail: detail);
}
