using System;
using System.IO;
using ZaltaTro.Core.Storage;

namespace ZaltaTro.Core.Diagnostics;

/// <summary>
/// Default <see cref="ICompanionLogSink"/>: appends timestamped lines to
/// <c>logs\app.log</c> under the companion's per-user data directory (see
/// <see cref="UserDataPaths"/>), which is exactly what <see cref="DiagnosticsBundler"/>'s
/// "App Log Tail" section reads from. Entirely best-effort: any I/O problem is swallowed
/// inside the sink itself so a broken or read-only log file can never crash a caller or even
/// subtly change their behavior.
/// </summary>
public sealed class FileLogSink : ICompanionLogSink
{
    private const long DefaultMaxBytes = 5 * 1024 * 1024; // 5 MB

    private readonly string _logPath;
    private readonly long _maxBytes;
    private readonly object _gate = new();

    /// <param name="logPath">Full path of the log file to append to (created if missing).</param>
    /// <param name="maxBytes">
    /// Soft size cap: once the file reaches this size, the NEXT write starts a fresh log rather
    /// than appending forever. Deliberately simple (a truncate-on-overflow single file, no
    /// rotation) -- the diagnostics bundle only needs a tail of recent lines, and a self-trimming
    /// file is ample for that.
    /// </param>
    public FileLogSink(string logPath, long maxBytes = DefaultMaxBytes)
    {
        _logPath = logPath;
        _maxBytes = maxBytes;
    }

    /// <summary>Factory for the default wiring: <c>logs\app.log</c> under the user data
    /// directory.</summary>
    public static FileLogSink CreateDefault()
    {
        string dir = UserDataPaths.Combine("logs");
        Directory.CreateDirectory(dir);
        return new FileLogSink(Path.Combine(dir, "app.log"));
    }

    public void Write(CompanionLogLevel level, string source, string message, Exception? exception, DateTimeOffset timestamp)
    {
        try
        {
            // The line is formatted outside the lock to keep the locked section short. The lock
            // serializes writers only within this instance.
            string line = CompanionLog.FormatLine(level, source, message, exception, timestamp) + Environment.NewLine;
            lock (_gate)
            {
                string? dir = Path.GetDirectoryName(_logPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // The trim runs before the append, so the file can exceed the cap by one line; the
                // cap is checked on the next write.
                TrimIfOversized();
                File.AppendAllText(_logPath, line);
            }
        }
        catch
        {
            // Best-effort by design -- see the class summary.
        }
    }

    private void TrimIfOversized()
    {
        try
        {
            var info = new FileInfo(_logPath);
            // Lengths below the cap return early. With maxBytes <= 0, every write resets the file
            // first.
            if (!info.Exists || info.Length < _maxBytes)
            {
                return;
            }

            // Simple stance: start over rather than keeping an unbounded file. The bundle only
            // reads the file's recent tail anyway, so one-file-reset is all we need.
            string note = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] INFO FileLogSink: " +
                          $"log exceeded {_maxBytes} bytes, earlier entries truncated" + Environment.NewLine;
            // This overwrites the whole file, dropping all earlier lines and leaving only this
            // note plus the line being written.
            File.WriteAllText(_logPath, note);
        }
        catch
        {
            // Best-effort by design -- see the class summary.
        }
    }
}
