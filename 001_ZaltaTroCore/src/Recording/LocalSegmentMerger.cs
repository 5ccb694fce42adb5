namespace ZaltaTro.Core.Recording;

/// <summary>
/// Thrown when a set of local segments cannot be merged into a single file.
/// </summary>
public class LocalSegmentMergeException : Exception
{
    public LocalSegmentMergeException(string message) : base(message)
    {
    }
}

/// <summary>
/// What a single segment's probe found, used when planning a merge.
/// </summary>
/// <param name="Path">The segment file this probe was taken from.</param>
/// <param name="VideoCodec">The probed video stream's codec name (e.g. `hevc`, `h264`).</param>
/// <param name="Width">Probed video stream width, in pixels.</param>
/// <param name="Height">Probed video stream height, in pixels.</param>
/// <param name="HasAudio">Whether this segment carries any audio stream.</param>
public readonly record struct LocalSegmentProbe(string Path, string VideoCodec, int Width, int Height, bool HasAudio);

/// <summary>
/// What a segment merge produced.
/// </summary>
/// <param name="OutputPath">The merged single-file output path the caller supplied.</param>
/// <param name="Strategy">Which merge path was taken — see <see cref="LocalSegmentMergeStrategy"/>.</param>
/// <param name="SegmentCount">How many input segments were merged into a single file.</param>
public readonly record struct LocalSegmentMergeResult(string OutputPath, LocalSegmentMergeStrategy Strategy, int SegmentCount);
