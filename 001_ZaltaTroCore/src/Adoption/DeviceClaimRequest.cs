namespace ZaltaTro.Core.Adoption;

/// <summary>What to send to the server's device-claim endpoint -- identifies a
/// device by MAC and its security code, optionally pre-assigned to a baseline
/// profile and site.</summary>
/// <param name="MacAddress">The device's MAC address, as printed or scanned.</param>
/// <param name="SecurityCode">The device's pairing/security code.</param>
/// <param name="DeviceModel">An optional friendly model name.</param>
/// <param name="BaselineProfileId">If set, the claimed device is pre-assigned to
/// this baseline profile.</param>
/// <param name="SiteId">If set, the claimed device is assigned to this site.</param>
public record DeviceClaimRequest(
    string MacAddress,
    string SecurityCode,
    string? DeviceModel = null,
    int? BaselineProfileId = null,
    int? SiteId = null
);
