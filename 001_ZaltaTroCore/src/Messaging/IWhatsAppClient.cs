namespace ZaltaTro.Core.Messaging;

public interface IWhatsAppClient
{
    /// <summary>
    /// Returns the current WhatsApp connection status.
    /// </summary>
    Task<WhatsAppStatus> GetStatusAsync();
    /// <summary>GET /api/v1/whatsapp/analytics?hours= — send/delivery/fail totals for the last <paramref name="hours"/> hours.</summary>
    Task<WhatsAppAnalytics> GetAnalyticsAsync(int hours = 24);
    /// <summary>GET /api/v1/whatsapp/ab-results — per-template A/B breakdown.</summary>
    Task<WhatsAppAbResults> GetAbResultsAsync();
    /// <summary>GET /api/v1/whatsapp/compliance — compliance summary.</summary>
    Task<WhatsAppComplianceSummary> GetComplianceSummaryAsync();
}
