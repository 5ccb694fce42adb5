/*
 * Traces the route to a host by sending one echo probe per TTL, starting at 1 and rising until
 * maxHops. Each reply becomes a TracerouteHop. A Success reply ends the run as reached. An
 * Unreachable reply ends it as not reached. Any other outcome moves on to the next TTL. The probe
 * is injected, and the parameterless constructor uses SystemEchoProbe.
 */
namespace ZaltaTro.Core.Diagnostics.NetworkTools;

public sealed class TracerouteClient : ITracerouteClient
{
    private readonly IRawEchoProbe _probe;

    public TracerouteClient()
        : this(new SystemEchoProbe())
    { }

    public TracerouteClient(IRawEchoProbe probe)
    {
        _probe = probe;
    }

    public async Task<TracerouteRunResult> RunAsync(
        string target,
        int maxHops = 30,
        int timeoutMs = 1000,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(target))
            throw new ArgumentException("Target host/IP must not be empty.", nameof(target));
        if (maxHops <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxHops), maxHops, "Max hop count must be positive.");

        List<TracerouteHop> hops = [];
        int ttl = 1;
        while (ttl <= maxHops)
        {
            ct.ThrowIfCancellationRequested();
            EchoProbeReply reply = await _probe.SendAsync(target, ttl, timeoutMs, ct);

            // A timed-out hop records a null round trip, whatever value the probe put in
            // RoundtripMs.
            long? roundtrip = reply.Outcome == EchoProbeOutcome.TimedOut ? null : reply.RoundtripMs;
            hops.Add(new TracerouteHop(ttl, reply.RespondingAddress, roundtrip, reply.Outcome));

            // Only Success sets reached. Unreachable falls through to the second check and stops
            // without reaching the target. For example, Unreachable at TTL 3 returns hops 1–3 with
            // Reached false.
            if (ShouldStop(reply.Outcome, out bool reached) && reached)
                return new TracerouteRunResult(target, Reached: true, hops);
            if (ShouldStop(reply.Outcome, out _))
                break;

            ttl++;
        }

        // Reached here either after an Unreachable reply or when every TTL up to maxHops was tried
        // without a Success.
        return new TracerouteRunResult(target, Reached: false, hops);
    }

    /// <summary>
    /// Returns true for Success or Unreachable, the outcomes that end a trace. The out value tells
    /// these two apart.
    /// </summary>
    public static bool ShouldStop(EchoProbeOutcome outcome, out bool reached)
    {
        reached = outcome == EchoProbeOutcome.Success;
        return outcome is EchoProbeOutcome.Success or EchoProbeOutcome.Unreachable;
    }
}
