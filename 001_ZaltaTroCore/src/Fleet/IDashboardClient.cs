namespace ZaltaTro.Core.Fleet;

public interface IDashboardClient
{
    /// <summary>
    /// Returns the headline fleet counts for the dashboard.
    /// </summary>
    Task<DashboardSummary> GetSummaryAsync();

    /// <summary>
    /// Daily alarm trend (last <paramref name="days"/> days) for the AI Command Center bar chart
    /// (GET /api/v1/dashboard/daily-summary).
    /// </summary>
    Task<IReadOnlyList<AiDailySummaryDay>> GetDailySummaryAsync(int days = 7);
}
