namespace ZaltaTro.Core.Automation;

/// <summary>
/// Trigger parameters of a rule as the rule editor builds them: the stored map, with the knobs the
/// editor exposes set on top (<c>timeout_minutes</c> for device_offline, <c>cron</c> for schedule).
/// </summary>
public sealed class RuleTriggerParameters : Dictionary<string, object>
{
    /// <summary>The keys the editor owns for a trigger type.</summary>
    internal static IEnumerable<string> EditorKeys(string? triggerType)
    {
        var type = (triggerType ?? string.Empty).Trim();
        if (string.Equals(type, "device_offline", StringComparison.OrdinalIgnoreCase))
            yield return "timeout_minutes";
        if (string.Equals(type, "schedule", StringComparison.OrdinalIgnoreCase))
            yield return "cron";
    }

    public void SetOfflineTimeoutMinutes(int minutes) => this["timeout_minutes"] = minutes;

    public void SetCron(string cron) => this["cron"] = cron;
}

/// <summary>
/// Action parameters of a rule as the rule editor builds them, and the action families the editor
/// shows a panel for. An action type belongs to a family when its name (any case) carries the
/// family's word, e.g. <c>send_email</c> and <c>email</c> are both email actions.
/// </summary>
public sealed class RuleActionParameters : Dictionary<string, object>
{
    public static bool IsEmailAction(string? actionType) => Has(actionType, "email");

    public static bool IsSmsAction(string? actionType) => Has(actionType, "sms");

    public static bool IsPoePortAction(string? actionType) => Has(actionType, "poe");

    public static bool IsRecordNvrAction(string? actionType) => Has(actionType, "record");

    public static bool IsWebhookAction(string? actionType) => Has(actionType, "webhook");

    private static bool Has(string? actionType, string word) =>
        actionType is not null && actionType.Contains(word, StringComparison.OrdinalIgnoreCase);

    /// <summary>The keys the editor owns for an action type.</summary>
    internal static IEnumerable<string> EditorKeys(string? actionType)
    {
        if (IsEmailAction(actionType))
            return ["email", "subject", "message"];
        if (IsSmsAction(actionType))
            return ["phone", "message"];
        if (IsPoePortAction(actionType))
            return ["port"];
        if (IsRecordNvrAction(actionType))
            return ["duration"];
        if (IsWebhookAction(actionType))
            return ["url"];
        return [];
    }

    public void SetEmailRecipient(string email) => this["email"] = email;

    public void SetEmailSubject(string subject) => this["subject"] = subject;

    public void SetEmailMessage(string message) => this["message"] = message;

    public void SetSmsPhone(string phone) => this["phone"] = phone;

    public void SetSmsMessage(string message) => this["message"] = message;

    public void SetPoePort(int port) => this["port"] = port;

    public void SetRecordingDuration(int seconds) => this["duration"] = seconds;

    public void SetWebhookUrl(string url) => this["url"] = url;
}

/// <summary>
/// Starts the editor's parameter builders from a rule being edited. Every stored key carries into
/// the save except those the editor owns for the rule's stored type: the form sets those again
/// from its boxes, so a box the operator cleared, or the fields of a type they switched away
/// from, are not sent. A new rule (nothing stored) starts empty.
/// </summary>
public static class RuleEditorParameters
{
    public static RuleTriggerParameters RestoreTriggerParameters(string? storedTriggerType, IReadOnlyDictionary<string, object>? storedParams)
    {
        var parameters = new RuleTriggerParameters();
        Copy(storedParams, parameters, RuleTriggerParameters.EditorKeys(storedTriggerType));
        return parameters;
    }

    public static RuleActionParameters RestoreActionParameters(string? storedActionType, IReadOnlyDictionary<string, object>? storedParams)
    {
        var parameters = new RuleActionParameters();
        Copy(storedParams, parameters, RuleActionParameters.EditorKeys(storedActionType));
        return parameters;
    }

    private static void Copy(IReadOnlyDictionary<string, object>? stored, Dictionary<string, object> target, IEnumerable<string> editorKeys)
    {
        if (stored is null)
        {
            return;
        }
        var skip = editorKeys.ToHashSet(StringComparer.Ordinal);
        foreach (var (key, value) in stored)
        {
            if (!skip.Contains(key) && value is not null)
            {
                target[key] = value;
            }
        }
    }
}
