namespace ZaltaTro.Core.Dispatch;

/// <summary>
/// Field-technician work queue against the Hub's <c>/api/v1/work-orders</c>: list/read, create,
/// change status, (re)assign, and the GPS check-in -> timed check-out that drives labor time.
/// </summary>
public interface IWorkOrdersClient
{
    /// <summary>List the caller's work orders, optionally filtered by status and/or assignee.</summary>
    Task<WorkOrderListResult> GetWorkOrdersAsync(WorkOrderFilter? filter = null);

    /// <summary>Read one work order with its status-change timeline and attachments.</summary>
    Task<WorkOrder> GetWorkOrderAsync(int id);

    /// <summary>Create a new work order.</summary>
    Task<WorkOrder> CreateWorkOrderAsync(WorkOrderCreateRequest request);

    /// <summary>Move to <paramref name="status"/> (one of pending/assigned/in_progress/blocked/completed/cancelled). <paramref name="note"/> optionally accompanies the transition.</summary>
    Task<WorkOrder> UpdateStatusAsync(int id, string status, string? note = null);

    /// <summary>(Re)assign the work order to a technician by user id.</summary>
    Task<WorkOrder> AssignTechnicianAsync(int id, int technicianUserId);

    /// <summary>GPS check-in. Lat/lng optional.</summary>
    Task<WorkOrder> CheckinAsync(int id, double? lat = null, double? lng = null);

    /// <summary>GPS check-out. <paramref name="note"/> optionally carries the check-out note.</summary>
    Task<WorkOrder> CheckoutAsync(int id, string? note = null);

    /// <summary>Upload a field photo/video as a work-order attachment. <paramref name="kind"/> is one of before/after/video.</summary>
    Task<WorkOrderAttachment> UploadAttachmentAsync(int id, string kind, byte[] fileBytes, string fileName);

    /// <summary>Download a work-order attachment's raw bytes. <paramref name="workOrderId"/> is the parent order's id.</summary>
    Task<byte[]> DownloadAttachmentAsync(int workOrderId, int attachmentId);
}
