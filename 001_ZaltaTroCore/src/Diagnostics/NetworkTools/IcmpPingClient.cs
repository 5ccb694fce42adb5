using System.Net;

namespace ZaltaTro.Core.Diagnostics.NetworkTools;

/// <summary>
/// <see cref="IIcmpPingClient"/>: sends the echoes one after another through an
/// <see cref="IRawEchoProbe"/> and sums them up.
/// </summary>
public sealed class IcmpPingClient : IIcmpPingClient
{
    private readonly IRawEchoProbe _probe;

    public IcmpPingClient()
        : this(new SystemEchoProbe())
    { }

    public IcmpPingClient(IRawEchoProbe probe)
    {
        _probe = probe;
    }

    public async Task<PingRunResult> RunAsync(string target, int count = 4, int timeoutMs = 1000, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(target))
            throw new ArgumentException("Target host/IP must not be empty.", nameof(target));
        if (count <= 0)
            throw new ArgumentOutOfRangeException(nameof(count), count, "Echo count must be positive.");

        List<PingSample> samples = [];
        for (int sequence = 1; sequence <= count; sequence++)
        {
            ct.ThrowIfCancellationRequested();
            EchoProbeReply reply = await _probe.SendAsync(target, null, timeoutMs, ct);
            samples.Add(new PingSample(sequence, reply.Outcome, reply.RespondingAddress, reply.RoundtripMs));
        }

        var replies = samples.Where(s => s.Outcome == EchoProbeOutcome.Success).ToList();
        int received = replies.Count;
        double loss = (count - received) * 100.0 / count;
        long min = received == 0 ? 0 : replies.Min(s => s.RoundtripMs);
        long max = received == 0 ? 0 : replies.Max(s => s.RoundtripMs);
        long avg = received == 0 ? 0 : (long)Math.Round(replies.Average(s => s.RoundtripMs));

        // A target given by name reports the address that answered it.
        string? resolved = IPAddress.TryParse(target, out _)
            ? null
            : replies.Select(s => s.RespondingAddress).FirstOrDefault(a => a is not null);

        return new PingRunResult(target, resolved, samples, count, received, loss, min, avg, max);
    }
}
