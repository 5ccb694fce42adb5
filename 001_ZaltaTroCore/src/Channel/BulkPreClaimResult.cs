namespace ZaltaTro.Core.Channel;

/// <summary>The reply of one bulk pre-register request: the counts and each serial's outcome.</summary>
public record BulkPreClaimResult(
    int Total,
    int Succeeded,
    int Failed,
    string CustomerEmail,
    IReadOnlyList<BulkPreClaimSerialResult> Results);

/// <summary>The outcome for one serial: as typed (SerialNumberInput) and as normalised by the server.</summary>
public record BulkPreClaimSerialResult(
    bool Ok,
    string? SerialNumberInput,
    string? SerialNumber,
    string? Error,
    string? Message,
    bool AlreadyClaimed);
