namespace ZaltaTro.Core.Alerts;

/// <summary>
/// Count of alerts for a single group key (rule id or device id).
/// </summary>
public record AlertGroupCount(string GroupKey, int Count);
