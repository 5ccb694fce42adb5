/*
 * Vendor-side session client. LoginAsync takes an email and password, and Logout is synchronous.
 * The other calls read summaries, device status and per-MAC reports, or onboard a device and
 * return MQTT credentials.
 */
namespace ZaltaTro.Core.Vendor;

public interface IVendorPortalClient
{
    Task<VendorLoginResult> LoginAsync(string email, string password);
    void Logout();
    Task<VendorSummary> GetSummaryAsync();
    Task<IReadOnlyList<VendorDeviceStatus>> GetDeviceStatusAsync();
    Task<VendorMqttCredentials> OnboardDeviceAsync(string macAddress, string deviceName, string deviceModel);
    Task<VendorReport> GetReportAsync(string macAddress);
}
