/*
 * Async contract for per-portal analytics, a byte-array export and guest sessions.
 */
namespace ZaltaTro.Core.Portal;

public interface IPortalAnalyticsClient
{
    Task<PortalAnalytics> GetAnalyticsAsync(int portalId, int days = 30);
    Task<byte[]> ExportAsync(int portalId);
    Task<IReadOnlyList<GuestSession>> GetSessionsAsync(int portalId);
}
