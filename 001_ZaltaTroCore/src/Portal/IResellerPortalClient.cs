/*
 * Reseller portal reads (dashboard, devices, alerts, SLA report, expiring contracts, profile,
 * branding) with profile update as the only write; defaults are 100 alerts, 30 days, null month.
 */
namespace ZaltaTro.Core.Portal;

public interface IResellerPortalClient
{
    Task<ResellerPortalDashboard> GetDashboardAsync();
    Task<IReadOnlyList<ResellerPortalDevice>> GetDevicesAsync();
    Task<IReadOnlyList<ResellerPortalAlert>> GetAlertsAsync(int limit = 100);
    Task<ResellerPortalSlaReport> GetSlaReportAsync(string? month = null);
    Task<IReadOnlyList<ResellerPortalContract>> GetExpiringContractsAsync(int days = 30);
    Task<ResellerPortalProfile> GetProfileAsync();
    Task UpdateProfileAsync(ResellerPortalProfileUpdate update);
    Task<PortalBranding> GetBrandingAsync();
}
