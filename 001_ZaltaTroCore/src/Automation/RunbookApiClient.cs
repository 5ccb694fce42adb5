namespace ZaltaTro.Core.Automation;

// Why: a single remediation step with its type and optional parameters.
public record RemediationAction(string Type, IReadOnlyDictionary<string, object?>? Params = null);

// Why: full runbook payload sent when the form is saved.
public record RunbookUpsert(
    string Name,
    string TriggerAlertType,
    IReadOnlyList<RemediationAction> Actions,
    string? Description = null,
    string TriggerDeviceType = "any",
    double? TriggerThreshold = null,
    bool Enabled = true,
    int CooldownMinutes = 60);
