using System;

namespace ZaltaTro.Core.Surveillance
{
    /// <summary>Rotation and corridor-mode state. Null = the camera did not report that setting.</summary>
    public record VideoRotationState(int? Rotate, bool? CorridorMode);

    /// <summary>One video-encode stream, as the camera reports it.</summary>
    public record VideoEncodeStream(
        int StreamId,
        int? EncType,
        int? KeyInterval,
        int? Bitrate,
        int? FrNumerator,
        int? FrDenominator,
        int? Width,
        int? Height)
    {
        /// <summary>
        /// The output frame rate — <c>num / denom</c>.
        /// </summary>
        public double? Fps =>
            FrNumerator is { } n && FrDenominator is { } d && d > 0
                ? (double)n / d
                : null;
    }

    /// <summary>
    /// A per-client load cap: at most this many output fps, and at most one keyframe
    /// (I-frame) this often. Either member may be null, but not both.
    /// </summary>
    public record VideoLoadProfile
    {
        /// <summary>
        /// An explicit constructor replaces the positional form so the rules below run on every
        /// construction; with-expressions copy without rerunning them.
        /// </summary>
        public VideoLoadProfile(int? MaxFps, int? KeyInterval)
        {
            // Both null would be a profile that changes nothing, so it is refused here.
            if (MaxFps is null && KeyInterval is null)
                throw new ArgumentException("A load profile needs MaxFps and/or KeyInterval.");
            // Zero or negative values are rejected rather than clamped; for example, MaxFps 0
            // throws instead of meaning "no frames".
            if (MaxFps is { } fps && fps < 1)
                throw new ArgumentOutOfRangeException(nameof(MaxFps), MaxFps, "MaxFps must be >= 1.");
            if (KeyInterval is { } gop && gop < 1)
                throw new ArgumentOutOfRangeException(nameof(KeyInterval), KeyInterval, "KeyInterval must be >= 1.");

            // Assigned only after every check passes, so a thrown constructor never leaves a
            // half-set profile.
            this.MaxFps = MaxFps;
            this.KeyInterval = KeyInterval;
        }

        /// <summary>Cap on the output frame rate, fps; null leaves the rate alone.</summary>
        public int? MaxFps { get; }

        /// <summary>Keyframe cadence, frames; null leaves the cadence alone.</summary>
        public int? KeyInterval { get; }
    }

    /// <summary>An HTTP-level failure from the camera, carrying the status code.</summary>
    public class CameraException : Exception
    {
        /// <summary>
        /// StatusCode holds whatever the caller passes; nothing here limits it to the HTTP range.
        /// </summary>
        public CameraException(int statusCode, string message) : base(message) => StatusCode = statusCode;
        public int StatusCode { get; }
    }
}
