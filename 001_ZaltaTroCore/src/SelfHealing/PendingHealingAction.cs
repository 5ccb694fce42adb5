using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.SelfHealing;

/// <summary>
/// Pending (recommendation-only) healing action awaiting user approval.
/// </summary>
public record PendingHealingAction(
    int Id,
    int DeviceId,
    string DeviceName,
    string ActionType,
    string PayloadJson,
    string Status,
    int? HealingEventId,
    string CreatedAt,
    string? ExecutedAt,
    string? ExpiredAt);

/// <summary>
/// Pending actions result with explicit success flag.
/// </summary>
public record PendingActionsResult(
    IReadOnlyList<PendingHealingAction> Actions,
    bool Success,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Builds a failed result with no actions, so callers can enumerate Actions without a null
    /// check. The list is the shared empty array, and Success is always false here.
    /// </summary>
    public static PendingActionsResult Empty(string errorMessage) =>
        new(Array.Empty<PendingHealingAction>(), false, errorMessage);
}

/// <summary>
/// Healing action execution result with explicit success flag.
/// </summary>
public record HealingActionResult(
    bool Success,
    int? EventId,
    string? Result,
    double? DurationSec,
    string Message,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Message is forced to null despite its non-nullable type. Callers must check Success before
    /// reading Message. EventId, Result and DurationSec are all null on failure.
    /// </summary>
    public static HealingActionResult Fail(string errorMessage) =>
        new(false, null, null, null, null!, errorMessage);
}
