using ZaltaTro.Core.Fleet;

namespace ZaltaTro.Core.Alerts;

/// <summary>
/// Which count the bell badge uses: the server's own aggregate, or the client's rows —
/// which are only safe to count when the page says it loaded all of them.
/// </summary>
public enum AlertCountBasis
{
    /// <summary>
    /// Counts from the server's aggregate, which does not depend on how many rows were loaded.
    /// </summary>
    ServerAggregate,
    /// <summary>
    /// Only valid when the page has reported that every row is loaded.
    /// </summary>
    ClientRows,
}

/// <summary>The bucket size of an alarm statistics series.</summary>
public enum AlertStatsBucketGranularity
{
    Hour,
    Day,
}

/// <summary>
/// How an alert sits against its acknowledgement deadline.
/// <see cref="Unknown"/> is its own case rather than a default that falls into one of the others:
/// a due time that will not parse is not evidence of any outcome.
/// </summary>
public enum AlertSlaState
{
    /// <summary>No due time set, or one that fails to parse.</summary>
    Unknown,

    /// <summary>Open, and not yet due.</summary>
    Ok,

    /// <summary>Open, and close to due.</summary>
    AtRisk,

    /// <summary>Open, and past due.</summary>
    Breached,

    /// <summary>Dismissed before the window elapsed.</summary>
    Met,

    /// <summary>Dismissed at or after the window elapsed.</summary>
    Missed,

    /// <summary>Dismissed, with no usable due time.</summary>
    Done,
}

/// <summary>
/// Active and history alerts are acknowledged through separate calls.
/// </summary>
public interface IAlertInboxClient
{
    /// <summary>
    /// The includeAcknowledged flag selects cleared alerts instead of active ones.
    /// </summary>
    Task<AlertInboxResult> GetAlertsAsync(int pageSize = 200, bool includeAcknowledged = false);
    Task<AlertInboxResult> GetHistoryAlertsAsync(int limit = 200);
    Task<AlertActionResult> AcknowledgeAlertAsync(int alertId);
    Task<AlertActionResult> AcknowledgeHistoryAlertAsync(int alertId);
    Task<AlarmStats?> GetAlarmStatsAsync();
}
