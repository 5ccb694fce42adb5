using System.Threading;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Recording;

/// <summary>
/// Resolves an ffmpeg binary for the running host. Returns the absolute path of
/// a verified binary (env-var override, on-disk cache, or first successful
/// download); throws <see cref="FfmpegLocatorException"/> with a source-based
/// classification on failure.
/// </summary>
public interface IFfmpegLocator
{
    /// <summary>
    /// Throws FfmpegLocatorException on failure instead of returning null, so callers must catch
    /// it.
    /// </summary>
    Task<string> GetFfmpegPathAsync(CancellationToken cancellationToken = default);
}
