using System.Net.Http.Json;
using System.Text.Json;

namespace ZaltaTro.Core.Automation;

public record BulkOperationHistoryEntry(
    string JobId,
    string Action,
    int Total,
    int Completed,
    int Failed,
    string Status,
    string CreatedAt);

public record BulkActionSubmitResult(string JobId, string Status, int DeviceCount);

// BulkActionDeviceResult, BulkActionStatus and BulkOpsException: single copy built in BulkOpsClient.cs.
