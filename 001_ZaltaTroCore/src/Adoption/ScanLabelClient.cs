/*
 * Sends a label photo as multipart form data to the scan-label endpoint through the shared
 * FenvoRixApiClient and turns the JSON reply into a ScanLabelResult. The body is parsed before the
 * status check, so one parse serves both paths: the error path reads "detail" and the success path
 * reads the label fields.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace ZaltaTro.Core.Adoption;

/// <summary>Calls <c>POST /api/devices/scan-label</c> (multipart image upload)
/// through the shared <see cref="FenvoRixApiClient"/>.</summary>
public class ScanLabelClient
{
    private readonly FenvoRixApiClient _api;

    public ScanLabelClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>Uploads <paramref name="imageBytes"/> as a multipart "file" part
    /// and returns the server's parsed read. A non-success status surfaces as
    /// <c>Success = false</c> with an error message.</summary>
    public async Task<ScanLabelResult> ScanAsync(byte[] imageBytes, string mimeType)
    {
        using var content = new MultipartFormDataContent();
        var fileContent = new ByteArrayContent(imageBytes);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
        // The part is always named "file" with file name "label.jpg", whatever mimeType says; only
        // the Content-Type header carries the real type.
        content.Add(fileContent, "file", "label.jpg");

        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/devices/scan-label")
        {
            Content = content,
        };

        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        if (!response.IsSuccessStatusCode)
        {
            // Without a "detail" property, the generic "Label scan failed" text is used.
            var errorMessage = root.TryGetProperty("detail", out var detail)
                ? detail.GetString()
                : "Label scan failed";
            return new ScanLabelResult(
                Success: false, Mac: null, Sn: null, Model: null, DeviceType: null,
                Confidence: 0.0, ErrorMessage: errorMessage);
        }

        // Absent fields read as null and an absent confidence as 0.0, so Success alone does not
        // mean a MAC or serial was read.
        return new ScanLabelResult(
            Success: true,
            Mac: root.TryGetProperty("mac", out var mac) ? mac.GetString() : null,
            Sn: root.TryGetProperty("sn", out var sn) ? sn.GetString() : null,
            Model: root.TryGetProperty("model", out var model) ? model.GetString() : null,
            DeviceType: root.TryGetProperty("device_type", out var dt) ? dt.GetString() : null,
            Confidence: root.TryGetProperty("confidence", out var conf) ? conf.GetDouble() : 0.0,
            ErrorMessage: null);
    }
}
