/*
 * Wraps an injected API client to read and update the device asset inventory over HTTP. It can
 * list assets in pages, fetch summary counts, update one asset, and export the inventory as CSV.
 * Each public method builds a request with a relative path and sends it through the shared client.
 * A non-success status throws AssetInventoryException carrying the status code and a message taken
 * from the body's "detail" string, or a fixed fallback. Success bodies are read leniently, so
 * absent or mistyped fields become null or 0 instead of errors.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Admin;

public class AssetInventoryClient : IAssetInventoryClient
{
    /// <summary>
    /// Every request in this class goes through this client's SendAsync; it is the only state the
    /// instance holds, so the methods can be called in any order.
    /// </summary>
    private FenvoRixApiClient _api;

    public AssetInventoryClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// Builds the query string before sending. limit and offset are always included, while search
    /// and warranty_status are added only when non-empty and are percent-escaped. For example,
    /// search "rack 1" with the defaults gives
    /// "/api/inventory/assets?limit=50&amp;offset=0&amp;search=rack%201".
    /// </summary>
    public async Task<AssetInventoryPage> GetAssetsAsync(string? search = null, string? warrantyStatus = null, int limit = 50, int offset = 0)
    {
        var qs = new List<string> { $"limit={limit}", $"offset={offset}" };
        if (!string.IsNullOrEmpty(search)) qs.Add("search=" + Uri.EscapeDataString(search));
        if (!string.IsNullOrEmpty(warrantyStatus)) qs.Add("warranty_status=" + Uri.EscapeDataString(warrantyStatus));
        var path = "/api/inventory/assets?" + string.Join("&", qs);

        var req = new HttpRequestMessage(HttpMethod.Get, path);
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        // The body is read before this check so the server's error detail can go into the
        // exception message.
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch assets ({(int)response.StatusCode})";
            throw new AssetInventoryException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        var root = JsonDocument.Parse(body).RootElement;
        var items = new List<AssetInventoryItem>();
        // A missing or non-array "assets" gives an empty page instead of an error. Array entries
        // that are not objects are skipped, so the item count can be lower than the array length.
        if (root.TryGetProperty("assets", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in arr.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                items.Add(ParseAssetItem(el));
            }
        }

        // An absent total, limit or offset falls back to 0, so a zero here cannot be told apart
        // from a missing field. These values are the server's echo, not the arguments that were
        // passed in.
        var total = root.TryGetProperty("total", out var t) && t.TryGetInt32(out var tv) ? tv : 0;
        var pageLimit = root.TryGetProperty("limit", out var l) && l.TryGetInt32(out var lv) ? lv : 0;
        var pageOffset = root.TryGetProperty("offset", out var o) && o.TryGetInt32(out var ov) ? ov : 0;

        return new AssetInventoryPage(items, total, pageLimit, pageOffset);
    }

    /// <summary>
    /// Fetches four counters and maps a missing or unparseable count to 0. Because TryGetInt is
    /// used, a count sent as a numeric string such as "7" is also accepted.
    /// </summary>
    public async Task<AssetInventorySummary> GetSummaryAsync()
    {
        var req = new HttpRequestMessage(HttpMethod.Get, "/api/inventory/summary");
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch inventory summary ({(int)response.StatusCode})";
            throw new AssetInventoryException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        var root = JsonDocument.Parse(body).RootElement;
        var total = TryGetInt(root, "total_devices") ?? 0;
        var online = TryGetInt(root, "online_devices") ?? 0;
        var warrantyExpiring = TryGetInt(root, "warranty_expiring_30d") ?? 0;
        var warrantyExpired = TryGetInt(root, "warranty_expired") ?? 0;
        return new AssetInventorySummary(total, online, warrantyExpiring, warrantyExpired);
    }

    /// <summary>
    /// Sends a PUT whose JSON body holds only the non-null fields of the request. The response
    /// lists the names of the updated fields; entries in that list that are not strings are
    /// dropped, and a missing device_id reads as 0.
    /// </summary>
    public async Task<AssetUpdateResponse> UpdateAssetAsync(int deviceId, AssetUpdateRequest request)
    {
        var path = $"/api/inventory/assets/{deviceId}";
        var requestBody = BuildUpdatePayload(request);
        var content = new StringContent(requestBody, Encoding.UTF8, "application/json");
        var req = new HttpRequestMessage(HttpMethod.Put, path) { Content = content };

        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to update asset ({(int)response.StatusCode})";
            throw new AssetInventoryException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        var root = JsonDocument.Parse(body).RootElement;
        var updated = new List<string>();
        if (root.TryGetProperty("updated", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in arr.EnumerateArray())
            {
                if (el.ValueKind == JsonValueKind.String)
                    updated.Add(el.GetString() ?? "");
            }
        }
        var deviceIdVal = root.TryGetProperty("device_id", out var dev) && dev.TryGetInt32(out var dv) ? dv : 0;

        return new AssetUpdateResponse(updated, deviceIdVal);
    }

    /// <summary>
    /// The body is decoded as text only on failure, to extract the error detail. On success the raw
    /// bytes are returned without any charset decoding, so callers get the CSV exactly as the
    /// server encoded it.
    /// </summary>
    public async Task<byte[]> ExportInventoryCsvAsync()
    {
        var path = "/api/inventory/export";
        var req = new HttpRequestMessage(HttpMethod.Get, path);
        var response = await _api.SendAsync(req);

        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to export CSV ({(int)response.StatusCode})";
            throw new AssetInventoryException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        return await response.Content.ReadAsByteArrayAsync();
    }

    // ------------------------------------------------------------------
    // Helpers — JSON parsing + payload building.
    // ------------------------------------------------------------------

    private static AssetInventoryItem ParseAssetItem(JsonElement entry) => new(
        Id: TryGetInt(entry, "id") ?? 0,
        Name: TryGetString(entry, "name"),
        Mac: TryGetString(entry, "mac"),
        Ip: TryGetString(entry, "ip"),
        Model: TryGetString(entry, "model"),
        FirmwareVersion: TryGetString(entry, "firmware_version"),
        DeviceType: TryGetString(entry, "device_type"),
        Status: TryGetString(entry, "status"),
        SerialNumber: TryGetString(entry, "serial_number"),
        InstallLocation: TryGetString(entry, "install_location"),
        PurchaseDate: TryGetString(entry, "purchase_date"),
        WarrantyExpires: TryGetString(entry, "warranty_expires"),
        LicenseType: TryGetString(entry, "license_type"),
        LicenseExpires: TryGetString(entry, "license_expires"),
        Notes: TryGetString(entry, "notes"),
        ContactPerson: TryGetString(entry, "contact_person"),
        ContactPhone: TryGetString(entry, "contact_phone"),
        SiteName: TryGetString(entry, "site_name"),
        RackLocation: TryGetString(entry, "rack_location"),
        Latitude: TryGetDouble(entry, "latitude"),
        Longitude: TryGetDouble(entry, "longitude"),
        CreatedAt: TryGetString(entry, "created_at"),
        LastSeen: TryGetString(entry, "last_seen"),
        WarrantyStatus: TryGetString(entry, "warranty_status"),
        WarrantyDaysLeft: TryGetInt(entry, "warranty_days_left"),
        LicenseStatus: TryGetString(entry, "license_status"),
        LicenseDaysLeft: TryGetInt(entry, "license_days_left")
    );

    /// <summary>
    /// Because null means "leave out", this payload cannot clear a field by sending null, while an
    /// empty string is non-null and is sent. A request with only Notes = "x" serializes to
    /// {"notes":"x"}, and a request with every field null gives "{}".
    /// </summary>
    private static string BuildUpdatePayload(AssetUpdateRequest request)
    {
        // Only emit fields that were explicitly populated; absent fields are
        // left out of the payload rather than sent as null.
        var dict = new Dictionary<string, object?>();
        if (request.SerialNumber != null) dict["serial_number"] = request.SerialNumber;
        if (request.InstallLocation != null) dict["install_location"] = request.InstallLocation;
        if (request.Latitude != null) dict["latitude"] = request.Latitude;
        if (request.Longitude != null) dict["longitude"] = request.Longitude;
        if (request.PurchaseDate != null) dict["purchase_date"] = request.PurchaseDate;
        if (request.WarrantyExpires != null) dict["warranty_expires"] = request.WarrantyExpires;
        if (request.LicenseType != null) dict["license_type"] = request.LicenseType;
        if (request.LicenseExpires != null) dict["license_expires"] = request.LicenseExpires;
        if (request.Notes != null) dict["notes"] = request.Notes;
        if (request.ContactPerson != null) dict["contact_person"] = request.ContactPerson;
        if (request.ContactPhone != null) dict["contact_phone"] = request.ContactPhone;
        if (request.SiteName != null) dict["site_name"] = request.SiteName;
        if (request.RackLocation != null) dict["rack_location"] = request.RackLocation;

        return JsonSerializer.Serialize(dict);
    }

    /// <summary>
    /// Accepts a JSON number that fits Int32 or a string that parses as an int. So 42 and "42" both
    /// give 42, but 4.2, "4.2", or a value beyond Int32 give null, as do booleans, objects and
    /// null.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop)) return null;
        return prop.ValueKind switch
        {
            JsonValueKind.Number => prop.TryGetInt32(out var v) ? v : null,
            JsonValueKind.String => int.TryParse(prop.GetString(), out var v) ? v : null,
            _ => null
        };
    }

    /// <summary>
    /// String values are parsed with the invariant culture, so "12.5" reads as 12.5 whatever the
    /// machine's locale is. Numbers are read directly, and any other kind of value yields null.
    /// </summary>
    private static double? TryGetDouble(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop)) return null;
        return prop.ValueKind switch
        {
            JsonValueKind.Number => prop.TryGetDouble(out var v) ? v : null,
            JsonValueKind.String => double.TryParse(prop.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null,
            _ => null
        };
    }

    /// <summary>
    /// Numbers are returned as their raw JSON text, for example 12 becomes "12" and 1.50 stays
    /// "1.50". Booleans, objects, arrays and JSON null all give null.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop)) return null;
        return prop.ValueKind switch
        {
            JsonValueKind.String => prop.GetString(),
            JsonValueKind.Number => prop.ToString(),
            JsonValueKind.Null => null,
            _ => null
        };
    }

    /// <summary>
    /// Any failure while reading the body falls back to the supplied message. The catch-all covers
    /// an empty or non-JSON body, such as an HTML error page, and also a root that is not an
    /// object, where TryGetProperty throws.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String)
            {
                // A "detail" that is present but not a string, such as a list of validation
                // errors, is ignored, and the fallback is used instead.
                return detail.GetString() ?? fallback;
            }
        }
        catch
        {
            // fall through
        }
        return fallback;
    }
}
