using System.Diagnostics;
using System.Globalization;
using System.IO;
using ZaltaTro.Core.Recording;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Thrown when a clip video export cannot proceed (e.g. no playable URL could be resolved for any
/// part of the clip, so there is nothing to stitch).
/// </summary>
public class ClipVideoExportException : Exception
{
    public ClipVideoExportException(string message) : base(message) { }
}

/// <summary>
/// Result of running one <c>ffmpeg</c> invocation.
/// </summary>
public readonly record struct ClipFfmpegRunResult(int ExitCode, string StdErrTail);

/// <summary>
/// Production implementation of <see cref="IClipFfmpegRunner"/>: runs a single ffmpeg process with
/// no shell, drains stderr concurrently, and kills the whole process tree if
/// the cancellation token fires before the process exits.
/// </summary>
public class ClipFfmpegProcessRunner : IClipFfmpegRunner
{
    /// <summary>
    /// Cancellation kills the whole process tree and rethrows. A non-zero exit is returned rather
    /// than thrown, and only a failed start throws.
    /// </summary>
    public async Task<ClipFfmpegRunResult> RunAsync(
        string ffmpegPath,
        string arguments,
        CancellationToken cancellationToken = default)
    {
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
        };

        if (!process.Start())
        {
            // Process.Start returns false when no new process was started. This case is reported
            // as an export failure.
            throw new ClipVideoExportException($"ffmpeg failed to start from {ffmpegPath}.");
        }

        // Drain stderr concurrently so a full pipe buffer cannot stall the process.
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);

        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // The process may already have exited between cancellation and the kill, so a failure
            // to kill is ignored.
            try { process.Kill(entireProcessTree: true); } catch { /* already gone */ }
            throw;
        }

        var stderr = await stderrTask;
        // Only the last 2000 characters are kept. ffmpeg puts the final error at the end of its
        // output, and this bounds the size of exception messages.
        var tail = stderr.Length <= 2000 ? stderr : stderr[^2000..];
        return new ClipFfmpegRunResult(process.ExitCode, tail.Trim());
    }
}

/// <summary>
/// Result of a stitched clip-video export.
/// </summary>
/// <param name="WrittenFiles">Every file actually written, in order. Contains more than one
/// entry when the clip crossed a recording-segment boundary and so stitched into part files.</param>
/// <param name="SkippedNoUrl">How many plan parts had no playable URL and were skipped.
/// A non-zero value means the export is partial.</param>
/// <param name="AudioDroppedParts">How many parts could not be muxed with audio and were
/// re-rendered muted.</param>
public readonly record struct ClipVideoExportResult(
    IReadOnlyList<string> WrittenFiles,
    int SkippedNoUrl,
    int AudioDroppedParts = 0);

/// <summary>
/// Builds and runs the per-part <c>ffmpeg</c> invocations that fetch each stitched clip part's
/// own playable URL and mux it into an output file. Stateless apart from the one injected
/// <see cref="IClipFfmpegRunner"/> it drives.
/// </summary>
public static class ClipVideoExporter
{
    /// <summary>
    /// ffmpeg argument string for a single part: seek to the part's offset, copy the video
    /// stream (or re-encode when a watermark is drawn), and trim at both ends.
    /// <c>-rtsp_transport tcp</c> is only included as an input option when <paramref name="url"/>
    /// is an RTSP URL.
    /// </summary>
    public static string BuildFfmpegArguments(
        ClipExportPart part,
        string url,
        string outputPath,
        bool includeAudio = true,
        string? watermarkText = null)
    {
        // Both the URL and the output path are embedded inside double quotes in the argument
        // string, so an embedded quote would break the argument boundaries.
        if (url.Contains('"'))
        {
            throw new ArgumentException("URL must not contain a double quote.", nameof(url));
        }

        if (outputPath.Contains('"'))
        {
            throw new ArgumentException("Output path must not contain a double quote.", nameof(outputPath));
        }

        var offsetStr = Sec(part.Offset);
        var endStr = Sec(part.Offset + part.Duration);

        var isRtsp = url.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) ||
                     url.StartsWith("rtsps://", StringComparison.OrdinalIgnoreCase);

        var rtspArg = isRtsp ? "-rtsp_transport tcp " : "";
        var audioArg = includeAudio ? "-c:a aac" : "-an";

        var watermarkArg = watermarkText is null
            ? string.Empty
            : WatermarkFilterBuilder.BuildDrawTextArgument(watermarkText, null) + " ";
        // A drawtext filter cannot be applied to a stream copy, so drawing a watermark forces a
        // re-encode of the video.
        var videoArg = watermarkText is null
            ? "-c:v copy"
            : "-c:v libopenh264";

        // -ss and -to come before -i, so they apply as input options. -to is an absolute position
        // in the source (offset plus duration), not a length. Example: offset 30s and duration 45s
        // give -ss 30 -to 75.
        return $"-nostdin -hide_banner -loglevel error {rtspArg}-ss {offsetStr} -to {endStr} -i \"{url}\" {watermarkArg}{videoArg} {audioArg} -y \"{outputPath}\"";
    }

    /// <summary>
    /// Maps an export output path to the on-disk path of part <paramref name="partIndex"/>.
    /// When <paramref name="partCount"/> is 1 (the common case) the requested path is used
    /// unchanged; otherwise <c>_partNN</c> (2-digit, zero-padded, 1-based) is appended to the
    /// base name before the extension, e.g. <c>clip.mp4</c> → <c>clip_part01.mp4</c>.
    /// </summary>
    public static string PartOutputPath(string requestedPath, int partIndex, int partCount)
    {
        // A single-part export writes to exactly the path the caller asked for, with no suffix.
        if (partCount <= 1)
        {
            return requestedPath;
        }

        var dir = Path.GetDirectoryName(requestedPath) ?? "";
        var baseName = Path.GetFileNameWithoutExtension(requestedPath);
        var ext = Path.GetExtension(requestedPath);
        // The suffix is 1-based. The "00" format pads to two digits but does not truncate, so part
        // 100 becomes _part100.
        var partFileName = baseName + "_part" + (partIndex + 1).ToString("00", CultureInfo.InvariantCulture) + ext;
        return dir.Length > 0 ? Path.Combine(dir, partFileName) : partFileName;
    }

    /// <summary>
    /// Exports a consecutive clip by fetching each stitched part's own playable URL and muxing it
    /// with ffmpeg. <paramref name="urls"/> aligns one-to-one with
    /// <c>plan.Parts</c>; a null entry means that part has no playable URL and is
    /// skipped. If EVERY part is null there is nothing to stitch at all — throws
    /// <see cref="ClipVideoExportException"/> before touching ffmpeg. Throws
    /// <see cref="ArgumentException"/> if the two lists do not align one-to-one.
    /// A part ffmpeg cannot mux WITH audio is retried muted; such degraded parts are counted in
    /// <see cref="ClipVideoExportResult.AudioDroppedParts"/>. Progress is reported per written
    /// part as <c>(written + skipped, plan.Parts.Count)</c>.
    /// </summary>
    public static async Task<ClipVideoExportResult> ExportAsync(
        ClipExportPlan plan,
        IReadOnlyList<string?> urls,
        string requestedPath,
        IFfmpegLocator ffmpegLocator,
        IClipFfmpegRunner runner,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken cancellationToken = default,
        string? watermarkText = null)
    {
        // The alignment and all-null checks run before ffmpeg is located, so invalid input never
        // starts a process.
        if (urls.Count != plan.Parts.Count)
        {
            throw new ArgumentException(
                "urls must align one-to-one with plan.Parts.",
                nameof(urls));
        }

        // An empty plan passes this check and returns an empty result with nothing written.
        if (plan.Parts.Count > 0 && urls.All(u => u is null))
        {
            throw new ClipVideoExportException(
                $"None of the {plan.Parts.Count} recording part(s) returned a playable URL from the NVR; " +
                "no video can be exported.");
        }

        var ffmpegPath = await ffmpegLocator.GetFfmpegPathAsync(cancellationToken);
        var written = new List<string>();
        var skipped = 0;
        var audioDropped = 0;

        for (var i = 0; i < plan.Parts.Count; i++)
        {
            // Cancellation is checked between parts. Files already written stay on disk and are
            // not listed in any result.
            cancellationToken.ThrowIfCancellationRequested();

            var url = urls[i];
            if (url is null)
            {
                // A skipped part still counts toward progress, so Done can reach Total even when
                // the export is partial.
                skipped++;
                continue;
            }

            // The path is indexed by plan position, not by written count. A skipped part therefore
            // leaves a gap in the _partNN numbering.
            var outputPath = PartOutputPath(requestedPath, i, plan.Parts.Count);
            var part = plan.Parts[i];

            // A part ffmpeg cannot mux with audio is retried once muted.
            var args = BuildFfmpegArguments(part, url, outputPath, watermarkText: watermarkText);
            var result = await runner.RunAsync(ffmpegPath, args, cancellationToken);
            var droppedAudio = false;

            if (result.ExitCode != 0)
            {
                // Remove any partial output before retrying.
                DeleteQuietly(outputPath);

                var firstStdErr = result.StdErrTail;
                // The retry changes only the audio, dropping it. The watermark and trim window
                // stay the same.
                args = BuildFfmpegArguments(part, url, outputPath, includeAudio: false, watermarkText: watermarkText);
                result = await runner.RunAsync(ffmpegPath, args, cancellationToken);

                if (result.ExitCode != 0)
                {
                    DeleteQuietly(outputPath);
                    // The first stderr is attached only when it adds information, meaning it is
                    // non-empty and differs from the second.
                    var both = firstStdErr.Length > 0 && firstStdErr != result.StdErrTail
                        ? $" [first attempt with audio: {firstStdErr}]"
                        : "";
                    throw new ClipVideoExportException(
                        $"ffmpeg exited {result.ExitCode} on part {i + 1}/{plan.Parts.Count} " +
                        $"({Describe(part)}): {result.StdErrTail}{both}");
                }

                droppedAudio = true;
            }

            // A zero exit code alone is not trusted: the output must exist and be non-empty.
            var info = new FileInfo(outputPath);
            // This check also applies to muted retries. An empty file fails the whole export
            // rather than being counted as written.
            if (!info.Exists || info.Length == 0)
            {
                DeleteQuietly(outputPath);
                throw new ClipVideoExportException(
                    $"ffmpeg reported success on part {i + 1}/{plan.Parts.Count} ({Describe(part)}) " +
                    $"but wrote {(info.Exists ? "an empty file" : "no file")}" +
                    $" at {outputPath}. {result.StdErrTail}".TrimEnd());
            }

            written.Add(outputPath);
            if (droppedAudio)
            {
                audioDropped++;
            }

            // Progress is reported after the file check, so a reported part is always on disk.
            progress?.Report((written.Count + skipped, plan.Parts.Count));
        }

        return new ClipVideoExportResult(written, skipped, audioDropped);
    }

    /// <summary>
    /// Best-effort cleanup of a partial output the export rejected. Failure to delete is not an
    /// error worth masking ffmpeg's own diagnostics.
    /// </summary>
    private static void DeleteQuietly(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A locked or vanished file is fine.
        }
    }

    /// <summary>
    /// Human-readable identity of a clip part, for a per-part failure message: the NVR file it
    /// came from plus its offset and duration within that file.
    /// </summary>
    private static string Describe(ClipExportPart part)
    {
        var sb = new System.Text.StringBuilder();
        // A null file name is shown as "(unnamed)", so the failure message still identifies the
        // part by its offset and duration.
        sb.Append(part.File.FileName ?? "(unnamed)");
        sb.Append(' ').Append(Sec(part.Offset)).Append("s+").Append(Sec(part.Duration)).Append('s');
        return sb.ToString();
    }

    private static string Sec(TimeSpan t) => t.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);
}
