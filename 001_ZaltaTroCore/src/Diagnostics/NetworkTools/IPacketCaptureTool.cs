/*
 * Declares a timed, cancellable capture into a directory, with an outcome enum that separates
 * needing elevation from other failure.
 */
namespace ZaltaTro.Core.Diagnostics.NetworkTools;

public enum PacketCaptureOutcome
{
    Completed,
    RequiresElevation,
    Failed
}

public interface IPacketCaptureTool
{
    Task<PacketCaptureResult> CaptureAsync(string destinationDirectory, TimeSpan duration, CancellationToken ct = default);
}
