/*
 * Declares site baselines: CaptureAsync returns an int, reports and deviations are looked up by
 * site plus a second id, and CompareAsync diffs two baseline ids without any site.
 */
namespace ZaltaTro.Core.Config;

public interface IBaselineClient
{
    Task<int> CaptureAsync(int siteId);
    Task<BaselineReport?> GetReportAsync(int siteId, int baselineId);
    Task<BaselineDiff?> CompareAsync(int baselineIdA, int baselineIdB);
    Task<BaselineDeviation?> GetDeviationAsync(int siteId, int snapshotId);
    Task<IReadOnlyList<BaselineListItem>> ListAsync(int siteId, int limit = BaselineClient.MaxListLimit);
    /// <summary>
    /// A null siteId is allowed here, unlike the other site-taking members.
    /// </summary>
    Task<IReadOnlyList<BaselineReportSummary>> ListReportsAsync(int? siteId = null);
    Task DeleteAsync(int siteId, int snapshotId);
    Task<byte[]?> DownloadReportPdfAsync(int siteId, int snapshotId);
}
