namespace ZaltaTro.Core.Diagnostics;

/// <summary>
/// Severity levels, ordered from lowest to highest.
/// </summary>
public enum CompanionLogLevel
{
    Debug,
    Info,
    /// <summary>Shown to the user but not a fault (e.g. a recovery after failed launches).</summary>
    NonCritical,
    Warning,
    Error
}

/// <summary>
/// Receives each log entry; the exception is null when there is none.
/// </summary>
public interface ICompanionLogSink
{
    void Write(CompanionLogLevel level, string source, string message, Exception? exception, DateTimeOffset timestamp);
}
