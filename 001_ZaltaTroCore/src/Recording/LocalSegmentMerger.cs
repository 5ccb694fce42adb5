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

/// <summary>
/// Joins local recording segments into one file with ffmpeg. Each segment is probed first; when
/// all share codec, size and audio presence they are joined by the concat demuxer without
/// re-encoding (<see cref="LocalSegmentMergeStrategy.ConcatDemuxerCopy"/>), otherwise they are
/// scaled to the first segment's size and re-encoded through the concat filter
/// (<see cref="LocalSegmentMergeStrategy.FilterComplexReencode"/>).
/// </summary>
public static class LocalSegmentMerger
{
    private static readonly System.Text.RegularExpressions.Regex VideoStream =
        new(@"Stream #\S+.*?: Video: (\w+).*?, (\d{2,5})x(\d{2,5})");

    /// <summary>
    /// The segments that still exist, once each, in recording order: by the start time their
    /// names carry, then by name.
    /// </summary>
    public static IReadOnlyList<string> OrderSegments(IEnumerable<string> segmentPaths) =>
        segmentPaths
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => EventRetentionPlanner.TryParseSegmentStartUtc(p, out var start) ? start : DateTime.MaxValue)
            .ThenBy(p => Path.GetFileName(p), StringComparer.Ordinal)
            .ToList();

    /// <summary>"{first segment's name}_merged.mp4".</summary>
    public static string SuggestOutputFileName(IReadOnlyList<string> orderedSegments) =>
        (orderedSegments.Count == 0 ? "recording" : Path.GetFileNameWithoutExtension(orderedSegments[0])) + "_merged.mp4";

    /// <summary>
    /// Merges <paramref name="orderedSegments"/> into <paramref name="outputPath"/>. Progress
    /// counts one phase per probed segment and one for the merge.
    /// </summary>
    /// <exception cref="LocalSegmentMergeException">Fewer than two segments, a segment without video, or ffmpeg failed.</exception>
    public static async Task<LocalSegmentMergeResult> MergeAsync(
        IReadOnlyList<string> orderedSegments,
        string outputPath,
        IFfmpegLocator ffmpegLocator,
        Surveillance.IClipFfmpegRunner runner,
        IProgress<(int Phase, int Total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (orderedSegments.Count < 2)
        {
            throw new LocalSegmentMergeException("At least two segments are needed for a merge.");
        }

        var ffmpegPath = await ffmpegLocator.GetFfmpegPathAsync(cancellationToken);
        var total = orderedSegments.Count + 1;
        var probes = new List<LocalSegmentProbe>();
        foreach (var segment in orderedSegments)
        {
            // Without an output ffmpeg only describes the input (and exits non-zero).
            var described = await runner.RunAsync(ffmpegPath, $"-hide_banner -i {Quote(segment)}", cancellationToken);
            var match = VideoStream.Match(described.StdErrTail);
            if (!match.Success)
            {
                throw new LocalSegmentMergeException($"'{Path.GetFileName(segment)}' has no readable video stream.");
            }
            probes.Add(new LocalSegmentProbe(segment, match.Groups[1].Value, int.Parse(match.Groups[2].Value),
                int.Parse(match.Groups[3].Value), described.StdErrTail.Contains(": Audio: ", StringComparison.Ordinal)));
            progress?.Report((probes.Count, total));
        }

        var first = probes[0];
        var uniform = probes.All(p => p.VideoCodec == first.VideoCodec && p.Width == first.Width
                                      && p.Height == first.Height && p.HasAudio == first.HasAudio);
        var strategy = uniform ? LocalSegmentMergeStrategy.ConcatDemuxerCopy : LocalSegmentMergeStrategy.FilterComplexReencode;
        var listFile = Path.Combine(Path.GetTempPath(), $"segment-merge-{Guid.NewGuid():N}.txt");
        try
        {
            string arguments;
            if (uniform)
            {
                // The concat demuxer reads a list of files; a quote in a path is closed, escaped and reopened.
                await File.WriteAllLinesAsync(listFile,
                    orderedSegments.Select(p => $"file '{Path.GetFullPath(p).Replace("'", @"'\''")}'"), cancellationToken);
                arguments = $"-y -hide_banner -f concat -safe 0 -i {Quote(listFile)} -c copy {Quote(outputPath)}";
            }
            else
            {
                var withAudio = probes.All(p => p.HasAudio);
                var inputs = string.Join(' ', orderedSegments.Select(p => "-i " + Quote(p)));
                var scaled = string.Join(';', probes.Select((_, i) =>
                    $"[{i}:v]scale={first.Width}:{first.Height},setsar=1[v{i}]"));
                var joined = string.Concat(probes.Select((_, i) => withAudio ? $"[v{i}][{i}:a]" : $"[v{i}]"));
                var filter = $"{scaled};{joined}concat=n={probes.Count}:v=1:a={(withAudio ? 1 : 0)}[v]{(withAudio ? "[a]" : "")}";
                // H.264 by codec name, so ffmpeg takes whichever H.264 encoder its build has
                // (libopenh264 in the LGPL build that FfmpegDownloader fetches).
                arguments = $"-y -hide_banner {inputs} -filter_complex \"{filter}\" -map \"[v]\"" +
                            (withAudio ? " -map \"[a]\" -c:a aac" : "") +
                            $" -c:v h264 {Quote(outputPath)}";
            }

            var result = await runner.RunAsync(ffmpegPath, arguments, cancellationToken);
            var written = new FileInfo(outputPath);
            if (result.ExitCode != 0 || !written.Exists || written.Length == 0)
            {
                throw new LocalSegmentMergeException($"ffmpeg could not merge the segments (exit {result.ExitCode}): {result.StdErrTail}");
            }
        }
        finally
        {
            File.Delete(listFile);
        }

        progress?.Report((total, total));
        return new LocalSegmentMergeResult(outputPath, strategy, orderedSegments.Count);
    }

    private static string Quote(string path) => "\"" + path.Replace("\"", "\\\"") + "\"";
}
