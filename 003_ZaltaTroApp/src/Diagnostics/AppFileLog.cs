namespace ZaltaTro.App.Diagnostics;

/// <summary>
/// Tagged one-line entries (startup, update checks, sync-agent setup...) appended to the same
/// <c>logs\app.log</c> as <see cref="AppLog"/>. Best-effort: the sink swallows any I/O failure.
/// </summary>
public static class AppFileLog
{
    public static void Append(string tag, string message) => AppLog.Log.Info(tag, message);
}
