using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Trigger / action vocabulary for healing rules, kept as constant lists.
/// </summary>
public static class HealingRuleTypes
{
    /// <summary>
    /// TriggerType on a rule is a free string; only values from this list belong to the vocabulary.
    /// </summary>
    public static readonly IReadOnlyList<string> TriggerTypes = new[]
    {
        "vpn_disconnect",
        "poe_overload",
        "device_offline",
        "syslog_match",
        "high_cpu",
        "high_memory",
        "weak_signal",
        "link_quality",
        "channel_interference",
        "dhcp_exhaustion",
        "frequent_disconnect",
    };

    /// <summary>
    /// Each action is a plain string compared by value, so a rule's ActionType must match one of
    /// these exactly.
    /// </summary>
    public static readonly IReadOnlyList<string> ActionTypes = new[]
    {
        "vpn_reconnect",
        "poe_restart",
        "device_reboot",
        "send_alert",
        "send_email",
        "send_sms",
        "change_channel",
    };

    /// <summary>
    /// True for actions that briefly INTERRUPT the device's service
    /// (reboot, radio bounce, PoE port cycle).
    /// </summary>
    public static bool IsDisruptive(string actionType) => actionType switch
    {
        "device_reboot" or "poe_restart" or "change_channel" => true,
        _ => false,
    };
}

/// <summary>One saved healing rule.</summary>
public record HealingRule(
    int Id,
    string Name,
    bool Enabled,
    string TriggerType,
    string TriggerParamsJson,
    string ActionType,
    string ActionParamsJson,
    int CooldownSeconds,
    string? LastTriggered,
    int TriggerCount,
    string CreatedAt);
