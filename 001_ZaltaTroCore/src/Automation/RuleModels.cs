using System.Globalization;

namespace ZaltaTro.Core.Automation;

/// <summary>
/// One automation rule from <c>/api/rules</c>: when the trigger fires (optionally on one device),
/// run the action (optionally on another device). Params carry the type-specific knobs as the
/// server stored them.
/// </summary>
public record Rule(
    int Id,
    string Name,
    bool Enabled,
    string TriggerType,
    string ActionType,
    int? TriggerDeviceId,
    int? ActionDeviceId,
    IReadOnlyDictionary<string, object>? TriggerParams,
    IReadOnlyDictionary<string, object>? ActionParams);

/// <summary>
/// The body of a rule create or edit. The device ids come as the text the operator typed: blank
/// means no device, and text that is not a whole number fails the save with a
/// <see cref="RulesException"/> (StatusCode 0, nothing sent).
/// </summary>
public record RuleUpsert(
    string Name,
    bool Enabled,
    string TriggerType,
    IReadOnlyDictionary<string, object>? TriggerParams,
    string? TriggerDeviceIdText,
    string ActionType,
    IReadOnlyDictionary<string, object>? ActionParams,
    string? ActionDeviceIdText)
{
    public int? TriggerDeviceId => ParseDeviceId(TriggerDeviceIdText, "Trigger");

    public int? ActionDeviceId => ParseDeviceId(ActionDeviceIdText, "Action");

    private static int? ParseDeviceId(string? text, string side)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
        {
            return id;
        }
        throw new RulesException(0, $"{side} device id must be a whole number, not '{text.Trim()}'.");
    }
}

/// <summary>A starting point for a new rule from <c>/api/rules/templates</c>.</summary>
public record RuleTemplate(
    string Id,
    string Name,
    string TriggerType,
    string ActionType,
    string? Description);

/// <summary>
/// Raised when a rules endpoint replies with a non-2xx status (or a 2xx body that cannot be
/// read); StatusCode carries the HTTP status, or 0 when the request was never sent.
/// </summary>
public class RulesException : Exception
{
    public RulesException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
