namespace ZaltaTro.Core.Fleet;

/// <summary>
/// One alarm template — a friendly catalog entry the operator can apply
/// in a single click instead of typing the rule from scratch.
/// </summary>
public record AlarmTemplate(
    string Name,
    string TriggerType,
    string TriggerParamsJson,
    string ActionType,
    string ActionParamsJson,
    int CooldownSeconds);

/// <summary>
/// Result envelope for listing alarm templates.
/// </summary>
public record AlarmTemplatesResult(
    IReadOnlyList<AlarmTemplate> Templates,
    bool Success = true,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Returns an empty catalog rather than null, with Success false and the given message.
    /// </summary>
    public static AlarmTemplatesResult Empty(string errorMessage)
        => new(Array.Empty<AlarmTemplate>(), false, errorMessage);
}

/// <summary>
/// Result envelope for applying an alarm template.
/// </summary>
public record ApplyTemplateResult(
    bool Success,
    int? RuleId = null,
    string? Name = null,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Leaves RuleId and Name null; only ErrorMessage describes what went wrong.
    /// </summary>
    public static ApplyTemplateResult Fail(string errorMessage)
        => new(false, ErrorMessage: errorMessage);
}
