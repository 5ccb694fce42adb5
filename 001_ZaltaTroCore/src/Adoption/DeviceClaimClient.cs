/*
 * Sends one adoption claim for a device to the cloud through the shared FenvoRixApiClient and maps
 * the reply into a DeviceClaimResult. Unlike ClaimStatusClient, a non-success status does not
 * throw. Instead, the body's "detail" string, or "Claim failed" if it is absent, becomes the error
 * message alongside the numeric status code.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Adoption;

/// <summary>
/// One-shot adoption claim via POST /api/devices/claim.
/// </summary>
public class DeviceClaimClient : IDeviceClaimClient
{
    private readonly FenvoRixApiClient _api;

    public DeviceClaimClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async System.Threading.Tasks.Task<DeviceClaimResult> ClaimAsync(DeviceClaimRequest request)
    {
        // The MAC and security code are always sent. Each optional field below is added only when
        // present, so the JSON omits it rather than sending null.
        var body = new Dictionary<string, object?>
        {
            ["mac_address"] = request.MacAddress,
            ["security_code"] = request.SecurityCode,
        };
        if (request.DeviceModel != null)
        {
            body["device_model"] = request.DeviceModel;
        }
        if (request.BaselineProfileId.HasValue)
        {
            body["baseline_profile_id"] = request.BaselineProfileId.Value;
        }
        if (request.SiteId.HasValue)
        {
            body["site_id"] = request.SiteId.Value;
        }

        var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/devices/claim")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(httpRequest);
        var json = await response.Content.ReadAsStringAsync();
        // The body is parsed before the status check, so even an error reply must be JSON. An
        // empty or non-JSON body throws here instead of producing a failure result.
        var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        if (!response.IsSuccessStatusCode)
        {
            var detail = root.TryGetProperty("detail", out var d) ? d.GetString() : "Claim failed";
            return new DeviceClaimResult(Success: false, DeviceId: null, ZtpStatus: null, ErrorMessage: detail, StatusCode: (int)response.StatusCode);
        }

        string? deviceId = null;
        string? status = null;
        if (root.TryGetProperty("device", out var deviceEl) && deviceEl.TryGetProperty("id", out var idEl))
        {
            // A numeric id such as 17 becomes "17". When "device" or its "id" is missing, DeviceId
            // stays null even though the claim still reports success.
            deviceId = idEl.GetInt32().ToString();
        }

        // The claim response may carry a ztp block with the provisioning status.
        if (root.TryGetProperty("ztp", out var ztp)
            && ztp.ValueKind == JsonValueKind.Object
            && ztp.TryGetProperty("status", out var statusEl))
        {
            status = statusEl.GetString();
        }

        // Success is true whenever the status code was successful, whether or not a device id or
        // ZTP status was found.
        return new DeviceClaimResult(Success: true, DeviceId: deviceId, ZtpStatus: status, ErrorMessage: null, StatusCode: (int)response.StatusCode);
    }
}
