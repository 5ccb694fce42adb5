namespace ZaltaTro.Core.Diagnostics.NetworkTools;

/// <summary>
/// One echo probe's answer: who answered (null when nobody did) and after how long.
/// </summary>
public record EchoProbeReply(EchoProbeOutcome Outcome, string? RespondingAddress, long RoundtripMs);
