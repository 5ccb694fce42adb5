namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Result of inspecting one decoded frame's brightness/detail content —
/// <see cref="FrameContentInspector.Inspect(ReadOnlySpan{byte},int)"/>.
/// </summary>
public sealed record FrameContentCheck(
    double MeanLuma,
    double StdDev,
    int SampleCount,
    bool HasContent);

/// <summary>
/// Pure brightness/detail inspection over one decoded frame's raw pixel bytes.
///
/// <para>Takes raw bytes, not a decoder-specific frame type; callers extract their own bytes
/// first.</para>
/// </summary>
public static class FrameContentInspector
{
    /// <summary>
    /// Below this per-pixel luma standard deviation, a frame's luma is close to uniform and the
    /// frame is reported as having no content.
    /// </summary>
    public const double MinStdDev = 5.0;

    /// <summary>
    /// Frame content check using the default <see cref="MinStdDev"/> threshold.
    /// </summary>
    public static FrameContentCheck Inspect(ReadOnlySpan<byte> pixels, int bytesPerPixel)
        => Inspect(pixels, bytesPerPixel, MinStdDev);

    /// <summary>
    /// Frame content check of <paramref name="pixels"/>, interpreted as interleaved
    /// <paramref name="bytesPerPixel"/>-byte pixels (BGR, optionally with an alpha/padding
    /// fourth byte — only the first three bytes of each pixel are read).
    /// <paramref name="minStdDev"/> lets a caller raise or lower the detail threshold below which
    /// the frame counts as having no content.
    /// </summary>
    public static FrameContentCheck Inspect(ReadOnlySpan<byte> pixels, int bytesPerPixel, double minStdDev)
    {
        // Fewer than three bytes per pixel cannot hold a B/G/R triple.
        if (bytesPerPixel < 3)
            throw new ArgumentOutOfRangeException(nameof(bytesPerPixel), bytesPerPixel,
                "Expected at least 3 bytes per pixel (BGR/RGB, optionally with an alpha byte).");

        // Trailing bytes that do not fill a whole pixel are ignored.
        int sampleCount = pixels.Length / bytesPerPixel;
        // A buffer shorter than one pixel reports no content instead of dividing by zero.
        if (sampleCount == 0)
            return new FrameContentCheck(MeanLuma: 0, StdDev: 0, SampleCount: 0, HasContent: false);

        double sum = 0;
        double sumSq = 0;
        // This loop visits exactly sampleCount pixels, matching the divisor used below.
        for (int i = 0; i + bytesPerPixel <= pixels.Length; i += bytesPerPixel)
        {
            // B, G, R order.
            double luma = pixels[i] * 0.114 + pixels[i + 1] * 0.587 + pixels[i + 2] * 0.299;
            sum += luma;
            sumSq += luma * luma;
        }

        double mean = sum / sampleCount;
        // Population variance, E[x^2] - E[x]^2 — clamped >= 0 to guard a floating-point rounding
        // negative before Sqrt so StdDev is never NaN.
        double variance = Math.Max(0.0, sumSq / sampleCount - mean * mean);
        double stdDev = Math.Sqrt(variance);

        // The threshold is inclusive: a frame with a standard deviation exactly equal to minStdDev
        // counts as having content. With a minStdDev of 0 or less, every non-empty frame passes.
        return new FrameContentCheck(MeanLuma: mean, StdDev: stdDev, SampleCount: sampleCount, HasContent: stdDev >= minStdDev);
    }
}
