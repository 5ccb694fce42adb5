/*
 * Immutable records for a vendor login result, a vendor's device counts and a device entry, whose
 * two public name fields default to null when omitted.
 */
namespace ZaltaTro.Core.Vendor;

public record VendorLoginResult(string AccessToken, string TokenType, string VendorId);

public record VendorSummary(
    string VendorId,
    int TotalDevices,
    int ActiveDevices,
    int ConnectedDevices,
    int SlotsLeft);

public record VendorAdminDevice(
    string MacAddress,
    string DeviceName,
    string DeviceModel,
    string MqttClientId,
    string TopicPrefix,
    string Status,
    string ExpiresAt,
    string CreatedAt,
    string? PublicVendorName = null,
    string? PublicModelName = null);
