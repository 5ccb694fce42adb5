/*
 * Reads alerts (default 200, uncleared) and acknowledges one by id.
 */
namespace ZaltaTro.Core.Fleet;

public interface IAlarmClient
{
    Task<IReadOnlyList<AlarmEntry>> GetAlertsAsync(int limit = 200, bool cleared = false);
    Task AcknowledgeAsync(int alertId);
}
