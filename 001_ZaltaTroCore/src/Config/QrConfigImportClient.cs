/*
 * Uploads a device configuration taken from a QR code to the config-management import endpoint as
 * a multipart file upload. A failed HTTP response becomes a QrConfigImportException that carries
 * the status code and, if the server returned one, its JSON detail message.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Config;

public sealed class QrConfigImportClient : IQrConfigImportClient
{
    private readonly FenvoRixApiClient _api;

    public QrConfigImportClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task ImportAsync(QrConfigPayload payload)
    {
        var jsonBody = JsonSerializer.Serialize(new
        {
            device_id = payload.DeviceId,
            config_text = payload.ConfigText,
        });
        // The JSON is sent as a file part named "file" with the filename qr-config.json, not as a
        // plain JSON request body.
        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(jsonBody, Encoding.UTF8, "application/json"), "file", "qr-config.json");

        var response = await _api.SendAsync(
            new HttpRequestMessage(HttpMethod.Post, "/api/config-mgmt/configs/import") { Content = content });
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The response body is read before the status check so that a failure message can come
            // from the server's own detail text.
            throw new QrConfigImportException((int)response.StatusCode, ExtractDetail(body, $"QR configuration import failed ({(int)response.StatusCode})."));
        }
    }

    /// <summary>
    /// Returns the body's "detail" property when it is a string; a body that fails to parse as
    /// JSON, or a missing or non-string detail, gives the supplied fallback text.
    /// </summary>
    private static string ExtractDetail(string body, string fallback)
    {
        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            return doc.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String
                ? detail.GetString() ?? fallback
                : fallback;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }
}
