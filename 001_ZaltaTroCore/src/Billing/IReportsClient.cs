/*
 * Declares report definitions, run-now, per-report run history, and PDF download keyed by a run id
 * rather than the report id.
 */
namespace ZaltaTro.Core.Billing;

public interface IReportsClient
{
    Task<IReadOnlyList<ReportDefinition>?> GetReportsAsync();

    Task<int> CreateReportAsync(ReportCreate report);

    Task DeleteReportAsync(int id);

    Task RunNowAsync(int id);

    Task<IReadOnlyList<ReportRun>?> GetRunHistoryAsync(int id);

    Task<byte[]?> DownloadPdfAsync(int runId);
}
