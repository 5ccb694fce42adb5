namespace ZaltaTro.Core.Diagnostics.NetworkTools;

/// <summary>
/// Outcome of a capture: the trace file written (when Completed) and a line for the user.
/// </summary>
public record PacketCaptureResult(PacketCaptureOutcome Outcome, string? FilePath, string Detail);
