namespace ZaltaTro.Core.Billing;

public record ReportDefinition(
    int Id, string Name, string? Description, int OwnerUserId,
    string? FilterJson, string OutputFormat, string? CronExpr, string? RecipientsJson,
    bool Enabled, string? LastRunAt, string? NextRunAt, string CreatedAt, string UpdatedAt);

/// <summary>
/// OutputFormat defaults to "pdf" and Enabled to true, so a create request naming only Name and
/// FilterJson yields an active report; CronExpr left null means no schedule.
/// </summary>
public record ReportCreate(
    string Name,
    string? FilterJson,
    string? Description = null,
    string OutputFormat = "pdf",
    string? CronExpr = null,
    string? RecipientsJson = null,
    bool Enabled = true);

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
