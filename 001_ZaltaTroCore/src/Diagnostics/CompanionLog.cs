namespace ZaltaTro.Core.Diagnostics;

/// <summary>
/// The companion's log: each entry goes to the sink (by default <see cref="FileLogSink"/>) with
/// its level, source and the time it was written.
/// </summary>
public sealed class CompanionLog
{
    private readonly ICompanionLogSink _sink;

    public CompanionLog(ICompanionLogSink sink)
    {
        _sink = sink;
    }

    public void Info(string source, string message) => Write(CompanionLogLevel.Info, source, message, null);

    public void Warn(string source, string message, Exception? exception = null) => Write(CompanionLogLevel.Warning, source, message, exception);

    public void Error(string source, string message, Exception? exception = null) => Write(CompanionLogLevel.Error, source, message, exception);

    /// <summary>
    /// An entry about something the user saw or will be told about (a recovery, a dialog); it is
    /// written at the level given.
    /// </summary>
    public void LogUserVisible(CompanionLogLevel level, string source, string message, Exception? exception = null)
        => Write(level, source, message, exception);

    private void Write(CompanionLogLevel level, string source, string message, Exception? exception)
        => _sink.Write(level, source, message, exception, DateTimeOffset.Now);

    /// <summary>
    /// One log line: <c>[yyyy-MM-dd HH:mm:ss.fff zzz] LEVEL source: message</c>, followed by
    /// <c> | ExceptionType: message</c> when there is an exception.
    /// </summary>
    public static string FormatLine(CompanionLogLevel level, string source, string message, Exception? exception, DateTimeOffset timestamp)
    {
        string levelText = level switch
        {
            CompanionLogLevel.Debug => "DEBUG",
            CompanionLogLevel.Info => "INFO",
            CompanionLogLevel.NonCritical => "NOTICE",
            CompanionLogLevel.Warning => "WARN",
            CompanionLogLevel.Error => "ERROR",
            _ => level.ToString().ToUpperInvariant(),
        };
        string line = $"[{timestamp:yyyy-MM-dd HH:mm:ss.fff zzz}] {levelText} {source}: {message}";
        return exception is null ? line : $"{line} | {exception.GetType().Name}: {exception.Message}";
    }
}
