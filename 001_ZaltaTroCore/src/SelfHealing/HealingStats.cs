namespace ZaltaTro.Core.SelfHealing;

/// <summary>
/// Summary counts of self-healing events. The Success / ErrorMessage pair lets a failed read be
/// told apart from genuine zeros.
/// </summary>
public record HealingStats(
    int TotalEvents,
    int AutoRecovered,
    int Failed,
    int CostSaved,
    double AvgRecoverySec,
    string UptimeImprovement,
    int HealedToday,
    int InProgress,
    double? BackupSuccessRate,
    bool Success = true,
    string? ErrorMessage = null,
    int Other = 0)
{
    /// <summary>
    /// Every count is zero and BackupSuccessRate is null, so BucketsAccountForTotal is true and
    /// UnaccountedEvents is 0 for a failed read. UptimeImprovement is set to a dash rather than a
    /// number, and Other keeps its default of zero.
    /// </summary>
    public static HealingStats Empty(string errorMessage) => new(
        TotalEvents: 0, AutoRecovered: 0, Failed: 0, CostSaved: 0, AvgRecoverySec: 0,
        UptimeImprovement: "—", HealedToday: 0, InProgress: 0, BackupSuccessRate: null,
        Success: false, ErrorMessage: errorMessage);

    /// <summary>
    /// True when the AutoRecovered, Failed, InProgress and Other buckets together add up to TotalEvents.
    /// </summary>
    public bool BucketsAccountForTotal => AutoRecovered + Failed + InProgress + Other == TotalEvents;

    /// <summary>
    /// How many events none of the buckets account for:
    /// `TotalEvents - AutoRecovered - Failed - InProgress - Other`, never below `0`.
    /// </summary>
    public int UnaccountedEvents => Math.Max(TotalEvents - AutoRecovered - Failed - InProgress - Other, 0);
}
