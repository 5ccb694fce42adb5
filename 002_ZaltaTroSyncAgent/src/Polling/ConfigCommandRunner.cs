using System.Text.Json;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.DeviceAdapters;
using ZaltaTro.Core.Fleet;

namespace ZaltaTro.SyncAgent.Polling;

/// <summary>
/// Runs one claimed config command on its device: the device type picks the device adapter,
/// <c>tab_or_action</c> is the adapter's write operation and the command's
/// <c>config_payload</c> object its parameters. Success returns the result message; every
/// failure throws, with <see cref="UnsupportedConfigCommandException"/> for a known device type
/// that has no such action.
/// </summary>
public sealed class ConfigCommandRunner
{
    private readonly IDeviceAdapterResolver _adapters;

    public ConfigCommandRunner(IEnumerable<IDeviceAdapter> adapters)
    {
        _adapters = new DeviceAdapterResolver(adapters);
    }

    /// <param name="device">The device as this cycle polled it, or null when it is not in the
    /// site's device list.</param>
    public async Task<string> RunAsync(PendingConfigCommand command, DeviceContext? device, CancellationToken cancellationToken = default)
    {
        var deviceType = command.DeviceType.Trim().ToLowerInvariant();
        // The agent knows the device types it can poll locally.
        if (LocalPollPlanner.For(deviceType) is null)
            throw new InvalidOperationException($"unknown device_type: {command.DeviceType}");
        if (_adapters.Resolve(deviceType) is not { } adapter)
            throw new UnsupportedConfigCommandException(deviceType, command.TabOrAction);
        if (device is null)
            throw new InvalidOperationException($"device {command.DeviceId} is not in this site's device list");

        var request = new WriteRequest(command.TabOrAction, command.CommandId, Parameters: ReadParameters(command.ConfigPayload));
        var result = await adapter.WriteAsync(device, request, cancellationToken).ConfigureAwait(false);
        if (result.Outcome == WriteOutcome.UnsupportedOperation)
            throw new UnsupportedConfigCommandException(deviceType, command.TabOrAction, result.Message ?? result.Outcome.ToString());
        if (result.Outcome != WriteOutcome.Success)
            throw new InvalidOperationException($"{result.Outcome}: {result.Message}");
        return $"{command.TabOrAction} applied to device {command.DeviceId}";
    }

    /// <summary>
    /// The payload object's members as text: strings as they are, other values as their JSON.
    /// A payload that is not an object (null included) gives no parameters.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadParameters(JsonElement payload)
    {
        var parameters = new Dictionary<string, string>();
        if (payload.ValueKind != JsonValueKind.Object)
            return parameters;
        foreach (var property in payload.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.Null)
                continue;
            parameters[property.Name] = property.Value.ValueKind == JsonValueKind.String
                ? property.Value.GetString() ?? ""
                : property.Value.GetRawText();
        }
        return parameters;
    }
}
