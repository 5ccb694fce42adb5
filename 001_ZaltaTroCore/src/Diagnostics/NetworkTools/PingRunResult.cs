namespace ZaltaTro.Core.Diagnostics.NetworkTools;

/// <summary>One echo of a ping run, numbered from 1.</summary>
public record PingSample(int Sequence, EchoProbeOutcome Outcome, string? RespondingAddress, long RoundtripMs);

/// <summary>
/// A ping run: every sample, the counts, and min/avg/max over the successful replies (0 when
/// there were none). ResolvedAddress is set when the target was a name.
/// </summary>
public record PingRunResult(
    string Target,
    string? ResolvedAddress,
    IReadOnlyList<PingSample> Samples,
    int Sent,
    int Received,
    double PacketLossPercent,
    long MinRoundtripMs,
    long AvgRoundtripMs,
    long MaxRoundtripMs);
