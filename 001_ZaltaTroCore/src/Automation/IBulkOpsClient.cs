/*
 * Declares bulk device actions in the same build-then-submit shape as config pushes, but job ids
 * here are strings: SubmitBulkActionAsync returns a string and GetJobStatusAsync takes one.
 */
namespace ZaltaTro.Core.Automation;

public interface IBulkOpsClient
{
    BulkActionRequestPayload BuildRequest(string action, IReadOnlyList<int> deviceIds);
    Task<string> SubmitBulkActionAsync(string action, IReadOnlyList<int> deviceIds);
    Task<string> SubmitBulkActionAsync(BulkActionRequestPayload payload);
    Task<IReadOnlyList<BulkOperationHistoryEntry>> GetOperationHistoryAsync(int limit = 10);
    Task<BulkActionStatus?> GetJobStatusAsync(string jobId);
}
