using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.SelfHealing;

/// <summary>
/// Known trigger and action type values for self-healing rules, stored as
/// lowercase snake_case strings.
/// </summary>
public static class SelfHealingRuleTypes
{
    /// <summary>All trigger_type values that the agent supports today.</summary>
    public static readonly IReadOnlyList<string> TriggerTypes = new[]
    {
        "device_offline",
        "poe_overload",
        "stream_timeout",
        "high_cpu",
        "link_down",
    };

    /// <summary>All action_type values the executor accepts.</summary>
    public static readonly IReadOnlyList<string> ActionTypes = new[]
    {
        "poe_restart",
        "device_reboot",
        "notify",
    };

    /// <summary>Whether the named action would mutate the device.</summary>
    public static bool IsDisruptive(string actionType)
        => actionType is "device_reboot" or "poe_restart";
}

/// <summary>
/// A rule from the self_healing_rules table.
/// </summary>
public record SelfHealingRule(
    int Id,
    string Name,
    bool Enabled,
    string TriggerType,
    string ActionType,
    string ActionParamsJson,
    int CooldownSeconds);

/// <summary>
/// Self-healing rules collection with an explicit success flag.
/// </summary>
public record SelfHealingRulesResult(
    IReadOnlyList<SelfHealingRule> Rules,
    bool Success,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Builds a failed result with an empty, non-null rule list and Success false. Callers
    /// therefore cannot treat an empty Rules list as "no rules configured" without also checking
    /// Success and ErrorMessage.
    /// </summary>
    public static SelfHealingRulesResult Empty(string errorMessage) =>
        new(Array.Empty<SelfHealingRule>(), false, errorMessage);
}
