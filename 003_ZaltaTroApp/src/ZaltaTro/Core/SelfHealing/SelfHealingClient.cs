/*
 * Turns each ISelfHealingClient call into one HTTP request on the injected HttpClient and maps the
 * JSON reply into the app's records. Reads build a query from their non-null arguments. On a
 * non-success status they return a Failed result or an empty list; otherwise they deserialize DTOs
 * with SnakeCaseOptions and replace missing fields with 0, "" or a fixed default. Recovery actions
 * POST an anonymous object with snake_case property names and pass the response to
 * ReadActionResultAsync. Filtered log and adoption queries first compare the backend version with
 * LegacyAppVersion. Transport failures are not caught, so HttpRequestException reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZaltaTro.Core.SelfHealing;

/// <summary>
/// Typed client for FenvoRix Auto-Recovery's self-healing endpoints. Holds NO
/// HTTP concerns (base address/auth/baseline timeout) -- the shared,
/// configured <see cref="HttpClient"/> does; this class is registered via
/// <c>AddHttpClient&lt;T&gt;</c>.
///
/// LOCAL-FIRST: every endpoint here is under <c>/self-healing</c> on the local
/// Auto-Recovery app (or reachable through it) -- no path in this client ever
/// opens a third-party or internet connection.
/// </summary>
public sealed partial class SelfHealingClient : ISelfHealingClient
{
    /// <summary>
    /// Never disposed here; only the per-request responses and contents are disposed.
    /// </summary>
    private readonly HttpClient _httpClient;

    public SelfHealingClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// A non-success status becomes Failed with the numeric code, for example "API returned HTTP
    /// 503.". A JSON null body becomes an empty DTO, so every count reads 0 and uptime reads "N/A".
    /// BackupSuccessRate stays nullable so the tab can show a dash.
    /// </summary>
    public async Task<HealingStats> GetStatsAsync()
    {
        using var response = await _httpClient.GetAsync("/self-healing/stats");
        if (!response.IsSuccessStatusCode)
        {
            return HealingStats.Failed($"API returned HTTP {(int)response.StatusCode}.");
        }

        using var stream = await response.Content.ReadAsStreamAsync();
        var dto = await JsonSerializer.DeserializeAsync<HealingStatsDto>(stream, SnakeCaseOptions)
                  ?? new HealingStatsDto();

        return HealingStats.Ok(
            dto.TotalEvents ?? 0,
            dto.AutoRecovered ?? 0,
            dto.Failed ?? 0,
            dto.InProgress ?? 0,
            dto.Other ?? 0,
            dto.UnaccountedEvents ?? 0,
            dto.UptimeImprovement ?? "N/A",
            dto.HealedToday ?? 0,
            dto.AvgRecoverySec ?? 0,
            dto.BackupSuccessRate);
    }

    public async Task<HealingLogsResult> GetLogsAsync(
        int? limit = null,
        string? status = null,
        string? actionType = null,
        string? deviceId = null)
    {
        // FastAPI silently IGNORES a query parameter it does not declare, so
        // sending any of the advanced-filter params to a build that does not
        // yet read them would just fall through to the full unfiltered list.
        // Detecting the app supports them -- rather than trusting the UI's
        // "Advanced" mode flag to mean the running backend has them too.
        if ((status is not null || actionType is not null || deviceId is not null)
            && await GetAppVersionAsync() == LegacyAppVersion)
        {
            // The version request happens only when a filter is given, so an unfiltered call such
            // as GetLogsAsync(50) costs a single request.
            return HealingLogsResult.Failed(LegacyBackendMessage);
        }

        // Parameters are appended in a fixed order: limit, status, action_type, device_id. Strings
        // pass through Uri.EscapeDataString. Example: limit 50 and status "failed" give
        // /self-healing/logs?limit=50&status=failed.
        var queryParams = new List<string>();
        if (limit is not null)
        {
            queryParams.Add($"limit={limit}");
        }

        if (status is not null)
        {
            queryParams.Add($"status={Uri.EscapeDataString(status)}");
        }

        if (actionType is not null)
        {
            queryParams.Add($"action_type={Uri.EscapeDataString(actionType)}");
        }

        if (deviceId is not null)
        {
            queryParams.Add($"device_id={Uri.EscapeDataString(deviceId)}");
        }

        var url = "/self-healing/logs";
        if (queryParams.Count > 0)
        {
            url += "?" + string.Join("&", queryParams);
        }

        using var response = await _httpClient.GetAsync(url);
        if (!response.IsSuccessStatusCode)
        {
            return HealingLogsResult.Failed($"API returned HTTP {(int)response.StatusCode}.");
        }

        using var stream = await response.Content.ReadAsStreamAsync();
        // A JSON null body gives an empty list, so the result is Ok with zero events rather than
        // Failed.
        var dtos = await JsonSerializer.DeserializeAsync<List<HealingEventDto>>(stream, SnakeCaseOptions)
                   ?? [];

        var events = new List<HealingEvent>(dtos.Count);
        foreach (var dto in dtos)
        {
            // A missing id becomes 0, and missing type, message and timestamp become empty
            // strings; every other field stays null when absent.
            events.Add(new HealingEvent(
                Id: dto.Id ?? 0,
                EventType: dto.EventType ?? "",
                Source: dto.Source,
                DeviceId: dto.DeviceId,
                DeviceName: dto.DeviceName,
                DeviceIp: dto.DeviceIp,
                StreamId: dto.StreamId,
                StreamName: dto.StreamName,
                Message: dto.Message ?? "",
                Action: dto.Action,
                Result: dto.Result,
                DurationSeconds: dto.DurationSeconds,
                Timestamp: dto.Timestamp ?? ""));
        }

        return HealingLogsResult.Ok(events);
    }

    public async Task<HealingActionResult> PoeRestartAsync(
        string switchId,
        int port,
        string reason = "Manual PoE restart")
    {
        // Body fields are switch_id, port and reason; port is sent as a JSON number.
        using var content = JsonContent.Create(
            new { switch_id = switchId, port, reason },
            options: SnakeCaseOptions);
        // The response goes to ReadActionResultAsync whatever its status code, so HTTP errors are
        // mapped there, not here.
        using var response = await _httpClient.PostAsync(
            "/self-healing/poe-restart",
            content);

        return await ReadActionResultAsync(response);
    }

    public async Task<HealingActionResult> RouterRebootAsync(
        string deviceId,
        string reason = "Router VPN link down")
    {
        // Same POST pattern as the other device actions: device_id plus reason.
        using var content = JsonContent.Create(
            new { device_id = deviceId, reason },
            options: SnakeCaseOptions);
        using var response = await _httpClient.PostAsync(
            "/self-healing/router-reboot",
            content);

        return await ReadActionResultAsync(response);
    }

    public async Task<HealingActionResult> CameraRestreamAsync(
        string deviceId,
        string streamId,
        string reason = "Camera stream unhealthy")
    {
        using var content = JsonContent.Create(
            new { device_id = deviceId, stream_id = streamId, reason },
            options: SnakeCaseOptions);
        using var response = await _httpClient.PostAsync(
            "/self-healing/camera-restream",
            content);

        return await ReadActionResultAsync(response);
    }

    public async Task<HealingActionResult> VpnReconnectAsync(
        string tunnelName,
        string remoteIp,
        string reason = "Auto VPN reconnect")
    {
        using var content = JsonContent.Create(
            new { tunnel_name = tunnelName, remote_ip = remoteIp, reason },
            options: SnakeCaseOptions);
        using var response = await _httpClient.PostAsync(
            "/self-healing/vpn-reconnect",
            content);

        return await ReadActionResultAsync(response);
    }

    public async Task<HealingActionResult> DeviceRebootAsync(
        string deviceId,
        string reason = "Manual device reboot")
    {
        using var content = JsonContent.Create(
            new { device_id = deviceId, reason },
            options: SnakeCaseOptions);
        using var response = await _httpClient.PostAsync(
            "/self-healing/device-reboot",
            content);

        return await ReadActionResultAsync(response);
    }

    public async Task<HealingActionResult> AutoHealAsync(
        string deviceId,
        string reason = "Manual auto-heal")
    {
        using var content = JsonContent.Create(
            new { device_id = deviceId, reason },
            options: SnakeCaseOptions);
        using var response = await _httpClient.PostAsync(
            "/self-healing/auto-heal",
            content);

        return await ReadActionResultAsync(response);
    }

    public async Task<HealingActionResult> ConfigRestoreAsync(
        string deviceId,
        string reason = "Manual config restore")
    {
        using var content = JsonContent.Create(
            new { device_id = deviceId, reason },
            options: SnakeCaseOptions);
        using var response = await _httpClient.PostAsync(
            "/self-healing/config-restore",
            content);

        return await ReadActionResultAsync(response);
    }

    /// <summary>
    /// streamId defaults to "main". The tab passes only the device id, so its camera recovery
    /// requests use that default.
    /// </summary>
    public async Task<HealingActionResult> CameraRecoveryAsync(
        string deviceId,
        string streamId = "main",
        string reason = "Manual camera-recovery diagnostics")
    {
        using var content = JsonContent.Create(
            new { device_id = deviceId, stream_id = streamId, reason },
            options: SnakeCaseOptions);
        using var response = await _httpClient.PostAsync(
            "/self-healing/camera-recovery",
            content);

        return await ReadActionResultAsync(response);
    }

    /// <summary>
    /// A non-success status returns an empty list, which callers cannot tell apart from a device
    /// that has no backups.
    /// </summary>
    public async Task<IReadOnlyList<RecoveryConfigBackup>> GetRecoveryBackupsAsync(
        string? deviceId = null,
        int? limit = null)
    {
        var queryParams = new List<string>();
        if (deviceId is not null)
        {
            queryParams.Add($"device_id={Uri.EscapeDataString(deviceId)}");
        }

        if (limit is not null)
        {
            queryParams.Add($"limit={limit}");
        }

        var url = "/self-healing/recovery-backups";
        if (queryParams.Count > 0)
        {
            url += "?" + string.Join("&", queryParams);
        }

        using var response = await _httpClient.GetAsync(url);
        if (!response.IsSuccessStatusCode)
        {
            return [];
        }

        using var stream = await response.Content.ReadAsStreamAsync();
        var dtos = await JsonSerializer.DeserializeAsync<List<RecoveryConfigBackupDto>>(
                       stream,
                       SnakeCaseOptions)
                   ?? [];

        var backups = new List<RecoveryConfigBackup>(dtos.Count);
        foreach (var dto in dtos)
        {
            // The reply carries DeviceId as a number, defaulting to 0, even though requests send
            // the device id as a string.
            backups.Add(new RecoveryConfigBackup(
                Id: dto.Id ?? 0,
                DeviceId: dto.DeviceId ?? 0,
                DeviceName: dto.DeviceName,
                DeviceIp: dto.DeviceIp,
                VendorType: dto.VendorType,
                BackupKind: dto.BackupKind,
                BackupSupport: dto.BackupSupport,
                ContentFormat: dto.ContentFormat,
                SourceCommand: dto.SourceCommand,
                SourceDigest: dto.SourceDigest,
                PreviewText: dto.PreviewText,
                BackupPath: dto.BackupPath,
                ContentDigest: dto.ContentDigest,
                Encryption: dto.Encryption,
                Status: dto.Status ?? "",
                Reason: dto.Reason,
                Notes: dto.Notes,
                IsActive: dto.IsActive ?? false,
                CreatedAt: dto.CreatedAt,
                UpdatedAt: dto.UpdatedAt,
                VerifiedAt: dto.VerifiedAt));
        }

        return backups;
    }

    public async Task<RecoveryBackupResult> CreateRecoveryBackupAsync(
        string deviceId,
        string reason = "Manual recovery backup")
    {
        using var content = JsonContent.Create(
            new { device_id = deviceId, reason },
            options: SnakeCaseOptions);
        using var response = await _httpClient.PostAsync(
            "/self-healing/recovery-backup",
            content);

        // A non-success status becomes a failed result. A success status whose body lacks the
        // success flag also yields Success false, because the missing flag defaults to false.
        if (!response.IsSuccessStatusCode)
        {
            return RecoveryBackupResult.Failed($"API returned HTTP {(int)response.StatusCode}.");
        }

        using var stream = await response.Content.ReadAsStreamAsync();
        var dto = await JsonSerializer.DeserializeAsync<RecoveryBackupResponseDto>(
                      stream,
                      SnakeCaseOptions)
                  ?? new RecoveryBackupResponseDto();

        // Backup stays null when the reply has none; otherwise it is mapped field for field like
        // the backup list.
        RecoveryConfigBackup? backup = null;
        if (dto.Backup is not null)
        {
            var b = dto.Backup;
            backup = new RecoveryConfigBackup(
                Id: b.Id ?? 0,
                DeviceId: b.DeviceId ?? 0,
                DeviceName: b.DeviceName,
                DeviceIp: b.DeviceIp,
                VendorType: b.VendorType,
                BackupKind: b.BackupKind,
                BackupSupport: b.BackupSupport,
                ContentFormat: b.ContentFormat,
                SourceCommand: b.SourceCommand,
                SourceDigest: b.SourceDigest,
                PreviewText: b.PreviewText,
                BackupPath: b.BackupPath,
                ContentDigest: b.ContentDigest,
                Encryption: b.Encryption,
                Status: b.Status ?? "",
                Reason: b.Reason,
                Notes: b.Notes,
                IsActive: b.IsActive ?? false,
                CreatedAt: b.CreatedAt,
                UpdatedAt: b.UpdatedAt,
                VerifiedAt: b.VerifiedAt);
        }

        // The server's error field becomes ErrorMessage, which the tab appends after "Failed to
        // create backup: ".
        return new RecoveryBackupResult(
            Success: dto.Success ?? false,
            Message: dto.Message,
            ErrorMessage: dto.Error,
            Backup: backup);
    }

    public async Task<AdoptionEventsResult> GetAdoptionEventsAsync(
        int? limit = null,
        string? deviceId = null)
    {
        // Same legacy-backend detection as GetLogsAsync -- GetAppVersionAsync
        // is defined once in SelfHealingClient.Rules.cs and reused here.
        if (deviceId is not null && await GetAppVersionAsync() == LegacyAppVersion)
        {
            // Only a device filter triggers the version check; the tab's limit-only calls skip it.
            return AdoptionEventsResult.Failed(LegacyBackendMessage);
        }

        var queryParams = new List<string>();
        if (limit is not null)
        {
            queryParams.Add($"limit={limit}");
        }

        if (deviceId is not null)
        {
            queryParams.Add($"device_id={Uri.EscapeDataString(deviceId)}");
        }

        var url = "/self-healing/adoption-events";
        if (queryParams.Count > 0)
        {
            url += "?" + string.Join("&", queryParams);
        }

        using var response = await _httpClient.GetAsync(url);
        if (!response.IsSuccessStatusCode)
        {
            return AdoptionEventsResult.Failed($"API returned HTTP {(int)response.StatusCode}.");
        }

        using var stream = await response.Content.ReadAsStreamAsync();
        var dtos = await JsonSerializer.DeserializeAsync<List<AdoptionEventDto>>(
                       stream,
                       SnakeCaseOptions)
                   ?? [];

        var events = new List<AdoptionEvent>(dtos.Count);
        foreach (var dto in dtos)
        {
            // EventType keeps the server's string unchanged. The weekly report counts adopt,
            // recovery and replacement by exact match on it.
            events.Add(new AdoptionEvent(
                Id: dto.Id ?? 0,
                DeviceId: dto.DeviceId ?? 0,
                DeviceName: dto.DeviceName,
                DeviceIp: dto.DeviceIp,
                EventType: dto.EventType ?? "",
                EventCategory: dto.EventCategory,
                ActionRequested: dto.ActionRequested,
                Status: dto.Status ?? "",
                Reason: dto.Reason,
                DetailJson: dto.DetailJson,
                ErrorMessage: dto.ErrorMessage,
                CreatedAt: dto.CreatedAt,
                CompletedAt: dto.CompletedAt));
        }

        return AdoptionEventsResult.Ok(events);
    }

    public async Task<HealingActionResult> AdoptDeviceAsync(
        string deviceId,
        string reason = "Manual re-adoption")
    {
        using var content = JsonContent.Create(
            new { device_id = deviceId, reason },
            options: SnakeCaseOptions);
        using var response = await _httpClient.PostAsync(
            "/self-healing/adopt-device",
            content);

        return await ReadActionResultAsync(response);
    }

    /// <summary>
    /// Public on the class but absent from ISelfHealingClient, so it is reachable only through the
    /// concrete type. The credentials go in the JSON body together with ssh_port, which defaults to
    /// 22.
    /// </summary>
    public async Task<HealingActionResult> AdoptBySshAsync(
        string ip,
        string username,
        string password,
        int sshPort = 22)
    {
        using var content = JsonContent.Create(
            new { ip, username, password, ssh_port = sshPort },
            options: SnakeCaseOptions);

        using var response = await _httpClient.PostAsync("/self-healing/adopt-by-ssh", content);

        return await ReadActionResultAsync(response);
    }

    public async Task<SimulateHealResult> SimulateAsync()
    {
        // POST with no body. A successful reply only has to carry a healed count.
        using var response = await _httpClient.PostAsync(
            "/self-healing/simulate",
            content: null);
        if (!response.IsSuccessStatusCode)
        {
            return SimulateHealResult.Failed($"API returned HTTP {(int)response.StatusCode}.");
        }

        using var stream = await response.Content.ReadAsStreamAsync();
        var dto = await JsonSerializer.DeserializeAsync<SimulateHealDto>(stream, SnakeCaseOptions)
                  ?? new SimulateHealDto();

        // A missing healed field reads as 0, which the tab reports as "Simulated 0 healing
        // event(s)".
        return SimulateHealResult.Ok(dto.Healed ?? 0);
    }

    /// <summary>
    /// Reuses the exact same reachable-appliance set Network-Time-Sync's Sync
    /// tab picker already builds -- POSTs an empty/unfiltered query, which auto
    /// -imports any new appliance FenvoRix Auto-Maintenance's own home-network
    /// discovery has already confirmed a running agent on (nothing new there)
    /// and returns the full reachable set.
    /// </summary>
    public async Task<IReadOnlyList<HealableDevice>> GetHealableDevicesAsync()
    {
        // PostAsJsonAsync is called without SnakeCaseOptions, so the single ip_type key is
        // serialized with the method's default options.
        using var response = await _httpClient.PostAsJsonAsync(
            "/discovery/filter",
            new { ip_type = "any" });

        if (!response.IsSuccessStatusCode)
        {
            return [];
        }

        using var stream = await response.Content.ReadAsStreamAsync();
        var envelope = await JsonSerializer.DeserializeAsync<DiscoveryFilterResponseDto>(
                           stream,
                           SnakeCaseOptions)
                       ?? new DiscoveryFilterResponseDto();

        // A missing devices array gives an empty list. Missing ids, names and IPs become "", and a
        // missing type name or status becomes "unknown".
        var dtos = envelope.Devices ?? [];
        var devices = new List<HealableDevice>(dtos.Count);
        foreach (var dto in dtos)
        {
            devices.Add(new HealableDevice(
                Id: dto.Id ?? "",
                Name: dto.Name ?? "",
                Ip: dto.Ip ?? "",
                TypeName: dto.TypeName ?? "unknown",
                Status: dto.Status ?? "unknown",
                VendorId: dto.VendorId,
                DeviceTypeId: dto.DeviceTypeId,
                VendorName: dto.VendorName,
                DeviceTypeDisplayName: dto.DeviceTypeDisplayName));
        }

        return devices;
    }

    public async Task<IReadOnlyList<HealingSwitch>> GetSwitchesAsync()
    {
        // Switches come from the topology endpoint, not from discovery. A non-success status
        // returns an empty list, which leaves SwitchCombo empty.
        using var response = await _httpClient.GetAsync("/network-topology/switches");
        if (!response.IsSuccessStatusCode)
        {
            return [];
        }

        using var stream = await response.Content.ReadAsStreamAsync();
        var dtos = await JsonSerializer.DeserializeAsync<List<HealingSwitchDto>>(
                       stream,
                       SnakeCaseOptions)
                   ?? [];

        var switches = new List<HealingSwitch>(dtos.Count);
        foreach (var dto in dtos)
        {
            switches.Add(new HealingSwitch(
                Id: dto.Id ?? "",
                Name: dto.Name ?? "",
                Ip: dto.Ip ?? ""));
        }

        return switches;
    }
}
