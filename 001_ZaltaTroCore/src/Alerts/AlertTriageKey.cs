namespace ZaltaTro.Core.Alerts;

/// <summary>The <c>&lt;source&gt;:&lt;id&gt;</c> composite key that joins an alert to its
/// <see cref="AlertInboxItem"/> and to its triage annotation, so the inbox surface and the triage
/// store agree on exactly one composition.</summary>
public static class AlertTriageKey
{
    /// <summary>The canonical <c>&lt;source&gt;:&lt;id&gt;</c> composite key for an inbox item.</summary>
    public static string For(AlertInboxItem item) => $"{item.Source}:{item.Id}";
}
