using System.Net.Http;
using System.Text.Json;

namespace ZaltaTro.Core.Admin;

/// <summary>
/// Carries the asset / warranty / install-location fields the admin
/// wants to PATCH onto a device.
///
/// All fields are optional and default to null.
/// </summary>
public record AssetUpdateRequest(
    string? SerialNumber = null,
    string? InstallLocation = null,
    double? Latitude = null,
    double? Longitude = null,
    string? PurchaseDate = null,
    string? WarrantyExpires = null,
    string? LicenseType = null,
    string? LicenseExpires = null,
    string? Notes = null,
    string? ContactPerson = null,
    string? ContactPhone = null,
    string? SiteName = null,
    string? RackLocation = null);

/// <summary>
/// Server response: the list of updated fields and the device id.
/// </summary>
public record AssetUpdateResponse(List<string> Updated, int DeviceId);

/// <summary>
/// Raised when an asset update fails. StatusCode carries the HTTP code.
/// </summary>
public class AssetInventoryException : Exception
{
    /// <summary>
    /// HTTP status of the failed call, so callers can branch on codes such as 404 or 422 without
    /// parsing the message.
    /// </summary>
    public int StatusCode { get; }
    /// <summary>
    /// Message should already be the server's detail text when one exists; the code is kept
    /// separately.
    /// </summary>
    public AssetInventoryException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}
