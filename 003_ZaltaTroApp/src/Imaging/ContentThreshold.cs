using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Imaging;

/// <summary>
/// The detail threshold a snapshot's pixels are held to, with where it came from. Only a
/// calibrated threshold can verify content; an uncalibrated one still rejects a blank frame but
/// leaves real-looking content unverified.
/// </summary>
/// <param name="MinStdDev">Luma standard deviation below which a frame counts as having no picture.</param>
/// <param name="Source">Provenance of the threshold, shown beside an unverified result.</param>
/// <param name="IsCalibrated">Whether the threshold was measured for this kind of image source.</param>
/// <param name="NoContentMessage">What to tell the user when the frame has no picture; null for the default text.</param>
public sealed record ContentThreshold(double MinStdDev, string Source, bool IsCalibrated, string? NoContentMessage)
{
    /// <summary>The threshold set for VideoCMS camera frames (a uniform frame below the inspector's standard detail).</summary>
    public static ContentThreshold VideoCmsSpec { get; } =
        new(FrameContentInspector.MinStdDev, "VideoCMS frame specification", IsCalibrated: true, NoContentMessage: null);

    /// <summary>
    /// The default detail threshold applied to a source nobody has calibrated it for
    /// (<paramref name="purpose"/> names that source).
    /// </summary>
    public static ContentThreshold Uncalibrated(string purpose, string? noContentMessage = null) =>
        new(FrameContentInspector.MinStdDev, $"uncalibrated default ({purpose})", IsCalibrated: false, noContentMessage);
}
