namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Runs an ffmpeg clip-export invocation and reports which of its two
/// attempts ended with the time-bound actually enforced (see
/// <see cref="ClipFfmpegRunResult.EnforcedAttempt"/>).
/// </summary>
public interface IClipFfmpegRunner
{
    /// <summary>
    /// Callers inspect EnforcedAttempt to learn whether the time bound held.
    /// </summary>
    Task<ClipFfmpegRunResult> RunAsync(
        string ffmpegPath,
        string arguments,
        CancellationToken cancellationToken = default);
}
