namespace ZaltaTro.Core.Billing;

public record ReportDefinition(
    int Id, string Name, string? Description, int OwnerUserId,
    string? FilterJson, string OutputFormat, string? CronExpr, string? RecipientsJson,
    bool Enabled, string? LastRunAt, string? NextRunAt, string CreatedAt, string UpdatedAt);

/// <summary>
/// OutputFormat defaults to "pdf" and IsActive to true, so a create request naming only Name and
/// FilterJson yields an active report; CronExpr left null means no schedule. Recipients is a JSON
/// array of addresses; FilterPresetId, when set, names a saved filter instead of FilterJson.
/// </summary>
public record ReportCreate(
    string Name,
    string? FilterJson,
    string? Description = null,
    string OutputFormat = "pdf",
    string? CronExpr = null,
    string? Recipients = null,
    bool IsActive = true,
    int? FilterPresetId = null);

public record ReportRun(
    int Id,
    int ReportId,
    string StartedAt,
    string? FinishedAt,
    string Status,
    string? OutputPath,
    int? OutputSizeBytes,
    string? ErrorMessage);

public class ReportsException : Exception
{
    public int StatusCode { get; }
    /// <summary>
    /// StatusCode keeps the numeric code apart from the message.
    /// </summary>
    public ReportsException(int statusCode, string message) : base(message) => StatusCode = statusCode;
}
