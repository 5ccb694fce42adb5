using Microsoft.Data.Sqlite;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Result envelope for reading all healing rules.
/// </summary>
/// <param name="Rules">Healing rules; empty on failure.</param>
/// <param name="Success">True on clean read; false on failure.</param>
/// <param name="ErrorMessage">Populated on failure.</param>
public record HealingRulesResult(
    IReadOnlyList<HealingRule> Rules,
    bool Success = true,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Failure helper: pairs an empty list with Success false, so callers can enumerate Rules
    /// without a null check.
    /// </summary>
    public static HealingRulesResult Empty(string errorMessage)
        => new(Array.Empty<HealingRule>(), false, errorMessage);
}

/// <summary>
/// Input shape for adding or updating a healing rule.
/// </summary>
public record HealingRuleWrite(
    string Name,
    bool Enabled,
    string TriggerType,
    string TriggerParamsJson,
    string ActionType,
    string ActionParamsJson,
    int CooldownSeconds);

/// <summary>
/// Per-row outcome of a healing rule add, update, delete or enable change.
/// A success may carry <see cref="RuleId"/> and / or <see cref="Enabled"/>.
/// A failure carries <see cref="ErrorMessage"/>.
/// </summary>
public record HealingRuleActionResult(
    bool Success,
    int? RuleId = null,
    bool? Enabled = null,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Both arguments are optional, so a delete can report success with neither an id nor an
    /// enabled state.
    /// </summary>
    public static HealingRuleActionResult Ok(int? ruleId = null, bool? enabled = null)
        => new(true, ruleId, enabled);

    /// <summary>
    /// Leaves RuleId and Enabled null, so a failure never reports an id or enabled state.
    /// </summary>
    public static HealingRuleActionResult Fail(string errorMessage)
        => new(false, ErrorMessage: errorMessage);
}
