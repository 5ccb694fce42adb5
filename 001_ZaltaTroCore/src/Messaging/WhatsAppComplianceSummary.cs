/*
 * Immutable records that make up a compliance summary for a period: opt-out and retention figures,
 * audit counts by outcome, and recent audit log entries.
 */
namespace ZaltaTro.Core.Messaging
{
    /// <summary>
    /// LastEventAt and the log timestamps stay as nullable, unparsed strings.
    /// </summary>
    public record WhatsAppComplianceAuditSummary(
        int TotalRecords,
        int SuccessCount,
        int ErrorCount,
        int PendingCount,
        string? LastEventAt);

    public record WhatsAppAuditLogEntry(
        string? Timestamp,
        string? Action,
        string? Status);

    public record WhatsAppComplianceSummary(
        int PeriodDays,
        int RetentionDays,
        int OptOutCount,
        WhatsAppComplianceAuditSummary AuditSummary,
        IReadOnlyList<WhatsAppAuditLogEntry> RecentAuditLogs);
}
