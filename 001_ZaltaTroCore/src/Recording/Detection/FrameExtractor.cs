/*
 * Runs an ffmpeg executable to sample JPEG frames from a recorded segment file or a live RTSP
 * stream into a given folder, then returns the frame paths sorted by name. The process runner can
 * be injected. The default one launches ffmpeg and reports success when the exit code is 0. A
 * failed run returns an empty list, and any files already written stay in the folder for the
 * caller to delete.
 */
using System.Diagnostics;

namespace ZaltaTro.Core.Recording.Detection;

public class FrameExtractor : IFrameExtractorForPipeline
{
    private readonly IFfmpegLocator _ffmpegLocator;
    /// <summary>
    /// Takes the executable path, the argument string and a token, and returns whether the run
    /// succeeded. Passing null selects RunRealProcessAsync.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<bool>> _runProcess;

    public FrameExtractor(
        IFfmpegLocator ffmpegLocator,
        Func<string, string, CancellationToken, Task<bool>>? runProcess = null)
    {
        _ffmpegLocator = ffmpegLocator;
        _runProcess = runProcess ?? RunRealProcessAsync;
    }

    public async Task<IReadOnlyList<string>> ExtractFramesAsync(
        string segmentFilePath,
        string outputDirectory,
        double framesPerSecond,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(outputDirectory);

        var exePath = await _ffmpegLocator.GetFfmpegPathAsync(cancellationToken);
        var args = BuildFfmpegArguments(segmentFilePath, outputDirectory, framesPerSecond);

        var succeeded = await _runProcess(exePath, args, cancellationToken);
        if (!succeeded)
        {
            return Array.Empty<string>();
        }

        // The frame_%04d names are zero-padded, so ordinal sorting gives frame order (frame_0002
        // before frame_0010) for up to 9999 frames.
        var frames = Directory.GetFiles(outputDirectory, "frame_*.jpg")
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToList();

        return frames;
    }

    public async Task<IReadOnlyList<string>> ExtractFramesFromLiveStreamAsync(
        string rtspUrl,
        string outputDirectory,
        double framesPerSecond,
        TimeSpan sampleDuration,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(outputDirectory);

        var exePath = await _ffmpegLocator.GetFfmpegPathAsync(cancellationToken);
        var args = BuildLiveFfmpegArguments(rtspUrl, outputDirectory, framesPerSecond, sampleDuration);

        var succeeded = await _runProcess(exePath, args, cancellationToken);
        if (!succeeded)
        {
            return Array.Empty<string>();
        }

        var frames = Directory.GetFiles(outputDirectory, "frame_*.jpg")
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToList();

        return frames;
    }

    public static string BuildFfmpegArguments(string segmentFilePath, string outputDirectory, double framesPerSecond)
    {
        var outputPattern = Path.Combine(outputDirectory, "frame_%04d.jpg");
        return string.Join(' ', new[]
        {
            "-y",
            $"-i \"{segmentFilePath}\"",
            $"-vf fps={framesPerSecond.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
            $"\"{outputPattern}\""
        });
    }

    public static string BuildLiveFfmpegArguments(string rtspUrl, string outputDirectory, double framesPerSecond, TimeSpan sampleDuration)
    {
        var outputPattern = Path.Combine(outputDirectory, "frame_%04d.jpg");
        // The duration is rounded up to whole seconds, with a minimum of 1: 2.3 s gives -t 3, and
        // zero gives -t 1.
        var seconds = Math.Max(1, (int)Math.Ceiling(sampleDuration.TotalSeconds));
        return string.Join(' ', new[]
        {
            "-rtsp_transport tcp",
            "-y",
            $"-i \"{rtspUrl?.Replace("\"", "%22")}\"",
            $"-t {seconds}",
            $"-vf fps={framesPerSecond.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
            $"\"{outputPattern}\""
        });
    }

    private static async Task<bool> RunRealProcessAsync(string exePath, string arguments, CancellationToken cancellationToken)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            }
        };

        process.Start();
        // Standard error is drained while waiting, so ffmpeg cannot stall on a full pipe. Its text
        // is read but not used.
        var errorOutput = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        await errorOutput;
        return process.ExitCode == 0;
    }
}
