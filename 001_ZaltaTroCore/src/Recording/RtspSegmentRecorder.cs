using System.ComponentModel;
using System.Diagnostics;

namespace ZaltaTro.Core.Recording;

/// <summary>Runs an external process (ffmpeg) and reports when it exits.</summary>
public class ProcessRunner : IProcessRunner
{
    private Process? _process;

    public bool Start(string exePath, string arguments, Action onExit)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            },
            EnableRaisingEvents = true
        };
        // The callback runs on a thread-pool thread when the process ends, including after Stop
        // kills it.
        process.Exited += (_, _) => onExit();

        // Returns false instead of throwing when the process did not start; the caller turns this
        // into its own exception.
        if (!process.Start())
            return false;

        // Drain stderr so a chatty ffmpeg never blocks on a full pipe.
        process.BeginErrorReadLine();

        _process = process;
        return true;
    }

    public void Stop()
    {
        if (_process == null)
            return;

        try
        {
            // The process can exit between this check and Kill; the catch below absorbs that race.
            if (!_process.HasExited)
                _process.Kill(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
        }
        finally
        {
            // Clearing the field makes a second Stop a no-op and lets Start replace the process.
            _process.Dispose();
            _process = null;
        }
    }
}

/// <summary>Starting an ffmpeg capture process has failed.</summary>
public class RecordingStartException : Exception
{
    public RecordingStartException(string message) : base(message) { }
}

/// <summary>
/// Records a camera's un-transcoded (stream-copy) RTSP output into a rotating set of
/// timestamped .mp4 segment files, so post-hoc AI analysis can read video that still
/// carries the camera's original codec parameter sets.
///
/// <para>ffmpeg runs for as long as the recorder is started, rotating to a new file
/// every <c>segmentSeconds</c> — real-time recording, not on-demand snapshots. Because
/// the video stream is never decoded, the recorded bytes keep their original codec
/// parameter sets intact. If the ffmpeg process exits while recording is still wanted,
/// it is restarted after <c>restartDelay</c> so a transient camera drop does not stop
/// recording silently.</para>
///
/// <para>Disk-usage capping is out of scope here; this class only manages a single
/// camera's recorder lifecycle.</para>
/// </summary>
public class RtspSegmentRecorder
{
    private readonly string _cameraId;
    private readonly string _rtspUrl;
    private readonly string _outputDirectory;
    private readonly IFfmpegLocator _ffmpegLocator;
    private readonly IProcessRunner _processRunner;
    private readonly int _segmentSeconds;
    private readonly TimeSpan _restartDelay;

    /// <summary>
    /// Set to true by <see cref="StopAsync"/> so a subsequent process-exit callback does
    /// NOT trigger a restart.
    /// </summary>
    private volatile bool _stopRequested;

    /// <summary>Serialises a delayed restart's process start with <see cref="StopAsync"/>.</summary>
    private readonly object _sync = new();

    public RtspSegmentRecorder(
        string cameraId,
        string rtspUrl,
        string outputDirectory,
        IFfmpegLocator ffmpegLocator,
        IProcessRunner processRunner,
        int segmentSeconds = 300,
        TimeSpan? restartDelay = null)
    {
        _cameraId = cameraId;
        _rtspUrl = rtspUrl;
        _outputDirectory = outputDirectory;
        _ffmpegLocator = ffmpegLocator;
        _processRunner = processRunner;
        _segmentSeconds = segmentSeconds;
        _restartDelay = restartDelay ?? TimeSpan.FromSeconds(5);
    }

    /// <summary>The RTSP source this recorder captures from.</summary>
    public string RtspUrl => _rtspUrl;

    /// <summary>
    /// Creates the output directory and starts the ffmpeg capture process.
    /// </summary>
    /// <exception cref="RecordingStartException">The ffmpeg process could not be started.</exception>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Cleared first so a restart after an earlier stop is allowed to respawn on exit.
        _stopRequested = false;

        Directory.CreateDirectory(_outputDirectory);

        var ffmpegPath = await _ffmpegLocator.GetFfmpegPathAsync(cancellationToken);
        var arguments = BuildFfmpegArguments(_rtspUrl, _outputDirectory, _cameraId, _segmentSeconds);
        // Only the latest process is tracked by the runner; each restart replaces the reference.
        var started = _processRunner.Start(ffmpegPath, arguments, OnProcessExited);
        if (!started)
        {
            throw new RecordingStartException(
                $"Failed to start ffmpeg recording process for camera {_cameraId}.");
        }
    }

    /// <summary>
    /// Stops ffmpeg. Marks the recorder as intentionally stopped so the exit callback
    /// does not restart it.
    /// </summary>
    public Task StopAsync()
    {
        // Set before killing so the exit callback raised by the kill sees the flag and does not
        // schedule a restart.
        lock (_sync)
        {
            _stopRequested = true;
            _processRunner.Stop();
        }
        return Task.CompletedTask;
    }

    private void OnProcessExited()
    {
        // An exit caused by StopAsync must not respawn ffmpeg.
        if (_stopRequested)
            return;

        // Restart after the configured delay so a dropped camera connection does not
        // leave recording silently stopped. Fire-and-forget: StopAsync is the only
        // authority on deciding recording is over.
        _ = Task.Run(async () =>
        {
            await Task.Delay(_restartDelay);
            // Checked again after the delay so a stop requested during the wait wins over the
            // restart.
            if (_stopRequested)
                return;

            Directory.CreateDirectory(_outputDirectory);
            var ffmpegPath = await _ffmpegLocator.GetFfmpegPathAsync();
            var arguments = BuildFfmpegArguments(_rtspUrl, _outputDirectory, _cameraId, _segmentSeconds);
            lock (_sync)
            {
                // Checked under the lock so a stop requested before the new process starts wins.
                if (!_stopRequested)
                    _processRunner.Start(ffmpegPath, arguments, OnProcessExited);
            }
        });
    }

    /// <summary>
    /// Builds the ffmpeg argument string that records a camera's un-transcoded
    /// (stream-copy) RTSP output into timestamped .mp4 segment files.
    /// </summary>
    public static string BuildFfmpegArguments(string rtspUrl, string outputDirectory, string cameraId, int segmentSeconds)
    {
        // Camera ids can contain colons (e.g. "device:0"); replace with dashes so the
        // id embeds safely in a file name on every platform.
        var safeCameraId = cameraId.Replace(':', '-').Replace('"', '-');

        // %Y%m%d_%H%M%S strftime pattern (expanded by the -strftime flag below) so every
        // segment file gets a unique, wall-clock-stable name.
        var outputPattern = Path.Combine(outputDirectory, $"{safeCameraId}_%Y%m%d_%H%M%S.mp4");

        // -rtsp_transport tcp: more reliable than UDP.
        // -i <url>: input RTSP stream.
        // -c:v copy / -c:a aac: stream-copy the camera's video, re-encode audio to AAC.
        // -f segment: rotating segment muxer instead of a single file.
        // -segment_time N: roughly N-second files.
        // -reset_timestamps 1: each segment starts at 0, not a continuing timeline.
        // -strftime 1: expand the strftime pattern in the output template into the
        // current wall-clock timestamp for each segment.
        return string.Join(' ',
            "-rtsp_transport tcp",
            "-y",
            $"-i \"{rtspUrl?.Replace("\"", "%22")}\"",
            "-c:v copy",
            "-c:a aac",
            "-f segment",
            $"-segment_time {segmentSeconds}",
            "-reset_timestamps 1",
            "-strftime 1",
            $"\"{outputPattern}\"");
    }
}
