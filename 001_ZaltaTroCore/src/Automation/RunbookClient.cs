/*
 * Declares immutable records for runbooks, their dry-run outcomes and past executions, plus an
 * exception that pairs a message with a numeric status code.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZaltaTro.Core.Automation;

public record Runbook(
    int Id,
    string Name,
    string? Description,
    string? TriggerDeviceType,
    string? TriggerAlertType,
    double? TriggerThreshold,
    IReadOnlyList<RemediationAction> Actions,
    bool Enabled,
    int CooldownMinutes,
    int? OwnerId,
    string? LastRunAt,
    string? LastRunStatus
);

public record DryRunResult(
    int? ExecutionId,
    string Status,
    IReadOnlyList<RemediationActionResult> ActionResults,
    string? ErrorMessage
);

public record RemediationActionResult(
    string Type,
    string RawDetail
);

/// <summary>
/// ExecutedAt and CompletedAt stay as strings, so no date parsing happens here.
/// </summary>
public record RemediationExecution(
    int Id,
    int RunbookId,
    string RunbookName,
    string DeviceId,
    string DeviceType,
    string AlertType,
    string Status,
    string ExecutedAt,
    string? CompletedAt,
    string? Result
);

/// <summary>
/// The message goes to the base Exception, and the status code is exposed separately so callers can
/// branch on it.
/// </summary>
public class RemediationException(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}

// BulkActionRequestPayload: single copy built in BulkOpsClient.cs.
