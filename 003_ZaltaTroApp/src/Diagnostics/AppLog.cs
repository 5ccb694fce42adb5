using ZaltaTro.Core.Diagnostics;

namespace ZaltaTro.App.Diagnostics;

/// <summary>
/// The app's process-wide log: one <see cref="CompanionLog"/> writing to <c>logs\app.log</c> under
/// the user data folder (the file the diagnostics bundle reads its tail from), plus the shorthand
/// entries the shell and tabs write.
/// </summary>
public static class AppLog
{
    /// <summary>Shared by the app and, through FenvoRixApiClient.DefaultRequestLog, every API client.</summary>
    public static CompanionLog Log { get; } = new CompanionLog(FileLogSink.CreateDefault());

    /// <summary>An exception caught where the UI carries on; logged as an error under <paramref name="source"/>.</summary>
    public static void Exception(string source, Exception exception) =>
        Log.Error(source, exception.Message, exception);

    /// <summary>One navigation step (a tab opened, or refused and why).</summary>
    public static void Nav(string message) => Log.Info("Nav", message);

    /// <summary>A cloud API call that failed: which endpoint, what it meant for the user, and the error.</summary>
    public static void ApiFailure(string endpoint, string message, Exception exception) =>
        Log.Warn("Api", $"{endpoint}: {message}", exception);
}
