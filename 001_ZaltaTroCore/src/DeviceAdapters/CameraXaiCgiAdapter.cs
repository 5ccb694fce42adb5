/*
 * Turns normalized read and write requests for camera_xai devices into calls on two injected
 * protocol clients, and reports every outcome as a ReadResult or WriteResult. ReadAsync serves
 * only device_info, through the poll client. WriteAsync first resolves the operation name and
 * checks the stored credential. It then uses the Try* helpers to validate the string parameter
 * dictionary and build typed values, and sends OSD, motion and mask changes to the config client
 * and network, password and reboot calls to the poll client. Both entry points map exceptions the
 * same way: cancellation propagates, a missing digest challenge or a 401 becomes AuthRejected, and
 * other HTTP or InvalidOperationException failures become TransportError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.Core.DeviceAdapters;

/// <summary>
/// The operations-layer adapter for cameras with driver type <c>camera_xai</c>, which speak a
/// CGI dialect built on HTTP Digest auth. Read path: `device_info`. Write path:
/// `set_osd`/`set_motion`/`set_mask` (through the config client), `set_network_config`,
/// `set_user_password` and `reboot` (through the poll client).
/// </summary>
public sealed class CameraXaiCgiAdapter : IDeviceAdapter
{
    public const string DeviceInfoOperation = "device_info";
    public const string SetOsdOperation = "set_osd";
    public const string SetMotionOperation = "set_motion";
    public const string SetMaskOperation = "set_mask";
    public const string SetNetworkConfigOperation = "set_network_config";
    public const string SetUserPasswordOperation = "set_user_password";
    public const string RebootOperation = "reboot";

    /// <summary>
    /// Backs SupportedWriteOperations, and WriteAsync takes its canonical operation name from this
    /// list. An entry added here without a matching switch case falls into the default branch.
    /// </summary>
    private static readonly string[] WriteOperations =
    [
        SetOsdOperation,
        SetMotionOperation,
        SetMaskOperation,
        SetNetworkConfigOperation,
        SetUserPasswordOperation,
        RebootOperation,
    ];

    /// <summary>
    /// Shared empty dictionary for requests whose Parameters is null. The validators then report
    /// "Missing required parameter" instead of failing on a null lookup.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyParameters =
        new Dictionary<string, string>();

    private readonly INvrCgiPollClient _pollClient;
    private readonly ICameraXaiConfigClient _configClient;

    /// <summary>
    /// Only device_info is readable; ReadAsync compares against it without regard to case.
    /// </summary>
    public IReadOnlyCollection<string> SupportedOperations { get; } = [DeviceInfoOperation];

    public IReadOnlyCollection<string> SupportedWriteOperations { get; } = WriteOperations;

    public CameraXaiCgiAdapter(INvrCgiPollClient pollClient, ICameraXaiConfigClient configClient)
    {
        _pollClient = pollClient;
        _configClient = configClient;
    }

    public string DriverType => "camera_xai";

    public async Task<ReadResult> ReadAsync(
        DeviceContext device,
        ReadRequest request,
        CancellationToken cancellationToken = default)
    {
        // The comparison is ordinal and ignores case, so "Device_Info" is accepted and
        // "deviceinfo" is rejected as UnsupportedOperation.
        if (!string.Equals(request.Operation, DeviceInfoOperation, StringComparison.OrdinalIgnoreCase))
        {
            return ReadResult.Fail(
                ReadOutcome.UnsupportedOperation,
                request.CommandId,
                $"camera_xai adapter has no operation '{request.Operation}'.");
        }

        // A null or empty username or password fails here with AuthRejected before any network
        // call is made.
        if (string.IsNullOrEmpty(device.Username) || string.IsNullOrEmpty(device.Password))
        {
            return ReadResult.Fail(
                ReadOutcome.AuthRejected,
                request.CommandId,
                $"Device {device.DeviceId} has no stored credential; camera_xai requires HTTP Digest auth.");
        }

        try
        {
            var info = await _pollClient.GetDeviceInfoAsync(device.Ip, device.Username, device.Password, cancellationToken);
            // Copies the device-info fields into a flat string dictionary under snake_case keys,
            // which is the only data shape ReadResult.Ok receives here.
            var data = new Dictionary<string, string>
            {
                ["name"] = info.Name,
                ["mac_addr"] = info.MacAddr,
                ["ip"] = info.Ip,
                ["version"] = info.Version,
                ["serial"] = info.Serial,
                ["device_id"] = info.DeviceId,
            };
            return ReadResult.Ok(request.CommandId, data);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that a cancelled read surfaces as cancellation and not as a failed
            // ReadResult.
            throw;
        }
        catch (DigestChallengeMissingException e)
        {
            return ReadResult.Fail(ReadOutcome.AuthRejected, request.CommandId, e.Message);
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.Unauthorized)
        {
            // The when filter sends only status 401 here; any other HttpRequestException,
            // including one with no status code, drops to the TransportError catch below.
            return ReadResult.Fail(ReadOutcome.AuthRejected, request.CommandId, e.Message);
        }
        catch (HttpRequestException e)
        {
            return ReadResult.Fail(ReadOutcome.TransportError, request.CommandId, e.Message);
        }
        catch (InvalidOperationException e)
        {
            // An InvalidOperationException from the client call is reported as TransportError
            // instead of escaping to the caller.
            return ReadResult.Fail(ReadOutcome.TransportError, request.CommandId, e.Message);
        }
    }

    public async Task<WriteResult> WriteAsync(
        DeviceContext device,
        WriteRequest request,
        CancellationToken cancellationToken = default)
    {
        // Uses the list's own spelling, so a request for "REBOOT" resolves to "reboot" and matches
        // the constant switch cases below. A null Operation matches nothing and fails as
        // UnsupportedOperation.
        var matchedOperation = SupportedWriteOperations
            .FirstOrDefault(op => string.Equals(op, request.Operation, StringComparison.OrdinalIgnoreCase));

        if (matchedOperation is null)
        {
            return WriteResult.Fail(
                WriteOutcome.UnsupportedOperation,
                request.CommandId,
                $"camera_xai adapter has no write operation '{request.Operation}'.");
        }

        // The same credential gate as ReadAsync; it runs after operation matching, so an unknown
        // operation is reported as such even when no credential is stored.
        if (string.IsNullOrEmpty(device.Username) || string.IsNullOrEmpty(device.Password))
        {
            return WriteResult.Fail(
                WriteOutcome.AuthRejected,
                request.CommandId,
                $"Device {device.DeviceId} has no stored credential; camera_xai requires HTTP Digest auth.");
        }

        var parameters = request.Parameters ?? EmptyParameters;

        try
        {
            switch (matchedOperation)
            {
                case SetOsdOperation:
                {
                    // The builder returns the first parameter problem it finds, and that message
                    // becomes the InvalidParameters failure. The device is contacted only once
                    // every field parses.
                    if (!TryBuildOsd(parameters, out var osd, out var parameterError))
                    {
                        return WriteResult.Fail(WriteOutcome.InvalidParameters, request.CommandId, parameterError);
                    }

                    await _configClient.SetOsdAsync(device.Ip, device.Username, device.Password, osd, cancellationToken);
                    return WriteResult.Ok(request.CommandId);
                }

                case SetMotionOperation:
                {
                    if (!TryBuildMotion(parameters, out var motion, out var parameterError))
                    {
                        return WriteResult.Fail(WriteOutcome.InvalidParameters, request.CommandId, parameterError);
                    }

                    await _configClient.SetMotionAsync(device.Ip, device.Username, device.Password, motion, cancellationToken);
                    return WriteResult.Ok(request.CommandId);
                }

                case SetMaskOperation:
                {
                    if (!TryBuildMask(parameters, out var mask, out var parameterError))
                    {
                        return WriteResult.Fail(WriteOutcome.InvalidParameters, request.CommandId, parameterError);
                    }

                    await _configClient.SetMaskAsync(device.Ip, device.Username, device.Password, mask, cancellationToken);
                    return WriteResult.Ok(request.CommandId);
                }

                case SetNetworkConfigOperation:
                {
                    // The || chain short-circuits, so only the first missing key among new_ip,
                    // new_submask and new_gateway is reported. parameterError is reused across the
                    // three calls.
                    if (!TryGetRequired(parameters, "new_ip", out var newIp, out var parameterError) ||
                        !TryGetRequired(parameters, "new_submask", out var newSubmask, out parameterError) ||
                        !TryGetRequired(parameters, "new_gateway", out var newGateway, out parameterError))
                    {
                        return WriteResult.Fail(WriteOutcome.InvalidParameters, request.CommandId, parameterError);
                    }

                    // on_dhcp is optional and defaults to "0". It is passed through as given and
                    // is not checked against 0/1 the way the OSD, motion and mask flags are.
                    var onDhcp = parameters.TryGetValue("on_dhcp", out var onDhcpValue) ? onDhcpValue : "0";

                    var result = await _pollClient.SetNetworkConfigAsync(
                        device.Ip, device.Username, device.Password, newIp, newSubmask, newGateway, onDhcp, cancellationToken);

                    // The device can answer without an HTTP error yet still refuse the change.
                    // That case is reported as TransportError with the device's code and message,
                    // while thrown errors go through the catches below.
                    return result.Success
                        ? WriteResult.Ok(request.CommandId)
                        : WriteResult.Fail(
                            WriteOutcome.TransportError,
                            request.CommandId,
                            $"set_network_config rejected by device (code {result.Code}): {result.Error}");
                }

                case SetUserPasswordOperation:
                {
                    // Both target_user_id and new_password must be present and non-empty; they are
                    // passed to the device as raw strings without further parsing.
                    if (!TryGetRequired(parameters, "target_user_id", out var targetUserId, out var parameterError) ||
                        !TryGetRequired(parameters, "new_password", out var newPassword, out parameterError))
                    {
                        return WriteResult.Fail(WriteOutcome.InvalidParameters, request.CommandId, parameterError);
                    }

                    var result = await _pollClient.SetUserPasswordAsync(
                        device.Ip, device.Username, device.Password, targetUserId, newPassword, cancellationToken);

                    return result.Success
                        ? WriteResult.Ok(request.CommandId)
                        : WriteResult.Fail(
                            WriteOutcome.TransportError,
                            request.CommandId,
                            $"set_user_password rejected by device (code {result.Code}): {result.Error}");
                }

                case RebootOperation:
                {
                    // Reboot takes no parameters, and success only means the call returned without
                    // throwing.
                    await _pollClient.RebootAsync(device.Ip, device.Username, device.Password, cancellationToken);
                    return WriteResult.Ok(request.CommandId);
                }

                default:
                    // Unreachable while matchedOperation comes from SupportedWriteOperations,
                    // but kept as a clear failure rather than a silent no-op if the two
                    // lists ever drift apart.
                    return WriteResult.Fail(
                        WriteOutcome.UnsupportedOperation,
                        request.CommandId,
                        $"'{matchedOperation}' is in SupportedWriteOperations but WriteAsync has no case for it (wiring bug).");
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (DigestChallengeMissingException e)
        {
            return WriteResult.Fail(WriteOutcome.AuthRejected, request.CommandId, e.Message);
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.Unauthorized)
        {
            return WriteResult.Fail(WriteOutcome.AuthRejected, request.CommandId, e.Message);
        }
        catch (HttpRequestException e)
        {
            return WriteResult.Fail(WriteOutcome.TransportError, request.CommandId, e.Message);
        }
        catch (InvalidOperationException e)
        {
            return WriteResult.Fail(WriteOutcome.TransportError, request.CommandId, e.Message);
        }
    }

    /// <summary>
    /// An absent key and an empty string both count as missing. On failure, value is string.Empty
    /// and error names the key.
    /// </summary>
    private static bool TryGetRequired(IReadOnlyDictionary<string, string> parameters, string key, out string value, out string error)
    {
        if (parameters.TryGetValue(key, out var raw) && !string.IsNullOrEmpty(raw))
        {
            value = raw;
            error = null!;
            return true;
        }

        value = string.Empty;
        error = $"Missing required parameter '{key}'.";
        return false;
    }

    /// <summary>
    /// Builds on TryGetRequired, so missing and empty values give the "Missing required parameter"
    /// error. Only then is the text parsed: "12" yields 12, while "1.5" or "abc" give the "not a
    /// valid integer" error.
    /// </summary>
    private static bool TryGetRequiredInt(IReadOnlyDictionary<string, string> parameters, string key, out int value, out string error)
    {
        if (!TryGetRequired(parameters, key, out var raw, out error))
        {
            value = 0;
            return false;
        }

        if (!int.TryParse(raw, out value))
        {
            error = $"Parameter '{key}' is not a valid integer: '{raw}'.";
            return false;
        }

        error = null!;
        return true;
    }

    /// <summary>
    /// Both bounds are inclusive. For example, transparency "101" parses and then fails with "must
    /// be between 0 and 100 (got 101)", while "-5" fails the same check for the 0–100 fields.
    /// </summary>
    private static bool TryGetRequiredIntInRange(
        IReadOnlyDictionary<string, string> parameters,
        string key,
        int min,
        int max,
        out int value,
        out string error)
    {
        if (!TryGetRequiredInt(parameters, key, out value, out error))
        {
            return false;
        }

        if (value < min || value > max)
        {
            error = $"Parameter '{key}' must be between {min} and {max} (got {value}).";
            return false;
        }

        error = null!;
        return true;
    }

    /// <summary>
    /// Exactly six spellings are accepted, and matching is case-sensitive: "1", "true" and "True"
    /// give true, and "0", "false" and "False" give false. "TRUE", "yes" or " 1" are rejected.
    /// </summary>
    private static bool TryGetRequiredBool01(IReadOnlyDictionary<string, string> parameters, string key, out bool value, out string error)
    {
        if (!TryGetRequired(parameters, key, out var raw, out error))
        {
            value = false;
            return false;
        }

        switch (raw)
        {
            case "1" or "true" or "True":
                value = true;
                error = null!;
                return true;
            case "0" or "false" or "False":
                value = false;
                error = null!;
                return true;
            default:
                value = false;
                error = $"Parameter '{key}' must be '0'/'1' (or 'true'/'false'), got '{raw}'.";
                return false;
        }
    }

    /// <summary>
    /// Only title is optional and defaults to empty. The other four keys are checked in order, and
    /// the first failing key supplies the error. font_size must be 0–3 and transparency 0–100.
    /// </summary>
    private static bool TryBuildOsd(IReadOnlyDictionary<string, string> parameters, out CameraXaiOsd osd, out string error)
    {
        osd = null!;

        var title = parameters.TryGetValue("title", out var titleValue) ? titleValue : string.Empty;
        if (!TryGetRequiredBool01(parameters, "title_enabled", out var titleEnabled, out error)) return false;
        if (!TryGetRequiredBool01(parameters, "date_enabled", out var dateEnabled, out error)) return false;
        if (!TryGetRequiredIntInRange(parameters, "font_size", 0, 3, out var fontSize, out error)) return false;
        if (!TryGetRequiredIntInRange(parameters, "transparency", 0, 100, out var transparency, out error)) return false;

        osd = new CameraXaiOsd(title, titleEnabled, dateEnabled, fontSize, transparency);
        return true;
    }

    private static bool TryBuildMotion(IReadOnlyDictionary<string, string> parameters, out CameraXaiMotion motion, out string error)
    {
        motion = null!;

        if (!TryGetRequiredBool01(parameters, "enabled", out var enabled, out error)) return false;
        if (!TryGetRequiredIntInRange(parameters, "sensitivity", 0, 100, out var sensitivity, out error)) return false;
        if (!TryGetRequiredIntInRange(parameters, "threshold", 0, 100, out var threshold, out error)) return false;
        // The upper bound is int.MaxValue, so this range check rejects only negative values.
        // Values too large for an int already fail in TryGetRequiredInt.
        if (!TryGetRequiredIntInRange(parameters, "persistent_ms", 0, int.MaxValue, out var persistentMs, out error)) return false;

        motion = new CameraXaiMotion(enabled, sensitivity, threshold, persistentMs);
        return true;
    }

    private static bool TryBuildMask(IReadOnlyDictionary<string, string> parameters, out CameraXaiMask mask, out string error)
    {
        mask = null!;

        if (!TryGetRequiredBool01(parameters, "enabled", out var enabled, out error)) return false;
        if (!TryGetRequired(parameters, "areas", out var areasJson, out error)) return false;

        List<CameraXaiMaskAreaDto>? dtos;
        try
        {
            // Text that is not valid JSON, or that does not match a list of these records, throws
            // JsonException and becomes an InvalidParameters error instead of propagating.
            dtos = JsonSerializer.Deserialize<List<CameraXaiMaskAreaDto>>(areasJson);
        }
        catch (JsonException e)
        {
            error = $"Parameter 'areas' is not valid JSON: {e.Message}";
            return false;
        }

        // The literal JSON text "null" deserializes to a null list without throwing, so it is
        // rejected here explicitly.
        if (dtos is null)
        {
            error = "Parameter 'areas' deserialized to null.";
            return false;
        }

        var areas = new List<CameraXaiMaskArea>(dtos.Count);
        for (var i = 0; i < dtos.Count; i++)
        {
            var dto = dtos[i];
            // For an int?, the "is not (>= 0 and <= 100)" pattern is also true for null, so a
            // missing coordinate fails the same way as an out-of-range one. For example, an entry
            // with Width 150 at index 1 yields "areas[1]" in the error. An empty array passes and
            // produces a mask with no areas.
            if (dto is null
                || dto.X is not (>= 0 and <= 100)
                || dto.Y is not (>= 0 and <= 100)
                || dto.Width is not (>= 0 and <= 100)
                || dto.Height is not (>= 0 and <= 100))
            {
                error = $"Parameter 'areas[{i}]' must be an object with x/y/width/height all present and each within 0-100.";
                return false;
            }

            // The pattern check above ensures all four values are non-null and within 0–100 by
            // this point.
            areas.Add(new CameraXaiMaskArea(dto.X.Value, dto.Y.Value, dto.Width.Value, dto.Height.Value));
        }

        mask = new CameraXaiMask(enabled, areas);
        error = null!;
        return true;
    }

    /// <summary>
    /// DTO for deserializing one entry of the <c>areas</c> JSON array; values are range-checked
    /// after deserializing, before building the <see cref="CameraXaiMaskArea"/>.
    /// </summary>
    private sealed record CameraXaiMaskAreaDto(int? X, int? Y, int? Width, int? Height);
}
