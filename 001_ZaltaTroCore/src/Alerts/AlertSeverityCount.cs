namespace ZaltaTro.Core.Alerts;

/// <summary>
/// Count of alerts for a single severity bucket.
/// </summary>
public record AlertSeverityCount(string Severity, int Count);
