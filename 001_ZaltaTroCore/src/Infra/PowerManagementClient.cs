/*
 * Turns the power-management HTTP endpoints into typed records: each public method builds a
 * request, sends it through the single injected API client, and reads the JSON body into records.
 * Every method handles a non-success status the same way: it reads the body and throws
 * PowerManagementException with the numeric status code and a message from ExtractDetailMessage.
 * Most list endpoints go through GetArrayAsync, which keeps only JSON objects and returns an empty
 * list for a non-array or malformed body. Fields are read with the lenient TryGet helpers, which
 * return null for a missing or mistyped value. Callers then substitute defaults such as 0, an
 * empty string, "USD" or "warning". No state is shared between calls apart from the client
 * reference, so methods can be called in any order.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Infra;

/// <summary>
/// Typed client for the FenvoRix API "Power Management" endpoints.
/// Wraps power-device CRUD, NUT runtime status, and unified power alerts.
/// Backend routes:
///   GET    /api/power/devices
///   POST   /api/power/devices
///   GET    /api/power/devices/{id}
///   PUT    /api/power/devices/{id}
///   DELETE /api/power/devices/{id}
///   GET    /api/power/nut-status
///   GET    /api/power/power-alerts
/// </summary>
public class PowerManagementClient : IPowerManagementClient
{
    /// <summary>
    /// Every request goes through this client; the relative paths built below are passed to it
    /// unchanged.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public PowerManagementClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>GET /api/power/devices — list the registered UPS/PDU/BMS devices.</summary>
    public async Task<IReadOnlyList<PowerDevice>> GetDevicesAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/power/devices");
        // The response is disposed when the method returns, but the body string read on the next
        // line stays usable afterwards.
        using var response = await _api.SendAsync(request);
        // The body is read before the status check so that an error payload can be mined for a
        // detail message.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch power device list ({(int)response.StatusCode})";
            throw new PowerManagementException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A success response whose root is not an array, such as an object or null, yields an
            // empty list rather than an error.
            if (root.ValueKind != JsonValueKind.Array)
                return Array.Empty<PowerDevice>();

            var devices = new List<PowerDevice>();
            foreach (var item in root.EnumerateArray())
            {
                // Non-object items, such as numbers or strings, are skipped silently, so the
                // result can be shorter than the JSON array.
                if (item.ValueKind == JsonValueKind.Object)
                    devices.Add(ParseDevice(item));
            }
            return devices;
        }
        catch (JsonException)
        {
            // A malformed success body is treated as "no devices" instead of failing; only HTTP
            // errors reach the caller as exceptions.
            return Array.Empty<PowerDevice>();
        }
    }

    /// <summary>POST /api/power/devices — register a new power device.</summary>
    public async Task<int> AddDeviceAsync(PowerDeviceCreate device)
    {
        // Serialized with snake_case keys. A null ModbusAddress is sent as 1, while every other
        // null property is sent as JSON null.
        var payload = JsonSerializer.Serialize(new
        {
            name = device.Name,
            type = device.Type,
            ip = device.Ip,
            snmp_community = device.SnmpCommunity,
            snmp_version = device.SnmpVersion,
            modbus_port = device.ModbusPort,
            modbus_address = device.ModbusAddress ?? 1,
            electricity_rate = device.ElectricityRate,
            currency = device.Currency,
            nas_vendor = device.NasVendor,
            nas_model = device.NasModel,
            nas_username = device.NasUsername,
            nas_password = device.NasPassword,
            nas_port = device.NasPort,
            enabled = device.Enabled,
        });
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/power/devices")
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to add power device ({(int)response.StatusCode})";
            throw new PowerManagementException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // The new ID comes from "id", which may be a number or a numeric string. For example,
            // {"id":"17"} gives 17, while a missing, fractional or unparseable id gives 0.
            var newId = TryGetInt(root, "id");
            return newId ?? 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    /// <summary>GET /api/power/devices/{id} — fetch one device by ID.</summary>
    public async Task<PowerDevice> GetDeviceAsync(int id)
    {
        // The integer ID is formatted straight into the path, so no escaping is needed.
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/power/devices/{id}");
        using var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch power device {id} ({(int)response.StatusCode})";
            throw new PowerManagementException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        // Unlike the list methods, this has no JsonException handler, so a malformed success body
        // surfaces as JsonException from JsonDocument.Parse.
        using var doc = JsonDocument.Parse(body);
        return ParseDevice(doc.RootElement);
    }

    /// <summary>PUT /api/power/devices/{id} — update an existing device.</summary>
    public async Task UpdateDeviceAsync(int id, PowerDeviceUpdate update)
    {
        // Unlike AddDeviceAsync, there is no "type" or "snmp_version" key, and a null
        // ModbusAddress is sent as JSON null with no default of 1.
        var payload = JsonSerializer.Serialize(new
        {
            name = update.Name,
            ip = update.Ip,
            snmp_community = update.SnmpCommunity,
            modbus_port = update.ModbusPort,
            modbus_address = update.ModbusAddress,
            electricity_rate = update.ElectricityRate,
            currency = update.Currency,
            nas_vendor = update.NasVendor,
            nas_model = update.NasModel,
            nas_username = update.NasUsername,
            nas_password = update.NasPassword,
            nas_port = update.NasPort,
            enabled = update.Enabled,
        });
        var request = new HttpRequestMessage(HttpMethod.Put, $"/api/power/devices/{id}")
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(request);
        // The body is read only on failure, because a successful update returns nothing to the
        // caller.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to update power device {id} ({(int)response.StatusCode})";
            throw new PowerManagementException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    /// <summary>DELETE /api/power/devices/{id} — remove a device.</summary>
    public async Task DeleteDeviceAsync(int id)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/power/devices/{id}");
        // Same pattern as the update: success ignores the response body, and failure throws with
        // the server's detail message when there is one.
        using var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to delete power device {id} ({(int)response.StatusCode})";
            throw new PowerManagementException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    /// <summary>GET /api/power/nut-status — current UPS runtime state.</summary>
    public async Task<NutStatus> GetNutStatusAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/power/nut-status");
        using var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch NUT status ({(int)response.StatusCode})";
            throw new PowerManagementException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        // A malformed body here throws JsonException, since this method has no catch for it.
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        // A non-object root becomes a PowerManagementException that carries the success status
        // code (for example 200), so callers can tell it apart from HTTP failures only by the
        // message.
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new PowerManagementException((int)response.StatusCode, "NUT status response was not a JSON object");
        }

        var alarms = new List<string>();
        // Only string items of "alarms" are kept. For example, ["OB", 3, null, "LB"] becomes
        // ["OB", "LB"], and a missing or non-array field gives an empty list.
        if (root.TryGetProperty("alarms", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                    alarms.Add(item.GetString()!);
            }
        }

        // Missing or mistyped fields become empty strings or zeros, so callers cannot tell a
        // reported 0 from an absent value. IsStub is true only for the JSON literal true.
        return new NutStatus(
            Name: TryGetString(root, "name") ?? string.Empty,
            Model: TryGetString(root, "model") ?? string.Empty,
            Manufacturer: TryGetString(root, "manufacturer") ?? string.Empty,
            Serial: TryGetString(root, "serial") ?? string.Empty,
            Status: TryGetString(root, "status") ?? string.Empty,
            StatusText: TryGetString(root, "status_text") ?? string.Empty,
            BatteryCharge: TryGetInt(root, "battery_charge") ?? 0,
            LoadPercent: TryGetDouble(root, "load_percent") ?? 0.0,
            RuntimeMin: TryGetInt(root, "runtime_min") ?? 0,
            RuntimeHuman: TryGetString(root, "runtime_human") ?? string.Empty,
            VoltageInput: TryGetDouble(root, "voltage_input") ?? 0.0,
            VoltageOutput: TryGetDouble(root, "voltage_output") ?? 0.0,
            Alarms: alarms,
            Source: TryGetString(root, "source") ?? string.Empty,
            Mode: TryGetString(root, "mode") ?? string.Empty,
            IsStub: root.TryGetProperty("is_stub", out var stubEl) && stubEl.ValueKind == JsonValueKind.True
        );
    }

    /// <summary>GET /api/power/power-alerts — unified UPS + NAS alert list.</summary>
    public async Task<IReadOnlyList<PowerAlert>> GetAlertsAsync()
    {
        // The request and error handling match GetDevicesAsync; only the record shape differs.
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/power/power-alerts");
        using var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch power alerts ({(int)response.StatusCode})";
            throw new PowerManagementException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Array)
                return Array.Empty<PowerAlert>();

            var alerts = new List<PowerAlert>();
            foreach (var item in root.EnumerateArray())
            {
                // Non-object array items are skipped. Id falls back to an empty string and
                // Severity to "warning", while the other fields stay null when absent.
                if (item.ValueKind != JsonValueKind.Object) continue;
                alerts.Add(new PowerAlert(
                    Id: TryGetString(item, "id") ?? string.Empty,
                    Timestamp: TryGetString(item, "timestamp"),
                    Device: TryGetString(item, "device"),
                    DeviceType: TryGetString(item, "device_type"),
                    Type: TryGetString(item, "type"),
                    Severity: TryGetString(item, "severity") ?? "warning",
                    Message: TryGetString(item, "message"),
                    Status: TryGetString(item, "status")
                ));
            }
            return alerts;
        }
        catch (JsonException)
        {
            return Array.Empty<PowerAlert>();
        }
    }

    // ── Extended power endpoints ─────────────────────────────────────────

    public async Task<IReadOnlyList<UpsListEntry>> GetUpsListAsync()
    {
        // GetArrayAsync throws on HTTP failure and returns only the object elements, so the loop
        // below never sees a non-object item.
        var items = await GetArrayAsync("/api/power/ups-list", "Failed to fetch UPS list");
        var entries = new List<UpsListEntry>();
        foreach (var item in items)
        {
            // Input and output voltage are read from "input_voltage" and "output_voltage", which
            // are different keys from the NUT status payload. Alarms uses ReadStringArray, which
            // drops non-string entries.
            entries.Add(new UpsListEntry(
                Name: TryGetString(item, "name") ?? string.Empty,
                Model: TryGetString(item, "model"),
                LoadPercent: TryGetDouble(item, "load_percent") ?? 0.0,
                BatteryPercent: TryGetInt(item, "battery_percent") ?? 0,
                Runtime: TryGetString(item, "runtime"),
                VoltageInput: TryGetDouble(item, "input_voltage") ?? 0.0,
                VoltageOutput: TryGetDouble(item, "output_voltage") ?? 0.0,
                Status: TryGetString(item, "status") ?? string.Empty,
                BatteryTempC: TryGetInt(item, "battery_temp_c"),
                LastTestDate: TryGetString(item, "last_test_date"),
                Alarms: ReadStringArray(item, "alarms"),
                LoadWatts: TryGetDouble(item, "load_watts"),
                Source: TryGetString(item, "source"),
                Mode: TryGetString(item, "mode")
            ));
        }
        return entries;
    }

    public async Task<IReadOnlyList<DcPowerEntry>> GetDcPowerListAsync()
    {
        // Any JSON object in the array becomes an entry; absent numeric fields default to 0.0 or
        // 0.
        var items = await GetArrayAsync("/api/power/dc-power-list", "Failed to fetch DC power list");
        var entries = new List<DcPowerEntry>();
        foreach (var item in items)
        {
            // IsDemo is true only for a JSON true value; a missing or string "true" field gives
            // false.
            entries.Add(new DcPowerEntry(
                Name: TryGetString(item, "name") ?? string.Empty,
                Model: TryGetString(item, "model"),
                OutputVoltage: TryGetDouble(item, "output_voltage") ?? 0.0,
                CurrentAmp: TryGetDouble(item, "current_amp") ?? 0.0,
                ConnectedDevices: TryGetInt(item, "connected_devices") ?? 0,
                Status: TryGetString(item, "status") ?? string.Empty,
                PowerWatts: TryGetDouble(item, "power_watts") ?? 0.0,
                IsDemo: TryGetBool(item, "is_demo")
            ));
        }
        return entries;
    }

    public async Task<BatterySolarResult> GetBatterySolarAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/power/battery-solar");
        using var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new PowerManagementException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to fetch battery/solar status ({(int)response.StatusCode})"));
        }

        // Parsed without a JsonException handler, so a malformed success body throws to the
        // caller.
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        // Each of the three sections is optional: a missing or non-array property leaves its list
        // empty, and the other sections are still read.
        var batteries = new List<BatteryEntry>();
        if (root.TryGetProperty("batteries", out var batArr) && batArr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in batArr.EnumerateArray())
            {
                batteries.Add(new BatteryEntry(
                    Name: TryGetString(item, "name") ?? string.Empty,
                    Capacity: TryGetString(item, "capacity"),
                    ChargePercent: TryGetInt(item, "charge_percent") ?? 0,
                    Health: TryGetString(item, "health"),
                    TemperatureC: TryGetInt(item, "temperature_c"),
                    State: TryGetString(item, "state")
                ));
            }
        }

        // PanelsCount and MpptEfficiency stay null when absent, while CurrentWatts and TodayKwh
        // default to 0.0.
        var arrays = new List<SolarArrayEntry>();
        if (root.TryGetProperty("solar_arrays", out var arrArr) && arrArr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arrArr.EnumerateArray())
            {
                arrays.Add(new SolarArrayEntry(
                    Name: TryGetString(item, "name") ?? string.Empty,
                    Model: TryGetString(item, "model"),
                    PanelsCount: TryGetInt(item, "panels_count"),
                    CurrentWatts: TryGetDouble(item, "current_watts") ?? 0.0,
                    TodayKwh: TryGetDouble(item, "today_kwh") ?? 0.0,
                    MpptEfficiency: TryGetInt(item, "mppt_efficiency"),
                    MpptStatus: TryGetString(item, "mppt_status"),
                    PvInputWatts: TryGetDouble(item, "pv_input_watts")
                ));
            }
        }

        // Hour is kept as the string the server sends; points are added in array order with no
        // sorting.
        var generation = new List<SolarGenerationPoint>();
        if (root.TryGetProperty("generation_by_hour", out var genArr) && genArr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in genArr.EnumerateArray())
            {
                generation.Add(new SolarGenerationPoint(
                    Hour: TryGetString(item, "hour") ?? string.Empty,
                    Kwh: TryGetDouble(item, "kwh") ?? 0.0
                ));
            }
        }

        // Top-level fields may be null. IsDemo is false unless the root has "is_demo": true.
        return new BatterySolarResult(
            GridStatus: TryGetString(root, "grid_status"),
            UpsBackupRemaining: TryGetString(root, "ups_backup_remaining"),
            Batteries: batteries,
            SolarArrays: arrays,
            GenerationByHour: generation,
            IsDemo: TryGetBool(root, "is_demo")
        );
    }

    public async Task<IReadOnlyList<EnergyCostEntry>> GetEnergyCostAsync(int? deviceId = null)
    {
        // Without an ID, the request asks for the unfiltered list. For example, deviceId 5 gives
        // "/api/power/energy-cost?device_id=5".
        var path = deviceId.HasValue
            ? $"/api/power/energy-cost?device_id={deviceId.Value}"
            : "/api/power/energy-cost";
        var items = await GetArrayAsync(path, "Failed to fetch energy cost");
        var entries = new List<EnergyCostEntry>();
        foreach (var item in items)
        {
            // Currency falls back to "USD" when the field is absent or not a string; cost and kWh
            // values fall back to 0.0.
            entries.Add(new EnergyCostEntry(
                DeviceId: TryGetInt(item, "device_id") ?? 0,
                Name: TryGetString(item, "name") ?? string.Empty,
                Model: TryGetString(item, "model"),
                Status: TryGetString(item, "status"),
                LatestKwh: TryGetDouble(item, "latest_kwh") ?? 0.0,
                Rate: TryGetDouble(item, "rate") ?? 0.0,
                Currency: TryGetString(item, "currency") ?? "USD",
                TodayKwh: TryGetDouble(item, "today_kwh") ?? 0.0,
                MonthKwh: TryGetDouble(item, "month_kwh") ?? 0.0,
                TodayCost: TryGetDouble(item, "today_cost") ?? 0.0,
                MonthCost: TryGetDouble(item, "month_cost") ?? 0.0,
                LastUpdated: TryGetString(item, "last_updated"),
                Note: TryGetString(item, "note")
            ));
        }
        return entries;
    }

    public async Task<EnergySummaryResult> GetEnergySummaryAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/power/energy-summary");
        using var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new PowerManagementException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to fetch energy summary ({(int)response.StatusCode})"));
        }
        // A malformed body throws JsonException here. A non-object root makes TryGetProperty
        // throw, since these reads are not guarded.
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        return new EnergySummaryResult(
            TotalDevices: TryGetInt(root, "total_devices") ?? 0,
            TodayKwhTotal: TryGetDouble(root, "today_kwh_total") ?? 0.0,
            MonthKwhTotal: TryGetDouble(root, "month_kwh_total") ?? 0.0,
            EstimatedMonthCost: TryGetDouble(root, "estimated_month_cost") ?? 0.0,
            Currency: TryGetString(root, "currency") ?? "USD",
            Note: TryGetString(root, "note")
        );
    }

    public async Task<IReadOnlyList<PoeHistoryEntry>> GetPoeHistoryAsync(int deviceId, string? port = null, int hours = 24)
    {
        // With deviceId 3 and hours 24, this gives "?device_id=3&hours=24".
        var url = $"/api/power/poe-history?device_id={deviceId}&hours={hours}";
        // The port is escaped and appended only when it is non-empty. For example, "1/0/5" becomes
        // "&port=1%2F0%2F5".
        if (!string.IsNullOrEmpty(port)) url += "&port=" + Uri.EscapeDataString(port);
        var items = await GetArrayAsync(url, "Failed to fetch PoE history");
        var list = new List<PoeHistoryEntry>();
        foreach (var item in items)
        {
            // Watt, CurrentMa and Voltage stay nullable, so a missing reading is kept distinct
            // from a reading of 0.
            list.Add(new PoeHistoryEntry(
                Port: TryGetString(item, "port") ?? string.Empty,
                Watt: TryGetDouble(item, "watt"),
                CurrentMa: TryGetDouble(item, "current_ma"),
                Voltage: TryGetDouble(item, "voltage"),
                RecordedAt: TryGetString(item, "recorded_at")
            ));
        }
        return list;
    }

    public async Task<IReadOnlyList<PowerMetricEntry>> GetMetricsHistoryAsync(int deviceId, string? metricKey = null, int hours = 24)
    {
        // Built the same way as the PoE history URL: metric_key is added only when non-empty and
        // is escaped with Uri.EscapeDataString.
        var url = $"/api/power/metrics-history?device_id={deviceId}&hours={hours}";
        if (!string.IsNullOrEmpty(metricKey)) url += "&metric_key=" + Uri.EscapeDataString(metricKey);
        var items = await GetArrayAsync(url, "Failed to fetch power metrics history");
        var list = new List<PowerMetricEntry>();
        foreach (var item in items)
        {
            // MetricKey defaults to an empty string, while Value stays null when missing or
            // non-numeric.
            list.Add(new PowerMetricEntry(
                MetricKey: TryGetString(item, "metric_key") ?? string.Empty,
                Value: TryGetDouble(item, "value"),
                Unit: TryGetString(item, "unit"),
                RecordedAt: TryGetString(item, "recorded_at")
            ));
        }
        return list;
    }

    public async Task<IReadOnlyList<PoeSummaryEntry>> GetPoeSummaryAsync()
    {
        // One entry per object in the response array, with no filtering by device.
        var items = await GetArrayAsync("/api/power/poe-summary", "Failed to fetch PoE summary");
        var list = new List<PoeSummaryEntry>();
        foreach (var item in items)
        {
            list.Add(new PoeSummaryEntry(
                DeviceId: TryGetInt(item, "device_id") ?? 0,
                DeviceName: TryGetString(item, "device_name"),
                TotalWatts: TryGetDouble(item, "total_watts") ?? 0.0,
                PortCount: TryGetInt(item, "port_count") ?? 0,
                LastUpdated: TryGetString(item, "last_updated")
            ));
        }
        return list;
    }

    public async Task<PoeBudgetResult> GetPoeBudgetAsync(int deviceId)
    {
        // The budget is requested per device via the query string, not a path segment.
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/power/poe-budget?device_id={deviceId}");
        using var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new PowerManagementException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to fetch PoE budget for device {deviceId} ({(int)response.StatusCode})"));
        }
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var ports = new List<PoeBudgetPort>();
        // Port Watt defaults to 0.0, unlike PoE history, where it stays null; Status defaults to
        // an empty string.
        if (root.TryGetProperty("ports", out var portsArr) && portsArr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in portsArr.EnumerateArray())
            {
                ports.Add(new PoeBudgetPort(
                    Port: TryGetString(item, "port") ?? string.Empty,
                    Watt: TryGetDouble(item, "watt") ?? 0.0,
                    CurrentMa: TryGetDouble(item, "current_ma"),
                    Voltage: TryGetDouble(item, "voltage"),
                    RecordedAt: TryGetString(item, "recorded_at"),
                    Status: TryGetString(item, "status") ?? string.Empty
                ));
            }
        }
        // If the response omits device_id, the requested deviceId is used, so the result always
        // names a device.
        return new PoeBudgetResult(
            DeviceId: TryGetInt(root, "device_id") ?? deviceId,
            Ports: ports,
            TotalWatts: TryGetDouble(root, "total_watts") ?? 0.0,
            BudgetWatts: TryGetDouble(root, "budget_watts") ?? 0.0
        );
    }

    // ── NAS discovery / alerts / status ──────────────────────────────────

    public async Task<NasDiscoverResult> DiscoverNasAsync(string subnet = "192.168.1.0/24", bool autoAdd = false)
    {
        // The subnet is escaped, so "/" in CIDR form is sent as %2F; autoAdd is sent as the
        // literal "true" or "false".
        var url = "/api/power/nas-discover"
            + "?subnet=" + Uri.EscapeDataString(subnet)
            + "&auto_add=" + (autoAdd ? "true" : "false");
        // Discovery is a POST with no body; all parameters travel in the query string.
        var request = new HttpRequestMessage(HttpMethod.Post, url);
        using var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new PowerManagementException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to discover NAS devices ({(int)response.StatusCode})"));
        }

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var devices = new List<NasDiscoveredDevice>();
        if (root.TryGetProperty("devices", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                devices.Add(new NasDiscoveredDevice(
                    Ip: TryGetString(item, "ip") ?? string.Empty,
                    Vendor: TryGetString(item, "vendor"),
                    Port: TryGetInt(item, "port"),
                    Model: TryGetString(item, "model")
                ));
            }
        }
        // Count and AddedCount are taken from the server, not from devices.Count, so a response
        // that lacks "count" reports 0 even when devices are listed. Subnet falls back to the
        // requested value.
        return new NasDiscoverResult(
            Subnet: TryGetString(root, "subnet") ?? subnet,
            Count: TryGetInt(root, "count") ?? 0,
            Devices: devices,
            AutoAdd: root.TryGetProperty("auto_add", out var aaEl) && aaEl.ValueKind == JsonValueKind.True,
            AddedCount: TryGetInt(root, "added_count") ?? 0,
            PowerTablesReady: root.TryGetProperty("power_tables_ready", out var ptEl) && ptEl.ValueKind == JsonValueKind.True
        );
    }

    public async Task<IReadOnlyList<NasAlertEntry>> GetNasAlertsAsync()
    {
        // Threshold defaults to 0.0, while Value stays null, so an alert without a reading still
        // carries its threshold.
        var items = await GetArrayAsync("/api/power/nas-alerts", "Failed to fetch NAS alerts");
        var list = new List<NasAlertEntry>();
        foreach (var item in items)
        {
            // Each object becomes one alert entry; Metric falls back to an empty string.
            list.Add(new NasAlertEntry(
                DeviceId: TryGetInt(item, "device_id") ?? 0,
                DeviceName: TryGetString(item, "device_name"),
                Metric: TryGetString(item, "metric") ?? string.Empty,
                Value: TryGetDouble(item, "value"),
                Threshold: TryGetDouble(item, "threshold") ?? 0.0,
                Unit: TryGetString(item, "unit"),
                RecordedAt: TryGetString(item, "recorded_at")
            ));
        }
        return list;
    }

    public async Task<IReadOnlyList<NasStatusEntry>> GetNasStatusAsync()
    {
        // Only Status defaults to an empty string; the numeric health fields stay null when
        // absent.
        var items = await GetArrayAsync("/api/power/nas-status", "Failed to fetch NAS status");
        var list = new List<NasStatusEntry>();
        foreach (var item in items)
        {
            // TemperatureC is read from the key "temperature", not "temperature_c".
            list.Add(new NasStatusEntry(
                DeviceId: TryGetInt(item, "device_id") ?? 0,
                Name: TryGetString(item, "name"),
                Vendor: TryGetString(item, "vendor"),
                Model: TryGetString(item, "model"),
                Status: TryGetString(item, "status") ?? string.Empty,
                CpuUsage: TryGetDouble(item, "cpu_usage"),
                MemoryUsage: TryGetDouble(item, "memory_usage"),
                DiskCount: TryGetInt(item, "disk_count"),
                DiskHealth: TryGetString(item, "disk_health"),
                TemperatureC: TryGetInt(item, "temperature"),
                UptimeHours: TryGetInt(item, "uptime_hours")
            ));
        }
        return list;
    }

    // ── NAS backup jobs ──────────────────────────────────────────────────
    public async Task<IReadOnlyList<NasBackupJobEntry>> GetNasBackupJobsAsync(
        int? deviceId = null,
        string? statusFilter = null)
    {
        // Query parts are gathered first so that "?" and "&" are placed correctly for any
        // combination of filters.
        var qs = new List<string>();
        if (deviceId is int id) qs.Add($"device_id={id}");
        if (!string.IsNullOrEmpty(statusFilter)) qs.Add("status=" + Uri.EscapeDataString(statusFilter));
        // With deviceId 7 and statusFilter "failed", this gives
        // "/api/power/nas-backup-jobs?device_id=7&status=failed". With neither filter, there is no
        // "?" at all.
        var path = "/api/power/nas-backup-jobs" + (qs.Count > 0 ? "?" + string.Join("&", qs) : "");
        var items = await GetArrayAsync(path, "Failed to fetch NAS backup jobs");
        // Each object element is mapped by ParseBackupJob; the list keeps the server's order.
        return items.Select(ParseBackupJob).ToList();
    }

    /// <summary>
    /// Filters by device through a path segment instead of the query string used by
    /// GetNasBackupJobsAsync.
    /// </summary>
    public async Task<IReadOnlyList<NasBackupJobEntry>> GetNasBackupJobsForDeviceAsync(int deviceId)
    {
        var items = await GetArrayAsync(
            $"/api/power/nas-backup-jobs/{deviceId}",
            $"Failed to fetch NAS backup jobs for device {deviceId}");
        return items.Select(ParseBackupJob).ToList();
    }

    public async Task<NasBackupJobEntry> UpsertNasBackupJobAsync(NasBackupJobUpsert job)
    {
        // The same POST both creates and updates; the server's reply, not this payload, is
        // returned to the caller.
        var json = JsonSerializer.Serialize(new
        {
            device_id = job.DeviceId,
            job_name = job.JobName,
            job_type = job.JobType,
            status = job.Status,
            last_run = job.LastRun,
            next_run = job.NextRun,
            size_bytes = job.SizeBytes,
            duration_seconds = job.DurationSeconds,
            error_message = job.ErrorMessage,
        });
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/power/nas-backup-jobs")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new PowerManagementException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to save NAS backup job ({(int)response.StatusCode})"));
        }
        // The saved job is parsed from the response, so server-assigned fields such as id and the
        // timestamps come back to the caller. A malformed body throws JsonException.
        using var doc = JsonDocument.Parse(body);
        return ParseBackupJob(doc.RootElement);
    }

    /// <summary>
    /// Shared by the two list methods and the upsert. SizeBytes is read as long, while the other
    /// numbers are read as int; Id and DeviceId become 0 when absent.
    /// </summary>
    private static NasBackupJobEntry ParseBackupJob(JsonElement item) => new(
        Id: TryGetInt(item, "id") ?? 0,
        DeviceId: TryGetInt(item, "device_id") ?? 0,
        JobName: TryGetString(item, "job_name") ?? string.Empty,
        JobType: TryGetString(item, "job_type") ?? string.Empty,
        Status: TryGetString(item, "status") ?? string.Empty,
        LastRun: TryGetString(item, "last_run"),
        NextRun: TryGetString(item, "next_run"),
        SizeBytes: TryGetLong(item, "size_bytes"),
        DurationSeconds: TryGetInt(item, "duration_seconds"),
        ErrorMessage: TryGetString(item, "error_message"),
        CreatedAt: TryGetString(item, "created_at"),
        UpdatedAt: TryGetString(item, "updated_at")
    );

    // ── Helpers ────────────────────────────────────────────────────────
    /// <summary>
    /// GET <paramref name="path"/> expecting a JSON array and return its object elements.
    /// </summary>
    private async Task<List<JsonElement>> GetArrayAsync(string path, string failureContext)
    {
        // Shared GET path for list endpoints. failureContext gets the status code appended, so
        // "Failed to fetch NAS alerts" becomes, for example, "Failed to fetch NAS alerts (503)".
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        using var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new PowerManagementException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"{failureContext} ({(int)response.StatusCode})"));
        }

        try
        {
            // The document is not disposed, because the returned JsonElements still point into it
            // and the callers read them after this method returns.
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A non-array root, such as an object wrapper, gives an empty list instead of an
            // exception.
            if (root.ValueKind != JsonValueKind.Array) return new List<JsonElement>();
            // Keeps only object elements, so each caller's TryGet helpers can call TryGetProperty
            // without checking the value kind.
            return root.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).ToList();
        }
        catch (JsonException)
        {
            return new List<JsonElement>();
        }
    }

    /// <summary>
    /// Returns a new, possibly empty list. A missing property, a non-array value and an array with
    /// no strings all give an empty result.
    /// </summary>
    private static IReadOnlyList<string> ReadStringArray(JsonElement obj, string propertyName)
    {
        var list = new List<string>();
        if (obj.TryGetProperty(propertyName, out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                    list.Add(item.GetString()!);
            }
        }
        return list;
    }

    /// <summary>
    /// Accepts either a JSON number or a numeric string. A fractional number or a value outside the
    /// long range gives null.
    /// </summary>
    private static long? TryGetLong(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop)) return null;
        // A string is parsed with long.TryParse and the current culture. For example, "123" gives
        // 123, while "12.5" and "abc" give null.
        return prop.ValueKind switch
        {
            JsonValueKind.Number when prop.TryGetInt64(out var n) => n,
            JsonValueKind.String when long.TryParse(prop.GetString(), out var n) => n,
            _ => null
        };
    }

    /// <summary>
    /// Maps one device object. No password is read back, and Enabled is true only for the JSON
    /// literal true.
    /// </summary>
    private static PowerDevice ParseDevice(JsonElement obj)
    {
        return new PowerDevice(
            Id: TryGetInt(obj, "id") ?? 0,
            Name: TryGetString(obj, "name") ?? string.Empty,
            Type: TryGetString(obj, "type") ?? string.Empty,
            Ip: TryGetString(obj, "ip"),
            SnmpCommunity: TryGetString(obj, "snmp_community"),
            SnmpVersion: TryGetString(obj, "snmp_version"),
            ModbusPort: TryGetString(obj, "modbus_port"),
            ModbusAddress: TryGetInt(obj, "modbus_address"),
            ElectricityRate: TryGetDouble(obj, "electricity_rate"),
            Currency: TryGetString(obj, "currency"),
            NasVendor: TryGetString(obj, "nas_vendor"),
            NasModel: TryGetString(obj, "nas_model"),
            NasUsername: TryGetString(obj, "nas_username"),
            NasPort: TryGetInt(obj, "nas_port"),
            Enabled: obj.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.True
        );
    }

    /// <summary>
    /// Accepts a JSON number that fits Int32 or a string that int.TryParse accepts. For example, 42
    /// and "42" give 42, while 42.5, 3000000000 or true give null.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop)) return null;
        return prop.ValueKind switch
        {
            JsonValueKind.Number when prop.TryGetInt32(out var n) => n,
            JsonValueKind.String when int.TryParse(prop.GetString(), out var n) => n,
            _ => null
        };
    }

    /// <summary>
    /// A numeric string is parsed with invariant culture and float style, so "3.5" gives 3.5
    /// whatever the machine's locale.
    /// </summary>
    private static double? TryGetDouble(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop)) return null;
        return prop.ValueKind switch
        {
            JsonValueKind.Number when prop.TryGetDouble(out var n) => n,
            JsonValueKind.String when double.TryParse(prop.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) => n,
            _ => null
        };
    }

    /// <summary>
    /// Only JSON strings are returned. A number such as 5 gives null instead of "5", so numeric IDs
    /// read through this helper become null.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop)) return null;
        return prop.ValueKind == JsonValueKind.String ? prop.GetString() : null;
    }

    private static bool TryGetBool(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop)) return false;
        // Any non-boolean value, including the strings "true" or "1", gives false, so false also
        // stands for "absent".
        return prop.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => false
        };
    }

    /// <summary>
    /// Returns the server's error text when it can find one; otherwise it returns the fallback. The
    /// body may not be JSON at all, for example an HTML error page.
    /// </summary>
    private static string? ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Three shapes of "detail" are understood: a plain string, an object with "message",
            // or an array of objects with "msg" strings.
            if (root.TryGetProperty("detail", out var detail))
            {
                // For the array form, [{"msg":"a"},{"msg":"b"},5] gives "a; b". Items without a
                // string "msg" are dropped before joining.
                string? message = detail.ValueKind switch
                {
                    JsonValueKind.Object => detail.TryGetProperty("message", out var msg) ? msg.GetString() : null,
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String
                            ? m.GetString()
                            : null)
                        .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null
                };
                // An empty result, such as an empty detail array or an empty string, falls through
                // to the fallback instead of returning "".
                if (!string.IsNullOrEmpty(message)) return message;
            }
        }
        catch (JsonException)
        {
        }
        // Reached for a non-JSON body, a missing "detail", an unsupported detail kind, or an empty
        // extracted message.
        return fallback;
    }
}
