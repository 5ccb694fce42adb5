namespace ZaltaTro.Core.Admin;

/// <summary>
/// Authenticated client for customer-side device-model queries.
/// Distinct from <see cref="IDeviceSupportClient"/> in that each entry carries
/// the <c>firmware_page_url</c> that drives the Firmware sidebar tab.
/// </summary>
public interface IDeviceModelsClient
{
    /// <summary>
    /// Fetch the device models available to the caller's license.
    /// Throws on auth / network failure (see <see cref="DeviceModelsException"/>);
    /// returns an empty list if the license has no device permissions yet —
    /// a fresh database is not an error condition for the UI.
    /// </summary>
    Task<IReadOnlyList<DeviceModelInfo>> GetMyDeviceModelsAsync();
}
