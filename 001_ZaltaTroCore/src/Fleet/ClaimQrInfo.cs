namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Returned by POST /api/fleet-devices/{id}/claim-qr per
/// docs/companion-device-reporting.md § "Claim QR codes". The URL is
/// rendered as a QR code for the device.
/// </summary>
public record ClaimQrInfo(string Url, string Mac, string Ip, string Name);
