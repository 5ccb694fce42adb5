/*
 * Queries audit logs by optional action, resource and user email filters, paged by offset, and
 * exports the same filters as CSV bytes.
 */
namespace ZaltaTro.Core.Admin;

public interface IAuditLogClient
{
    Task<AuditLogPage> GetAuditLogsAsync(string? action = null, string? resource = null, string? userEmail = null, int offset = 0);
    Task<byte[]> ExportCsvAsync(string? action = null, string? resource = null, string? userEmail = null);
}
