/*
 * Declares a single echo probe with an optional ttl, a timeout and cancellation, plus its outcome
 * kinds.
 */
namespace ZaltaTro.Core.Diagnostics.NetworkTools;

public enum EchoProbeOutcome
{
    Success,
    TimedOut,
    Unreachable,
    TtlExpired,
    Error
}

public interface IRawEchoProbe
{
    Task<EchoProbeReply> SendAsync(string target, int? ttl, int timeoutMs, CancellationToken ct);
}
