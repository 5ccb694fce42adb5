/*
 * Admin operations over vendors. Applications are approved or rejected by integer id, devices are
 * listed per string vendor id, and public display names are set per MAC address.
 */
namespace ZaltaTro.Core.Vendor;

public interface IVendorAdminClient
{
    Task<IReadOnlyList<VendorApplication>> GetApplicationsAsync();
    Task ApproveApplicationAsync(int applicationId, string password);
    Task RejectApplicationAsync(int applicationId);

    Task<IReadOnlyList<VendorAdminDevice>> GetDevicesAsync(string vendorId);

    Task UpdatePublicDisplayAsync(string macAddress, string publicVendorName, string publicModelName);
}
