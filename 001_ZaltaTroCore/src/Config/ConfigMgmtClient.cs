/*
 * Wraps the server's config-management HTTP endpoints for device config backups, restore, QR
 * export, bulk import and export, the firmware catalog, firmware upload, deploy and tasks, and
 * zero-touch provisioning (ZTP) entries. Each method builds an HttpRequestMessage with a relative
 * path, sends it through the shared _api, and on a non-success status throws ConfigMgmtException
 * carrying the status code and a message from ExtractDetailMessage. Methods that return data parse
 * the body with System.Text.Json into result records and fall back to empty or default results
 * when the body is not valid JSON. TryGetInt, TryGetLong and TryGetString let missing or mistyped
 * fields become null instead of failing the whole parse. The only state is _api, so the calls need
 * no particular order, and only the restore sets its own cancellation timeout.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Config;

/// <summary>
/// ConfigMgmtClient: client for the server's config-management endpoints. Every call goes
/// through FenvoRixApiClient.SendAsync.
/// The restore awaits the server's push to a real device, so it is given a 120s client-side
/// timeout; everything else returns fast.
/// </summary>
public class ConfigMgmtClient : IConfigMgmtClient
{
    /// <summary>
    /// Used both to build the restore's CancellationTokenSource and in the timeout message text, so
    /// changing it updates both: at 120 seconds the message reads "within 120s" because
    /// TotalSeconds is formatted with no decimals.
    /// </summary>
    public static readonly TimeSpan RestoreTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// The only field: every request goes through this shared client. This class never creates or
    /// disposes it.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public ConfigMgmtClient(FenvoRixApiClient api) => _api = api;

    /// <summary>
    /// Posts a backup for deviceId and maps the reply to ConfigBackupResult. An HTTP error status
    /// throws, and so does a 2xx body that carries an "error" string. A body that is not JSON
    /// yields a zeroed result.
    /// </summary>
    public async Task<ConfigBackupResult> BackupAsync(int deviceId, ConfigBackupRequest? request = null)
    {
        HttpContent? content = null;
        // A body is attached only when ConfigText is set. Otherwise the POST goes out with no
        // content, so VersionLabel and Source are dropped whenever ConfigText is null.
        if (request is not null && request.ConfigText is not null)
        {
            // Values are object?, so a null VersionLabel or Source is serialized as an explicit
            // JSON null under its snake_case key, not left out.
            var body = new Dictionary<string, object?>
            {
                ["config_text"] = request.ConfigText,
                ["version_label"] = request.VersionLabel,
                ["source"] = request.Source,
            };
            content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }

        // deviceId is an int, so interpolating it into the path needs no escaping.
        var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"/api/config-mgmt/configs/{deviceId}/backup") { Content = content };
        var response = await _api.SendAsync(httpRequest);
        // The body is read before the status check so the error path can pull the server's
        // "detail" out of it.
        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The fallback is used only when ExtractDetailMessage finds nothing usable, e.g.
            // "Failed to back up config for device 7 (500)".
            var fallback = $"Failed to back up config for device {deviceId} ({(int)response.StatusCode})";
            throw new ConfigMgmtException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(responseBody).RootElement;
            // Even a 2xx reply may signal failure through an "error" string. Its "message" is
            // preferred when it is a string, else the error text itself, and the exception carries
            // the success status code. The catch below only handles JsonException, so this
            // exception reaches the caller.
            if (root.TryGetProperty("error", out var errorProp) && errorProp.ValueKind == JsonValueKind.String)
            {
                var msg = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString()! : errorProp.GetString()!;
                throw new ConfigMgmtException((int)response.StatusCode, msg);
            }

            // Missing fields default to 0 or the empty string. The warning is kept only when it is
            // a JSON string, so a non-string warning reads as no warning.
            var id = root.TryGetProperty("id", out var idProp) ? idProp.GetInt32() : 0;
            var message = root.TryGetProperty("message", out var msgProp) ? msgProp.GetString() ?? string.Empty : string.Empty;
            var version = root.TryGetProperty("version", out var vProp) ? vProp.GetInt32() : 0;
            var source = root.TryGetProperty("source", out var sProp) ? sProp.GetString() ?? string.Empty : string.Empty;
            string? warning = root.TryGetProperty("warning", out var wProp) && wProp.ValueKind == JsonValueKind.String ? wProp.GetString() : null;
            return new ConfigBackupResult(id, message, version, source, warning);
        }
        catch (JsonException)
        {
            // A body that is not JSON becomes an all-default result with no warning argument, so
            // callers see id 0 rather than an exception.
            return new ConfigBackupResult(0, string.Empty, 0, string.Empty);
        }
    }

    /// <summary>
    /// Lists backups newest-first or in whatever order the server sends. limit is written straight
    /// into the query string, so the default 20 produces "?limit=20".
    /// </summary>
    public async Task<IReadOnlyList<ConfigBackupEntry>> BackupHistoryAsync(int deviceId, int limit = 20)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/config-mgmt/configs/{deviceId}?limit={limit}");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch config backup history for device {deviceId} ({(int)response.StatusCode})";
            throw new ConfigMgmtException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            // A well-formed reply that is not a top-level array gives an empty list, the same as
            // an unparseable one, so an empty result does not prove that the device has no
            // backups.
            if (root.ValueKind != JsonValueKind.Array)
                return Array.Empty<ConfigBackupEntry>();

            var entries = new List<ConfigBackupEntry>();
            foreach (var item in root.EnumerateArray())
            {
                // Non-object array items are skipped silently, so the list can be shorter than the
                // server's array.
                if (item.ValueKind != JsonValueKind.Object) continue;
                // device_id falls back to the requested deviceId when it is absent or not an int.
                // Numeric strings are accepted through TryGetInt, so "5" and 5 both give 5.
                entries.Add(new ConfigBackupEntry(
                    TryGetInt(item, "id") ?? 0,
                    TryGetInt(item, "device_id") ?? deviceId,
                    TryGetInt(item, "version") ?? 0,
                    TryGetString(item, "version_label"),
                    TryGetString(item, "source") ?? string.Empty,
                    TryGetString(item, "config_hash"),
                    TryGetString(item, "created_by"),
                    TryGetString(item, "created_at"),
                    TryGetString(item, "config_preview")));
            }
            return entries;
        }
        catch (JsonException)
        {
            return Array.Empty<ConfigBackupEntry>();
        }
    }

    /// <summary>
    /// Fetches one stored version including its full config_text. An error status throws, while a
    /// 2xx body that is not a JSON object, or not JSON at all, returns null, so callers must handle
    /// both outcomes.
    /// </summary>
    public async Task<ConfigSavedVersion?> GetConfigVersionAsync(int deviceId, int version)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/config-mgmt/configs/{deviceId}/{version}");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch saved config v{version} for device {deviceId} ({(int)response.StatusCode})";
            throw new ConfigMgmtException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            // The id fields fall back to 0, the requested deviceId and the requested version
            // respectively. The optional text fields stay null when absent or not strings.
            return new ConfigSavedVersion(
                TryGetInt(root, "id") ?? 0,
                TryGetInt(root, "device_id") ?? deviceId,
                TryGetInt(root, "version") ?? version,
                TryGetString(root, "version_label"),
                TryGetString(root, "source") ?? string.Empty,
                TryGetString(root, "config_hash"),
                TryGetString(root, "created_by"),
                TryGetString(root, "created_at"),
                TryGetString(root, "config_text"),
                TryGetString(root, "config_preview"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Asks the server to restore the stored version, optionally pushing it to the device. When
    /// request is null, apply_to_device is sent as true, so a bare call goes beyond restoring the
    /// stored copy and also pushes it to the device.
    /// </summary>
    public async Task<ConfigRestoreResult> RestoreAsync(int deviceId, int version, ConfigRestoreRequest? request = null)
    {
        var body = new Dictionary<string, object?> { ["apply_to_device"] = request?.ApplyToDevice ?? true };
        var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"/api/config-mgmt/configs/{deviceId}/restore/{version}")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };

        // The token source is disposed when the method exits. Its 120-second countdown starts
        // here, before SendAsync is called.
        using var cts = new CancellationTokenSource(RestoreTimeout);
        HttpResponseMessage response;
        // Only SendAsync gets the token, so the body read below is not bound by RestoreTimeout. A
        // cancellation within the window becomes ConfigMgmtException with status 0, and that 0 is
        // how callers can tell a client-side timeout from an HTTP error status.
        try { response = await _api.SendAsync(httpRequest, cts.Token); }
        catch (OperationCanceledException) { throw new ConfigMgmtException(0, $"Config restore did not respond within {RestoreTimeout.TotalSeconds:F0}s (client-side timeout; the device push and rollback-verification may still be running server-side -- check backup history before retrying)"); }
        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to restore config v{version} for device {deviceId} ({(int)response.StatusCode})";
            throw new ConfigMgmtException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(responseBody).RootElement;
            string? pushStatus = null;
            string? pushResultRaw = null;
            // push_result is used only when it is an object. Its raw JSON is kept verbatim for
            // callers, and its "status" is pulled out only when it is a string.
            if (root.TryGetProperty("push_result", out var pushEl) && pushEl.ValueKind == JsonValueKind.Object)
            {
                pushResultRaw = pushEl.GetRawText();
                if (pushEl.TryGetProperty("status", out var statusProp) && statusProp.ValueKind == JsonValueKind.String)
                    pushStatus = statusProp.GetString();
            }

            var message = root.TryGetProperty("message", out var msgProp) ? msgProp.GetString() ?? string.Empty : string.Empty;
            var newVersion = root.TryGetProperty("new_version", out var nvProp) ? nvProp.GetInt32() : 0;
            // applied is true only for the JSON literal true. A missing field, the string "true"
            // or 1 all give false.
            var applied = root.TryGetProperty("applied", out var appliedProp) && appliedProp.ValueKind == JsonValueKind.True;
            // rollback_task_id is read only when it is a JSON number, so a numeric string here
            // gives null, unlike fields read through TryGetInt.
            int? rollbackTaskId = root.TryGetProperty("rollback_task_id", out var rtProp) && rtProp.ValueKind == JsonValueKind.Number
                ? rtProp.GetInt32()
                : null;
            string? rollbackVerification = root.TryGetProperty("rollback_verification", out var rvProp) && rvProp.ValueKind == JsonValueKind.String
                ? rvProp.GetString()
                : null;

            return new ConfigRestoreResult(message, newVersion, applied, pushStatus, pushResultRaw, rollbackTaskId, rollbackVerification);
        }
        catch (JsonException)
        {
            // A body that is not JSON gives a result with applied false and no push status, and
            // the two rollback fields are not passed.
            return new ConfigRestoreResult(string.Empty, 0, false, null);
        }
    }

    /// <summary>
    /// POSTs with no body and returns the server-rendered QR as base64 text. The truncated flag is
    /// true only when the JSON literal true is present.
    /// </summary>
    public async Task<ConfigQrExportResult> ExportQrAsync(int deviceId)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/config-mgmt/configs/export-qr/{deviceId}");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to export config QR for device {deviceId} ({(int)response.StatusCode})";
            throw new ConfigMgmtException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            // Fields missing from the reply fall back: device_id to the requested id, version to
            // 0, qr_base64 to the empty string.
            return new ConfigQrExportResult(
                TryGetInt(root, "device_id") ?? deviceId,
                TryGetInt(root, "version") ?? 0,
                TryGetString(root, "qr_base64") ?? string.Empty,
                root.TryGetProperty("truncated", out var truncProp) && truncProp.ValueKind == JsonValueKind.True);
        }
        catch (JsonException)
        {
            return new ConfigQrExportResult(deviceId, 0, string.Empty, false);
        }
    }

    /// <summary>
    /// Uploads a file of configs as multipart form data. The form is disposed when the method
    /// returns, which also disposes the file part added to it.
    /// </summary>
    public async Task<ConfigImportResult> ImportConfigsAsync(string fileName, byte[] fileBytes, string contentType = "application/json")
    {
        using var form = new MultipartFormDataContent();
        var fileContent = new ByteArrayContent(fileBytes);
        // The part's Content-Type comes from the caller and defaults to application/json. No check
        // is made that the bytes match it.
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        // The server reads the part named "file". fileName is sent as the part's filename and also
        // appears in the fallback error, e.g. "Failed to import config file configs.json (400)".
        form.Add(fileContent, "file", fileName);

        var request = new HttpRequestMessage(HttpMethod.Post, "/api/config-mgmt/configs/import") { Content = form };
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to import config file {fileName} ({(int)response.StatusCode})";
            throw new ConfigMgmtException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            // Only "message" and "count" are read. A count sent as a numeric string still parses
            // through TryGetInt.
            return new ConfigImportResult(
                TryGetString(root, "message") ?? string.Empty,
                TryGetInt(root, "count") ?? 0);
        }
        catch (JsonException)
        {
            return new ConfigImportResult(string.Empty, 0);
        }
    }

    /// <summary>
    /// Sends jsonPayload as the request body unchanged, without parsing or validating it
    /// client-side, so malformed JSON is rejected only by the server.
    /// </summary>
    public async Task<ConfigImportJsonResult> ImportConfigJsonAsync(string jsonPayload)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/config-mgmt/configs/import-json")
        {
            Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to import config JSON ({(int)response.StatusCode})";
            throw new ConfigMgmtException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            return new ConfigImportJsonResult(TryGetString(root, "message") ?? string.Empty);
        }
        catch (JsonException)
        {
            return new ConfigImportJsonResult(string.Empty);
        }
    }

    /// <summary>
    /// Returns the raw export body untouched plus a count of its top-level array elements.
    /// </summary>
    public async Task<ConfigExportAllResult> ExportAllConfigsAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/config-mgmt/configs/export");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to export all configs ({(int)response.StatusCode})";
            throw new ConfigMgmtException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            // The count is the array length only when the root is an array. A body like
            // [{...},{...}] gives 2, and an object root gives 0.
            return new ConfigExportAllResult(body, root.ValueKind == JsonValueKind.Array ? root.GetArrayLength() : 0);
        }
        catch (JsonException)
        {
            // An unparseable body is still handed back in full with a count of 0, so the caller
            // keeps whatever the server sent.
            return new ConfigExportAllResult(body, 0);
        }
    }

    /// <summary>
    /// Lists firmware images. Non-object items are skipped, and a non-array or non-JSON body gives
    /// an empty list.
    /// </summary>
    public async Task<IReadOnlyList<FirmwareCatalogEntry>> GetFirmwareCatalogAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/config-mgmt/firmware");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch firmware catalog ({(int)response.StatusCode})";
            throw new ConfigMgmtException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.ValueKind != JsonValueKind.Array)
                return Array.Empty<FirmwareCatalogEntry>();

            var entries = new List<FirmwareCatalogEntry>();
            foreach (var item in root.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                // file_size is read through TryGetLong so images over the int range keep their
                // size. checksum_verified is true only for the JSON literal true.
                entries.Add(new FirmwareCatalogEntry(
                    TryGetInt(item, "id") ?? 0,
                    TryGetString(item, "model") ?? string.Empty,
                    TryGetString(item, "version") ?? string.Empty,
                    TryGetString(item, "filename") ?? string.Empty,
                    TryGetString(item, "url") ?? string.Empty,
                    TryGetLong(item, "file_size") ?? 0,
                    TryGetString(item, "sha256_checksum"),
                    item.TryGetProperty("checksum_verified", out var cvProp) && cvProp.ValueKind == JsonValueKind.True,
                    TryGetString(item, "created_at"),
                    TryGetString(item, "release_notes")));
            }
            return entries;
        }
        catch (JsonException)
        {
            return Array.Empty<FirmwareCatalogEntry>();
        }
    }

    /// <summary>
    /// Uploads a firmware image as multipart form data with text fields and a file part.
    /// </summary>
    public async Task<FirmwareUploadResult> UploadFirmwareAsync(FirmwareUploadRequest request)
    {
        // model and version are always sent. The auto-delete flag goes as the lowercase string
        // "true" or "false" because form fields are plain text.
        using var form = new MultipartFormDataContent
        {
            { new StringContent(request.Model), "model" },
            { new StringContent(request.Version), "version" },
            { new StringContent(request.AutoDeleteAfterDeploy ? "true" : "false"), "auto_delete_after_deploy" },
        };
        // The optional fields are added only when non-null, so a null release note or checksum is
        // absent from the form rather than sent empty.
        if (request.ReleaseNotes is not null) form.Add(new StringContent(request.ReleaseNotes), "release_notes");
        if (request.ExpectedChecksum is not null) form.Add(new StringContent(request.ExpectedChecksum), "expected_checksum");
        var fileContent = new ByteArrayContent(request.FileBytes);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(request.ContentType);
        // The file part is named "file" and uses the caller's content type and file name as given.
        form.Add(fileContent, "file", request.FileName);

        var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/config-mgmt/firmware/upload") { Content = form };
        var response = await _api.SendAsync(httpRequest);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to upload firmware {request.Model} {request.Version} ({(int)response.StatusCode})";
            throw new ConfigMgmtException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            // Both "checksum" and "sha256_checksum" are read independently, each only when it is a
            // string. file_size uses TryGetInt64 directly, so a numeric string here gives 0
            // instead of being parsed.
            return new FirmwareUploadResult(
                root.TryGetProperty("id", out var idProp) ? idProp.GetInt32() : 0,
                root.TryGetProperty("model", out var mProp) ? mProp.GetString() ?? string.Empty : string.Empty,
                root.TryGetProperty("version", out var vProp) ? vProp.GetString() ?? string.Empty : string.Empty,
                root.TryGetProperty("filename", out var fnProp) ? fnProp.GetString() ?? string.Empty : string.Empty,
                root.TryGetProperty("url", out var urlProp) ? urlProp.GetString() ?? string.Empty : string.Empty,
                root.TryGetProperty("file_size", out var sizeProp) && sizeProp.TryGetInt64(out var size) ? size : 0,
                root.TryGetProperty("checksum", out var csProp) && csProp.ValueKind == JsonValueKind.String ? csProp.GetString() : null,
                root.TryGetProperty("sha256_checksum", out var shaProp) && shaProp.ValueKind == JsonValueKind.String ? shaProp.GetString() : null,
                root.TryGetProperty("checksum_verified", out var verProp) && verProp.ValueKind == JsonValueKind.True);
        }
        catch (JsonException)
        {
            return new FirmwareUploadResult(0, string.Empty, string.Empty, string.Empty, string.Empty, 0, null, null, false);
        }
    }

    /// <summary>
    /// Requests a deploy of one firmware image to a list of devices, either right away or at
    /// ScheduledAt.
    /// </summary>
    public async Task<FirmwareDeployResult> DeployFirmwareAsync(FirmwareDeployRequest request)
    {
        // device_ids is serialized as a JSON array of whatever collection the request holds.
        var body = new Dictionary<string, object?>
        {
            ["firmware_id"] = request.FirmwareId,
            ["device_ids"] = request.DeviceIds,
        };
        // scheduled_at is sent only when set. It is converted to UTC and written in round-trip "o"
        // format, so 14:00 at offset +02:00 goes out as the 12:00 UTC instant with a trailing Z.
        if (request.ScheduledAt.HasValue)
            body["scheduled_at"] = request.ScheduledAt.Value.UtcDateTime.ToString("o");

        var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/config-mgmt/firmware/deploy")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(httpRequest);
        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to deploy firmware {request.FirmwareId} ({(int)response.StatusCode})";
            throw new ConfigMgmtException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(responseBody).RootElement;
            var deviceIds = new List<int>();
            // The returned device list keeps only entries that fit an int. Other values are
            // dropped, so it can be shorter than the server's array.
            if (root.TryGetProperty("device_ids", out var idsProp) && idsProp.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in idsProp.EnumerateArray())
                {
                    if (item.TryGetInt32(out var id)) deviceIds.Add(id);
                }
            }
            // scheduled_at is handed back as the server's raw string and not parsed into a date,
            // so its format is whatever the server chose.
            return new FirmwareDeployResult(
                root.TryGetProperty("message", out var msgProp) ? msgProp.GetString() ?? string.Empty : string.Empty,
                deviceIds,
                root.TryGetProperty("scheduled_at", out var schedProp) && schedProp.ValueKind == JsonValueKind.String
                    ? schedProp.GetString()
                    : null);
        }
        catch (JsonException)
        {
            return new FirmwareDeployResult(string.Empty, Array.Empty<int>(), null);
        }
    }

    /// <summary>
    /// Deletes a firmware image. The body is read only on failure, and a success status returns
    /// with nothing further checked.
    /// </summary>
    public async Task DeleteFirmwareAsync(int firmwareId)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/config-mgmt/firmware/{firmwareId}");
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to delete firmware {firmwareId} ({(int)response.StatusCode})";
            throw new ConfigMgmtException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    /// <summary>
    /// Lists firmware tasks, optionally filtered by status.
    /// </summary>
    public async Task<IReadOnlyList<FirmwareTaskEntry>> GetFirmwareTasksAsync(string? status = null)
    {
        // A null, empty or whitespace-only status sends no query at all. Other values are
        // URL-escaped, so "in progress" becomes "?status=in%20progress".
        var url = string.IsNullOrWhiteSpace(status)
            ? "/api/config-mgmt/firmware/tasks"
            : $"/api/config-mgmt/firmware/tasks?status={Uri.EscapeDataString(status)}";

        var request = new HttpRequestMessage(HttpMethod.Get, url);
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch firmware tasks ({(int)response.StatusCode})";
            throw new ConfigMgmtException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.ValueKind != JsonValueKind.Array)
                return Array.Empty<FirmwareTaskEntry>();

            var entries = new List<FirmwareTaskEntry>();
            foreach (var item in root.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                // device_id and firmware_id stay nullable, so a task whose device or image is
                // missing yields null rather than 0. status defaults to the empty string and
                // progress to 0.
                entries.Add(new FirmwareTaskEntry(
                    TryGetInt(item, "id") ?? 0,
                    TryGetInt(item, "device_id"),
                    TryGetInt(item, "firmware_id"),
                    TryGetString(item, "device_name"),
                    TryGetString(item, "firmware_version"),
                    TryGetString(item, "status") ?? string.Empty,
                    TryGetInt(item, "progress") ?? 0,
                    TryGetString(item, "created_at"),
                    TryGetString(item, "started_at"),
                    TryGetString(item, "scheduled_at")));
            }
            return entries;
        }
        catch (JsonException)
        {
            return Array.Empty<FirmwareTaskEntry>();
        }
    }

    /// <summary>
    /// Cancels a task by sending DELETE to its URL. As with the other deletes, success returns
    /// nothing and failure throws with the server's detail.
    /// </summary>
    public async Task CancelFirmwareTaskAsync(int taskId)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/config-mgmt/firmware/tasks/{taskId}");
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to cancel firmware task {taskId} ({(int)response.StatusCode})";
            throw new ConfigMgmtException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    /// <summary>
    /// Lists ZTP entries, including both config_preview and the full config_text when the server
    /// sends them.
    /// </summary>
    public async Task<IReadOnlyList<ZtpConfigEntry>> GetZtpConfigsAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/config-mgmt/ztp");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch ZTP configs ({(int)response.StatusCode})";
            throw new ConfigMgmtException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.ValueKind != JsonValueKind.Array)
                return Array.Empty<ZtpConfigEntry>();

            var entries = new List<ZtpConfigEntry>();
            foreach (var item in root.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                entries.Add(new ZtpConfigEntry(
                    TryGetInt(item, "id") ?? 0,
                    TryGetString(item, "mac_address") ?? string.Empty,
                    TryGetString(item, "model"),
                    TryGetInt(item, "firmware_id"),
                    item.TryGetProperty("is_active", out var activeProp) && activeProp.ValueKind == JsonValueKind.True,
                    TryGetString(item, "provisioned_at"),
                    TryGetString(item, "created_at"),
                    TryGetString(item, "config_preview"),
                    TryGetString(item, "config_text")));
            }
            return entries;
        }
        catch (JsonException)
        {
            return Array.Empty<ZtpConfigEntry>();
        }
    }

    /// <summary>
    /// Creates a ZTP entry and returns its new id. It returns 0 when the reply has no id or is not
    /// JSON, so 0 means the id is unknown, not a failed call.
    /// </summary>
    public async Task<int> CreateZtpConfigAsync(ZtpConfigCreate config)
    {
        // Null Model or FirmwareId is sent as an explicit JSON null, not omitted.
        var body = new Dictionary<string, object?>
        {
            ["mac_address"] = config.MacAddress,
            ["config_text"] = config.ConfigText,
            ["model"] = config.Model,
            ["firmware_id"] = config.FirmwareId,
        };
        var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/config-mgmt/ztp")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(httpRequest);
        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to create ZTP config for {config.MacAddress} ({(int)response.StatusCode})";
            throw new ConfigMgmtException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(responseBody).RootElement;
            return root.TryGetProperty("id", out var idProp) ? idProp.GetInt32() : 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Sends a partial update that includes only the fields the caller set, so the server can tell
    /// "leave unchanged" apart from "clear".
    /// </summary>
    public async Task UpdateZtpConfigAsync(int ztpId, ZtpConfigUpdate update)
    {
        var body = new Dictionary<string, object?>();
        if (update.ConfigText is not null) body["config_text"] = update.ConfigText;
        // ClearModel takes precedence and sends "model": null even if Model is also set. With
        // ClearModel false and Model null, the key is left out and the stored model stays as it
        // is.
        if (update.ClearModel)
            body["model"] = null;
        else if (update.Model is not null)
            body["model"] = update.Model;
        // Firmware id follows the same rule: ClearFirmwareId sends an explicit null, otherwise the
        // key is sent only when a value is present.
        if (update.ClearFirmwareId)
            body["firmware_id"] = null;
        else if (update.FirmwareId.HasValue)
            body["firmware_id"] = update.FirmwareId;
        // An empty update with nothing set still PUTs the body {}.
        if (update.IsActive.HasValue) body["is_active"] = update.IsActive.Value;

        var httpRequest = new HttpRequestMessage(HttpMethod.Put, $"/api/config-mgmt/ztp/{ztpId}")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(httpRequest);
        if (!response.IsSuccessStatusCode)
        {
            var responseBody = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to update ZTP config {ztpId} ({(int)response.StatusCode})";
            throw new ConfigMgmtException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallback));
        }
    }

    public async Task DeleteZtpConfigAsync(int ztpId)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/config-mgmt/ztp/{ztpId}");
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to delete ZTP config {ztpId} ({(int)response.StatusCode})";
            throw new ConfigMgmtException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    /// <summary>
    /// Reads an int from a JSON number or a numeric string. 42 and "42" both give 42, while 4.5,
    /// 3000000000, "abc", booleans and a missing key all give null.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop)) return null;
        return prop.ValueKind switch
        {
            JsonValueKind.Number when prop.TryGetInt32(out var n) => n,
            JsonValueKind.String when int.TryParse(prop.GetString(), out var n) => n,
            _ => null,
        };
    }

    /// <summary>
    /// Same rules as TryGetInt over the 64-bit range, so 3000000000 parses here while it gives null
    /// in TryGetInt.
    /// </summary>
    private static long? TryGetLong(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop)) return null;
        return prop.ValueKind switch
        {
            JsonValueKind.Number when prop.TryGetInt64(out var n) => n,
            JsonValueKind.String when long.TryParse(prop.GetString(), out var n) => n,
            _ => null,
        };
    }

    /// <summary>
    /// Returns only genuine JSON strings. A number such as 5 gives null rather than "5", and a
    /// missing key also gives null.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        return obj.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;
    }

    /// <summary>
    /// Pulls a readable error out of the server's "detail" field and falls back to the caller's
    /// text when nothing usable is found.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.TryGetProperty("detail", out var detail))
            {
                // detail may be an object with "message", a plain string, or a list of objects
                // each with "msg". The list form joins the non-empty messages with "; ", so
                // [{"msg":"a"},{"msg":"b"}] gives "a; b".
                string? message = detail.ValueKind switch
                {
                    JsonValueKind.Object => detail.TryGetProperty("message", out var m) ? m.GetString() : null,
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null)
                        .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An empty or missing message falls through to the fallback, so an array with no
                // usable "msg" entries does not produce an empty error text.
                if (!string.IsNullOrEmpty(message)) return message;
            }
        }
        catch (JsonException) { }
        // This is reached when there is no detail, the detail yields nothing, or the body is not
        // JSON, e.g. an HTML error page from a proxy.
        return fallback;
    }
}
