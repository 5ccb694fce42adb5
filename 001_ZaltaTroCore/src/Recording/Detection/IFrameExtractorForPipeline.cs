/*
 * Extracts frames at a frames-per-second rate into an output directory, from a segment file or an
 * RTSP stream sampled for sampleDuration.
 */
namespace ZaltaTro.Core.Recording.Detection;

public interface IFrameExtractorForPipeline
{
    Task<IReadOnlyList<string>> ExtractFramesAsync(string segmentFilePath, string outputDirectory, double framesPerSecond, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> ExtractFramesFromLiveStreamAsync(string rtspUrl, string outputDirectory, double framesPerSecond, TimeSpan sampleDuration, CancellationToken cancellationToken = default);
}
