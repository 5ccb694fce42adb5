using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.Core.Recording;

/// <summary>
/// The worst-case storage requirement for a retention plan: <see cref="RequiredBytes"/>
/// bytes (<see cref="RequiredGb"/> GB) must be free so retention can hold every camera's
/// footage for the whole retention window, plus the per-camera share
/// (<see cref="PerCameraCapBytes"/>).
/// </summary>
/// <param name="RequiredGb">Total storage required across every camera, in GB (1 GB = 1,073,741,824 bytes).</param>
/// <param name="RequiredBytes">Total storage required across every camera, in bytes.</param>
/// <param name="PerCameraGb">Storage one camera needs for its own cap, in GB.</param>
/// <param name="PerCameraCapBytes">Storage one camera needs for its own cap, in bytes.</param>
/// <param name="HasInputs">False when any input was unusable (no cameras, or a zero bitrate/retention window/duty cycle, which contributes 0 bytes) so a caller can reject the plan instead of reporting a meaningless "hold 0 GB" recommendation.</param>
public record RetentionEstimate(double RequiredGb, long RequiredBytes, double PerCameraGb, long PerCameraCapBytes, bool HasInputs);

/// <summary>
/// A fit verdict: whether <see cref="RetentionEstimate.RequiredGb"/> fits within
/// <see cref="FreeGb"/>, and if not, by how many GB.
/// </summary>
public record RetentionFit(double RequiredGb, double FreeGb, bool Fits, double ShortfallGb, bool HasDisks);

/// <summary>
/// Sizes whole retention windows (days across cameras) against an NVR's free storage,
/// so a recording policy's storage cap can be provisioned with confidence.
///
/// <para>Given a retention window (days) across a whole camera set, it answers how many
/// bytes are needed, how long a retention the free space can hold, and whether that
/// window fits on the available disks.</para>
///
/// <para>Pure, dependency-free static methods. Days convert to seconds as a fixed
/// 86,400 seconds per day (a day is a fixed 24 hours, not a calendar day).</para>
///
/// <para>Storage convention: all GB values are binary gibibytes (1 GB = 1,073,741,824
/// bytes); the bitrate itself is decimal (1 Mbps = 1,000,000 bits per second).</para>
/// </summary>
public static class RetentionEstimator
{
    // Binary GB: 1 GB = 1,073,741,824 bytes.
    public const double BytesPerGb = 1_073_741_824d;

    // 1 Mbps = 1,000,000 bits per second (the bitrate itself is SI/decimal; only the
    // disk maths are binary).
    public const double BitsPerMbps = 1_000_000d;

    // One day is a fixed 24 hours (86,400 seconds), not a calendar-date calculation.
    private const double SecondsPerDay = 86_400d;

    /// <summary>
    /// Computes the storage required to hold <paramref name="cameraCount"/> cameras each
    /// retaining a recording of <paramref name="bitrateMbps"/> for
    /// <paramref name="retentionDays"/> days (scaled by an optional
    /// <paramref name="dutyCycle"/>), as how much in GB and how many bytes.
    /// </summary>
    /// <param name="bitrateMbps">The recording's actual bitrate in Mbps. Must be &gt;= 0; zero yields a zero estimate with <see cref="RetentionEstimate.HasInputs"/> false.</param>
    /// <param name="cameraCount">Number of cameras each retaining its own <paramref name="retentionDays"/> of footage. Must be &gt;= 0; zero yields a zero estimate with <see cref="RetentionEstimate.HasInputs"/> false.</param>
    /// <param name="retentionDays">Days of footage to retain per camera. Must be &gt;= 0; zero yields a zero estimate with <see cref="RetentionEstimate.HasInputs"/> false.</param>
    /// <param name="dutyCycle">Optional scale for motion-gated capture (recorded-seconds / wall-seconds); defaults to 1 (continuous 24/7 capture). Must be in [0, 1].</param>
    public static RetentionEstimate Estimate(double bitrateMbps, int cameraCount, double retentionDays, double dutyCycle = 1d)
    {
        if (bitrateMbps < 0)
            throw new ArgumentOutOfRangeException(nameof(bitrateMbps));

        if (cameraCount < 0)
            throw new ArgumentOutOfRangeException(nameof(cameraCount));

        if (retentionDays < 0)
            throw new ArgumentOutOfRangeException(nameof(retentionDays));

        if (dutyCycle is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(dutyCycle));

        // Zero inputs are accepted rather than thrown so the caller gets a zero estimate it can
        // reject through the flag.
        var hasInputs = bitrateMbps > 0 && cameraCount > 0 && retentionDays > 0 && dutyCycle > 0;

        // Example: 4 Mbps for 1 day at full duty is 4,000,000 / 8 * 86,400 = 43,200,000,000 bytes,
        // about 40.23 GB.
        var bytesPerCamera = bitrateMbps * BitsPerMbps / 8 * SecondsPerDay * retentionDays * dutyCycle;
        // Multiplication stays in double so a large camera count does not overflow before the
        // value is rounded to a long.
        var requiredBytes = bytesPerCamera * cameraCount;

        return new RetentionEstimate(
            requiredBytes / BytesPerGb,
            (long)Math.Round(requiredBytes, MidpointRounding.AwayFromZero),
            bytesPerCamera / BytesPerGb,
            (long)Math.Round(bytesPerCamera, MidpointRounding.AwayFromZero),
            hasInputs);
    }

    /// <summary>
    /// Computes the per-camera storage cap (in bytes) a single camera needs to retain
    /// <paramref name="retentionDays"/> days of footage at <paramref name="bitrateMbps"/> —
    /// i.e. the per-camera share of a retention window.
    /// </summary>
    public static long EstimatePerCameraCapBytes(double bitrateMbps, double retentionDays, double dutyCycle = 1d) =>
        Estimate(bitrateMbps, cameraCount: 1, retentionDays, dutyCycle).PerCameraCapBytes;

    /// <summary>
    /// Computes the longest steady-state retention window, in days, that
    /// <paramref name="freeGb"/> can hold across <paramref name="cameraCount"/>
    /// cameras each recording at <paramref name="bitrateMbps"/> (scaled by an
    /// optional <paramref name="dutyCycle"/>) — the inverse of <see
    /// cref="Estimate"/>, solving for the retention instead.
    ///
    /// <para>Returns <c>0</c> when there are no cameras or the combined write rate
    /// (<c>bitrateMbps * 1e6 / 8 * 86_400 * dutyCycle * cameraCount</c>) is zero.</para>
    /// </summary>
    /// <param name="freeGb">Free disk capacity in GB. Must be &gt;= 0.</param>
    public static double MaxRetentionDays(double freeGb, double bitrateMbps, int cameraCount, double dutyCycle = 1d)
    {
        if (freeGb < 0)
            throw new ArgumentOutOfRangeException(nameof(freeGb));

        if (bitrateMbps < 0)
            throw new ArgumentOutOfRangeException(nameof(bitrateMbps));

        if (cameraCount < 0)
            throw new ArgumentOutOfRangeException(nameof(cameraCount));

        if (dutyCycle is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(dutyCycle));

        var writeBytesPerDayAllCameras = bitrateMbps * BitsPerMbps / 8 * SecondsPerDay * dutyCycle * cameraCount;
        // Guards the division below; a zero rate would give infinity or NaN instead of a usable
        // day count.
        if (writeBytesPerDayAllCameras <= 0)
            return 0; // no cameras / no recorded footage generated — genuine unusable state.

        // Example: 100 GB free with one camera at 4 Mbps gives about 100 / 40.23, roughly 2.49
        // days.
        return freeGb * BytesPerGb / writeBytesPerDayAllCameras;
    }

    /// <summary>
    /// Compares <paramref name="estimate"/> against NVR disk free space, returning the
    /// verdict (whether it fits, and the shortfall in GB if not).
    ///
    /// <para>Failed (<c>"2"</c>) and Removed (<c>"3"</c>) disks are excluded from both
    /// the capacity sum and the verdict.</para>
    /// </summary>
    public static RetentionFit Fit(RetentionEstimate estimate, IEnumerable<NvrDisk> disks)
    {
        ArgumentNullException.ThrowIfNull(estimate);
        // A null disk list is treated as empty, which yields a not-fits verdict with HasDisks
        // false instead of throwing.
        var safeDisks = (disks ?? Array.Empty<NvrDisk>()).Where(d => d.Status != "2" && d.Status != "3").ToList();

        var freeGb = safeDisks.Sum(d => d.FreeGb);
        // With no usable disks the plan never fits, even when the required size is zero.
        var fits = safeDisks.Count > 0 && freeGb >= estimate.RequiredGb;
        // Shortfall is clamped at zero so a plan that fits reports no negative gap.
        return new RetentionFit(estimate.RequiredGb, freeGb, fits, Math.Max(0, estimate.RequiredGb - freeGb), safeDisks.Count > 0);
    }
}
