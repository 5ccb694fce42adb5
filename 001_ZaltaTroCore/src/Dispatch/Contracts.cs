/*
 * Immutable records carry work-order list results, optional filters and creation requests, where
 * creating needs only a device and a priority.
 */
namespace ZaltaTro.Core.Dispatch;

public record WorkOrderListResult(IReadOnlyList<WorkOrder> Items, int Total);

/// <summary>
/// Every filter criterion defaults to null.
/// </summary>
public record WorkOrderFilter(
    string? Status = null,
    string? Priority = null,
    int? SiteId = null,
    int? DeviceId = null,
    int? AssignedTechnicianId = null);

public record WorkOrderCreateRequest(
    int DeviceId,
    string Priority,
    int? SiteId = null,
    string? Description = null,
    int? LinkedAlarmId = null);
