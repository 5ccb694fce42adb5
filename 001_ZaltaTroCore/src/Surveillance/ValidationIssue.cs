/*
 * One validation finding: device id, field name, issue code and message.
 */
namespace ZaltaTro.Core.Surveillance;

public sealed record ValidationIssue(
    string DeviceId,
    string Field,
    ValidationIssueCode Code,
    string Message);
