using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Imaging;

/// <summary>The gate's ruling on one snapshot.</summary>
/// <param name="Verdict">What the pixels showed (or why they were not looked at).</param>
/// <param name="ContentVerified">True only when a calibrated threshold found real picture detail.</param>
/// <param name="ShouldDisplayImage">True when the image has picture detail and may be shown.</param>
/// <param name="Message">One line for the status bar saying what was found.</param>
/// <param name="Threshold">The threshold the pixels were held to.</param>
public sealed record SnapshotContentGateResult(
    SnapshotContentVerdict Verdict,
    bool ContentVerified,
    bool ShouldDisplayImage,
    string Message,
    ContentThreshold Threshold);

/// <summary>
/// Decides whether a captured image really carries a picture before it is shown or used as
/// evidence: undecodable bytes and uniform (blank, covered, no-signal) frames are never shown.
/// </summary>
public static class SnapshotContentGate
{
    /// <param name="bytes">The bytes as received.</param>
    /// <param name="pixels">Their decoded pixels (<see cref="WpfFrameDecoder.PixelsOf"/>), null when decoding failed.</param>
    /// <param name="threshold">The detail threshold to apply.</param>
    /// <param name="subject">What the image is, for the message (e.g. "Camera 12 snapshot").</param>
    public static SnapshotContentGateResult Inspect(byte[]? bytes, DecodedFrame? pixels, ContentThreshold threshold, string subject)
    {
        if (bytes is null || bytes.Length == 0)
        {
            return new SnapshotContentGateResult(SnapshotContentVerdict.NotInspected, false, false,
                $"{subject}: no image data was received.", threshold);
        }

        if (pixels is null)
        {
            return new SnapshotContentGateResult(SnapshotContentVerdict.Undecodable, false, false,
                $"{subject} could not be decoded as an image ({bytes.Length} bytes received).", threshold);
        }

        FrameContentCheck check = FrameContentInspector.Inspect(pixels.Pixels, pixels.BytesPerPixel, threshold.MinStdDev);
        if (!check.HasContent)
        {
            return new SnapshotContentGateResult(SnapshotContentVerdict.NoContent, false, false,
                threshold.NoContentMessage
                    ?? $"{subject} carried no picture: the frame is uniform (detail {check.StdDev:F1}, needs {threshold.MinStdDev:F1}) -- the camera may be covered, dark or without signal.",
                threshold);
        }

        return threshold.IsCalibrated
            ? new SnapshotContentGateResult(SnapshotContentVerdict.Shown, true, true,
                $"{subject}: picture content verified.", threshold)
            : new SnapshotContentGateResult(SnapshotContentVerdict.Shown, false, true,
                $"{subject} shows picture detail, but its threshold is not calibrated for this source, so the content is unverified.", threshold);
    }
}
