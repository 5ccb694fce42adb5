/*
 * Records carrying a work order, its attachments and its status history as received, with
 * timestamps kept as raw strings. Display properties turn a timestamp into local time as
 * yyyy-MM-dd HH:mm:ss and return the raw text unchanged when it does not parse. A missing user id
 * shows as "--".
 */
using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Dispatch;

/// <summary>
/// One status change of a work order.
/// </summary>
public record WorkOrderStatusEvent(
    int Id,
    string? FromStatus,
    string ToStatus,
    string Note,
    int? ChangedByUserId,
    string ChangedAt)
{
    /// <summary>Display-friendly timestamp in local time.</summary>
    public string CreatedAtDisplay
        => DateTimeOffset.TryParse(ChangedAt, out var dto) ? dto.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") : ChangedAt;

    /// <summary>
    /// A null id yields "--"; id 42 yields "User #42".
    /// </summary>
    public string ChangedByDisplay
        => ChangedByUserId is { } uid ? $"User #{uid}" : "--";
}

/// <summary>
/// One attachment of a work order.
/// </summary>
public record WorkOrderAttachment(
    int Id,
    string Kind,
    string Url,
    string UploadedAt,
    int? UploadedByUserId)
{
    /// <summary>
    /// Formats UploadedAt; an unparseable value is shown as stored.
    /// </summary>
    public string CreatedAtDisplay
        => DateTimeOffset.TryParse(UploadedAt, out var dto) ? dto.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") : UploadedAt;

    /// <summary>
    /// Follows the same null-to-"--" rule as status events.
    /// </summary>
    public string UploadedByDisplay
        => UploadedByUserId is { } uid ? $"User #{uid}" : "--";
}

/// <summary>
/// Full work order detail.
/// </summary>
public record WorkOrder(
    int Id,
    int DeviceId,
    string? DeviceName,
    int? SiteId,
    string? SiteName,
    string Priority,
    string Status,
    string? Description,
    int? LinkedAlarmId,
    int? AssignedTechnicianId,
    string? AssignedTechnicianName,
    string? CheckinLat,
    string? CheckinLng,
    string? CheckinAt,
    string? CheckoutNote,
    string? CheckoutAt,
    string CreatedAt,
    string? UpdatedAt,
    IReadOnlyList<WorkOrderAttachment> Attachments,
    IReadOnlyList<WorkOrderStatusEvent> StatusHistory)
{
    /// <summary>
    /// Only CreatedAt gets a display form; UpdatedAt, CheckinAt and CheckoutAt stay raw strings.
    /// </summary>
    public string CreatedAtDisplay
        => DateTimeOffset.TryParse(CreatedAt, out var dto) ? dto.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") : CreatedAt;
}
