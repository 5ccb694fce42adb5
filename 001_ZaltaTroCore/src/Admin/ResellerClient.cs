/*
 * Wraps the reseller endpoints of the shared FenvoRixApiClient. Each write method builds a JSON
 * body from a request record using the server's snake_case keys, sends it, and on a non-success
 * status throws ResellerException carrying the status and the best message parsed from the
 * response body. The list calls parse response arrays leniently into Reseller and DeviceBinding
 * records, skip non-object rows, and return an empty list when a success body is not JSON.
 * BulkBindDevicesAsync builds on BindDeviceAsync, calling it once per device in turn and recording
 * each outcome. The static parsing helpers behave the same as those in RbacClient.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace ZaltaTro.Core.Admin;

/// <summary>
/// Typed HTTP wrapper around the <c>/api/resellers</c> endpoints — both
/// the reseller list / CRUD and the device-binding / contract sub-routes.
///
/// <para>
/// Endpoints:
/// <list type="bullet">
///   <item><description>
///       <c>POST /api/resellers</c> — create reseller (company_name,
///       notify_email, telegram_chat_id, line_token, webhook_url,
///       notify_on, distributor_id, user_email, user_password). The
///       created reseller is read from the <c>reseller</c> property.
///   </description></item>
///   <item><description>
///       <c>GET /api/resellers</c> — list resellers from the
///       <c>resellers</c> array, with per-row <c>device_count</c>.
///   </description></item>
///   <item><description>
///       <c>PUT /api/resellers/{id}</c> — edit a reseller.
///   </description></item>
///   <item><description>
///       <c>PATCH /api/resellers/{id}</c> — toggle active. JSON body
///       <c>{ is_active: bool }</c>.
///   </description></item>
///   <item><description>
///       <c>POST /api/resellers/{id}/devices</c> — bind one device.
///   </description></item>
///   <item><description>
///       <c>DELETE /api/resellers/{id}/devices/{deviceId}</c> — unbind.
///   </description></item>
///   <item><description>
///       <c>GET /api/resellers/{id}/devices</c> — list device bindings
///       with device info and warranty_status / service_status.
///   </description></item>
///   <item><description>
///       <c>PATCH /api/resellers/{id}/devices/{deviceId}/contract</c>
///       — update of warranty / service window fields.
///   </description></item>
/// </list>
/// </para>
/// </summary>
public class ResellerClient : IResellerClient
{
    /// <summary>
    /// All calls, including the per-device calls made by the bulk bind, are sent through this
    /// single client.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public ResellerClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<Reseller> CreateResellerAsync(ResellerCreate reseller)
    {
        // Every key is written even when its value is null, so the server receives explicit JSON
        // nulls for unset optional fields rather than missing keys.
        var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["company_name"] = reseller.CompanyName,
            ["notify_email"] = reseller.NotifyEmail,
            ["telegram_chat_id"] = reseller.TelegramChatId,
            ["line_token"] = reseller.LineToken,
            ["webhook_url"] = reseller.WebhookUrl,
            ["notify_on"] = reseller.NotifyOn,
            ["distributor_id"] = reseller.DistributorId,
            ["user_email"] = reseller.UserEmail,
            ["user_password"] = reseller.UserPassword,
        });

        var request = new HttpRequestMessage(HttpMethod.Post, "/api/resellers")
        {
            Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(request);
        // The body is read before the status check because both branches need it: the detail
        // message on failure and the created reseller on success.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to create reseller ({(int)response.StatusCode})";
            throw new ResellerException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        // Unlike the list calls, this parse has no catch. A non-JSON success body throws
        // JsonException, and a body without a reseller property throws KeyNotFoundException from
        // GetProperty; both reach the caller.
        var root = JsonDocument.Parse(body).RootElement;
        var resellerEl = root.GetProperty("reseller");
        return ParseReseller(resellerEl);
    }

    public async Task<IReadOnlyList<Reseller>> ListResellersAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/resellers");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch resellers ({(int)response.StatusCode})";
            throw new ResellerException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            var output = new List<Reseller>();
            if (root.TryGetProperty("resellers", out var listEl)
                && listEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in listEl.EnumerateArray())
                {
                    // Rows that are not objects are dropped instead of producing default-filled
                    // resellers.
                    if (entry.ValueKind != JsonValueKind.Object) continue;
                    output.Add(ParseReseller(entry));
                }
            }
            return output;
        }
        catch (JsonException)
        {
            // Non-JSON 200 (e.g. proxy banner) — return an empty list
            // rather than throwing.
            return Array.Empty<Reseller>();
        }
    }

    public async Task UpdateResellerAsync(int resellerId, ResellerUpdate update)
    {
        // Only the name and the five notification fields are sent. Distributor and login fields
        // given at creation are not part of this update. All six keys are always present, with
        // null where the record holds null.
        var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["company_name"] = update.CompanyName,
            ["notify_email"] = update.NotifyEmail,
            ["telegram_chat_id"] = update.TelegramChatId,
            ["line_token"] = update.LineToken,
            ["webhook_url"] = update.WebhookUrl,
            ["notify_on"] = update.NotifyOn,
        });

        var request = new HttpRequestMessage(HttpMethod.Put, $"/api/resellers/{resellerId}")
        {
            Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to update reseller ({(int)response.StatusCode})";
            throw new ResellerException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    public async Task ToggleResellerAsync(int resellerId, bool isActive)
    {
        // The body carries only is_active, which is what separates this PATCH from the full PUT on
        // the same path.
        var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["is_active"] = isActive,
        });

        var request = new HttpRequestMessage(HttpMethod.Patch, $"/api/resellers/{resellerId}")
        {
            Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to toggle reseller ({(int)response.StatusCode})";
            throw new ResellerException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    public async Task BindDeviceAsync(int resellerId, DeviceBindingCreate binding)
    {
        // All ten keys are always sent. BulkBindDevicesAsync sets only DeviceId, so its binds send
        // whatever the record's other fields default to for every remaining key.
        var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["device_id"] = binding.DeviceId,
            ["alert_email"] = binding.AlertEmail,
            ["webhook_url"] = binding.WebhookUrl,
            ["warranty_start"] = binding.WarrantyStart,
            ["warranty_end"] = binding.WarrantyEnd,
            ["service_start"] = binding.ServiceStart,
            ["service_end"] = binding.ServiceEnd,
            ["service_plan"] = binding.ServicePlan,
            ["contract_notes"] = binding.ContractNotes,
            ["notify_days_before"] = binding.NotifyDaysBefore,
        });

        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/resellers/{resellerId}/devices")
        {
            Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to bind device ({(int)response.StatusCode})";
            throw new ResellerException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    public async Task UnbindDeviceAsync(int resellerId, int deviceId)
    {
        // The DELETE carries no body; both ids travel only in the path.
        var request = new HttpRequestMessage(
            HttpMethod.Delete,
            $"/api/resellers/{resellerId}/devices/{deviceId}");

        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to unbind device ({(int)response.StatusCode})";
            throw new ResellerException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    public async Task<IReadOnlyList<DeviceBinding>> ListResellerDevicesAsync(int resellerId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/resellers/{resellerId}/devices");
        var response = await _api.SendAsync(request);
        // The body is read before the status check so the failure branch can extract the detail
        // message from it.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch reseller devices ({(int)response.StatusCode})";
            throw new ResellerException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            var output = new List<DeviceBinding>();
            // Rows are read from the devices key; a missing key or a non-array value leaves the
            // result empty.
            if (root.TryGetProperty("devices", out var listEl)
                && listEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in listEl.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object) continue;
                    output.Add(ParseDeviceBinding(entry));
                }
            }
            return output;
        }
        catch (JsonException)
        {
            // Non-JSON 200 — return an empty list rather than throwing.
            return Array.Empty<DeviceBinding>();
        }
    }

    public async Task UpdateContractAsync(int resellerId, int deviceId, ContractUpdate update)
    {
        // This contract update covers only the warranty, service, plan, notes and notify fields.
        // Each key is sent even when null, while device_id, alert_email and webhook_url are left
        // out.
        var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["warranty_start"] = update.WarrantyStart,
            ["warranty_end"] = update.WarrantyEnd,
            ["service_start"] = update.ServiceStart,
            ["service_end"] = update.ServiceEnd,
            ["service_plan"] = update.ServicePlan,
            ["contract_notes"] = update.ContractNotes,
            ["notify_days_before"] = update.NotifyDaysBefore,
        });

        var request = new HttpRequestMessage(
            HttpMethod.Patch,
            $"/api/resellers/{resellerId}/devices/{deviceId}/contract")
        {
            Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to update contract ({(int)response.StatusCode})";
            throw new ResellerException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    /// <summary>
    /// Best-effort bulk bind. Iterates the input list one device at a
    /// time and captures the per-row outcome (success vs failure with the
    /// server-side message).
    ///
    /// <para>
    /// Returns the full batch result list so the UI can show
    /// "X of Y bound" plus the per-row reason for any failures. A single
    /// row failing doesn't abort the remaining binds.
    /// </para>
    /// </summary>
    public async Task<IReadOnlyList<BulkBindResult>> BulkBindDevicesAsync(
        int resellerId,
        IReadOnlyList<int> deviceIds)
    {
        // The capacity matches the input. There is one result per input id, in input order, so a
        // duplicated id is bound twice and appears twice.
        var results = new List<BulkBindResult>(deviceIds.Count);
        foreach (var deviceId in deviceIds)
        {
            // Only ResellerException and HttpRequestException are caught. Any other exception,
            // such as a cancellation, leaves the loop, and the results gathered so far are lost to
            // the caller.
            try
            {
                // Each bind is awaited before the next starts, so requests run one at a time, and
                // a slow row delays the rest.
                await BindDeviceAsync(resellerId, new DeviceBindingCreate(
                    DeviceId: deviceId));
                results.Add(new BulkBindResult(deviceId, true, null));
            }
            catch (ResellerException ex)
            {
                // The message is the server's detail text when present, or the "Failed to bind
                // device (status)" fallback.
                results.Add(new BulkBindResult(deviceId, false, ex.Message));
            }
            catch (HttpRequestException ex)
            {
                // Transport failures, such as a refused connection, are recorded per row with the
                // exception text, so the remaining devices are still attempted.
                results.Add(new BulkBindResult(deviceId, false, ex.Message));
            }
        }
        return results;
    }

    private static Reseller ParseReseller(JsonElement entry)
    {
        // Defaults: Id 0, CompanyName "", DeviceCount 0 when missing or not an integer. IsActive
        // is true only for a JSON true literal, and the other fields stay null when absent.
        return new Reseller(
            Id: TryGetInt(entry, "id") ?? 0,
            CompanyName: TryGetString(entry, "company_name") ?? "",
            NotifyEmail: TryGetString(entry, "notify_email"),
            IsActive: entry.TryGetProperty("is_active", out var actEl)
                && actEl.ValueKind == JsonValueKind.True,
            CreatedAt: TryGetString(entry, "created_at"),
            DistributorId: TryGetInt(entry, "distributor_id"),
            DistributorName: TryGetString(entry, "distributor_name"),
            DeviceCount: TryGetInt(entry, "device_count") ?? 0
        );
    }

    private static DeviceBinding ParseDeviceBinding(JsonElement entry)
    {
        // Id is the binding row's own id, while DeviceId refers to the device. Device details are
        // read from the flat keys name, ip, status and vendor on the same row, not from a nested
        // object.
        return new DeviceBinding(
            Id: TryGetInt(entry, "id") ?? 0,
            DeviceId: TryGetInt(entry, "device_id") ?? 0,
            DeviceName: TryGetString(entry, "name"),
            DeviceIp: TryGetString(entry, "ip"),
            DeviceStatus: TryGetString(entry, "status"),
            DeviceVendor: TryGetString(entry, "vendor"),
            AlertEmail: TryGetString(entry, "alert_email"),
            WarrantyStart: TryGetString(entry, "warranty_start"),
            WarrantyEnd: TryGetString(entry, "warranty_end"),
            ServiceStart: TryGetString(entry, "service_start"),
            ServiceEnd: TryGetString(entry, "service_end"),
            ServicePlan: TryGetString(entry, "service_plan"),
            ContractNotes: TryGetString(entry, "contract_notes"),
            NotifyDaysBefore: TryGetInt(entry, "notify_days_before"),
            WarrantyStatus: TryGetString(entry, "warranty_status"),
            ServiceStatus: TryGetString(entry, "service_status")
        );
    }

    /// <summary>
    /// Numbers and numeric strings are both accepted: 30 or "30" gives 30. A fraction, an
    /// out-of-range number or non-numeric text gives null, which callers may then replace with 0.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var intValue) => intValue,
            JsonValueKind.String when int.TryParse(value.GetString(), out var strValue) => strValue,
            _ => null,
        };
    }

    /// <summary>
    /// Non-string values, including JSON null, numbers and booleans, give null.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value)) return null;
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Tries an object detail with a message, then a plain string detail, then an array of objects
    /// with msg fields joined by "; ". Invalid JSON or any other shape returns the fallback.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.TryGetProperty("detail", out var detail))
            {
                string? msg = detail.ValueKind switch
                {
                    JsonValueKind.Object when detail.TryGetProperty("message", out var m) => m.GetString(),
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object
                            && item.TryGetProperty("msg", out var m)
                            && m.ValueKind == JsonValueKind.String
                                ? m.GetString()
                                : null)
                        .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An empty result, for example from an array with no string msg entries, falls
                // through to the fallback so the exception always gets a non-empty message.
                if (!string.IsNullOrEmpty(msg)) return msg;
            }
        }
        catch (JsonException)
        {
            // Fall through to the caller-supplied fallback.
        }
        return fallback;
    }
}
