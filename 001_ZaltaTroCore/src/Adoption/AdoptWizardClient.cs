/*
 * Builds a JSON body from an AdoptWizardRequest, posts it to the adopt-wizard endpoint through the
 * shared FenvoRixApiClient, and maps the reply to an AdoptWizardResult. Optional fields are sent
 * only when set. A failed status yields the server's detail text and status code, while a success
 * yields the numeric device id as a string.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Adoption;

public record AdoptWizardRequest(
    string Mac,
    int SiteId,
    string? SecurityCode = null,
    string? Ip = null,
    string? Model = null,
    string? Sn = null,
    string? DeviceType = null,
    string? Name = null,
    bool AutoAdoptViaPreclaim = false,
    string? SyncAgentInstanceId = null,
    bool ForceAdopt = false
);

public record AdoptWizardResult(
    bool Success,
    string? DeviceId,
    string? ErrorMessage,
    int? StatusCode = null
);

public class AdoptWizardClient : IAdoptWizardClient
{
    private readonly FenvoRixApiClient _api;

    public AdoptWizardClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<AdoptWizardResult> AdoptAsync(AdoptWizardRequest request)
    {
        // mac and site_id are always sent; each other key is added only when its value is
        // non-null, so unset fields are absent from the JSON rather than sent as null.
        var body = new Dictionary<string, object>
        {
            ["mac"] = request.Mac,
            ["site_id"] = request.SiteId
        };

        if (request.SecurityCode is not null)
            body["security_code"] = request.SecurityCode;

        if (request.Ip is not null)
            body["ip"] = request.Ip;

        if (request.Model is not null)
            body["model"] = request.Model;

        if (request.Sn is not null)
            body["sn"] = request.Sn;

        if (request.DeviceType is not null)
            body["device_type"] = request.DeviceType;

        if (request.Name is not null)
            body["name"] = request.Name;

        // Boolean flags are included only when true; a false flag is omitted, not sent as false.
        if (request.AutoAdoptViaPreclaim)
            body["auto_adopt_via_preclaim"] = true;

        if (request.SyncAgentInstanceId is not null)
            body["syncagent_instance_id"] = request.SyncAgentInstanceId;

        if (request.ForceAdopt)
            body["force_adopt"] = true;

        var json = JsonSerializer.Serialize(body);

        var req = new HttpRequestMessage(HttpMethod.Post, "/api/devices/adopt-wizard")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };

        var response = await _api.SendAsync(req);
        var responseBody = await response.Content.ReadAsStringAsync();

        // The body is parsed before the status check; a non-JSON error body still yields a
        // failed result.
        JsonDocument? doc = null;
        // A JsonException is swallowed only when the status is not successful; on a success status
        // a non-JSON body makes the exception propagate.
        try { doc = JsonDocument.Parse(responseBody); }
        catch (JsonException) when (!response.IsSuccessStatusCode) { }
        // With no parsed document, root is a default JsonElement; the failure branch checks doc
        // before reading it.
        var root = doc?.RootElement ?? default;

        if (!response.IsSuccessStatusCode)
        {
            // For example, a 404 with body {"detail":"not found"} gives ErrorMessage "not found",
            // and a body without detail gives "Adoption failed".
            var detail = doc is not null && root.TryGetProperty("detail", out var detailProp)
                ? detailProp.GetString()
                : "Adoption failed";

            return new AdoptWizardResult(
                Success: false,
                DeviceId: null,
                ErrorMessage: detail,
                StatusCode: (int)response.StatusCode);
        }

        // Expects a body like {"device":{"id":42}}, which yields "42"; a missing key or a
        // non-integer id throws instead of returning a failed result.
        var deviceId = root.GetProperty("device").GetProperty("id").GetInt32().ToString();

        return new AdoptWizardResult(
            Success: true,
            DeviceId: deviceId,
            ErrorMessage: null,
            StatusCode: (int)response.StatusCode);
    }
}
