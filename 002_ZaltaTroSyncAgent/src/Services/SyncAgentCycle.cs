using ZaltaTro.Core;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.DeviceAdapters;
using ZaltaTro.Core.Diagnostics;
using ZaltaTro.Core.Fleet;
using ZaltaTro.SyncAgent.Credentials;
using ZaltaTro.SyncAgent.Polling;

namespace ZaltaTro.SyncAgent.Services;

/// <summary>
/// One pass of the agent's work against the cloud: poll the site's devices and push each
/// status, run the claimed config commands and report each, then upload the pending relay clips.
/// </summary>
public sealed class SyncAgentCycle
{
    private const string LogSource = "SyncAgent";
    private const int DevicePageSize = 1000;

    private readonly FenvoRixApiClient _api;
    private readonly IDeviceListClient _deviceListClient;
    private readonly SyncAgentCredentialBundle _bundle;
    private readonly LocalDevicePoller _poller;
    private readonly ConfigCommandRunner _commandRunner;
    private readonly CompanionLog? _log;

    public SyncAgentCycle(
        FenvoRixApiClient api,
        IDeviceListClient deviceListClient,
        SyncAgentCredentialBundle bundle,
        LocalDevicePoller poller,
        ConfigCommandRunner commandRunner,
        CompanionLog? log)
    {
        _api = api;
        _deviceListClient = deviceListClient;
        _bundle = bundle;
        _poller = poller;
        _commandRunner = commandRunner;
        _log = log;
    }

    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        var polled = await PollDevicesAsync(cancellationToken).ConfigureAwait(false);
        await RunConfigCommandsAsync(new KnownDeviceRegistry(polled.Values), cancellationToken).ConfigureAwait(false);
        await UploadRelayClipsAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Polls every device of the bundle's site that has a local poll plan and an address, and
    /// returns them as device contexts for the config commands.
    /// </summary>
    private async Task<Dictionary<int, DeviceContext>> PollDevicesAsync(CancellationToken cancellationToken)
    {
        var carried = new Dictionary<int, SyncAgentDeviceCredential>();
        foreach (var credential in _bundle.DeviceCredentials)
            carried.TryAdd(credential.DeviceId, credential);

        var polled = new Dictionary<int, DeviceContext>();
        foreach (var device in await LoadSiteDevicesAsync().ConfigureAwait(false))
        {
            var plan = LocalPollPlanner.For(device.DeviceType);
            if (plan is null || string.IsNullOrWhiteSpace(device.Ip) || polled.ContainsKey(device.Id))
                continue;

            // The carried credential wins; a device the app holds none for is tried with its
            // type's default.
            DeviceCredential? credential = null;
            if (SyncAgentCredentialSelector.RequiresCarriedCredential(device.DeviceType))
            {
                credential = carried.TryGetValue(device.Id, out var c)
                    ? new DeviceCredential(c.Username, c.Password)
                    : new DeviceCredential(plan.DefaultUsername, plan.DefaultPassword);
            }

            polled[device.Id] = new DeviceContext(
                device.Id, device.DeviceType.Trim().ToLowerInvariant(), device.Ip, credential?.Username, credential?.Password);

            Exception? failure = null;
            string? detail = null;
            try
            {
                detail = await _poller.PollAsync(device, plan, credential, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (LocalPollExecutor.IsAttemptFailure(ex) && !cancellationToken.IsCancellationRequested)
            {
                failure = ex;
            }

            // Online on success, offline on failure; a failed push is retried by the next cycle.
            var status = failure is null ? "online" : "offline";
            var push = await LocalPollStatusSync.PushStatusAsync(async () =>
            {
                using var response = await _api.HeartbeatAsync(device.Id, status, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }).ConfigureAwait(false);

            _log?.Info(LogSource, failure is null
                ? $"device {device.Id} ({device.DeviceType}) online: {detail}; push {push}"
                : $"device {device.Id} ({device.DeviceType}) offline: {failure.Message}; push {push}");
        }
        return polled;
    }

    /// <summary>The bundle's site's devices, every page; all devices when the bundle names no site.</summary>
    private async Task<IReadOnlyList<FleetDevice>> LoadSiteDevicesAsync()
    {
        if (_bundle.SiteId is not int siteId)
            return await _deviceListClient.GetAllDevicesAsync(bypassCache: true).ConfigureAwait(false);

        var all = new List<FleetDevice>();
        for (var page = 1; ; page++)
        {
            var batch = await _deviceListClient.GetDevicesAsync(page, DevicePageSize, siteId, bypassCache: true).ConfigureAwait(false);
            all.AddRange(batch);
            if (batch.Count < DevicePageSize)
                return all;
        }
    }

    private async Task RunConfigCommandsAsync(IKnownDeviceRegistry polled, CancellationToken cancellationToken)
    {
        var claim = await _api.ClaimConfigCommandsAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!claim.Supported)
            return;

        foreach (var command in claim.Commands)
        {
            bool success;
            string message;
            try
            {
                message = await _commandRunner.RunAsync(command, polled.TryGet(command.DeviceId), cancellationToken).ConfigureAwait(false);
                success = true;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Every failure goes back to the cloud as the command's result.
                success = false;
                message = ex.Message;
            }

            using var response = await _api.ReportConfigCommandResultAsync(
                command.CommandId, success, message, command.AttemptToken, cancellationToken).ConfigureAwait(false);
            _log?.Info(LogSource, $"config command {command.CommandId} ({command.DeviceType}/{command.TabOrAction}) success={success}: {message}; report {(int)response.StatusCode}");
        }
    }

    private async Task UploadRelayClipsAsync(CancellationToken cancellationToken)
    {
        foreach (var relay in await _api.GetPendingRelayRequestsAsync(cancellationToken).ConfigureAwait(false))
        {
            // Only a segment this machine recorded can be relayed.
            if (!File.Exists(relay.SegmentPath))
            {
                _log?.Warn(LogSource, $"relay clip {relay.ClipId}: segment {relay.SegmentPath} of camera {relay.CameraMac} is not on this machine", null);
                continue;
            }

            using var response = await _api.UploadRelayClipAsync(relay.ClipId, relay.SegmentPath, cancellationToken).ConfigureAwait(false);
            _log?.Info(LogSource, $"relay clip {relay.ClipId} uploaded: {(int)response.StatusCode}");
        }
    }
}
